/*
 * Drives a tabbed staff window whose content is torn down and rebuilt whenever a signature string
 * changes. The signature is made of the tab, GmClient.Version, the armed button and the toggle
 * states. Tick runs every frame: it handles the open and close keys, re-requests server data every
 * five seconds, and compares the signature at most every 0.4 seconds. Input text survives a
 * rebuild because Rebuild copies Inputs into Fields before clearing. Destructive buttons need a
 * second click within five seconds, and Sure marks those requests with a confirm flag. The Test
 * members expose the tab, the visible text and layout overlaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Playtest;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.UI;

/// <summary>Staff tools: every action is sent to the server, which checks and logs it.</summary>
public static class GmPanel
{
    private const float Width = 780f;
    private const float Height = 780f;
    private const float StripH = 40f;
    private const float LabelW = 120f;
    /// <summary>
    /// Order matters: Refresh and Rebuild pick Support and Audit by index 3 and 4.
    /// </summary>
    private static readonly string[] Tabs = { "Self", "Players", "World", "Support", "Audit" };
    private static UiWindow _win;
    private static int _tab;
    /// <summary>
    /// Signature of the content currently built; setting it to "" forces a rebuild at the next
    /// signature check.
    /// </summary>
    private static string _built = "";
    /// <summary>
    /// _nextCheck throttles the signature comparison in Tick; _nextRefresh throttles the server
    /// requests in Refresh.
    /// </summary>
    private static float _nextCheck;
    private static float _nextRefresh;
    /// <summary>
    /// Last known text per input key; it seeds new inputs on rebuild and is what V returns when no
    /// live input exists.
    /// </summary>
    private static readonly Dictionary<string, string> Fields = new()
    {
        ["x"] = "0", ["z"] = "0", ["count"] = "1", ["radius"] = "20", ["level"] = "1",
        ["minutes"] = "30", ["step"] = "-1",
    };
    /// <summary>
    /// Live inputs of the current build only; Rebuild clears it after saving their text.
    /// </summary>
    private static readonly Dictionary<string, InputField> Inputs = new();
    /// <summary>
    /// Selected index per picker label, so any pickers with the same label share one index; the
    /// Sleep button reads the "World boss" entry.
    /// </summary>
    private static readonly Dictionary<string, int> Steps = new();
    /// <summary>
    /// armKey of the destructive button waiting for its confirming click; it only counts while
    /// Time.time is below _armedUntil.
    /// </summary>
    private static string _armed;
    private static float _armedUntil;
    private static int _campIdx, _dungeonIdx, _altarIdx, _eventIdx, _bossIdx;

    public static bool IsOpen => _win is { IsOpen: true };

    /// <summary>
    /// Clamps out-of-range indices, so 9 selects tab 4 (Audit); clearing _built and _nextCheck
    /// makes the next Tick rebuild at once.
    /// </summary>
    public static void TestTab(int tab)
    {
        _tab = Mathf.Clamp(tab, 0, Tabs.Length - 1);
        _built = "";
        if (IsOpen) { Refresh(); _nextCheck = 0f; }
    }
    public static int TestTabIndex => _tab;
    /// <summary>
    /// Joins every non-empty Text under the window, including button captions, or returns "" when
    /// closed.
    /// </summary>
    public static string TestText() => IsOpen
        ? string.Join(" | ", _win.Root.GetComponentsInChildren<Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)))
        : "";
    /// <summary>
    /// Collects world-space boxes of active buttons, inputs and standalone labels, then reports
    /// every pair whose overlap exceeds 2 units on both axes.
    /// </summary>
    public static string[] TestOverlaps()
    {
        static Rect Box(RectTransform rt)
        {
            var c = new Vector3[4]; rt.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left at index 0 and top-right at index 2, giving origin
            // and size.
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }
        if (!IsOpen) return Array.Empty<string>();
        var boxes = new List<KeyValuePair<string, Rect>>();
        foreach (var b in _win.Root.GetComponentsInChildren<Button>(false))
            boxes.Add(new("button '" + b.GetComponentInChildren<Text>()?.text + "'", Box((RectTransform)b.transform)));
        foreach (var i in _win.Root.GetComponentsInChildren<InputField>(false))
            boxes.Add(new("input " + (i.placeholder as Text)?.text, Box((RectTransform)i.transform)));
        foreach (var t in _win.Root.GetComponentsInChildren<Text>(false))
        {   // standalone row labels only: a label composed inside a control (a stepper) belongs to it
            if (string.IsNullOrEmpty(t.text)) continue;
            if (t.GetComponentInParent<Button>() != null || t.GetComponentInParent<InputField>() != null) continue;
            if (t.transform.parent != null && t.transform.parent.name == "Header") continue; // header bars hold their own text
            var rt = t.rectTransform;
            // A label stretched across the full width is skipped because it is not placed in a
            // strip slot.
            if (rt.anchorMin.x == 0f && rt.anchorMax.x == 1f) continue; // full-height wrap texts, not strip slots
            boxes.Add(new("label '" + t.text + "'", Box(rt)));
        }
        var overlaps = new List<string>();
        for (var i = 0; i < boxes.Count; i++)
            for (var j = i + 1; j < boxes.Count; j++)
            {   // shared border is not an overlap
                var a = boxes[i].Value; var b = boxes[j].Value;
                // Overlap widths; boxes spanning 0..100 and 99..200 give ox = 1, below the 2-unit
                // threshold, so they are not reported.
                var ox = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
                var oy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                if (ox > 2f && oy > 2f) overlaps.Add(boxes[i].Key + " overlaps " + boxes[j].Key);
            }
        return overlaps.ToArray();
    }

    public static void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    public static void Open()
    {
        // Only a GM session can open the panel.
        if (!GmClient.Mine) return;
        // The window is recreated if it was never built or has been destroyed.
        if (_win == null || !_win.Alive) _win = UiWindow.Create("GmPanel", Width, Height, Close);
        _win.Open();
        // Clearing the signature and check time makes the next Tick rebuild immediately.
        _built = "";
        _nextCheck = 0f;
        Refresh();
    }

    public static void Close()
    {
        if (!IsOpen) return;
        _win.Close();
    }

    private static void Refresh()
    {
        // The Support tab asks for tickets and every other tab for the audit log; only the Audit
        // tab passes a limit of 30.
        GmClient.Request("lists");
        GmClient.Request("players");
        GmClient.Request(_tab == 3 ? "tickets" : "audit",
            _tab == 4 ? new JObject { ["limit"] = 30 } : null);
        _nextRefresh = Time.time + 5f;
    }

    public static void Tick()
    {
        // Losing the local player or GM status closes the panel and stops all further handling.
        if (Player.m_localPlayer == null || !GmClient.Mine)
        {
            if (IsOpen) Close();
            return;
        }
        // A missing config entry yields KeyCode.None, which disables the toggle key.
        var key = Plugin.GmKey?.Value ?? KeyCode.None;
        if (IsOpen)
        {
            // && binds tighter than ||, so the key test is grouped; nothing closes while the user
            // is typing in a field.
            if (!UiKit.Typing && (UiKit.EscPressed() || key != KeyCode.None && ZInput.GetKeyDown(key)))
            {
                Close();
                return;
            }
            // The data refresh runs on its own five-second clock, unaffected by the 0.4-second
            // check below.
            if (Time.time >= _nextRefresh) Refresh();
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.4f;
            // The armed key is included only while unexpired, so expiry changes the signature and
            // reverts "Sure? Click again" to the normal label.
            var sig = _tab + "#" + GmClient.Version + "#" + (_armed != null && Time.time < _armedUntil ? _armed : "")
                      + "#" + PlaytestGuide.Active
                      + GmClient.God + GmClient.Vanish + GmClient.Fly + GmClient.Speed + "#" + GmClient.MapPick;
            if (sig != _built) Rebuild(sig);
            return;
        }
        // Opening with the key also requires AbilityRunner to accept input.
        if (key != KeyCode.None && ZInput.GetKeyDown(key) && AbilityRunner.CanTakeInput()) Open();
    }

    // ---------------- field access ----------------

    private static string V(string key) => Inputs.TryGetValue(key, out var i) && i != null
        ? i.text.Trim()
        : (Fields.TryGetValue(key, out var f) ? f : "");

    /// <summary>
    /// Creates an input seeded from Fields and registers it in Inputs, so V then reads its live
    /// text.
    /// </summary>
    private static void Field(RectTransform strip, string key, string placeholder, float x, float w, int limit = 64)
    {
        var input = UiKit.Input(strip, placeholder,
            Fields.TryGetValue(key, out var cur) ? cur : "", new Vector2(0f, 0.5f), Vector2.zero, w,
            InputField.ContentType.Standard, limit);
        UiKit.PlaceInRow((RectTransform)input.transform, x, w, 36f);
        Inputs[key] = input;
    }

    /// <summary>
    /// Places a button at x along the strip, using the button's own height.
    /// </summary>
    private static Button LeftButton(RectTransform strip, string label, float x, float w, Action go,
        ButtonKind kind = ButtonKind.Secondary)
    {
        var b = UiKit.Button(strip, label, kind, go, true, true, w);
        UiKit.PlaceInRow((RectTransform)b.transform, x, w, ((RectTransform)b.transform).sizeDelta.y);
        return b;
    }

    /// <summary>
    /// Returns the next free x: x plus the button width plus an 8-unit gap. The default width is
    /// max(70, 18 + 9 per character): "Go" gives 70 and "Heal / refill" (13 characters) gives 135.
    /// For destructive buttons, the first click arms the button for five seconds and forces a
    /// rebuild. A second click inside that window disarms it and runs the action. Only one armKey
    /// can be armed at a time.
    /// </summary>
    private static float Btn(RectTransform strip, float x, string label, Action click, float w = 0f, bool destructive = false, string armKey = null)
    {
        if (w <= 0f) w = Mathf.Max(70f, 18f + label.Length * 9f);
        var armed = destructive && _armed == armKey && Time.time < _armedUntil;
        Action go = click;
        if (destructive)
            go = () =>
            {
                if (_armed == armKey && Time.time < _armedUntil) { _armed = null; click(); }
                else { _armed = armKey; _armedUntil = Time.time + 5f; _built = ""; }
            };
        LeftButton(strip, armed ? "Sure? Click again" : label, x, armed ? 150f : w, go,
            destructive ? ButtonKind.Destructive : ButtonKind.Secondary);
        return x + (armed ? 150f : w) + 8f;
    }

    private static JObject Args(params object[] kv)
    {
        var a = new JObject();
        // Reads key/value pairs; a trailing unpaired key is ignored and a null value becomes "".
        // For example, Args("on", true) gives {"on": true}.
        for (var i = 0; i + 1 < kv.Length; i += 2) a[(string)kv[i]] = JToken.FromObject(kv[i + 1] ?? "");
        return a;
    }

    private static JObject Sure(params object[] kv)
    {
        var a = Args(kv);
        // Requests built with Sure carry confirm = true.
        a["confirm"] = true;
        return a;
    }

    /// <summary>
    /// Falls back when the text is not an integer, such as an empty field.
    /// </summary>
    private static int Int(string key, int fallback) => int.TryParse(V(key), out var v) ? v : fallback;

    // ---------------- pickers ----------------

    private static string[] Names(string listKey, string field)
    {
        // With field null the list items are plain strings; otherwise the named property of each
        // item is taken. It returns empty until the "lists" data has arrived.
        var lists = GmClient.Data.TryGetValue("lists", out var l) ? l[listKey] as JArray : null;
        return lists == null ? Array.Empty<string>() : lists.Select(x => field == null ? (string)x : (string)x[field]).ToArray();
    }

    /// <summary>
    /// With no items it shows a caption and advances x by 408. Otherwise it lays out the label
    /// (120), "&lt;" at +120, the item at +164, "&gt;" at +400 and the go button at +448, 80 wide,
    /// so it returns x + 536.
    /// </summary>
    private static float Stepper(RectTransform strip, string label, string[] items, ref int idx, float x, Action<string> go, string goLabel)
    {
        if (items.Length == 0)
        {
            UiKit.RowText(strip, label + ": none in this world", TextStyle.Caption, x, 400f, Theme.TextDim);
            return x + 408f;
        }
        // Clamped because the list can shrink between builds; cur is captured so go acts on the
        // item shown at build time.
        idx = Mathf.Clamp(idx, 0, items.Length - 1);
        var cur = idx;
        UiKit.RowText(strip, label + ":", TextStyle.Body, x, LabelW, Theme.GoldBright);
        LeftButton(strip, "<", x + LabelW, 36f, () => _stepBack(label, items.Length));
        UiKit.RowText(strip, items[cur], TextStyle.Body, x + LabelW + 44f, 230f, Theme.Text);
        LeftButton(strip, ">", x + LabelW + 280f, 36f, () => _stepForward(label, items.Length));
        return Btn(strip, x + LabelW + 328f, goLabel, () => go(items[cur]), 80f);
    }

    private static void _stepBack(string label, int n)
    {
        // Wraps backwards: with n = 3 and a stored 0, (0 + 3 - 1) % 3 = 2.
        Steps[label] = ((Steps.TryGetValue(label, out var v) ? v : 0) + n - 1) % n;
        _built = "";
    }

    private static void _stepForward(string label, int n)
    {
        // Wraps forwards: with n = 3 and a stored 2, (2 + 1) % 3 = 0.
        Steps[label] = ((Steps.TryGetValue(label, out var v) ? v : 0) + 1) % n;
        _built = "";
    }

    private static float Pick(RectTransform strip, string label, string[] items, float x, Action<string> go, string goLabel)
    {
        // Unvisited pickers start at index 0.
        var idx = Steps.TryGetValue(label, out var v) ? v : 0;
        return Stepper(strip, label, items, ref idx, x, go, goLabel);
    }

    // ---------------- tabs ----------------

    private static void Rebuild(string sig)
    {
        // Saves the typed text before the inputs are destroyed, so values persist across rebuilds
        // and tab switches.
        foreach (var kv in Inputs.ToList()) if (kv.Value != null) Fields[kv.Key] = kv.Value.text;
        Inputs.Clear();
        // Set before building, so a click that clears _built triggers the next rebuild.
        _built = sig;
        _win.SetTitle("GM panel", GmClient.Mine ? "Staff tools: every action is checked by the server and logged" : "");
        // Switching tabs also refreshes, so the tickets or audit request matches the new tab.
        _win.SetTabs(Tabs, _tab, i =>
        {
            _tab = i;
            _built = "";
            Refresh();
        });
        var content = _win.NewContent();
        _win.NoFooter();
        var flow = new Flow(content, 0f);
        // Any index other than 0 to 3 builds the Audit tab.
        switch (_tab)
        {
            case 0: BuildSelf(flow); break;
            case 1: BuildPlayers(flow); break;
            case 2: BuildWorld(flow); break;
            case 3: BuildSupport(flow); break;
            default: BuildAudit(flow); break;
        }
    }

    private static void BuildSelf(Flow flow)
    {
        flow.Header("You");
        var s = flow.Strip(StripH);
        // Each toggle sends the inverse of the current state; the label updates when the state,
        // which is part of the signature, changes.
        var x = Btn(s, 0f, "God mode: " + (GmClient.God ? "ON" : "off"),
            () => GmClient.Request("god", Args("on", !GmClient.God)), 150f);
        x = Btn(s, x, "Vanish: " + (GmClient.Vanish ? "ON" : "off"),
            () => GmClient.Request("vanish", Args("on", !GmClient.Vanish)), 150f);
        x = Btn(s, x, "Fly: " + (GmClient.Fly ? "ON" : "off"),
            () => GmClient.Request("fly", Args("on", !GmClient.Fly)), 130f);
        Btn(s, x, "Heal / refill", () => GmClient.Request("heal"), 130f);
        s = flow.Strip(StripH);
        UiKit.RowText(s, $"Run speed x{GmClient.Speed:0.#}", TextStyle.Body, 0f, 150f, Theme.GoldBright);
        x = 150f;
        // mul copies the loop variable, so each button sends its own multiplier from 1 to 5.
        for (var m = 1; m <= 5; m++)
        {
            var mul = m;
            x = Btn(s, x, "x" + m, () => GmClient.Request("speed", Args("value", mul)), 56f);
        }
        flow.Header("Teleport");
        s = flow.Strip(StripH);
        Field(s, "x", "x", 0f, 110f, 8);
        Field(s, "z", "z", 118f, 110f, 8);
        x = Btn(s, 236f, "Go", () =>
        {
            // An unparsable coordinate leaves the out value at 0, so the request teleports to 0 on
            // that axis.
            float.TryParse(V("x"), out var px);
            float.TryParse(V("z"), out var pz);
            GmClient.Request("tp", Args("x", px, "z", pz));
        }, 60f);
        Btn(s, x, GmClient.MapPick ? "Click the map..." : "Pick on map", () =>
        {
            // Closes the panel and opens the large map so the next map click supplies the
            // destination.
            GmClient.MapPick = true;
            Close();
            if (Minimap.instance != null)
                Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }, 150f);
        s = flow.Strip(StripH);
        Field(s, "tpplayer", "player name", 0f, 200f, 16);
        Btn(s, 208f, "Go to player", () => GmClient.Request("tp", Args("player", V("tpplayer"))), 150f);
        s = flow.Strip(StripH);
        Pick(s, "Camp", Names("camps", "name"), 0f,
            n => GmClient.Request("tp", Args("camp", Names("camps", "id")[Array.IndexOf(Names("camps", "name"), n)])), "Go");
        s = flow.Strip(StripH);
        Pick(s, "Dungeon", Names("dungeons", "name"), 0f, n => GmClient.Request("tp", Args("dungeon", n)), "Go");
        s = flow.Strip(StripH);
        Pick(s, "Boss altar", Names("altars", "name"), 0f, n => GmClient.Request("tp", Args("altar", n)), "Go");
        flow.Header("Playtest");
        s = flow.Strip(StripH);
        // Toggling the guide also closes the panel.
        HoverTip.Add((RectTransform)LeftButton(s, PlaytestGuide.Active ? "Close playtest guide" : "Playtest guide", 0f, 220f, () =>
        {
            PlaytestGuide.Toggle();
            Close();
        }, ButtonKind.Primary).transform, "A step-by-step solo guide from level 1 to the level cap for your class: where to go and what to do to test quests, trainers and systems. Group content is only shown as \"now in range\".");
        flow.Note("Vanish hides you from players, creatures, /who and friends lists. A GM character can't trade, mail, bank, party, fight players or take loot.", StripH, TextAnchor.UpperLeft);
    }

    private static void BuildPlayers(Flow flow)
    {
        flow.Header("Player");
        var s = flow.Strip(StripH);
        Field(s, "name", "character name", 0f, 200f, 16);
        // Copies the current target into both Fields and the live input, then forces a rebuild so
        // the label updates.
        var x = Btn(s, 208f, "Use target" + (GmClient.TargetPlayer.Length > 0 ? " (" + GmClient.TargetPlayer + ")" : ""),
            () => { Fields["name"] = GmClient.TargetPlayer; if (Inputs.TryGetValue("name", out var ni) && ni != null) ni.text = GmClient.TargetPlayer; _built = ""; }, 230f);
        Btn(s, x, "Inspect", () => GmClient.Request("inspect", Args("name", V("name"))), 90f);
        s = flow.Strip(StripH);
        x = Btn(s, 0f, "Go to", () => GmClient.Request("tp_to", Args("name", V("name"))), 80f);
        x = Btn(s, x, "Summon", () => GmClient.Request("summon", Args("name", V("name"))), 90f);
        x = Btn(s, x, "Unstuck", () => GmClient.Request("unstuck", Args("name", V("name"))), 90f);
        x = Btn(s, x, "Revive", () => GmClient.Request("revive", Args("name", V("name"))), 90f);
        Btn(s, x, "Heal", () => GmClient.Request("heal_player", Args("name", V("name"))), 80f);
        flow.Header("Moderation and gifts (a reason is required for gifts)");
        s = flow.Strip(StripH);
        Field(s, "reason", "reason", 0f, 300f, 120);
        // Each destructive button has its own armKey, so arming Kick does not confirm Mute. The
        // minutes field starts at the returned x, and Mute sits 68 units further (60 width plus 8
        // gap).
        x = Btn(s, 308f, "Kick", () => GmClient.Request("kick", Sure("name", V("name"), "reason", V("reason"))), 80f, true, "kick");
        Field(s, "minutes", "min", x, 60f, 6);
        Btn(s, x + 68f, "Mute", () => GmClient.Request("mute", Sure("name", V("name"), "reason", V("reason"), "minutes", Int("minutes", 30))), 80f, true, "mute");
        s = flow.Strip(StripH);
        Field(s, "item", "item prefab", 0f, 200f, 48);
        Field(s, "count", "count", 208f, 70f, 5);
        Btn(s, 286f, "Give item", () => GmClient.Request("give_item", Sure("name", V("name"), "prefab", V("item"), "count", Int("count", 1), "reason", V("reason"))), 110f, true, "give");
        s = flow.Strip(StripH);
        Field(s, "copper", "copper", 0f, 200f, 9);
        // Copper is parsed as long; unparsable text sends 0.
        Btn(s, 208f, "Give copper", () => GmClient.Request("give_copper", Sure("name", V("name"), "copper", long.TryParse(V("copper"), out var c) ? c : 0L, "reason", V("reason"))), 130f, true, "copper");
        flow.Header("Quests and lockouts");
        s = flow.Strip(StripH);
        Field(s, "quest", "quest id", 0f, 240f, 80);
        Field(s, "step", "step", 248f, 60f, 3);
        // The step defaults to -1 when the field is blank or not a number.
        x = Btn(s, 316f, "Complete", () => GmClient.Request("quest", Sure("name", V("name"), "quest", V("quest"), "action", "complete", "step", Int("step", -1))), 100f, true, "qc");
        Btn(s, x, "Reset", () => GmClient.Request("quest", Sure("name", V("name"), "quest", V("quest"), "action", "reset", "step", Int("step", -1))), 80f, true, "qr");
        s = flow.Strip(StripH);
        Field(s, "lockkind", "dungeon | raid | boss", 0f, 200f, 10);
        Field(s, "lockid", "id", 208f, 200f, 40);
        Btn(s, 416f, "Reset lockout", () => GmClient.Request("lockout_reset", Sure("name", V("name"), "kind", V("lockkind"), "id", V("lockid"))), 140f, true, "lock");
        // Shown only after inspect data has arrived; empty lines, such as a missing territory
        // entry, are filtered out below.
        if (GmClient.Data.TryGetValue("inspect", out var ip) && ip is JObject I)
        {
            flow.Header("Inspect: " + (string)I["name"]);
            var lines = new List<string>
            {
                $"Level {I["level"]} {I["cls"]}   {I["copper"]} copper   strikes {I["strikes"]}   {((bool?)I["online"] == true ? "online" : "offline")}",
                $"Account {(Social.StreamerMode.On ? "(hidden: streamer mode)" : (string)I["account"])}   zone {(string)I["zone"]}" + (I["position"] is JArray p ? $"   at {p[0]}, {p[1]}, {p[2]}" : ""),
                "Gear: " + (I["gear"] is JArray gg ? string.Join(", ", gg.Select(g => (string)g["item"])) : ""),
                "Quests: " + (I["quests"] is JArray qq
                    ? string.Join("; ", qq.Select(q => (string)q["title"] + " (" + string.Join(", ", ((JArray)q["steps"]).Select(st => $"{st["step"]}: {st["have"]}/{st["need"]}")) + ")"))
                    : "") + $"   done {I["questsDone"]}",
                I["territory"] is JObject ter1 ? $"Wards {ter1["wards"]}/{ter1["wardLimit"]}  portals {ter1["portals"]}/{ter1["portalLimit"]}  in {((JArray)ter1["standingInWardOf"]).Count} ward(s)" : "",
            };
            // Overflow keeps each long summary on a single line instead of wrapping it.
            foreach (var line in lines.Where(l => l.Length > 0))
                flow.Text(line, TextStyle.Caption, Theme.TextDim).horizontalOverflow = HorizontalWrapMode.Overflow;
        }
    }

    private static void BuildWorld(Flow flow)
    {
        flow.Header("Creature under the crosshair: " + (GmClient.TargetCreature.Length > 0 ? GmClient.TargetCreatureName : "none"));
        var s = flow.Strip(StripH);
        // The target is read at build time, so Kill and Remove act on the creature named in the
        // header when the row was built.
        var zdo = GmClient.TargetCreature;
        var x = Btn(s, 0f, "Kill", () => GmClient.Request("creature_kill", Sure("zdo", zdo)), 80f, true, "ck");
        x = Btn(s, x, "Remove", () => GmClient.Request("creature_remove", Sure("zdo", zdo)), 90f, true, "cr");
        flow.Header("Around you");
        s = flow.Strip(StripH);
        Field(s, "radius", "radius", 0f, 80f, 4);
        // The radius falls back to 20 when the field is not an integer.
        x = Btn(s, 88f, "Kill all hostile", () => GmClient.Request("kill_radius", Sure("radius", Int("radius", 20))), 150f, true, "kr");
        x = Btn(s, x, "Remove dropped items", () => GmClient.Request("remove_items", Sure("radius", Int("radius", 20))), 200f, true, "ri");
        s = flow.Strip(StripH);
        Field(s, "bossid", "boss id (blank: nearest)", 0f, 220f, 40);
        x = Btn(s, 228f, "Despawn boss", () => GmClient.Request("despawn_boss", Sure("id", V("bossid"))), 140f, true, "db");
        // Sure() with no pairs sends only the confirm flag.
        Btn(s, x, "Reset location", () => GmClient.Request("location_reset", Sure()), 150f, true, "rl");
        flow.Header("World events and bosses");
        s = flow.Strip(StripH);
        x = Pick(s, "Event", Names("events", null), 0f, id => GmClient.Request("event", Sure("action", "start", "id", id)), "Start");
        // "Stop all" sends an empty id with the stop action.
        Btn(s, x, "Stop all", () => GmClient.Request("event", Sure("action", "stop", "id", "")), 100f, true, "es");
        s = flow.Strip(StripH);
        x = Pick(s, "World boss", Names("bosses", null), 0f, id => GmClient.Request("event", Sure("action", "boss_wake", "id", id)), "Wake");
        // Sleep reads the same "World boss" index as the picker, clamped to the list, so it
        // targets the boss currently shown.
        var bosses = Names("bosses", null);
        if (bosses.Length > 0)
            Btn(s, x, "Sleep", () => GmClient.Request("event", Sure("action", "boss_sleep", "id",
                bosses[Mathf.Clamp(Steps.TryGetValue("World boss", out var v) ? v : 0, 0, bosses.Length - 1)])), 80f, true, "bs");
        flow.Header("Building piece under the crosshair: " + (GmClient.TargetPiece.Length > 0 ? GmClient.TargetPieceName : "none"));
        s = flow.Strip(StripH);
        var piece = GmClient.TargetPiece;
        x = Btn(s, 0f, "Inspect owner", () => GmClient.Request("piece_inspect", Args("zdo", piece)), 140f);
        Field(s, "reason", "reason (required)", x, 260f, 120);
        Btn(s, x + 268f, "Remove piece", () => GmClient.Request("piece_remove", Sure("zdo", piece, "reason", V("reason"))), 140f, true, "pr");
        if (GmClient.Data.TryGetValue("piece_inspect", out var pp) && pp is JObject PO)
            flow.Text($"{PO["prefab"]} built by {PO["creator"]} (account {PO["ownerAccount"]}), wards: {string.Join(", ", ((JArray)PO["wards"]).Select(w => (string)w))}", TextStyle.Caption, Theme.TextDim);
        flow.Header("Spawn (testing)");
        s = flow.Strip(StripH);
        Field(s, "prefab", "creature or item prefab", 0f, 220f, 48);
        Field(s, "count", "n", 228f, 50f, 3);
        Field(s, "level", "lv", 286f, 50f, 1);
        x = Btn(s, 344f, "Creature", () => GmClient.Request("spawn", Sure("kind", "creature", "prefab", V("prefab"), "count", Int("count", 1), "level", Int("level", 1))), 100f, true, "sc");
        Btn(s, x, "Item to my bags", () => GmClient.Request("spawn", Sure("kind", "item", "prefab", V("prefab"), "count", Int("count", 1))), 160f, true, "si");
    }

    private static void BuildSupport(Flow flow)
    {
        flow.Header("Open tickets and bug reports", "refreshes every few seconds");
        if (GmClient.Data.TryGetValue("tickets", out var t) && t is JArray tickets && tickets.Count > 0)
            foreach (var tk in tickets.Take(12))
            {
                var id = (int)tk["id"];
                var row = flow.Row(52f);
                var title = UiKit.RowText(row, $"#{id} [{tk["category"]}] {tk["title"]}", TextStyle.BodyBold, 8f, 520f, Theme.Text,
                    height: 24f, y: 10f);
                // Rich text is off so ticket titles and reporter text render literally.
                title.supportRichText = false;
                var sub = UiKit.RowText(row, $"{tk["reporter"]}   {tk["biome"]}   at {tk["x"]}, {tk["z"]}", TextStyle.Caption, 8f, 520f, Theme.TextDim,
                    height: 20f, y: -12f);
                sub.supportRichText = false;
                LeftButton(row, "Go there", 600f, 130f, () => GmClient.Request("tp_report", Args("id", id)));
            }
        else flow.Note("No open reports.", StripH, TextAnchor.MiddleCenter);
    }

    private static void BuildAudit(Flow flow)
    {
        flow.Header("Latest staff actions");
        // Shows at most 22 entries from the requested batch.
        if (GmClient.Data.TryGetValue("audit", out var d) && (d["items"] as JArray) is { Count: > 0 } items)
            foreach (var r in items.Take(22))
            {
                // T holds Unix seconds, shown in local time as month-day hour:minute.
                var when = DateTimeOffset.FromUnixTimeSeconds((long)r["T"]).ToLocalTime().ToString("MM-dd HH:mm");
                // Only an explicit Ok = false marks an entry refused; a missing Ok shows as
                // accepted.
                flow.Text($"{when}  {r["Gm"]}  {r["Action"]} {r["Target"]}  {((bool?)r["Ok"] == false ? "(refused) " : "")}{r["Reason"]}", TextStyle.Caption, Theme.TextDim)
                    .horizontalOverflow = HorizontalWrapMode.Overflow;
            }
        else flow.Note("Nothing logged yet.", StripH, TextAnchor.MiddleCenter);
    }
}
