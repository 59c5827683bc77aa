/*
 * Runs a vendor window for one NPC at a time, with Buy, Sell and Buyback tabs, a mastery reset
 * service and footer buttons for repairs and coin exchange. Open stores the NPC, asks the buyback
 * and rotation clients for fresh data and registers Changed callbacks that redraw when their
 * replies arrive. Rebuild redraws the whole window from current state and runs again after each
 * tab or page change, purchase or sale. Tick needs calling every frame: it closes the window when
 * the player walks away or presses Escape, and re-requests the rotation on a timer. The NPC, tab
 * and page sit in static fields that the test hooks also read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Events;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Progression;
using ValheimMMO.Currency;
using ValheimMMO.QuickUi;
using ValheimMMO.Quests;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.UI
{
    /// <summary>Buy / Sell / Buyback / Services behind vendor NPCs and the wandering trader.
    /// Name, title and stock come from the NPC; limited and daily offers come from
    /// the vendor rotation.</summary>
    public static class VendorDialog
    {
        const float Width = 760f, Height = 720f;
        /// <summary>
        /// Shared by Page and Pager, so a tab with 14 rows has three pages of 6, 6 and 2.
        /// </summary>
        const int RowsPerPage = 6;
        const float ItemRowH = 50f;
        /// <summary>
        /// Created once and reused across openings until it is no longer Alive.
        /// </summary>
        static UiWindow _win;
        static QuestNpc _npc;
        /// <summary>
        /// _tab indexes the labels from TabLabels: 0 Buy, 1 Sell, 2 Buyback when enabled. The
        /// Quests index is never stored, because clicking it opens QuestDialog instead. _page is
        /// shared by all tabs and reset on open and on tab change.
        /// </summary>
        static int _tab, _page;
        /// <summary>
        /// A Time.time deadline that Tick compares against.
        /// </summary>
        static float _nextOfferRefresh;
        const float OfferRefreshSeconds = 20f;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            _page = 0;
            // _tab survives between openings. With buyback off, index 2 is the Quests slot, so a
            // stale Buyback tab is sent back to Buy.
            if (!BuybackServer.Enabled && _tab >= 2) _tab = 0;
            BuybackClient.RequestList();
            // Assigned rather than added, so each open replaces the previous handler. The IsOpen
            // check drops replies that arrive after the window closed.
            BuybackClient.Changed = () => { if (IsOpen) Rebuild(); };
            // A fresh rotation on every open and a 20s pulse while open.
            VendorRotationClient.Changed = () => { if (IsOpen) Rebuild(); };
            // The reply comes later: Rebuild below draws with whatever rotation is cached, and the
            // Changed callback redraws once it lands.
            VendorRotationClient.Request(npc.Def.id);
            if (IsTrader) Npcs.Traders.TraderClient.Request();
            _nextOfferRefresh = Time.time + OfferRefreshSeconds;

            // Close is handed in as the window's close callback.
            if (_win == null || !_win.Alive) _win = UiWindow.Create("VendorDialog", Width, Height, Close);
            _win.Open();
            Rebuild();
        }

        public static void Close() { if (IsOpen) _win.Close(); }

        public static void Tick()
        {
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            // Closes when the player is more than 6 units from the NPC, when Escape is pressed, or
            // when either side is gone.
            if (p == null || _npc == null || UiKit.EscPressed() || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f) { Close(); return; }
            // Keep the open list current while the dialog stays open.
            if (Time.time >= _nextOfferRefresh) { _nextOfferRefresh = Time.time + OfferRefreshSeconds; VendorRotationClient.Request(_npc.Def.id); }
        }

        /// <summary>
        /// Draws the window from scratch: the title, the tabs, one tab body, the services row, then
        /// the footer. Every handler that changes gold, stock or the inventory calls back into
        /// this.
        /// </summary>
        static void Rebuild()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // An NPC without a title is shown as "Vendor". Camp vendors show their reputation
            // badge, while the Trader shows a fixed tag.
            string role = string.IsNullOrEmpty(_npc.Def.title) ? "Vendor" : _npc.Def.title;
            _win.SetTitle(_npc.Def.name, IsTrader ? role + "   " + Theme.Tint("Wandering trader", Theme.HexDim)
                                                  : role + "   " + ReputationClient.Badge(Camp));

            // Selecting a tab resets the page. The Quests index leaves _tab unchanged and hands
            // over to QuestDialog.
            _win.SetTabs(TabLabels(p), _tab, i => { if (i == QuestsTab) { OpenQuests(); return; } _tab = i; _page = 0; Rebuild(); });

            _win.NewFooter();
            var content = _win.NewContent(); var flow = new Flow(content, 0f, 0f);
            // Tab 2 with buyback disabled falls through to Buy, matching the reset in Open.
            if (_tab == 1) BuildSell(flow, p);
            else if (_tab == 2 && BuybackServer.Enabled) BuildBuyback(flow, p);
            else BuildBuy(flow, p);

            // Services: a mastery reset at a fee.
            long respec = MasteryTrees.RespecCost(p);
            // The cost is read once per rebuild. The confirm button charges that figure, so it can
            // be stale if the cost shifts while the dialog sits open.
            if (MasteryTrees.Spent(p) > 0 && !IsTrader)
            {
                // A row above the footer buttons rather than inside the strip.
                var vr = UiKit.TopRow("Services", content, _win.ContentHeight - 44f, 44f, 0f, 0f);
                UiKit.Inset(vr);
                UiKit.RowText(vr, "Mastery points can be reset here " + Theme.Tint(respec > 0 ? "(" + Economy.Format(respec) + ", more each time, falls back over a day)" : "(free at your level)", Theme.HexDim), TextStyle.Small, 14f, 480f);
                // Gold is spent before the reset, so a failed payment leaves the points untouched.
                // Reset is told whether a fee was paid. With a cost of 0, TrySpend is asked for
                // nothing and the reset is free.
                UiKit.RowButton(vr, "Reset mastery", 8f, 160f, () => ConfirmDialog.Show("Reset mastery", "Refund all mastery points for " + (respec > 0 ? Economy.Format(respec) : "nothing") + "?", "Reset",
                    () => { if (!Gold.TrySpend(p, respec)) { Toast.Show("Not enough money", Theme.Bad); return; } EconomyTelemetry.Count("respec", respec); MasteryTrees.Reset(p, respec > 0); Toast.Show("Mastery points refunded", Theme.Good); if (IsOpen) Rebuild(); }), true, ButtonKind.Primary);
            }

            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            // Smiths also repair for coin.
            if (_npc.Def.repairs)
            {
                // A cost of 0 disables both the repair-all and Choose buttons and changes the
                // label.
                int cost = DeathSystem.RepairAllCost(p);
                var repairBtn = _win.FooterButton(cost > 0 ? "Repair all (" + Economy.Format(cost) + ")" : "Nothing to repair", ButtonKind.Primary,
                    () => { Toast.Show(DeathSystem.RepairAll(p), null, 6f); Rebuild(); }, cost > 0);
                ItemTooltip.AttachText(repairBtn.gameObject, () => Durability.RepairBreakdown(p));
                // This dialog closes before the smith's repair panel opens, so the two never sit
                // open together.
                _win.FooterButton("Choose...", ButtonKind.Secondary, () => { Close(); RepairPanel.OpenSmith(); }, cost > 0);
                Guilds.GuildBankClient.AddRepairButton(_win, p, () => { if (IsOpen) Rebuild(); });
            }
            // Counted on each rebuild, so the button disables itself once every coin is exchanged.
            int coinCount = CoinCount(p);
            _win.FooterButton($"Coins to money ({coinCount})", ButtonKind.Secondary, () => ExchangeCoins(p), coinCount > 0);
            _win.FooterText(Theme.GoldText(Gold.Get(p)));
        }

        /// <summary>
        /// Buy and Sell take 0 and 1, so Quests is 2 without Buyback and 3 with it. The label only
        /// exists when the NPC has listed quests.
        /// </summary>
        static int QuestsTab => !BuybackServer.Enabled ? 2 : 3;

        /// <summary>The tab buttons: Buy, Sell, Buyback when enabled, then Quests
        /// when the NPC has any listed, with the count of those not yet active.</summary>
        static string[] TabLabels(Player player)
        {
            int buyback = BuybackClient.List.Count;
            var tabs = new List<string> { "Buy", "Sell" };
            if (BuybackServer.Enabled) tabs.Add(buyback > 0 ? $"Buyback ({buyback})" : "Buyback");
            // Only quests that QuestManager.IsListed accepts count toward the tab.
            var qs = QuestManager.ForNpc(_npc.Def.id).Select(q => QuestManager.StatusAt(player, q, _npc.Def.id)).Where(QuestManager.IsListed).ToList();
            // Ready means listed but not active. For example, 3 listed with 1 active gives "Quests
            // (2)".
            int ready = qs.Count(s => s != QuestStatus.Active);
            if (qs.Count > 0) tabs.Add(ready > 0 ? $"Quests ({ready})" : "Quests");
            return tabs.ToArray();
        }

        /// <summary>Closes this dialog and opens the same NPC's quests.</summary>
        static void OpenQuests() { var n = _npc; Close(); QuestDialog.Open(n); }

        /// <summary>
        /// Returns an empty array unless the dialog is open with a local player.
        /// </summary>
        public static string[] TestTabs() => IsOpen && Player.m_localPlayer != null ? TabLabels(Player.m_localPlayer) : new string[0];
        public static void TestOpenQuests() { if (IsOpen) OpenQuests(); }

        /// <summary>Test hook: the vendor's regular stock as the Buy tab lists it.</summary>
        static List<VendorItem> TestStockList(Player player)
        {
            // Rebuilds the Buy tab's regular rows: reserve wares first, then the level-filtered
            // stock. It leaves out rotation offers and festival goods.
            int level = ProgressionData.Get(player).Level;
            bool fixedStock = _npc?.Def?.stock != null && _npc.Def.stock.Count > 0;
            // The Trader has no regular stock. A fixed stock keeps its own order. The shared stock
            // lists the highest minimum level first.
            var list = (IsTrader ? new List<VendorItem>() : fixedStock
                ? _npc.Def.stock.Where(v => v.minLevel <= level).ToList()
                : QuestManager.Db.vendorStock.Where(v => v.minLevel <= level)
                   .OrderByDescending(v => v.minLevel).ToList()).Where(v => Cosmetics.CosmeticSlots.Sold(v.prefab)).ToList();
            list.InsertRange(0, Reserve(level, fixedStock));
            return list;
        }

        /// <summary>Test hook: the dialog against a given vendor.</summary>
        public static bool TestUse(QuestNpc npc)
        {
            // Sets the vendor without opening a window, so TestStock, TestPrice and TestBuy work
            // against it.
            if (npc == null) return false;
            _npc = npc;
            return true;
        }

        public static string[] TestStock() => Player.m_localPlayer != null && _npc != null
            ? TestStockList(Player.m_localPlayer).Select(v => v.prefab).ToArray() : new string[0];

        public static int TestPrice(string prefab)
        {
            var item = Player.m_localPlayer != null && _npc != null ? TestStockList(Player.m_localPlayer).FirstOrDefault(x => x.prefab == prefab) : null;
            // -1 marks a prefab that this vendor's regular stock does not carry.
            return item == null ? -1 : Price(item);
        }

        /// <summary>Test hook: buys through the same path the button uses. Null
        /// is success, a line says why it didn't.</summary>
        public static string TestBuy(string prefab)
        {
            var player = Player.m_localPlayer;
            if (_npc == null || player == null) return "no vendor in use";
            var item = TestStockList(player).FirstOrDefault(x => x.prefab == prefab);
            if (item == null) return "not in this vendor's stock";
            // The same checks and toasts as the Buy button, but the reason for a failure comes
            // back to the caller.
            return TryBuy(player, item);
        }

        /// <summary>
        /// Rows run in this order: today's daily wares, the limited offer, festival goods, reserve
        /// wares, then regular stock. They share one List&lt;object&gt; and are told apart by type.
        /// </summary>
        static void BuildBuy(Flow flow, Player player)
        {
            int level = ProgressionData.Get(player).Level;
            bool fixedStock = _npc?.Def?.stock != null && _npc.Def.stock.Count > 0;
            // Only regular stock is filtered by minLevel here. Rotation wares and festival goods
            // are filtered separately below.
            var list = IsTrader ? new List<VendorItem>()
                : fixedStock ? _npc.Def.stock.Where(v => v.minLevel <= level).ToList()
                : QuestManager.Db.vendorStock.Where(v => v.minLevel <= level).OrderByDescending(v => v.minLevel).ToList();
            list = list.Where(v => Cosmetics.CosmeticSlots.Sold(v.prefab)).ToList();
            // Reputation-gated wares go ahead of the usual list.
            list.InsertRange(0, Reserve(level, fixedStock));

            // The rotation's limited offer and today's daily wares go ahead of the usual list.
            var rot = VendorRotationClient.Get(_npc.Def.id);
            var offer = rot?.Offer;
            var limited = new List<object>();
            if (offer != null) limited.AddRange(offer.Items.Where(i => i.MinLevel <= level));
            // Taken before the daily wares are added, so only the rotation's limited offer
            // switches the header to its limited-offer text.
            bool hasLimited = limited.Count > 0;
            if (rot?.Daily != null) limited.InsertRange(0, rot.Daily.Where(i => i.MinLevel <= level).Cast<object>());  // today's ware comes first

            // Festival goods only appear for role "vendor" NPCs without a fixed stock.
            var festivalGoods = _npc?.Def?.role == "vendor" && !fixedStock ? SeasonalEvents.FestivalGoods() : new List<VendorItem>();
            var rows = new List<object>(limited);
            // Festival goods follow the limited offers.
            rows.AddRange(festivalGoods.Where(v => v.minLevel <= level));
            rows.AddRange(list);
            flow.Header(IsTrader ? "Wares on the road" : "For sale",
                IsTrader || hasLimited ? OfferHeader(hasLimited)
                    : (festivalGoods.Count > 0 ? "Festival goods first" : OfferHeader(false)));
            foreach (var row in Page(rows))
            {
                // Daily wares get a LimitedOffer built from the daily id for rot.DailyDay. Every
                // other limited item uses the rotation's current offer.
                if (row is LimitedItem li) { BuildLimitedRow(flow, player, li.Daily ? new LimitedOffer { Id = VendorRotation.DailyOfferId(_npc.Def.id, rot.DailyDay), Vendor = _npc.Def.id } : offer, li); continue; }
                var v = (VendorItem)row;
                string label = v.label ?? v.prefab;
                // The same Price that TryBuy charges, so the shown and charged amounts agree.
                int price = Price(v);
                string closed = ReputationClient.WareClosed(Camp, v.prefab);
                // A ware closed by reputation counts as unaffordable, which disables Buy.
                bool canAfford = Gold.Get(player) >= price && closed == null;
                var row2 = flow.Row(ItemRowH);
                var slot = UiKit.Slot(row2, 40f, UiKit.ItemIcon(v.prefab));
                UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
                if (v.count > 1) slot.Count.text = v.count.ToString();
                // A closed ware shows its reason as a smaller second line in the warning colour.
                if (closed == null) UiKit.RowText(row2, label, TextStyle.Body, 58f, 360f);
                else UiKit.RowText(row2, label + "\n<size=12>" + Theme.Tint(closed, Theme.HexWarn) + "</size>",
                    TextStyle.Body, 58f, 360f, null, false, ItemRowH);
                // The percentage is shown only when the discounted price is below the list price.
                string discount = price < v.price ? Theme.Tint($" -{Reputation.DiscountPct(ReputationClient.StandingWith(Camp))}%", Theme.HexGood) : "";
                UiKit.RowText(row2, Theme.Tint(Economy.Format(price) ?? "", canAfford ? Theme.HexGold : Theme.HexBad) + discount, TextStyle.BodyBold, 128f, 120f, null, true);
                var item = v;
                // Copied into a local so each button's closure keeps its own row's item.
                UiKit.RowButton(row2, "Buy", 10f, 100f, () => Buy(player, item), canAfford, ButtonKind.Secondary);
            }
            // Note and pager use the full row count, not the current page.
            if (rows.Count == 0) flow.Note("Nothing for sale.", 40f);
            Pager(flow, rows.Count);
        }

        /// <summary>The header's second line: the Trader's note and thanks, how long
        /// a limited offer lasts, or when the next one comes.</summary>
        static string OfferHeader(bool limited)
        {
            // Picks one of three header lines: the Trader's offer note and thanks discount, the
            // time left on a camp vendor's limited offer, or when the next offer arrives. It
            // returns null when nothing is scheduled.
            if (limited && IsTrader)
            {
                int off = Npcs.Traders.TraderClient.DiscountPct(_npc.Def.id);
                // The offer's own note, if it has one.
                string note = VendorRotationClient.Get(_npc.Def.id)?.Offer?.Note;
                // Falls back to "Until the next camp" when the offer carries no note.
                return (note != null ? Theme.Tint(note, Theme.HexDim) : Theme.Tint("Until the next camp", Theme.HexWarn))
                     + (off > 0 ? Theme.Tint($"  your thanks: -{off}%", Theme.HexGood) : "");
            }
            if (limited) return Theme.Tint("Limited offer", Theme.HexWarn) + "  ends in " + VendorRotationClient.Span(VendorRotationClient.SecondsLeft(_npc.Def.id));
            long nextIn = VendorRotationClient.NextIn(_npc.Def.id);
            return nextIn > 0 ? "Next limited offer in about " + VendorRotationClient.Span(nextIn) : null;
        }

        static void BuildLimitedRow(Flow flow, Player player, LimitedOffer offer, LimitedItem li)
        {
            // The Trader applies its per-NPC thanks discount. Camp vendors apply the reputation
            // discount for their camp.
            int price = IsTrader ? Npcs.Traders.TraderClient.Discounted(_npc.Def.id, li.Price) : Reputation.Discounted(li.Price, ReputationClient.StandingWith(Camp));
            // Only camp vendors can close a ware by reputation. sold covers Left at 0 or below.
            bool sold = li.Left <= 0, closed = !IsTrader && ReputationClient.WareClosed(Camp, li.Prefab) != null, canAfford = Gold.Get(player) >= price && !closed;
            var row = flow.Row(ItemRowH);
            var slot = UiKit.Slot(row, 40f, UiKit.ItemIcon(li.Prefab));
            UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
            if (li.Count > 1) slot.Count.text = li.Count.ToString();
            string stock = sold ? Theme.Tint("sold out", Theme.HexBad)
                : Theme.Tint($"{li.Left} of {li.Qty} left", li.Left <= 1 ? Theme.HexWarn : Theme.HexDim);
            // Only daily wares restock. When the countdown is not positive, the row shows the
            // restock interval instead.
            long restockIn = li.Daily ? VendorRotationClient.RestockIn(_npc.Def.id, li) : 0;
            string until = li.Daily
                ? Theme.Tint(restockIn > 0 ? "restocks in " + VendorRotationClient.Span(restockIn) : "restocks every " + VendorRotationClient.Span(li.RestockEvery), Theme.HexDim)
                : Theme.Tint(IsTrader ? "while it lasts" : "ends in " + VendorRotationClient.Span(VendorRotationClient.SecondsLeft(_npc.Def.id)), Theme.HexDim);
            UiKit.RowText(row, Theme.Tint(li.Daily ? "TODAY " : "LIMITED ", Theme.HexWarn) + (li.Label ?? li.Prefab) + "\n<size=12>" + (closed ? Theme.Tint(ReputationClient.WareClosed(Camp, li.Prefab), Theme.HexWarn) : stock + "  -  " + until) + "</size>",
                TextStyle.Body, 58f, 360f, null, false, ItemRowH);
            string discount = price < li.Price ? Theme.Tint($" -{(IsTrader ? Npcs.Traders.TraderClient.DiscountPct(_npc.Def.id) : Reputation.DiscountPct(ReputationClient.StandingWith(Camp)))}%", Theme.HexGood) : "";
            UiKit.RowText(row, Theme.Tint(Economy.Format(price), canAfford && !sold ? Theme.HexGold : Theme.HexBad) + discount, TextStyle.BodyBold, 128f, 120f, null, true);
            var item = li;
            // Buy stays disabled while any rotation purchase is pending, which blocks double
            // requests. A non-null reply from Buy is shown as an error toast.
            UiKit.RowButton(row, sold ? "Sold out" : "Buy", 10f, 100f, () =>
            { var err = VendorRotationClient.Buy(player, _npc.Def.id, offer, item, price); if (err != null) Toast.Show(err, Theme.Bad); },
                canAfford && !sold && VendorRotationClient.Pending == null, ButtonKind.Secondary);
            ItemTooltip.AttachText(row.gameObject, () => IsTrader
                ? $"{li.Label}\nA wandering trader's ware: {li.Qty} for the whole realm, a few each. At the next camp the wares change."
                : $"{li.Label}\nLimited offer: {li.Qty} in stock for the whole realm, a few each. When the time is up the vendor's goods change.");
        }

        /// <summary>The player's unequipped gear, fish and valuables, best prices first.</summary>
        public static List<ItemDrop.ItemData> SellList(Player player)
        {
            // Leaves out worn gear, worn jewelry, equipped bags and weapon-set items. Keeps items
            // with a positive sell price or a valuable, sorted by VendorPrice so the best payers
            // come first.
            return player.GetInventory().GetAllItems()
                .Where(i => !i.m_equipped && !LootRoller.IsJewelryEquipped(i) && !InventoryExt.Bags.IsEquipped(i) && !InventoryExt.WeaponSets.InSet(i) && (LootRoller.SellPrice(i) > 0 || ValuableMarket.IsValuable(i)))
                .OrderByDescending(VendorPrice).ToList();
        }

        static void BuildSell(Flow flow, Player player)
        {
            // The Changed handler only redraws while the Sell tab is showing, so quote replies do
            // not disturb the other tabs.
            ValuableMarketClient.Refresh(false);
            ValuableMarketClient.Changed = () => { if (IsOpen && _tab == 1) Rebuild(); };
            var sellable = SellList(player);
            flow.Header("Your gear, fish and valuables");
            // Counts junk only to label the strip and to enable or disable it. The sale and its
            // confirmation go through SellJunk.Ask.
            int junk = QuickWins.SellJunk.Find(player).Count;
            UiKit.RowButton(UiKit.TopRow("JunkStrip", flow.Root, 0, 36f), junk > 0 ? $"Sell junk ({junk})" : "Sell junk", 0f, 190f,
                () => QuickWins.SellJunk.Ask(player, () => { if (IsOpen) Rebuild(); }), junk > 0, ButtonKind.Secondary);
            foreach (var item in Page(sellable))
            {
                var r = LootRoller.GetRarity(item);
                // Quality above 1 adds a star suffix, for example quality 3 gives " ★3".
                string name = Localization.instance.Localize(item.m_shared.m_name), star = item.m_quality > 1 ? $" ★{item.m_quality}" : "";
                var row = flow.Row(ItemRowH); ItemTooltip.Attach(row.gameObject, () => item);
                var slot = UiKit.Slot(row, 40f, item.GetIcon());
                UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
                // The rarity number shows only for items that carry a rolled rarity; other items
                // get 0.
                UiKit.SetRarity(slot, Theme.Rarity(r), LootRoller.HasRarity(item) ? (int)r : 0);
                UiKit.RowText(row, Theme.Tint(name + star, ItemQuality.NameColor(item)), TextStyle.Body, 58f, 360f);
                UiKit.RowText(row, Theme.Tint(Economy.Format(VendorPrice(item)) ?? "", Theme.HexGold), TextStyle.BodyBold, 128f, 120f, null, true);
                // Valuables cannot be sold while the market client is busy. Regular gear stays
                // sellable.
                UiKit.RowButton(row, "Sell", 10f, 100f, () => Sell(player, item), !(ValuableMarket.IsValuable(item) && ValuableMarketClient.Busy), ButtonKind.Secondary);
            }
            if (sellable.Count == 0) flow.Note("You have no unequipped gear, fish or valuables to sell.", 40f);
            Pager(flow, sellable.Count);
        }

        static void BuildBuyback(Flow flow, Player player)
        {
            // Reversed so the most recent sales come first.
            var sold = BuybackClient.List.AsEnumerable().Reverse().ToList();
            flow.Header("Sold this session", "Buy back at the price you were paid");
            foreach (var e in Page(sold))
            {
                var it = e.Item.ToItem();
                // An entry that cannot be turned back into an item is skipped but still counted
                // for paging, so a page can show fewer than six rows.
                if (it == null) continue;
                var r = LootRoller.GetRarity(it);
                string name = Localization.instance.Localize(it.m_shared.m_name), star = it.m_quality > 1 ? $" ★{it.m_quality}" : "";
                bool canAfford = Gold.Get(player) >= e.Price;
                var row = flow.Row(ItemRowH); ItemTooltip.Attach(row.gameObject, () => it);
                var slot = UiKit.Slot(row, 40f, it.GetIcon());
                UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
                if (it.m_stack > 1) slot.Count.text = it.m_stack.ToString();
                UiKit.SetRarity(slot, Theme.Rarity(r), LootRoller.HasRarity(it) ? (int)r : 0);
                UiKit.RowText(row, Theme.Tint(name + star, ItemQuality.NameColor(it)), TextStyle.Body, 58f, 360f);
                UiKit.RowText(row, Theme.Tint(Economy.Format(e.Price), canAfford ? Theme.HexGold : Theme.HexBad), TextStyle.BodyBold, 128f, 120f, null, true);
                var entry = e;
                // Buyback is charged at the recorded sale price. The button is disabled while
                // another buyback is pending, which PendingId 0 rules out.
                UiKit.RowButton(row, "Buy back", 10f, 100f, () => { var err = BuybackClient.Buy(player, entry, entry.Price); if (err != null) Toast.Show(err, Theme.Bad); },
                    canAfford && BuybackClient.PendingId == 0, ButtonKind.Secondary);
            }
            if (sold.Count == 0) flow.Note("Nothing sold yet this session.", 40f);
            Pager(flow, sold.Count);
        }

        /// <summary>
        /// Clamps the shared _page as a side effect. For example, 7 rows make 2 pages, so a stale
        /// page 3 becomes 1. An empty list still counts as one page.
        /// </summary>
        static IEnumerable<T> Page<T>(List<T> list)
        {
            int pages = Mathf.Max(1, Mathf.CeilToInt(list.Count / (float)RowsPerPage));
            _page = Mathf.Clamp(_page, 0, pages - 1);
            return list.Skip(_page * RowsPerPage).Take(RowsPerPage);
        }

        static void Pager(Flow flow, int total)
        {
            // An empty list gives 0 pages here, unlike Page, which counts at least 1.
            int pages = Mathf.CeilToInt(total / (float)RowsPerPage);
            // Anchored at a fixed spot below the rows so it doesn't move with the page.
            UiKit.Pager(flow.Root, _page, pages, () => { _page--; Rebuild(); }, () => { _page++; Rebuild(); },
                new Vector2(0.5f, 1f), new Vector2(0f, -398f));
        }

        /// <summary>The wandering trader belongs to no camp; other vendors fall back to the starter camp.</summary>
        static bool IsTrader => _npc?.Def?.camp == "wandering";
        /// <summary>
        /// An NPC with no camp set is treated as a starter-camp vendor.
        /// </summary>
        static string Camp => !string.IsNullOrEmpty(_npc?.Def?.camp) ? _npc.Def.camp : "starter";

        /// <summary>The price the vendor asks: camp vendors apply the reputation
        /// discount, everyone else asks the list price.</summary>
        public static int Price(VendorItem v) => _npc?.Def?.role == "vendor"
            ? Reputation.Discounted(v.price, ReputationClient.StandingWith(Camp)) : v.price;

        /// <summary>Reputation-gated wares a camp's quartermaster sells ahead of the
        /// usual list; none when the vendor has its own fixed stock or is the Trader.</summary>
        static List<VendorItem> Reserve(int level, bool own)
        {
            // A vendor with its own stock, or the Trader, never sells reserve wares.
            if (own || IsTrader) return new List<VendorItem>();
            // Only a role "vendor" titled exactly "Quartermaster" sells the camp's gated wares up
            // to the player's level.
            if (_npc?.Def?.role == "vendor" && _npc.Def.title == "Quartermaster")
                return Reputation.GatesOf(Camp).Where(g => g.MinLevel <= level)
                    .Select(g => new VendorItem { prefab = g.Prefab, label = g.Label, count = g.Count, price = g.Price, minLevel = g.MinLevel }).ToList();
            return new List<VendorItem>();
        }

        /// <summary>
        /// Drops the reason, because TryBuy shows its own toasts for the failures a player can act
        /// on.
        /// </summary>
        static void Buy(Player player, VendorItem v) => TryBuy(player, v);
        static string TryBuy(Player player, VendorItem v)
        {
            // Checks run in order: prefab, cosmetic sale, reputation, space, money. Gold is only
            // taken after the inventory is known to have room, and the item is added only after
            // payment succeeds.
            var prefab = ObjectDB.instance.GetItemPrefab(v.prefab);
            if (prefab == null) { Plugin.Log.LogWarning($"Vendor item '{v.prefab}' not found"); return "item prefab not found"; }
            if (!Cosmetics.CosmeticSlots.Sold(v.prefab)) return "not sold";
            string closed = ReputationClient.WareClosed(Camp, v.prefab);
            if (closed != null) { Toast.Show(closed, Theme.Bad); return closed; }
            if (!player.GetInventory().CanAddItem(prefab, v.count)) { Toast.Show("Inventory full", Theme.Bad); return "Inventory full"; }
            if (!Gold.TrySpend(player, Price(v))) { Toast.Show("Not enough money", Theme.Bad); return "Not enough money"; }
            EconomyTelemetry.Count("vendorBuy", Price(v));
            player.GetInventory().AddItem(prefab, v.count);
            Onboarding.FirstSteps.Note("bought");
            if (IsOpen) Rebuild();
            return null;
        }

        /// <summary>
        /// Valuables use the market client's current quote. Everything else uses the loot sell
        /// price.
        /// </summary>
        static long VendorPrice(ItemDrop.ItemData item) => ValuableMarket.IsValuable(item) ? ValuableMarketClient.Quote(item) : LootRoller.SellPrice(item);

        static void Sell(Player player, ItemDrop.ItemData item)
        {
            if (ValuableMarket.IsValuable(item))
            {
                // Valuables are sold through a market request, and the window redraws when the
                // reply comes back.
                ValuableMarketClient.Ask(player, item, _ => { if (IsOpen) Rebuild(); });
                return;
            }
            // Redraws only when the sale went through.
            if (BuybackClient.Sell(player, item)) { Onboarding.FirstSteps.Note("sold"); Rebuild(); }
        }

        /// <summary>
        /// Counts coins by their item name token rather than by prefab.
        /// </summary>
        static int CoinCount(Player player) => player.GetInventory().CountItems("$item_coins");

        /// <summary>Trades all coins in the inventory for money.</summary>
        static void ExchangeCoins(Player player)
        {
            int count = CoinCount(player);
            if (count <= 0) return;
            // Every coin is removed at once and paid out as one pile, valued through
            // NoCoins.PileGold.
            player.GetInventory().RemoveItem("$item_coins", count);
            Gold.Add(player, NoCoins.PileGold(count), true);
            Rebuild();
        }
    }
}
