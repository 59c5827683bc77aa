/*
 * Runs the notice board window that the local player opens at a quest NPC. One tab shows posted
 * requests as a paged three-by-three grid of cards with Fill buttons; the other shows your own
 * request or a form to post one. Tick checks each frame whether the player walked away, pressed
 * Escape or the board was switched off, and closes the window if so. Otherwise it hashes
 * everything the screen shows into a signature and rebuilds the whole window only when that
 * changes. Clicks and pagers set _built to -1 so the next Tick rebuilds, and typed values are
 * copied out before each rebuild so they survive it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    // NoticeBoardPanel.cs - the notice board window: read the board or put up your own request.

    public static class NoticeBoardPanel
    {
        /// <summary>
        /// Card height and gap set both the card grid spacing and the row step in BuildRequests.
        /// </summary>
        const float Width = 900f, Height = 700f;
        const float CardH = 132f, Gap = 14f;
        /// <summary>
        /// PerPage is Cols squared, so a page holds three rows of three cards, nine in all.
        /// </summary>
        const int Cols = 3, PerPage = Cols * Cols;
        /// <summary>
        /// The material picker shows seven columns by four rows, 28 slots per page.
        /// </summary>
        const int PickCols = 7, PickRows = 4;
        static UiWindow _win;
        static QuestNpc _npc;
        // -------- the open screen, rebuilt over the live data rather than resent.

        static Tab _tab;
        static int _page, _pickPage;
        static MaterialChoice _picked;
        static List<MaterialChoice> _choices;
        static string _status, _lastLine;
        static UnityEngine.UI.InputField _amount;
        /// <summary>
        /// Signature of the screen as last built; setting it to -1 is used throughout to mark the
        /// screen stale.
        /// </summary>
        static int _built = -1;
        // -------- what you typed, kept across a rebuild.

        static string _amountText = "";
        /// <summary>
        /// The live pay control and its saved value, kept in the same way as _amount and
        /// _amountText.
        /// </summary>
        static MoneyField _pay;
        static long _payValue;
        private enum Tab { Requests, Mine }
        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc)
        {
            // Opening does nothing while the board is switched off on the server side.
            if (!NoticeBoardServer.On) return;
            _npc = npc;
            // The window object is reused across openings and only made again if it was never
            // created or is no longer alive.
            if (_win == null || !_win.Alive)
            {
                _win = UiWindow.Create(nameof(NoticeBoardPanel), Width, Height, Close);
            }
            _win.Open();
            _built = -1;
            // Clearing _choices makes the known-materials list be read again the next time the
            // Mine tab is shown.
            _status = null; _page = _pickPage = 0; _choices = null;
            // Remembering the current last log line keeps an old message from showing as the
            // status when the window opens.
            _lastLine = NoticeBoardClient.Log.LastOrDefault();
            NoticeBoardClient.Refresh();
        }

        public static void Close()
        {
            if (!IsOpen) return;
            _win.Close(true);
        }

        // turn a chat line into a status, repaint on change, hand-in done or failed.

        public static void Tick()
        {
            if (!IsOpen) return;
            Player p = Player.m_localPlayer;
            // The window closes beyond 6 units from the NPC, and Escape is ignored while the
            // player is typing in a field.
            if (p == null || _npc == null || !NoticeBoardServer.On
                || (!TradeUi.Typing && UiKit.EscPressed()) || Vector3.Distance(p.transform.position, _npc.transform.position) > 6f)
            { Close(); return; }
            string line = NoticeBoardClient.Log.LastOrDefault();
            // Reference comparison means a new log entry counts as new even if its text equals the
            // previous one.
            if (!ReferenceEquals(line, _lastLine)) { _lastLine = line; _status = line; }
            // On the Mine tab with no request of yours up, the board version counts as 0, so board
            // updates do not rebuild the posting form.
            int signature = unchecked((_tab != Tab.Mine || NoticeBoardClient.Board == null
                || NoticeBoardClient.Board.Requests.Any(r => r.Mine) ? NoticeBoardClient.Version : 0)
                * 31 + (int)_tab);
            // Page and picker page are folded in as _page*7 + _pickPage.
            signature = unchecked(signature * 31 + _page * 7 + _pickPage);
            signature = unchecked(signature * 31 + (_picked != null ? _picked.Prefab.GetHashCode() : 0));
            signature = unchecked(signature * 31 + (int)Currency.Gold.Get(p));
            // Gold and the total of all stack sizes are included so the purse line and the Fill
            // buttons follow inventory changes.
            signature = unchecked(signature * 31 + p.GetInventory().GetAllItems().Sum(i => i.m_stack));
            signature = unchecked(signature * 31 + (_status ?? "").GetHashCode());
            if (signature != _built) Rebuild(signature);
        }

        static void Rebuild(int sig)
        {
            // The typed amount and pay are saved before the controls are dropped, since the
            // rebuild makes new ones from the saved values.
            if (_amount != null) _amountText = _amount.text;
            if (_pay != null) _payValue = _pay.Value;
            _amount = null; _pay = null;
            _built = sig;
            // Hiding the tooltip keeps it from staying over a slot from the old build.
            ItemTooltip.Hide();
            Player p = Player.m_localPlayer;
            NoticeList board = NoticeBoardClient.Board;
            _win.SetTitle("Notice Board", "Your purse: "
                + Theme.GoldText(Currency.Gold.Get(p))
                + "   " + Theme.Tint("Requests last " + NoticeBoardServer.Days + " days. Pay and goods arrive by mail.", Theme.HexDim));
            bool mineUp = board != null && board.Requests.Any(r => r.Mine);
            // Clicking a tab marks the screen stale and loads the material list lazily on first
            // visit to the Mine tab.
            _win.SetTabs(new[] { "Requests", mineUp ? "My request (1)" : "My request" }, (int)_tab, i =>
            {
                _tab = (Tab)i;
                _built = -1;
                if (_tab == Tab.Mine && _choices == null) _choices = NoticeBoardClient.KnownMaterials(Player.m_localPlayer);
            });
            RectTransform content = _win.NewContent();
            _win.NewFooter();
            if (_tab == Tab.Requests) BuildRequests(content, p);
            else BuildMine(content, p, board);
            if (!string.IsNullOrEmpty(_status)) _win.FooterText(_status, Theme.GoldBright);
        }

        /// <summary>
        /// An error string replaces the status, null leaves the status as it is, and either way the
        /// screen is marked stale.
        /// </summary>
        static void Act(string error)
        { if (error != null) _status = error; _built = -1; }

        /// <summary>
        /// Builds a display copy of a prefab's item data, or null when ObjectDB is not ready or the
        /// prefab has no ItemDrop. The stack is clamped to 1..max stack: asking for 250 of an item
        /// that stacks to 50 gives 50, and 0 gives 1.
        /// </summary>
        static ItemDrop.ItemData ItemFor(string prefab, int stack)
        {
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            ItemDrop.ItemData d = drop.m_itemData.Clone();
            d.m_dropPrefab = go;
            d.m_stack = Mathf.Max(1, Mathf.Min(stack, d.m_shared.m_maxStackSize));
            return d;
        }

        // ------------------------------------------------------------ Requests tab

        static void BuildRequests(RectTransform root, Player p)
        {
            NoticeList board = NoticeBoardClient.Board;
            float width = _win.ContentWidth;
            // While a fetch is still pending and nothing is listed yet, "Reading" is shown instead
            // of the empty-board message.
            if (board == null || (NoticeBoardClient.Waiting && board.Requests.Length == 0))
            { new Flow(root, 0, 0, 0).Note("Reading the board...", 60f, TextAnchor.MiddleCenter); return; }
            if (board.Requests.Length == 0)
            { new Flow(root, 0, 0, 0).Note("The board is empty. Post what you need on the other tab.", 60f, TextAnchor.MiddleCenter); return; }
            // With 10 requests, ceil(10/9) gives 2 pages; the page index is clamped so a shrinking
            // board never leaves it past the end.
            int pages = Mathf.Max(1, Mathf.CeilToInt(board.Requests.Length / (float)PerPage));
            _page = Mathf.Clamp(_page, 0, pages - 1);
            float w = (width - 2 * Gap) / Cols;
            NoticeView[] shown = board.Requests.Skip(_page * PerPage).Take(PerPage).ToArray();
            for (int i = 0; i < shown.Length; i++)
            {
                // Card i goes to column i % 3 and row i / 3; for i = 4 that is x = w + Gap, y =
                // CardH + Gap.
                Card(root, shown[i], p, (i % Cols) * (w + Gap), (i / Cols) * (CardH + Gap), w);
            }
            UiKit.Pager(root, _page, pages, () => { _page--; _built = -1; }, () => { _page++; _built = -1; }, new Vector2(0.5f, 0f), new Vector2(0f, 6f));
        }

        static void Card(RectTransform root, NoticeView r, Player p, float x, float y, float cw)
        {
            RectTransform c = UiKit.Card(root, y, CardH, r.Mine, null, x, 0f);
            UiKit.PlaceBox(c, x, y, cw, CardH);
            ItemDrop.ItemData item = ItemFor(r.Prefab, r.Amount);
            UiKit.PlaceBox(UiKit.Slot(c, 52f, item != null ? item.GetIcon() : null).Root, 12f, 12f, 52f, 52f);
            TradeUi.Tooltip(c, item);
            float tx = 76f, tw = cw - tx - 10f;
            // When the prefab cannot be resolved, the name sent with the request is shown instead.
            UiKit.PlaceBox(UiKit.OneLine(UiKit.MakeText(c, item != null ? ItemCodec.DisplayName(item) : r.Name, TextStyle.BodyBold, Theme.Text, TextAnchor.MiddleLeft), 4).rectTransform, tx, 10f, tw, 26f);
            UiKit.PlaceBox(UiKit.MakeText(c, "Wanted: " + r.Amount, TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft).rectTransform, tx, 36f, tw, 22f);
            UiKit.PlaceBox(UiKit.MakeText(c, TradeUi.Gold(r.Pay), TextStyle.Small, Theme.Text, TextAnchor.MiddleLeft).rectTransform, tx, 58f, tw, 22f);
            string who = r.Mine ? Theme.Tint("You", Theme.HexGood) : r.Poster;
            UiKit.PlaceBox(UiKit.OneLine(UiKit.MakeText(c, who + "  ·  " + NoticeBoardClient.TimeLeft(r.SecondsLeft), TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft), 4).rectTransform, 12f, 82f, cw - 24f, 20f);
            NoticeView req = r;
            // Your own requests are never counted or fillable; others need at least the wanted
            // amount in your bags.
            int have = r.Mine ? 0 : NoticeBoardClient.Have(p, r.Prefab);
            bool fillable = !r.Mine && have >= r.Amount;
            // Fill returns an error text or null, and null shows "Handing in..." until the log
            // reports the result.
            Button b = UiKit.Button(c, r.Mine ? "Yours" : "Fill", ButtonKind.Primary, () => Act(NoticeBoardClient.Fill(req) ?? "Handing in..."), fillable, true, 110f);
            UiKit.PlaceBox(b.transform as RectTransform, cw - 122f, 94f, 110f, 30f);
            if (!r.Mine) HoverTip.Add(b.transform as RectTransform, fillable ? "Hands in exactly the amount asked for. The pay arrives by mail." : string.Format("You have {0} of {1} in your bags.", have, r.Amount));
        }

        // -------------------------------------------------------------- Mine tab

        static void BuildMine(RectTransform root, Player p, NoticeList board)
        {
            if (board == null)
            { new Flow(root, 0, 0, 0).Note("Reading the board...", 60f, TextAnchor.MiddleCenter); return; }
            // Only the first request marked as yours is shown here.
            NoticeView mine = board.Requests.FirstOrDefault(r => r.Mine);
            if (mine != null)
            {
                float w = _win.ContentWidth / 3f;
                Flow flow = new Flow(root, 0, 0, 0);
                flow.Header("Your request", null);
                Card(root, mine, p, 0f, flow.Y, w);
                NoticeView r = mine;
                // Cancelling asks for confirmation first; the status then reads "Taking it
                // down..." and the outcome comes through the log.
                _win.FooterButton("Take it down", ButtonKind.Danger, () =>
                    ConfirmDialog.Show("Take down request", "The pay is mailed back. The posting fee is kept.", "Take it down",
                        () => { NoticeBoardClient.Cancel(r); Act("Taking it down..."); }, true, "Keep it"));
                float nw = _win.ContentWidth - w - 24f;
                UiKit.Fill(UiKit.Box("Note", root, w + 24f, flow.Y + 8f, nw, 80f), "One "
                    + "request at a time. It leaves the board when someone fills it or after " + NoticeBoardServer.Days + " days.", TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 0, 0, 0, 0);
                return;
            }
            BuildPost(root, p, board);
        }

        static void BuildPost(RectTransform root, Player p, NoticeList board)
        {
            if (_choices == null) _choices = NoticeBoardClient.KnownMaterials(p);
            float width = _win.ContentWidth;
            // Each slot is 52 wide plus a 10 gap, and the last gap is dropped: 7 * 62 - 10 = 424.
            const float pickW = PickCols * 62f - 10f;
            UiKit.SectionHeader(root, 0f, "Pick a material", _choices.Count > 0 ? string.Format("{0} known", _choices.Count) : null, 0f, width - pickW);
            const int pickPer = PickCols * PickRows;
            // With 30 known materials and 28 per page there are 2 pages, the second holding 2
            // slots.
            int pickPages = Mathf.Max(1, Mathf.CeilToInt(_choices.Count / (float)pickPer));
            _pickPage = Mathf.Clamp(_pickPage, 0, pickPages - 1);
            if (_choices.Count == 0) UiKit.Fill(UiKit.Box("None", root, 0f, 44f, pickW, 60f), "You haven't found any materials yet.", TextStyle.Small, Theme.TextDim, TextAnchor.UpperLeft, 0, 0, 0, 0);
            for (int i = 0; i < pickPer; i++)
            {
                int n = _pickPage * pickPer + i;
                if (n >= _choices.Count) break;
                MaterialChoice c = _choices[n];
                float px = (i % PickCols) * 62f, py = 44f + (i / PickCols) * 62f;
                UiKit.SlotView slot = UiKit.Slot(UiKit.Box("Pick", root, px, py, 52f, 52f), 52f, c.Item.GetIcon());
                UiKit.PlaceBox(slot.Root, 0f, 0f, 52f, 52f);
                // The highlight needs the same object, so after the list is reloaded an earlier
                // pick is no longer highlighted.
                if (ReferenceEquals(c, _picked)) UiKit.SetRarity(slot, Theme.GoldBright, 3);
                Button b = slot.Root.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                MaterialChoice pick = c;
                b.onClick.AddListener(() => { _picked = pick; _built = -1; });
                ItemDrop.ItemData tip = c.Item;
                ItemTooltip.Attach(slot.Root.gameObject, () => tip);
            }
            UiKit.Pager(root, _pickPage, pickPages, () => { _pickPage--; _built = -1; }, () => { _pickPage++; _built = -1; }, new Vector2(0f, 0f), new Vector2(pickW / 2f, 6f));
            float inputX = pickW + 28f, inputW = width - inputX;

            RectTransform panel = UiKit.Box("Request", root, inputX, 0f, inputW, _win.ContentHeight);
            UiKit.Inset(panel);
            RectTransform inner = UiKit.Stretch("Inner", panel, 18f, 12f, 18f, 12f);
            Flow flow = new Flow(inner, 0, 0, 0);
            flow.Header("New request", null);
            RectTransform chip = flow.Strip(56f, 12f);
            if (_picked != null)
            {
                UiKit.PlaceInRow(UiKit.Slot(chip, 46f, _picked.Item.GetIcon()).Root, 0f, 46f, 46f);
                UiKit.RowText(chip, _picked.Name, TextStyle.BodyBold, 58f, inputW - 100f);
            }
            else UiKit.Fill(chip, "Select a material on the left.", TextStyle.Body, Theme.TextDim);
            float fw = inputW - 36f;
            // The upper limit comes from the server's rule for the item's stack size, and it is 0
            // while nothing is picked.
            int maxAmount = _picked != null ? NoticeBoardServer.MaxAmountFor(_picked.Item.m_shared.m_maxStackSize) : 0;
            flow.Text(maxAmount > 0 ? string.Format("How many (up to {0})", maxAmount) : "How many", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 4f);
            // The amount field starts from the saved text and accepts integers of up to 4
            // characters.
            _amount = UiKit.Input(inner, "Amount", _amountText, new Vector2(0f, 1f), Vector2.zero, 160f, InputField.ContentType.IntegerNumber, 4, 36f);
            UiKit.PlaceBox(_amount.transform as RectTransform, 0f, flow.Y, 160f, 36f);
            flow.Space(46f);
            flow.Text("Pay for the whole request", TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 4f);
            _pay = MoneyField.Create(inner, _payValue, new Vector2(0f, 1f), Vector2.zero, fw);
            UiKit.PlaceBox(_pay.Root, 0f, flow.Y, fw, 36f);
            flow.Space(50f);
            Text cost = flow.Text("", TextStyle.Small, Theme.Text, TextAnchor.UpperLeft, 70f, 8f);
            // Show ignores its argument and reads the live pay and amount fields, so it serves
            // both change events.
            void Show(long _)
            {
                long pay = _pay.Value;
                long fee = NoticeBoardServer.FeeFor(pay);
                // A negative or empty amount counts as 0, which drops the "here" total from the
                // minimum-pay line.
                int count = (int)Math.Max(0, TradeUi.Number(_amount));
                cost.text = string.Format("Posting fee ({0}%): {1}\nYou pay now: {2}\n", NoticeBoardServer.FeePercent, TradeUi.Gold(fee), TradeUi.Gold(pay + fee))
                    + Theme.Tint("At least " + Currency.Economy.Format(NoticeBoardServer.MinPayPerUnit, false) + " for each piece"
                    + (count > 0 ? " (" + Currency.Economy.Format(NoticeBoardServer.MinPayPerUnit * count, false) + " here)." : "."), Theme.HexDim);
            }
            // The cost text is filled once now and again on every change to pay or amount.
            Show(0);
            _pay.Changed += Show;
            _amount.onValueChanged.AddListener(_ => Show(0));
            _win.FooterButton("Post request", ButtonKind.Primary, () =>
            {
                // The amount is capped at int.MaxValue before the cast so a huge number cannot
                // wrap.
                string error = NoticeBoardClient.Post(_picked, (int)Math.Min(int.MaxValue, TradeUi.Number(_amount)), _pay.Value);
                // Only on success is the form cleared so the next build starts blank; after an
                // error the typed values stay.
                if (error == null) { _amountText = ""; _payValue = 0; _picked = null; _amount = null; _pay = null; }
                Act(error ?? "Posting...");
            }, _picked != null);
        }
    }
}
