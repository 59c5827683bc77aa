using System.Collections.Generic;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace ValheimMMO.UI
{
    /// <summary>
    /// Spellbook.
    /// 
    /// CATEGORIES. The rail down the side splits a class' abilities: Ready to train
    /// (ranks a trainer can teach now, shown only when there are any), one tab per
    /// band of ten levels with a count of how many of them are known, Passives for a
    /// class that has learned Dual Wield, and General for what any character can use,
    /// whatever the class: the Hearthstone. The ways to mount are not among them; they
    /// live in the Collection tab, under Mounts.
    /// 
    /// PAGING. The list is paged, PerPage cells to a page, forward and back
    /// (UiKit.Pager). With no category picked, the Dual Wield passive ends the last
    /// page, which gets a page of its own when the cells before it leave no room.
    /// </summary>
    public static class SpellbookPanel
    {
        private const float CellH = 134f, Gap = 10f, IconSize = 64f;
        private const int PerPage = 8;
        private static string _built;
        private static int _page;
        private const string CatTrain = "train", CatPassive = "passive", CatGeneral = "general";

        /// <summary>
        /// The open state lives in HeroWindow, so this panel keeps no flag of its own.
        /// </summary>
        public static bool IsOpen { get { return HeroWindow.Showing(HeroWindow.Page.Spellbook); } }


        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // Without a local player there is nothing to show, so an open book is closed.
            if (p == null) { if (IsOpen) Close(); return; }

            if (IsOpen)
            {
                // Returning here stops the rest of this Tick from rebuilding a window that was
                // just closed.
                if (UiKit.EscPressed() || ZInput.GetKeyDown(Plugin.SpellbookKey.Value, false)) { Close(); return; }

                var cls = ClassRegistry.Of(p);
                // The signature covers everything the page shows: class, level, each ability's
                // rank, Dual Wield, page and category. A rebuild happens only when one of these
                // changes, so anything new that the page displays has to be added here too, or it
                // goes stale.
                string sig = ProgressionData.Get(p).ClassId + "|" + ProgressionData.Get(p).Level + "|" +
                             (cls == null ? "" : string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                                 cls.Abilities, a => Spellbook.Rank(p, a).ToString()))))
                           + "|" + (DualWield.Learned(p) ? 1 : 0) + "|" + _page + "|" + HeroWindow.Category(HeroWindow.Page.Spellbook);
                if (sig != _built) Rebuild(p, sig);
                HeroWindow.Place();
                return;
            }

            if (!ZInput.GetKeyDown(Plugin.SpellbookKey.Value, false)) return;
            if (HeroWindow.CanOpen())
                Open();
        }

        public static void Open()
        {
            // Clearing the signature forces a rebuild on the next Tick, even if nothing changed
            // since the book was last open.
            _built = null;
            HeroWindow.Show(HeroWindow.Page.Spellbook);
        }

        public static void Close()
        {
            if (!IsOpen) return;
            HeroWindow.Hide();
        }

        /// <summary>
        /// This text is used when no trainer is found for the class.
        /// </summary>
        private static string TrainerName(string classId)
            => ValheimMMO.Quests.QuestManager.ClassTrainer(classId)?.name ?? "your class trainer";

        /// <summary>
        /// UnlockLevel is raised to at least 1, so levels 0 to 10 fall in band 0. For example,
        /// UnlockLevel 25 gives (24)/10 = 2, which is shown as "Levels 21-30".
        /// </summary>
        private static int Band(AbilityDef a)
            => (Mathf.Max(1, a.UnlockLevel) - 1) / 10;


        /// <summary>
        /// Hearthstone lives under General, so that tab has to exist on its own.
        /// </summary>
        private static bool HasGeneral
            => ValheimMMO.QuickWins.Hearthstone.Enabled == null || ValheimMMO.QuickWins.Hearthstone.Enabled.Value;

        private static void Rebuild(Player p, string sig)
        {
            // The signature is stored before the early return, so the class choice screen is also
            // rebuilt only on a change.
            _built = sig;
            HeroWindow.RefreshHeader();
            var root = HeroWindow.NewContent();

            var cls = ClassRegistry.Of(p);
            if (cls == null) { ClassChoice(root, p); return; }
            int level = ProgressionData.Get(p).Level;
            int train = Spellbook.Trainable(p);
            string trainer = TrainerName(cls.Id);
            // Both are needed: this class teaches Dual Wield, and the player has learned it.
            bool isDual = DualWield.Teaches(cls.Id) && DualWield.Learned(p);


            var cats = new List<CategoryRail.Entry>();
            // The train tab appears only when at least one rank is ready.
            if (train > 0) cats.Add(new CategoryRail.Entry(CatTrain, "Ready to train", train.ToString()));

            foreach (var band in System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.GroupBy(cls.Abilities, Band), g => g.Key))
                cats.Add(new CategoryRail.Entry("b" + band.Key,
                    string.Format("Levels {0}-{1}", band.Key * 10 + 1, band.Key * 10 + 10),
                    string.Format("{0}/{1}",
                        System.Linq.Enumerable.Count(band, x => Spellbook.Rank(p, x) > 0),
                        System.Linq.Enumerable.Count(band))));

            if (isDual) cats.Add(new CategoryRail.Entry(CatPassive, "Passives", "1"));
            // Hearthstone lives in its own tab, so it has to exist independently of
            // whether this class has any General abilities at all.
            if (HasGeneral) cats.Add(new CategoryRail.Entry(CatGeneral, "General", "1"));
            int inClass = System.Linq.Enumerable.Count(cls.Abilities, x => Spellbook.Rank(p, x) > 0);
            CategoryRail.Build(root, HeroWindow.ContentHeight, HeroWindow.Page.Spellbook, cats,
                string.Format("{0}/{1}", inClass, cls.Abilities.Count), delegate { _page = 0; _built = null; });
            string picked = CategoryRail.Picked(HeroWindow.Page.Spellbook, cats);

            float w = HeroWindow.ContentWidth - 218f;
            var body = UiKit.Box("Body", root, 218f, 0f, w, HeroWindow.ContentHeight);

            // General has no pages and no weapon line, so it is drawn separately.
            if (picked == CatGeneral) { General(body, w); return; }

            var flow = new Flow(body, 0, 0);
            string icons = Theme.Tint("Weapons: ", Theme.HexDim) + Proficiency.WeaponList(cls)
                           + Theme.Tint("     Armor: ", Theme.HexDim) + ArmorWeights.KindsText(cls, ArmorWeights.PlateLearned(p))
                           + (train > 0 ? "     " + Theme.Tint(string.Format("{0} new rank{1} to train at {2}", train, train == 1 ? "" : "s", trainer), Theme.HexGood) : "");
            UiKit.OneLine(flow.Text(icons, TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft, 24, Gap), 2);

            var shown = picked.Length == 0 ? cls.Abilities
                : picked == CatTrain ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(cls.Abilities, a =>
                    { int r = Spellbook.Rank(p, a); return r < a.MaxRank && a.RankLevels[r] <= level; }))
                : picked == CatPassive ? new List<AbilityDef>()
                : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(cls.Abilities, a => "b" + Band(a) == picked));
            bool passiveLast = isDual && (picked.Length == 0 || picked == CatPassive);

            int total = shown.Count;
            // This is a ceiling division with a floor of one page, so 13 abilities give 2 pages
            // and none gives 1.
            int pages = Mathf.Max(1, (total + PerPage - 1) / PerPage);
            if (passiveLast && picked.Length == 0 && total > 0)
                if (total % PerPage == 0 || total % PerPage > 6) pages++;
            // Keeps the page in range after the list shrinks, for example when fewer ranks are
            // trainable or the Dual Wield state changes.
            _page = Mathf.Clamp(_page, 0, pages - 1);

            float col = (w - Gap) / 2f;
            // Two cells per row: i % 2 picks the column and i / 2 picks the row. Each row is CellH
            // + 10 = 144 tall.
            for (int i = 0; i < PerPage && _page * PerPage + i < total; i++)
            {
                var a = shown[_page * PerPage + i];
                Cell(body, p, cls, a, level, trainer, i % 2 * (col + Gap),
                    flow.Y + i / 2 * (CellH + 10f), col);
            }

            // This is 0 on the extra page that holds only the passive.
            int shownOnPage = Mathf.Clamp(total - _page * PerPage, 0, PerPage);
            // On the last page the passive sits below the rows actually used, rounded up. For
            // example, 5 cells use 3 rows, so it starts 3 × 144 = 432 below flow.Y. On other pages
            // the full four-row height is used, so the pager stays in the same place.
            float passiveY = flow.Y + (passiveLast && _page == pages - 1 ? (shownOnPage + 1) / 2 : 4) * (CellH + 10f);
            if (passiveLast && _page == pages - 1)
            {
                UiKit.Note(body, passiveY, "Passives", 24, TextAnchor.MiddleLeft, Theme.GoldBright);
                PassiveCell(body, cls, passiveY + 28f, col);
                // 172 is the 28 heading plus the 134 cell plus 10 spacing.
                passiveY += 172f;
            }
            // With the passive showing, the page is not empty, so no note is shown.
            if (total == 0 && !passiveLast)
                UiKit.Note(body, flow.Y + 8f, "Nothing here yet.", 24, TextAnchor.MiddleCenter, Theme.TextMuted);

            UiKit.Pager(body, _page, pages,
                delegate { _page--; _built = null; }, delegate { _page++; _built = null; },
                new Vector2(.5f, 1f), new Vector2(0f, -passiveY - 17f));
            // The hint moves lower when a pager sits above it.
            UiKit.OneLine(UiKit.Note(body, passiveY + (pages > 1 ? 40f : 8f),
                "Click a learned ability to pick it up, or drag it onto the action bar. Right-click a bar slot to clear it.",
                24, TextAnchor.MiddleCenter, Theme.TextMuted), 3);
        }

        /// <summary>
        /// The Dual Wield passive as one cell at the end of the class list: its icon,
        /// its name marked Passive, and what it does for this class.
        /// </summary>
        private static void PassiveCell(Transform root, ClassDef cls, float y, float w)
        {
            var back = UiKit.Row(root, y, CellH, false, null, 0, 0, Theme.Gold);
            UiKit.PlaceBox(back, 0, y, w, CellH);
            var slot = UiKit.Slot(back, IconSize, Icons.Ability("Twin Strike"));
            UiKit.PlaceBox(slot.Root, 14f, 35f, IconSize, IconSize);
            UiKit.SetRarity(slot, Theme.Gold, 1);
            float body = 92f;
            var txt = UiKit.Box("Text", back, body, 8f, w - body - 12f, 118f);
            UiKit.Fill(txt, "Dual Wield  " + Theme.Tint("Passive", Theme.HexDim), TextStyle.BodyBold, Theme.GoldBright, TextAnchor.UpperLeft, 0, 0, 0, 96);
            UiKit.Fill(txt, DualWield.PassiveText(cls), TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 0, 24, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// One ability cell, carrying its icon, name, rank, cost, cooldown, description
        /// and what training it still needs. A known ability can be dragged onto the
        /// action bar or clicked to pick it up; one you haven't learned yet is drawn
        /// faded and does nothing when clicked.
        /// </summary>
        private static void Cell(Transform root, Player p, ClassDef cls, AbilityDef a, int level, string trainer,
            float x, float y, float w)
        {
            int rank = Spellbook.Rank(p, a);
            bool known = rank > 0;
            // RankLevels[rank] is the level needed for the next rank. The rank < MaxRank test
            // comes first, so a maxed ability never reads past the end of the array.
            bool canTrain = rank < a.MaxRank && a.RankLevels[rank] <= level;

            var back = UiKit.Row(root, y, CellH, false, null, 0, 0, known ? Theme.Gold : (Color?)null);
            UiKit.PlaceBox(back, x, y, w, CellH);

            var slot = UiKit.Slot(back, IconSize, Icons.Ability(ClassRegistry.Of(p), a));
            UiKit.PlaceBox(slot.Root, 14f, 35f, IconSize, IconSize);
            slot.Icon.color = known ? Color.white : new Color(.32f, .32f, .32f, 1f);
            UiKit.SetRarity(slot, Theme.Gold, known ? 1 : 0);
            // Only learned abilities get drag and click handlers.
            if (known)
            {
                string name = a.Name;
                // Dragging carries the ability; clicking picks it up.
                var trig = slot.Root.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
                var begin = new UnityEngine.EventSystems.EventTrigger.Entry
                    { eventID = UnityEngine.EventSystems.EventTriggerType.BeginDrag };
                begin.callback.AddListener(_ => { if (!ValheimMMO.WowHud.ActionBar.JustDropped) ValheimMMO.WowHud.ActionBar.CarryAbility(name); });
                trig.triggers.Add(begin);
                var click = new UnityEngine.EventSystems.EventTrigger.Entry
                    { eventID = UnityEngine.EventSystems.EventTriggerType.PointerClick };
                click.callback.AddListener(_ => ValheimMMO.WowHud.ActionBar.PressAbility(name));
                trig.triggers.Add(click);
            }

            float body = 92f, lw = w - body - 12f;
            var txt = UiKit.Box("Text", back, body, 8f, lw, 118f);

            // An unlearned ability reads "Rank 1/N", matching the rank-1 text shown below it.
            // Single-rank abilities show no rank.
            string rankText = a.MaxRank > 1 ? "  " + Theme.Tint(string.Format("Rank {0}/{1}", Mathf.Max(rank, 1), a.MaxRank), Theme.HexDim) : "";
            UiKit.Fill(txt, a.Name + rankText, TextStyle.BodyBold, known ? Theme.GoldBright : Theme.TextDim,
                TextAnchor.UpperLeft, 0, 0, 0, 96);
            // A cost takes precedence over a gain, and neither is shown when both are zero.
            string cost = a.ResourceCost > 0f
                ? string.Format("  ·  {0:0} {1}", a.ResourceCost, ClassResource.Name(cls.Resource))
                : a.ResourceGain > 0f ? string.Format("  ·  +{0:0} {1}", a.ResourceGain, ClassResource.Name(cls.Resource)) : "";
            string how = a.HasCast || a.IsChannel ? a.CastText + "  ·  " : "";
            string cool = a.Cooldown > 0f ? string.Format("{0:0}s cooldown", a.Cooldown) : "no cooldown";
            UiKit.Fill(txt, how + cool + cost, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0, 23, 0, 0);

            string note = null;
            // Notes in order: unlearned but level reached, unlearned and too low, next rank
            // trainable now, and next rank's level. A maxed ability gets none.
            if (!known)
                note = level >= a.UnlockLevel ? Theme.Tint("Train it at " + trainer, Theme.HexGood)
                    : Theme.Tint(string.Format("Level {0}  ·  {1}", a.UnlockLevel, trainer), Theme.HexBad);
            else if (canTrain) note = Theme.Tint(string.Format("Rank {0} available at {1}", rank + 1, trainer), Theme.HexGood);
            else if (rank < a.MaxRank) note = Theme.Tint(string.Format("Rank {0} at level {1}", rank + 1, a.RankLevels[rank]), Theme.HexMuted);

            // The description may shrink up to three points to fit, never below 11,
            // leaving room at the bottom for the training note when there is one.
            var desc = UiKit.Fill(txt, a.TextFor(Mathf.Max(rank, 1)), TextStyle.Caption,
                known ? Theme.Text : Theme.TextDim, TextAnchor.UpperLeft,
                0, 42, 0, note != null ? 18f : 0f);
            desc.verticalOverflow = VerticalWrapMode.Truncate;
            desc.resizeTextForBestFit = true;
            desc.resizeTextMaxSize = desc.fontSize;
            // A 13-point caption stops at 11 rather than 10, and a 16-point one stops at 13.
            desc.resizeTextMinSize = Mathf.Max(11, desc.fontSize - 3);
            if (note != null) UiKit.Fill(txt, note, TextStyle.Caption, Theme.Text, TextAnchor.LowerLeft, 0, 0, 0, 0);
        }


        /// <summary>
        /// What the General tab holds, for the tester, which must be able to ask rather
        /// than count cells and have to agree with the panel about what that count means.
        /// </summary>
        public static System.Collections.Generic.List<string> GeneralIds()
        {
            var ids = new System.Collections.Generic.List<string>();
            if (HasGeneral) ids.Add("hearthstone");
            return ids;
        }

        /// <summary>For the tester, which opens the book without the key.</summary>
        public static void TestOpen(int tab)
        {
            // Tab 1 opens General, and any other value opens with no category picked.
            HeroWindow.SetCategory(HeroWindow.Page.Spellbook, tab == 1 ? CatGeneral : "");
            _page = 0;
            Open();
        }

        /// <summary>For the tester, which asserts which tab the book opened on.</summary>
        public static int Tab { get { return HeroWindow.Category(HeroWindow.Page.Spellbook) == CatGeneral ? 1 : 0; } }

        /// <summary>
        /// The General tab: what any character can use, whatever the class, each made
        /// into a cell by <see cref="ActionCell"/>. Click the icon to pick it up, or
        /// drag it onto the action bar.
        /// </summary>
        private static void General(RectTransform root, float width)
        {
            var flow = new Flow(root, 0, 0);
            flow.Text(Theme.Tint("For every character, whatever the class", Theme.HexDim),
                TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft, 24, Gap);
            float col = (width - Gap) / 2f;
            int i = 0;

            if (HasGeneral)
            {
                ActionCell(root, "hearthstone", ValheimMMO.QuickWins.Hearthstone.Icon(), "Hearthstone",
                    string.Format("{0:0} s cast  ·  {1:0} min cooldown",
                        ValheimMMO.QuickWins.Hearthstone.CastSeconds?.Value ?? Gap,
                        ValheimMMO.QuickWins.Hearthstone.CooldownMinutes?.Value ?? 30f),
                    "Home: " + ValheimMMO.QuickWins.Hearthstone.HomeName + ". Bind it at a camp's quest giver (Make this your home)"
                        + (ValheimMMO.QuickWins.Hearthstone.BedOn ? ", or at your own bed in a ward (Alt + Use)." : "."),
                    i++, flow.Y, col);
            }

            // Rows used, rounded up. One cell gives 1 row, so 144 below flow.Y.
            float below = flow.Y + (i + 1) / 2 * (CellH + 10f);
            UiKit.Note(root, below + 4f, "Mounts are in the Collection tab, under Mounts.",
                24, TextAnchor.MiddleCenter, Theme.TextMuted);
            UiKit.OneLine(UiKit.Note(root, below + 36f,
                "Click one to pick it up, or drag it onto the action bar. Right-click a bar slot to clear it.",
                24, TextAnchor.MiddleCenter, Theme.TextMuted), 3);
        }

        /// <summary>
        /// One general thing as a cell: its icon, with its name, a one-line summary and
        /// a description in the column beside it. A click picks it up; dragging it
        /// carries it onto the action bar.
        /// </summary>
        private static void ActionCell(Transform root, string barId, Sprite icon, string name, string line, string desc,
            int index, float top, float w)
        {
            // Even indexes go in the left column, odd ones in the right, two per row.
            float x = (index % 2) * (w + Gap), y = top + (index / 2) * (CellH + 10f);
            var panel = UiKit.Row(root, y, CellH, false, null, 0, 0, Theme.Gold);
            UiKit.PlaceBox(panel, x, y, w, CellH);
            var slot = UiKit.Slot(panel, IconSize, icon);
            UiKit.PlaceBox(slot.Root, 14f, 35f, IconSize, IconSize);
            UiKit.SetRarity(slot, Theme.Gold, 1);

            var trig = slot.Root.gameObject.AddComponent<UnityEngine.EventSystems.EventTrigger>();
            var begin = new UnityEngine.EventSystems.EventTrigger.Entry
                { eventID = UnityEngine.EventSystems.EventTriggerType.BeginDrag };
            begin.callback.AddListener(_ => { if (!ValheimMMO.WowHud.ActionBar.JustDropped) ValheimMMO.WowHud.ActionBar.CarryMount(barId); });
            trig.triggers.Add(begin);
            var click = new UnityEngine.EventSystems.EventTrigger.Entry
                { eventID = UnityEngine.EventSystems.EventTriggerType.PointerClick };
            click.callback.AddListener(_ => ValheimMMO.WowHud.ActionBar.PressMount(barId));
            trig.triggers.Add(click);

            float body = 92f;
            var txt = UiKit.Box("Text", panel, body, 8f, w - body - 12f, 118f);
            UiKit.Fill(txt, name, TextStyle.BodyBold, Theme.GoldBright, TextAnchor.UpperLeft, 0, 0, 0, 96);
            UiKit.Fill(txt, line, TextStyle.Caption, Theme.TextDim, TextAnchor.UpperLeft, 0, 23, 0, 0);
            UiKit.Fill(txt, desc, TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 0, 42, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
        }

        /// <summary>
        /// The book with no class under it: one card per class to choose from, each
        /// with its icon from <see cref="Icons.Class"/>, its name, roles, description,
        /// weapons and armor, and a button to become it.
        /// </summary>
        private static void ClassChoice(RectTransform root, Player p)
        {
            var flow = new Flow(root, 0, 0);
            flow.Text("You have no class yet. Choose one; it can't be changed later.",
                TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 28, 12);

            foreach (var c in ClassRegistry.Classes.Values)
            {
                // Each button delegate captures its own class id through this local.
                var cid = c.Id;
                var row = flow.Row(96f, false, null, 8f, ClassColor(c));
                var slot = UiKit.Slot(row, IconSize, Icons.Class(c));
                UiKit.PlaceInRow(slot.Root, 16, IconSize, IconSize);
                // The text column and the trailing button are sized so both fit the row.
                var text = UiKit.Box("Text", row, 96f, Gap, HeroWindow.ContentWidth - 96f - 230f, 76f);
                UiKit.Fill(text, Theme.Tint(c.Name, c.ColorHex) + "  " + Theme.Tint(c.Roles, Theme.HexInfo),
                    TextStyle.BodyBold, Theme.Text, TextAnchor.UpperLeft, 0, 0, 0, 0);
                // Weapons come from Proficiency, so this line agrees with the weapon
                // captions; armor lists every kind the class can wear.
                UiKit.Fill(text, c.Description + "\n" + Theme.Tint("Weapons: " + Proficiency.WeaponList(c) + "   Armor: " + ArmorWeights.KindsText(c, null), Theme.HexDim),
                    TextStyle.Caption, Theme.Text, TextAnchor.UpperLeft, 0, 24, 0, 0).verticalOverflow = VerticalWrapMode.Truncate;
                UiKit.RowButton(row, "Become " + c.Name, 16f, 190f,
                    delegate { Spellbook.ChooseClass(p, cid); _built = null; }, true, ButtonKind.Primary);
            }
        }

        private static Color ClassColor(ClassDef c)
        {
            Color col;
            // A color string that does not parse falls back to gold.
            return ColorUtility.TryParseHtmlString(c.ColorHex, out col) ? col : Theme.Gold;
        }
    }
}
