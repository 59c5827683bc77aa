/*
 * Runs an auction house window tied to a nearby NPC. A per-frame Tick closes the window when the
 * player walks more than 6 units away or presses Escape. Otherwise Tick folds client data,
 * filters, selection, gold, bag count and status into one signature, and it rebuilds every control
 * when that signature differs from the last build. Rebuild copies typed text and money amounts out
 * of the old controls into static fields, and the tab builders recreate the controls from those
 * fields. Button handlers go through Act or set _built to -1, so any change redraws on the next
 * Tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Building;
using ValheimMMO.Currency;
using ValheimMMO.Npcs;
using ValheimMMO.Social;
using ValheimMMO.World;
using ItemData = ItemDrop.ItemData;

namespace ValheimMMO.UI
{
    /// <summary>The auctioneer board. Three tabs share one window: Browse is the
    /// public listing with every filter, My auctions shows what you are selling
    /// and what you are winning, Sell is your bags and a listing form.</summary>
    public static class AuctionPanel
    {
        private const float Width = 900f;
        private const float Height = 800f;
        private const float ResultRowH = 54f;

        /// <summary>
        /// The enum values match the tab label order in Rebuild (Browse 0, Sell 1, My auctions 2),
        /// because the tab callback casts the clicked index straight to Tab.
        /// </summary>
        private enum Tab { Browse, Sell, Mine }

        /// <summary>
        /// Index 0 means no type filter: Query sends an empty string for it and the label text for
        /// every other index.
        /// </summary>
        private static readonly string[] TypeLabels =
            { "All types", "Weapon", "Armor", "Jewelry", "Consumable", "Material", "Ammo", "Other" };
        private static readonly string[] RarityLabels =
            { "Any rarity", "Uncommon+", "Rare+", "Epic" };
        /// <summary>
        /// Parallel to RarityLabels by index, so Query maps the "Rare+" index 2 to the value 2 and
        /// "Any rarity" to -1.
        /// </summary>
        private static readonly int[] RarityValues = { -1, 1, 2, 3 };

        private static UiWindow _win;
        private static QuestNpc _npc;
        private static Tab _tab;
        /// <summary>
        /// Signature of the last build. Writing -1 here is how handlers ask for a redraw on the
        /// next Tick.
        /// </summary>
        private static int _built = -1;

        private static int _type;
        private static int _rarity;
        /// <summary>
        /// -1 means any tier. The tier stepper cycles through -1, 0 … TierCount-1.
        /// </summary>
        private static int _tier = -1;
        private static int _hours = 24;
        private static int _bagPage;
        private static int _minePage;
        /// <summary>
        /// Item picked on the Sell tab. Tick clears it once the inventory no longer contains it.
        /// </summary>
        private static ItemData _selling;                 // listing form
        private static string _status;
        private static string _searchText = "";
        private static string _minText = "";
        private static string _maxText = "";
        /// <summary>
        /// Kept by reference, not by text, so Tick can tell a new log entry from the one already
        /// shown.
        /// </summary>
        private static string _lastLine;

        // Controls read their typed text when the Browse form rebuilds.
        private static InputField _search;
        private static InputField _minLevel;
        private static InputField _maxLevel;
        private static MoneyField _bidAmount;
        private static MoneyField _startBid;
        private static MoneyField _buyout;
        /// <summary>
        /// These amounts hold the money fields' values while the fields are destroyed and recreated
        /// by Rebuild.
        /// </summary>
        private static long _bidValue;
        private static long _startValue;
        private static long _buyoutValue;

        public static bool IsOpen => _win != null && _win.IsOpen;

        /// <summary>
        /// Reuses the window unless it has died, and resets _built so the next Tick builds
        /// everything. Clearing _status and recording the current last log entry keeps an old
        /// result from reappearing as the footer on reopen.
        /// </summary>
        public static void Open(QuestNpc npc)
        {
            _npc = npc;
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create("AuctionPanel", Width, Height, Close, true, false);
            }
            _win.Open();
            _built = -1;
            _status = null;
            _lastLine = AuctionClient.Log.LastOrDefault();
            AuctionClient.Refresh();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        /// <summary>
        /// Must run every frame while open. Escape closes the window only when TradeUi.Typing is
        /// false, and a missing player or NPC closes it too.
        /// </summary>
        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            if (p == null || _npc == null || (!TradeUi.Typing && UiKit.EscPressed())
                || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            {
                Close();
                return;
            }

            if (_selling != null && !p.GetInventory().ContainsItem(_selling)) _selling = null;

            // The result line doubles as the toast channel for panel actions.
            string line = AuctionClient.Log.LastOrDefault();
            // Only a log entry other than the last one seen becomes the status, even when its text
            // repeats. The same entry seen again does not show again.
            if (!ReferenceEquals(line, _lastLine)) { _lastLine = line; _status = line; }

            // On the Sell tab the client's data version is left out, so new auction data does not
            // rebuild the listing form. Each term is folded in with *31 under unchecked int
            // wraparound. A change in filters, pages, duration, selection, whole gold, bag item
            // count or status text triggers a rebuild.
            int sig = _tab == Tab.Sell ? 0 : AuctionClient.Version;
            sig = sig * 31 + (int)_tab;
            sig = sig * 31 + (_type * 7 + _rarity * 3 + _tier);
            sig = sig * 31 + _bagPage * 13 + _minePage;
            sig = sig * 31 + _hours;
            sig = sig * 31 + (_selling != null ? _selling.GetHashCode() : 0);
            sig = sig * 31 + (int)Gold.Get(p);
            sig = sig * 31 + p.GetInventory().GetAllItems().Count;
            sig = sig * 31 + (_status ?? "").GetHashCode();
            if (sig != _built) Rebuild(sig);
        }

        /// <summary>
        /// Sets _built before building, so a handler that writes -1 during the build still forces
        /// another pass.
        /// </summary>
        private static void Rebuild(int sig)
        {
            // Carry typed input across the rebuild.
            if (_search != null) _searchText = _search.text;
            if (_minLevel != null) _minText = _minLevel.text;
            if (_maxLevel != null) _maxText = _maxLevel.text;
            if (_bidAmount != null) _bidValue = _bidAmount.Value;
            if (_startBid != null) _startValue = _startBid.Value;
            if (_buyout != null) _buyoutValue = _buyout.Value;
            // Old references are dropped so nothing reads controls from the previous content.
            // Browse reassigns the search, level and bid fields, and Sell reassigns the two
            // listing fields. On the Mine tab all of them stay null, and Query falls back to the
            // saved search text.
            _search = _minLevel = _maxLevel = null;
            _bidAmount = _startBid = _buyout = null;

            _built = sig;
            ItemTooltip.Hide();
            Player p = Player.m_localPlayer;
            _win.SetTitle("Auction House", "Your purse: " + Theme.GoldText(Gold.Get(p))
                + "   " + Theme.Tint($"The house keeps {AuctionServer.CutPercent}% of every sale. "
                    + "Items and money arrive by mail.", Theme.HexDim));

            // Own listings plus winning bids. A null Mine counts as zero, which drops the count
            // from the tab label.
            int mine = (AuctionClient.Mine?.Selling.Length ?? 0) + (AuctionClient.Mine?.Bids.Length ?? 0);
            _win.SetTabs(new[] { "Browse", "Sell", mine > 0 ? $"My auctions ({mine})" : "My auctions" },
                (int)_tab, i =>
            {
                _tab = (Tab)i;
                _built = -1;
                // Entering the Mine tab requests fresh data. BuildMine shows a waiting note until
                // AuctionClient.Mine is set.
                if (_tab == Tab.Mine) AuctionClient.Request("mine", null);
            });

            RectTransform root = _win.NewContent();
            _win.NewFooter();

            if (_tab == Tab.Browse) BuildBrowse(root);
            else if (_tab == Tab.Sell) BuildSell(root, p);
            else BuildMine(root);

            if (!string.IsNullOrEmpty(_status)) _win.FooterText(_status, Theme.GoldBright);
        }

        /// <summary>
        /// A null return from an auction call keeps the current status, and any other string
        /// replaces it. In both cases the panel redraws.
        /// </summary>
        private static void Act(string error)
        {
            if (error != null) _status = error;
            _built = -1;
        }

        /// <summary>
        /// Search text comes from the live field when one exists, otherwise from the text saved at
        /// the last rebuild. The level bounds go through TradeUi.Number and are cast to int.
        /// </summary>
        private static AuctionQuery Query(int page)
        {
            return new AuctionQuery
            {
                Text = _search != null ? _search.text.Trim() : _searchText,
                Type = _type == 0 ? "" : TypeLabels[_type],
                Rarity = RarityValues[_rarity],
                Tier = _tier,
                MinLevel = (int)TradeUi.Number(_minLevel),
                MaxLevel = (int)TradeUi.Number(_maxLevel),
                Page = page
            };
        }

        private static InputField Field(RectTransform root, string placeholder, string text, float x, float y, float w,
            InputField.ContentType type, int limit)
        {
            InputField field = UiKit.Input(root, placeholder, text, new Vector2(0f, 1f), Vector2.zero, w, type, limit, 36f);
            UiKit.PlaceBox((RectTransform)field.transform, x, y, w, 36f);
            return field;
        }

        /// <summary>
        /// Positions the stepper's parent rectangle at y 1 and height 34, a little shorter than the
        /// 36-high input fields.
        /// </summary>
        private static void Stepper(RectTransform root, string value, Action prev, Action next, float x, float w)
        {
            UiKit.PlaceBox((RectTransform)UiKit.Stepper(root, value, prev, next, new Vector2(0f, 1f), Vector2.zero, w)
                .transform.parent, x, 1f, w, 34f);
        }

        // ---- Browse ---------------------------------------------------------

        private static void BuildBrowse(RectTransform root)
        {
            float w = _win.ContentWidth;
            int tiers = Zones.TierCount;

            // Row 1: name search, then the three choosers.
            _search = Field(root, "Item name", _searchText, 0f, 0f, 220f, InputField.ContentType.Standard, 40);
            // Adding Length-1 before the modulo steps backward without going negative: from index
            // 0, "previous" wraps to 7 ("Other").
            Stepper(root, TypeLabels[_type],
                () => { _type = (_type + TypeLabels.Length - 1) % TypeLabels.Length; _built = -1; },
                () => { _type = (_type + 1) % TypeLabels.Length; _built = -1; }, 228f, 176f);
            Stepper(root, RarityLabels[_rarity],
                () => { _rarity = (_rarity + RarityLabels.Length - 1) % RarityLabels.Length; _built = -1; },
                () => { _rarity = (_rarity + 1) % RarityLabels.Length; _built = -1; }, 412f, 170f);
            // With 5 tiers, "previous" from Any (-1) jumps to Tier 4, and "next" from Tier 4
            // returns to Any.
            Stepper(root, _tier < 0 ? "Any tier" : $"Tier {_tier}",
                () => { _tier = _tier <= -1 ? tiers - 1 : _tier - 1; _built = -1; },
                () => { _tier = _tier + 1 >= tiers ? -1 : _tier + 1; _built = -1; }, 590f, 140f);
            // Search always asks for page 0. The button fills whatever width remains right of
            // x=738.
            UiKit.PlaceBox((RectTransform)UiKit.Button(root, "Search", ButtonKind.Primary, () => AuctionClient.Search(Query(0)),
                true, false, w - 738f).transform, 738f, -2f, w - 738f, 40f);

            // Row 2: item level window, the bid amount and a hint with the tier's item level.
            _minLevel = Field(root, "Min item level", _minText, 0f, 46f, 150f, InputField.ContentType.IntegerNumber, 3);
            _maxLevel = Field(root, "Max item level", _maxText, 158f, 46f, 150f, InputField.ContentType.IntegerNumber, 3);
            // A blank bid amount bids the minimum.
            _bidAmount = MoneyField.Create(root, _bidValue, new Vector2(0f, 1f), Vector2.zero, 200f);
            UiKit.PlaceBox(_bidAmount.Root, 330f, 46f, 200f, 36f);
            // The hint fills the rest of row 2. A tier note with the zone name and minimum item
            // level is added only when a tier is chosen.
            RectTransform hint = UiKit.Box("Hint", root, 542f, 46f, w - 542f, 36f);
            string tierNote = _tier >= 0
                ? $"  ·  Tier {_tier}: {Zones.All[_tier].Name} gear (item level {Zones.ItemLevelForTier(_tier)}+)"
                : "";
            UiKit.Fill(hint, "Blank bid = minimum bid" + tierNote, TextStyle.Caption, Theme.TextDim);

            AuctionResults res = AuctionClient.Results;
            UiKit.SectionHeader(root, 94f, "Results",
                AuctionClient.Waiting ? "Asking the auction house..."
                    : res != null && res.Total > 0 ? $"{res.Total} found" : null);
            // The results area runs from 130 below the top to 44 above the bottom, which leaves
            // room for the pager.
            RectTransform list = UiKit.ScrollView(
                UiKit.Stretch("Results", root, 0f, 130f, 0f, 44f), out ScrollRect sc);
            var flow = new Flow(list);
            // Checked in order: no results yet, house closed (server notice or default text),
            // empty page, then one row per auction.
            if (res == null) flow.Note("Searching...");
            else if (res.Closed) flow.Note(res.Notice ?? "The auction house is closed for a moment. Try again soon.");
            else if (res.Results.Length == 0) flow.Note("No auctions found.");
            else foreach (AuctionView a in res.Results) ResultRow(flow, a);
            UiKit.SetScrollHeight(list, flow.Y);

            if (res != null)
            {
                // Total 45 with PageSize 20 gives ceil(2.25) = 3 pages. A PageSize of 0 is treated
                // as 1, and there is at least one page. The pager lambdas capture res, so they
                // step from the page that was drawn.
                int pages = Mathf.Max(1, Mathf.CeilToInt(res.Total / (float)Mathf.Max(1, res.PageSize)));
                UiKit.Pager(root, res.Page, pages,
                    () => AuctionClient.Search(Query(res.Page - 1)),
                    () => AuctionClient.Search(Query(res.Page + 1)),
                    new Vector2(0.5f, 0f), new Vector2(0f, 18f));
            }
        }

        /// <summary>
        /// Builds one 54-high result: icon, name, and a caption with level/type, time left and
        /// seller. Price lines sit at x 392 and action buttons at the row's end.
        /// </summary>
        private static void ResultRow(Flow flow, AuctionView a)
        {
            RectTransform row = flow.Row(ResultRowH);
            ItemData item = TradeUi.ItemOf(a.Item);
            TradeUi.Icon(row, item, 42f);
            UiKit.RowText(row, TradeUi.NameOf(a.Item), TextStyle.BodyBold, 58f, 320f, null, false, 22f, 11f);
            string sub = a.Item.ItemLevel > 0
                ? $"ilvl {a.Item.ItemLevel} {a.Item.Type}" : a.Item.Type;
            UiKit.RowText(row, sub + "  ·  " + AuctionClient.TimeLeft(a.SecondsLeft) + "  ·  "
                + AuctionClient.SellerOf(a), TextStyle.Caption, 58f, 320f, Theme.TextDim, false, 20f, -12f);
            TradeUi.Tooltip(row, item);

            // With bids, shows the current bid followed by "(you)" when the player leads, or the
            // next minimum bid otherwise. Without bids, it shows the starting bid.
            string bid = a.HasBids
                ? "Bid " + TradeUi.Gold(a.Bid) + (a.HighBidder ? "  " + Theme.Tint("(you)", Theme.HexGood)
                    : "  " + Theme.Tint($"min {a.MinBid}", Theme.HexDim))
                : "Start " + TradeUi.Gold(a.StartBid);
            UiKit.RowText(row, bid, TextStyle.Small, 392f, 220f, Theme.Text, false, 20f, 11f);
            UiKit.RowText(row, a.Buyout > 0 ? "Buyout " + TradeUi.Gold(a.Buyout) : Theme.Tint("no buyout", Theme.HexMuted),
                TextStyle.Small, 392f, 220f, Theme.Text, false, 20f, -11f);

            AuctionView view = a;
            // Bidding is disabled on the player's own auctions and when they already lead. Buyout
            // needs someone else's auction that has a buyout price.
            bool canBid = !a.Mine && !a.HighBidder;
            UiKit.RowButton(row, "Buyout", 8f, 96f, () => Act(AuctionClient.Buyout(view)),
                !a.Mine && a.Buyout > 0, ButtonKind.Primary);
            // Reads the bid field when clicked, not when built, and passes 0 when there is no
            // field, which the hint treats as the minimum bid.
            UiKit.RowButton(row, "Bid", 112f, 80f, () => Act(AuctionClient.Bid(view, _bidAmount != null ? _bidAmount.Value : 0)),
                canBid, ButtonKind.Secondary);
            // Blueprint items get a View button that opens the blueprint by its id.
            if (Blueprints.IsBlueprint(item))
            {
                string id = Blueprints.IdOf(item);
                UiKit.RowButton(row, "View", 200f, 76f, () => BlueprintPanel.View(id), true, ButtonKind.Secondary);
            }
        }

        // ---- Sell -----------------------------------------------------------

        private static void BuildSell(RectTransform root, Player p)
        {
            float w = _win.ContentWidth;
            UiKit.SectionHeader(root, 0f, "Your bags", null, 0f, w - 420f);
            RectTransform left = UiKit.ScrollView(UiKit.Box("Bags", root, 0f, 36f, 420f, _win.ContentHeight - 36f), out ScrollRect sc);
            var flow = new Flow(left);
            // Only items TradeRules.CanTrade accepts are listed, sorted by grid row and then
            // column so they read in bag order.
            List<ItemData> list = p.GetInventory().GetAllItems().Where(TradeRules.CanTrade)
                .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            if (list.Count == 0) flow.Note("Nothing in your bags can be sold here.");
            foreach (ItemData item in list)
            {
                ItemData it = item;
                // The row for the current _selling item is marked, and clicking any row makes it
                // the selection and redraws.
                RectTransform row = flow.Row(44f, item == _selling,
                    () => { _selling = it; _built = -1; });
                TradeUi.Icon(row, item, 34f);
                UiKit.RowText(row, TradeUi.NameOf(item), TextStyle.Small, 50f, 350f, null, false, 0f, 0f);
                TradeUi.Tooltip(row, item);
            }
            UiKit.SetScrollHeight(left, flow.Y);

            // The listing tile on the right. The deposit line follows both
            // amount fields as they change.
            float cardX = 444f;
            RectTransform card = UiKit.Box("Listing", root, cardX, 0f, w - cardX, _win.ContentHeight);
            UiKit.Inset(card);
            RectTransform body = UiKit.Stretch("Inner", card, 18f, 12f, 18f, 12f);
            var tile = new Flow(body);
            tile.Header("New auction");
            RectTransform pick = tile.Strip(56f, 12f);
            if (_selling != null)
            {
                TradeUi.Icon(pick, _selling, 46f);
                UiKit.RowText(pick, TradeUi.NameOf(_selling), TextStyle.BodyBold, 62f, w - cardX - 100f, null, false, 0f, 0f);
                TradeUi.Tooltip(pick, _selling);
            }
            else UiKit.Fill(pick, "Select an item on the left.", TextStyle.Body, Theme.TextDim);

            float contentW = w - cardX - 36f;
            tile.Text("Starting bid", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 4f);
            _startBid = MoneyField.Create(body, _startValue, new Vector2(0f, 1f), Vector2.zero, contentW);
            UiKit.PlaceBox(_startBid.Root, 0f, tile.Y, contentW, 36f);
            tile.Space(46f);

            tile.Text("Buyout (optional)", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 4f);
            _buyout = MoneyField.Create(body, _buyoutValue, new Vector2(0f, 1f), Vector2.zero, contentW);
            UiKit.PlaceBox(_buyout.Root, 0f, tile.Y, contentW, 36f);
            tile.Space(52f);

            tile.Text("Duration", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 6f);
            RectTransform ds = tile.Strip(30f, 16f);
            // The buttons share the content width minus 16. With contentW 400 and three durations
            // each is 128 wide, placed at x 0, 136 and 272 with 8 gaps.
            float dw = (contentW - 16f) / AuctionServer.Durations.Length;
            for (int i = 0; i < AuctionServer.Durations.Length; i++)
            {
                int h = AuctionServer.Durations[i];
                UiKit.PlaceBox((RectTransform)UiKit.Button(ds, $"{h} hours", h == _hours ? ButtonKind.Primary : ButtonKind.Secondary,
                    () => { _hours = h; _built = -1; }, true, true, dw).transform, i * (dw + 8f), 0f, dw, 30f);
            }

            const string depText = "Deposit: ";
            Text deposit = tile.Text("", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, 48f, 12f);

            // The amount argument is ignored. The deposit comes only from the selected item and
            // _hours, and it is re-run whenever either money field reports a change.
            void CommitBid(long unused)
            {
                deposit.text = depText + TradeUi.Gold(AuctionClient.DepositOf(_selling, _hours))
                    + "\n" + Theme.Tint("Kept if it doesn't sell, returned with the money if it does.", Theme.HexDim);
            }
            // Fills the deposit line once before either field has changed.
            CommitBid(0L);
            _startBid.Changed += CommitBid;
            _buyout.Changed += CommitBid;
            // The button is enabled only while an item is selected. A null result from List counts
            // as success, and the status then reads "Listing...".
            _win.FooterButton("Create auction", ButtonKind.Primary,
                () =>
                {
                    string result = AuctionClient.List(_selling, _startBid.Value, _buyout.Value, _hours);
                    if (result == null)
                    {
                        _selling = null;
                        // Both the saved values and the live fields are zeroed. Rebuild copies
                        // live field values back into the saved ones, so zeroing only the saved
                        // values would bring the old amounts back.
                        _startValue = _buyoutValue = 0L;
                        if (_startBid != null) _startBid.Value = 0L;
                        if (_buyout != null) _buyout.Value = 0L;
                    }
                    Act(result ?? "Listing...");
                }, _selling != null, 0f);
        }

        // ---- My auctions ----------------------------------------------------

        private static void BuildMine(RectTransform root)
        {
            // Until the requested data arrives, only a waiting note is drawn.
            AuctionMine mine = AuctionClient.Mine;
            if (mine == null)
            {
                new Flow(root).Note("Asking the auctioneer...", 60f);
                return;
            }
            RectTransform list = UiKit.ScrollView(root, out ScrollRect sc);
            var flow = new Flow(list);
            flow.Header("Selling", mine.Selling.Length.ToString());
            if (mine.Selling.Length == 0) flow.Note("You have no auctions. List items on the Sell tab.", 32f);
            foreach (AuctionView a in mine.Selling)
            {
                RectTransform row = MineRow(flow, a, a.HasBids ? "Bid " + TradeUi.Gold(a.Bid) : "No bids  (start " + TradeUi.Gold(a.StartBid) + ")");
                AuctionView view = a;
                // Only listings without bids can be cancelled, and only after the confirm dialog.
                // The status shows "Cancelling..." once the request is sent.
                if (!a.HasBids)
                    UiKit.RowButton(row, "Cancel", 8f, 96f, () => ConfirmDialog.Show("Cancel auction",
                        "Take this auction down? The deposit is not returned.", "Cancel auction",
                        () => { AuctionClient.Cancel(view); Act("Cancelling..."); }, true, "Keep it"), true, ButtonKind.Secondary);
            }
            flow.Space(8f);
            flow.Header("Winning bids", mine.Bids.Length.ToString());
            if (mine.Bids.Length == 0) flow.Note("You are not the highest bidder on any auction.", 32f);
            foreach (AuctionView a in mine.Bids)
            {
                RectTransform row = MineRow(flow, a, "Your bid " + TradeUi.Gold(a.Bid));
                AuctionView view = a;
                // Winning bids get a buyout button only when the auction has a buyout price. The
                // label shows the raw amount.
                if (a.Buyout > 0)
                    UiKit.RowButton(row, $"Buyout {a.Buyout}", 8f, 130f,
                        () => Act(AuctionClient.Buyout(view)), true, ButtonKind.Primary);
            }
            UiKit.SetScrollHeight(list, flow.Y);
        }

        /// <summary>
        /// Builds a 48-high row with icon, name, bid text and time left, then returns it so the
        /// caller can add its own button. The name starts at x 54, the result row height reused as
        /// an offset.
        /// </summary>
        private static RectTransform MineRow(Flow flow, AuctionView a, string bid)
        {
            RectTransform row = flow.Row(48f);
            ItemData item = TradeUi.ItemOf(a.Item);
            TradeUi.Icon(row, item, 38f);
            UiKit.RowText(row, TradeUi.NameOf(a.Item), TextStyle.Body, ResultRowH, 330f, null, false, 0f, 0f);
            UiKit.RowText(row, bid, TextStyle.Small, 400f, 240f, null, false, 0f, 0f);
            UiKit.RowText(row, AuctionClient.TimeLeft(a.SecondsLeft), TextStyle.Caption,
                150f, 90f, Theme.TextDim, true, 0f, 0f);
            TradeUi.Tooltip(row, item);
            return row;
        }
    }
}
