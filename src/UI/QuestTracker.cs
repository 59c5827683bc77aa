/*
 * Builds and refreshes a HUD panel on the right of the screen that lists quests, their objectives
 * with progress, and the distance and direction to unfinished targets. Create must run first,
 * because it builds the root and text that Tick needs. Tick then runs repeatedly: it shows or
 * hides the panel and repositions it on every call, but rebuilds the text at most every half
 * second. Tracked quest ids are stored as a comma-separated list in the player's custom data.
 * ToggleTracked writes that list and resets the timer, so the next Tick redraws at once. Settings
 * read before Bind fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.WowHud;

namespace ValheimMMO.UI;
// A tracker under the minimap showing the quests you chose to watch, with
// per-objective progress and a direction to each unfinished objective ("ahead-left · 180 m").
// Up to TrackedQuests quests at once. Tracked ids live in player custom data; with none
// tracked, completed quests come first, then the newest taken.
public static class QuestTracker
{
    private const float Width = 420f;
    private static RectTransform _root;
    private static Text _text;
    /// <summary>
    /// Time.time after which Tick may rebuild the text; setting it to 0 forces a rebuild on the
    /// next Tick.
    /// </summary>
    private static float _nextUpdate;
    /// <summary>
    /// Last string assigned to the text component. Create resets it to null so the first rebuild
    /// always assigns.
    /// </summary>
    private static string _shown;
    /// <summary>
    /// Reused by every rebuild and cleared by setting Length to 0, so each pass allocates no new
    /// builder.
    /// </summary>
    private static readonly StringBuilder Sb = new StringBuilder();

    // Items picked from the ground: a collect objective for one of these gets a minimap hint.
    private static readonly HashSet<string> PickableItems = new HashSet<string>
    {
        "Flint", "Stone", "Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow",
        "Dandelion", "Thistle", "Carrot", "Turnip", "Onion", "Barley", "Flax"
    };

    private static ConfigEntry<int> _max;
    private static ConfigEntry<int> _textSize;
    private static ConfigEntry<bool> _trackRep;

    /// <summary>
    /// Before Bind this reads false, and setting it does nothing.
    /// </summary>
    public static bool TrackReputationQuests { get => _trackRep?.Value ?? false; set { if (_trackRep != null) _trackRep.Value = value; } }

    // The tracker text read at 17px and was hard to see against the world.
    public static int TextSize => Mathf.Clamp(_textSize?.Value ?? 19, 14, 26);

    public static void Bind(ConfigFile config)
    {
        _max = config.Bind("Hud", "TrackedQuests", 4, new ConfigDescription(
            "How many quests the quest tracker shows at most (the rest are in the Adventure Guide)",
            new AcceptableValueRange<int>(1, 12)));
        _textSize = config.Bind("Hud", "QuestTrackerTextSize", 19, new ConfigDescription(
            "Text size of the quest tracker (ticket #40: it was 17 and hard to read)",
            new AcceptableValueRange<int>(14, 26)));
        // Updates the font size of an existing tracker live; before Create, _text is null and
        // nothing happens.
        _textSize.SettingChanged += (s, e) => { if (_text != null) _text.fontSize = TextSize; };
        _trackRep = config.Bind("Hud", "TrackReputationQuests", false,
            "Grey quests that still give reputation get a blue ! over their quest giver and a map marker, like other quests");
    }

    /// <summary>
    /// Clamped here as well as by the config range, and 4 is used before Bind.
    /// </summary>
    public static int MaxShown => Mathf.Clamp(_max?.Value ?? 4, 1, 12);

    public const string KeyTracked = "ValheimMMO.QuestTracked";   // "id1,id2,..."

    /// <summary>
    /// Returns a fresh list built from the stored string. It drops empty entries, ids that are no
    /// longer active, and repeats. For example, "a,,b,a,x" with only a and b active gives [a, b].
    /// Stale ids stay in the stored string until ToggleTracked rewrites it.
    /// </summary>
    public static List<string> Tracked(Player p)
    {
        if (p == null || !p.m_customData.TryGetValue(KeyTracked, out string raw) || string.IsNullOrEmpty(raw))
            return new List<string>();
        var active = Quests.QuestState.Get(p).Active;
        return raw.Split(',').Where(id => id.Length > 0 && active.ContainsKey(id)).Distinct().ToList();
    }

    public static bool IsTracked(Player p, string id) => Tracked(p).Contains(id);

    /// <summary>
    /// Removes a tracked id, or adds it while under the cap. With a cap of 4 and 4 already tracked,
    /// adding returns the message and writes nothing. Each write stores the filtered list, which
    /// also prunes ids of quests no longer active.
    /// </summary>
    public static string ToggleTracked(Player p, string id)
    {
        var cur = Tracked(p);
        if (cur.Contains(id)) cur.Remove(id);
        else
        {
            if (cur.Count >= MaxShown) return $"You can track up to {MaxShown} quests: stop tracking one first";
            cur.Add(id);
        }
        p.m_customData[KeyTracked] = string.Join(",", cur.ToArray());
        _nextUpdate = 0f;
        return null; // null = no chat message, the caller's UI change is the feedback
    }

    public static void Create()
    {
        // Without a canvas, _root stays null, so Tick returns immediately.
        var canvas = UiKit.Canvas;
        if (canvas == null) return;
        _shown = null;
        _nextUpdate = 0f;
        // Anchored at the right middle of the canvas with a top-right pivot, 20 units in from the
        // edge. Its top starts 200 units above centre, and Place may lower it.
        _root = UiKit.Rect("ValheimMMO_QuestTracker", canvas, new Vector2(1f, 0.5f), new Vector2(-20f, 200f),
            new Vector2(Width, 60f), new Vector2(1f, 1f));
        // The backdrop extends 6 units past the root. Marking it ignoreLayout below keeps the
        // layout group from stacking it as a row.
        var back = UiKit.Stretch("Backdrop", _root, -6f);
        UiKit.Img(back, KitSprites.Shadow, new Color(0f, 0f, 0f, 0.3f), true);

        var vlg = _root.gameObject.AddComponent<VerticalLayoutGroup>();
        vlg.padding = new RectOffset(16, 16, 12, 12);
        vlg.spacing = 4f;
        vlg.childAlignment = TextAnchor.UpperRight;
        vlg.childControlWidth = true; vlg.childControlHeight = true; vlg.childForceExpandHeight = false;
        // The root's height follows the preferred heights of the header and text; its width stays
        // fixed.
        var fit = _root.gameObject.AddComponent<ContentSizeFitter>();
        fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        back.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;

        var head = UiKit.MakeText(_root, "Quests", TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleRight);
        // Swaps the header's drop shadow for an outline.
        UnityEngine.Object.Destroy(head.GetComponent<Shadow>());
        var o = head.gameObject.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.8f);

        _text = UiKit.MakeText(_root, "", TextStyle.Hud, Color.white, TextAnchor.UpperRight);
        _text.font = Theme.Body;
        _text.fontSize = TextSize;
        _text.horizontalOverflow = HorizontalWrapMode.Wrap;

        // Stays hidden until Tick decides to show it.
        _root.gameObject.SetActive(false);
    }

    // Keeps the tracker below the world event line, the death feed and the play-test panel
    // whenever they are shown (their Bottom is in screen space, converted to canvas units).
    private static void Place()
    {
        // Starts at 200 canvas units, and each of the three panels that reports a Bottom above 0
        // can only lower it. The 16 * scale term keeps a 16-unit gap. Worked example: with canvas
        // scale 2, canvas y 540 and Bottom 900, the result is (900 - 32 - 540) / 2 = 164. A zero
        // scale falls back to 1.
        float target = 200f;
        if (WorldEventTracker.Bottom > 0f &&
            _root.parent is RectTransform canvasRt)
        {
            float scale = canvasRt.lossyScale.y > 0f ? canvasRt.lossyScale.y : 1f;
            float gap = (WorldEventTracker.Bottom - 16f * scale - canvasRt.position.y) / scale;
            target = Mathf.Min(target, gap);
        }
        if (Social.DeathFeed.Bottom > 0f &&
            _root.parent is RectTransform canvasRt2)
        {
            float scale = canvasRt2.lossyScale.y > 0f ? canvasRt2.lossyScale.y : 1f;
            target = Mathf.Min(target, (Social.DeathFeed.Bottom - 16f * scale - canvasRt2.position.y) / scale);
        }
        if (Playtest.PlaytestPanel.Bottom > 0f &&
            _root.parent is RectTransform canvasRt3)
        {
            float scale = canvasRt3.lossyScale.y > 0f ? canvasRt3.lossyScale.y : 1f;
            target = Mathf.Min(target, (Playtest.PlaytestPanel.Bottom - 16f * scale - canvasRt3.position.y) / scale);
        }
        // Writes only when off by more than half a unit, so an unchanged position does not dirty
        // the layout every frame.
        if (Mathf.Abs(_root.anchoredPosition.y - target) > 0.5f)
            _root.anchoredPosition = new Vector2(-20f, target);
    }

    public static void Tick()
    {
        if (_root == null) return;
        var player = Player.m_localPlayer;
        // Hidden when there is no player or HUD, when the HUD is hidden by the user, while the
        // inventory or the large map is open, or when there are no active quests and no tracked
        // group quest.
        bool show = player != null && Hud.instance != null && !Hud.IsUserHidden() && !InventoryGui.IsVisible() &&
                    !(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large) &&
                    (Quests.QuestState.Get(player).Active.Count > 0 || Quests.GroupQuestClient.HasTracked);
        if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        // Placement runs on every call while shown; the text below refreshes only every 0.5 s.
        if (show) Place(); // follow the world event line and the death feed between updates

        if (!show || Time.time < _nextUpdate) return;
        _nextUpdate = Time.time + 0.5f;

        Sb.Length = 0;
        // Keeps only ids that have a definition, so Get returns a quest for every id in the loop
        // below.
        var actives = Quests.QuestState.Get(player).Active.Keys
            .Where(id => Quests.QuestManager.Get(id) != null).ToList();
        var tracked = Tracked(player).Where(actives.Contains).Take(MaxShown).ToList();
        // Nothing tracked: completed quests first, then the newest taken.
        var quests = tracked.Count > 0 ? tracked : actives
            .Select((id, i) => new { id, i })
            .OrderByDescending(x => Quests.QuestManager.IsComplete(player, Quests.QuestManager.Get(x.id)))
            .ThenByDescending(x => x.i)
            .Take(MaxShown)
            .Select(x => x.id).ToList();
        // The list is either the capped tracked ids or the fallback: complete quests first, then
        // by reverse position in the enumeration order of Active's keys.
        foreach (var id in quests)
        {
            var q = Quests.QuestManager.Get(id);
            if (Sb.Length > 0) Sb.Append('\n');
            bool done = Quests.QuestManager.IsComplete(player, q);
            Sb.Append("<color=").Append(done ? Theme.HexGood : Theme.HexGold).Append("><b>").Append(q.title).Append("</b></color>");
            // Bounty wins over weekly, and only an id that is neither gets its seasonal event's
            // name.
            if (Quests.Bounties.IsBounty(id)) Sb.Append("  <color=").Append(Theme.HexInfo).Append(">Daily</color>");
            else if (Quests.Weeklies.IsWeekly(id)) Sb.Append("  <color=").Append(Theme.HexInfo).Append(">Weekly</color>");
            else
            {
                var ev = Events.SeasonalEvents.EventOf(id);
                if (ev != null) Sb.Append("  <color=").Append(Theme.HexInfo).Append('>').Append(ev.name).Append("</color>");
            }
            Sb.Append('\n');
            if (done)
            {
                // Hand-in beats the objective list: one line pointing at the NPC, with the
                // distance so the player knows how far before they arrive
                var hand = Quests.QuestManager.HandInNpc(q);
                // Says "Return to" when the hand-in NPC is the quest giver, otherwise "Go to". The
                // continue skips the objective list for finished quests.
                Sb.Append("<color=").Append(Theme.HexText).Append(">").Append(hand == q.npc ? "Return to " : "Go to ")
                  .Append(Quests.QuestManager.NpcName(hand)).Append(Near(player, Quests.QuestManager.NpcPosition(Quests.QuestManager.Npc(hand)))).Append("</color>\n");
                continue;
            }
            for (int oi = 0; oi < q.objectives.Count; oi++)
            {
                var obj = q.objectives[oi];
                int prog = Quests.QuestManager.Progress(player, q, oi);
                // An objective counts as done once progress reaches its count, and is then drawn
                // dim.
                bool oDone = prog >= obj.count;
                Sb.Append("<color=").Append(oDone ? Theme.HexDim : Theme.HexText).Append('>').Append(obj.label);
                // Talk objectives show no counter, only a direction while unfinished.
                if (obj.type != "talk") Sb.Append("  ")
                        .Append(prog)
                        .Append('/').Append(obj.count);
                if (!oDone && obj.type == "talk") Sb.Append(Near(player, Quests.QuestManager.NpcPosition(Quests.QuestManager.TalkTarget(player, obj.target))));
                if (!oDone && obj.type == "interact") Sb.Append(Near(player, Quests.QuestAreas.Target(player, q, oi)));
                // A live run gets its own status line under the objective.
                string runLine = null, runErr = null;
                // When Status gives a line, it goes on its own info-coloured row together with the
                // direction. Otherwise the direction is appended inline. runErr, if set, replaces
                // the normal hint below.
                if (!oDone && Quests.QuestRunClient.Handles(obj))
                {
                    var st = Quests.QuestRunClient.Status(player, q, oi, out var tgt, out runErr);
                    if (st != null) { runLine = st + Near(player, tgt); }
                    else Sb.Append(Near(player, tgt));
                }
                Sb.Append("</color>\n");
                if (runLine != null) Sb.Append("<color=").Append(Theme.HexInfo).Append(">  ").Append(runLine).Append("</color>\n");
                if (!oDone)
                {
                    string hint = runErr ?? Hint(obj);
                    if (hint != null) Sb.Append("<color=").Append(Theme.HexDim).Append("><i>").Append(hint).Append("</i></color>\n");
                }
            }
        }
        // Group quest progress, shown once below the player's own quests.
        string groupText = Quests.GroupQuestClient.TrackerText();
        // Separated by a blank line only when quest lines came before it.
        if (groupText.Length > 0) { Sb.Append(Sb.Length > 0 ? "\n" : ""); Sb.Append(groupText); Sb.Append('\n'); }
        // Counts active quests not shown. For example, 6 active with 4 shown gives "+2 more
        // quests".
        if (actives.Count > quests.Count)
        {
            int more = actives.Count - quests.Count;
            Sb.Append("<color=")
                .Append(Theme.HexDim).Append(">+")
                .Append(more).Append(more == 1 ? " more quest" : " more quests")
                .Append(" · quest log (").Append(AdventureGuidePanel.KeyLabel).Append(")</color>\n");
        }
        // The trailing newline is trimmed, and the text is assigned only when it changed, so an
        // unchanged tracker triggers no text rebuild.
        string s = Sb.ToString().TrimEnd('\n');
        if (s != _shown) { _shown = s; _text.text = s; }
        // Runs on every rebuild, even when the text did not change.
        Fit();
    }

    // preferredHeight is where the wrapped text's height actually lives; when it disagrees
    // with the text's rect, rebuild at once so the panel never clips its own bottom row.
    private static void Fit()
    {
        float want = _text.preferredHeight;
        float have = _text.rectTransform.rect.height;
        // A difference of 1 unit or less is treated as already fitting.
        if (Mathf.Abs(want - have) <= 1f) return;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
    }

    // Where() with a single leading space and no-break spaces inside, so the distance and the
    // direction never wrap apart.
    private static string Near(Player player, Vector3? target)
    {
        string s = Where(player, target);
        // Where returns "" or a string that starts with two spaces. Those two spaces are replaced
        // by one, and the remaining spaces become no-break spaces. For example, "  · 180 m
        // ahead-left" becomes " ·" followed by "180 m ahead-left" joined with no-break spaces.
        return s.Length <= 2 ? s : " " + s.Substring(2).Replace(' ', '\u00A0');
    }

    // Distance plus the direction relative to where the camera faces. "" with nothing to say,
    // so callers can simply omit the line.
    public static string Where(Player player, Vector3? target)
    {
        if (!target.HasValue || player == null) return "";
        // Horizontal distance only; height differences are ignored.
        var to = target.Value - player.transform.position; to.y = 0f;
        float d = to.magnitude;
        // Within 6 m the text is "here" with no direction.
        if (d < 6f) return "  · here";
        // Uses the flattened camera forward, or the player's forward when there is no camera.
        var fwd = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward; fwd.y = 0f;
        float ang = Vector3.SignedAngle(fwd.normalized, to.normalized, Vector3.up); // + = to the right
        float a = Mathf.Abs(ang);
        // The bands are: under 25° ahead, 25–70° ahead-side, 70–110° to the side, 110–155°
        // behind-side, over 155° behind. For example, -40° gives "ahead-left".
        string dir = a < 25f ? "ahead" : a > 155f ? "behind you"
            : a < 70f  ? (ang > 0f ? "ahead-right" : "ahead-left")
            : a < 110f ? (ang > 0f ? "to your right" : "to your left")
            : (ang > 0f ? "behind, right" : "behind, left");
        return $"  · {Mathf.RoundToInt(d)} m {dir}";
    }

    private static string Hint(Quests.ObjectiveDef obj)
    {
        switch (obj.type)
        {
            case "kill":     return "Red dots on your minimap";
            case "collect":
                // Gives a hint only for items in PickableItems; null means no hint line is drawn.
                if (!PickableItems.Contains(obj.target)) return null;
                return "Green dots on your minimap";
            case "explore":  return "Look for it on your map (M)";
            case "interact": return "Gold circle on your map; hold Use on the glowing ones";
            case "dungeon":  return "Clear it to its last boss (take the bounty before you go in)";
            case "puzzle":   return "A climb: look for its pin on your map; touch each banner on the way up";
            default:         return null;
        }
    }
}
