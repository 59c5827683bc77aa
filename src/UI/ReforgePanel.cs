/*
 * A static reforge window with four tabs: Salvage & Reforge, Enchant, Sockets and Gemcutting, the
 * last two only while gems are active. Tick keeps the "Salvage & Reforge" button placed beside the
 * inventory, closes the window when its conditions fail, and redraws it when a signature string of
 * everything it shows has changed. Rebuild draws the window from static fields (tab, selected
 * item, chosen stat, socket, family, enchant). Most click handlers only set those fields and null
 * _built so the next Tick redraws. Actions go to Reforge, Enchants, Gems or SocketPunch, which
 * return a refusal text or null. A trade partner's piece gets proposals through TradeServices
 * instead, and reroll, raise and salvage can be sent to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Professions;
using ValheimMMO.Stats;

namespace ValheimMMO.UI
{
    /// <summary>
    /// The reforge window: left, your weapons and armor; right, that piece's
    /// stats, a reroll per stat, and upgrade or salvage.
    /// </summary>
    public static class ReforgePanel
    {
        /// <summary>
        /// Window size, the width of the left-hand gear list and the height of one gear row, in UI
        /// units.
        /// </summary>
        private const float Width = 1020f;
        private const float Height = 720f;
        private const float ListW = 340f;
        private const float RowH = 50f;

        /// <summary>
        /// The window itself. Open creates it on first use and creates it again if the old one is
        /// no longer alive.
        /// </summary>
        private static UiWindow _win;
        /// <summary>
        /// The piece shown in the detail panel. Tick clears it once it leaves the player's bags,
        /// unless it is the partner's piece in an open trade.
        /// </summary>
        private static ItemDrop.ItemData _item;
        private static StatType? _stat;          // the chosen stat's reroll preview
        /// <summary>
        /// 0 is Salvage &amp; Reforge, 1 Enchant, 2 Sockets, 3 Gemcutting. Rebuild falls back to 0
        /// when gems are inactive and the tab is 2 or 3.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// -1 means no socket is chosen. Switching tabs and setting a gem both reset it.
        /// </summary>
        private static int _socket = -1;        // the socket being filled
        /// <summary>
        /// Index into Gems.Families. GemcuttingLayout clamps it before use.
        /// </summary>
        private static int _family;             // the gemcutting panel's open stone
        private static StatType? _enchantStat;  // the enchant being previewed
        /// <summary>
        /// The Signature string the window was last drawn from. Null means "redraw": Tick then
        /// skips its quarter-second throttle and rebuilds.
        /// </summary>
        private static string _built;
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>Opened without a crafting station: the station checks are skipped.</summary>
        private static bool _anywhere;

        /// <summary>
        /// The inventory-side button. It is created once and afterwards only shown, hidden, moved
        /// or relabelled.
        /// </summary>
        private static Button _open;
        /// <summary>
        /// Unscaled time before which Tick does not recompute the signature.
        /// </summary>
        private static float _nextCheck;

        /// <summary>
        /// The reforge button's rectangle. Null while it is hidden.
        /// </summary>
        public static RectTransform ReforgeButton =>
            _open != null && _open.gameObject.activeInHierarchy
                ? (RectTransform)_open.transform
                : null;

        /// <summary>Whether the window is open.</summary>
        public static bool IsOpen => _win != null && _win.IsOpen;
        /// <summary>
        /// The piece currently shown, or null.
        /// </summary>
        public static ItemDrop.ItemData Selected => _item;

        /// <summary>
        /// A preselected piece replaces the selection only when it is gear. Any other argument,
        /// including null, keeps the earlier selection and its chosen stat.
        /// </summary>
        public static void Open(ItemDrop.ItemData preselect = null, bool anywhere = false)
        {
            // Sets whether the station and tool checks apply for this whole session. Close resets
            // it.
            _anywhere = anywhere;
            // A socket chosen in an earlier session is never carried over.
            _socket = -1;
            if (preselect != null && Reforge.IsGear(preselect))
            {
                _item = preselect;
                _stat = null;
                _enchantStat = null;
            }
            // Close is handed to the window as its close callback, so the window's own close
            // control runs the same teardown.
            if (_win == null || !_win.Alive)
                _win = UiWindow.Create("ReforgePanel", Width, Height, Close);
            _built = null;
            _win.DocksBesideBags = true;
            _win.Open();
            // Draws at once instead of waiting for the next Tick.
            Rebuild();
        }

        /// <summary>
        /// Does nothing if the window is already shut, so calling it twice is harmless.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            // The tooltip is hidden before the window closes, so no item tooltip stays on screen
            // after its rows are gone.
            ItemTooltip.Hide();
            _win.Close(true);
            // With this false, CheckStation reads true again until the next Open says otherwise.
            _anywhere = false;
        }

        /// <summary>
        /// Drops the enchant preview because it belongs to the old piece. The chosen socket is left
        /// as it is. Nulling _built makes the next Tick redraw.
        /// </summary>
        public static void Select(ItemDrop.ItemData item, StatType? stat = null)
        {
            _item = item; _stat = stat; _enchantStat = null; _built = null;
        }

        /// <summary>
        /// Runs the button upkeep first, so the button appears and hides even while the window is
        /// closed.
        /// </summary>
        public static void Tick()
        {
            OpenButton();
            if (!IsOpen) return;
            var p = Player.m_localPlayer;
            // Escape or a missing player always closes the window. The open inventory and a
            // carried profession tool are required only when the window was not opened anywhere.
            if (p == null || UiKit.EscPressed() ||
                (!_anywhere && (!InventoryGui.IsVisible() ||
                 !ProfessionTools.CarriesAny(p)))) { Close(); return; }   // the station or the tool gone: done
            // A selected piece that was dropped, sold or broken is forgotten. The partner's piece
            // is kept, because it never sits in this player's bags.
            if (_item != null && !p.GetInventory().ContainsItem(_item) &&
                !IsPartner(_item))
            { _item = null; _stat = null; _built = null; }
            // Throttle: while the window is drawn, the signature is compared at most once every
            // 0.25 s of unscaled time, so a paused game still refreshes. For example, a check at
            // 10.00 blocks the next until 10.25.
            if (_built != null && Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.25f;
            // Only a real change in what the window shows costs a full redraw.
            if (Signature(p) != _built) Rebuild();
        }

        /// <summary>
        /// The "Salvage &amp; Reforge" button beside the inventory, shown while the
        /// inventory is open, reforging is on and the player carries a profession
        /// tool. Built once, moved back when it drifts from its spot, its label
        /// following whether the window is open.
        /// </summary>
        private static void OpenButton()
        {
            // Every failed condition below hides the button, and the button is only rebuilt if it
            // was never made.
            var gui = InventoryGui.instance;
            var p = Player.m_localPlayer;
            if (gui == null || p == null || UiKit.Canvas == null || !InventoryGui.IsVisible() ||
                !Reforge.Enabled || !ProfessionTools.CarriesAny(p))
            {
                if (_open != null && _open.gameObject.activeSelf)
                    _open.gameObject.SetActive(false);
                return;
            }

            // The pivot at the bottom-right corner means the position set below places the
            // button's bottom-right corner on the spot.
            if (_open == null)
            {
                _open = UiKit.Button(UiKit.Canvas, "Salvage & Reforge", ButtonKind.Secondary,
                    Vector2.zero, Vector2.zero, 240f, delegate
                    {
                        // The button toggles the window. When opening, the inventory's selected
                        // upgrade piece is preselected if Reforge reports one.
                        if (IsOpen) Close(); else Open(Reforge.SelectedUpgradeItem(InventoryGui.instance));
                    });
                _open.name = "ValheimMMO_ReforgeButton";
                ((RectTransform)_open.transform).pivot = new Vector2(1f, 0f);
            }
            // SetActive is called only when the state actually differs.
            if (!_open.gameObject.activeSelf) _open.gameObject.SetActive(true);

            var rt = (RectTransform)_open.transform;
            // The target spot is scaled by the button's world scale, so it matches the canvas
            // scaling.
            var spot = BagTabs.TopRight(gui, rt.lossyScale.y);
            // The button moves only when it is more than about 0.7 units from its spot (squared
            // distance 0.5), so small differences leave the position alone.
            if ((rt.position - spot).sqrMagnitude > 0.5f) rt.position = spot;

            // The label reads "Close reforge" while the window is open. The text is written only
            // when it differs.
            string label = Theme.Caps(IsOpen ? "Close reforge" : "Salvage & Reforge");
            var text = _open.GetComponentInChildren<Text>();
            if (text != null && text.text != label) text.text = label;
        }

        /// <summary>
        /// Builds the left-hand list for the current tab. Tab 3 always gets an empty list because
        /// it draws no gear list. Tab 2 lists socketable items, tab 1 enchantable ones, and tab 0
        /// gear of Uncommon or better. The list is sorted by rarity, highest first, then by item
        /// level, highest first, then by localized name.
        /// </summary>
        private static List<ItemDrop.ItemData> Gear(Player p)
        {
            var gear = p.GetInventory().GetAllItems()
                .Where(i => _tab != 3 &&
                            (_tab == 2 ? Gems.IsSocketable(i)
                             : _tab == 1 ? Enchants.IsEnchantable(i)
                             : Reforge.IsGear(i) && LootRoller.GetRarity(i) >= Rarity.Uncommon))
                .OrderByDescending(i => (int)LootRoller.GetRarity(i))
                .ThenByDescending(LootRoller.ItemLevel)
                .ThenBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .ToList();
            // On the Enchant and Sockets tabs a trade partner's piece sits at
            // the top of the list.
            var pending = Social.TradeServices.PartnerItem();
            // The partner's piece is added only on the Enchant and Sockets tabs. On tab 0, Rebuild
            // then finds the selection missing from the list and clears it.
            if (pending != null && (_tab == 1 || _tab == 2))
                gear.Insert(0, pending);
            // Partner piece first (if added), then the filtered, sorted bag items.
            return gear;
        }

        /// <summary>True for the piece a partner proposed in the open trade.</summary>
        private static bool IsPartner(ItemDrop.ItemData item) =>
            item != null && ReferenceEquals(item, Social.TradeServices.PartnerItem());

        /// <summary>
        /// Joins, with '|', everything the window shows: tab, trade state, selection, gold, each
        /// listed piece's hash with its Reforge signature and worn flag, and the essence and dust
        /// counts. Any difference triggers a rebuild. For example, with no selected piece, no
        /// chosen stats and 250 gold, the middle reads "|0|||250": 0 for the missing item, and
        /// empty fields for the null stats.
        /// </summary>
        private static string Signature(Player p)
        {
            var sb = new StringBuilder();
            sb.Append(_tab).Append('|').Append(Social.TradeClient.Version).Append('|')
              .Append(Social.TradeClient.Pending?.Preview).Append('|')
              .Append(_item?.GetHashCode() ?? 0).Append('|').Append(_stat)
              .Append('|').Append(_enchantStat)
              .Append('|').Append(Gold.Get(p));
            foreach (var g in Gear(p))
                sb.Append('|').Append(g.GetHashCode()).Append(':')
                  .Append(Reforge.Signature(g)).Append(Reforge.IsWorn(g));
            // Essence and dust counts are included because the footer and the action buttons
            // depend on what the player carries.
            foreach (var e in Reforge.Essences.Values) sb.Append('|').Append(Count(p, e.Prefab));
            if (Reforge.Dust != null) sb.Append('|').Append(Count(p, Reforge.Dust.Prefab));
            // The bags and the socket feed the Sockets tab's fitting list and its
            // counts, so changes to either must rebuild the window.
            if (_tab >= 2)
            {
                // Tab 3 reads the family, so it is part of the signature from tab 2 onward too.
                sb.Append('|').Append(_socket).Append('|').Append(_family);
                foreach (var g in Gems.All)
                {
                    int n = Count(p, g.Id);
                    // Only gems the player actually holds are listed, which keeps the string short
                    // when the bags hold few gems.
                    if (n > 0) sb.Append('|').Append(g.Id).Append('=').Append(n);
                }
                // Gemcutting skill changes which recipes and punches are allowed, so a skill-up
                // also redraws.
                sb.Append(Crafting.Skill(p, "Gemcutting"));
            }
            return sb.ToString();
        }

        /// <summary>How many of a recipe input the player carries, by prefab.</summary>
        private static int Count(Player p, string prefab)
        {
            var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go == null ? 0
                : p.GetInventory().CountItems(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        /// <summary>Whether actions check for a crafting station: not when opened anywhere.</summary>
        private static bool CheckStation => !_anywhere;

        /// <summary>
        /// The signature is stored before drawing. If the tab is forced back below or the selection
        /// is dropped, the stored string no longer matches, and the next check redraws once more
        /// with the settled state.
        /// </summary>
        private static void Rebuild()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            _built = Signature(p);
            ItemTooltip.Hide();
            // Gem tabs cannot stay open while gems are inactive.
            if (!Gems.Active && _tab >= 2) _tab = 0;
            if (_tab == 3)
                _win.SetTitle("Gemcutting", "Cut gems from Rough Gems and ore, or combine three of one grade into the next.");
            else if (_tab == 2)
                _win.SetTitle("Sockets", "Set gems in your gear. Setting a gem binds a tradable piece to you; a Gemcutter can take gems out for a fee.");
            else if (_tab == 1)
                _win.SetTitle("Enchant", "Give a weapon or armor piece one small enchant. A new enchant replaces the old one.");
            else
                _win.SetTitle("Salvage & Reforge", "Break gear into essences, or spend them to reforge a stat. Epics can be reforged, never upgraded.");
            // Choosing a tab clears the chosen stat, enchant and socket, because they belong to
            // the old tab, then redraws at once.
            _win.SetTabs(Gems.Active
                    ? new[] { "Salvage & Reforge", "Enchant", "Sockets", "Gemcutting" }
                    : new[] { "Salvage & Reforge", "Enchant" },
                _tab, i => { _tab = i; _stat = null; _enchantStat = null; _socket = -1; _built = null; Rebuild(); });

            // A fresh footer and content area are made on every rebuild, and the calls below fill
            // them.
            _win.NewFooter();
            var content = _win.NewContent();
            float h = _win.ContentHeight;

            // The Gemcutting tab has its own recipe layout; the other tabs share
            // the gear list and its detail panel.
            if (_tab == 3)
            {
                // Gemcutting draws families and recipes instead of the gear list.
                GemcuttingLayout(content, h, p);
            }
            else
            {
                var gear = Gear(p);
                // A selection that does not belong in this tab's list is dropped. For example, a
                // Common piece chosen on Enchant is cleared on switching to Salvage & Reforge,
                // which lists only Uncommon and better.
                if (_item != null && !gear.Contains(_item)) { _item = null; _stat = null; }

                var left = UiKit.Box("Gear", content, 0f, 0f, ListW, h);
                UiKit.Inset(left);
                var listRoot = UiKit.Stretch("Inner", left, 8f, 8f, 4f, 8f);
                var clist = UiKit.ScrollView(listRoot, out _);
                var flow = new Flow(clist, 0f, 0f, 6f);
                foreach (var g in gear) GearRow(flow, g);
                if (gear.Count == 0)
                    flow.Note(_tab == 2 ? "No gear that can hold gems in your bags."
                        : _tab == 1 ? "No weapons or armor in your bags."
                        : "No Uncommon or better gear in your bags.", 60f, TextAnchor.MiddleCenter);
                // The scroll content is sized to the height the flow reached.
                UiKit.SetScrollHeight(clist, flow.Y);

                // The detail panel fills the rest of the width.
                const float listW = ListW + 16f;
                var right = UiKit.Box("Detail", content, listW, 0f, _win.ContentWidth - listW, h);
                UiKit.Inset(right);
                var dRoot = UiKit.Stretch("Inner", right, 16f, 10f, 6f, 10f);
                var cdet = UiKit.ScrollView(dRoot, out _);
                var d = new Flow(cdet, 0f, 0f, 10f);
                // Which view is used: the partner's piece on Enchant or Sockets gets the
                // trade-service views, and everything else gets the player's own tab view.
                if (_item == null) d.Note("Choose an item on the left.", 60f, TextAnchor.MiddleCenter);
                else if (_tab == 1 && IsPartner(_item)) ServiceEnchant(d, p, _item);
                else if (_tab == 2 && IsPartner(_item)) ServiceSockets(d, p, _item);
                else if (_tab == 1) EnchantDetail(d, p, _item);
                else if (_tab == 2) SocketsDetail(d, p, _item);
                else Detail(d, p, _item);
                // 10 extra units keep the last element clear of the scroll edge.
                UiKit.SetScrollHeight(cdet, d.Y + 10f);
            }

            _win.FooterButton("Close", ButtonKind.Secondary, Close);
            // Footer reagents: each essence in ascending rarity, as "count name" in its own
            // colour, followed by dust when one is defined.
            var reagents = Reforge.Essences.Values.OrderBy(e => (int)e.Rarity)
                .Select(e => $"<color={e.Color}>{Count(p, e.Prefab)} {e.Name}</color>")
                .Concat(Reforge.Dust != null
                    ? new[] { $"<color={Reforge.Dust.Color}>{Count(p, Reforge.Dust.Prefab)} {Reforge.Dust.Name}</color>" }
                    : new string[0]).ToArray();
            // Gold comes first, then the reagents, separated by wider gaps.
            _win.FooterText(Theme.GoldText(Gold.Get(p)) + "    " + string.Join("   ", reagents));
        }

        /// <summary>
        /// One clickable row per listed piece. The row is highlighted when it is the current
        /// selection.
        /// </summary>
        private static void GearRow(Flow flow, ItemDrop.ItemData item)
        {
            var row = flow.Row(RowH, item == _item, delegate { Select(item); });
            // The tooltip reads the captured piece when it is shown.
            ItemTooltip.Attach(row.gameObject, () => item);

            var slot = UiKit.Slot(row, 40f, item.GetIcon());
            UiKit.PlaceInRow(slot.Root, 6f, 40f, 40f);
            var rarity = LootRoller.GetRarity(item);
            // The slot frame takes the rarity's colour and its numeric rank.
            UiKit.SetRarity(slot, Theme.Rarity(rarity), (int)rarity);

            UiKit.RowText(row, ItemCodec.DisplayName(item), TextStyle.Small,
                x: 54f, width: 270f, height: 18f, y: 9f);
            // The caption line starts with the partner's name when the piece is in the trade. Then
            // come the item level, the worn and soulbound flags and the current enchant, each
            // joined with three spaces.
            string sub = (IsPartner(item)
                          ? Theme.Tint(Social.TradeClient.View?.Partner + "'s, in the trade", Theme.HexInfo)
                          + "   "
                          : "") +
                string.Format("Item level {0}", LootRoller.ItemLevel(item)) +
                         (Reforge.IsWorn(item) ? "   worn" : "") +
                         (Binding.IsSoulbound(item) ? "   soulbound" : "") +
                         (Enchants.TryGet(item, out var es, out var ev)
                             ? "   " + Theme.Tint(Enchants.Text(es, ev), "#c8a2ff") : "");
            UiKit.RowText(row, sub, TextStyle.Caption, x: 54f, width: 270f,
                color: Theme.TextDim, height: 16f, y: -10f);
        }

        /// <summary>
        /// Rounds to a whole number and adds a percent sign for percentage stats. For example, 12.4
        /// of a flat stat shows "+12 Label", and 5 of a percent stat "+5% Label".
        /// </summary>
        private static string StatText(StatType s, float v) =>
            $"+{v:0}{(StatSheet.IsPercent(s) ? "%" : "")} {StatSheet.Label(s)}";

        /// <summary>Red text for why a button is disabled.</summary>
        private static string Reason(string why) => Theme.Tint(why, Theme.HexBad);

        /// <summary>
        /// The Salvage &amp; Reforge view: reroll, raise and salvage sections. A legendary shows
        /// only the fixed reroll rows and a note.
        /// </summary>
        private static void Detail(Flow d, Player p, ItemDrop.ItemData item)
        {
            var rarity = LootRoller.GetRarity(item);
            bool leg = rarity == Rarity.Legendary;

            d.Header(Localization.instance.Localize(item.m_shared.m_name),
                string.Format("Item level {0}", LootRoller.ItemLevel(item)));
            // The role label comes from the first source that has one: legendary, then named item,
            // then the generic item role.
            string role = Legendaries.RoleLabel(item) ?? NamedItems.RoleLabel(item) ??
                          ItemRoles.Label(item);
            d.Text($"<color={LootRoller.RarityColor(rarity)}>{rarity}</color>   {role}   " +
                   $"{Reforge.ProfessionOf(item)}" +
                   (Binding.IsSoulbound(item) ? "   Soulbound" : ""),
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 6f);

            // Reroll, one button per stat the piece has.
            var cost = Reforge.RerollCost(item);
            // The cost is hidden for legendaries, since they cannot be rerolled.
            d.Header("Reroll a stat", leg ? null : cost.Text());
            // The locked main stat keeps its row but gets no click action and no Choose button.
            var keep = Reforge.LockedStat(item);
            foreach (var s in Reforge.StatsOn(item))
            {
                var stat = s;
                var row = d.Row(34f, _stat == s,
                    leg || s == keep ? (Action)null : delegate { _stat = stat; _built = null; });
                UiKit.RowText(row, StatText(s, LootRoller.GetItemStat(item, s)),
                    TextStyle.Body, x: 12f, width: 300f,
                    color: new Color(0.5f, 0.83f, 1f));
                if (leg)
                    UiKit.RowText(row, "fixed", TextStyle.Caption, 12f, 160f, Theme.TextMuted, true);
                else if (s == keep)
                    UiKit.RowText(row, "main stat (locked)", TextStyle.Caption, 12f, 160f, Theme.TextMuted, true);
                else
                    UiKit.RowButton(row, "Choose", 6f, 96f, delegate
                    {
                        _stat = stat; _built = null;
                    }, kind: _stat == s ? ButtonKind.Secondary : ButtonKind.Ghost);
            }
            if (leg)
                d.Note("A legendary's stats and effect are fixed: it can't be reforged, raised or salvaged.", 30f);
            else if (_stat is StatType chosen &&
                     LootRoller.GetItemStat(item, chosen) > 0f)
            {
                // The possible results for this stat. An empty result prints "nothing" instead of
                // an empty list.
                var outcomes = Reforge.RerollOutcomes(item, chosen);
                string list = outcomes.Count == 0
                    ? "nothing (no other stat fits)"
                    : string.Join(", ", outcomes.Select(o => StatText(o.Key, o.Value)).ToArray());
                d.Text(StatText(chosen, LootRoller.GetItemStat(item, chosen)) +
                    " becomes one of: <color=#7fd4ff>" + list +
                    "</color>  (random, same budget)",
                    TextStyle.Small, color: Theme.Text, height: 42f, gap: 6f);
                // Null means allowed. Otherwise the text explains why the button is disabled.
                string why = Reforge.CanReroll(p, item, chosen, CheckStation);
                var go = d.Strip(40f, 10f);
                var b = UiKit.Button(go, "Reroll " + StatSheet.Label(chosen),
                    ButtonKind.Primary, () => DoReroll(p, item, chosen), enabled: why == null, width: 260f);
                // The button is anchored middle-left at its own size. The 272 offset for the
                // reason text leaves the 260-wide button plus a 12-unit gap.
                UiKit.Place((RectTransform)b.transform, new Vector2(0f, 0.5f), Vector2.zero, b.transform.GetComponent<RectTransform>().sizeDelta, new Vector2(0f, 0.5f));
                if (why != null) UiKit.Fill(UiKit.Stretch("Why", go, 272f, 0f, 0f, 0f), Reason(why), TextStyle.Small);
            }
            else d.Note("Choose a stat to see what it can become.", 26f);

            // Raise to Rare, Uncommon only.
            if (!leg)
            {
                d.Header("Raise to Rare",
                    rarity == Rarity.Uncommon ? Reforge.RaiseCost(item).Text() : null);
                // Only Uncommon pieces get a raise button. Rare and Epic pieces get the note below
                // instead.
                if (rarity == Rarity.Uncommon)
                {
                    var to = Reforge.RaiseCandidates(item);
                    // The preview adds 2 item levels. For example, level 10 reads "10 -> 12".
                    d.Text(string.Format("Item level {0} -> {1}, the Rare budget and a third stat, one of: <color=#7fd4ff>{2}</color>",
                        LootRoller.ItemLevel(item), LootRoller.ItemLevel(item) + 2,
                        string.Join(", ", to.Select(StatSheet.Label).ToArray())),
                        TextStyle.Small, color: Theme.Text, height: 42f, gap: 6f);
                    string why = Reforge.CanRaise(p, item, CheckStation);
                    var go = d.Strip(40f, 10f);
                    var b = UiKit.Button(go, "Raise to Rare", ButtonKind.Primary,
                        () => DoRaise(p, item), enabled: why == null, width: 260f);
                    UiKit.Place((RectTransform)b.transform, new Vector2(0f, 0.5f), Vector2.zero, b.transform.GetComponent<RectTransform>().sizeDelta, new Vector2(0f, 0.5f));
                    if (why != null) UiKit.Fill(UiKit.Stretch("Why", go, 272f, 0f, 0f, 0f), Reason(why), TextStyle.Small);
                }
                else
                    d.Note(rarity >= Rarity.Epic
                        ? "Epic gear can't be upgraded; reforge its stats instead."
                        : "Rare gear can't be raised: Epics only drop from creatures, dungeons and raids.", 30f);
            }

            // Legendaries never show a salvage section, so AskSalvage is never reached for them
            // from here.
            if (!leg)
            {
                d.Header("Salvage");
                var it = Reforge.SalvageYield(item, p);
                float extraChance = Enchants.ExtraEssenceChance(p);
                // The bonus note appears only when the player has a chance above zero and the
                // piece is Uncommon or better. A chance of 0.15 reads "15%".
                string extra = extraChance > 0f && LootRoller.GetRarity(item) >= Rarity.Uncommon
                    ? string.Format("  (Enchanting: {0:0}% chance of one more essence)", extraChance * 100f) : "";
                d.Text("Breaks into: <color=#ffd47a>" +
                    (it.Count == 0 ? "nothing" : string.Join(", ",
                        it.Select(g => $"{g.Value} {Reforge.ItemName(g.Key)}").ToArray())) + "</color>" +
                    extra,
                    TextStyle.Small, color: Theme.Text, height: 42f, gap: 6f);
                // The reason offset 212 is the 200-wide Salvage button plus a 12-unit gap.
                string why = Reforge.CanSalvage(p, item, CheckStation);
                var go = d.Strip(40f, 10f);
                var b = UiKit.Button(go, "Salvage", ButtonKind.Danger,
                    () => AskSalvage(p, item), enabled: why == null, width: 200f);
                UiKit.Place((RectTransform)b.transform, new Vector2(0f, 0.5f), Vector2.zero, b.transform.GetComponent<RectTransform>().sizeDelta, new Vector2(0f, 0.5f));
                if (why != null) UiKit.Fill(UiKit.Stretch("Why", go, 212f, 0f, 0f, 0f), Reason(why), TextStyle.Small);
            }
        }

        // ---- enchanting: one small rolled stat per weapon or armor piece ----

        /// <summary>The enchant tab: one small rolled stat per weapon or armor piece, bought with materials.</summary>
        private static void EnchantDetail(Flow d, Player p, ItemDrop.ItemData item)
        {
            // The enchant view: the current enchant, one row per available enchant, then a preview
            // and button for the chosen one.
            var rarity = LootRoller.GetRarity(item);
            d.Header(Localization.instance.Localize(item.m_shared.m_name),
                string.Format("Item level {0}", LootRoller.ItemLevel(item)));
            d.Text($"<color={LootRoller.RarityColor(rarity)}>{rarity}</color>   " +
                   (Legendaries.RoleLabel(item) ?? NamedItems.RoleLabel(item) ?? ItemRoles.Label(item)) +
                   (Binding.IsSoulbound(item) ? "   Soulbound" : ""),
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 6f);
            bool has = Enchants.TryGet(item, out var es, out var ev);
            d.Header("Current enchant", null);
            d.Text(has ? Theme.Tint(Enchants.Text(es, ev), "#c8a2ff") : "None", TextStyle.Body,
                Theme.Text, TextAnchor.MiddleLeft, 24f, 6f);

            // Non-enchantable pieces stop after showing their current enchant. Legendaries get
            // their own reason.
            if (!Enchants.IsEnchantable(item))
            {
                d.Note(Legendaries.IsLegendary(item)
                    ? "A legendary's stats are fixed: it can't be enchanted."
                    : "Only weapons and armor can be enchanted.", 30f);
                return;
            }

            var cost = Enchants.Cost(p, item);
            d.Header("Choose an enchant", cost.Text());
            foreach (var s in Enchants.Options(item))
            {
                var stat = s; int value = Enchants.ValueFor(item, s);
                // The row and its Choose button do the same thing: set the previewed enchant and
                // redraw.
                var row = d.Row(34f, _enchantStat == s, () => { _enchantStat = stat; _built = null; });
                UiKit.RowText(row, Enchants.Text(s, value), TextStyle.Body, x: 12f,
                    width: 300f, color: new Color(0.78f, 0.64f, 1f));
                UiKit.RowButton(row, "Choose", 6f, 96f,
                    () => { _enchantStat = stat; _built = null; },
                    kind: _enchantStat == s ? ButtonKind.Secondary : ButtonKind.Ghost);
            }

            // The preview appears only when the chosen enchant is still among this piece's
            // options, so a choice carried over from another piece shows the note instead.
            if (_enchantStat is StatType re && Enchants.Options(item).Contains(re))
            {
                var stat = re;
                int value = Enchants.ValueFor(item, stat);
                // BudgetShare is shown as a whole percent, for example 0.05 as "5%". When the
                // piece already has an enchant, the text names the one that will be replaced.
                d.Text(string.Format("Worth about {0:0}% of the item's stat budget (never less than 1). ", Enchants.BudgetShare * 100f) +
                       (has ? "Replaces " + Enchants.Text(es, ev) + "." : ""),
                    TextStyle.Small, color: Theme.Text, height: 42f, gap: 6f);
                string why = Enchants.CanEnchant(p, item, stat, CheckStation);
                var go = d.Strip(40f, 10f);
                var b = UiKit.Button(go, "Enchant: " + Enchants.Text(stat, value),
                    ButtonKind.Primary, () => DoEnchant(p, item, stat), why == null, width: 320f);
                UiKit.Place((RectTransform)b.transform, new Vector2(0f, 0.5f), Vector2.zero, b.transform.GetComponent<RectTransform>().sizeDelta, new Vector2(0f, 0.5f));
                if (why != null) UiKit.Fill(UiKit.Stretch("Why", go, 332f, 0f, 0f, 0f), Reason(why), TextStyle.Small);
            }
            else
                d.Note(string.Format("Choose an enchant. Needs Enchanting {0} for this item.", Enchants.RequiredSkill(item)), 26f);
        }

        /// <summary>
        /// Null from Enchants.DoEnchant means done, with the rolled value reported back. Anything
        /// else is shown as a red toast and nothing is redrawn.
        /// </summary>
        private static void DoEnchant(Player p, ItemDrop.ItemData item, StatType stat)
        {
            string why = Enchants.DoEnchant(p, item, stat, out int value, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _built = null;
            Toast.Show(ItemCodec.DisplayName(item) + " enchanted: " + Enchants.Text(stat, value), Theme.Good);
        }

        /// <summary>The gem's effect as a shared state would store it: a stat line, or a named effect's own text.</summary>
        private static string GemText(GemDef g, ItemDrop.ItemData item)
        {
            // Stat gems list each stat they give on this piece. Named-effect gems show that
            // effect's text, or nothing if the effect is unknown.
            if (!g.IsMeta)
                return string.Join(", ", Gems.StatsOf(g, item)
                    .Select(kv => Enchants.Text(kv.Key, kv.Value)).ToArray());
            return ItemEffects.Get(g.EffectId)?.Text ?? "";
        }

        /// <summary>A colour from its hex code, or the plain text colour if it does not parse.</summary>
        private static Color ColorOf(string hex) =>
            ColorUtility.TryParseHtmlString(hex, out var c) ? c : Theme.Text;

        // ---- sockets ----

        /// <summary>The Sockets tab: a piece's sockets, what sits in each, and gems from your bags that fit it.</summary>
        private static void SocketsDetail(Flow d, Player p, ItemDrop.ItemData item)
        {
            // The sockets view: punch section, socket rows, then the gems that fit the chosen
            // socket and a summary of worn gems.
            var rarity = LootRoller.GetRarity(item);
            d.Header(Localization.instance.Localize(item.m_shared.m_name),
                string.Format("Item level {0}", LootRoller.ItemLevel(item)));
            d.Text($"<color={LootRoller.RarityColor(rarity)}>{rarity}</color>   " +
                   (Legendaries.RoleLabel(item) ?? NamedItems.RoleLabel(item) ?? ItemRoles.Label(item)) +
                   (Binding.IsSoulbound(item) ? "   Soulbound" : ""),
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 6f);
            // The punch section is drawn first, so a Jeweler sees it even on pieces with no
            // sockets yet.
            PunchSection(d, p, item, false);
            if (!Gems.TryRead(item, out var sockets) || sockets.Length == 0)
            {
                d.Note("This piece has no sockets. Sockets are rolled with the gear: Rare and Epic pieces have them most often.", 40f);
                return;
            }
            // Pieces that bind on equip warn that setting a gem binds them.
            d.Header("Sockets",
                     Binding.WillBindOnEquip(item) ? "Setting a gem binds this piece to you" : null);

            string note = null;
            for (int i = 0; i < sockets.Length; i++)
            {
                int slot = i;
                var gem = Gems.Find(sockets[i]);
                var row = d.Row(40f, _socket == i, () => { _socket = slot; _built = null; });
                // Empty sockets only offer Choose. Filled ones show the gem, its effect, Extract
                // with its fee, and Replace.
                if (gem == null)
                {
                    UiKit.RowText(row, "Empty socket", TextStyle.Body,
                        x: 12f, width: 300f, color: Theme.TextMuted);
                    UiKit.RowButton(row, "Choose", 6f, 96f,
                        () => { _socket = slot; _built = null; },
                        kind: _socket == i ? ButtonKind.Secondary : ButtonKind.Ghost);
                    continue;
                }
                UiKit.RowText(row, gem.Name, TextStyle.Body, x: 12f, width: 330f,
                    color: ColorOf(Gems.ColourHex(gem.Colour)), height: 18f, y: 8f);
                UiKit.RowText(row, GemText(gem, item), TextStyle.Caption, x: 12f, width: 330f,
                    color: Theme.TextDim, height: 16f, y: -9f);
                // A socket whose extraction is refused keeps its Extract button disabled. The last
                // refusal found is shown once under the list.
                string out_ = Gems.CheckExtract(p, item, slot, CheckStation);
                if (out_ != null) note = out_;
                UiKit.RowButton(row, "Extract", 6f, 96f,
                    () => DoExtract(p, item, slot), enabled: out_ == null, kind: ButtonKind.Danger);
                UiKit.RowText(row, Economy.Format(Gems.ExtractFee(gem, p)), TextStyle.Caption,
                    110f, 150f, Theme.TextDim, true);
                UiKit.RowButton(row, "Replace", 220f, 96f,
                    () => { _socket = slot; _built = null; },
                    kind: _socket == i ? ButtonKind.Secondary : ButtonKind.Ghost);
            }
            if (note != null) d.Note(note, 26f);

            // The fitting list appears only for a socket index that exists on this piece.
            if (_socket >= 0 && _socket < sockets.Length)
            {
                var current = Gems.Find(sockets[_socket]);
                d.Header("Gems that fit",
                    current != null ? "Replaces " + current.Name + ": it is destroyed" : null);
                var fit = Gems.FittingInBags(p, item);
                if (fit.Count == 0)
                    d.Note("None of the gems in your bags fit this piece.", 30f);
                foreach (var kv in fit)
                {
                    var g = kv.Key;
                    var row = d.Row(40f, false);
                    UiKit.RowText(row, $"{g.Name}  x{kv.Value}", TextStyle.Body, x: 12f,
                        width: 330f, color: ColorOf(Gems.ColourHex(g.Colour)),
                        height: 18f, y: 8f);
                    UiKit.RowText(row, GemText(g, item), TextStyle.Caption, x: 12f, width: 330f,
                        color: Theme.TextDim, height: 16f, y: -9f);
                    UiKit.RowButton(row, current != null ? "Replace" : "Set", 6f, 96f,
                        () => AskSocket(p, item, _socket, g.Id), kind: ButtonKind.Primary);
                }
            }
            else d.Note("Choose a socket to see the gems that fit.", 26f);

            var worn = Gems.WornSummary(p);
            if (worn != null) d.Text(worn, TextStyle.Small, color: Theme.TextDim, height: 44f, gap: 6f);
        }

        /// <summary>
        /// Setting into an empty socket happens at once. An occupied socket first asks for
        /// confirmation, because the old gem is destroyed.
        /// </summary>
        private static void AskSocket(Player p, ItemDrop.ItemData item, int slot, string gemId)
        {
            var old = Gems.TryRead(item, out var sockets) && slot < sockets.Length
                ? Gems.Find(sockets[slot]) : null;
            if (old == null) { DoSocket(p, item, slot, gemId); return; }
            ConfirmDialog.Show("Replace a gem",
                "Set " + Gems.Find(gemId).Name + " in place of " + old.Name + "? " + old.Name +
                " is destroyed for good (a Gemcutter can take it out whole instead).",
                "Replace", () => DoSocket(p, item, slot, gemId));
        }

        private static void DoSocket(Player p, ItemDrop.ItemData item, int slot, string gemId)
        {
            string why = Gems.DoSocket(p, item, slot, gemId, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            // After a successful set, no socket is chosen and the fitting list closes.
            _socket = -1; _built = null;
            Toast.Show(Gems.Find(gemId).Name + " set in " + ItemCodec.DisplayName(item), Theme.Good);
        }

        private static void DoExtract(Player p, ItemDrop.ItemData item, int slot)
        {
            // The gem's name is read before the extraction changes the socket, for use in the
            // toast. It is null when the slot holds no known gem.
            string name = Gems.Find(Gems.TryRead(item, out var s) && slot < s.Length ? s[slot] : "")?.Name;
            string why = Gems.DoExtract(p, item, slot, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _built = null;
            Toast.Show(name + " taken out", Theme.Good);
        }

        /// <summary>
        /// The prismatic socket's section: the punches a Jeweler can use on this
        /// piece, or why there is no button.
        /// </summary>
        private static void PunchSection(Flow d, Player p, ItemDrop.ItemData item, bool partner)
        {
            // Only pieces with a jewelry slot get this section, and only while gems are active.
            if (SocketPunch.SlotOf(item) == JewelryKind.None || !Gems.Active) return;
            bool jeweler = Specializations.CurrentOf(p.m_customData, "Gemcutting") == SocketPunch.Spec;
            // A piece that already has its added socket shows just that note.
            if (SocketPunch.Added(item) > 0)
            {
                d.Note("This piece has its added prismatic socket.", 26f);
                return;
            }
            if (!jeweler)
            {
                // A non-Jeweler sees the hint only on their own pieces. On a partner's piece the
                // section stays empty.
                if (!partner) d.Note("A Jeweler (Gemcutting specialization) can punch one prismatic socket into this piece.", 30f);
                return;
            }
            d.Header("Add a prismatic socket",
                Binding.WillBindOnEquip(item) ? "Binds a Bind on Equip piece to its owner" : null);
            var punches = SocketPunch.FittingInBags(p, item);
            if (punches.Count == 0)
            {
                // With no fitting punch in the bags: if punches for this slot exist and none of
                // them fits, the highest-tier punch's reason is shown. Otherwise the player is
                // told which punch to craft.
                var inSlot = SocketPunch.Items.Where(x => x.Def.Slot == SocketPunch.SlotOf(item))
                    .OrderByDescending(x => x.Tier.Tier).ToList();
                string why = inSlot.Count == 0 || inSlot.Any(x => SocketPunch.FitReason(item, x) == null)
                    ? null : SocketPunch.FitReason(item, inSlot[0]);
                d.Note(why ?? "You have no punch that fits: craft a " +
                    (SocketPunch.Kinds.FirstOrDefault(k => k.Slot == SocketPunch.SlotOf(item))?.Name ?? "socket punch") + " on the Gemcutting tab.", 30f);
                return;
            }
            foreach (var punch in punches)
            {
                var row = d.Row(40f, false);
                UiKit.RowText(row, punch.Name, TextStyle.Body, x: 12f, width: 330f,
                    color: ColorOf("#e9d8ff"), height: 18f, y: 8f);
                UiKit.RowText(row, $"Up to {punch.Tier.Zone} gear   Gemcutting {punch.Tier.Skill}",
                    TextStyle.Caption, x: 12f, width: 330f,
                    color: Theme.TextDim, height: 16f, y: -9f);
                // On the partner's piece the server-side plan is checked and the punch is proposed
                // in the trade. On the player's own piece it is punched directly.
                if (partner)
                {
                    string why = Social.TradeServices.ClientPlan(new Social.TradeServices.Request
                        { Kind = "ADD_SOCKET", PunchId = punch.Prefab },
                        out _);
                    UiKit.RowButton(row, "Propose", 6f, 110f,
                        () => Propose(new Social.TradeServices.Request
                            { Kind = "ADD_SOCKET", PunchId = punch.Prefab }),
                        enabled: why == null, kind: ButtonKind.Primary);
                    // Each refusal goes in a note under its punch row.
                    if (why != null) d.Note(why, 24f);
                }
                else
                {
                    string why = SocketPunch.CanPunch(p, item, punch, CheckStation);
                    UiKit.RowButton(row, "Punch", 6f, 110f, () => DoPunch(p, item, punch),
                                       enabled: why == null, kind: ButtonKind.Primary);
                    if (why != null) d.Note(why, 24f);
                }
            }
        }

        private static void DoPunch(Player p, ItemDrop.ItemData item, SocketPunch.PunchItem punch)
        {
            string why = SocketPunch.DoPunch(p, item, punch, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _built = null;
            Toast.Show("A prismatic socket added to " + ItemCodec.DisplayName(item), Theme.Good);
        }

        /// <summary>
        /// Proposes a service in the open trade; it is done once both players
        /// press Trade.
        /// </summary>
        private static void Propose(Social.TradeServices.Request r)
        {
            // Null means the proposal is recorded in the trade. Any refusal is shown as a red
            // toast.
            string why = Social.TradeClient.ProposeService(r);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _built = null;
            Toast.Show("Proposed in the trade: both of you press Trade to have it done.", Theme.Good);
        }

        /// <summary>
        /// When the player has a proposal waiting, shows its preview with a Withdraw button that
        /// clears it.
        /// </summary>
        private static void PendingLine(Flow d)
        {
            var pending = Social.TradeClient.Pending;
            if (pending == null) return;
            var go = d.Strip(40f, 10f);
            var undo = UiKit.Button(go, "Withdraw", ButtonKind.Secondary,
                () => { Social.TradeClient.ClearPending(); _built = null; }, width: 160f);
            UiKit.Place((RectTransform)undo.transform, new Vector2(0f, 0.5f), Vector2.zero,
                undo.transform.GetComponent<RectTransform>().sizeDelta, new Vector2(0f, 0.5f));
            UiKit.Fill(UiKit.Stretch("Pending", go, 172f, 0f, 0f, 0f),
                Theme.Tint(pending.Preview, Theme.HexGood), TextStyle.Small);
        }

        /// <summary>A partner's item is named and marked so it cannot pass for yours.</summary>
        private static void ServiceHeader(Flow d, ItemDrop.ItemData item)
        {
            var rarity = LootRoller.GetRarity(item);
            d.Header(Localization.instance.Localize(item.m_shared.m_name),
                     string.Format("Item level {0}", LootRoller.ItemLevel(item)));
            // The partner's name and the trade slot are spelled out, so the piece is never
            // mistaken for the player's own.
            d.Text($"<color={LootRoller.RarityColor(rarity)}>{rarity}</color>   " +
                   Theme.Tint(Social.TradeClient.View?.Partner + "'s item, in the trade's Will not be traded slot", Theme.HexInfo) +
                   (Binding.IsSoulbound(item) ? "   Soulbound" : ""),
                TextStyle.Small, Theme.TextDim, TextAnchor.MiddleLeft, 22f, 6f);
            d.Text("You pay the materials from your bags when you both press Trade; the item never leaves its owner. Any change resets both Trade buttons.",
                TextStyle.Caption, Theme.TextMuted, height: 34f, gap: 6f);
            PendingLine(d);
        }

        /// <summary>
        /// Enchant proposals for the partner's piece. Each option is checked against the trade
        /// plan, and its Propose button is enabled only when the plan allows it.
        /// </summary>
        private static void ServiceEnchant(Flow d, Player p, ItemDrop.ItemData item)
        {
            ServiceHeader(d, item);
            bool has = Enchants.TryGet(item, out var es, out var ev);
            d.Header("Current enchant", null);
            d.Text(has ? Theme.Tint(Enchants.Text(es, ev), "#c8a2ff") : "None", TextStyle.Body,
                Theme.Text, TextAnchor.MiddleLeft, 24f, 6f);
            if (!Enchants.IsEnchantable(item))
            {
                d.Note("Only weapons and armor can be enchanted.", 30f);
                return;
            }
            // The cost is asked for without a player.
            var cost = Enchants.Cost(null, item);
            d.Header("Enchant it", cost.Text());
            foreach (var s in Enchants.Options(item))
            {
                var stat = s;
                var why = Social.TradeServices.ClientPlan(new Social.TradeServices.Request
                    { Kind = "ENCHANT", Stat = s.ToString() }, out _);
                var row = d.Row(34f, false);
                UiKit.RowText(row, Enchants.Text(s, Enchants.ValueFor(item, s)), TextStyle.Body,
                    x: 12f, width: 300f, color: new Color(0.78f, 0.64f, 1f));
                UiKit.RowButton(row, "Propose", 6f, 110f,
                    () => Propose(new Social.TradeServices.Request
                        { Kind = "ENCHANT", Stat = stat.ToString() }),
                    enabled: why == null, kind: ButtonKind.Primary);
            }
            // The first option is planned once more so a general refusal, if any, shows once below
            // the list. A piece with no options plans with a null stat.
            string again = Social.TradeServices.ClientPlan(new Social.TradeServices.Request
                { Kind = "ENCHANT",
                  Stat = Enchants.Options(item).Select(x => x.ToString()).FirstOrDefault() },
                out _);
            if (again != null) d.Note(again, 26f);
        }

        /// <summary>
        /// Socket proposals for the partner's piece: extract from filled sockets, set the player's
        /// gems into a chosen empty one.
        /// </summary>
        private static void ServiceSockets(Flow d, Player p, ItemDrop.ItemData item)
        {
            ServiceHeader(d, item);
            PunchSection(d, p, item, true);
            if (!Gems.TryRead(item, out var sockets) || sockets.Length == 0)
            {
                d.Note("This piece has no sockets.", 30f);
                return;
            }
            d.Header("Sockets", null);
            for (int i = 0; i < sockets.Length; i++)
            {
                int slot = i;
                var gem = Gems.Find(sockets[i]);
                // Only empty sockets can be chosen, because filled ones offer Extract only.
                var row = d.Row(40f, _socket == i,
                    gem == null ? delegate { _socket = slot; _built = null; } : (System.Action)null);
                // A socket whose index matches the piece's "ValheimMMO.Punch" entry is labelled
                // and coloured as the prismatic socket.
                bool barren = item.m_customData.TryGetValue("ValheimMMO.Punch", out var pv)
                              && pv == i.ToString();
                if (gem == null)
                {
                    UiKit.RowText(row, barren ? "Empty prismatic socket" : "Empty socket",
                        TextStyle.Body, x: 12f, width: 300f,
                        color: barren ? ColorOf("#e9d8ff") : Theme.TextMuted);
                    UiKit.RowButton(row, "Choose", 6f, 96f,
                        () => { _socket = slot; _built = null; },
                        kind: _socket == i ? ButtonKind.Secondary : ButtonKind.Ghost);
                    continue;
                }
                var pr = new Social.TradeServices.Request
                    { Kind = "EXTRACT_GEM", Slot = slot };
                string why = Social.TradeServices.ClientPlan(pr, out _);
                UiKit.RowText(row, gem.Name, TextStyle.Body, x: 12f, width: 330f,
                    color: ColorOf(Gems.ColourHex(gem.Colour)), height: 18f, y: 8f);
                // The fee is asked for without a player. The text says the proposing player pays
                // it and the gem goes back to the owner.
                UiKit.RowText(row, GemText(gem, item) + $"   fee {Economy.Format(Gems.ExtractFee(gem, null))} (you pay; the gem goes to its owner)", TextStyle.Caption,
                    x: 12f, width: 520f, color: Theme.TextDim, height: 16f, y: -9f);
                UiKit.RowButton(row, "Extract", 6f, 110f, () => Propose(pr),
                    enabled: why == null, kind: ButtonKind.Danger);
                if (why != null) d.Note(why, 24f);
            }
            // Gems are offered only for a chosen socket that exists and is empty (null or empty
            // string).
            bool empty = _socket >= 0 && _socket < sockets.Length &&
                         string.IsNullOrEmpty(sockets[_socket]);
            if (!empty)
            {
                d.Note("Choose an empty socket to set one of your gems in it.", 26f);
                return;
            }
            d.Header("Your gems that fit", null);
            var fit = Gems.FittingInBags(p, item);
            if (fit.Count == 0) d.Note("None of the gems in your bags fit this piece.", 30f);
            foreach (var kv in fit)
            {
                var g = kv.Key;
                var pr = new Social.TradeServices.Request
                    { Kind = "SET_GEM", GemId = g.Id, Slot = _socket };
                string why = Social.TradeServices.ClientPlan(pr, out _);
                var row = d.Row(40f, false);
                UiKit.RowText(row, $"{g.Name}  x{kv.Value}", TextStyle.Body, x: 12f,
                    width: 330f, color: ColorOf(Gems.ColourHex(g.Colour)),
                    height: 18f, y: 8f);
                UiKit.RowText(row, GemText(g, item), TextStyle.Caption, x: 12f, width: 330f,
                    color: Theme.TextDim, height: 16f, y: -9f);
                UiKit.RowButton(row, "Propose", 6f, 110f, () => Propose(pr),
                    enabled: why == null, kind: ButtonKind.Primary);
                if (why != null) d.Note(why, 24f);
            }
        }

        /// <summary>
        /// The Gemcutting tab: the gem families on the left, the chosen family's
        /// recipes by tier on the right, then specialization recipes and socket
        /// punches.
        /// </summary>
        private static void GemcuttingLayout(RectTransform root, float h, Player p)
        {
            // The stones on the left, each cutting one stat.
            var left = UiKit.Box("Families", root, 0, 0, ListW, h);
            UiKit.Inset(left);
            var cleft = UiKit.ScrollView(UiKit.Stretch("Inner", left, 8f, 8f, 4f, 8f), out _);
            var fl = new Flow(cleft, 0, 0, 6f);
            // Keeps the family index in range. With 5 families, 7 becomes 4. With none it becomes
            // 0, and the family section below is skipped.
            _family = Mathf.Clamp(_family, 0, Mathf.Max(0, Gems.Families.Count - 1));
            for (int i = 0; i < Gems.Families.Count; i++)
            {
                int idx = i; var f = Gems.Families[i];
                var row = fl.Row(46f, i == _family, delegate { _family = idx; _built = null; });
                UiKit.RowText(row, f.Stone, TextStyle.Body, x: 14f, width: 270f,
                    color: ColorOf(Gems.ColourHex(f.Colour)), height: 18f, y: 8f);
                UiKit.RowText(row, StatSheet.Label(f.Stat) + "   " + f.Colour, TextStyle.Caption,
                    x: 14f, width: 270f, color: Theme.TextDim, height: 16f, y: -9f);
            }
            UiKit.SetScrollHeight(cleft, fl.Y);

            const float listW = ListW + 16f;
            var right = UiKit.Box("Recipes", root, listW, 0, _win.ContentWidth - listW, h);
            UiKit.Inset(right);
            var cright = UiKit.ScrollView(UiKit.Stretch("Inner", right, 16f, 10f, 6f, 10f), out _);
            var d = new Flow(cright, 0, 0, 10f);
            // The recipes are still listed without the profession. Each button shows its own
            // refusal state.
            if (!Crafting.Knows(p, "Gemcutting"))
                d.Note("You need the Gemcutting profession: learn it from a profession trainer.", 40f);
            if (Gems.Families.Count > 0)
            {
                var fam = Gems.Families[_family];
                d.Header(fam.Stone + ": " + StatSheet.Label(fam.Stat), fam.About);
                foreach (var t in Gems.Tiers)
                {
                    d.Header(t.Zone, null);
                    // For each tier, the stat gems of this family's stat at that tier, in
                    // ascending grade.
                    foreach (var r in Gems.Recipes.Where(x => x.Result.IsStat &&
                                                              x.Result.Stat == fam.Stat &&
                                                              x.Result.Tier == t.Index)
                                                     .OrderBy(x => x.Result.Grade))
                        RecipeRow(d, p, r);
                }
            }
            // Recipes tied to a specialization appear only for players who have it.
            var own = Gems.Recipes.Where(r => r.Spec != null &&
                Specializations.Has(p, r.Spec)).ToList();
            if (own.Count > 0)
            {
                d.Header("Your specialization", null);
                foreach (var r in own) RecipeRow(d, p, r);
            }
            // A Jeweler's socket punches.
            if (Specializations.Has(p, SocketPunch.Spec) && SocketPunch.Items.Count > 0)
            {
                d.Header("Socket punches", "One prismatic socket per belt, bracer or ring");
                foreach (var it in SocketPunch.Items) PunchRecipeRow(d, p, it);
            }
            UiKit.SetScrollHeight(cright, d.Y + 10f);
        }

        private static void RecipeRow(Flow d, Player p, GemRecipe r)
        {
            // Refusal state and cost are both read when the row is drawn, and the next signature
            // change redraws them.
            var why = Gems.CanCraft(p, r, CheckStation);
            var cost = Gems.CostOf(p, r);
            var row = d.Row(56f, false);
            UiKit.RowText(row, r.Name, TextStyle.Body, x: 12f, width: 360f,
                color: ColorOf(Gems.ColourHex(r.Result.Colour)), height: 18f, y: 9f);
            // Shows the skill-up line when there is one, otherwise the required skill.
            string skill = ProfessionData.SkillUpLine(p, "Gemcutting", r.Skill)
                ?? $"Requires Gemcutting {r.Skill}";
            UiKit.RowText(row, skill + "   " + cost.Text(), TextStyle.Caption,
                x: 12f, width: 520f, color: Theme.TextDim,
                height: 16f, y: -10f);
            // The button reads "Combine" for combine recipes and "Cut" for all others.
            UiKit.RowButton(row, r.Kind == "combine" ? "Combine" : "Cut", 6f, 110f,
                () => DoCraft(p, r), enabled: why == null, kind: ButtonKind.Primary);
        }

        private static void PunchRecipeRow(Flow d, Player p, SocketPunch.PunchItem punch)
        {
            var why = SocketPunch.CanCraft(p, punch, CheckStation);
            var row = d.Row(56f, false);
            UiKit.RowText(row, punch.Name, TextStyle.Body, x: 12f, width: 360f,
                color: ColorOf("#e9d8ff"), height: 18f, y: 9f);
            string skill = ProfessionData.SkillUpLine(p, "Gemcutting", punch.Tier.Skill)
                           ?? $"Requires Gemcutting {punch.Tier.Skill}";
            UiKit.RowText(row, skill + $"   up to {punch.Tier.Zone} gear   " + punch.Cost.Text(),
                TextStyle.Caption, x: 12f, width: 520f, color: Theme.TextDim,
                height: 16f, y: -10f);
            // The craft runs on click. A refusal is shown as a toast; success redraws and names
            // the punch made.
            UiKit.RowButton(row, "Make", 6f, 110f, delegate
            {
                string probe = SocketPunch.DoCraft(p, punch, CheckStation);
                if (probe != null) { Toast.Show(probe, Theme.Bad); return; }
                _built = null;
                Toast.Show(punch.Name + " made", Theme.Good);
            }, enabled: why == null, kind: ButtonKind.Primary);
        }

        /// <summary>One craft from the Gemcutting tab, reported as a toast.</summary>
        private static void DoCraft(Player p, GemRecipe r)
        {
            // The same pattern as the other actions: a refusal toast, or a redraw and a success
            // toast.
            string why = Gems.DoCraft(p, r, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _built = null;
            Toast.Show(r.Name + " made", Theme.Good);
        }

        // ---- the server-authoritative path, used when the server handles reforging ----

        /// <summary>
        /// Whether to ask the server: only when it handles reforging and the
        /// station check applies.
        /// </summary>
        private static bool AskServer =>
            ReforgeServer.Remote && CheckStation;

        /// <summary>
        /// Shows the refusal if asking failed outright; clears the selection
        /// once the request is sent.
        /// </summary>
        private static void Asked(string why)
        {
            // A request that could not be sent leaves the selection intact. Once sent, the
            // selection is cleared, so no actions are offered until the answer has been shown.
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _item = null; _stat = null; _built = null;
            Toast.Show("Working on it...", Theme.Good);
        }

        /// <summary>Reports the server's answer: a plain text for every op.</summary>
        private static void Answered(ReforgeServer.Done d)
        {
            // Redraws on every answer, refused or not, so the panel reflects the server's result.
            _built = null;
            if (!d.Ok) { Toast.Show(d.Why ?? "The server refused it", Theme.Bad); return; }
            if (d.Op == "salvage")
            {
                Toast.Show("Salvaged " + d.Name + ": " + string.Join(", ", d.Gave.Select(gv =>
                    {
                        // Each salvage entry of two space-separated parts keeps its count and
                        // swaps the second part for its item name. Any other entry is shown as it
                        // came.
                        var pt = gv.Split(' ');
                        return pt.Length == 2 ? pt[0] + " " + Reforge.ItemName(pt[1]) : gv;
                    }).ToArray()),
                    Theme.Good);
                return;
            }
            // Raise reports the added stat, and every other op reports old stat to new. Stat names
            // that do not parse as StatType are shown raw.
            if (d.Op == "raise")
                Toast.Show(d.Name + " is now Rare (+" +
                    (Enum.TryParse(d.Stat, out StatType rd) ? StatSheet.Label(rd) : d.Stat) + ")", Theme.Good);
            else
                Toast.Show(d.Name + ": " +
                    (Enum.TryParse(d.Was, out StatType rw) ? StatSheet.Label(rw) : d.Was) +
                    " became " +
                    (Enum.TryParse(d.Stat, out StatType rt) ? StatSheet.Label(rt) : d.Stat), Theme.Good);
        }

        // ---- actions ----

        private static void DoReroll(Player p, ItemDrop.ItemData item, StatType stat)
        {
            // With the server in charge, the request is sent and Answered reports the result
            // later. Nothing changes locally here.
            if (AskServer)
            {
                Asked(ReforgeServer.Ask(p, "reroll", item, stat, Answered));
                return;
            }
            // The old value is read before the reroll changes the piece, for the toast.
            float before = LootRoller.GetItemStat(item, stat);
            string why = Reforge.DoReroll(p, item, stat, out var to, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            // The chosen stat follows the new one, so the preview now shows what it can become.
            _stat = to; _built = null;
            Toast.Show(StatText(stat, before) + " became " + StatText(to, LootRoller.GetItemStat(item, to)), Theme.Good);
        }

        private static void DoRaise(Player p, ItemDrop.ItemData item)
        {
            if (AskServer)
            {
                Asked(ReforgeServer.Ask(p, "raise", item, StatType.Stamina, Answered));
                return;
            }
            string why = Reforge.DoRaise(p, item, out var added, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            _stat = null; _built = null;
            Toast.Show(ItemCodec.DisplayName(item) + " is now Rare (+" + StatSheet.Label(added) + ")", Theme.Good);
        }

        private static void AskSalvage(Player p, ItemDrop.ItemData item)
        {
            // Epic and higher need confirmation before salvaging. Lower rarities salvage at once.
            if (LootRoller.GetRarity(item) >= Rarity.Epic)
            {
                ConfirmDialog.Show("Salvage an Epic",
                    "Break " + ItemCodec.DisplayName(item) + " into essences? It is gone for good.",
                    "Salvage", () => DoSalvage(p, item));
                return;
            }
            DoSalvage(p, item);
        }

        private static void DoSalvage(Player p, ItemDrop.ItemData item)
        {
            if (AskServer)
            {
                Asked(ReforgeServer.Ask(p, "salvage", item, StatType.Stamina, Answered));
                return;
            }
            // The name is read before the piece is broken up.
            string name = ItemCodec.DisplayName(item);
            string why = Reforge.DoSalvage(p, item, out var gave, CheckStation);
            if (why != null) { Toast.Show(why, Theme.Bad); return; }
            // The salvaged piece is gone, so the selection and chosen stat are cleared.
            _item = null; _stat = null; _built = null;
            Toast.Show("Salvaged " + name + ": " + string.Join(", ",
                        gave.Select(g => $"{g.Value} {Reforge.ItemName(g.Key)}").ToArray()),
                Theme.Good);
        }
    }
}
