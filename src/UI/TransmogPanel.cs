/*
 * Runs the transmogrifier window, in which the local player tries other looks on equipped gear and
 * pays to apply them. Open resets the per-visit state, reuses or creates the single window,
 * switches the character preview on and draws the window once. Tick then closes the window on Esc,
 * on distance or when there is no player, and redraws only when the Signature string differs from
 * the one last drawn. Click handlers never redraw themselves: they change _slot, _page or the
 * preview and set _built to null, so the redraw waits for the next Tick. Apply sends one server
 * request per changed item and reports only after every answer has arrived.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Core;
using ValheimMMO.Cosmetics;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Npcs;

namespace ValheimMMO.UI
{
    // The transmogrifier: your gear keeps its stats but takes another piece's looks.
    //
    //     [ SLOTS 330 ][ PREVIEW 300 ][ LOOKS ]
    //
    // The preview is the real character with your gear swapped to the looks you're
    // trying on, and it costs nothing until Apply.
    //
    // Esc or walking away closes the window and turns the preview off. Only one window.
    public static class TransmogPanel
    {
        private const float Width = 1100f;
        private const float Height = 760f;
        private const float SlotsW = 330f;
        private const float PreviewW = 300f;
        private const float RowH = 54f;
        private const float LookRowH = 46f;
        /// <summary>
        /// Eight looks per page: 17 usable looks make three pages, the last holding one.
        /// </summary>
        private const int LooksPerPage = 8;

        /// <summary>
        /// Created once and reused while Alive, so reopening never stacks a second window.
        /// </summary>
        private static UiWindow _win;
        private static QuestNpc _npc;
        /// <summary>
        /// Open does not reset this, so the selected slot carries over to the next visit.
        /// </summary>
        private static GearSlot _slot;
        private static int _page;
        /// <summary>
        /// Signature never returns null, so setting this to null forces a redraw on the next Tick.
        /// </summary>
        private static string _built;          // last state built from (null until)

        // Set while the apply requests are waiting for the server's answers.
        private static bool _applying;
        /// <summary>
        /// Starts at zero, so the first Tick after loading switches the preview on at once.
        /// </summary>
        private static float _nextPreviewCheck;

        public static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(QuestNpc npc)
        {
            // When transmog is disabled the window is never created and none of the state below
            // changes.
            if (!TransmogServer.Enabled)
            {
                Toast.Show("The transmogrifier is closed on this realm.", Theme.Bad, 3f);
                return;
            }
            _npc = npc;
            _page = 0;
            _built = null;
            // Clears a stale flag; requests that are still pending will clear it again when their
            // last answer arrives.
            _applying = false;

            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("TransmogPanel", Width, Height, Close);

            _win.Open();
            // Each visit starts the preview camera facing forward at normal zoom.
            CharacterPreview.Yaw = 0f;
            CharacterPreview.Zoom = 1f;
            CharacterPreview.SetActive(true);
            Transmog.ConfirmSoon();
            // Draws immediately, so the window has content before the first Tick.
            Rebuild();
        }

        public static void Close()
        {
            // This guard makes repeated calls harmless, because both Tick and the window's own
            // close callback lead here.
            if (!IsOpen)
                return;

            TransmogVisuals.ClearPreview(Player.m_localPlayer);   // never leaves a character half changed
            CharacterPreview.SetActive(false);
            ItemTooltip.Hide();
            _win.Close(true);
        }

        public static void Tick()
        {
            if (!IsOpen)
                return;

            var p = Player.m_localPlayer;
            // The 6-unit distance is measured only when an NPC was given; with a null NPC only Esc
            // or a missing player close the window.
            if (p == null || UiKit.EscPressed()
                || (_npc != null && Vector3.Distance(p.transform.position, _npc.transform.position) > 6f))
            {
                Close();   // walked away or Esc
                return;
            }

            // Inventory changed? (an equip, a buy, a drop)
            if (Signature(p) != _built)
                Rebuild();

            // Something else may have switched the preview off; turning it back on
            // once a second is cheap
            if (Time.unscaledTime >= _nextPreviewCheck)
            {
                _nextPreviewCheck = Time.unscaledTime + 1f;
                CharacterPreview.SetActive(true);
            }

            CharacterPreview.Tick();
        }

        // ------------------------------------------------------ what the preview shows

        // The look being tried on, else the one already applied.
        private static string LookAfter(ItemDrop.ItemData item)
        {
            // An empty string means the item's own look and "-" means hidden, as the rows below
            // treat them.
            return TransmogVisuals.PreviewOf(item) ?? Transmog.AppearanceOf(item);
        }

        private static List<KeyValuePair<ItemDrop.ItemData, string>> Changes(Player p)
        {
            var list = new List<KeyValuePair<ItemDrop.ItemData, string>>();
            foreach (var slot in Transmog.Slots)
            {
                var item = CharacterMenu.ItemIn(p, slot);
                var look = TransmogVisuals.PreviewOf(item);
                // A preview that equals the look already applied is not counted, so trying on the
                // current look costs nothing.
                if (item != null && look != null && look != Transmog.AppearanceOf(item))
                    list.Add(new KeyValuePair<ItemDrop.ItemData, string>(item, look));
            }
            return list;
        }

        private static int TotalCost(Player p)
        {
            // Calls Changes again and adds the price of each pending change.
            return Changes(p).Sum(c => Transmog.Cost(c.Key, c.Value));
        }

        // ------------------------------------------------------------------ rebuild

        private static string Signature(Player p)
        {
            // Collects everything the drawn window depends on; gold is included so affordability
            // updates, and _applying so the buttons re-enable after the answers.
            var sb = new System.Text.StringBuilder();
            sb.Append(_slot).Append('|').Append(_page).Append('|').Append(Transmog.Version).Append('|').Append(Gold.Get(p))
              .Append('|').Append(_applying);
            foreach (var slot in Transmog.Slots)
            {
                var item = CharacterMenu.ItemIn(p, slot);
                // The item's hash code goes in so that a different item in a slot normally changes
                // the string even when the look is the same.
                sb.Append('|').Append(item != null ? item.GetHashCode() : 0).Append(':').Append(LookAfter(item));
            }
            return sb.ToString();
        }

        private static void Rebuild()
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;
            // Stored first, so the next Tick sees a match and does not draw again.
            _built = Signature(p);
            ItemTooltip.Hide();
            CharacterPreview.SetActive(true);

            _win.SetTitle(_npc != null ? _npc.Def.name : "Transmogrify",
                          "Change how your gear looks, never what it does. This character collects a look by wearing the item, selling it to a vendor, salvaging it or destroying it. Carrying or trading it doesn't count.");
            _win.NewFooter();
            var content = _win.NewContent();
            var h = _win.ContentHeight;

            var flow = new Flow(UiKit.Box("Slots", content, 0f, 0f, SlotsW, h), 0f, 0f, 0f);
            foreach (var slot in Transmog.Slots)
                SlotRow(flow, p, slot);

            // The frame is 30 shorter than the column, leaving room for the 26-high note placed at
            // h - 28.
            var preview = UiKit.Box("PreviewFrame", content, SlotsW + 16f, 0f, PreviewW, h - 30f);
            UiKit.Inset(preview);
            var view = UiKit.Stretch("Preview", preview, 3f).gameObject.AddComponent<RawImage>();
            // The texture is 6 smaller in each direction because the image is stretched with a 3
            // inset on each side.
            view.texture = CharacterPreview.TextureFor(PreviewW - 6f, h - 36f);
            CharacterPreview.Interactive(view);
            UiKit.Img(UiKit.Stretch("Frame", preview), KitSprites.FrameThin, new Color(1f, 1f, 1f, 0.9f), true);
            UiKit.Fill(UiKit.Box("PreviewNote", content, SlotsW + 16f, h - 28f, PreviewW, 26f),
                       "Others see what you try on while this window is open.",
                       TextStyle.Caption, Theme.TextMuted, TextAnchor.MiddleCenter);

            // The looks column starts after both columns and two 16 gaps and takes the rest; a
            // content width of 1060 would leave 398.
            var looks = UiKit.Box("Looks", content, SlotsW + 16f + PreviewW + 16f, 0f,
                                  _win.ContentWidth - SlotsW - PreviewW - 32f, h);
            UiKit.Inset(looks);
            BuildLooks(UiKit.Stretch("Inner", looks, 14f, 8f, 14f, 8f), p);

            var changes = Changes(p);
            var cost = TotalCost(p);
            // With no changes the cost is 0, so this is true and the "need gold" note stays
            // hidden.
            var canAfford = Gold.Get(p) >= cost;

            _win.FooterButton("Goodbye", ButtonKind.Secondary, Close);
            // The price appears only when something changes, and a zero total reads "free".
            var apply = changes.Count == 0 ? "Apply"
                      : cost > 0 ? "Apply (" + Economy.Format(cost, false) + ")"
                      : "Apply (free)";
            _win.FooterButton(apply, ButtonKind.Primary, () => Apply(p),
                              changes.Count > 0 && canAfford && !_applying);
            // Undo the preview, never your gear - to change back, pick "Own look".
            _win.FooterButton("Undo changes", ButtonKind.Secondary,
                              () => TransmogVisuals.ClearPreview(p),
                              changes.Count > 0 && !_applying);

            // Only one note is shown, in this order: collection still loading, looks awaiting
            // confirmation, then not enough gold.
            var note = !Transmog.WardrobeReady ? Theme.Tint("Loading your collection...", Theme.HexDim)
                     : Transmog.Unconfirmed.Count > 0
                         ? Theme.Tint(string.Format("{0} new looks are being confirmed by the realm", Transmog.Unconfirmed.Count), Theme.HexDim)
                     : changes.Count > 0 && !canAfford ? Theme.Tint("You need " + Economy.Format(cost, false), Theme.HexBad)
                     : "";
            _win.FooterText(Theme.GoldText(Gold.Get(p)) + (note.Length > 0 ? "   " + note : ""));
        }

        // ------------------------------------------------------------------- slots

        // One gear slot. Click to pick what it looks like.
        //
        //     [icon]  Right hand
        //             Staff Mage 3★                       (what it really is)
        //             > Bow Sickle                        (what it's trying on)
        private static void SlotRow(Flow flow, Player p, GearSlot slot)
        {
            var item = CharacterMenu.ItemIn(p, slot);
            var eligible = item != null && Transmog.Kind(item) != null;
            // Choosing another slot goes back to its first page of looks.
            var row = flow.Row(RowH, slot == _slot, () =>
            {
                _slot = slot;
                _page = 0;
                _built = null;
            });
            if (item != null)
                ItemTooltip.Attach(row.gameObject, () => CharacterMenu.ItemIn(p, slot));

            var look = item != null ? LookAfter(item) : "";
            // The item's icon is used when there is no other look, or when the chosen look has no
            // icon of its own.
            var icon = item == null ? null
                     : look == "-" ? item.GetIcon()                                  // "Hidden" keeps the item's icon, dimmed below
                     : look == "" ? item.GetIcon() : (Transmog.Icon(look) ?? item.GetIcon());

            var slotView = UiKit.Slot(row, 42f, icon);
            UiKit.PlaceInRow(slotView.Root, 6f, 42f, 42f, false);
            if (item != null)
                UiKit.SetRarity(slotView, Theme.Rarity(LootRoller.GetRarity(item)),
                                LootRoller.HasRarity(item) ? (int)LootRoller.GetRarity(item) : 0);
            // A hidden piece keeps its icon at 30% opacity.
            if (look == "-" && slotView.Icon != null) slotView.Icon.color = new Color(1f, 1f, 1f, 0.3f);

            var what = item == null ? Theme.Tint("Empty", Theme.HexMuted)
                     : eligible ? ItemCodec.DisplayName(item)
                     : Theme.Tint(ItemCodec.DisplayName(item) + " (no transmog)", Theme.HexMuted);
            UiKit.RowText(row, Label(slot), TextStyle.Caption, 58f, 260f, Theme.TextDim, false, 16f, 17f);
            UiKit.RowText(row, what, TextStyle.Small, 58f, 260f, null, false, 18f, 0f);

            // the look it shows, marked while it is only being tried on
            if (item == null || !eligible) return;
            // A slot counts as previewed only when the look being tried on differs from the
            // applied one.
            var previewed = TransmogVisuals.PreviewOf(item) != null
                            && TransmogVisuals.PreviewOf(item) != Transmog.AppearanceOf(item);
            var shows = look.Length == 0 ? "Own look" : Transmog.DisplayName(look);
            // A pending look is gold with a "> " prefix; a look that is already applied uses the
            // fixed magenta.
            UiKit.RowText(row, Theme.Tint((previewed ? "> " : "") + shows, previewed ? Theme.HexGold : "#ff80ff"),
                          TextStyle.Caption, 58f, 260f, null, false, 16f, -17f);
        }

        // ------------------------------------------------------------------- looks

        // An "Own look" top row plus one page of collected looks, sorted by name.
        //
        // Looks the class may not wear are simply not listed.
        private static void BuildLooks(RectTransform root, Player p)
        {
            var flow = new Flow(root, 2f, 0f, 0f);

            var item = CharacterMenu.ItemIn(p, _slot);
            var kind = Transmog.Kind(item);
            // Without an item, or for an item with no kind, only a note is shown and there is no
            // pager.
            if (item == null || kind == null)
            {
                flow.Header(Label(_slot), null);
                flow.Note(item == null ? "Nothing equipped in this slot." : "This item can't be transmogrified.",
                          40f, TextAnchor.MiddleCenter);
                return;
            }

            var classId = ProgressionData.Get(p).ClassId;
            var all = Transmog.AllOfKind(kind);
            // Lists collected looks except the item's own prefab, limited to this kind and to
            // looks for which Rule returns null for the player's class.
            var usable = Transmog.Collected(p)
                .Where(look => look != item.m_dropPrefab.name && all.Contains(look)
                               && Transmog.Rule(classId, item.m_dropPrefab.name, look, _ => true) == null)
                .OrderBy(Transmog.DisplayName)
                .ToList();
            // This count can include the item's own prefab, so it may be one more than the number
            // of rows listed.
            var collected = Transmog.Collected(p).Count(all.Contains);
            flow.Header(Label(_slot), kind == "utility" ? null : string.Format("{0} / {1} collected", collected, all.Count));

            // Own look is always available and always free - your real item.
            var wearing = LookAfter(item);
            // The own-look row shows "free" only when another look is currently applied, since
            // otherwise there is nothing to undo.
            LookRow(flow, p, item, "", "Own look", item.GetIcon(), wearing.Length == 0,
                    Transmog.AppearanceOf(item).Length > 0 ? "free" : null);
            if (Transmog.Hideable(kind))
                LookRow(flow, p, item, "-", "Hidden", null, wearing == "-", CostText(item, "-"));

            // Utility items stop after the own and hidden rows, with no paging.
            if (kind == "utility")
            {
                flow.Note("Belts can only be hidden.", 32f, TextAnchor.MiddleCenter);
                return;
            }

            // There is always at least one page: 0 looks give 1 page and 17 give 3.
            var pages = Mathf.Max(1, Mathf.CeilToInt(usable.Count / (float)LooksPerPage));
            // Keeps a stale page number in range when the list has shrunk, for example when a
            // pager click goes past the end.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            foreach (var look in usable.Skip(_page * LooksPerPage).Take(LooksPerPage))
                LookRow(flow, p, item, look, Transmog.DisplayName(look), Transmog.Icon(look), wearing == look, CostText(item, look));

            if (usable.Count == 0)
                flow.Note("No other looks collected for this slot yet. Wear gear of this kind, or sell, salvage or destroy it.",
                          48f, TextAnchor.MiddleCenter);

            // The arrows only move _page and force a redraw; the clamp above keeps it in range on
            // the next build.
            UiKit.Pager(root, _page, pages, () => { _page--; _built = null; }, () => { _page++; _built = null; },
                        new Vector2(0.5f, 0f), new Vector2(0f, 4f));
        }

        private static string CostText(ItemDrop.ItemData item, string look)
        {
            var cost = Transmog.Cost(item, look);
            // A null from Format becomes an empty price.
            return Economy.Format(cost, false) ?? "";
        }

        private static void LookRow(Flow flow, Player p, ItemDrop.ItemData item, string look, string name,
                                    Sprite icon, bool selected, string price)
        {
            var row = flow.Row(LookRowH, selected, () =>
            {
                // Choosing what you already have turns the preview off instead of "cancelling an edit"
                TransmogVisuals.SetPreview(p, item, look == Transmog.AppearanceOf(item) ? null : look);
                _built = null;
            });

            var slotView = UiKit.Slot(row, 36f, icon);
            UiKit.PlaceInRow(slotView.Root, 6f, 36f, 36f, false);
            if (look == "-")
                UiKit.Fill(slotView.Root, "-", TextStyle.BodyBold, Theme.TextMuted, TextAnchor.MiddleCenter);

            // A selected row is drawn in bright gold.
            UiKit.RowText(row, name, selected ? TextStyle.Small : TextStyle.Small,
                          50f, 220f, selected ? Theme.GoldBright : (Color?)null, false, 0f, 0f);
            // A null price leaves the row with no price text, as on the own-look row when nothing
            // else is applied.
            if (price != null)
                UiKit.RowText(row, Theme.Tint(price, Theme.HexGold), TextStyle.SmallBold, 10f, 80f, null, true, 0f, 0f);
        }

        // ------------------------------------------------------------------ helpers

        private static string Label(GearSlot s)
        {
            switch (s)
            {
                case GearSlot.Back: return "Cape";
                case GearSlot.Utility: return "Utility";
                case GearSlot.Set1Main: return "Set 1 main hand";
                case GearSlot.Set1Off: return "Set 1 off hand";
                case GearSlot.Set2Main: return "Set 2 main hand";
                case GearSlot.Set2Off: return "Set 2 off hand";
                // Slots not listed here use their enum name.
                default: return s.ToString();
            }
        }

        private static void Apply(Player p)
        {
            var changes = Changes(p);
            if (changes.Count == 0)
                return;
            // While this is set, Signature differs and Rebuild disables Apply and Undo until the
            // last answer comes back.
            _applying = true;

            // The server is the only authority - each item gets its own answer.
            // The preview comes off per item, once the server has actually taken the gold.
            var left = changes.Count;
            // These counters are captured by every callback below and shared between them.
            var ok = 0;
            string firstError = null;
            foreach (var change in changes)
            {
                var item = change.Key;
                // The callback gets null on success, or an error message otherwise.
                Transmog.Request(p, item, change.Value, error =>
                {
                    // The answers may arrive in any order, so this counts them down.
                    left--;
                    if (error == null)
                    {
                        ok++;
                        // Only successful items lose their preview; failed ones keep it, so
                        // pressing Apply again retries them.
                        TransmogVisuals.SetPreview(p, item, null);   // now the real look
                    }
                    else if (firstError == null) firstError = error;

                    // With 3 changes, the first two answers return here and only the third
                    // reports.
                    if (left > 0)
                        return;
                    // Clears the flag and forces a redraw so the footer shows the new gold and the
                    // buttons.
                    _applying = false;
                    _built = null;
                    // If one item of three fails, only its error is shown, even though the other
                    // two were applied.
                    if (firstError == null)
                    {
                        // Report the result only once every request has answered
                        Toast.Show(ok == 1 ? "Transmogrified" : ok + " items transmogrified", Theme.Good, 3f);
                    }
                    else Toast.Show(firstError, Theme.Bad, 3f);
                }, false);
            }
        }
    }
}
