/*
 * Draws the auction house window for one auction container and sends the player's actions to
 * AuctionHouse. Open stores the container and creates a single reusable Window, giving it Build as
 * its builder and Signature as its signature. Update closes the window when the player walks away
 * or the container stops being an auction; otherwise it ticks the window. Build rereads listings
 * and orders through Refresh, then draws the tab bar and a rates line, and passes control to one
 * tab builder. All state is static and shared by the button callbacks, which change it and then
 * call _win.Build to redraw. Dirty forces the next Refresh to reread the ZDO after a local action.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimMMO.Merchant;
using ValheimMMO.UI;
using static ValheimMMO.UI.GameUi;
using CM = ValheimMMO.Config.ModConfig;

namespace ValheimMMO.Market
{
    // Casa de Leiloes: janela propria em vez de recipiente. Cinco abas, todas sempre
    // visiveis mesmo sem nada a listar:
    //   - Comprar:     itens a venda, filtro por categoria, ordenar por preco/unidade.
    //   - Vender:      escolhe um item da mochila e define o preco.
    //   - Encomendas:  pedidos de compra abertos (atender ou criar um novo).
    //   - Meus:        seus anuncios e encomendas ativos (com cancelar).
    //   - Caixa postal: ouro e itens a retirar.
    public class AuctionUI : MonoBehaviour
    {
        /// <summary>
        /// Only the tabs array in Build sets the on-screen order, so the enum order does not
        /// matter.
        /// </summary>
        private enum Tab { Buy, Sell, Orders, Mine, Mail }

        /// <summary>
        /// The auction container whose ZDO holds listings, orders and mail. Update also measures
        /// the player's distance to it.
        /// </summary>
        private static Container _container;
        private static Window _win;
        /// <summary>
        /// Open never resets this field, so reopening the window returns to the last tab used.
        /// </summary>
        private static Tab _tab = Tab.Buy;
        /// <summary>
        /// Value 0 means "Tudo" and turns filtering off. Values 1 to 4 are compared directly with
        /// the numbers returned by Category.
        /// </summary>
        private static int _filter;          // indice em Filters
        private static bool _sortAsc = true;
        /// <summary>
        /// The backpack item chosen on the Sell tab. It is cleared by SetTab, by Anunciar and
        /// Voltar, and by BuildSell once the item leaves the inventory.
        /// </summary>
        private static ItemDrop.ItemData _selling;
        /// <summary>
        /// Asking price for the listing being drafted. The adjust buttons and the presets keep it
        /// at 1 or more.
        /// </summary>
        private static int _price = 1;
        /// <summary>
        /// The RawSignature seen on the last read. Refresh skips rereading while it still matches.
        /// </summary>
        private static string _lastRaw;
        /// <summary>
        /// Starts true so the first Build reads the ZDO. Actions set it again so the next Refresh
        /// rereads even if the raw signature looks unchanged.
        /// </summary>
        internal static bool Dirty = true;
        /// <summary>
        /// Cached copies read from the ZDO. The tab builders filter and sort new lists made from
        /// these and never reorder them.
        /// </summary>
        private static List<Listing> _listings = new List<Listing>();
        private static List<Order> _orders = new List<Order>();

        /// <summary>
        /// Index order must match Category: "Armas" is 1, "Armaduras" 2, "Materiais" 3 and "Outros"
        /// 4.
        /// </summary>
        private static readonly string[] Filters = { "Tudo", "Armas", "Armaduras", "Materiais", "Outros" };

        // Encomendas: o comprador escolhe o item pelo catalogo do jogo (todo prefab com
        // SharedData valido, mesmo os que nenhum mercador vende).
        private static bool _ordering;
        /// <summary>
        /// While an order is being drafted, null shows the catalog picker and a prefab name shows
        /// the quantity and price form.
        /// </summary>
        private static string _orderPrefab;
        private static int _orderQty = 1;
        /// <summary>
        /// Total price of the whole order, not the price per unit.
        /// </summary>
        private static int _orderPrice = 1;

        /// <summary>
        /// False before the first Open and after window creation has failed.
        /// </summary>
        internal static bool IsOpen => _win != null && _win.IsOpen;

        public static void Open(Container c)
        {
            // The container is replaced on every open, and Dirty makes the next Build reread
            // rather than reuse a cache from an earlier container.
            _container = c;
            Dirty = true;
            // The window is built once and reused. It is created again only if its Root object has
            // been destroyed.
            if (_win == null || _win.Root == null)
            {
                _win = new Window("MmoAuctionWindow", "CASA DE LEILOES", 700f, 720f, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), true);
                // When no root is produced, _win is left null so IsOpen reports false and the next
                // Open tries again.
                if (_win.Root == null)
                {
                    _win = null;
                    return;
                }
                // Build and Signature are wired only when the window is created. Reused windows
                // keep the same delegates.
                _win.OnBuild = Build;
                _win.Signature = Signature;
            }
            _win.Open();
        }

        private void Update()
        {
            // The component only acts while the shared static window is open.
            if (_win == null || !_win.IsOpen)
                return;
            Player p = Player.m_localPlayer;
            // Closes when the local player is gone, the container is destroyed, or AuctionHouse no
            // longer treats it as an auction.
            if (p == null || _container == null || !AuctionHouse.IsAuction(_container))
            {
                _win.Close();
                return;
            }
            // Closes once the player is more than 6 units from the container.
            if (Vector3.Distance(p.transform.position, _container.transform.position) > 6f)
            {
                _win.Close();
                return;
            }
            _win.Tick(Time.deltaTime);
        }

        /// <summary>
        /// Rereads listings and orders only when the raw ZDO signature has changed or Dirty is set.
        /// It expects _container to be non-null, which Build checks before calling it.
        /// </summary>
        private static void Refresh()
        {
            ZDO zdo = _container.m_nview.GetZDO();
            string raw = AuctionHouse.RawSignature(zdo);
            if (!Dirty && raw == _lastRaw)
                return;
            _lastRaw = raw;
            // Dirty is cleared before the read, so one action causes exactly one forced reread.
            Dirty = false;
            _listings = AuctionHouse.ReadListings(zdo);
            _orders = AuctionHouse.ReadOrders(zdo);
        }

        // Assinatura: inclui a mochila so nas abas que a usam (o ZDO do leilao nao muda
        // com seu proprio inventario).
        private static string Signature()
        {
            // Returns an empty string while there is no player or no valid network view, so
            // nothing below touches a missing ZDO.
            Player p = Player.m_localPlayer;
            if (p == null || _container == null || _container.m_nview == null || !_container.m_nview.IsValid())
                return "";
            ZDO zdo = _container.m_nview.GetZDO();
            Mail m = AuctionHouse.MyMail(zdo);
            StringBuilder sb = new StringBuilder();
            // UI state comes first, so changing tab, filter, sort order, price or selected item
            // changes the string.
            sb.Append(_tab).Append('|').Append(_filter).Append('|').Append(_sortAsc).Append('|')
              .Append(_price).Append('|').Append(_selling?.m_dropPrefab?.name).Append('|')
              .Append(AuctionHouse.Gold(p));
            // Adds the hash of the raw ZDO signature, the mail gold and item counts, and the
            // number of pending buys. A purchase the server clears also changes the result.
            sb.Append('|').Append(AuctionHouse.RawSignature(zdo).GetHashCode())
              .Append('|').Append(m?.Gold ?? 0).Append('|').Append(m?.Items.Count ?? 0)
              .Append('|').Append(AuctionHouse.PendingBuy.Count);
            sb.Append('|').Append(_ordering).Append('|').Append(_orderPrefab)
              .Append('|').Append(_orderQty).Append('|').Append(_orderPrice);
            // Each backpack stack adds text such as ",Wood20", so picking up or spending items
            // changes the string on these two tabs.
            if (_tab == Tab.Sell || _tab == Tab.Orders)
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                    sb.Append(',').Append(it.m_dropPrefab?.name).Append(it.m_stack);
            return sb.ToString();
        }

        /// <summary>
        /// Switching tabs drops the sell selection and any order draft. The filter and the sort
        /// direction are kept.
        /// </summary>
        private static void SetTab(Tab t)
        {
            _tab = t;
            _selling = null;
            _ordering = false;
            _orderPrefab = null;
            _win?.Build();
        }

        /// <summary>
        /// Maps an item type to a Filters index. For example, Bow returns 1 ("Armas"), Trinket
        /// returns 2, and any unlisted type such as food returns 4.
        /// </summary>
        private static int Category(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return 1; // Armas
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return 2; // Armaduras
                case ItemDrop.ItemData.ItemType.Material:
                    return 3; // Materiais
                default:
                    return 4; // Outros
            }
        }

        // Resolve o SharedData pelo nome do prefab.
        private static ItemDrop.ItemData.SharedData SharedOf(string prefab) => AuctionHouse.SharedOf(prefab);

        /// <summary>
        /// Draws one button per filter with the current one highlighted. The price sort toggle is
        /// added only when sort is true, which happens only on the Buy tab.
        /// </summary>
        private static void FilterRow(Transform c, bool sort)
        {
            RectTransform r = Row(c, 30f, 4f);
            for (int i = 0; i < Filters.Length; i++)
            {
                // A copy made for each iteration, so every lambda keeps its own index instead of
                // the loop's final value.
                int fi = i;
                TabLook(Btn(r, Filters[i], () =>
                {
                    _filter = fi;
                    _win?.Build();
                }, 96f, 26f), _filter == fi);
            }
            Flex(r);
            if (sort)
                Btn(r, _sortAsc ? "Preco ▲" : "Preco ▼", () =>
                {
                    _sortAsc = !_sortAsc;
                    // Flips the direction and redraws. BuildBuy reads _sortAsc when it sorts.
                    _win?.Build(true);
                }, 100f, 26f);
            Space(c, 4f);
        }

        /// <summary>
        /// Refresh runs before the tab labels are built, so the order count in "Encomendas (n)" is
        /// current. Mail is read fresh on every build rather than cached.
        /// </summary>
        private static void Build(Transform c)
        {
            Player p = Player.m_localPlayer;
            if (p == null || _container == null) return;
            string muted = H(Muted), gold = H(Gold);
            Refresh();
            Mail mine = AuctionHouse.MyMail(_container.m_nview.GetZDO());
            // The mail tab label shows "(!)" while there is gold or any item waiting.
            bool pending = mine != null && (mine.Gold > 0 || mine.Items.Count > 0);

            (Tab, string)[] tabs = { (Tab.Buy, "Comprar"), (Tab.Sell, "Vender"),
                (Tab.Orders, $"Encomendas ({_orders.Count})"), (Tab.Mine, "Meus"),
                (Tab.Mail, pending ? "Caixa (!)" : "Caixa postal") };
            RectTransform tr = Row(c, 34f, 6f, align: TextAnchor.MiddleLeft);
            // Five tabs of 124.8 width with 6 spacing take 5 × 124.8 + 4 × 6 = 648 units.
            float w = 124.8f;
            foreach ((Tab tab, string label) in tabs)
            {
                Tab tt = tab;
                TabLook(Btn(tr, label, () => SetTab(tt), w, 32f), _tab == tt);
            }
            // The fee part is left out when the percentage is 0. The expiry part switches to "sem
            // prazo" when the day count is 0 or less.
            string fee = CM.AuctionListingFeePercent.Value > 0f ? $"Taxa de anuncio {CM.AuctionListingFeePercent.Value:0}% · " : "";
            string exp = CM.AuctionListingDays.Value > 0
                ? $"anuncio dura {CM.AuctionListingDays.Value} dia(s) do mundo" : "anuncios sem prazo";
            RectTransform rate = Row(c, 20f, 8f);
            // The same AuctionMaxPerPlayer value is shown as the limit for both listings and
            // orders.
            Text(rate, $"<color=#{muted}>{fee}Imposto de venda {CM.AuctionSaleTaxPercent.Value:0}% · {exp} · " +
                       $"ate {CM.AuctionMaxPerPlayer.Value} anuncios e {CM.AuctionMaxPerPlayer.Value} encomendas por jogador</color>",
                11f, TextC, TextAlignmentOptions.Left, 0f, 0f);
            Text(rate, $"<color=#{gold}><b>{AuctionHouse.Gold(p)}</b> moedas</color>", 13f, TextC,
                TextAlignmentOptions.Right, 160f);
            Space(c, 4f);
            Separator(c);
            Space(c, 6f);

            switch (_tab)
            {
                case Tab.Buy: BuildBuy(c, p, muted, gold); break;
                case Tab.Sell: BuildSell(c, p, muted, gold); break;
                case Tab.Orders: BuildOrders(c, p, muted, gold); break;
                case Tab.Mine: BuildMine(c, p, muted, gold); break;
                case Tab.Mail: BuildMail(c, p, muted, gold, mine); break;
            }
        }

        /// <summary>
        /// Shows only listings whose prefab resolves to SharedData and, when a filter is set, whose
        /// category matches it.
        /// </summary>
        private static void BuildBuy(Transform c, Player player, string muted, string gold)
        {
            FilterRow(c, true);
            // Filtra e ordena numa copia - nunca reordena a lista do ZDO.
            List<Listing> show = new List<Listing>();
            foreach (Listing l in _listings)
            {
                ItemDrop.ItemData.SharedData sh = SharedOf(l.Prefab);
                if (sh == null)
                    continue;
                if (_filter != 0 && Category(sh.m_itemType) != _filter)
                    continue;
                show.Add(l);
            }
            show.Sort((a, b) =>
            {
                // Sorts by integer price per unit. For example, price 25 for a stack of 10 gives 2
                // and sorts before price 3 for a stack of 1. Math.Max guards a stack of 0.
                int ua = a.Price / Math.Max(1, a.Stack), ub = b.Price / Math.Max(1, b.Stack);
                return _sortAsc ? ua.CompareTo(ub) : ub.CompareTo(ua);
            });
            if (show.Count == 0)
            {
                Text(c, $"<color=#{muted}>Nenhum anuncio.</color>", 13f);
                return;
            }
            foreach (Listing l in show)
            {
                Listing lst = l;
                ItemDrop.ItemData.SharedData sh = SharedOf(l.Prefab);
                RectTransform rr = Row(c, 38f, 6f);
                Icon(rr, IconOf(sh), 30f);
                string qual = (sh != null && sh.m_maxQuality > 1) ? $" <size=11><color=#{muted}>q{l.Quality}</color></size>" : "";
                string qty = l.Stack > 1 ? $" <size=11><color=#{muted}>x{l.Stack}</color></size>" : "";
                Text(rr, $"{l.ItemName}{qual}{qty}\n<size=10><color=#{muted}>{l.SellerName} · dia {l.Day}</color></size>", 13f, TextC,
                    TextAlignmentOptions.Left, 330f);
                Flex(rr);
                Text(rr, $"<color=#{gold}>{l.Price}</color>", 15f, TextC, TextAlignmentOptions.Right, 80f);
                // The player's own listings show "Seu" and are disabled.
                bool own = l.Seller == AuctionHouse.MyUid;
                Btn(rr, own ? "Seu" : "Comprar", () =>
                {
                    // A null result counts as success. The listing id is then stored in PendingBuy
                    // with its price, which disables its button until that entry is removed.
                    string err = AuctionHouse.RequestBuy(_container, player, lst);
                    if (err != null)
                        player.Message(MessageHud.MessageType.Center, err);
                    else
                        AuctionHouse.PendingBuy[lst.Id] = lst.Price; // trava ate o servidor confirmar
                    _win?.Build(true);
                }, 100f, 28f).interactable = !own && AuctionHouse.Gold(player) >= l.Price
                                             && !AuctionHouse.PendingBuy.ContainsKey(l.Id);
            }
        }

        // Ajuste numerico fino do preco.
        private static void PriceAdjustRow(Transform c, Func<int> get, Action<int> set)
        {
            // Each step keeps the value at 1 or more. For example, -100 from 50 gives 1.
            RectTransform adj = Row(c, 30f, 4f);
            foreach ((string lab, int d) in new[]
                     { ("-100", -100), ("-10", -10), ("-1", -1), ("+1", 1), ("+10", 10), ("+100", 100) })
            {
                int dd = d;
                Btn(adj, lab, () => { set(Math.Max(1, get() + dd)); _win?.Build(true); }, 60f, 26f);
            }
            // Doubling is capped at 999999, so 600000 becomes 999999. Halving uses integer
            // division, so 7 becomes 3.
            Btn(adj, "x2", () => { set(Math.Min(999999, get() * 2)); _win?.Build(true); }, 50f, 26f);
            Btn(adj, "/2", () => { set(Math.Max(1, get() / 2)); _win?.Build(true); }, 50f, 26f);
        }

        /// <summary>
        /// Drops a selected item that is no longer in the backpack, for example after it was
        /// dropped or used, before drawing the form.
        /// </summary>
        private static void BuildSell(Transform c, Player player, string muted, string gold)
        {
            Inventory inv = player.GetInventory();
            if (_selling != null && !inv.ContainsItem(_selling))
                _selling = null;

            if (_selling != null)
            {
                ItemDrop.ItemData.SharedData sh = _selling.m_shared;
                // Suggested price is the merchant base price times the stack. For example, 5 × 20
                // gives 100.
                int suggested = MerchantPricing.PriceOf(_selling.m_dropPrefab.name) * Math.Max(1, _selling.m_stack);
                RectTransform rr = Row(c, 36f, 6f);
                Icon(rr, IconOf(sh), 30f);
                Text(rr, Localization.instance.Localize(sh.m_name) + (_selling.m_stack > 1 ? $" x{_selling.m_stack}" : ""),
                    15f, TextC, TextAlignmentOptions.Left, 300f);
                Flex(rr);
                Text(rr, $"<color=#{muted}>Preco:</color> <size=18><color=#{gold}>{_price}</color></size>", 14f, TextC,
                    TextAlignmentOptions.Right, 180f);

                PriceAdjustRow(c, () => _price, v => _price = v);
                // Fee and payout are computed from the current price. The payout is the price
                // minus the sale tax, never below 0.
                int a = _price;
                string fee = CM.AuctionListingFeePercent.Value > 0f
                    ? $" · taxa de anuncio: {AuctionHouse.Fee(Math.Max(1, a))}" : "";
                Text(c, $"<color=#{muted}>Sugestao (preco base do mercador): {suggested}{fee} · " +
                        $"voce recebe na venda: {Math.Max(0, a - AuctionHouse.Tax(a))}</color>", 12f);

                RectTransform act = Row(c, 32f, 6f);
                Btn(act, "Usar sugestao", () => { _price = Math.Max(1, suggested); _win?.Build(true); }, 140f, 28f);
                Btn(act, "Anunciar", () =>
                {
                    // Whatever the outcome, the returned text is shown, the selection is cleared
                    // and Dirty forces a reread.
                    string err = AuctionHouse.RequestList(_container, player, _selling, _price);
                    player.Message(MessageHud.MessageType.Center, err);
                    _selling = null;
                    Dirty = true;
                    _win?.Build(true);
                }, 140f, 28f).interactable = a >= 1;
                Btn(act, "Voltar", () => { _selling = null; _win?.Build(true); }, 100f, 28f);
                Space(c, 8f);
                Separator(c);
                Space(c, 6f);
            }

            Text(c, $"<color=#{muted}>Escolha um item da mochila:</color>", 12f);
            // Lists only items that AuctionHouse.CanList accepts. The rejection reason is not
            // shown.
            List<ItemDrop.ItemData> inventory = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (AuctionHouse.CanList(it, out string why))
                    inventory.Add(it);
            // Sorted by the raw m_name token with ordinal comparison, not by the localized name.
            inventory.Sort((a, b) => string.Compare(a.m_shared.m_name, b.m_shared.m_name, StringComparison.Ordinal));
            if (inventory.Count == 0)
                Text(c, $"<color=#{muted}>Nada anunciavel na mochila.</color>", 13f);
            foreach (ItemDrop.ItemData it in inventory)
            {
                ItemDrop.ItemData item = it;
                RectTransform rr = Row(c, 30f, 6f);
                Icon(rr, IconOf(it), 26f);
                Text(rr, ItemName(it), 14f);
                Btn(rr, "Anunciar", () =>
                {
                    _selling = item;
                    // Picking an item presets the price to the base price times the stack, at
                    // least 1.
                    _price = Math.Max(1, MerchantPricing.PriceOf(item.m_dropPrefab.name) * Math.Max(1, item.m_stack));
                    _win?.Build();
                }, 110f, 26f);
            }
        }

        // Catalogo de itens encomendavel: todo prefab do ObjectDB com SharedData valido
        // (nome com $, icone; fora quest, Coins, None e Customization). Inclui os que
        // nenhum mercador vende.
        private static List<ItemDrop.ItemData.SharedData> Catalog(Player p, out Dictionary<ItemDrop.ItemData.SharedData, string> prefabOf)
        {
            // Walks every ObjectDB item prefab. Without ObjectDB it returns an empty list, which
            // the picker shows as "Nenhum item conhecido".
            prefabOf = new Dictionary<ItemDrop.ItemData.SharedData, string>();
            List<ItemDrop.ItemData.SharedData> list = new List<ItemDrop.ItemData.SharedData>();
            if (ObjectDB.instance == null)
                return list;
            foreach (GameObject go in ObjectDB.instance.m_items)
            {
                ItemDrop.ItemData.SharedData sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (sh == null || go.name == "Coins" || sh.m_questItem || sh.m_icons == null || sh.m_icons.Length == 0
                    || string.IsNullOrEmpty(sh.m_name) || !sh.m_name.StartsWith("$")  // sem $nome = nao e item
                    || sh.m_itemType == ItemDrop.ItemData.ItemType.None || sh.m_itemType == ItemDrop.ItemData.ItemType.Customization)
                    continue;
                // The current filter is applied here, so the picker follows FilterRow like the
                // other lists.
                if (_filter != 0 && Category(sh.m_itemType) != _filter)
                    continue;
                // Several prefabs can share one SharedData. Only the first prefab name seen is
                // kept for it.
                if (prefabOf.ContainsKey(sh))
                    continue;
                prefabOf[sh] = go.name;
                list.Add(sh);
            }
            // Sorted by localized name, ignoring case.
            list.Sort((a, b) => string.Compare(Localization.instance.Localize(a.m_name),
                Localization.instance.Localize(b.m_name), StringComparison.OrdinalIgnoreCase));
            return list;
        }

        private static void BuildOrders(Transform c, Player player, string muted, string gold)
        {
            // While a new order is being drafted, this tab shows only the draft form.
            if (_ordering)
            {
                BuildNewOrder(c, player, muted, gold);
                return;
            }

            RectTransform hr = Row(c, 32f, 6f);
            Text(hr, $"<color=#{muted}>Encomendas abertas: quem tiver o item pode atender e receber o ouro na hora.</color>",
                12f, TextC, TextAlignmentOptions.Left, 440f);
            Flex(hr);
            Btn(hr, "Nova encomenda", () =>
            {
                // Starts a fresh draft: no item, quantity 1, total price 1.
                _ordering = true;
                _orderPrefab = null;
                _orderQty = 1;
                _orderPrice = 1;
                _win?.Build();
            }, 160f, 28f);
            FilterRow(c, false);

            List<Order> show = new List<Order>();
            foreach (Order o in _orders)
            {
                ItemDrop.ItemData.SharedData sh = SharedOf(o.Prefab);
                if (sh == null)
                    continue;
                if (_filter != 0 && Category(sh.m_itemType) != _filter)
                    continue;
                show.Add(o);
            }
            // Higher Id first.
            show.Sort((a, b) => b.Id.CompareTo(a.Id));
            if (show.Count == 0)
            {
                Text(c, $"<color=#{muted}>Nenhuma encomenda aberta.</color>", 13f);
                return;
            }
            foreach (Order o in show)
            {
                Order ord = o;
                ItemDrop.ItemData.SharedData sh = SharedOf(o.Prefab);
                RectTransform rr = Row(c, 38f, 6f);
                Icon(rr, IconOf(sh), 30f);
                // Counts matching items in the backpack. "Atender" is enabled only for other
                // players' orders when this count covers the whole order stack.
                int have = AuctionHouse.CountItems(player, o.Prefab);
                bool own = o.Buyer == AuctionHouse.MyUid;
                string extra = own ? "" : $" · voce tem {have}";
                Text(rr, $"{o.ItemName} <size=11><color=#{muted}>x{o.Stack}</color></size>\n" +
                         $"<size=10><color=#{muted}>{o.BuyerName} · dia {o.Day}{extra}</color></size>", 13f, TextC,
                    TextAlignmentOptions.Left, 330f);
                Flex(rr);
                // Shows the total price and, below it, what the person who fills the order gets
                // after sale tax, never below 0.
                Text(rr, $"<color=#{gold}>{o.Price}</color>\n<size=10><color=#{muted}>{Math.Max(0, o.Price - AuctionHouse.Tax(o.Price))} p/ voce</color></size>",
                    15f, TextC, TextAlignmentOptions.Right, 100f);
                Btn(rr, own ? "Sua" : "Atender", () =>
                {
                    // The returned text is always shown, and Dirty forces a reread whether or not
                    // the request succeeded.
                    string err = AuctionHouse.RequestFulfill(_container, player, ord);
                    player.Message(MessageHud.MessageType.Center, err);
                    Dirty = true;
                    _win?.Build(true);
                }, 100f, 28f).interactable = !own && have >= o.Stack;
            }
        }

        /// <summary>
        /// Has two stages. With no prefab chosen it lists the catalog. Otherwise it shows quantity
        /// and price controls for the chosen prefab.
        /// </summary>
        private static void BuildNewOrder(Transform c, Player player, string muted, string gold)
        {
            if (_orderPrefab == null)
            {
                RectTransform sr = Row(c, 32f, 6f);
                Text(sr, $"<color=#{muted}>Escolha o item que voce quer encomendar (use os filtros; a lista tem todos os itens do jogo):</color>", 12f, TextC, TextAlignmentOptions.Left, 480f);
                Flex(sr);
                Btn(sr, "Voltar", () => { _ordering = false; _win?.Build(); }, 100f, 28f);
                FilterRow(c, false);
                List<ItemDrop.ItemData.SharedData> cat = Catalog(player, out Dictionary<ItemDrop.ItemData.SharedData, string> prefabOf);
                if (cat.Count == 0)
                {
                    Text(c, $"<color=#{muted}>Nenhum item conhecido nesta categoria.</color>", 13f);
                    return;
                }
                foreach (ItemDrop.ItemData.SharedData sh in cat)
                {
                    // prefabOf holds an entry for every SharedData that Catalog returned, so this
                    // lookup matches the list.
                    string prefab = prefabOf[sh];
                    RectTransform rr = Row(c, 30f, 6f);
                    Icon(rr, IconOf(sh), 26f);
                    Text(rr, Localization.instance.Localize(sh.m_name), 14f);
                    Btn(rr, "Escolher", () =>
                    {
                        _orderPrefab = prefab;
                        _orderQty = 1;
                        // Choosing an item resets the quantity to 1 and the price to one unit's
                        // base price, at least 1.
                        _orderPrice = Math.Max(1, MerchantPricing.PriceOf(prefab));
                        _win?.Build();
                    }, 110f, 26f);
                }
                return;
            }

            ItemDrop.ItemData.SharedData sel = SharedOf(_orderPrefab);
            // If the chosen prefab no longer resolves, the draft goes back to the picker.
            if (sel == null)
            {
                _orderPrefab = null;
                _win?.Build();
                return;
            }
            int unit = Math.Max(1, MerchantPricing.PriceOf(_orderPrefab));
            // For example, a base price of 8 and a quantity of 5 suggest 40. Both factors are at
            // least 1, so the suggestion is too.
            int suggested = unit * _orderQty;
            RectTransform rr2 = Row(c, 36f, 6f);
            Icon(rr2, IconOf(sel), 30f);
            Text(rr2, $"{Localization.instance.Localize(sel.m_name)} <size=12><color=#{muted}>x{_orderQty}</color></size>",
                15f, TextC, TextAlignmentOptions.Left, 300f);
            Flex(rr2);
            Text(rr2, $"<color=#{muted}>Voce paga:</color> <size=18><color=#{gold}>{_orderPrice}</color></size>",
                14f, TextC, TextAlignmentOptions.Right, 200f);

            Text(c, $"<color=#{muted}>Quantidade:</color>", 12f);
            RectTransform qr = Row(c, 30f, 4f);
            foreach ((string lab, int d) in new[] { ("-10", -10), ("-1", -1), ("+1", 1), ("+10", 10) })
            {
                int dd = d;
                // SetQty keeps the per-unit price when stepping the quantity. Going down from 1
                // stays at 1.
                Btn(qr, lab, () => { SetQty(_orderQty + dd, unit); _win?.Build(true); }, 56f, 26f);
            }
            foreach (int amt in new[] { 1, 5, 10, 20, 50, 100 })
            {
                int qq = amt;
                // Preset quantities are highlighted when they equal the current one.
                TabLook(Btn(qr, qq.ToString(), () => { SetQty(qq, unit); _win?.Build(true); }, 46f, 26f), _orderQty == qq);
            }

            // The payout line uses the same tax calculation as the Sell tab.
            Text(c, $"<color=#{muted}>Preco total (quem atender recebe {Math.Max(0, _orderPrice - AuctionHouse.Tax(_orderPrice))} apos o imposto):</color>", 12f);
            PriceAdjustRow(c, () => _orderPrice, v => _orderPrice = v);
            Text(c, $"<color=#{muted}>Sugestao (preco base do mercador x quantidade): {suggested}. O ouro sai da sua " +
                    $"mochila agora e volta pela caixa postal se voce cancelar.</color>", 12f);

            RectTransform act = Row(c, 32f, 6f);
            Btn(act, "Usar sugestao", () => { _orderPrice = suggested; _win?.Build(true); }, 140f, 28f);
            Btn(act, "Encomendar", () =>
            {
                string err = AuctionHouse.RequestOrder(_container, player, _orderPrefab, _orderQty, _orderPrice);
                player.Message(MessageHud.MessageType.Center, err);
                _ordering = false;
                _orderPrefab = null;
                Dirty = true;
                _win?.Build(true);
            }, 140f, 28f).interactable = _orderPrice >= 1 && _orderQty >= 1 && AuctionHouse.Gold(player) >= _orderPrice;
            // "Trocar item" goes back to the picker but keeps the draft open. "Voltar" ends the
            // draft.
            Btn(act, "Trocar item", () => { _orderPrefab = null; _win?.Build(); }, 120f, 28f);
            Btn(act, "Voltar", () => { _ordering = false; _orderPrefab = null; _win?.Build(); }, 100f, 28f);
        }

        /// <summary>
        /// For example, total 30 for quantity 2, changed to quantity 5, gives 30 / 2 × 5 = 75. The
        /// quantity is clamped to 1..999 and prev is at least 1, so the division never uses 0.
        /// </summary>
        private static void SetQty(int qty, int unit)
        {
            int prev = Math.Max(1, _orderQty);
            _orderQty = Mathf.Clamp(qty, 1, 999);
            // Mantem o preco por unidade escolhido, nao o total.
            _orderPrice = Math.Max(1, Mathf.RoundToInt(_orderPrice / (float)prev * _orderQty));
        }

        private static void BuildMine(Transform c, Player player, string muted, string gold)
        {
            // Own listings are matched by seller uid against MyUid.
            List<Listing> mine = _listings.FindAll(l => l.Seller == AuctionHouse.MyUid);
            Text(c, $"<color=#{muted}>Anuncios: {mine.Count} de {CM.AuctionMaxPerPlayer.Value}.</color>", 12f);
            int exp = CM.AuctionListingDays.Value;
            if (mine.Count == 0)
                Text(c, $"<color=#{muted}>Nenhum anuncio seu.</color>", 13f);
            foreach (Listing l in mine)
            {
                Listing lst = l;
                ItemDrop.ItemData.SharedData sh = SharedOf(l.Prefab);
                RectTransform rr = Row(c, 38f, 6f);
                Icon(rr, IconOf(sh), 30f);
                // Days left = listing day + duration − today, never below 0. For example, day 10
                // with a 3-day duration on day 12 gives 1.
                string when = exp > 0 ? $"vence em {Math.Max(0, l.Day + exp - AuctionHouse.Today())} dia(s)" : $"desde o dia {l.Day} · sem prazo";
                Text(rr, $"{l.ItemName}{(l.Stack > 1 ? $" x{l.Stack}" : "")}\n<size=10><color=#{muted}>{when}</color></size>", 13f, TextC,
                    TextAlignmentOptions.Left, 330f);
                Flex(rr);
                Text(rr, $"<color=#{gold}>{l.Price}</color>", 15f, TextC, TextAlignmentOptions.Right, 80f);
                Btn(rr, "Cancelar", () =>
                {
                    // Cancel gives no on-screen result here. Dirty makes the next build reread the
                    // ZDO.
                    AuctionHouse.RequestCancel(_container, lst);
                    Dirty = true;
                    _win?.Build(true);
                }, 100f, 28f);
            }

            Space(c, 8f);
            Separator(c);
            Space(c, 6f);
            // Own orders are matched the same way, by buyer uid.
            List<Order> mineO = _orders.FindAll(o => o.Buyer == AuctionHouse.MyUid);
            Text(c, $"<color=#{muted}>Encomendas: {mineO.Count} de {CM.AuctionMaxPerPlayer.Value}. Ao cancelar, o ouro volta pela caixa postal.</color>", 12f);
            if (mineO.Count == 0)
                Text(c, $"<color=#{muted}>Nenhuma encomenda sua.</color>", 13f);
            foreach (Order o in mineO)
            {
                Order ord = o;
                ItemDrop.ItemData.SharedData sh = SharedOf(o.Prefab);
                RectTransform rr = Row(c, 38f, 6f);
                Icon(rr, IconOf(sh), 30f);
                Text(rr, $"{o.ItemName} x{o.Stack}\n<size=10><color=#{muted}>encomendada no dia {o.Day}</color></size>", 13f, TextC,
                    TextAlignmentOptions.Left, 330f);
                Flex(rr);
                Text(rr, $"<color=#{gold}>{o.Price}</color>", 15f, TextC, TextAlignmentOptions.Right, 80f);
                Btn(rr, "Cancelar", () =>
                {
                    AuctionHouse.RequestCancelOrder(_container, ord);
                    Dirty = true;
                    _win?.Build(true);
                }, 100f, 28f);
            }
        }

        // Caixa postal: ouro e itens a receber (vendas, encomendas atendidas e
        // anuncios devolvidos).
        private static void BuildMail(Transform c, Player player, string muted, string gold, Mail mail)
        {
            // Treats a null mail and a mail with no gold and no items the same way.
            if (mail == null || (mail.Gold <= 0 && mail.Items.Count == 0))
            {
                Text(c, $"<color=#{muted}>Caixa postal vazia. Vendas, encomendas atendidas e anuncios devolvidos aparecem aqui.</color>", 13f);
                return;
            }
            // The item count includes entries that fail to decode below, even though those are not
            // listed.
            Text(c, $"<color=#{gold}>{mail.Gold} moedas</color>  <size=12><color=#{muted}>e {mail.Items.Count} item(ns)</color></size>", 15f);
            foreach (string b64 in mail.Items)
            {
                // Stored items are base64 strings decoded on every build. Entries that decode to
                // null are skipped.
                ItemDrop.ItemData it = AuctionHouse.ItemFromB64(b64);
                if (it == null) continue;
                RectTransform rr = Row(c, 28f, 6f);
                Icon(rr, IconOf(it.m_shared), 24f);
                Text(rr, Localization.instance.Localize(it.m_shared.m_name) + (it.m_stack > 1 ? $" x{it.m_stack}" : ""), 13f);
            }
            Space(c, 6f);
            RectTransform br = Row(c, 32f, 8f);
            Btn(br, "Retirar tudo", () =>
            {
                // Claims all gold and items in one request. Dirty makes the rebuilt tab reread the
                // mail.
                AuctionHouse.RequestClaim(_container);
                Dirty = true;
                _win?.Build(true);
            }, 160f, 28f);
        }
    }
}
