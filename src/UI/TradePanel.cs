using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Social;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The trade window: a side-by-side offer screen where each player lays out up to six items and
    /// a copper amount, both see the whole thing, and it completes when both have accepted.
    ///
    /// It sits as a second window beside the local bags, so your own inventory is on the screen
    /// while you choose.
    ///
    /// The server is the authority; this screen draws what the last message said and sends what
    /// you did.
    /// </summary>
    public static class TradePanel
    {
        const float Width = 700f;
        const float Height = 650f;
        const float SlotSize = 84f;
        const float Gap = 10f;
        const float ColumnH = 452f;       // two slots rows + money + state
        const float ServiceSize = 64f;
        /// <summary>
        /// Six slots at three per row make two rows. The slot index maps to row i / 3 and column i
        /// % 3.
        /// </summary>
        const int Columns = 3;

        static UiWindow _win;
        static Column _mine, _theirs;
        static Button _trade;
        static Text _status;
        /// <summary>
        /// Signature of the last drawn state. Null forces the next Refresh to redraw.
        /// </summary>
        static string _shown;
        /// <summary>
        /// Set only when this window opened the bags, so only those bags are closed again.
        /// </summary>
        static bool _openedInventory;

        /// <summary>Which session the window was built for: a new trade (fresh ids) rebuilds it.</summary>
        static long _builtFor;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Tick()
        {
            // Runs before the live check, so a request shows while no trade is open.
            RequestPopup.Tick();

            // Committing counts as live, so the window stays up while the server completes the
            // trade.
            bool live = TradeClient.IsOpen || TradeClient.Committing;
            if (!live)
            {
                // The session has already ended, so no cancel is sent.
                if (IsOpen) Close(cancel: false);
                return;
            }

            // A different session id rebuilds the widgets instead of reusing the old trade's ones.
            if (!IsOpen || _builtFor != TradeClient.View.Id) Open();

            // Esc typed into the copper field must not cancel the trade.
            if (UiKit.EscPressed() && !TradeUi.Typing)
            {
                // Esc closes the window, which is cancel.
                TradeClient.Cancel("closed the window");
                // The window has just been cancelled, so Place and Refresh are skipped this tick.
                return;
            }

            Place();
            Refresh();
        }

        static void Open()
        {
            // The window is reused while alive. Closing it by its own control cancels the trade.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("TradePanel", Width, Height, () => TradeClient.Cancel("closed the window"));

            _builtFor = TradeClient.View.Id;
            // The widgets are fresh, so the next Refresh must draw them whatever it drew before.
            _shown = null;
            Build();
            _win.Open();

            // Open the bags as the trade's own: the panel is only useful with both inventories visible.
            if (!InventoryGui.IsVisible() && InventoryGui.instance != null)
            {
                InventoryGui.instance.Show(null);
                // The flag is only set here, so bags the player opened before the trade stay open
                // after it.
                _openedInventory = true;
            }
        }

        static void Close(bool cancel)
        {
            if (cancel) TradeClient.Cancel("closed the window");
            if (IsOpen) _win.Close();
            // A tooltip over a slot would otherwise outlive the window.
            ItemTooltip.Hide();

            // The bags are hidden only if this window opened them and they are still showing.
            if (_openedInventory && InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();

            _openedInventory = false;
        }

        /// <summary>
        /// Both windows together: with the bags open the trade window docks beside them, on the side
        /// the bag layout leaves free; otherwise it sits centred.
        /// </summary>
        static void Place()
        {
            // This runs every tick, so opening or closing the bags mid-trade moves and rescales
            // the window.
            bool together = InventoryGui.IsVisible();
            _win.DocksBesideBags = true;
            _win.Position = !together ? Vector2.zero
                : BagLayout.Enabled ? new Vector2(-330f, 30f) : new Vector2(420f, 0f);
            // Beside the bags the window is drawn a little smaller.
            _win.Scale = together ? 0.85f : 1f;
        }

        // ---------- building ----------

        static void Build()
        {
            _win.SetTitle("Trade", null);
            // Two columns either side of the middle, the hint line centred beneath them.
            RectTransform content = _win.NewContent();
            // A 12 px gutter splits the content. A content width of 652 would give 320 per column,
            // the second starting at 332.
            float colW = (_win.ContentWidth - 12f) / 2f;
            _mine = BuildColumn(content, 0f, colW, mine: true);
            _theirs = BuildColumn(content, colW + 12f, colW, mine: false);

            Text hint = UiKit.Fill(UiKit.Box("Hint", content, 0f, 460f, _win.ContentWidth, 44f),
                "Pick an item up in your bags and click a slot, or right-click it in your bags. Right-click a slot to take it back. " +
                "Soulbound and worn items can't be traded. An item in the Will not be traded slot never changes hands: " +
                "a crafter can enchant it or work its sockets from their Salvage & Reforge window.",
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleCenter);
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;

            _win.NewFooter();
            _win.FooterButtonLeft("Cancel", ButtonKind.Secondary, () => TradeClient.Cancel("cancelled"), width: 0f);
            _trade = _win.FooterButton("Trade", ButtonKind.Primary, Press, false, width: 150f);
            _status = _win.FooterText("");
        }

        sealed class Column
        {
            public Text Title, State, Gold;
            public Image Glow;
            public UiKit.SlotView Service; // the item shown for a crafter to work on; it never changes hands
            public Text ServiceNote;       // what the service slot means, written plainly beside it
            public CoinStrip Coins;        // their offer in coin sprites
            public MoneyField Money;        // your side only: the figure is editable right there
            public UiKit.SlotView[] Slots = new UiKit.SlotView[6];
        }

        static Column BuildColumn(RectTransform parent, float x, float w, bool mine)
        {
            var c = new Column();
            RectTransform box = UiKit.Box(mine ? "You" : "Them", parent, x, 0f, w, ColumnH);

            // The column's own pane, with the accepted glow as a border around it.
            UiKit.Inset(box);
            // "accepted" is a green outline around the pane, invisible until Mark lights it.
            c.Glow = UiKit.Img(UiKit.Stretch("Accepted", box), KitSprites.Outline,
                new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, 0f), true);
            // The outline covers the whole pane, so it must not take the clicks meant for the
            // slots.
            c.Glow.raycastTarget = false;
            c.Title = UiKit.Fill(UiKit.Box("Title", box, 0f, 8f, w, 30f), mine ? "You" : "", TextStyle.BodyBold,
                Theme.GoldBright, TextAnchor.MiddleCenter);
            // The partner's name is shown raw, so any markup in it is not interpreted.
            c.Title.supportRichText = false;

            // Six slots, three wide, and the row centred in the column.
            float rowW = Columns * SlotSize + (Columns - 1) * Gap;
            // With a 320 px column: rowW = 3 * 84 + 2 * 10 = 272, so x0 = 24.
            float x0 = (w - rowW) / 2f;
            for (int i = 0; i < c.Slots.Length; i++)
            {
                // A for-loop variable is shared by every closure made in the loop. This copy keeps
                // each slot's lambdas on their own index instead of the final value 6.
                int index = i;
                UiKit.SlotView slot = UiKit.Slot(box, SlotSize);
                // Slot 4 sits at column 1, row 1: x0 + 94 and y 46 + 94 = 140.
                UiKit.PlaceBox(slot.Root, x0 + i % Columns * (SlotSize + Gap), 46f + i / Columns * (SlotSize + Gap), SlotSize, SlotSize);

                if (mine)
                {
                    // Left click drops the dragged item here; right click takes back the item at
                    // this index.
                    UiKit.ClickArea(slot.Root, () => DropOn(),
                        () => TradeClient.Remove(index));
                    ItemTooltip.Attach(slot.Root.gameObject,
                        () => index < TradeClient.Offered.Count ? TradeClient.Offered[index].Item : null);
                }
                else
                {
                    ItemTooltip.Attach(slot.Root.gameObject, () =>
                    {
                        if (TradeClient.View == null || index >= TradeClient.View.Theirs.Items.Count) return null;
                        StoredItem s = TradeClient.View.Theirs.Items[index];
                        return TradeUi.ItemOf(s);
                    });
                }

                c.Slots[i] = slot;
            }

            // Money: editable on your side, read-only on theirs. The server clamps on its side
            // regardless, so this is courtesy, never the guard.
            float moneyLabelY = 46f + (c.Slots.Length / Columns - 1) * (SlotSize + Gap) + SlotSize + 16f;
            // 46 + (2 - 1) * 94 + 84 + 16 = 240: 16 px below the second slot row.
            UiKit.Fill(UiKit.Box("MoneyLabel", box, 14f, moneyLabelY, w - 28f, 22f), mine ? "Copper you give" : "Copper they give",
                TextStyle.Caption, Theme.TextDim, TextAnchor.MiddleLeft);
            float coinY = moneyLabelY + 24f;
            if (mine)
            {
                c.Money = MoneyField.Create(box, 0L, new Vector2(0f, 1f), Vector2.zero, w - 28f);
                UiKit.PlaceBox(c.Money.Root, 14f, coinY, w - 28f, 36f);
                // The typed figure is sent first; only afterwards is the shown value lowered to
                // the balance.
                c.Money.Changed += v =>
                {
                    TradeClient.SetGold(v);
                    // Courtesy display clamp only: the server has its own read of the player's gold.
                    long balance = Gold.Get(Player.m_localPlayer);
                    if (v > balance) c.Money.Value = balance;
                };
            }
            else
            {
                // The text and the coin strip share one rect. Refresh shows "nothing" for zero
                // copper and the coins otherwise.
                c.Gold = UiKit.Fill(UiKit.Box("Gold", box, 14f, coinY, w - 28f, 36f), "",
                    TextStyle.BodyBold, Theme.GoldBright, TextAnchor.MiddleLeft);
                c.Coins = CoinStrip.Create(box, 14f, coinY, w - 28f, 36f, 0L, TextStyle.BodyBold);
            }

            // The service slot: an item shown for a crafter to work on. It sits outside the six-slot
            // grid in its own band, with a plain sentence beside it saying it does not change hands.
            float serviceY = coinY + 36f + 14f;
            // The band starts at serviceY - 6 = 308 and ends at 408, clear of the state line at
            // 416.
            RectTransform band = UiKit.Box("ServiceBand", box, 8f, serviceY - 6f, w - 16f, 100f);
            // Decoration only, so clicks reach the service slot beneath it.
            UiKit.Img(band, KitSprites.SlotTintable, new Color(Theme.Info.r, Theme.Info.g, Theme.Info.b, 0.07f), true).raycastTarget = false;
            UiKit.Img(UiKit.Stretch("Rim", band), KitSprites.Outline,
                new Color(Theme.Info.r, Theme.Info.g, Theme.Info.b, 0.75f), true).raycastTarget = false;
            UiKit.Fill(UiKit.Box("ServiceLabel", box, 14f, serviceY, w - 28f, 22f),
                Theme.Caps("Will not be traded"), TextStyle.SmallBold, Theme.Info, TextAnchor.MiddleLeft);
            c.Service = UiKit.Slot(box, ServiceSize);
            UiKit.PlaceBox(c.Service.Root, 14f, serviceY + 24f, ServiceSize, ServiceSize);
            c.Service.Background.color = new Color(Theme.Info.r * 0.55f, Theme.Info.g * 0.55f, Theme.Info.b * 0.6f, 1f);
            if (mine)
            {
                // Left click sets the dragged item as the service item; right click clears it.
                UiKit.ClickArea(c.Service.Root, () => DropOnService(), () => TradeClient.ClearService());
                ItemTooltip.Attach(c.Service.Root.gameObject, () => TradeClient.ServiceItem);
            }
            else
                ItemTooltip.Attach(c.Service.Root.gameObject, () =>
                    TradeClient.View == null || TradeClient.View.Theirs.Service == null
                        ? null : TradeUi.ItemOf(TradeClient.View.Theirs.Service));

            // The note says the item in this slot is worked on, never handed over.
            c.ServiceNote = UiKit.Fill(UiKit.Box("ServiceNote", box, ServiceSize + 26f, serviceY + 24f,
                w - 28f - (ServiceSize + 12f), ServiceSize), mine
                    ? "Drop an item here for a crafter to work on. It stays yours; soulbound items fit too."
                    : "",
                TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleLeft);
            // Refresh writes colour tags into this note.
            c.ServiceNote.supportRichText = true;
            c.ServiceNote.horizontalOverflow = HorizontalWrapMode.Wrap;

            c.State = UiKit.Fill(UiKit.Box("State", box, 0f, ColumnH - 36f, w, 28f), "",
                TextStyle.SmallBold, Theme.TextDim, TextAnchor.MiddleCenter);
            return c;
        }

        // ---------- actions ----------

        /// <summary>What you drop goes on offer when the server says yes, else the reason says why not.</summary>
        static void DropOn()
        {
            ItemDrop.ItemData drop = InventoryDrag.Current;
            if (drop == null) return;
            int amount = drop.m_stack;

            // A null return means the server took the offer; any other string is the reason it did
            // not.
            string refusal = TradeClient.Offer(drop, amount);
            // The drag ends on both outcomes.
            InventoryDrag.Cancel();
            if (refusal != null) TradeClient.Show(refusal);
        }

        static void DropOnService()
        {
            ItemDrop.ItemData drop = InventoryDrag.Current;
            if (drop == null) return;

            string refusal = TradeClient.SetService(drop);
            InventoryDrag.Cancel();
            if (refusal != null) TradeClient.Show(refusal);
        }

        static void Press()
        {
            // One button: press to accept, press again to take the acceptance back.
            if (TradeClient.View != null && TradeClient.View.Mine.Accepted) TradeClient.Unaccept();
            else { string refusal = TradeClient.Accept(); if (refusal != null) TradeClient.Show(refusal); }
        }

        // ---------- refresh ----------

        /// <summary>Redraw when the server's view moves; the slots and text together, never half of each.</summary>
        static void Refresh()
        {
            TradeView v = TradeClient.View;
            if (v == null) return;

            // Time left on the edit lock after the offer changed.
            float lock_ = TradeClient.LockLeft;

            // The edit lock enters only as a yes/no, so its countdown does not redraw every frame.
            // A value left out of this string causes no redraw until something in it changes.
            string sig = $"{TradeClient.Version}|{v.Rev}|{v.Pending?.Preview}|" +
                $"{TradeClient.ServiceItem != null}{v.Theirs.Service != null}|{v.Mine.Accepted}{v.Theirs.Accepted}|{TradeClient.Offered.Count}|{TradeClient.Settled}|{lock_ > 0f}|" +
                $"{v.Phase}|{Gold.Get(Player.m_localPlayer)}";
            if (sig == _shown) return;
            _shown = sig;

            _win.SetTitle("Trade", $"with {v.Partner}");
            _mine.Title.text = "You";
            _theirs.Title.text = v.Partner;

            // Mine: the offered items, from the session the server accepted.
            for (int i = 0; i < 6; i++)
            {
                // Your side is drawn from the local offered list, not from the server's view of
                // it.
                ItemDrop.ItemData item = i < TradeClient.Offered.Count ? TradeClient.Offered[i].Item : null;
                Paint(_mine.Slots[i], item, item != null ? TradeClient.Offered[i].Amount : 0);
                StoredItem s = i < v.Theirs.Items.Count ? v.Theirs.Items[i] : null;
                Paint(_theirs.Slots[i], s != null ? TradeUi.ItemOf(s) : null, s != null ? s.Stack : 0);
            }

            // An amount of 0 keeps the service slot from showing a count.
            Paint(_mine.Service, TradeClient.ServiceItem, 0);
            StoredItem theirService = v.Theirs.Service;
            Paint(_theirs.Service, theirService != null ? TradeUi.ItemOf(theirService) : null, 0);

            // The line under the service boxes, spelled per side: the item is worked on, not handed over.
            string pending = v.Pending != null
                ? Theme.Tint(v.Pending.Preview, Theme.HexGood) + (v.Pending.Binds ? Theme.Tint("  (binds it to its owner)", Theme.HexMuted) : "")
                : null;
            bool mineNeedsIt = v.Pending != null && TradeClient.IAmOwner;
            _mine.ServiceNote.text = mineNeedsIt ? pending + "\n" + Theme.Tint("by " + v.Partner + ", when you both press Trade", Theme.HexMuted)
                : TradeClient.ServiceItem != null ? "Shown to the other player. A crafter can work on it; it never changes hands."
                : "Drop an item here for a crafter to work on. It stays yours; soulbound items fit too.";
            _theirs.ServiceNote.text = v.Pending != null && TradeClient.IAmCrafter
                ? pending + "\n" + Theme.Tint("your work, done when you both press Trade", Theme.HexMuted)
                : theirService != null ? v.Partner + " shows you this. It is not part of the trade: open Salvage & Reforge to work on it (you need the profession tool in your bags)."
                : "";

            // Zero or less reads "nothing"; any positive amount leaves this text empty for the
            // coins.
            _theirs.Gold.text = v.Theirs.Gold > 0 ? "" : Theme.Tint("nothing", Theme.HexMuted);
            _theirs.Coins.Set(v.Theirs.Gold);
            _theirs.Coins.Root.gameObject.SetActive(v.Theirs.Gold > 0);

            // While the server commits the trade the buttons are not live.
            bool committing = v.Phase == "committing";

            // An accepted side is marked loudly; both players read it from the same view.
            Mark(_mine, v.Mine.Accepted, committing);
            Mark(_theirs, v.Theirs.Accepted, committing);

            bool mineOut = v.Mine.Accepted;
            UiKit.SetLabel(_trade, mineOut ? "Waiting..." : "Trade", false);
            // Blocked while the offer is still in flight and inside the edit lock: the server refuses
            // both with its own words, this only keeps clear of them.
            UiKit.SetEnabled(_trade, !committing && (mineOut || (TradeClient.Settled && lock_ <= 0f)));

            // The first matching case wins: committing outranks an unsent offer, which outranks
            // the edit lock, which outranks acceptance states.
            _status.text = committing ? "Completing the trade..."
                : !TradeClient.Settled ? "Sending your offer..."
                : lock_ > 0f ? "The offer changed: wait a moment."
                : v.Mine.Accepted && v.Theirs.Accepted ? "Both accepted."
                : v.Mine.Accepted ? "Waiting for " + v.Partner + " to accept."
                : v.Theirs.Accepted ? v.Partner + " has accepted. Check the offer, then press Trade."
                : v.Pending != null ? v.Pending.Preview + ". Check it and both offers, then press Trade."
                : "Check both offers, then press Trade.";
        }

        static void Paint(UiKit.SlotView slot, ItemDrop.ItemData item, int amount)
        {
            slot.Icon.sprite = item != null ? item.GetIcon() : null;
            slot.Icon.enabled = item != null;
            // A count is shown only above 1, so single items stay unmarked.
            slot.Count.text = item != null && amount > 1 ? amount.ToString() : "";
            if (item != null && LootRoller.HasRarity(item))
                UiKit.SetRarity(slot, Theme.Rarity(LootRoller.GetRarity(item)), (int)LootRoller.GetRarity(item));
            else
                UiKit.SetRarity(slot, Color.white, 0);
        }

        static void Mark(Column c, bool accepted, bool committing)
        {
            c.Glow.color = new Color(Theme.Good.r, Theme.Good.g, Theme.Good.b, accepted ? 0.95f : 0f);
            // During commit an unaccepted side shows no state text.
            c.State.text = accepted ? "Accepted" : committing ? "" : "Not accepted";
            c.State.color = accepted ? Theme.Good : Theme.TextDim;
        }

        // ---------- request popup ----------

        /// <summary>
        /// The incoming ask as its own small window, shown while <see cref="TradeClient.Asked"/> is set.
        /// </summary>
        static class RequestPopup
        {
            static UiWindow _popup;
            static Text _text;

            public static void Tick()
            {
                // Without a local player no popup is shown, even with a request pending.
                bool show = TradeClient.Asked && Player.m_localPlayer != null;

                // Opened while the trade window is closed too.
                if (show) { if (_popup == null || !_popup.IsOpen) Show(); }
                else if (_popup != null && _popup.IsOpen) _popup.Close();

                if (show && _popup != null && _popup.IsOpen)
                {
                    string body = Theme.Tint(TradeClient.View.Partner, Theme.HexGold) + " wants to trade with you.";
                    // The text is assigned only when it changed.
                    if (_text.text != body) _text.text = body;

                    // Esc declines.
                    if (UiKit.EscPressed() && !TradeUi.Typing) TradeClient.Answer(false, "declined");
                }
            }

            static void Show()
            {
                // The popup is built once and rebuilt only after its window was destroyed.
                if (_popup == null || !_popup.Alive)
                {
                    // Pinned near the top of the screen, without blocking input.
                    _popup = UiWindow.Create("TradeRequest", 520f, 250f, null, false, false, null,
                        new Vector2(0.5f, 1f), new Vector2(0f, -170f), new Vector2(0.5f, 1f));
                    _text = UiKit.Fill(_popup.NewContent(), "", TextStyle.Body, Theme.Text, TextAnchor.MiddleCenter, 8f, 0f, 8f);
                    _text.horizontalOverflow = HorizontalWrapMode.Wrap;
                    _popup.NewFooter();
                    _popup.FooterButton("Decline", ButtonKind.Secondary, () => TradeClient.Answer(false, "declined"));
                    _popup.FooterButton("Accept", ButtonKind.Primary, () => TradeClient.Answer(true));
                }

                // Fixed text; no countdown is drawn.
                _popup.SetTitle("Trade request", $"30 seconds to answer");
                _popup.Open();
            }
        }
    }
}
