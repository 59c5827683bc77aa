using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Events;
using ValheimMMO.Map;
using ValheimMMO.Npcs.Traders;
using ValheimMMO.Onboarding;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// <summary>
    /// U / /guide - the Adventure Guide: a general guide (the zones, dungeons, raids, bosses and camps by the level you are),
    /// a quest guide (what you have taken and what you can take, by category) and How it works (the First steps topics).
    ///
    /// Each tab is a list of 64-pixel cards down the left and one page on the right:
    ///
    ///   Suggested     For your level: your zone, the dungeons that fit, the boss ahead and what comes next.
    ///   Zones         Every zone, and the bosses it holds.
    ///   Dungeons      Where to find each one, its levels, boss and loot.
    ///   Raids         The raids, with the levels they want.
    ///   Bosses        Where each is fought and when it opens.
    ///   Camps         Each camp: where it stands and what it offers.
    ///   Quests        What to take and where: each quest's goal and which camp gives it, filtered by category.
    ///   How it works  The First steps tour and its topics, for a new player.
    ///
    /// Show on map marks the place, closes the panel and shows the place on the map. It is disabled where the place
    /// has not been found yet.
    /// </summary>
    public static class AdventureGuidePanel
    {
        /// <summary>The guide's chapters: the general guide, the quest guide, then How it works.</summary>
        public static readonly string[] Tabs =
        {
            "Suggested", "Zones", "Dungeons", "Raids", "Bosses", "Camps", "Quests", "How it works"
        };
        /// <summary>
        /// This is one past the last label, since Tabs holds 8 labels indexed 0 to 7. Open and
        /// SelectTab catch it before clamping, because clamping would turn it into How it works.
        /// </summary>
        public const int LegacySagaTab = 8;
        public const int QuestsTab = 6;
        public const int HowTab = 7;
        private const float Width = 1200f, Height = 780f;
        private const float ListW = 340f, Gap = 16f;
        private const float QListW = 340f;
        private const float CardH = 64f;
        private const float CardGap = 8f;
        private const float IconS = 40f;
        private const float CardPad = 12f;
        private const float CardTextX = 64f;
        private const float CardRightW = 64f;
        /// <summary>The key to open it; /guide too.</summary>
        private static ConfigEntry<string> _key;
        private static UiWindow _win;
        private static int _tab;
        private static int _level;
        private static int _version;
        private static string _built;
        /// <summary>The card the player picked, per tab.</summary>
        private static readonly string[] Selected = new string[Tabs.Length];
        private static List<AdventureGuide.Entry> _entries = new List<AdventureGuide.Entry>();
        private static List<AdventureGuide.Entry> _suggested = new List<AdventureGuide.Entry>();
        /// <summary>The quest ids the last build listed on the left, in order.</summary>
        public static List<string> ShownQuestIds { get; } = new List<string>();
        private static string _seen;
        private static ScrollRect _listScroll;
        /// <summary>The tab the left column was built for: switching tabs scrolls to the selection, rebuilding inside a tab keeps the scroll.</summary>
        private static int _builtTab = -1;
        /// <summary>The pin this panel is showing, and whether it added that pin itself (an existing pin at the place is reused and kept).</summary>
        private static Minimap.PinData _pin;
        private static bool _ownPin;
        private static float _shownAt;
        /// <summary>When the quest signature is next read.</summary>
        private static float _nextQuestSig;
        private static string _questSig = "";

        /// <summary>Which chapter the Quests tab is browsing: one of QuestCategories, "ready", "offers", "group", "*" for all taken, or "" for the start page.</summary>
        private static string _questCat = "";
        /// <summary>The quest chapters, in the order they read in.</summary>
        public static readonly string[][] QuestCategories =
        {
            new[] { "story", "Story" }, new[] { "class", "Class" }, new[] { "side", "Side quests" },
            new[] { "craft", "Professions" }, new[] { "repeat", "Daily & weekly" }, new[] { "festival", "Festivals" },
        };

        public static string QuestCategory { get { return _questCat; } }

        public static void SetQuestCategory(string key)
        {
            _questCat = key ?? "";
            // A signature is never null, so clearing _built makes the next Tick rebuild whatever
            // it reads.
            _built = null;
        }

        public static string KeyLabel
        {
            // With no key set, the label points to /guide instead.
            get { return string.IsNullOrWhiteSpace(_key?.Value) ? "/guide" : _key.Value.Trim(); }
        }

        public static WowHud.ActionBar.KeyBind Key
        {
            get { return WowHud.ActionBar.KeyBind.Parse(_key?.Value ?? "U"); }
        }

        /// <summary>How many cards the last build put on the left.</summary>
        public static int ShownRows { get; private set; }

        public static string ShownSelected { get; private set; }

        /// <summary>Whether the last build's Show on map button was pressable.</summary>
        public static bool ShownMapButton { get; private set; }

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }
        /// <summary>Which chapter is showing. <see cref="Tabs" /> holds its label.</summary>
        public static int Tab { get { return _tab; } }

        /// <summary>Everything the guide knows right now.</summary>
        public static IReadOnlyList<AdventureGuide.Entry> Entries { get { return _entries; } }

        /// <summary>What the Suggested chapter lists for the player's level, in order.</summary>
        public static IReadOnlyList<AdventureGuide.Entry> SuggestedEntries { get { return _suggested; } }

        /// <summary>The pin this panel is showing, if any.</summary>
        public static Minimap.PinData MapPin { get { return _pin; } }

        public static void Bind(ConfigFile config)
        {
            _key = config.Bind("Keys", "AdventureGuide", "U",
                "Open the Adventure Guide (zones, dungeons, raids, bosses and camps with their levels, bosses and loot; also /guide in chat), e.g. U or Alt+G; empty = none");
        }

        public static void RegisterCommands()
        {
            new Terminal.ConsoleCommand("guide", "- the Adventure Guide: the realm's zones, dungeons, raids, bosses and camps",
                args => Open());
        }

        public static void Open(int tab = -1)
        {
            if (Player.m_localPlayer == null) return;
            // The saga is no longer part of this reference book: it opens as its own window.
            if (tab == LegacySagaTab) { Close(); SagaPanel.Open(); return; }
            // A destroyed window is created again; one that still exists is reused.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("AdventureGuideWindow", Width, Height, Close);
            }
            // A negative tab keeps the current chapter.
            if (tab >= 0) _tab = Mathf.Clamp(tab, 0, Tabs.Length - 1);
            // Refresh runs before showing so the level and entries are current on every open.
            Refresh();
            // Opening again while open brings the window to the front.
            if (!_win.IsOpen) _win.Open();
            else _win.Raise();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        /// <summary>Rebuild the entries and the suggestions for the player's current level.</summary>
        public static void Refresh()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // The level is read only here. Colours and suggestions stay at this level until the
            // next Refresh.
            _level = ProgressionData.Get(p).Level;
            _entries = AdventureGuide.Build(p);
            _suggested = AdventureGuide.Suggested(_entries, _level);
            _seen = Seen.Version + (Seen.ShowAll ? "+" : "");
            // The version is part of the rebuild signature, so every Refresh redraws.
            _version++;
        }

        /// <summary>Select an entry by its key, switching to its own chapter when the current one does not list it.</summary>
        public static void Select(string keyId)
        {
            var e = _entries.FirstOrDefault(x => x.KeyId == keyId);
            if (e == null) return;
            // An entry the current chapter lists stays on it, including on Suggested. Otherwise
            // the view moves to the entry's own chapter.
            if (!EntriesOf(_tab).Contains(e)) _tab = TabOf(e.Kind);
            Selected[_tab] = keyId;
        }

        /// <summary>Switch to a chapter.</summary>
        public static void SelectTab(int tab)
        {
            // The old saga tab now opens the saga's own window.
            if (tab == LegacySagaTab) { Close(); SagaPanel.Open(); return; }
            _tab = Mathf.Clamp(tab, 0, Tabs.Length - 1);
            Refresh();
        }

        /// <summary>
        /// Tab 0 is Suggested, so a kind's chapter is its enum value plus one. The Kind values have
        /// to run in the same order as Zones to Camps in Tabs: value 0 lands on Zones (1) and value
        /// 4 on Camps (5). A value of 5 or more would land on Quests or How it works.
        /// </summary>
        private static int TabOf(AdventureGuide.Kind k) { return 1 + (int)k; }

        /// <summary>The entries one chapter lists, first to last.</summary>
        public static List<AdventureGuide.Entry> EntriesOf(int tab)
        {
            // The Suggested chapter returns the stored list itself; every other chapter gets a new
            // filtered list.
            return tab == 0 ? _suggested : _entries.Where(e => TabOf(e.Kind) == tab).ToList();
        }

        /// <summary>The card the left list has highlighted.</summary>
        public static AdventureGuide.Entry Current(int tab)
        {
            var list = EntriesOf(tab);
            // A selection that is null or not in this chapter falls back to the first card. The
            // result is null only for an empty chapter.
            return list.FirstOrDefault(e => e.KeyId == Selected[tab]) ?? list.FirstOrDefault();
        }

        public static void Tick()
        {
            // This runs before the player and open checks because the pin outlives the panel:
            // ShowOnMap closes the window, and the animation still has to be stopped later.
            TickPin();
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Losing the local player closes the guide.
                if (IsOpen) Close();
                return;
            }

            if (IsOpen)
            {
                // The open key closes the guide too. Neither closes while text is being typed or
                // Settings is capturing a key.
                if (!UiKit.Typing && !SettingsPanel.Capturing && (UiKit.EscPressed() || Key.Down())) { Close(); return; }
                // A change in what has been seen, or in ShowAll, rebuilds the entries.
                if (_seen != Seen.Version + (Seen.ShowAll ? "+" : ""))
                {
                    Refresh();
                }
                // Quests change without the panel seeing them (an inventory pickup, a hand-in), so the quest log is part of
                // the rebuild signature: the list refills on the same tick.
                string sig = _version + "|" + _tab + "|" + Selected[_tab]
                           + (_tab == QuestsTab ? "|" + _questCat + "|" + QuestSig(player) + "|" + GroupQuestClient.Version : "")
                             + (_tab == HowTab ? "|" + FirstSteps.Version : "");
                // The window rebuilds only when the signature changes. Card clicks only write
                // Selected, and the selection is part of the signature, so a click's rebuild
                // happens here on the next Tick.
                if (sig != _built) Build(sig);
            }
            else if (Key.Down() && !UiKit.Typing && !SettingsPanel.Capturing && AbilityRunner.CanTakeInput()) Open();
        }

        /// <summary>Rebuild the window for the current chapter: the list on the left and the selected entry's page beside it.</summary>
        private static void Build(string sig)
        {
            _built = sig;
            // The scroll is read before NewContent replaces the old list; 1 means the top.
            float keep = _listScroll != null ? _listScroll.verticalNormalizedPosition : 1f;
            // This is compared before _builtTab is updated, so it tells whether this build is
            // still on the tab the last one drew.
            bool sameTab = _builtTab == _tab;
            _builtTab = _tab;
            var zone = Zones.ForLevel(_level);
            // The level cap shows only while the realm is not fully open.
            string cap = OpenZones.All ? "" : Theme.Tint("  ·  The realm is open to level " + OpenZones.LevelCap, Theme.HexDim);
            _win.SetTitle("Adventure Guide", "Level " + _level + ": " + zone.Name + cap);
            _win.SetTabs(Tabs, _tab, SelectTab);
            var root = _win.NewContent();
            float w = _win.ContentWidth, h = _win.ContentHeight;
            // The Quests and How it works chapters lay out the whole content themselves.
            if (_tab == QuestsTab) { BuildQuests(root, w, h, sameTab, keep); return; }
            if (_tab == HowTab) { BuildHow(root, w, h, sameTab, keep); return; }
            var entries = EntriesOf(_tab);
            var current = Current(_tab);
            ShownRows = entries.Count;
            ShownSelected = current != null ? current.KeyId : null;

            // Left: every entry of the chapter.
            var box = UiKit.Box("List", root, 0, 0, ListW, h);
            UiKit.Inset(box);
            var scroll = UiKit.ScrollView(UiKit.Stretch("Inner", box, 8f, 8f, 4f, 8f), out _listScroll);
            var flow = new Flow(scroll, 2f, 0f, 10f);
            if (_tab == 0) Para(flow, "For a level " + _level + " character: your zone, dungeons of your level, the boss ahead and what comes next.", TextStyle.Caption, Theme.TextDim, gap: 8f);
            if (entries.Count == 0) flow.Note(_tab == 0 ? "Nothing open fits your level right now." : "Nothing here on this realm yet.", IconS, TextAnchor.MiddleCenter);
            float current0 = 0f, cardW = ListW - 36f;
            foreach (var e in entries)
            {
                // This records where the selected card starts, for the scroll below.
                if (e == current) current0 = flow.Y;
                EntryCard(flow, cardW, e, e == current);
            }
            UiKit.SetScrollHeight(scroll, flow.Y + 8f);
            // This is the content height minus the visible height. Example: h 700 with the flow
            // ending at 1000 gives 1008 - 684 = 324. A selected card at Y 200 gives 1 - (200 - 40)
            // / 324, about 0.51, since 1 is the top.
            float scrollable = flow.Y + 8f - (h - Gap);
            // Inside the same tab the scroll is kept. On a new tab the list scrolls to the
            // selection, which sits one icon height below the top edge, or stays at the top when
            // everything fits.
            _listScroll.verticalNormalizedPosition = sameTab ? keep
                : scrollable <= 0f ? 1f : 1f - Mathf.Clamp01((current0 - IconS) / scrollable);

            float pageW = w - ListW - Gap;
            var panel = UiKit.Box("Page", root, ListW + Gap, 0, pageW, h);
            UiKit.Inset(panel);
            var page = UiKit.ScrollView(UiKit.Stretch("Inner", panel, 18f, CardPad, 6f, CardPad), out _);
            // With an empty chapter there is no page and no pressable map button.
            if (current == null)
            {
                ShownMapButton = false;
                UiKit.Note(page, IconS, "Pick an entry on the left.", 30f, TextAnchor.MiddleCenter);
                return;
            }
            BuildPage(page, current);
        }

        /// <summary>One row of the list: glyph, name, level range and a short line under it.</summary>
        private static void EntryCard(Flow flow, float width, AdventureGuide.Entry e, bool selected)
        {
            string id = e.KeyId;
            // Entries that are not open are always muted, even when selected.
            Color name = e.Open ? (selected ? Theme.GoldBright : Theme.Text) : Theme.TextMuted;
            // On the Suggested chapter the line says why this entry is listed for this character.
            string sub = SubLine(e);
            // The id is copied to a local so each card's click selects its own entry.
            ListCard(flow, width, selected, () => { Selected[_tab] = id; },
                null, KindGlyph(e.Kind), e.Name, name,
                Theme.Tint(e.Levels, e.Open ? AdventureGuide.LevelHex(_level, e.Min, e.Max) : Theme.HexMuted),
                sub);
        }

        /// <summary>One entry's glyph, by its kind.</summary>
        private static Sprite KindGlyph(AdventureGuide.Kind k)
        {
            switch (k)
            {
                case AdventureGuide.Kind.Dungeon: return KitSprites.Shield;
                case AdventureGuide.Kind.Raid: return KitSprites.Cross;
                case AdventureGuide.Kind.Boss: return KitSprites.Star;
                // The same icon the map uses for a camp.
                case AdventureGuide.Kind.Camp: return MapIcons.CampIcon();
                default: return KitSprites.Diamond;
            }
        }

        /// <summary>The one line under a guide card: for the Suggested chapter the reason it is listed for this character, otherwise a short fact.</summary>
        private static string SubLine(AdventureGuide.Entry e)
        {
            // Entries not yet open say so everywhere, even on Suggested.
            if (!e.Open) return "Opens later";
            // On Suggested, the reason the entry is listed replaces the usual fact.
            if (_tab == 0 && !string.IsNullOrEmpty(e.Why)) return KindLabel(e.Kind) + ": " + e.Why;
            switch (e.Kind)
            {
                case AdventureGuide.Kind.Zone: return e.Facts.FirstOrDefault(f => f.Label == "Camp")?.Value ?? "";
                case AdventureGuide.Kind.Boss: return e.Defeated ? e.Zone + "  ·  Defeated" : e.Zone;
                case AdventureGuide.Kind.Camp: return e.Known ? e.Zone + "  ·  Flight path known" : e.Zone;
                default: return e.HasKey ? e.Zone : e.Zone + "  ·  Locked";
            }
        }

        private static string KindLabel(AdventureGuide.Kind k)
        {
            switch (k)
            {
                case AdventureGuide.Kind.Dungeon: return "Dungeon";
                default: return k.ToString();
            }
        }

        /// <summary>The page for one entry: the name, where it stands in the world, the locked note when it is out of reach, its facts, bosses, loot and related entries.</summary>
        private static void BuildPage(RectTransform page, AdventureGuide.Entry e)
        {
            var flow = new Flow(page, 4f, 0f, 8f);
            var head = flow.Strip(IconS, 4f);
            // The name wraps and shrinks before it runs under Show on map.
            var title = UiKit.Fill(head, e.Name, TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft, 0f, 0f, 190f);
            title.horizontalOverflow = HorizontalWrapMode.Wrap;
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 14;
            title.resizeTextMaxSize = 20;
            UiKit.PlaceInRow((RectTransform)UiKit.Button(head, "Show on map", ButtonKind.Secondary, () => ShowOnMap(e), e.Known, true, 170f).transform, 0f, 170f, 30f, true);
            // The button is pressable only for a place that has been found.
            ShownMapButton = e.Known;
            // A raid reads its lowest level and up; everything else its range.
            string lv = e.Kind == AdventureGuide.Kind.Raid ? "Level " + e.Min + "+" : "Levels " + e.Levels;
            Para(flow, KindLabel(e.Kind) + "  ·  " + e.Zone + "  ·  " + Theme.Tint(lv, AdventureGuide.LevelHex(_level, e.Min, e.Max)),
                TextStyle.SmallBold, Theme.TextDim, gap: 4f);
            Para(flow, "Where: " + e.Where + (e.Known ? "" : Theme.Tint("  (not found yet: once you have been there, Show on map marks it)", Theme.HexMuted)), TextStyle.Caption, Theme.Text, gap: 8f);
            // The not-open note takes precedence over the locked note.
            if (!e.Open)
                Para(flow, e.Closed + ".", TextStyle.SmallBold, Theme.Warn, gap: 8f);
            else if (!e.HasKey)
                Para(flow, "Locked for you: " + e.Facts.FirstOrDefault(f => f.Label == "Requires")?.Value + ".", TextStyle.SmallBold, Theme.Warn, gap: 8f);
            if (!string.IsNullOrEmpty(e.Intro)) Para(flow, e.Intro, TextStyle.Body, Theme.TextDim, gap: 8f).fontStyle = FontStyle.Italic;

            flow.Header("About", null);
            foreach (var f in e.Facts)
            {
                Color c;
                // A missing or unreadable colour leaves the value in the default colour.
                Color? hex = f.Hex != null && ColorUtility.TryParseHtmlString(f.Hex, out c) ? c : (Color?)null;
                flow.KeyValue(f.Label, f.Value, hex, 26f);
            }
            flow.Space(6f);
            if (e.Bosses.Count > 0)
            {
                // A camp's leader is labelled as such. The count shows only with more than one
                // boss.
                flow.Header(e.Kind == AdventureGuide.Kind.Camp ? "Outlaw leader" : e.Bosses.Count == 1 ? "Boss" : "Bosses", e.Bosses.Count > 1 ? e.Bosses.Count + "" : null);
                foreach (var b in e.Bosses)
                {
                    var row = flow.Strip(26f, 0f);
                    UiKit.Fill(row, b.Name, TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleLeft, 0f, 0f, 110f);
                    // The level shows only when it is above 0.
                    if (b.Level > 0) UiKit.Fill(row, Theme.Tint("Level " + b.Level, AdventureGuide.LevelHex(_level, b.Level, b.Level)), TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleRight);
                    if (!string.IsNullOrEmpty(b.Note)) Para(flow, b.Note, TextStyle.Caption, Theme.TextDim, gap: 8f);
                    else flow.Space(6f);
                }
            }
            if (e.Loot.Count > 0)
            {
                flow.Header(e.Kind == AdventureGuide.Kind.Camp ? "Reputation rewards" : "Notable loot", null);
                foreach (var l in e.Loot)
                {
                    Color c = Theme.Text;
                    if (l.Hex != null) ColorUtility.TryParseHtmlString(l.Hex, out c);
                    Para(flow, l.Text, TextStyle.Small, c, gap: 5f);
                }
                flow.Space(4f);
            }
            // Related keys that match no entry are dropped.
            var related = e.Related.Select(k => _entries.FirstOrDefault(x => x.KeyId == k)).Where(x => x != null).ToList();
            if (related.Count > 0)
            {
                flow.Header("See also", null);
                foreach (var r in related)
                {
                    var entry = r.KeyId;
                    // Picking a related entry may switch to its own chapter.
                    var line = flow.Row(36f, false, () => Select(entry), 4f, null);
                    UiKit.RowText(line, r.Name, TextStyle.Small, 14f, 360f, Theme.Text, false);
                    UiKit.RowText(line, Theme.Tint(KindLabel(r.Kind) + "  ·  " + r.Levels, Theme.HexDim), TextStyle.Caption, CardPad, 200f, Theme.Text, true);
                }
            }
            UiKit.SetScrollHeight(page, flow.Y + CardPad);
        }

        /// <summary>One wrapped paragraph at the left edge of the flow: the page's text blocks all go through this.</summary>
        private static Text Para(Flow flow, string text, TextStyle style, Color color, float gap)
        {
            var holder = UiKit.TopRow("Text", flow.Root, flow.Y, 20f, flow.Left, flow.Right);
            var t = UiKit.Fill(holder, text, style, color, TextAnchor.UpperLeft);
            // Wrap, then size the row to the wrapped text.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The row is at least one line of the style tall. Example: if SizeOf gives 14 and the
            // text wraps to 40 px, the row is max(18, 42) = 42.
            float lines = Mathf.Max(UiKit.SizeOf(style) + 4f, t.preferredHeight + 2f);
            // Rows hang from the top: the bottom edge moves to -(Y + lines). Example: at Y 120, a
            // 42 px row ends at 162, and the next row starts at 170 with gap 8.
            holder.offsetMin = new Vector2(holder.offsetMin.x, -flow.Y - lines);
            flow.Y += lines + gap;
            return t;
        }

        /// <summary>The quest log as one signature: the tab rebuilds when a task moves, read at most every half second.</summary>
        private static string QuestSig(Player p)
        {
            // Between reads the cached signature is returned, so the quest log is read at most
            // twice a second however often Tick calls this.
            if (Time.time < _nextQuestSig) return _questSig;
            _nextQuestSig = Time.time + 0.5f;
            var sb = new StringBuilder();
            // Keys are sorted so the signature depends only on the log's content. Example:
            // "a:3,0;b:1;" for two quests.
            foreach (var k in QuestState.Get(p).Active.OrderBy(k => k.Key))
                sb.Append(k.Key).Append(':').Append(string.Join(",", k.Value.Select(x => x.ToString()).ToArray())).Append(';');

            return _questSig = sb.ToString();
        }

        /// <summary>The quests the log holds that still resolve, finished ones first.</summary>
        public static List<QuestDef> LogQuests(Player p)
        {
            // Quests whose id no longer resolves drop out. Finished quests come first (true sorts
            // before false when descending), then by lowest level, then by title.
            return QuestState.Get(p).Active.Keys.Select(QuestManager.Get).Where(q => q != null)
                .OrderByDescending(q => QuestManager.IsComplete(p, q)).ThenBy(q => q.minLevel).ThenBy(q => q.title).ToList();
        }

        /// <summary>A quest's chapter, for the category that filters by it: from the quest itself, not whichever camp gave it.</summary>
        public static string CategoryOf(QuestDef q)
        {
            // The order of checks decides overlaps: a bounty or weekly is "repeat", and a festival
            // quest is "festival", even when it also has a class or profession.
            if (Bounties.IsBounty(q.id) || Weeklies.IsWeekly(q.id)) return "repeat";
            if (SeasonalEvents.EventOf(q.id) != null) return "festival";
            if (!string.IsNullOrEmpty(q.classId)) return "class";
            if (!string.IsNullOrEmpty(q.profession)) return "craft";
            return q.id.StartsWith("h_", StringComparison.Ordinal) || q.id.StartsWith("o_", StringComparison.Ordinal) || TraderData.IsErrand(q.id)
                || q.objectives.Any(o => o.type == "dungeon" || o.type == "dungeonboss" || o.type == "puzzle") ? "side" : "story";
        }

        /// <summary>A category's label, in the words on the page.</summary>
        public static string CategoryLabel(string key)
        {
            // Until repeatable NPCs are unlocked for the player, the repeat chapter reads "Daily".
            // Unknown keys read "Quests".
            if (key == "repeat" && !RepeatableNpcs.Unlocked(Player.m_localPlayer)) return "Daily";
            foreach (var c in QuestCategories) if (c[0] == key) return c[1];
            return key == "group" ? "Guild & realm" : key == "ready" ? "Ready to hand in" : key == "offers" ? "Can take now" : "Quests";
        }

        /// <summary>Every quest an NPC offers the player right now, those nearest the player's level first.</summary>
        public static List<QuestDef> Offers(Player p)
        {
            var seen = new HashSet<string>();
            var offers = new List<QuestDef>();
            // The set keeps a quest listed once even if several NPCs return it. The npc check
            // keeps it only under the NPC named as its giver.
            foreach (var npc in QuestManager.Db.npcs)
                foreach (var q in QuestManager.ForNpc(npc.id))
                    if (q.npc == npc.id && seen.Add(q.id) && QuestManager.StatusOf(p, q) == QuestStatus.Available)
                        offers.Add(q);
            int level = ProgressionData.Get(p).Level;
            // Quests sort by distance from the player's level, then by title. Example: at level
            // 10, a level 8 quest (distance 2) comes before a level 13 one (distance 3).
            return offers.OrderBy(q => Math.Abs(QuestManager.QuestLevel(q) - level)).ThenBy(q => q.title).ToList();
        }

        private static Sprite QuestGlyph(string cat)
        {
            switch (cat)
            {
                case "class": return KitSprites.Shield;
                case "side": return KitSprites.Diamond;
                case "repeat": return KitSprites.RingThin;
                case "festival": return KitSprites.Star;
                case "group": return KitSprites.Band;
                case "craft": return KitSprites.Chevron;
                default: return KitSprites.Star;
            }
        }

        /// <summary>The art a quest shows for itself: its target's own icon for a collection or a kill, and none otherwise (the card then shows the chapter's mark).</summary>
        private static Sprite QuestIcon(QuestDef q)
        {
            foreach (var o in q.objectives)
            {
                // Empty targets and targets starting with "$" are skipped. The first objective
                // that yields a sprite wins; a kill looks up the icon named "Trophy" plus its
                // target.
                if (string.IsNullOrEmpty(o.target) || o.target.StartsWith("$", StringComparison.Ordinal)) continue;
                Sprite s = o.type == "collect" ? UiKit.ItemIcon(o.target) : o.type == "kill" ? UiKit.ItemIcon("Trophy" + o.target) : null;
                if (s != null) return s;
            }
            return null;
        }

        private static void BuildQuests(RectTransform root, float w, float h, bool sameTab, float keep)
        {
            var p = Player.m_localPlayer;
            var log = LogQuests(p);
            var offers = Offers(p);
            var groups = GroupQuestClient.State != null && GroupQuestClient.State.Enabled
                            ? GroupQuestClient.All.ToList() : new List<GroupQuestView.Q>();
            var ready = log.Where(q => QuestManager.IsComplete(p, q)).ToList();

            var rail = new List<CategoryRail.Entry>();
            // Rail order: Ready, then each category with anything taken or offered, then Guild &
            // realm, then Can take now.
            if (ready.Count > 0) rail.Add(new CategoryRail.Entry("ready", "Ready to hand in", ready.Count + ""));
            foreach (var c in QuestCategories)
            {
                // A category counts only quests taken. One with offers alone is listed with an
                // empty count.
                int have = log.Count(q => CategoryOf(q) == c[0]), took = offers.Count(q => CategoryOf(q) == c[0]);
                if (have + took > 0) rail.Add(new CategoryRail.Entry(c[0], CategoryLabel(c[0]), have > 0 ? have + "" : ""));
            }
            if (groups.Count > 0) rail.Add(new CategoryRail.Entry("group", "Guild & realm", groups.Count + ""));
            if (offers.Count > 0) rail.Add(new CategoryRail.Entry("offers", "Can take now", offers.Count + ""));
            // A stored category whose rail entry has gone (nothing taken or offered in it) shows
            // the start page. _questCat itself is kept, so the chapter comes back when it fills
            // again. "*" is always accepted.
            string picked = _questCat == "*" || rail.Any(e => e.Key == _questCat) ? _questCat : "";
            // The total on the rail is the whole log. Picking any entry stores it and clears
            // _built to force a rebuild.
            CategoryRail.Build(root, h, picked, rail, log.Count + "", key => { _questCat = key; _built = null; }, "", "Start here");

            float listW = 218f;
            var box = UiKit.Box("List", root, listW, 0, QListW, h);
            UiKit.Inset(box);
            var scroll = UiKit.ScrollView(UiKit.Stretch("Inner", box, 8f, 8f, 4f, 8f), out _listScroll);
            var flow = new Flow(scroll, 2f, 0f, 10f);
            float cardW = QListW - 36f;
            ShownQuestIds.Clear();
            string current = Selected[QuestsTab];

            // The cards are queued first and drawn once the selection is settled, so the highlighted card is the one on the page.
            var cards = new List<Action>();

            // The id is recorded at once while drawing waits, so the selection repair below sees
            // every card this build will show.
            void Card(QuestDef q, bool offer)
            {
                ShownQuestIds.Add(q.id);
                string id = q.id;
                cards.Add(() => QuestCard(flow, cardW, p, q, offer, id == Selected[QuestsTab]));
            }

            void Header(string text, string right = null)
            {
                cards.Add(() =>
                {
                    // No extra space is added above a header at the very top of the list.
                    if (flow.Y > 4f) flow.Space(10f);
                    flow.Header(text, right);
                    flow.Space(2f);
                });
            }

            void Reading(string text)
            {
                cards.Add(() => Para(flow, text, TextStyle.Caption, Theme.TextDim, 8f));
            }

            if (picked.Length == 0)
            {
                Reading("Story quests lead you through each zone. Side quests, dailies and festivals are extras for when you want them.");
                if (ready.Count > 0)
                {
                    Header("Ready to hand in", ready.Count + "");
                    foreach (var q in ready) Card(q, false);
                }
                var story = log.Where(q => CategoryOf(q) == "story" && !ready.Contains(q)).ToList();
                // The start page shows at most three story offers, one class offer and four
                // others. The rest are under Can take now.
                var storyOffers = offers.Where(q => CategoryOf(q) == "story").Take(3).ToList();
                if (story.Count > 0 || storyOffers.Count > 0)
                {
                    Header("Your story");
                    foreach (var q in story) Card(q, false);
                    foreach (var q in storyOffers) Card(q, true);
                }
                var classq = log.Where(q => CategoryOf(q) == "class" && !ready.Contains(q)).Concat(offers.Where(q => CategoryOf(q) == "class").Take(1)).ToList();
                if (classq.Count > 0)
                {
                    Header("Your class");
                    // A class quest not in the log is one of the offers, so it draws as an offer
                    // card.
                    foreach (var q in classq) Card(q, !log.Contains(q));
                }
                var more = offers.Where(q => CategoryOf(q) != "story" && CategoryOf(q) != "class").Take(4).ToList();
                if (more.Count > 0)
                {
                    // Example: with 10 offers, 3 story cards and 4 others, 10 > 7 adds the pointer
                    // to Can take now.
                    Header("Also open to you", offers.Count > storyOffers.Count + classq.Count(q => !log.Contains(q)) + more.Count ? "more in Can take now" : null);
                    foreach (var q in more) Card(q, true);
                }
                if (log.Count == 0 && offers.Count == 0) cards.Add(() => flow.Note("Nothing to do here right now. Level up, or look for a gold ! over a camp's people.", IconS, TextAnchor.MiddleCenter));
            }
            else if (picked == "ready")
            {
                foreach (var q in ready) Card(q, false);
            }
            else if (picked == "offers")
            {
                foreach (var c in QuestCategories)
                {
                    var of = offers.Where(q => CategoryOf(q) == c[0]).ToList();
                    if (of.Count == 0) continue;
                    Header(c[1], of.Count + "");
                    foreach (var q in of) Card(q, true);
                }
            }
            else if (picked == "group")
            {
                Reading("This week's quests for your guild and the whole realm. " + GroupQuestClient.EndsText() + ".");
                foreach (var gq in groups)
                {
                    ShownQuestIds.Add(gq.Id);
                    cards.Add(() => GroupCard(flow, cardW, gq, gq.Id == Selected[QuestsTab]));
                }
            }
            else if (picked == "*")
            {
                Reading(log.Count + " " + (log.Count == 1 ? "quest" : "quests") + " taken. Track up to " + QuestTracker.MaxShown + " to show them on the right of your screen.");
                foreach (var c in QuestCategories)
                {
                    var of = log.Where(q => CategoryOf(q) == c[0]).ToList();
                    if (of.Count == 0) continue;
                    Header(c[1], of.Count + "");
                    foreach (var q in of) Card(q, false);
                }
                if (log.Count == 0) cards.Add(() => flow.Note("No quests taken. Look for a gold ! over a camp's people.", IconS, TextAnchor.MiddleCenter));
            }
            else
            {
                var taken = log.Where(q => CategoryOf(q) == picked).ToList();
                var available = offers.Where(q => CategoryOf(q) == picked).ToList();
                if (taken.Count > 0 && available.Count > 0) Header("Taken", taken.Count + "");
                foreach (var q in taken) Card(q, false);
                if (available.Count > 0)
                {
                    Header("You can take", available.Count + "");
                    foreach (var q in available) Card(q, true);
                }
            }

            // Whatever the selection points at may have left the column (a finished task, a category change): never leave the page empty.
            if (!ShownQuestIds.Contains(current ?? "")) Selected[QuestsTab] = current = ShownQuestIds.FirstOrDefault();
            // Cards are drawn only now, after the selection has been repaired. Writing a repaired
            // selection back also changes the signature, so the next Tick rebuilds once more and
            // then settles.
            foreach (var card in cards) card();
            UiKit.SetScrollHeight(scroll, flow.Y + 8f);
            // The quest list keeps its scroll inside the tab and otherwise starts at the top. It
            // does not scroll to the selection.
            _listScroll.verticalNormalizedPosition = sameTab ? keep : 1f;
            ShownRows = ShownQuestIds.Count;
            ShownSelected = current;

            // The page starts at 218 + 340 + 16 = 574, after the rail and the list.
            float pageX = listW + QListW + Gap, pageW = w - pageX;
            var panel = UiKit.Box("Page", root, pageX, 0, pageW, h);
            UiKit.Inset(panel);
            var page = UiKit.ScrollView(UiKit.Stretch("Inner", panel, 18f, CardPad, 6f, CardPad), out _);
            ShownMapButton = false;
            if (current == null)
            {
                UiKit.Note(page, IconS, "Pick a quest on the left.", 30f, TextAnchor.MiddleCenter);
                return;
            }
            // Group quest ids draw their own page.
            if (GroupQuestPanel.IsGroupId(current)) { GroupQuestPanel.Page(page, pageW - 46f, current); return; }
            var quest = QuestManager.Get(current);
            // An id that no longer resolves gets the pick note instead of a page.
            if (quest == null) { UiKit.Note(page, IconS, "Pick a quest on the left.", 30f, TextAnchor.MiddleCenter); return; }
            // A quest not in the log is shown as an offer.
            QuestPage(page, p, quest, !log.Contains(quest));
        }

        /// <summary>A 64 px list card: an icon (or else the chapter's glyph), a title with a level at its right, and a tinted line under it.</summary>
        private static void ListCard(Flow flow, float width, bool selected, Action click,
                                     Sprite icon, Sprite glyph, string title, Color titleColor, string right, string sub, string tip = null)
        {
            var card = UiKit.Card(flow.Root, flow.Y, CardH, selected, click, flow.Left, flow.Right);
            IconBox(card, icon, glyph, selected);
            // For a 304 px card the name box is 304 - 64 - 12 - 64 - 6 = 158 px wide, leaving the
            // 64 px level column at x 228.
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Name", card, CardTextX, 11f, width - CardTextX - CardPad - CardRightW - 6f, 24f), title,
                TextStyle.BodyBold, titleColor, TextAnchor.MiddleLeft), 4);
            if (!string.IsNullOrEmpty(right))
                UiKit.Fill(UiKit.Box("Level", card, width - CardPad - CardRightW, 11f, CardRightW, 24f), right, TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleRight);
            // The line under a row, shrinking to one line before it runs over the row's own edge.
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Sub", card, CardTextX, 35f, width - CardTextX - CardPad, 20f), Theme.Tint(sub, Theme.HexDim), TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft), 3);
            if (!string.IsNullOrEmpty(tip)) HoverTip.Add(card, tip);
            // Each card advances the flow by 64 + 8 = 72 px.
            flow.Space(CardH + CardGap);
        }

        /// <summary>The square on the left of a card: an item's icon or the chapter's mark, in a rim.</summary>
        private static void IconBox(RectTransform row, Sprite icon, Sprite glyph, bool lit)
        {
            // A 40 px square at 12 px from the left and top is centred in the 64 px card (12 + 40
            // + 12).
            var iconBox = UiKit.Box("Icon", row, CardPad, Mathf.Round(CardPad), IconS, IconS);
            UiKit.Img(iconBox, KitSprites.Slot, Color.white, true);
            if (lit) UiKit.Img(UiKit.Stretch("Glow", iconBox, 1f), KitSprites.InnerGlow, new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.30f), true);
            UiKit.Img(UiKit.Stretch("Rim", iconBox, 0f), KitSprites.Outline,
                lit ? new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.95f) : new Color(Theme.GoldDim.r, Theme.GoldDim.g, Theme.GoldDim.b, 0.55f), true);
            if (icon != null)
            {
                var art = UiKit.Img(UiKit.Stretch("Art", iconBox, 4f), icon, Color.white, false);
                art.preserveAspect = true;
            }
            else
            {
                // With no item art the chapter's mark is drawn at an 11 px inset, so it is 18 px
                // inside the 40 px square. Item art uses a 4 px inset.
                var mark = UiKit.Img(UiKit.Stretch("Glyph", iconBox, 11f), glyph ?? KitSprites.Diamond,
                    lit ? Theme.GoldBright : new Color(Theme.Gold.r, Theme.Gold.g, Theme.Gold.b, 0.75f), false);
                mark.preserveAspect = true;
            }
        }

        private static void QuestCard(Flow flow, float width, Player p, QuestDef q, bool offer, bool selected)
        {
            string id = q.id;
            string cat = CategoryOf(q);
            // Only a taken quest can be ready; an offer never shows as finished.
            bool ready = !offer && QuestManager.IsComplete(p, q);
            // Repeatables and festivals name themselves; everything else reads as its chapter.
            string tag = Bounties.IsBounty(q.id) ? "Daily" : Weeklies.IsWeekly(q.id) ? "Weekly" : SeasonalEvents.EventOf(q.id)?.name ?? CategoryLabel(cat).TrimEnd('s');
            if (cat == "side") tag = "Side quest";
            string sub;
            // An offer names its giver and camp. A ready quest says "return to" when the giver
            // takes it back, and "go to" when another NPC does.
            if (offer) sub = "New  ·  " + tag + "  ·  " + QuestManager.NpcName(q.npc) + ", " + CampOf(q.npc);
            else if (ready) sub = "Ready: " + (QuestManager.HandInNpc(q) == q.npc ? "return to " : "go to ") + QuestManager.NpcName(QuestManager.HandInNpc(q));
            else
            {
                // This counts objectives whose progress reached their count.
                int done = Enumerable.Range(0, q.objectives.Count).Count(i => QuestManager.Progress(p, q, i) >= q.objectives[i].count);
                sub = (QuestTracker.IsTracked(p, q.id) ? "Tracked  ·  " : "") + tag + "  ·  " + done + "/" + q.objectives.Count + " done";
            }
            var hex = QuestManager.LevelHex(q, _level);
            Color c;
            ColorUtility.TryParseHtmlString(hex, out c);
            // Ready overrides the level colour.
            if (ready) c = Theme.Good;
            ListCard(flow, width, selected, () => { Selected[QuestsTab] = id; },
                QuestIcon(q), QuestGlyph(cat), q.title, c,
                Theme.Tint(QuestManager.QuestLevel(q) + "", hex), sub,
                offer ? "Offered by " + QuestManager.NpcName(q.npc) + " at " + CampOf(q.npc) + ": a gold ! over them. Talk to them to take it." : null);
        }

        private static void GroupCard(Flow flow, float width, GroupQuestView.Q q, bool selected)
        {
            string id = q.Id;
            // The percentage is floored: 37 of 120 gives 30%. A goal of 0 shows no percentage.
            string pct = q.Goal > 0 ? Mathf.FloorToInt(100f * q.Progress / q.Goal) + "%" : "";
            string sub = (q.Scope == "guild" ? "Guild" : "Realm") + (GroupQuestClient.IsTracked(Player.m_localPlayer, id) ? "  ·  Tracked" : "")
                         + "  ·  " + (q.Done ? "Complete" : q.Participant ? "You take part (" + q.Mine.ToString("N0") + ")" : "Your part " + q.Mine.ToString("N0") + " of " + q.Need.ToString("N0"));
            Color accent;
            ColorUtility.TryParseHtmlString("#3fa9ff", out accent);
            ListCard(flow, width, selected, () => { Selected[QuestsTab] = id; }, null, KitSprites.Band,
                q.Title, q.Done ? Theme.Good : accent, Theme.Tint(pct, q.Done ? Theme.HexGood : Theme.HexGold), sub);
        }

        /// <summary>One quest's page: who it is for, its goal and how to reach it, where its turn-in goes (which may be another camp's NPC) and what it pays.</summary>
        private static void QuestPage(RectTransform page, Player p, QuestDef q, bool offer)
        {
            var flow = new Flow(page, 4f, 0f, 8f);
            bool ready = !offer && QuestManager.IsComplete(p, q);
            string giver = q.npc;
            string handIn = QuestManager.HandInNpc(q);
            // Before a quest is finished, and while it is only offered, the player goes to the
            // giver. Once it is ready, the player goes to the hand-in NPC, who may stand at
            // another camp.
            string goTo = offer || !ready ? giver : handIn;
            var pos = QuestManager.NpcPosition(QuestManager.Npc(goTo));
            var head = flow.Strip(IconS, 2f);
            var hex = QuestManager.LevelHex(q, _level);
            Color tc;
            ColorUtility.TryParseHtmlString(hex, out tc);
            var title = UiKit.Fill(head, q.title, TextStyle.Header, ready ? Theme.Good : tc, TextAnchor.MiddleLeft);
            title.resizeTextForBestFit = true;
            title.resizeTextMinSize = 14;
            title.resizeTextMaxSize = 20;
            string cat = CategoryOf(q);
            string tag = QuestTag(q);
            Para(flow, (tag ?? CategoryLabel(cat).TrimEnd('s')) + "  ·  From " + QuestManager.NpcName(giver) + ", " + CampOf(giver)
                + "  ·  " + Theme.Tint("Level " + QuestManager.QuestLevel(q), hex), TextStyle.SmallBold, Theme.TextDim, gap: 6f);
            var actions = flow.Strip(30f, 10f);
            float cx = 0f;
            if (!offer)
            {
                bool tracked = QuestTracker.IsTracked(p, q.id);
                // After a toggle the cached signature is cleared and the read timer zeroed, so the
                // next Tick rereads the log at once instead of up to half a second later. Clearing
                // _built forces the rebuild even if the log reads the same.
                UiKit.PlaceInRow((RectTransform)UiKit.Button(actions, tracked ? "Untrack" : "Track", tracked ? ButtonKind.Secondary : ButtonKind.Primary,
                    () => { string err = QuestTracker.ToggleTracked(p, q.id); if (err != null) Toast.Show(err, Theme.Bad, 3f); _questSig = ""; _nextQuestSig = 0f; _built = null; }, true, true, 140f).transform, cx, 140f, 30f, false);
                cx += 148f;
            }
            // With no known position the entry is marked not Known, so ShowOnMap refuses it even
            // if pressed. The zero position is never shown.
            UiKit.PlaceInRow((RectTransform)UiKit.Button(actions, "Show on map", ButtonKind.Secondary,
                () => ShowOnMap(new AdventureGuide.Entry { Name = QuestManager.NpcName(goTo), Position = pos ?? Vector3.zero, Known = pos.HasValue }), pos.HasValue, true, 160f).transform, cx, 160f, 30f, false);
            // The button points at the NPC to take the quest from or hand it in to; it is disabled when that NPC's place is unknown.
            ShownMapButton = pos.HasValue;
            // After abandoning, only the quest cache is reset. The quest leaving the log changes
            // the signature, and the selection repair then picks the first remaining card.
            if (!offer)
                UiKit.PlaceInRow((RectTransform)UiKit.Button(actions, "Abandon", ButtonKind.Secondary,
                    () => ConfirmDialog.Show("Abandon quest", "Abandon \"" + q.title + "\"? Its progress is lost.", "Abandon",
                        () => { QuestManager.Abandon(p, q); _questSig = ""; _nextQuestSig = 0f; }, true, "Cancel"), true, true, 140f).transform, 0f, 140f, 30f, true);
            if (!string.IsNullOrEmpty(q.text)) Para(flow, q.text, TextStyle.Body, Theme.TextDim, gap: 8f).fontStyle = FontStyle.Italic;

            flow.Header("Objectives", ready ? "Complete" : null);
            for (int i = 0; i < q.objectives.Count; i++)
            {
                var o = q.objectives[i];
                // Offers show the target count only; talk objectives show none.
                if (offer) flow.KeyValue(o.label, o.type == "talk" ? "" : o.count + "", null, 26f);
                else
                {
                    int prog = QuestManager.Progress(p, q, i);
                    bool done = prog >= o.count;
                    // Progress past the goal reads as the goal: 12 of 10 shows 10/10. Talk
                    // objectives show "done" or nothing.
                    string num = o.type == "talk" ? (done ? "done" : "") : Mathf.Min(prog, o.count) + "/" + o.count;
                    flow.KeyValue(o.label, num, done ? Theme.Good : (Color?)null, 26f);
                }
            }
            flow.Space(6f);
            flow.Header(offer ? "Where to take it" : ready ? "Hand it in" : "Who gave it", null);
            if (offer)
                Para(flow, "Talk to " + QuestManager.NpcName(q.npc) + ", " + CampOf(q.npc) + Theme.Tint(QuestTracker.Where(p, pos), Theme.HexDim)
                    + Theme.Tint("  ·  look for the gold ! over them", Theme.HexDim), TextStyle.Body, Theme.Text, gap: 8f);
            else
                Para(flow, ready
                    ? (handIn == q.npc ? "Return to " : "Go to ") + QuestManager.NpcName(handIn) + ", " + CampOf(handIn) + Theme.Tint(QuestTracker.Where(p, pos), Theme.HexDim)
                    : QuestManager.NpcName(q.npc) + ", " + CampOf(q.npc) + (handIn != q.npc
                        ? Theme.Tint("  ·  hand it in to " + QuestManager.NpcName(handIn) + ", " + CampOf(handIn), Theme.HexDim) : ""),
                    TextStyle.Body, Theme.Text, gap: 8f);

            flow.Header("Rewards", null);
            // The XP is worked out for the player's current level.
            var rewards = new List<string> { QuestManager.RewardXp(q, _level) + " XP" };
            if (q.rewardGold > 0) rewards.Add(Economy.Format(q.rewardGold, false));
            foreach (var ri in q.rewardItems)
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ri.prefab) : null;
                // Without ObjectDB or the prefab, the raw prefab name is shown. Counts of 1 print
                // no number.
                string name = prefab != null ? global::Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : ri.prefab;
                rewards.Add(ri.count > 1 ? ri.count + " " + name : name);
            }
            if (q.rewardGear.Count > 0) rewards.Add(QuestManager.HasGearChoice(q) ? "a piece of gear (choose 1 of 3)" : q.rewardGear.Count == 1 ? "a piece of gear" : q.rewardGear.Count + " pieces of gear");
            if (QuestManager.HasChoice(q)) rewards.Add("one of " + q.rewardChoice.Count + " rewards to choose");
            Para(flow, string.Join(",  ", rewards.ToArray()), TextStyle.Body, Theme.Info, gap: 8f);
            UiKit.SetScrollHeight(page, flow.Y + CardPad);
        }

        private static string QuestTag(QuestDef q)
        {
            if (Bounties.IsBounty(q.id)) return "Daily";
            if (Weeklies.IsWeekly(q.id)) return "Weekly";
            return SeasonalEvents.EventOf(q.id)?.name;
        }

        /// <summary>The camp a quest is offered at, by the NPC that gives it.</summary>
        private static string CampOf(string npcId)
        {
            string camp = QuestManager.Npc(npcId)?.camp;
            // An NPC with no camp, or the starter camp, reads as the Meadows Camp.
            if (string.IsNullOrEmpty(camp) || camp == "starter") return "Meadows Camp";
            // If the camp lookup throws, the raw camp id is shown.
            try { return Camps.Get(camp)?.Name ?? camp; } catch (Exception) { return camp; }
        }

        /// <summary>Mark a place with this panel's pin (reusing a pin already there), close the panel and show the place on the map.</summary>
        public static bool ShowOnMap(AdventureGuide.Entry e)
        {
            // The call returns false, and changes nothing, for an unfound place, a missing map or
            // no local player.
            if (e == null || !e.Known || Minimap.instance == null || Player.m_localPlayer == null) return false;
            // Showing a new place first clears the previous pin, so the panel marks at most one
            // place at a time.
            ClearPin();
            var pins = MapPins(Minimap.instance);
            // A pin already within 30 m horizontally of the place is reused, the nearest one
            // winning. Player, ping and death pins are never reused.
            var existing = pins?.Where(pin => pin.m_type != Minimap.PinType.Player && pin.m_type != Minimap.PinType.Ping && pin.m_type != Minimap.PinType.Death && Utils.DistanceXZ(pin.m_pos, e.Position) < 30f)
                .OrderBy(pin => Utils.DistanceXZ(pin.m_pos, e.Position)).FirstOrDefault();
            // Only a pin added here is owned, so ClearPin removes it. A reused pin is only
            // un-animated.
            _ownPin = existing == null;
            _pin = existing ?? Minimap.instance.AddPin(e.Position, Minimap.PinType.Icon3, e.Name, false, false);
            _pin.m_animate = true;
            _shownAt = Time.time;
            // The panel closes before the map opens so the map is not left under the window.
            Close();
            Minimap.instance.ShowPointOnMap(e.Position);
            return true;
        }

        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins
            = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

        /// <summary>Stops the pin's animation a second after it was shown, once the large map is no longer open.</summary>
        private static void TickPin()
        {
            if (_pin == null) return;
            // When the minimap is gone, the pin is forgotten without being removed.
            if (Minimap.instance == null) { _pin = null; return; }
            // The pin keeps animating while the large map stays open. It stops on the first Tick
            // that is both over a second after showing and with the large map closed.
            if (_pin.m_animate && Time.time > _shownAt + 1f && Minimap.instance.m_mode != Minimap.MapMode.Large) _pin.m_animate = false;
        }

        /// <summary>Forget the place shown last, removing the pin if this panel added it.</summary>
        private static void ClearPin()
        {
            if (_pin == null) return;
            _pin.m_animate = false;
            if (_ownPin && Minimap.instance != null) Minimap.instance.RemovePin(_pin);
            _pin = null;
        }

        /// <summary>The How it works chapter: the First steps topics on the left, the picked topic's page on the right with the tour's show/hide switch.</summary>
        private static void BuildHow(RectTransform root, float w, float h, bool sameTab, float keep)
        {
            var topics = FirstSteps.Topics;
            // This requires at least one topic; an empty list fails on topics[0].
            var cur = topics.FirstOrDefault(t => t.Id == Selected[HowTab]) ?? topics[0];
            // Writing the fallback back keeps the highlighted card and the page on the same topic.
            Selected[HowTab] = cur.Id;
            ShownRows = topics.Count;
            ShownSelected = cur.Id;
            ShownMapButton = false;
            var box = UiKit.Box("List", root, 0, 0, ListW, h);
            UiKit.Inset(box);
            var scroll = UiKit.ScrollView(UiKit.Stretch("Inner", box, 8f, 8f, 4f, 8f), out _listScroll);
            var flow = new Flow(scroll, 2f, 0f, 10f);
            float cardW = ListW - 36f;
            string group = null;
            float current0 = 0f;
            foreach (var t in topics)
            {
                // A header is written whenever the group changes between neighbours, so topics
                // must come grouped together. A group split in two gets two headers.
                if (t.Group != group)
                {
                    group = t.Group;
                    // The progress count shows only while the tour has started and is not legacy.
                    flow.Header(group, group == "First steps" && FirstSteps.Started && !FirstSteps.Legacy ? FirstSteps.DoneCount + "/" + FirstSteps.Steps.Count : null);
                }
                if (t.Id == cur.Id) current0 = flow.Y;
                string id = t.Id;
                ListCard(flow, cardW, t.Id == cur.Id, () => { Selected[HowTab] = id; },
                    null, group == "First steps" ? KitSprites.Chevron : KitSprites.Diamond,
                    t.Title, t.Id == cur.Id ? Theme.GoldBright : Theme.Text, Status(t), group == "First steps" ? "First steps" : "Good to know");
            }
            UiKit.SetScrollHeight(scroll, flow.Y + 8f);
            float scrollable = flow.Y + 8f - (h - Gap);
            _listScroll.verticalNormalizedPosition = sameTab ? keep : scrollable <= 0f ? 1f : 1f - Mathf.Clamp01((current0 - IconS) / scrollable);

            float pageW = w - ListW - Gap;
            var panel = UiKit.Box("Page", root, ListW + Gap, 0, pageW, h);
            UiKit.Inset(panel);
            var page = UiKit.ScrollView(UiKit.Stretch("Inner", panel, 18f, CardPad, 6f, CardPad), out _);
            var flow2 = new Flow(page, 4f, 0f, 8f);
            UiKit.Fill(flow2.Strip(IconS, 4f), cur.Title, TextStyle.Header, Theme.GoldBright, TextAnchor.MiddleLeft).horizontalOverflow = HorizontalWrapMode.Wrap;
            var step = FirstSteps.Steps.FirstOrDefault(s => s.Topic == cur.Id);
            // Example: the third of nine steps reads "First steps 3 of 9". Topics that are not
            // steps show their group.
            string where = step != null ? "First steps " + (FirstSteps.Steps.IndexOf(step) + 1) + " of " + FirstSteps.Steps.Count : cur.Group;
            Para(flow2, where + (Status(cur).Length > 0 ? "  ·  " + Status(cur) : ""), TextStyle.SmallBold, Theme.TextDim, gap: 8f);
            foreach (var line in cur.Lines()) Para(flow2, line, TextStyle.Body, Theme.Text, gap: 8f);
            // What to do shows only for an unfinished step while the tour is running.
            if (step != null && !FirstSteps.IsDone(step) && FirstSteps.Started && !FirstSteps.Legacy)
            {
                flow2.Header("What to do", null);
                Para(flow2, step.Hint(), TextStyle.Body, Theme.Text, gap: 8f);
            }
            flow2.Header("The tour", null);
            // The show/hide switch is left out when the tour has not started, is legacy or has no
            // current step.
            if (!FirstSteps.Started || FirstSteps.Legacy || FirstSteps.Current == null)
            {
                Para(flow2, FirstSteps.Current == null && FirstSteps.Started && !FirstSteps.Legacy
                    ? "Every step is done. These cards stay here to read again."
                    : "The First steps tour is for new characters. These cards are here to read whenever you like.", TextStyle.Small, Theme.TextDim, gap: 6f);
            }
            else
            {
                var hideRow = UiKit.Button(flow2.Strip(34f, 6f), FirstSteps.Off ? "Show the tour" : "Hide the tour", ButtonKind.Secondary,
                    () => { if (FirstSteps.Off) FirstSteps.Resume(); else FirstSteps.Dismiss(); }, true, true, 190f);
                UiKit.PlaceInRow(hideRow.transform as RectTransform, 0f, 190f, 30f, false);
                HoverTip.Add(hideRow.transform as RectTransform, FirstSteps.Off ? "Bring the First steps tracker back for this character." : "Hide the First steps tracker for this character. /tour on brings it back.");
            }
            Para(flow2, "Everything here can be turned off in Settings > ValheimMMO (First steps and tips). The cards never repeat.", TextStyle.Caption, Theme.TextMuted, gap: 6f);
            UiKit.SetScrollHeight(page, flow2.Y + CardPad);
        }

        /// <summary>The words a topic's list card ends with: how far it has come, straight from FirstSteps.</summary>
        private static string Status(Topic t)
        {
            var step = FirstSteps.Steps.FirstOrDefault(x => x.Topic == t.Id);
            if (step != null)
            {
                // Step topics show no status unless the tour has started and is not legacy.
                if (!FirstSteps.Started || FirstSteps.Legacy) return "";
                if (FirstSteps.IsSkipped(step)) return Theme.Tint("Skipped", Theme.HexMuted);
                if (!FirstSteps.IsDone(step)) return FirstSteps.Current == step ? Theme.Tint("Next", Theme.HexGold) : "";
                return Theme.Tint("Done", Theme.HexGood);
            }
            // Topics that are not steps show Seen once their card has been seen, except for legacy
            // characters.
            return FirstSteps.Seen("card:" + t.Id) && !FirstSteps.Legacy ? Theme.Tint("Seen", Theme.HexDim) : "";
        }
    }
}
