/*
 * Builds the guild and realm quest screens from the client's cached server state: the Guild tab,
 * the guild and realm rows of the quest log, and one quest's detail page. Each screen reads
 * GroupQuestClient.State or its quest lists and stacks rows through a Flow, whose running Y then
 * sets the scroll content height. Card draws one quest and is shared by the Guild tab and the
 * detail page, so its boxes must fit inside CardH. Across rebuilds, the Guild tab keeps its scroll
 * position in the static _scroll field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Quests;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The realm and guild side of the quest board: the Guild tab (guild renown and the week's guild and
    /// realm quests) and the matching rows of the quest log. Every number on it comes from the server.
    /// </summary>
    public static class GroupQuestPanel
    {
        /// <summary>
        /// The card's lowest box starts at 96 and is 18 high, ending at 114, which leaves 4 units
        /// of the 118 as bottom padding.
        /// </summary>
        public const float CardH = 118f;
        const float ListRowH = 58f;

        /// <summary>
        /// Holds the ScrollRect from the latest Guild tab build, so the next build can read its
        /// position before replacing it.
        /// </summary>
        static ScrollRect _scroll;

        /// <summary>
        /// A null id returns false, and the ordinal prefix match is case-sensitive, so "Guild:x"
        /// does not count.
        /// </summary>
        public static bool IsGroupId(string id) => id != null &&
            (id.StartsWith("guild:", StringComparison.Ordinal) || id.StartsWith("realm:", StringComparison.Ordinal));

        // ----- The Guild tab -----

        public static void BuildGuildTab(UiWindow win, RectTransform root)
        {
            win.NewFooter();
            win.FooterText(Theme.Tint(GroupQuestClient.EndsText(), Theme.HexDim), Theme.Text);

            // This is read before ScrollView overwrites _scroll through its out parameter. On the
            // first build it defaults to 1, the top of a Unity scroll view.
            float keep = _scroll != null ? _scroll.verticalNormalizedPosition : 1f;
            var page = UiKit.ScrollView(UiKit.Stretch("Inner", root, 0f, 0f, 0f, 0f), out _scroll);
            float width = win.ContentWidth - 18f;
            var flow = new Flow(page, 0f, 0f, 4f);

            var s = GroupQuestClient.State;
            // Both early exits still size the scroll content, so the note alone fills the page.
            if (s == null) { flow.Note("Asking the server about this week's quests...", 60f, TextAnchor.MiddleCenter); UiKit.SetScrollHeight(page, flow.Y + 8f); return; }
            if (!s.Enabled || !RepeatableNpcs.Unlocked(Player.m_localPlayer)) { flow.Note("Guild and realm quests are off on this realm.", 60f, TextAnchor.MiddleCenter); UiKit.SetScrollHeight(page, flow.Y + 8f); return; }

            // A RenownNext of 0 drops the target. For example, 1200 and 2500 give "1,200 / 2,500",
            // while 1200 and 0 give "1,200".
            string points = s.RenownNext > 0 ? $"{s.Renown:N0} / {s.RenownNext:N0}" : $"{s.Renown:N0}";
            flow.Header("Guild renown", Theme.Tint(s.RenownRank, Theme.HexGold) + Theme.Tint("  (" + points + ")", Theme.HexDim));
            flow.Text($"Guild quests completed: {s.GuildDone}. Renown is your guild's standing on the realm: it shows who you are, it buys nothing.",
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, height: 22f, gap: 6f);

            Buffs(flow, s);

            flow.Header("Guild quests", "this week");
            if (s.GuildQuests == null || s.GuildQuests.Count == 0)
                flow.Note("No guild quests this week.", 30f, TextAnchor.MiddleCenter);
            else foreach (var q in s.GuildQuests) Card(flow, width, q);

            flow.Header("Realm quests", "everyone on the realm");
            if (s.RealmQuests == null || s.RealmQuests.Count == 0)
                flow.Note("No realm quests this week.", 30f, TextAnchor.MiddleCenter);
            else foreach (var q in s.RealmQuests) Card(flow, width, q);

            flow.Text("Every member's kills, gathering, dungeon runs and bounties count. Add at least the share shown to take part: when the goal is reached, everyone who took part gets gold and XP (later if offline).",
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, height: 44f, gap: 6f);

            UiKit.SetScrollHeight(page, flow.Y + 8f);
            // The position is restored only after the content height is set, because the
            // normalized value maps onto that height.
            _scroll.verticalNormalizedPosition = keep;
        }

        /// <summary>The guild banner: which short buffs are running and how long they have left.</summary>
        static void Buffs(Flow flow, GroupQuestView s)
        {
            // Expiry is judged against server time, not the local clock.
            long now = GroupQuestClient.ServerNow;
            // A null buff list counts as empty. Sorting by percentage, highest first, makes
            // Take(3) keep the strongest running buffs.
            var active = (s.Buffs ?? new List<GroupQuestView.B>()).Where(b => b.Until > now)
                .OrderByDescending(b => b.Pct).ToList();
            if (active.Count == 0) return;
            string line = string.Join("  ·  ", active.Take(3)
                .Select(b => $"+{b.Pct:0}% {GroupQuestServer.BuffWord(b.Kind)} ({Left(b.Until - now)}, {b.Source})").ToArray());
            var t = flow.Text(Theme.Tint("Active: ", Theme.HexGood) + line, TextStyle.Caption, Theme.Text,
                TextAnchor.MiddleLeft, height: 22f, gap: 6f);
            UiKit.OneLine(t, 4);
        }

        /// <summary>
        /// Seconds are cut down by integer division. For example, 30 gives "1 min left" because of
        /// the floor of 1, and 5400 gives "1 h left".
        /// </summary>
        static string Left(long s) => s < 3600 ? $"{Math.Max(1L, s / 60)} min left" : $"{s / 3600} h left";

        // ----- The quest cards (Guild tab and the quest log) -----

        public static void Card(Flow flow, float w, GroupQuestView.Q q, bool selected = false)
        {
            // The accent is green when the quest is done, gold when the player takes part, and
            // absent otherwise.
            var root = flow.Row(CardH, selected, null, 8f,
                accent: q.Done ? Theme.Good : (q.Participant ? Theme.Gold : (Color?)null));
            float textW = w - 28f;

            // The title ends at 14 + (textW - 170) = textW - 156, which is exactly where the state
            // box begins, so the two sit side by side.
            var title = UiKit.Fill(UiKit.Box("Title", root, 14f, 6f, textW - 170f, 24f), q.Title,
                TextStyle.BodyBold, q.Done ? Theme.Good : Theme.GoldBright, TextAnchor.MiddleLeft);
            UiKit.OneLine(title, 4);
            var state = UiKit.Fill(UiKit.Box("State", root, textW - 156f, 6f, 170f, 24f),
                q.Done ? Theme.Tint("Complete", Theme.HexGood)
                       : (q.Participant ? Theme.Tint("You take part", Theme.HexGold)
                                        : Theme.Tint($"Add {Math.Max(0L, q.Need - q.Mine):N0} to take part", Theme.HexDim)),
                TextStyle.Caption, Theme.Text, TextAnchor.MiddleRight);
            UiKit.OneLine(state, 4);

            var sub = UiKit.Fill(UiKit.Box("Text", root, 14f, 30f, textW, 20f),
                q.Text, TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            UiKit.OneLine(sub, 4);

            var bar = new ProgressBar(root, new Vector2(0f, 1f), new Vector2(14f, -54f),
                new Vector2(textW, 18f), q.Done ? Theme.Good : Theme.Gold, 16, new Vector2(0f, 1f));
            // A Goal of 0 gives an empty bar instead of dividing by zero. The clamp caps
            // overshoot, so 150 of 100 fills the bar fully while the label still reads "150 /
            // 100".
            float fill = q.Goal > 0 ? Mathf.Clamp01((float)q.Progress / q.Goal) : 0f;
            bar.Snap(fill);
            bar.Set(fill, $"{q.Label}: {q.Progress:N0} / {q.Goal:N0}");

            // Each entry is rendered as "name count". With no top list the suffix is empty, so the
            // line ends after the participant count.
            string top = q.Top != null && q.Top.Count > 0
                ? "  ·  Top: " + string.Join(", ", q.Top.Select(kv => $"{kv.Key} {kv.Value:N0}").ToArray()) : "";
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Mine", root, 14f, 76f, textW, 18f),
                Theme.Tint($"Your part: {q.Mine:N0} (take part from {q.Need:N0})  ·  {q.Participants} taking part", Theme.HexText)
                + Theme.Tint(top, Theme.HexDim), TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft), 4);
            // A null Rewards string shows as an empty value after the label.
            UiKit.OneLine(UiKit.Fill(UiKit.Box("Rewards", root, 14f, 96f, textW, 18f),
                Theme.Tint("Rewards: ", Theme.HexDim) + Theme.Tint(q.Rewards ?? "", Theme.HexInfo),
                TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft), 4);
        }

        // ----- The quest log -----

        /// <summary>The guild and realm rows of the quest log.</summary>
        public static void ListRows(Flow flow, float listW, string selected, Action<string> select)
        {
            var s = GroupQuestClient.State;
            // The section is skipped entirely when there is no state yet or the feature is off.
            // Unlike the Guild tab, this list does not check RepeatableNpcs.Unlocked.
            if (s == null || !s.Enabled) return;
            // The quest sequence is copied once, so the empty check and the loop see the same
            // items.
            var all = GroupQuestClient.All.ToList();
            if (all.Count == 0) return;
            flow.Header("Guild & realm", GroupQuestClient.EndsText());

            // This is the row width left after 36 units of padding and accent. For example, a
            // listW of 300 gives an inner width of 264.
            float inner = listW - 8f - 4f - 14f - 10f;
            foreach (var q in all)
            {
                // The id is copied into a local so the click callback selects this row's quest.
                string id = q.Id;
                var row = flow.Row(ListRowH, id == selected, () => select(id), 6f,
                    accent: q.Done ? Theme.Good : (q.Participant ? Theme.Gold : (Color?)null));
                var title = UiKit.Fill(UiKit.Box("Name", row, 14f, 7f, inner - 14f - 74f, 24f),
                    q.Title, TextStyle.BodyBold, q.Done ? Theme.Good : (id == selected ? Theme.GoldBright : Theme.Text),
                    TextAnchor.MiddleLeft);
                UiKit.OneLine(title, 4);
                UiKit.Fill(UiKit.Box("Pct", row, inner - 80f, 7f, 74f, 24f),
                    Theme.Tint(q.Goal > 0 ? $"{Mathf.FloorToInt(100f * q.Progress / q.Goal)}%" : "", q.Done ? Theme.HexGood : Theme.HexGold),
                    TextStyle.SmallBold, Theme.Text, TextAnchor.MiddleRight);
                // Any scope other than "guild" is labelled Realm.
                string scope = q.Scope == "guild" ? "Guild" : "Realm";
                string tracked = GroupQuestClient.IsTracked(Player.m_localPlayer, id) ? "  ·  Tracked" : "";
                string state = q.Done ? "Complete" : (q.Participant ? $"You take part ({q.Mine:N0})" : $"Your part {q.Mine:N0} of {q.Need:N0}");
                var sub = UiKit.Fill(UiKit.Box("Sub", row, 14f, 32f, inner - 20f, 20f),
                    Theme.Tint($"{scope}{tracked}  ·  {state}", Theme.HexDim),
                    TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft);
                UiKit.OneLine(sub, 3);
            }
        }

        /// <summary>Whole-contribution quest, opened from the quest log.</summary>
        public static void Page(RectTransform page, float width, string id)
        {
            var flow = new Flow(page, 4f, 0f, 8f);
            var q = GroupQuestClient.Find(id);
            // An id that is no longer found, for example after the weekly board changes, gets a
            // note instead of the page.
            if (q == null) { flow.Note("This quest is not on the board any more.", 40f, TextAnchor.MiddleCenter); UiKit.SetScrollHeight(page, flow.Y + 12f); return; }

            var head = flow.Strip(40f, 4f);
            UiKit.OneLine(UiKit.Fill(head, q.Title, TextStyle.Header, q.Done ? Theme.Good : Theme.GoldBright, TextAnchor.MiddleLeft,
                0f, right: 170f), 6);
            var player = Player.m_localPlayer;
            // The tracked state is read once per build, so the button label only changes when the
            // page is rebuilt.
            bool tracked = GroupQuestClient.IsTracked(player, q.Id);
            var track = UiKit.Button(head, tracked ? "Untrack" : "Track", tracked ? ButtonKind.Secondary : ButtonKind.Primary,
                () => { string msg = GroupQuestClient.ToggleTracked(player, q.Id); if (msg != null) Toast.Show(msg, Theme.Bad); },
                !q.Done, true, 150f);
            UiKit.PlaceInRow((RectTransform)track.transform, 0f, 150f, 30f, true);

            // When State is null, the concatenation yields "Guild quest of <>".
            string scope = q.Scope == "guild" ? "Guild quest of <" + GroupQuestClient.State?.Guild + ">" : "Realm quest: everyone on the realm adds to it";
            flow.Text(Theme.Tint(scope + "  ·  " + GroupQuestClient.EndsText(), Theme.HexDim),
                TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, height: 22f, gap: 8f).supportRichText = true;
            // The flavour text is skipped when it is null or empty, so the page moves straight to
            // Progress.
            if (!string.IsNullOrEmpty(q.Text))
                flow.Text(q.Text, TextStyle.Body, Theme.TextDim, TextAnchor.UpperLeft, height: 48f, gap: 8f).fontStyle = FontStyle.Italic;

            flow.Header("Progress", q.Done ? "Complete" : null);
            // The shared card shows the progress here at the detail page's full width.
            Card(flow, width, q);

            flow.Header("How it works", null);
            // Hand-in quests get an extra paragraph ahead of the general rules below.
            if (q.HandIn)
                flow.Text("Gather the materials anywhere, then bring them to the capital project site in Jarlsheim and hand them in at the builders' cart. Only what you hand in counts, from your bags (never the bank). When the goal is reached, the project's next stage is built.",
                    TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, height: 50f, gap: 6f);
            flow.Text("Only what the realm sees counts: creatures you or your group kill, fresh items you pick up, dungeons cleared, bounties and quests handed in. There is a limit per hour. Reach the share shown to take part: when the goal is reached, everyone who took part gets the rewards, online at once, else at their next login.",
                TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, height: 66f, gap: 6f);

            // The extra 12 units of padding match the Flow's larger spacing on this page.
            UiKit.SetScrollHeight(page, flow.Y + 12f);
        }
    }
}
