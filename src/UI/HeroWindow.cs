/*
 * Holds one shared window for the character pages and a separate shop dialog for honor gear.
 * HeroWindow.Show creates the window when needed and lets the page being left release its state.
 * It then records the new Current page, refreshes the title and tab strip, and places the window
 * beside the inventory or at screen center. RefreshHeader keeps a key of everything the header
 * shows, so the tabs are rebuilt only when that key changes. HonorVendorDialog builds its rows
 * from the PvP gear for the player's class and the selected tier; Tick closes it when the player
 * walks away and repaints it when PvpClient.Version changes.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Pvp;
using ValheimMMO.Server;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The one frame behind every page: title and subtitle, tabs along the top,
    /// the page body beneath.
    /// </summary>
    public static class HeroWindow
    {
        public enum Page { Character, Spellbook, Mastery, Saga, Skills, Collection, Achievements, Reputation, Statistics, Journal }
        /// <summary>
        /// Per-page category keys, kept only while the window is open; Hide clears them, so
        /// reopening starts every page with the empty string that Category returns for a missing
        /// entry.
        /// </summary>
        private static readonly Dictionary<Page, string> Categories = new Dictionary<Page, string>();

        public static Page Current { get; private set; }
        public static string Category(Page page) => Categories.TryGetValue(page, out var c) ? c : "";
        /// <summary>
        /// A null key is stored as the empty string, so Category never returns null.
        /// </summary>
        public static void SetCategory(Page page, string key) => Categories[page] = key ?? "";

        public const float Width = 1040f;
        public const float Height = 920f;

        private static UiWindow _win;
        /// <summary>
        /// The header key last applied by RefreshHeader; null forces the next refresh to rebuild
        /// the title and tabs, which is why it is reset whenever a new window is created.
        /// </summary>
        private static string _tabsBuilt;

        public static bool IsOpen => _win != null && _win.IsOpen;
        public static bool Showing(Page page) => IsOpen && Current == page;

        public static void Show(Page page)
        {
            // A window that has been destroyed (Alive false) is replaced rather than reused.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create(nameof(HeroWindow), Width, Height, Hide);
                _tabsBuilt = null;
            }
            bool wasOpen = IsOpen;
            // Asking for the page already showing does nothing, not even a header refresh or a new
            // placement.
            if (wasOpen && Current == page) return;
            // Leave must run before Current changes, because it dispatches on the page being left.
            if (wasOpen) Leave(Current);

            Current = page;
            // The header is refreshed after Current is set, since both the key and the highlighted
            // tab depend on it.
            RefreshHeader();
            // A window that is already open is only raised, not opened a second time.
            if (!wasOpen) _win.Open(); else _win.Raise();
            Place();
        }

        /// <summary>
        /// Lets the page being left release what it lazily built, so it is rebuilt
        /// fresh next time.
        /// </summary>
        private static void Leave(Page page)
        {
            // Only these four pages have anything to release; the other pages are left untouched.
            if (page == Page.Character) CharacterMenu.OnLeave();
            else if (page == Page.Collection) DiscoveryPanel.OnLeave();
            else if (page == Page.Mastery) MasteryPanel.OnLeave();
            else if (page == Page.Saga) SagaPanel.OnLeave();
        }
        public static void Hide()
        {
            if (!IsOpen) return;
            // Current is kept after closing, and Showing turns false only because IsOpen does.
            Leave(Current);
            Categories.Clear();   // forget which category you were in, like the place you were in the list
            _win.Close(true);
        }

        public static RectTransform NewContent() => _win.NewContent();
        public static RectTransform CurrentContent => _win?.CurrentContent;

        public static float ContentWidth => _win.ContentWidth;
        public static float ContentHeight => _win.ContentHeight;

        /// <summary>
        /// Title and tabs track level, class, honor title and the toggles. The tab
        /// strip is only rebuilt when one of those changes; it is not rebuilt every
        /// frame.
        /// </summary>
        public static void RefreshHeader()
        {
            var player = Player.m_localPlayer;
            // Without a window or a local player there is nothing to show, and the cached key is
            // left as it was.
            if (_win == null || player == null) return;
            var data = ProgressionData.Get(player);
            var cls = ClassRegistry.Get(data.ClassId);

            int spendable = MasteryTrees.Available(player);
            // Three spendable points give the label Mastery (3), and none gives the bare name; the
            // Saga label follows the same rule.
            string masteryLabel = spendable > 0 ? $"Mastery ({spendable})" : "Mastery";
            int sagaCards = SagaPanel.Available(player);
            string sagaLabel = sagaCards > 0 ? $"Saga ({sagaCards})" : "Saga";
            string pvp = Honor.TitledName(player.GetPlayerName());    // the name with its honor title, as everyone around sees it
            string echo = LevelSync.LevelSuffix(player);              // the level you are sparring at, or nothing
            bool journalOn = JournalClient.FeatureOn;
            // The key holds every value the header shows, plus the current page and the journal
            // toggle. An equal key means the title and tabs are already right.
            string key = $"{(int)Current}|{pvp}|{data.Level}|{cls?.Id}|{masteryLabel}|{sagaLabel}|{echo}|{journalOn}";
            if (key == _tabsBuilt) return;
            _tabsBuilt = key;

            // Without a class the subtitle reads, for example, Level 12 Adventurer, with the level
            // suffix placed right after the number when there is one.
            string subtitle = $"Level {data.Level}{echo} " +
                (cls != null ? $"{Theme.Tint(cls.Name, cls.ColorHex)}  {Theme.Tint(cls.Roles, Theme.HexDim)}" : "Adventurer");
            _win.SetTitle(pvp, subtitle);

            // Journal goes after Collection only when the feature is on, so every index from
            // Achievements onward shifts by one: Statistics is index 8 with the journal off and 9
            // with it on.
            var order = new List<Page>
            { Page.Character, Page.Spellbook, Page.Mastery, Page.Saga, Page.Skills, Page.Collection };
            if (journalOn) order.Add(Page.Journal);
            order.AddRange(new[] { Page.Achievements, Page.Reputation, Page.Statistics });
            var labels = new List<string>();
            // Statistics is labelled Stats and Mastery and Saga use their counted labels; every
            // other tab shows its enum name.
            foreach (var p in order) labels.Add(p == Page.Statistics ? "Stats" : p == Page.Saga ? sagaLabel : p == Page.Mastery ? masteryLabel : p.ToString());
            // A page missing from the strip, such as Journal after the feature is turned off,
            // gives index -1, which is clamped to 0 so the Character tab is highlighted. The click
            // handler maps the clicked index back through this same order list.
            _win.SetTabs(labels.ToArray(), Mathf.Max(0, order.IndexOf(Current)), i =>
            {
                switch (order[i])
                {
                    case Page.Character: CharacterMenu.Open(); break;
                    case Page.Spellbook: SpellbookPanel.Open(); break;
                    case Page.Mastery: MasteryPanel.Open(); break;
                    case Page.Saga: SagaPanel.Open(); break;
                    case Page.Skills: SkillsPanel.Open(); break;
                    case Page.Collection: DiscoveryPanel.Open(); break;
                    case Page.Journal: JournalPanel.Open(); break;
                    case Page.Achievements: AchievementsPanel.Open(); break;
                    case Page.Reputation: ReputationPanel.Open(); break;
                    // Statistics is the only page left for the default branch.
                    default: StatisticsPage.Open(); break;
                }
            });
        }

        /// <summary>
        /// Dock beside the open bags, shrunk so the inventory and this fit side by side.
        /// With the bags closed it comes back to screen center.
        /// </summary>
        public static void Place()
        {
            // Does nothing until a live window exists, so callers need no check of their own.
            if (_win == null || !_win.Alive) return;
            bool bagsOpen = InventoryGui.IsVisible();
            _win.DocksBesideBags = true;
            // Its spot depends on whether the relocatable bag frames are enabled.
            _win.Position = !bagsOpen ? Vector2.zero
                : BagLayout.Enabled ? new Vector2(-180f, 40f)
                : new Vector2(BagsOpenRight, -20f);
            // The scale follows the same test as the position: 0.85 beside the bags, full size at
            // screen center.
            _win.Scale = bagsOpen ? DockedScale : 1f;
        }
        private const float DockedScale = 0.85f;
        private const float BagsOpenRight = 250f;

        /// <summary>
        /// Not while a key is being captured in settings; otherwise when this window is
        /// already open or the ability runner takes input.
        /// </summary>
        public static bool CanOpen() => !SettingsPanel.Capturing && (IsOpen || AbilityRunner.CanTakeInput());
    }

    /// <summary>
    /// The Honor Quartermaster's shop: PvP gear for the player's class, one tab per
    /// gear tier, bought with honor.
    /// </summary>
    public static class HonorVendorDialog
    {
        /// <summary>
        /// One window is reused across openings; _npc, _tier and _page describe what it currently
        /// shows.
        /// </summary>
        private static UiWindow _win;
        private static QuestNpc _npc;
        private static int _tier;
        private static int _page;
        /// <summary>
        /// The PvpClient.Version the rows were built from; -1 matches no version, so nothing counts
        /// as up to date before the first build.
        /// </summary>
        private static int _built = -1;
        private const float Width = 820f, Height = 720f, RowH = 52f;
        private const int PerPage = 7;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            // Each opening starts on the first page, while the selected tier carries over and is
            // clamped in Rebuild.
            _page = 0;
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create(nameof(HonorVendorDialog), Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // The dialog closes when the player or vendor is gone, Escape is pressed, or the
            // player is more than 6 units from the vendor.
            if (player == null || _npc == null || UiKit.EscPressed()
                || Vector3.Distance(player.transform.position, _npc.transform.position) > 6f)
            { Close(); return; }
            // Rows are rebuilt whenever the PvP client data version differs from the one they were
            // built from.
            if (PvpClient.Version != _built) Rebuild();
        }

        /// <summary>
        /// Unknown slot names fall through to One-handed, and a defense or healing focus adds a
        /// suffix: a ring with defense focus reads Ring, defensive.
        /// </summary>
        private static string SlotLabel(PvpGear.Entry e) => e.Slot switch
        {
            "helmet" => "Head",
            "chest" => "Chest",
            "legs" => "Legs",
            "cape" => "Cape",
            "neck" => "Neck",
            "ring" => "Ring",
            "trinket" => "Trinket",
            "shield" => "Shield",
            "twohanded" => "Two-handed",
            _ => "One-handed",
        } + (e.Focus == Loot.StatFocus.Defense ? ", defensive" : e.Focus == Loot.StatFocus.Healing ? ", healing" : "");

        private static void Rebuild()
        {
            var player = Player.m_localPlayer;
            if (player == null || _win == null) return;
            _built = PvpClient.Version;
            var data = ProgressionData.Get(player);
            var tiers = PvpData.Db.gear.tiers;
            // Keeps the tier index within the loaded tiers; with no tiers it becomes 0, tier below
            // stays null, and both the list and the header line come out empty.
            _tier = Mathf.Clamp(_tier, 0, Mathf.Max(0, tiers.Count - 1));

            _win.SetTitle(_npc.Def.name, string.IsNullOrEmpty(_npc.Def.title) ? "Honor Quartermaster" : _npc.Def.title);
            // Switching tabs returns to the first page of the new tier.
            _win.SetTabs(tiers.Select(t => t.name).ToArray(), _tier, i => { _tier = i; _page = 0; Rebuild(); });
            _win.NewFooter();

            var flow = new Flow(_win.NewContent(), 0f, 0f, 0f);
            int rank = Honor.MyRank;
            var tier = tiers.Count > 0 ? tiers[_tier] : null;
            var items = tier == null ? new List<PvpGear.Entry>()
                : PvpGear.For(data.ClassId).Where(e => e.Tier == tier.tier).ToList();
            string head = tier == null ? "" : $"Level {tier.minLevel}+   Armor: {RankText(tier.armorRank)}   Weapons: {RankText(tier.weaponRank)}";
            flow.Header(tier?.name + " PvP gear", head);

            foreach (var e in Page(items))
            {
                var item = PvpGear.Template(e);
                if (item == null) continue;
                // These three checks (level, honor rank, and honor held against the price) set
                // both the red warnings on the row and whether Buy is enabled.
                bool levelOk = data.Level >= e.MinLevel, rankOk = rank >= e.Rank, heldOk = Honor.Mine >= e.Price;
                var row = flow.Row(RowH, false);
                ItemTooltip.Attach(row.gameObject, () => item);
                var icon = UiKit.Slot(row, 40f, item.GetIcon());
                UiKit.PlaceInRow(icon.Root, 6f, 40f, 40f, false);
                UiKit.SetRarity(icon, Theme.Rarity(Loot.Rarity.Epic), 3);
                string name = Theme.Tint(Localization.instance.Localize(item.m_shared.m_name), Loot.LootRoller.RarityColor(Loot.Rarity.Epic));
                // A level shortfall is shown only when unmet. The rank title is shown whenever the
                // item needs a rank, red until that rank is reached and dimmed after.
                string need = (levelOk ? "" : Theme.Tint($"Level {e.MinLevel}  ", Theme.HexBad))
                    + (e.Rank > 0 ? Theme.Tint(Honor.Title(e.Rank), rankOk ? Theme.HexDim : Theme.HexBad) : "");
                UiKit.RowText(row, name + "  " + Theme.Tint($"iLvl {Loot.LootRoller.ItemLevel(item)}", Theme.HexDim) + "\n" + Theme.Tint(SlotLabel(e), Theme.HexMuted) + "  " + need, TextStyle.Small, 58f, 440f);
                UiKit.RowText(row, Theme.Tint($"{e.Price:N0} honor", heldOk ? "#e0a060" : Theme.HexBad), TextStyle.BodyBold, 128f, 140f, null, true);
                // The Buy lambda reads this copy of the row's entry.
                var captured = e;
                UiKit.RowButton(row, "Buy", 10f, 100f, () => Buy(player, captured), levelOk && rankOk && heldOk, ButtonKind.Secondary);
            }
            // An empty tier tells the player to choose a class when none is set.
            if (items.Count == 0)
                flow.Note(string.IsNullOrEmpty(data.ClassId) ? "Choose a class first." : "Nothing here for your class.", 40f);
            Pager(flow, items.Count);

            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close, true);
            string title = Honor.Title(rank), next = Honor.NextRankAt(rank) > 0 ? null : null;
            // A positive value is the lifetime honor needed for the next rank; any other value is
            // shown as the highest rank.
            int nextAt = Honor.NextRankAt(rank);
            _win.FooterText(Theme.Tint($"{Honor.Mine:N0} honor", "#e0a060") + "   "
                + Theme.Tint((title != null ? $"Rank {rank}: {title}" : "No PvP rank yet")
                    + (nextAt > 0 ? $"  (next at {nextAt:N0} lifetime honor, you have {Honor.MineLifetime:N0})" : "  (the highest rank)"), Theme.HexDim));
        }

        /// <summary>
        /// Rank 0 or below reads no rank; any higher rank shows its title with the number.
        /// </summary>
        private static string RankText(int rank) => rank > 0 ? $"{Honor.Title(rank)} (rank {rank})" : "no rank";

        private static void Buy(Player player, PvpGear.Entry e)
        {
            // The item name falls back to the prefab name when there is no template. The purchase
            // happens only on confirmation: PvpGear.Buy returns null on success, or a reason that
            // is shown as a toast. Nothing here rebuilds the rows, so they change only when Tick
            // sees a new PvpClient.Version.
            ConfirmDialog.Show("Buy PvP gear", $"Buy {Localization.instance.Localize(PvpGear.Template(e)?.m_shared.m_name ?? e.Prefab)} for {e.Price:N0} honor? It binds to you when you get it.", "Buy", () =>
            {
                string why = PvpGear.Buy(player, e);
                if (why != null) Toast.Show(why, Theme.Bad);
            });
        }

        private static IEnumerable<T> Page<T>(List<T> list)
        {
            // There is always at least one page, and _page is clamped so a shrunken list never
            // leaves it past the end. With 15 items at 7 per page there are 3 pages, and page 2
            // holds the 15th item alone.
            int pages = Mathf.Max(1, Mathf.CeilToInt(list.Count / (float)PerPage));
            _page = Mathf.Clamp(_page, 0, pages - 1);
            return list.Skip(_page * PerPage).Take(PerPage);
        }

        private static void Pager(Flow flow, int total)
        {
            // The pager sits at the top center of the content, 468 units down. Its buttons step
            // _page and rebuild, and Page clamps the result.
            int pages = Mathf.CeilToInt(total / (float)PerPage);
            UiKit.Pager(flow.Root, _page, pages, () => { _page--; Rebuild(); }, () => { _page++; Rebuild(); },
                new Vector2(0.5f, 1f), new Vector2(0f, -468f));
        }
    }
}
