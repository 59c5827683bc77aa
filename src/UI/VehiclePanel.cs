/*
 * Edits who may use one boat or cart, held as a ZDO. Open copies the vehicle's access mode and
 * extra names into static fields. The buttons, the name box and the suggestion chips change those
 * fields and call Rebuild, which redraws the whole window from them. Save sends the mode and names
 * through VehicleAccessClient and closes. Cancel, Escape or losing the local player close without
 * sending. Open must run before anything else, because Rebuild reads _win, _zdo and _names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Guilds;
using ValheimMMO.Map;
using ValheimMMO.Party;
using ValheimMMO.Territory;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.UI;

/// Who the mod lets use a player's boat or cart.
public static class VehiclePanel
{
    private const float Width = 680f, Height = 640f;

    private static UiWindow _win;
    private static ZDO _zdo;
    private static VehicleMode _mode;
    /// <summary>
    /// The working list of extra names. AddName and the Remove buttons change it in place, and Save
    /// sends it as it stands.
    /// </summary>
    private static List<string> _names;
    private static InputField _nameInput;
    private static ScrollRect _scroll;

    public static bool IsOpen => _win != null && _win.IsOpen;
    public static VehicleMode Mode => _mode;
    public static IReadOnlyList<string> Names => _names;

    /// <summary>
    /// A null vehicle is ignored. Otherwise the panel loads that vehicle's current access, clears
    /// any typed name and draws itself.
    /// </summary>
    public static void Open(ZDO vehicle)
    {
        if (vehicle == null) return;
        _zdo = vehicle;
        _mode = VehicleAccess.ModeOf(vehicle);
        _names = VehicleAccess.NamesOf(vehicle);
        _nameText = "";
        if (_nameInput != null) _nameInput.text = "";
        // The window is reused across openings and only created again when it is missing or no
        // longer Alive.
        if (_win == null || !_win.Alive)
            _win = UiWindow.Create("VehiclePanel", Width, Height, Close, true, false);
        _win.Open();
        Rebuild();
    }

    public static void Close()
    {
        if (IsOpen) _win.Close(true);
    }

    /// Escape closes without keeping whatever was typed.
    public static void Tick()
    {
        if (!IsOpen) return;
        // The panel also closes if the local player goes away, because AddName and Suggestions
        // compare names against that player.
        if (UiKit.EscPressed() || Player.m_localPlayer == null) Close();
    }

    /// <summary>
    /// Only works while the panel is open. Names are joined with commas and passed through
    /// VehicleAccess.Decode, so they are parsed like names read from a vehicle.
    /// </summary>
    public static void TestApply(VehicleMode? mode, IEnumerable<string> names, bool save)
    {
        if (!IsOpen) return;
        if (mode.HasValue) _mode = mode.Value;
        if (names != null) _names = VehicleAccess.Decode(string.Join(",", names.ToArray()));
        Rebuild();
        if (save) Save();
    }

    static void Save()
    {
        // If no vehicle is held, nothing is sent, but the panel still closes.
        var vehicle = _zdo;
        if (vehicle != null) VehicleAccessClient.Save(vehicle.m_uid, _mode, _names);
        Close();
    }

    /// <summary>
    /// Help[i] describes Modes[i], so both arrays must keep the same order and length.
    /// </summary>
    static readonly VehicleMode[] Modes =
    {
        VehicleMode.Private, VehicleMode.Public, VehicleMode.Group, VehicleMode.Guild,
    };

    static readonly string[] Help =
    {
        "Only you (and staff) can use it",
        "Any player can use it",
        "Your current party",
        "Your guild's members",
    };

    /// People worth offering, most likely first, without anyone already on the list.
    static IEnumerable<string> Suggestions()
    {
        // Candidates come in this order: real party members, then guild members, then online
        // players. The seen set skips anyone already listed and any repeat, ignoring case. Empty
        // names and your own name are skipped.
        var me = Player.m_localPlayer?.GetPlayerName();
        var seen = new HashSet<string>(_names, StringComparer.OrdinalIgnoreCase);
        var pool = new List<string>();
        pool.AddRange(PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name));
        if (GuildClient.State != null) pool.AddRange(GuildClient.State.Members.Select(m => m.Name));
        pool.AddRange(PartyManager.OnlinePlayers().Select(p => p.Key));
        foreach (var who in pool)
            if (!string.IsNullOrEmpty(who) && !string.Equals(who, me, StringComparison.OrdinalIgnoreCase) && seen.Add(who))
                yield return who;
    }

    /// <summary>
    /// Each call throws the old content away and builds it again from the static fields.
    /// </summary>
    static void Rebuild()
    {
        var kind = VehicleAccess.NameOf(_zdo);
        _win.SetTitle(kind + " access", "Who may use your " + kind.ToLowerInvariant());
        // The typed name survives a rebuild: the list above it usually changes.
        if (_nameInput != null) _nameText = _nameInput.text;
        // On the first build there is no scroll view yet, so the view starts at 1, the top.
        var keep = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
        var content = UiKit.ScrollView(_win.NewContent(), out _scroll);
        var flow = new Flow(content);

        flow.Text(VehicleAccess.KindOf(_zdo) == VehicleKind.Ship
            ? "Decides who may take the helm and open the hold. You can always do both."
            : "Decides who may pull the cart and open its box. You can always do both.",
            TextStyle.Small, Theme.TextDim, TextAnchor.UpperCenter, height: 30f, gap: 6f);

        flow.Header("Who may use it");
        for (int i = 0; i < Modes.Length; i++)
        {
            var m = Modes[i];
            bool picked = _mode == m;
            var row = flow.Row(54f, gap: 6f);
            UiKit.RowText(row, VehicleAccess.Label(m), TextStyle.BodyBold, 16f, 300f, Theme.Text, false, 24f, 9f);
            UiKit.RowText(row, Help[i], TextStyle.Caption, 16f, 360f, Theme.TextMuted, false, 20f, -10f);
            var pick = UiKit.Button(row, picked ? "Selected" : "Choose",
                picked ? ButtonKind.Primary : ButtonKind.Secondary,
                () => { _mode = m; Rebuild(); }, true, true, 130f);
            UiKit.PlaceInRow((RectTransform)pick.transform, 4f, 130f, ((RectTransform)pick.transform).sizeDelta.y, true);
        }

        flow.Space(24f);
        // The limit of 20 shown here is the same one AddName enforces.
        flow.Header("Also these players", $"{_names.Count} / {20}");
        flow.Text("Added by character name; they may use it whichever choice is above.",
            TextStyle.Caption, Theme.TextMuted, height: 22f, gap: 6f);
        var row2 = flow.Strip(40f, 10f);
        _nameInput = UiKit.Input(row2, "Character name", _nameText, new Vector2(0f, .5f),
            Vector2.zero, 260f, InputField.ContentType.Standard, 24, 36f);
        UiKit.PlaceInRow((RectTransform)_nameInput.transform, 16f, 260f, 36f, false);
        var add = UiKit.Button(row2, "Add player", ButtonKind.Primary,
            () => AddName(_nameInput != null ? _nameInput.text : ""), true, false, 150f);
        UiKit.PlaceInRow((RectTransform)add.transform, 292f, 150f, 40f, false);
        // onEndEdit also fires when the box loses focus, so a name is only added if Enter or
        // keypad Enter was pressed.
        _nameInput.onEndEdit.AddListener(_ =>
        {
            if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                AddName(_nameInput != null ? _nameInput.text : "");
        });

        var suggestions = Suggestions().Take(6).ToArray();
        if (suggestions.Length != 0)
        {
            flow.Text("Suggestions", TextStyle.Caption, Theme.TextMuted, height: 20f, gap: 2f);
            var chips = flow.Strip(40f, 8f);
            float cx = 16f;
            foreach (var who in suggestions)
            {
                // Each chip is about 14 units per character plus 28, and never narrower than 80.
                // For example, "Astrid" gives 14×6+28 = 112. Chips start at x 16, and placing
                // stops at the first chip that would pass 608.
                var w = Mathf.Max(80f, 14f * who.Length + 28f);
                if (cx + w > 608f) break;
                var name = who;
                var b = UiKit.Button(chips, who, ButtonKind.Secondary, () => AddName(name), true, true, w);
                UiKit.PlaceInRow((RectTransform)b.transform, cx, w, ((RectTransform)b.transform).sizeDelta.y, false);
                cx += w + 6f;
            }
        }

        if (_names.Count == 0)
            flow.Text("Nobody added yet.", TextStyle.Small, Theme.TextMuted, height: 24f, gap: 6f);
        foreach (var who in _names.ToArray())
        {
            var row = flow.Row(44f, gap: 6f);
            UiKit.RowText(row, who, TextStyle.BodyBold, 16f, 340f, Theme.Text, false, 0f, 0f);
            var name = who;
            UiKit.RowButton(row, "Remove", 4f, 120f, () =>
            {
                // Removes every entry that exactly matches this name, including repeats, and the
                // comparison is case-sensitive.
                _names.RemoveAll(n => n == name);
                Rebuild();
            }, true, ButtonKind.Secondary);
        }

        UiKit.SetScrollHeight(content, flow.Y + 12f);
        // The layout is updated first so that the saved scroll position is applied to the new
        // content height.
        Canvas.ForceUpdateCanvases();
        _scroll.verticalNormalizedPosition =  keep;

        _win.NewFooter();
        _win.FooterButton("Save", ButtonKind.Primary, Save);
        _win.FooterButton("Cancel", ButtonKind.Secondary, Close);
    }

    private static string _nameText = "";

    /// <summary>
    /// The typed text is cleaned with WardRules.CleanName. It is refused if it comes out empty, is
    /// your own name, is already listed (ignoring case), or the list already holds 20. Each refusal
    /// except the empty one shows a toast. When a name is added, the name box is cleared so Rebuild
    /// does not restore it.
    /// </summary>
    internal static void AddName(string typed)
    {
        var name = WardRules.CleanName(typed);
        if (name.Length == 0) return;
        if (string.Equals(name, Player.m_localPlayer?.GetPlayerName(), StringComparison.OrdinalIgnoreCase))
        {
            Toast.Show("That's you: you can always use it", Theme.Bad);
            return;
        }
        if (_names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
        {
            Toast.Show(name + " is already on the list", Theme.Bad);
            return;
        }
        if (_names.Count >= 20)
        {
            Toast.Show("The list is full", Theme.Bad);
            return;
        }
        _names.Add(name);
        _nameText = "";
        if (_nameInput != null) _nameInput.text = "";
        Rebuild();
    }
}
