using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Events;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;
using ValheimMMO.World;

namespace ValheimMMO.UI
{
    /// <summary>NPC window. The greeting is shown once at the top, and each quest
    /// is a card with Accept / Complete / Abandon and reward tiles. A reward choice is
    /// picked by clicking its tile. Daily bounties, weekly quests and the camp's group
    /// quests follow. The footer holds travel, repairs and any buttons that mods have
    /// registered.</summary>
    public static class QuestDialog
    {
        private const float Width = 680f;          // 776: roomy for the cards below
        // 776: the window is tall because a quest is a card, not a row.
        private const float Height = 700f;
        private const float QuestRowH = 112f;      // two text lines, never clipped
        private const float ChoiceH = 66f;         // a row of reward tiles under the card
        private const float ChoiceSlot = 54f;

        private static UiWindow _win;
        private static QuestNpc _npc;
        private static RectTransform _listRt;  // the list content, kept for the smoke test
        // the scroll position is only kept when the list is rebuilt for the same NPC
        private static QuestNpc _builtFor;

        public static bool IsOpen { get { return _win != null && _win.IsOpen; } }

        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            // Forces the next Rebuild to start the list at the top, even for the NPC shown last
            // time.
            _builtFor = null;
            if (_win == null || !_win.Alive) _win = UiWindow.Create("QuestDialog", Width, Height, Close);
            _win.Open();
            // 779: the group quests are asked for from the server as the window opens
            if (Quests.RepeatableNpcs.GroupScopeOf(npc.Def) != null) Quests.GroupQuestClient.Request("state");
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close();
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // Closes when the player or NPC is gone, on Esc, or past 6 m from the NPC.
            if (p == null || _npc == null || UiKit.EscPressed() || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f) Close();
        }

        /// <summary>The ids of the quest rows on screen, for the smoke test.</summary>
        public static string[] ListedIds()
        {
            // Empty while closed, so a stale list from the last build is never reported.
            return IsOpen ? ShownIds.ToArray() : new string[0];
        }

        private static readonly List<string> ShownIds = new List<string>();

        /// <summary>Where the list is now, for the smoke test.</summary>
        public static float TestScroll()
        {
            return _listRt != null ? _listRt.anchoredPosition.y : 0f;
        }

        /// <summary>How tall the list content is, for the same test.</summary>
        public static float TestContentHeight()
        {
            return _listRt != null ? _listRt.sizeDelta.y : 0f;
        }

        /// <summary>How tall the view around the list is.</summary>
        public static float TestViewHeight()
        {
            RectTransform view = _listRt != null ? _listRt.parent as RectTransform : null;
            return view != null ? view.rect.height : 0f;
        }

        /// <summary>Goes and looks, as a player's mouse wheel would.</summary>
        public static void TestScrollTo(float y)
        {
            if (_listRt != null) UiKit.RestoreScroll(_listRt, y);
        }

        /// <summary>Takes a quest, as the Accept button would.</summary>
        public static void TestAccept(string id)
        {
            QuestDef q = QuestManager.Get(id);
            if (q == null || Player.m_localPlayer == null) return;
            QuestManager.Accept(Player.m_localPlayer, q);
            Rebuild();
        }

        public static void Refresh()
        {
            if (IsOpen) Rebuild();
        }

        /// <summary>
        /// Throws away the content and footer and builds both again from the current quest state.
        /// Does nothing without a local player or NPC.
        /// </summary>
        private static void Rebuild()
        {
            Player player = Player.m_localPlayer;
            if (player == null || _npc == null) return;

            // An empty camp is treated as "starter". "wandering" gets no reputation badge, no tabs
            // to quests only and no travel buttons.
            string camp = string.IsNullOrEmpty(_npc.Def.camp) ? "starter" : _npc.Def.camp;
            // a wanderer belongs to no camp, so the title carries no camp badge
            bool roaming = camp == "wandering";
            _win.SetTitle(_npc.Def.name, roaming ? _npc.Def.title
                                                 : _npc.Def.title + "   " + Progression.ReputationClient.Badge(camp));
            // Read before NewContent replaces the content. Open clears _builtFor, so a fresh open
            // or a different NPC starts at the top.
            float keep = _builtFor == _npc ? UiKit.ScrollOffset(_win.CurrentContent) : 0f;  // 779
            string otherTab = roaming || _npc.Def.role == "vendor" ? "Trade"
                            : _npc.Def.role == "classtrainer" ? "Training" : null;
            // Index 1 is the Quests tab already shown. Only index 0 leaves, by swapping this
            // window for the trade or training one.
            _win.SetTabs(otherTab != null ? new[] { otherTab, "Quests" } : null, 1, i =>
            {
                if (i != 0) return;
                // Kept in a local so the other dialog opens for the NPC this window was showing.
                QuestNpc keepNpc = _npc;
                Close();
                if (otherTab == "Training") ClassTrainerDialog.Open(keepNpc); else VendorDialog.Open(keepNpc);
            });

            RectTransform C = _win.NewContent();

            // ---- greeting: once, at the top
            RectTransform greet = UiKit.TopRow("Greeting", C, 0f, 72f);
            UiKit.Inset(greet);
            Text g = UiKit.Fill(greet, _npc.Def.greeting, TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 16f, 6f, 16f, 6f);
            g.fontStyle = FontStyle.Italic;
            g.verticalOverflow = VerticalWrapMode.Truncate;

            // ---- the log, sorted by status, then the bounties and weeklies in blocks of their own
            List<QuestDef> mine = new List<QuestDef>();
            List<QuestDef> bounties = new List<QuestDef>();
            List<QuestDef> weeklies = new List<QuestDef>();
            // Ends up as the LevelTooLow quest with the lowest minLevel. It stays null when
            // nothing is out of level.
            QuestDef soonest = null;   // one above your level is shown as a single line, not N of them
            foreach (QuestDef q in QuestManager.ForNpc(_npc.Def.id))
            {
                // 775: bounties and the weekly get their own block
                if (Bounties.IsBounty(q.id)) { bounties.Add(q); continue; }
                if (Weeklies.IsWeekly(q.id)) { weeklies.Add(q); continue; }
                QuestStatus s = QuestManager.StatusAt(player, q, _npc.Def.id);
                if (QuestManager.IsListed(s)) { mine.Add(q); continue; }
                if (s == QuestStatus.LevelTooLow && (soonest == null || q.minLevel < soonest.minLevel)) soonest = q;
            }
            // Ordered by the numeric value of QuestStatus, so moving its members changes the order
            // of the cards.
            mine = mine.OrderByDescending(q => QuestManager.StatusAt(player, q, _npc.Def.id)).ToList();

            UiKit.SectionHeader(C, 84f, "Quests", mine.Count > 0 ? string.Format("{0} for you", mine.Count) : null);
            ScrollRect scroll;
            RectTransform list = UiKit.ScrollView(UiKit.Stretch("List", C, 0f, 120f, 0f, 0f), out scroll);
            Flow flow = new Flow(list);
            foreach (QuestDef q in mine) AddRow(flow, player, q);
            if (mine.Count == 0)
            {
                string why = soonest != null
                    ? string.Format("Come back when you are level {0}.", soonest.minLevel)
                    : "I have nothing more for you right now.";
                // The note is shorter when more blocks follow it in the list.
                flow.Note(why, bounties.Count + weeklies.Count > 0 || Quests.RepeatableNpcs.GroupScopeOf(_npc.Def) != null ? 28f : 40f);
            }
            else if (soonest != null)
            {
                // 786: a quest above your level is not here; it is a reason to come back
                flow.Note(string.Format("More work at level {0}.", soonest.minLevel), 28f);
            }
            if (bounties.Count > 0) AddBounties(flow, player, bounties);
            if (weeklies.Count > 0) AddWeeklies(flow, player, weeklies);
            string groupScope = Quests.RepeatableNpcs.GroupScopeOf(_npc.Def);
            if (groupScope != null) AddGroup(flow, groupScope);
            // The content height is only known once every block has been added. Restoring the
            // scroll before that could clamp it to a shorter list.
            UiKit.SetScrollHeight(list, flow.Y);
            UiKit.RestoreScroll(list, keep);
            _listRt = list;

            // 774: remembered only now, once every row exists, so the test asks
            // about what is SHOWN rather than about what COULD be shown
            ShownIds.Clear();
            ShownIds.AddRange(mine.Select(q => q.id));
            // Repeatables that are out of level or not started only count toward the "from level"
            // note, not as cards, so they are left out here too. StatusOf matches what AddBounties
            // and AddWeeklies test.
            ShownIds.AddRange(bounties.Concat(weeklies).Where(q =>
            {
                QuestStatus s = QuestManager.StatusOf(player, q);
                return s != QuestStatus.LevelTooLow && s != QuestStatus.NotStarted;
            }).Select(q => q.id));
            // Set last, so the next Rebuild keeps the scroll only after a complete build for this
            // NPC.
            _builtFor = _npc;

            // ---- footer
            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            // 778: the hearthstone and camp travel are windows of their own, reached from here
            if (!roaming) QuickWins.Hearthstone.AddHomeButton(_win, _npc, Rebuild);
            // The refresh may come after the window has closed, so it only rebuilds an open one.
            if (!roaming) Server.Visit.CampTravelClient.AddButtons(_win, _npc, () => { if (IsOpen) Rebuild(); });
            TraderMemorialDialog.AddButton(_win, _npc);
            // buttons that mods have registered for this footer
            foreach (var hook in FooterHooks) hook(_win, _npc, () => { if (IsOpen) Rebuild(); });

            // 777: grey quests that still raise reputation can be tracked from here
            int myLevel = Core.ProgressionData.Get(player).Level;
            // The toggle shows only while one of the listed quests is Available and counts as a
            // reputation quest at this level.
            if (mine.Any(q => QuestManager.StatusAt(player, q, _npc.Def.id) == QuestStatus.Available && QuestManager.IsReputationQuest(q, myLevel)))
            {
                ItemTooltip.AttachText(_win.FooterButtonLeft(QuestTracker.TrackReputationQuests ? "Untrack reputation quests" : "Track reputation quests", ButtonKind.Secondary, () =>
                {
                    QuestTracker.TrackReputationQuests = !QuestTracker.TrackReputationQuests;
                    Rebuild();
                }).gameObject, () => "Some grey quests below your level still raise your standing with the camp. Tracked, their quest givers show a blue ! and a map marker, like other quests.");
            }
            if (_npc.Def.repairs)
            {
                int cost = DeathSystem.RepairAllCost(player);
                ItemTooltip.AttachText(_win.FooterButton(cost > 0
                    ? "Repair all (" + Economy.Format(cost) + ")" : "Nothing to repair", ButtonKind.Primary, () =>
                {
                    Toast.Show(DeathSystem.RepairAll(player), null, 6f);
                    Rebuild();
                }, cost > 0).gameObject, () => Durability.RepairBreakdown(player));
                // Closes this window before opening the smith panel. It is disabled when nothing
                // needs repair.
                _win.FooterButton("Choose...", ButtonKind.Secondary, () => { Close(); RepairPanel.OpenSmith(); }, cost > 0);
                Guilds.GuildBankClient.AddRepairButton(_win, player, () => { if (IsOpen) Rebuild(); });
            }
            _win.FooterText(Theme.GoldText(Gold.Get(player)));
            _win.FitFooter(Width);
        }

        /// <summary>The daily board: a header, the tasks, and the line that says
        /// what doing all of them today is worth.</summary>
        private static void AddBounties(Flow flow, Player player, List<QuestDef> bounties)
        {
            flow.Space(8f);
            flow.Header("Daily bounties", Bounties.ResetText());

            int done = 0;
            int pending = 0;
            // The int.MaxValue start is only replaced or shown when pending > 0, so it never
            // reaches the note.
            int minLevel = int.MaxValue;
            foreach (QuestDef q in bounties)
            {
                QuestStatus s = QuestManager.StatusOf(player, q);
                // A finished bounty is counted and still gets its card (no continue).
                if (s == QuestStatus.Done) done++;
                if (s == QuestStatus.LevelTooLow || s == QuestStatus.NotStarted) { pending++; minLevel = Mathf.Min(minLevel, q.minLevel); continue; }
                AddRow(flow, player, q);
            }

            if (pending > 0)
                flow.Note(string.Format("{0} for you from level {1}.",
                    pending == bounties.Count ? "Bounties" : "More bounties", minLevel));

            // the set's worth is read off any of the three - they all carry the same one
            QuestDef set = Bounties.Get(Bounties.Id(Bounties.CampOfId(bounties[0].id), Bounties.DayOfId(bounties[0].id), "all"));
            // Without a set quest for that day, no bonus line is shown.
            if (set == null) return;
            bool paid = QuestManager.StatusOf(player, set) == QuestStatus.Done;
            string worth = string.Format("{0}, {1} XP{2}",
                Economy.Format(set.rewardGold),
                QuestManager.RewardXp(set, Core.ProgressionData.Get(player).Level), RepSummary(set));
            flow.Note(paid
                ? Theme.Tint("All three done today: bonus paid. New bounties after the reset.", Theme.HexGood)
                : Theme.Tint(string.Format("Do all three today ({0}/{1}) for a bonus: {2}", done, bounties.Count, worth), Theme.HexInfo), 44f);
        }

        /// <summary>The camp's group quests, one card each.</summary>
        private static void AddGroup(Flow flow, string scope)
        {
            flow.Space(8f);
            flow.Header(scope == "guild" ? "Guild quests" : "Realm quests",
                GroupQuestClient.EndsText());
            GroupQuestView view = GroupQuestClient.State;
            // GroupQuestClient.State stays null until the server has answered the request sent in
            // Open.
            if (view == null) { flow.Note("Asking the server about this week's quests..."); return; }
            if (!view.Enabled) { flow.Note("These quests are off on this realm."); return; }
            List<GroupQuestView.Q> mine = GroupQuestClient.All.Where(q => q.Scope == scope).ToList();
            if (mine.Count == 0)
            {
                flow.Note(scope == "guild"
                    ? "No guild quests this week. Join a guild to take part in them."
                    : "No realm quests this week.");
                return;
            }
            foreach (GroupQuestView.Q q in mine) GroupQuestPanel.Card(flow, 620f, q, false);
            flow.Note("Every member's kills, gathering, dungeon runs and bounties count. Track them in the quest log.");
        }

        /// <summary>The weekly quests, laid out like the daily board.</summary>
        private static void AddWeeklies(Flow flow, Player player, List<QuestDef> weeklies)
        {
            flow.Space(8f);
            flow.Header("Weekly quests", Weeklies.ResetText());

            int pending = 0;
            int minLevel = int.MaxValue;
            foreach (QuestDef q in weeklies)
            {
                QuestStatus s = QuestManager.StatusOf(player, q);
                if (s == QuestStatus.LevelTooLow || s == QuestStatus.NotStarted) { pending++; minLevel = Mathf.Min(minLevel, q.minLevel); continue; }
                AddRow(flow, player, q);
            }

            if (pending > 0)
                flow.Note(string.Format("{0} for you from level {1}.",
                    pending == weeklies.Count ? "Weekly quests" : "More weekly quests", minLevel));
        }

        /// <summary>
        /// One quest card: text, objectives, reward line, optional reward tiles, then the main
        /// button and at most one extra action.
        /// </summary>
        private static void AddRow(Flow flow, Player player, QuestDef q)
        {
            QuestStatus status = QuestManager.StatusAt(player, q, _npc.Def.id);
            bool ready = status == QuestStatus.ReadyToTurnIn;
            bool done = status == QuestStatus.Done;
            bool needsChoice = QuestManager.NeedsChoice(q);

            // 776: the card is text plus reward tiles, not text with everything
            // squeezed beside it.
            StringBuilder objText = new StringBuilder();
            // Available cards show the quest text, and ready cards show the completion text if
            // there is one. Active cards show only objectives.
            if (status == QuestStatus.Available) objText.Append(q.text).Append('\n');
            else if (ready && !string.IsNullOrEmpty(q.completeText)) objText.Append(Theme.Tint(q.completeText, Theme.HexGood)).Append('\n');
            for (int i = 0; i < q.objectives.Count; i++)
            {
                ObjectiveDef o = q.objectives[i];
                // Available shows the target ("5"), done shows it full ("5/5"), and anything else
                // shows progress ("2/5").
                string tally = status == QuestStatus.Available ? string.Format("{0}", o.count)
                             : done ? string.Format("{0}/{0}", o.count)
                             : string.Format("{0}/{1}", QuestManager.Progress(player, q, i), o.count);
                objText.Append(Theme.Tint("- " + o.label + " " + tally, Theme.HexDim)).Append("   ");
            }
            // only the quest's own NPC starts its legs or hands out a lost item again
            int startable = status == QuestStatus.Active && q.npc == _npc.Def.id
                ? Quests.QuestRunClient.Startable(player, q) : -1;
            int missing = status == QuestStatus.Active && q.npc == _npc.Def.id
                ? Quests.QuestRunClient.MissingItem(player, q) : -1;
            bool action = startable >= 0 || missing >= 0;

            // 210 px only when the lost-item button stands alone; a startable leg wins the slot.
            float actionW = missing >= 0 && startable < 0 ? 210f : 140f;  // 795: the lost-item label is longer
            // The text column gives up 40 px of padding, the 172 px Accept strip, and the action
            // button plus an 8 px gap when there is one. With a 140 px action that is ContentWidth
            // - 360. This must match the right inset of the grid below, or the measured wrap and
            // the drawn wrap differ.
            float textW = _win.ContentWidth - 24f - 16f - (172f + (action ? actionW + 8f : 0f));
            // Measured height plus 40 for the title and 22 for the reward line, never below
            // QuestRowH. A 60 px wrap gives ceil(40 + 60 + 22) = 122.
            float textH = Mathf.Max(QuestRowH,
                Mathf.Ceil(40f + UiKit.MeasureWrap(_win.Root, objText.ToString(), TextStyle.Caption, textW) + 22f));

            Chosen.TryGetValue(q.id, out string mineChoice);
            // A remembered pick that is no longer valid counts as no pick, and then the Complete
            // button stays disabled.
            string picked = mineChoice != null && QuestManager.ValidChoice(player, q, mineChoice) ? mineChoice : null;

            float choiceH = needsChoice ? ChoiceH : 0f;   // 776: a choice is its own row, so the text column stops short of the tiles
            float rowH = textH + choiceH;
            RectTransform row = flow.Row(rowH, false, null, 8f, ready ? Theme.Good : status == QuestStatus.Available ? Theme.Gold : Theme.TextMuted);
            // The bottom inset grows by choiceH, so the text grid ends above the reward tiles.
            RectTransform grid = UiKit.Stretch("Text", row, 16f, 8f, 172f + (action ? actionW + 8f : 0f), 8f + choiceH);

            // ---- the status follows the title
            string tail = status == QuestStatus.Available ? "" : done
                ? "  " + Theme.Tint(Weeklies.IsWeekly(q.id) ? "Done this week" : "Done today", Theme.HexGood)
                : ready ? "  " + Theme.Tint("Complete", Theme.HexGood)
                : "  " + Theme.Tint("In progress", Theme.HexDim);
            EventDef evt = SeasonalEvents.EventOf(q.id);
            // 777: what kind of quest it is, from across the room
            string kind = Bounties.IsBounty(q.id) ? "  " + Theme.Tint("Daily", Theme.HexInfo)
                        : Weeklies.IsWeekly(q.id) ? "  " + Theme.Tint("Weekly", Theme.HexInfo)
                        : evt != null ? "  " + Theme.Tint(evt.name, Theme.HexInfo) : "";
            string lvHex = QuestManager.LevelHex(q, Core.ProgressionData.Get(player).Level);

            // The grid is textH - 16 tall, so a bottom inset of textH - 38 leaves the title a 22
            // px strip at the top, whatever the card height.
            Text title = UiKit.Fill(grid, Theme.Tint(q.title, done ? Theme.HexDim : lvHex) + kind + "  "
                + Theme.Tint(string.Format("Level {0}", QuestManager.QuestLevel(q)), lvHex) + tail, TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 0f, 0f, 0f, textH - 16f - 22f);
            // 779: a long title shrinks to fit instead of wrapping
            title.resizeTextForBestFit = true;
            title.resizeTextMaxSize = title.fontSize;
            // The title shrinks by up to 6 points but never below size 10.
            title.resizeTextMinSize = Mathf.Max(10, title.fontSize - 6);
            title.verticalOverflow = VerticalWrapMode.Truncate;
            // Objectives run from 24 px below the top to 20 px above the bottom, clear of the
            // title strip and the 18 px reward line.
            UiKit.Fill(grid, objText.ToString(), TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 0f, 24f, 0f, 20f).verticalOverflow = VerticalWrapMode.Truncate;

            // 777: what the reward is, on its own line at the bottom of the card;
            // a seasonal quest says its own reward
            string rewardText = evt != null ? SeasonalEvents.RewardText(q)
                : string.Format("Reward: {0} XP{1}{2}",
                    QuestManager.RewardXp(q, Core.ProgressionData.Get(player).Level), RewardSummary(q), RepSummary(q));
            Text reward = UiKit.Fill(grid, Theme.Tint(rewardText, Theme.HexInfo),
                TextStyle.Caption, Theme.Text, TextAnchor.LowerLeft);
            // Anchored to the bottom edge and 18 px tall, so the reward line sits under the
            // objectives instead of filling the grid.
            reward.rectTransform.anchorMax = new Vector2(1f, 0f);
            reward.rectTransform.offsetMax = new Vector2(0f, 18f);
            UiKit.OneLine(reward, 3);

            // the tiles: the item itself, so rewards are evaluated as items
            if (needsChoice) AddChoices(row, q, picked, ready);

            // A finished quest keeps its card but has no buttons.
            if (done) return;

            string action1 = status == QuestStatus.Available ? "Accept"
                           : ready ? "Complete"
                           : "Abandon";
            // a ready quest with a choice does not turn in until you have chosen
            bool canPress = !(ready && needsChoice) || picked != null;
            // Active quests get a secondary Abandon, while Accept and Complete are primary.
            Button b = UiKit.Button(row, action1, status == QuestStatus.Active ? ButtonKind.Secondary : ButtonKind.Primary, () =>
            {
                if (status == QuestStatus.Available) { QuestManager.Accept(player, q); Rebuild(); }
                else if (ready)
                {
                    // The pick is forgotten only on a successful turn-in. A refused one keeps it
                    // for the next try.
                    if (QuestManager.TurnIn(player, q, picked)) Chosen.Remove(q.id);
                    Rebuild();
                }
                else
                {
                    ConfirmDialog.Show("Abandon quest", "Abandon \"" + q.title + "\"? Its progress is lost.", "Abandon", () =>
                    {
                        QuestManager.Abandon(player, q);
                        // The confirm box outlives this window, and Tick may have closed it by the
                        // time Abandon is confirmed.
                        if (IsOpen) Rebuild();
                    }, true);
                }
            }, canPress, false, 140f);
            // Abandon spans 16 to 156 px, and the extra action starts 8 px later at 164.
            UiKit.PlaceInRow((RectTransform)b.transform, 16f, 140f, 40f, true);
            if (!canPress) ItemTooltip.AttachText(b.gameObject, () => "Choose your reward\nPick one of the items first.");

            // 789: Set out / Begin, or a new copy of a lost quest item
            if (!action) return;
            // A startable leg takes priority over a lost item when both exist.
            ObjectiveDef act = q.objectives[startable >= 0 ? startable : missing];
            string what = startable >= 0 ? (act.type == "defend" ? "Begin" : "Set out")
                                         : "I lost the " + Quests.QuestItems.NameOf(act.item);
            Component go = UiKit.Button(row, what, ButtonKind.Primary,
                () =>
                {
                    // Setting out closes the dialog, while taking another item stays and redraws.
                    if (startable >= 0) { Quests.QuestRunClient.Start(player, q, startable); Close(); }
                    else { Quests.QuestRunClient.TakeAnother(player, q, missing); Rebuild(); }
                }, true, false, actionW);
            // 778: beside Abandon, clear of the reward text
            UiKit.PlaceInRow((RectTransform)go.transform, 164f, actionW, 40f, true);
            ItemTooltip.AttachText(go.gameObject, () => startable >= 0
                ? what + "\n" + (act.type == "defend" ? act.npcName + " waits at the spot; the hold begins when you get there."
                                                       : act.npcName + " walks with you and waits when you fall behind. Bring friends: the road is dangerous.")
                : what + "\n" + QuestManager.NpcName(q.npc) + " hands you a new " + Quests.QuestItems.NameOf(act.item) + " for this quest.");
        }

        /// <summary>The picker, as tiles rather than buttons in a second grid, so it
        /// reads as part of the row it belongs to instead of as a separate question.
        /// Picking is local until you turn in.</summary>
        private static void AddChoices(RectTransform row, QuestDef q, string picked, bool ready)
        {
            // The tile strip is 560 px wide, sitting 16 px in and 8 px up from the card's
            // bottom-left.
            RectTransform cells = UiKit.Rect("Choices", row, new Vector2(0f, 0f), new Vector2(16f, 8f), new Vector2(560f, 58f), new Vector2(0f, 0f));
            float x = 0f;
            if (QuestManager.HasGearChoice(q))
            {
                // 788: a gear reward's choices are gear. A pick is "gear:N" and the
                // turn-in recreates choice N.
                List<ItemDrop.ItemData> pool = QuestManager.GearChoices(Player.m_localPlayer, q);
                // A pick is only an index into this pool. It names the same item only while
                // GearChoices returns the same order.
                for (int n = 0; n < pool.Count; n++)
                {
                    ItemDrop.ItemData item = pool[n];
                    // A fresh string per pass, so each tile's listener keeps its own index instead
                    // of the loop's n.
                    string pick = "gear:" + n;
                    UiKit.SlotView sv = UiKit.Slot(cells, ChoiceSlot, item.GetIcon());
                    UiKit.Place(sv.Root, new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(ChoiceSlot, ChoiceSlot), new Vector2(0f, 0.5f));
                    Rarity rarity = LootRoller.HasRarity(item) ? LootRoller.GetRarity(item) : Rarity.Common;
                    UiKit.SetRarity(sv, Theme.Rarity(rarity), pick == picked ? 3 : 1);
                    if (pick == picked) sv.Flash.color = new Color(1f, 0.9f, 0.5f, 0.25f);
                    ItemTooltip.Attach(sv.Background.gameObject, () => item);
                    Button pb = sv.Background.gameObject.AddComponent<Button>();
                    pb.targetGraphic = sv.Background;
                    pb.onClick.AddListener(() => { Chosen[q.id] = pick; Rebuild(); });
                    // Each tile takes 54 + 8 = 62 px. Three tiles leave x = 186, and the pick line
                    // then starts at 194 and is 358 px wide.
                    x += ChoiceSlot + 8f;
                }
                ItemDrop.ItemData chosen = null;
                // The index is checked against the pool, so a pick from a longer pool shows no
                // item here.
                if (picked != null && int.TryParse(picked.Substring("gear:".Length), out int cn) && cn < pool.Count) chosen = pool[cn];
                string gearLine = chosen != null
                    ? Theme.Tint(ItemCodec.DisplayName(chosen), LootRoller.RarityColor(LootRoller.GetRarity(chosen)))
                    : Theme.Tint(ready ? "Choose one reward" : "Choose one on completion", Theme.HexDim);
                RectTransform gearTxt = UiKit.Rect("Pick", cells, new Vector2(0f, 0.5f), new Vector2(x + 8f, 0f), new Vector2(560f - x - 8f, ChoiceSlot), new Vector2(0f, 0.5f));
                UiKit.Fill(gearTxt, gearLine, TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft);
                return;
            }
            foreach (string entry in q.rewardChoice)
            {
                QuestRewards.Def def = QuestRewards.Get(entry);
                // Entries that do not resolve to a reward definition get no tile.
                if (def == null) continue;
                // 811: a pick this player's class is never offered is not shown
                if (Player.m_localPlayer != null && !Loot.NamedItems.ChoiceFor(entry, Core.ProgressionData.Get(Player.m_localPlayer).ClassId)) continue;
                ItemDrop.ItemData preview = QuestRewards.Create(def, 0);
                UiKit.SlotView slot = UiKit.Slot(cells, ChoiceSlot, preview?.GetIcon());
                UiKit.Place(slot.Root, new Vector2(0f, 0.5f), new Vector2(x, 0f), new Vector2(ChoiceSlot, ChoiceSlot), new Vector2(0f, 0.5f));
                UiKit.SetRarity(slot, Theme.Rarity(def.Rarity), entry == picked ? 3 : 1);
                if (entry == picked) slot.Flash.color = new Color(1f, 0.9f, 0.5f, 0.25f);
                if (preview != null) ItemTooltip.Attach(slot.Background.gameObject, () => preview);
                Button b = slot.Background.gameObject.AddComponent<Button>();
                b.targetGraphic = slot.Background;
                // A per-pass copy keeps each tile's listener bound to its own entry.
                string pick = entry;
                b.onClick.AddListener(() => { Chosen[q.id] = pick; Rebuild(); });
                x += ChoiceSlot + 8f;
            }
            QuestRewards.Def chosenDef = QuestRewards.Get(picked);
            string chosenLine = chosenDef != null
                ? Theme.Tint(chosenDef.Name, LootRoller.RarityColor(chosenDef.Rarity)) + "  " + Theme.Tint(chosenDef.Branch, Theme.HexDim)
                : Theme.Tint(ready ? "Choose one reward" : "Choose one on completion", Theme.HexDim);
            RectTransform txt = UiKit.Rect("Pick", cells, new Vector2(0f, 0.5f), new Vector2(x + 8f, 0f), new Vector2(560f - x - 8f, ChoiceSlot), new Vector2(0f, 0.5f));
            UiKit.Fill(txt, chosenLine, TextStyle.Caption, Theme.Text, TextAnchor.MiddleLeft);
        }

        private static string RepSummary(QuestDef q)
        {
            Progression.Reputation.Faction faction = Progression.Reputation.Get(Progression.Reputation.FactionOf(q));
            int value = Progression.Reputation.QuestValue(q);
            // Empty when the quest has no faction or gives no positive reputation, so no stray ",
            // 0 reputation" is shown.
            return faction == null || value <= 0 ? "" : string.Format(", {0} reputation with {1}", value, faction.Name);
        }

        /// <summary>The rest of a quest's reward, in words, for the quest card.</summary>
        private static string RewardSummary(QuestDef q)
        {
            List<string> extra = new List<string>();
            if (q.rewardGold > 0) extra.Add(Economy.Format(q.rewardGold));
            if (!string.IsNullOrEmpty(q.rewardProficiency)) extra.Add("learn to wear " + q.rewardProficiency + " armor");
            if (q.costGold > 0) extra.Add("costs " + Economy.Format(q.costGold) + " to hand in");
            foreach (GearReward g in q.rewardGear) extra.Add(g.uncollected ? g.rarity + " gear new to your collection" : g.rarity + " gear");
            foreach (ItemReward ir in q.rewardItems) extra.Add(string.Format("{0}x {1}", ir.count, ir.prefab));
            if (QuestManager.HasChoice(q)) extra.Add(string.Format("one of {0} items", q.rewardChoice.Count));
            // Starts with ", " so it can be appended straight after "XP". Gold 50 plus 2 Resin
            // gives ", <gold>, 2x Resin".
            return extra.Count > 0 ? ", " + string.Join(", ", extra.ToArray()) : "";
        }

        /// <summary>Quests chosen but not yet turned in. Survives a rebuild, not a menu.</summary>
        private static readonly Dictionary<string, string> Chosen = new Dictionary<string, string>();

        /// <summary>Hooks that add buttons to this window's footer: (window, npc, refresh).
        /// Each hook owns what its button says and does.</summary>
        public static readonly List<System.Action<UiWindow, QuestNpc, System.Action>> FooterHooks
            = new List<System.Action<UiWindow, QuestNpc, System.Action>>();
    }
}
