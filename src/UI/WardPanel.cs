/*
 * Edits the access rules stored on one ward's ZDO. Open finds the ZDO through the ward's ZNetView,
 * loads WardRules from it, and calls Rebuild, which redraws the whole window from those rules.
 * Each rights toggle, All/None button, peace switch, player add and player remove changes only the
 * in-memory _rules and then calls Rebuild again. Rebuild carries the typed name and the scroll
 * position across each redraw. Save passes the ZDO id and the rules to TerritoryClient.SaveWard;
 * Cancel and Esc just close. All state is static, so one ward is edited at a time, and Open must
 * run before Rebuild or AddPlayer can use _rules.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Territory;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The ward settings tool: what players may do inside this ward, by group and action, whether
    /// players may fight there, plus the named players given the "Permitted players" rights for good.
    /// </summary>
    public static class WardPanel
    {
        /// <summary>
        /// Columns and ColumnNames are parallel arrays: index c in one labels index c in the other,
        /// so both must keep the same length and order.
        /// </summary>
        private static readonly WardPerm[] Columns = {
            WardPerm.Build, WardPerm.Destroy, WardPerm.Containers, WardPerm.Doors,
            WardPerm.Stations, WardPerm.Harvest, WardPerm.Portals, WardPerm.Interact };
        private static readonly string[] ColumnNames = {
            "Build", "Remove", "Chests", "Doors", "Stations", "Crops", "Portals", "Other" };
        /// <summary>
        /// Rebuild casts each index to AccessRole, so this order must follow that enum's values
        /// from 0 to 3. RoleHelp below is parallel to this array.
        /// </summary>
        private static readonly string[] RoleNames =
        {
            "Permitted players", "Your party", "Your guild", "Everyone else"
        };

        /// <summary>
        /// Width also sets the rights column widths in Rebuild, so changing it resizes every toggle
        /// button.
        /// </summary>
        private const float Width = 1040f;
        private const float Height = 780f;
        private const float RoleColW = 220f;
        private const float AllColW = 84f;

        /// <summary>
        /// Kept across Open calls and recreated only when missing or no longer alive.
        /// </summary>
        private static UiWindow _win;
        private static ZDO _ward;
        private static WardRules _rules;
        private static InputField _nameInput;
        private static ScrollRect _scroll;
        /// <summary>
        /// Holds the typed name between redraws, because Rebuild creates a new input field each
        /// time.
        /// </summary>
        private static string _nameText = "";

        // ---- API ----

        public static bool IsOpen => _win != null && _win.IsOpen;

        /// <summary>
        /// If the ward has no ZNetView or no ZDO, the method returns without opening. Otherwise the
        /// rules are reloaded from the ZDO, so edits from an earlier unsaved session are dropped.
        /// </summary>
        public static void Open(PrivateArea ward)
        {
            ZNetView view = ward.GetComponent<ZNetView>();
            _ward = view?.GetZDO();
            if (_ward == null) return;
            _rules = WardRules.Of(_ward);
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("WardPanel", Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            if (IsOpen) _win.Close();
        }

        /// <summary>
        /// Meant to run every frame. It closes the window on Esc, or once the local player is gone.
        /// </summary>
        public static void Tick()
        {
            if (!IsOpen) return;
            if (UiKit.EscPressed() || Player.m_localPlayer == null) Close();
        }

        // ---- layout ----

        private static void Rebuild()
        {
            // A non-empty zone from Access.ZoneOf means these rules apply to every ward in that
            // zone, and the subtitle says so.
            bool zone = Access.ZoneOf(_ward).Length > 0;
            _win.SetTitle("Ward rules", zone
                ? "Shared by every ward of this ward zone"
                : "What others may do inside your ward");
            // Both values are read before NewContent replaces the old input and scroll view. The
            // scroll defaults to 1, the top, on the first build.
            if (_nameInput != null) _nameText = _nameInput.text;
            float keepScroll = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;

            RectTransform content = UiKit.ScrollView(_win.NewContent(), out _scroll);
            Flow flow = new Flow(content, 0f, 0f, 0f);

            flow.Text("You can always do everything here. Choose what everyone else may do; "
                      + "add trusted players by name below.",
                TextStyle.Small, Theme.TextDim, TextAnchor.UpperCenter, 30f, 6f);

            flow.Header("Rights");
            // Splits the width left after the margin, the role column and the All column among the
            // eight toggles: (1040 - 64 - 220 - 84) / 8 = 84 pixels each.
            float cbW = (Width - 64f - RoleColW - AllColW) / Columns.Length;
            RectTransform head = flow.Strip(26f, 8f);
            for (int c = 0; c < Columns.Length; c++)
                UiKit.RowText(head, Theme.Caps(ColumnNames[c]), TextStyle.Caption,
                    RoleColW + c * cbW, cbW, Theme.Gold).alignment = TextAnchor.MiddleCenter;

            for (int r = 0; r < RoleNames.Length; r++)
            {
                AccessRole role = (AccessRole)r;
                RectTransform row = flow.Row(62f);
                UiKit.RowText(row, RoleNames[r], TextStyle.BodyBold, 16f, RoleColW - 20f,
                    Theme.Text, false, 24f, 11f);
                UiKit.RowText(row, RoleHelp[r], TextStyle.Caption, 16f, RoleColW - 20f,
                    Theme.TextMuted, false, 20f, -12f);

                // The union of all eight column flags, used by the All/None button of this row.
                WardPerm all = WardPerm.None;
                foreach (WardPerm col in Columns) all |= col;
                for (int c = 0; c < Columns.Length; c++)
                {
                    WardPerm perm = Columns[c];
                    // A column shows "Yes" only when the role has that column's whole flag set.
                    bool on = (_rules.For(role) & perm) == perm;
                    Button b = UiKit.Button(row, on ? "Yes" : "No",
                        on ? ButtonKind.Primary : ButtonKind.Secondary, () =>
                        {
                            // XOR flips only this column's bit. For example, Build|Doors with
                            // Doors clicked becomes Build.
                            _rules.Set(role, _rules.For(role) ^ perm);
                            Rebuild();
                        }, true, true, cbW - 8f);
                    UiKit.PlaceInRow(b.transform as RectTransform, RoleColW + c * cbW + 4f,
                        cbW - 8f, (b.transform as RectTransform).sizeDelta.y);
                }
                // The button reads "None" only when all eight columns are on, and it clears them.
                // Otherwise it reads "All" and sets them. The & ~all and | all forms touch only
                // the column bits, so any other bits in the role's value are kept.
                bool full = (_rules.For(role) & all) == all;
                Button none = UiKit.Button(row, full ? "None" : "All", ButtonKind.Secondary,
                    () => { _rules.Set(role, full
                        ? _rules.For(role) & ~all : _rules.For(role) | all); Rebuild(); },
                    true, true, 72f);
                UiKit.PlaceInRow(none.transform as RectTransform, 4f,
                    72f, (none.transform as RectTransform).sizeDelta.y, true);
            }

            flow.Text("Other: levers, item stands, beds and the rest of what you can use.",
                TextStyle.Caption, Theme.TextMuted, TextAnchor.UpperLeft, 22f, 8f);

            // ---- Peace ----
            flow.Space(24f);
            flow.Header("Peace");
            RectTransform peace = flow.Row(62f);
            UiKit.RowText(peace, "No fighting between players inside the ward", TextStyle.BodyBold,
                16f, 600f, Theme.Text, false, 24f, 11f);
            UiKit.RowText(peace, _rules.NoPvp
                    ? "Players can't hurt each other here, PvP on or not."
                    : "Players who both have PvP on may fight here.",
                TextStyle.Caption, 16f, 600f, Theme.TextMuted, false, 20f, -12f);
            Button pvp = UiKit.Button(peace, _rules.NoPvp ? "On" : "Off",
                _rules.NoPvp ? ButtonKind.Primary : ButtonKind.Secondary,
                () => { _rules.NoPvp = !_rules.NoPvp; Rebuild(); }, true, true, 120f);
            UiKit.PlaceInRow(pvp.transform as RectTransform,
                4f, 120f,
                (pvp.transform as RectTransform).sizeDelta.y, true);

            // ---- Permitted players ----
            flow.Space(24f);
            // The "/ 30" here is display text and is not checked in this method.
            flow.Header("Permitted players", $"{_rules.Players.Count} / 30");
            flow.Text("They get the Permitted players rights above for good, online or not. "
                      + "Character names on this realm.",
                TextStyle.Caption, Theme.TextMuted, TextAnchor.UpperLeft, 22f, 6f);

            RectTransform input = flow.Strip(40f, 10f);
            _nameInput = UiKit.Input(input, "Character name", _nameText, new Vector2(0f, 0.5f),
                Vector2.zero, 300f, InputField.ContentType.Standard, 24, 36f);
            UiKit.PlaceInRow(_nameInput.transform as RectTransform, 16f,
                300f, 36f);
            Button add = UiKit.Button(input, "Add player", ButtonKind.Primary, AddPlayer,
                true, false, 160f);
            UiKit.PlaceInRow(add.transform as RectTransform, 328f,
                160f, 40f);
            // onEndEdit also fires when the field loses focus. The Return and KeypadEnter check
            // means clicking away does not add the name.
            _nameInput.onEndEdit.AddListener(_ =>
            {
                if (ZInput.GetKeyDown(KeyCode.Return, false) || ZInput.GetKeyDown(KeyCode.KeypadEnter, false))
                    AddPlayer();
            });

            if (_rules.Players.Count == 0)
                flow.Text("Nobody added yet.", TextStyle.Small, Theme.TextMuted,
                    TextAnchor.UpperLeft, 24f, 6f);
            // Iterates a copy of the list, and each row's Remove button captures its own name.
            // RemoveAll drops every entry exactly equal to that name, then redraws.
            foreach (string name in _rules.Players.ToArray())
            {
                RectTransform player = flow.Row(44f, false, null, 6f);
                UiKit.RowText(player, name, TextStyle.BodyBold, 16f,
                    400f, Theme.Text);
                string who = name;
                UiKit.RowButton(player, "Remove", 4f, 120f,
                    () => { _rules.Players.RemoveAll(n => n == who); Rebuild(); },
                    true, ButtonKind.Secondary);
            }
            UiKit.SetScrollHeight(content, flow.Y + 12f);

            // Layout is forced first so the saved scroll position applies to the new content
            // height, not the stale one.
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = keepScroll;

            // Save sends the ZDO captured at this build together with the current _rules, then
            // closes.
            ZDO ward = _ward;
            _win.NewFooter();
            _win.FooterButton("Save", ButtonKind.Primary, () =>
            {
                TerritoryClient.SaveWard(ward.m_uid, _rules);
                Close();
            });
            _win.FooterButton("Cancel", ButtonKind.Secondary, Close);
        }

        /// <summary>
        /// Subtitles under each role, parallel to RoleNames by index.
        /// </summary>
        private static readonly string[] RoleHelp =
        {
            "Added below, or on the ward", "Your current group",
            "Your guild's members", "Every other player"
        };

        /// <summary>
        /// The name passes through WardRules.CleanName first, and an empty result does nothing. The
        /// local player's own name is refused without regard to case. When _rules.AddPlayer fails,
        /// the toast says "already on the list" if HasPlayer finds the name, and "list full"
        /// otherwise. On success, both _nameText and the field are cleared so the redraw does not
        /// restore the name.
        /// </summary>
        internal static void AddPlayer()
        {
            string name = WardRules.CleanName(_nameInput != null ? _nameInput.text : "");
            if (name.Length == 0) return;
            if (string.Equals(name, Player.m_localPlayer?.GetPlayerName(),
                StringComparison.OrdinalIgnoreCase))
            {
                Toast.Show("That's you: you can always do everything here", Theme.Bad, 3f);
                return;
            }
            if (!_rules.AddPlayer(name))
            {
                Toast.Show(_rules.HasPlayer(name)
                    ? name + " is already on the list" : "The list is full", Theme.Bad, 3f);
                return;
            }
            _nameText = "";
            if (_nameInput != null) _nameInput.text = "";
            Rebuild();
        }
    }
}
