/*
 * Builds and refreshes the class trainer's window for one QuestNpc, kept in static state. Open
 * stores the NPC, reuses or recreates the UiWindow, and calls Rebuild. Rebuild rebuilds the whole
 * window from the player's current class, level, ranks, quests and gold. Only a player of the
 * trainer's own class gets the training list: a wand row, then ability rows, then the Dual Wield
 * passive. Each row's button acts, shows the result message and calls Rebuild again. Tick must be
 * called every frame while open; it closes the window on Esc, a missing player or NPC, or more
 * than 6 units of distance.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Quests;

namespace ValheimMMO.UI {
    // The class trainer's own window, with a tab that switches to the quest board of the same NPC.
    public static class ClassTrainerDialog {
        private const float Width = 680f;
        private const float Height = 720f;
        /// <summary>
        /// Minimum row height; DescRowH never returns less than this.
        /// </summary>
        private const float RowH = 72f;

        /// <summary>
        /// Shared by every method; Open sets _npc first, and Rebuild and the row callbacks read it,
        /// so Rebuild must not run before Open.
        /// </summary>
        private static UiWindow _win;
        private static QuestNpc _npc;

        // Text rows grow to their text, measured at the width they will be laid at.
        private static Transform _measure;
        /// <summary>
        /// Needs _measure, which Rebuild sets to the current content, so it only works during a
        /// Rebuild. Example: caption measured at 20 gives 24+20+16=60, raised to 72; at 50 it gives
        /// 90.
        /// </summary>
        private static float DescRowH(string desc) {
            float w = _win.ContentWidth - 24 - 76 - 180; // the row's own insets plus its button at the right
            return Mathf.Max(RowH, Mathf.Ceil(24 + UiKit.MeasureWrap(_measure, desc, TextStyle.Caption, w) + 16)); // 24 = icon top .. text, 16 under it
        }

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc) {
            _npc = npc;
            // A window that was destroyed is replaced. Close is passed as the window's close
            // callback.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("ClassTrainerDialog", Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close() {
            if (!IsOpen) return;
            _win.Close();
        }

        public static void Tick() {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            if (p == null || _npc == null || UiKit.EscPressed() || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f) Close();
        }

        private static void Rebuild() {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // If the NPC's classId is not registered, cls is null, same is false, and only the
            // refusal greeting and footer are built.
            ClassDef cls = ClassRegistry.Get(_npc.Def.classId);
            ClassDef mine = ClassRegistry.Of(p);
            int level = ProgressionData.Get(p).Level;
            bool same = cls != null && mine == cls;
            _win.SetTitle(_npc.Def.name, cls != null ? Theme.Tint(cls.Name, cls.ColorHex) + " trainer" : _npc.Def.title);

            // Listed quest statuses for this NPC. The tab label counts those not already Active.
            // With no listed quests the tab strip is null.
            List<QuestStatus> given = QuestManager.ForNpc(_npc.Def.id).Select(q => QuestManager.StatusAt(p, q, _npc.Def.id))
                .Where(QuestManager.IsListed).ToList();
            int count = given.Count(s => s != QuestStatus.Active);
            // Only tab 1 acts: the NPC is copied to a local, this window closes, and QuestDialog
            // opens for it.
            _win.SetTabs(given.Count > 0 ? new[] { "Training", count > 0 ? $"Quests ({count})" : "Quests" } : null, 0, i => {
                if (i != 1) return;
                QuestNpc npc = _npc;
                Close();
                QuestDialog.Open(npc);
            });

            RectTransform content = _win.NewContent();
            // Rows measure their text against this content, so it must be set before any row is
            // built.
            _measure = content;

            // A player of another class is turned away, and is pointed to the Quests tab only if
            // this NPC lists any quest.
            string greeting = !same ? "I only teach the ways of the " + (cls?.Name ?? "unknown")
                + ". Seek out your own trainer." + (given.Count > 0 ? " But I have work for anyone willing: open the Quests tab." : "") : _npc.Def.greeting;
            RectTransform greet = UiKit.TopRow("Greeting", content, 0, 64, 0, 0);
            UiKit.Inset(greet);
            Text voice = UiKit.Fill(greet, greeting, TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 16, 4, 16, 4);
            voice.fontStyle = FontStyle.Italic;
            // Truncate keeps long greetings inside the fixed 64-high row.
            voice.verticalOverflow = VerticalWrapMode.Truncate;

            if (same) {
                int upTo = Spellbook.TeachesUpTo(_npc.Def);
                // Unfinished abilities, indexed by current rank to get the level of the next rank.
                // Those trainable now sort first, then by that level. Example: level 12, upTo 20,
                // next ranks at 14, 8 and 10 give the order 8, 10, 14.
                var ready = cls.Abilities.Where(a => Spellbook.Rank(p, a) < a.MaxRank)
                    .OrderBy(a => a.RankLevels[Spellbook.Rank(p, a)] > Mathf.Min(level, upTo) ? 1 : 0)
                    .ThenBy(a => a.RankLevels[Spellbook.Rank(p, a)]).ToList();
                bool passiveOpen = DualWield.Teaches(cls.Id) && !DualWield.Learned(p);
                // Same test as the rows, plus 1 when the passive is open and both the player and
                // this trainer reach level 10.
                int can = ready.Count(a => a.RankLevels[Spellbook.Rank(p, a)] <= Mathf.Min(level, upTo)) + (passiveOpen && level >= 10 && upTo >= 10 ? 1 : 0);

                UiKit.SectionHeader(content, 76, "Training", can > 0 ? $"{can} ready" : null);

                // Unlike the tab count, this counts only Available and ReadyToTurnIn quests.
                int todo = QuestManager.ForNpc(_npc.Def.id).Select(q => QuestManager.StatusAt(p, q, _npc.Def.id))
                    .Count(s => s == QuestStatus.Available || s == QuestStatus.ReadyToTurnIn);

                // The list starts below the 76-high greeting area and the 36-high section header.
                ScrollRect scroll; RectTransform list = UiKit.ScrollView(UiKit.Stretch("List", content, 0, 76 + 36, 0, 0), out scroll);
                Flow flow = new Flow(list);

                // Point a new character at the quests, but only when work is actually waiting.
                if (todo > 0) flow.Note(Theme.Tint($"{(todo == 1 ? "A quest is" : todo + " quests are")} waiting for you: open the Quests tab.", Theme.HexInfo), 28);
                // TeachesUpTo returns int.MaxValue for a trainer with no cap. Only a capped
                // trainer shows this note and the wand row.
                if (upTo < int.MaxValue) flow.Note(Theme.Tint($"I teach up to level {upTo}. Beyond that, train with "
                                                              + (Spellbook.CapitalTrainer(cls.Id) is { } master ? master.name + " in " : "the masters of ") + "Jarlsheim" + ".", Theme.HexInfo), 28);
                // The hint counts against the player's level alone, not this trainer's cap.
                string hint = NextTraining(p, cls, level);
                if (hint != null) flow.Note(Theme.Tint(hint, Theme.HexMuted), 28);

                if (CasterWeapons.TrainerSells(cls.Id) && upTo < int.MaxValue) WandRow(flow, p, cls.Id);
                foreach (AbilityDef a in ready) Row(flow, p, a, Spellbook.Rank(p, a), level, upTo);
                // The passive rides the same list as the spells.
                if (passiveOpen) PassiveRow(flow, p, cls, level);
                if (ready.Count == 0 && !passiveOpen) flow.Note("You know everything I can teach you.", 40);
                // Set after every row is added so the scroll height matches flow.Y.
                UiKit.SetScrollHeight(list, flow.Y);
            }

            _win.NewFooter();
            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            _win.FooterText(Theme.GoldText(Gold.Get(p)));
        }

        // The ranks that can be trained now and the next level that opens more, each with its cost.
        public static string NextTraining(Player p, ClassDef cls, int level) {
            // Returns null rather than an empty string when there is nothing to show.
            if (p == null || cls == null) return null;
            // next is the rank to be trained, and at is its level from RankLevels[next-1].
            // Example: rank 1 gives next 2 and at RankLevels[1].
            var all = cls.Abilities.Where(a => Spellbook.Rank(p, a) < a.MaxRank)
                .Select(a => new { a, next = Spellbook.Rank(p, a) + 1 }).Select(x => new { x.a, x.next, at = x.a.RankLevels[x.next - 1] }).ToList();
            var ready = all.Where(x => x.at <= level).ToList();
            var later = all.Where(x => x.at > level).ToList();
            // Costs are summed as long so many ranks cannot overflow int.
            string s = ready.Count > 0 ? "Ready now: " + Ranks(ready.Count) + " for "
                + Economy.Format(ready.Sum(x => (long)Spellbook.TrainCost(x.a, x.next))) + "." : "";
            if (later.Count > 0) {
                // Only the lowest future level is reported. Example: level 12 with later ranks at
                // 14, 14 and 18 gives "Next training at level 14: 2 ranks" and their cost.
                int at = later.Min(x => x.at);
                var group = later.Where(x => x.at == at).ToList();
                s += s.Length > 0 ? " " : "";
                s += $"Next training at level {at}: " + Ranks(group.Count) + ", " + Economy.Format(group.Sum(x => (long)Spellbook.TrainCost(x.a, x.next))) + ".";
            }
            return s.Length > 0 ? s : null;
        }
        private static string Ranks(int n) => n == 1 ? "1 rank" : $"{n} ranks";

        private const float WandW = 150;

        private static void WandRow(Flow flow, Player p, string classId) {
            // 60 is the same price the Buy button shows.
            bool affordable = Gold.Get(p) >= 60;
            // WandBlocked returns null when a wand may be had. Otherwise the row shows a disabled
            // reason button and stops there.
            bool open = CasterWeapons.WandBlocked(p) == null;
            // Only a player who has not yet received the starter wand gets it free.
            bool free = open && !CasterWeapons.StarterGiven(p);
            string desc = !open
                ? (classId == "runeguard" ? "A wand for a Runeguard in the Mender spec. Wands shoot between your spells."
                    : "Your first wand, from level 3. Wands shoot between your spells.")
                : free
                    ? "Your first wand, a gift from your trainer. Better wands drop and can be crafted."
                    : "A spare starter wand. Better wands and staffs drop and can be crafted.";
            float rowH = DescRowH(desc);
            RectTransform row = flow.Row(rowH, false, null, 6, null);
            UiKit.PlaceInRow(UiKit.Slot(row, 52, UiKit.ItemIcon("MMO_WandBirch")).Root, 10, 52, 52, false);

            RectTransform text = UiKit.Stretch("Text", row, 76, 8, 180, 8);
            // The text rect is rowH-16 tall, so a bottom inset of rowH-38 leaves the name a
            // 22-high band at the top.
            UiKit.Fill(text, "Birch Wand", TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 0, 0, 0, rowH - 16 - 22);
            UiKit.Fill(text, desc, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0, 24, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
            if (!open) {
                UiKit.RowButton(row, classId == "runeguard" ? "Mender spec" : "Level 3", 14, WandW, () => { }, false, ButtonKind.Secondary);
                return;
            }
            if (free) {
                // After either action the window is rebuilt, so gold, the button and the free or
                // paid state refresh.
                UiKit.RowButton(row, "Take (free)", 14, WandW, () => {
                    CasterWeapons.GiveStarter(p, classId, out string msg);
                    p.Message(MessageHud.MessageType.Center, msg);
                    Rebuild();
                }, true, ButtonKind.Primary);
            } else {
                UiKit.RowButton(row, $"Buy ({Economy.Format(60)})", 14, WandW, () => {
                    CasterWeapons.BuyStarter(p, classId, out string msg);
                    p.Message(MessageHud.MessageType.Center, msg);
                    Rebuild();
                }, affordable, ButtonKind.Secondary);
            }
        }

        private static void PassiveRow(Flow flow, Player p, ClassDef cls, int level) {
            const float indent = 10;
            // Same level-10 test used for the "ready" count.
            bool have = level >= 10 && Spellbook.TeachesUpTo(_npc.Def) >= 10;
            string desc = (have ? "" : Theme.Tint("Requires level 10", Theme.HexBad) + "  ")
                          + DualWield.PassiveText(cls);
            float rowH = DescRowH(desc);
            RectTransform row = flow.Row(rowH, false, null, 6, have ? (Color?)Theme.Good : null);
            UiKit.SlotView icon = UiKit.Slot(row, 52, Icons.Ability("Twin Strike"));
            UiKit.PlaceInRow(icon.Root, indent, 52, 52, false);
            // Greyed icon while the passive is out of reach.
            icon.Icon.color = have ? Color.white : new Color(0.35f, 0.35f, 0.35f, 1f);
            RectTransform text = UiKit.Stretch("Text", row, indent + 52 + 14, 8, 180, 8);
            UiKit.Fill(text, "Dual Wield" + "  " + Theme.Tint("Passive", Theme.HexDim), TextStyle.BodyBold, have ? Theme.GoldBright : Theme.Text, TextAnchor.UpperLeft, 0, 0, 0, rowH - 16 - 22);
            UiKit.Fill(text, desc, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0, 24, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
            // Enabled only when have is true. The cost check is left to TrainPassive, whose
            // message is shown.
            UiKit.RowButton(row, $"Train ({Economy.Format(DualWield.PassiveCost)})", 14, 150, () => {
                Spellbook.TrainPassive(p, "Dual Wield", 10, DualWield.PassiveCost, out string msg, _npc?.Def);
                p.Message(MessageHud.MessageType.Center, msg);
                Rebuild();
            }, have, ButtonKind.Primary);
        }

        private static void Row(Flow flow, Player p, AbilityDef a, int rank, int level, int upTo) {
            // A rank above what this trainer teaches is trained in the capital.
            const float indent = 10;
            // maxed shows "Known" and no button. blocked means the next rank is above this
            // trainer's cap.
            bool maxed = rank >= a.MaxRank, blocked = false;
            int next = maxed ? rank : rank + 1, at = maxed ? 0 : a.RankLevels[next - 1];
            blocked = !maxed && at > upTo;
            // Here affordable depends on level and the trainer's cap, not gold. Gold is settled by
            // Spellbook.Train.
            bool affordable = !maxed && level >= at && !blocked;
            // Checked in order: known, trainable now, beyond this trainer, then too low a level.
            string desc = maxed ? Theme.Tint("Known", Theme.HexDim)
                : affordable ? a.TextFor(next)
                : blocked ? Theme.Tint($"Level {at}, trained in Jarlsheim", Theme.HexInfo) + "  " + a.TextFor(next)
                : Theme.Tint($"Requires level {at}", Theme.HexBad) + "  " + a.TextFor(next);
            float rowH = DescRowH(desc);
            RectTransform row = flow.Row(rowH, false, null, 6, affordable ? (Color?)Theme.Good : null);
            UiKit.SlotView icon = UiKit.Slot(row, 52, Icons.Ability(a.Name));
            UiKit.PlaceInRow(icon.Root, indent, 52, 52, false);
            icon.Icon.color = maxed || affordable ? Color.white : new Color(0.35f, 0.35f, 0.35f, 1f);
            RectTransform text = UiKit.Stretch("Text", row, indent + 52 + 14, 8, 180, 8);
            // The rank tag is shown only for abilities with more than one rank.
            string name = a.MaxRank > 1 ? $"{a.Name}  " + Theme.Tint($"Rank {(maxed ? rank : next)}", Theme.HexDim) : a.Name;
            UiKit.Fill(text, name, TextStyle.BodyBold, affordable ? Theme.GoldBright : Theme.Text, TextAnchor.UpperLeft, 0, 0, 0, rowH - 16 - 22);
            // Top-anchored under the name.
            UiKit.Fill(text, desc, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0, 24, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
            if (maxed) return;
            if (blocked) {
                UiKit.RowButton(row, "Train in Jarlsheim", 14, 150, () => { }, false, ButtonKind.Secondary);
                return;
            }
            // A zero cost gives a plain "Train" label.
            int cost = Spellbook.TrainCost(a, next);
            NpcDef trainer = _npc.Def; // a man sells his own spell
            UiKit.RowButton(row, cost > 0 ? $"Train ({Economy.Format(cost)})" : "Train", 14, 150, () => {
                // Passes the trainer's NpcDef so the training is tied to this trainer, then
                // rebuilds to show the new rank.
                Spellbook.Train(p, a, out string msg, trainer);
                p.Message(MessageHud.MessageType.Center, msg);
                Rebuild();
            }, affordable, ButtonKind.Primary);
        }
    }
}
