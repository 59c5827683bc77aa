/*
 * Builds the journal page of the hero window from the client's journal state: a category rail of
 * zones on the left and a scrolling list of found entries on the right. Open clears the cached
 * build key, shows the page and asks the client for fresh state. Tick must run every frame; it
 * closes the window when the feature goes off and rebuilds only when the journal version or the
 * picked rail category changes. That check uses the shared _built key, and clearing it to null
 * from Open, the rail callback, or a closed window forces the next Tick to rebuild.
 */
using System.Collections.Generic;
using ValheimMMO.Server;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Explorer's journal: per zone, the lore stones, Vegvisirs and jumping puzzles this character has found,
    /// with a hover showing where. Closed while the journal feature is off.
    /// </summary>
    public static class JournalPanel
    {
        private const float RowH = 44f;

        public static bool IsOpen => HeroWindow.Showing(HeroWindow.Page.Journal);
        public static int ShownEntries { get; private set; }

        /// <summary>Opens the window at the journal page and requests the current state.</summary>
        public static void Open()
        {
            if (!JournalClient.FeatureOn) return;
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Journal);
            JournalClient.Request();
        }

        public static void Tick()
        {
            // Clearing the key while closed makes the next open build afresh, even if the version
            // and category match the last build.
            if (!IsOpen) { _built = null; return; }
            if (Player.m_localPlayer == null) return;
            if (!JournalClient.FeatureOn) { HeroWindow.Hide(); return; }
            HeroWindow.Place();
            // The key pairs the journal state version with the picked category, e.g. "7|zone_a";
            // any change to either gives a new string and one rebuild.
            string key = JournalClient.Version + "|" + HeroWindow.Category(HeroWindow.Page.Journal);
            if (_built == key) return;
            _built = key;
            Build();
        }

        private static string _built;

        /// <summary>Display name for an entry's kind.</summary>
        private static string KindLabel(string kind)
        {
            return kind == "vegvisir" ? "Vegvisir" : kind == "puzzle" ? "Jumping puzzle" : "Lore";
        }

        private static void Build()
        {
            RectTransform content = HeroWindow.NewContent();
            JournalClient.View state = JournalClient.State;
            // Without state, or with the feature off on the server side, an empty zone list is
            // used, so the rail and list still build with no rows.
            List<JournalClient.Page> zones = state != null && state.on ? state.zones : new List<JournalClient.Page>();
            List<CategoryRail.Entry> entries = new List<CategoryRail.Entry>();
            foreach (JournalClient.Page zone in zones)
                entries.Add(new CategoryRail.Entry(zone.id, zone.name, zone.found.ToString()));
            CategoryRail.Build(content, HeroWindow.ContentHeight, HeroWindow.Page.Journal, entries, JournalClient.TotalFound.ToString(),
                () => { _built = null; }, null);
            // An empty pick shows every zone; otherwise only the zone whose id matches is listed.
            string pick = CategoryRail.Picked(HeroWindow.Page.Journal, entries, false);
            // The body starts 218 units in, to the right of the rail, and takes the rest of the
            // content width.
            float bodyWidth = HeroWindow.ContentWidth - 218f;
            RectTransform body = UiKit.Box("Body", content, 218f, 0f, bodyWidth, HeroWindow.ContentHeight);
            Flow flow = new Flow(body, 0f, 0f, 0f);
            flow.Header("Explorer's journal", state == null ? "waiting for the realm" : JournalClient.TotalFound + " found");
            RectTransform list = UiKit.ScrollView(
                UiKit.Box("List", body, 0f, flow.Y, bodyWidth, Mathf.Max(120f, HeroWindow.ContentHeight - flow.Y)), out ScrollRect _);
            float rowWidth = bodyWidth - 22f;
            Flow rows = new Flow(list, 0f, 0f, 8f);
            rows.Intro(Theme.Tint("Lore, Vegvisirs and jumping puzzles you find are written here.", Theme.HexDim),
                "Read lore stones and Vegvisirs and finish jumping puzzles to fill a zone's page. Hover an entry to see where you found it. "
                + "Finish a zone's whole set to earn its title.", 4f);
            int shown = 0;
            foreach (JournalClient.Page zone in zones)
            {
                if (pick.Length > 0 && zone.id != pick) continue;
                rows.Text(Theme.Tint(zone.name, Theme.HexGold) + "   " + Theme.Tint(zone.found + " found", Theme.HexDim),
                    TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleLeft, 28f, 4f);
                if (!string.IsNullOrEmpty(zone.title))
                    rows.Text(Theme.Tint(zone.title, "#e6c97a"), TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft, 22f, 4f);
                if (zone.entries.Count == 0)
                    rows.Text("Nothing found here yet.", TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 28f, 6f);
                foreach (JournalClient.Item found in zone.entries)
                {
                    // Rows are placed at the running Y of the flow and parented to the list
                    // directly, so the Space call below moves the cursor past each one.
                    RectTransform line = UiKit.Row(list, rows.Y, RowH, false);
                    UiKit.Fill(UiKit.Box("Title", line, 14f, 4f, rowWidth - 40f, 22f), found.t ?? "", TextStyle.Body, Theme.Text, TextAnchor.MiddleLeft);
                    UiKit.Fill(UiKit.Box("Kind", line, 14f, 24f, rowWidth - 40f, 18f), Theme.Tint(KindLabel(found.k), Theme.HexMuted),
                        TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft);
                    // The hover text's first line is the entry title; coordinates are added only
                    // when the entry's p flag is set.
                    HoverTip.Add(line, found.p
                        ? found.t + "\nFound in the " + zone.name + ", near (" + found.x + ", " + found.z + ")"
                        : found.t + "\nFound in the " + zone.name);
                    // Each entry advances the list by 50 units (44 row plus 6 gap), and each zone
                    // adds 14 more; a zone with 3 entries takes 164 units below its heading lines.
                    rows.Space(RowH + 6f);
                    shown++;
                }
                rows.Space(14f);
            }
            // With no state yet, the header already says it is waiting, so this message appears
            // only once state has arrived with no zones.
            if (zones.Count == 0 && state != null)
                rows.Text("No zones to explore yet.", TextStyle.Small, Theme.TextMuted, TextAnchor.UpperLeft, 28f, 6f);
            ShownEntries = shown;
            // The scroll height follows the final flow position plus an 8-unit margin, so the last
            // row is not clipped.
            UiKit.SetScrollHeight(list, rows.Y + 8f);
        }
    }
}
