using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Cities;
using ValheimMMO.Config;
using ValheimMMO.InventorySlots;
using ValheimMMO.Progression;

namespace ValheimMMO.Market
{
    /// <summary>
    /// Casa de Leilões — mercado global do servidor. O anúncio guarda o ITEM
    /// SERIALIZADO (ZPackage em base64, com quality/variant/customData/crafter)
    /// na ZDO do contêiner dono.
    ///
    /// Ninguém acessa o contêiner de outro player: tudo é RPC para o dono do
    /// contêiner.
    ///   - List: vendedor → dono: {uid, nome, itemB64, preço}. Dono grava.
    ///   - Buy : comprador → dono: {uid, id}. Dono põe o ouro (− taxa) na caixa
    ///     postal do VENDEDOR e entrega o item ao comprador por routed RPC.
    ///   - Cancel/Claim: caixa postal. Tudo persiste na ZDO do contêiner.
    /// </summary>
    internal static class AuctionHouse
    {
        /// <summary>Tag da ZDO: marca quem é leilão (dono e clientes, após o cache).</summary>
        public const string ZdoTag = "mmo_auction";
        private const string ZdoListings = "mmo_ah";
        private const string ZdoOrders = "mmo_ah_orders";
        private const string ZdoMail = "mmo_ah_mail";
        private const string ZdoNext = "mmo_ah_next";

        private const string RpcList = "MMO_AH_List";
        private const string RpcBuy = "MMO_AH_Buy";
        private const string RpcCancel = "MMO_AH_Cancel";
        private const string RpcClaim = "MMO_AH_Claim";
        private const string RpcOrder = "MMO_AH_Order";
        private const string RpcFulfill = "MMO_AH_Fulfill";
        private const string RpcCancelOrder = "MMO_AH_CancelOrder";
        /// <summary>Entrega ao dono da caixa postal: ZPackage {ouro, itens b64[], msg}.</summary>
        private const string RoutedDeliver = "ValheimMMO_AH_Deliver";
        /// <summary>Msg ao player (reembolso ou aviso).</summary>
        private const string RoutedMsg = "ValheimMMO_AH_Msg";
        private const string CoinsName = "$item_coins";

        /// <summary>Pendências de compra por id: preço devolvido se falhar.</summary>
        internal static readonly Dictionary<int, int> PendingBuy = new Dictionary<int, int>();

        /// <summary>É Casa de Leilões? (contêiner forjado com o tag).</summary>
        public static bool IsAuction(Container c)
        {
            ZNetView v = c?.m_nview;
            return v != null && v.IsValid() && v.GetZDO().GetBool(ZdoTag, false);
        }

        /// <summary>
        /// Identidade dona do mercado: o player ID do player local, via
        /// <c>Player.GetPlayerID()</c> (o mesmo a cada sessão). NUNCA derivado de nome/apelido.
        /// 0 = sem player (server headless).
        /// </summary>
        public static long MyUid =>
            Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        /// <summary>Player ID do personagem da sessão (ZDO do personagem); a própria sessão se não achar.</summary>
        private static long PlayerIdOf(long session)
        {
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                if (pi.m_characterID.UserID == session)
                    return ZDOMan.instance.GetZDO(pi.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) ?? session;
            return session;
        }

        /// <summary>Sessão (para routed RPC) do player ID; o próprio id se não achar.</summary>
        private static long SessionOf(long playerId)
        {
            foreach (ZNet.PlayerInfo pi in ZNet.instance.GetPlayerList())
                if (ZDOMan.instance.GetZDO(pi.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    return pi.m_characterID.UserID;
            return playerId;
        }

        /// <summary>Dia atual (EnvMan) para o vencimento por tempo absoluto.</summary>
        public static int Today() =>
            EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

        public static List<Listing> ReadListings(ZDO zdo)
        {
            List<Listing> list = new List<Listing>();
            string raw = zdo?.GetString(ZdoListings, "") ?? "";
            if (raw.Length == 0) return list;
            foreach (string seg in raw.Split(';'))
            {
                Listing l = Listing.Parse(seg);
                if (l != null) list.Add(l);
            }
            return list;
        }

        private static void WriteListings(ZDO zdo, List<Listing> list)
        {
            List<string> segs = new List<string>();
            foreach (Listing l in list) segs.Add(l.Serialize());
            zdo.Set(ZdoListings, string.Join(";", segs));
        }

        public static List<Order> ReadOrders(ZDO zdo)
        {
            List<Order> list = new List<Order>();
            string raw = zdo?.GetString(ZdoOrders, "") ?? "";
            if (raw.Length == 0) return list;
            foreach (string seg in raw.Split(';'))
            {
                Order o = Order.Parse(seg);
                if (o != null) list.Add(o);
            }
            return list;
        }

        private static void WriteOrders(ZDO zdo, List<Order> list)
        {
            List<string> segs = new List<string>();
            foreach (Order o in list) segs.Add(o.Serialize());
            zdo.Set(ZdoOrders, string.Join(";", segs));
        }

        /// <summary>Assinatura bruta (anúncios+encomendas) para a UI detectar mudança.</summary>
        public static string RawSignature(ZDO zdo) =>
            (zdo?.GetString(ZdoListings, "") ?? "") + "\n" + (zdo?.GetString(ZdoOrders, "") ?? "");

        public static Dictionary<long, Mail> ReadMail(ZDO zdo)
        {
            Dictionary<long, Mail> map = new Dictionary<long, Mail>();
            string raw = zdo?.GetString(ZdoMail, "") ?? "";
            if (raw.Length == 0) return map;
            foreach (string seg in raw.Split(';'))
            {
                Mail m = Mail.Parse(seg);
                if (m != null) map[m.Uid] = m;
            }
            return map;
        }

        private static void WriteMail(ZDO zdo, Dictionary<long, Mail> mail)
        {
            // Entradas vazias somem (caixa postal esvaziou = ZDO menor).
            List<string> segs = new List<string>();
            foreach (Mail m in mail.Values)
                if (m.Gold > 0 || m.Items.Count > 0) segs.Add(m.Serialize());
            zdo.Set(ZdoMail, string.Join(";", segs));
        }

        private static Mail MailOf(Dictionary<long, Mail> mail, long uid)
        {
            if (!mail.TryGetValue(uid, out Mail m))
            {
                m = new Mail { Uid = uid };
                mail[uid] = m;
            }
            return m;
        }

        /// <summary>Caixa postal do meu UID neste contêiner (cliente, do cache).</summary>
        public static Mail MyMail(ZDO zdo)
        {
            ReadMail(zdo).TryGetValue(MyUid, out Mail m);
            return m;
        }

        // ---------------------------------------------------------------
        // ITEM SERIALIZADO

        /// <summary>
        /// Item → base64: prefab, stack, durabilidade, quality, variant,
        /// crafter, customData, worldLevel.
        /// </summary>
        public static string ItemToB64(ItemDrop.ItemData item)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData?.Count ?? 0);
            if (item.m_customData != null)
                foreach (var kv in item.m_customData)
                {
                    pkg.Write(kv.Key);
                    pkg.Write(kv.Value);
                }
            pkg.Write(item.m_worldLevel);
            return pkg.GetBase64();
        }

        /// <summary>
        /// Base64 → item recriado do prefab + propriedades gravadas (ou null se o
        /// prefab não existir ou o pacote for inválido). Nunca inventa item.
        /// </summary>
        public static ItemDrop.ItemData ItemFromB64(string b64)
        {
            try
            {
                ZPackage pkg = new ZPackage(b64);
                string prefab = pkg.ReadString();
                GameObject prefabGo = ObjectDB.instance?.GetItemPrefab(prefab);
                var drop = prefabGo?.GetComponent<ItemDrop>();
                if (drop == null) return null;
                ItemDrop.ItemData it = drop.m_itemData.Clone();
                it.m_dropPrefab = prefabGo;
                it.m_stack = Mathf.Clamp(pkg.ReadInt(), 1, Mathf.Max(1, it.m_shared.m_maxStackSize));
                it.m_durability = pkg.ReadSingle();
                it.m_quality = pkg.ReadInt();
                it.m_variant = pkg.ReadInt();
                it.m_crafterID = pkg.ReadLong();
                it.m_crafterName = pkg.ReadString();
                int count = pkg.ReadInt();
                it.m_customData = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                    it.m_customData[pkg.ReadString()] = pkg.ReadString();
                it.m_worldLevel = (byte)pkg.ReadInt();
                it.m_equipped = false;
                return it;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Mercado] item invalido: " + ex.Message);
                return null;
            }
        }

        /// <summary>Dados compartilhados do prefab pelo nome (usado nas encomendas).</summary>
        public static ItemDrop.ItemData.SharedData SharedOf(string prefab) =>
            ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;

        /// <summary>Entrega o item na mochila (ou derruba aos pés se estiver cheia).</summary>
        public static void GiveItem(Player p, ItemDrop.ItemData data)
        {
            if (p == null || data == null) return;
            if (p.GetInventory().AddItem(data)) return;
            ItemDrop.DropItem(data, data.m_stack, p.transform.position + Vector3.up + p.transform.forward * 0.5f, Quaternion.identity);
            p.Message(MessageHud.MessageType.TopLeft, "Mochila cheia: o item caiu aos seus pes.");
        }

        // ---------------------------------------------------------------
        // MOEDAS

        public static int Gold(Player p) => p?.GetInventory().CountItems(CoinsName) ?? 0;

        private static bool TakeGold(Player p, int amount)
        {
            if (amount <= 0) return true;
            if (Gold(p) < amount) return false;
            p.GetInventory().RemoveItem(CoinsName, amount);
            return true;
        }

        // ---------------------------------------------------------------
        // VALIDAÇÕES

        /// <summary>Item listável? (não lista o impossível.)</summary>
        public static bool CanList(ItemDrop.ItemData item, out string why)
        {
            why = null;
            if (item == null || item.m_shared == null || item.m_dropPrefab == null)
            {
                why = "item invalido";
                return false;
            }
            if (item.m_dropPrefab.name == "Coins") { why = "moedas nao"; return false; }
            if (item.m_shared.m_questItem) { why = "item de missao"; return false; }
            // Equipado (ou em slot de equipamento) não vende.
            if (item.m_equipped || EquipmentRow.IsInEquipSlot(item)) { why = "desequipe primeiro"; return false; }
            return true;
        }

        /// <summary>Total de um prefab na mochila (só itens listáveis contam p/ encomenda).</summary>
        public static int CountItems(Player p, string prefab)
        {
            if (p == null || string.IsNullOrEmpty(prefab)) return 0;
            int total = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == prefab && CanList(it, out _))
                    total += it.m_stack;
            return total;
        }

        /// <summary>Retira da mochila o stack pedido (saindo de lá) e devolve os itens serializados.</summary>
        private static List<string> TakeItems(Player p, string prefab, int count)
        {
            List<string> outB64 = new List<string>();
            Inventory inv = p.GetInventory();
            int left = count;
            foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (left <= 0) break;
                if (it.m_dropPrefab == null || it.m_dropPrefab.name != prefab) continue;
                if (!CanList(it, out _)) continue;
                int take = Math.Min(left, it.m_stack);
                ItemDrop.ItemData part = it.Clone();
                part.m_stack = take;
                outB64.Add(ItemToB64(part));
                inv.RemoveItem(it, take);
                left -= take;
            }
            return outB64;
        }

        public static int Fee(int price) =>
            Mathf.CeilToInt(price * Mathf.Clamp(ModConfig.AuctionListingFeePercent.Value, 0f, 50f) / 100f);

        public static int Tax(int price) =>
            Mathf.CeilToInt(price * Mathf.Clamp(ModConfig.AuctionSaleTaxPercent.Value, 0f, 50f) / 100f);

        // ---------------------------------------------------------------
        // API DESTE CLIENTE (a UI chama estas; feitura via RPC ao dono)

        /// <summary>Pedido de anúncio (taxa + remoção do item). Devolve a mensagem ao jogador.</summary>
        public static string RequestList(Container c, Player p, ItemDrop.ItemData item, int price)
        {
            if (!IsAuction(c) || p == null) return "Casa de Leiloes indisponivel.";
            if (!CanList(item, out string why)) return why;
            if (price < 1) return "Preco minimo: 1.";
            ZDO zdo = c.m_nview.GetZDO();
            int mine = 0;
            foreach (Listing l in ReadListings(zdo)) if (l.Seller == MyUid) mine++;
            if (mine >= ModConfig.AuctionMaxPerPlayer.Value)
                return $"Voce ja tem {mine} anuncios (maximo {ModConfig.AuctionMaxPerPlayer.Value}).";
            if (ReadListings(zdo).Count >= ModConfig.AuctionMaxListings.Value)
                return "A Casa de Leiloes esta cheia.";
            int fee = Fee(price);
            if (Gold(p) < fee) return $"Taxa de anuncio: {fee} moedas. Voce nao tem.";
            string b64 = ItemToB64(item);
            p.GetInventory().RemoveItem(item);
            TakeGold(p, fee);
            c.m_nview.InvokeRPC(RpcList, MyUid, p.GetPlayerName(), b64, price);
            Plugin.Log.LogInfo($"[Mercado] pedido de anuncio: {item.m_dropPrefab.name} x{item.m_stack} por {price} (taxa {fee}).");
            return $"Anunciado por {price} moedas (taxa {fee}).";
        }

        /// <summary>Pedido de compra (paga o preço). null = ok; senão razão.</summary>
        public static string RequestBuy(Container c, Player p, Listing l)
        {
            if (!IsAuction(c) || p == null || l == null) return "Casa de Leiloes indisponivel.";
            if (l.Seller == MyUid) return "Esse anuncio e seu. Use Cancelar.";
            if (!TakeGold(p, l.Price)) return $"Voce nao tem {l.Price} moedas.";
            c.m_nview.InvokeRPC(RpcBuy, MyUid, l.Id);
            Plugin.Log.LogInfo($"[Mercado] pedido de compra #{l.Id} por {l.Price}.");
            return null;
        }

        public static void RequestCancel(Container c, Listing l)
        {
            if (!IsAuction(c) || l == null || l.Seller != MyUid) return;
            c.m_nview.InvokeRPC(RpcCancel, MyUid, l.Id);
        }

        public static void RequestClaim(Container c)
        {
            if (!IsAuction(c)) return;
            c.m_nview.InvokeRPC(RpcClaim, MyUid);
        }

        /// <summary>
        /// Pedido de encomenda: paga o preço AGORA e o ouro fica com o dono do
        /// leilão (devolvido ao player na caixa postal se cancelar).
        /// </summary>
        public static string RequestOrder(Container c, Player p, string prefab, int stack, int price)
        {
            if (!IsAuction(c) || p == null) return "Casa de Leiloes indisponivel.";
            ItemDrop.ItemData.SharedData sh = SharedOf(prefab);
            if (sh == null || prefab == "Coins") return "Item invalido.";
            if (stack < 1) return "Quantidade minima: 1.";
            if (price < 1) return "Preco minimo: 1.";
            List<Order> orders = ReadOrders(c.m_nview.GetZDO());
            int mine = 0;
            foreach (Order o in orders) if (o.Buyer == MyUid) mine++;
            if (mine >= ModConfig.AuctionMaxPerPlayer.Value)
                return $"Voce ja tem {mine} encomendas (maximo {ModConfig.AuctionMaxPerPlayer.Value}).";
            if (orders.Count >= ModConfig.AuctionMaxListings.Value)
                return "A Casa de Leiloes esta cheia de encomendas.";
            if (!TakeGold(p, price)) return $"Voce nao tem {price} moedas.";
            c.m_nview.InvokeRPC(RpcOrder, MyUid, p.GetPlayerName(), prefab, stack, price);
            Plugin.Log.LogInfo($"[Mercado] pedido de encomenda: {prefab} x{stack} por {price}.");
            return $"Encomenda registrada: {Localization.instance.Localize(sh.m_name)} x{stack} por {price} moedas (pagas agora; voltam se cancelar).";
        }

        /// <summary>
        /// Entrega itens da sua mochila para atender a encomenda (decisão do
        /// vendedor). Devolve a mensagem ao jogador.
        /// </summary>
        public static string RequestFulfill(Container c, Player p, Order o)
        {
            if (!IsAuction(c) || p == null || o == null) return "Casa de Leiloes indisponivel.";
            if (o.Buyer == MyUid) return "Essa encomenda e sua.";
            if (CountItems(p, o.Prefab) < o.Stack)
                return $"Voce nao tem {o.Stack}x {o.ItemName} na mochila.";
            // Retira DA MOCHILA JÁ: se não rolar, o dono devolve os itens.
            List<string> b64s = TakeItems(p, o.Prefab, o.Stack);
            ZPackage pkg = new ZPackage();
            pkg.Write(b64s.Count);
            foreach (string s in b64s) pkg.Write(s);
            c.m_nview.InvokeRPC(RpcFulfill, MyUid, p.GetPlayerName(), o.Id, pkg);
            Plugin.Log.LogInfo($"[Mercado] atendendo encomenda #{o.Id}: {o.Prefab} x{o.Stack}.");
            return $"Encomenda atendida: {o.ItemName} x{o.Stack}. Voce recebe {Mathf.Max(0, o.Price - Tax(o.Price))} moedas.";
        }

        /// <summary>Cancela sua encomenda; o ouro volta na caixa postal.</summary>
        public static void RequestCancelOrder(Container c, Order o)
        {
            if (!IsAuction(c) || o == null || o.Buyer != MyUid) return;
            c.m_nview.InvokeRPC(RpcCancelOrder, MyUid, o.Id);
        }

        // ---------------------------------------------------------------
        // REGISTRO NO DONO

        /// <summary>
        /// Liga um contêiner-leilão como central do mercado: registra os RPCs
        /// neste contêiner e garante o AuctionTicker nele.
        /// </summary>
        internal static void RegisterView(Container c)
        {
            ZNetView v = c.m_nview;
            v.Register<long, string, string, int>(RpcList,
                (long sender, long uid, string name, string b64, int price) => OwnerList(c, sender, name, b64, price));
            v.Register<long, int>(RpcBuy,
                (long sender, long uid, int id) => OwnerBuy(c, sender, id));
            v.Register<long, int>(RpcCancel,
                (long sender, long uid, int id) => OwnerCancel(c, sender, id));
            v.Register<long>(RpcClaim,
                (long sender, long uid) => OwnerClaim(c, sender));
            v.Register<long, string, string, int, int>(RpcOrder,
                (long sender, long uid, string name, string prefab, int stack, int price) => OwnerOrder(c, sender, name, prefab, stack, price));
            v.Register<long, string, int, ZPackage>(RpcFulfill,
                (long sender, long uid, string name, int id, ZPackage pkg) => OwnerFulfill(c, sender, name, id, pkg));
            v.Register<long, int>(RpcCancelOrder,
                (long sender, long uid, int id) => OwnerCancelOrder(c, sender, id));
            if (c.GetComponent<AuctionTicker>() == null)
                c.gameObject.AddComponent<AuctionTicker>();
        }

        private static bool Owner(Container c) =>
            c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner();

        // ---------------------------------------------------------------
        // EXECUÇÃO NO DONO

        private static void OwnerList(Container c, long uid, string name, string b64, int price)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            ItemDrop.ItemData item = ItemFromB64(b64);
            if (item == null) // NUNCA inventa item.
            {
                Deliver(uid, Fee(price), new List<string> { b64 }, "Anuncio recusado: item invalido. Fale com o admin.");
                return;
            }
            List<Listing> list = ReadListings(zdo);
            int id = zdo.GetInt(ZdoNext, 1);
            zdo.Set(ZdoNext, id + 1);
            list.Add(new Listing
            {
                Id = id, Seller = PlayerIdOf(uid), SellerName = Listing.Esc(name),
                ItemB64 = b64, ItemName = Listing.Esc(Localization.instance.Localize(item.m_shared.m_name)),
                Prefab = item.m_dropPrefab.name, Stack = item.m_stack,
                Quality = item.m_quality, Price = Mathf.Max(1, price),
                Day = Today()
            });
            WriteListings(zdo, list);
            Plugin.Log.LogInfo($"[Mercado] anuncio #{id}: {item.m_dropPrefab.name} x{item.m_stack} de {name} por {price}.");
        }

        private static void OwnerBuy(Container c, long buyer, int id)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            List<Listing> list = ReadListings(zdo);
            Listing l = list.Find(x => x.Id == id);
            if (l == null)
            {
                // ouro também volta: o cliente tirou do saldo antes do leilão.
                RefundLater(buyer, id);
                Deliver(buyer, 0, null, "Esse anuncio ja foi vendido ou cancelado. Ouro devolvido.");
                return;
            }
            list.Remove(l);
            WriteListings(zdo, list);
            // Vendedor recebe ouro − taxa de venda na CAIXA POSTAL; comprador recebe o item.
            Dictionary<long, Mail> mail = ReadMail(zdo);
            MailOf(mail, l.Seller).Gold += Math.Max(0, l.Price - Tax(l.Price));
            WriteMail(zdo, mail);
            Deliver(buyer, 0, new List<string> { l.ItemB64 }, $"Comprado: {l.ItemName} x{l.Stack} por {l.Price}.");
            Plugin.Log.LogInfo($"[Mercado] venda #{id}: {l.Prefab} x{l.Stack} por {l.Price}; vendedor {l.SellerName} recebe {l.Price - Tax(l.Price)}.");
        }

        /// <summary>Pede ao cliente do comprador que devolva o ouro da compra pendente.</summary>
        private static void RefundLater(long buyer, int id)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(buyer, RoutedMsg, $"refund:{id}");
        }

        private static void OwnerCancel(Container c, long uid, int id)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            List<Listing> list = ReadListings(zdo);
            long pid = PlayerIdOf(uid);
            Listing l = list.Find(x => x.Id == id && x.Seller == pid);
            if (l == null) return;
            list.Remove(l);
            WriteListings(zdo, list);
            Dictionary<long, Mail> mail = ReadMail(zdo);
            MailOf(mail, pid).Items.Add(l.ItemB64);
            WriteMail(zdo, mail);
            Plugin.Log.LogInfo($"[Mercado] anuncio #{id} cancelado; item na caixa postal de {l.SellerName}.");
        }

        /// <summary>Entrega a caixa postal do uid: itens na mochila (drop se cheia), ouro na carteira.</summary>
        private static void OwnerClaim(Container c, long uid)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            Dictionary<long, Mail> mail = ReadMail(zdo);
            long pid = PlayerIdOf(uid);
            if (!mail.TryGetValue(pid, out Mail m) || (m.Gold <= 0 && m.Items.Count == 0)) return;
            mail.Remove(pid); // zera antes (claim não duplica).
            WriteMail(zdo, mail);
            Deliver(uid, m.Gold, m.Items, $"Caixa postal: {m.Gold} moedas e {m.Items.Count} item(ns).");
            Plugin.Log.LogInfo($"[Mercado] caixa postal entregue a {uid}: {m.Gold} moedas, {m.Items.Count} itens.");
        }

        /// <summary>Encomenda: guarda a postagem e reserva o ouro (já retirado do comprador).</summary>
        private static void OwnerOrder(Container c, long uid, string name, string prefab, int stack, int price)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            ItemDrop.ItemData.SharedData sh = SharedOf(prefab);
            if (sh == null)
            {
                Deliver(uid, Mathf.Max(0, price), null, "Encomenda recusada: item invalido. Ouro devolvido.");
                return;
            }
            List<Order> orders = ReadOrders(zdo);
            int id = zdo.GetInt(ZdoNext, 1);
            zdo.Set(ZdoNext, id + 1);
            orders.Add(new Order
            {
                Id = id, Buyer = PlayerIdOf(uid), BuyerName = Listing.Esc(name), Prefab = prefab,
                ItemName = Listing.Esc(Localization.instance.Localize(sh.m_name)), Stack = Mathf.Max(1, stack),
                Price = Mathf.Max(1, price), Day = Today()
            });
            WriteOrders(zdo, orders);
            Plugin.Log.LogInfo($"[Mercado] encomenda #{id}: {prefab} x{stack} de {name} por {price}.");
        }

        /// <summary>
        /// Atende encomenda: os itens vêm no ZPackage já RETIRADOS da mochila do
        /// vendedor; conferimos contagem + prefab. Se OK: caixa postal do
        /// comprador ganha os itens; o ouro − taxa vai direto ao vendedor.
        /// Senão devolve os itens ao vendedor.
        /// </summary>
        private static void OwnerFulfill(Container c, long seller, string sellerName, int id, ZPackage pkg)
        {
            if (!Owner(c) || pkg == null) return;
            ZDO zdo = c.m_nview.GetZDO();
            pkg.SetPos(0);
            int n = pkg.ReadInt();
            List<string> b64s = new List<string>();
            for (int i = 0; i < n; i++) b64s.Add(pkg.ReadString());
            List<Order> orders = ReadOrders(zdo);
            Order o = orders.Find(x => x.Id == id);
            if (o == null)
            {
                Deliver(seller, 0, b64s, "Essa encomenda ja foi atendida ou cancelada. Itens devolvidos.");
                return;
            }
            int total = 0;
            foreach (string b in b64s)
            {
                ItemDrop.ItemData it = ItemFromB64(b);
                if (it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == o.Prefab)
                    total += it.m_stack;
            }
            if (total < o.Stack)
            {
                Deliver(seller, 0, b64s, "Quantidade insuficiente para a encomenda. Itens devolvidos.");
                return;
            }
            orders.Remove(o);
            WriteOrders(zdo, orders);
            Dictionary<long, Mail> mail = ReadMail(zdo);
            MailOf(mail, o.Buyer).Items.AddRange(b64s);
            WriteMail(zdo, mail);
            int take = Math.Max(0, o.Price - Tax(o.Price));
            Deliver(seller, take, null, $"Encomenda atendida: {o.ItemName} x{o.Stack}. Voce recebeu {take} moedas.");
            ZRoutedRpc.instance?.InvokeRoutedRPC(SessionOf(o.Buyer), RoutedMsg,
                $"Sua encomenda ({o.ItemName} x{o.Stack}) foi atendida por {sellerName}: retire na Casa de Leiloes.");
            Plugin.Log.LogInfo($"[Mercado] encomenda #{id} atendida por {sellerName}: {o.Prefab} x{o.Stack}; recebe {take}; itens na caixa postal de {o.BuyerName}.");
        }

        /// <summary>Comprador cancela a encomenda não atendida → ouro volta na caixa postal.</summary>
        private static void OwnerCancelOrder(Container c, long uid, int id)
        {
            if (!Owner(c)) return;
            ZDO zdo = c.m_nview.GetZDO();
            List<Order> orders = ReadOrders(zdo);
            long pid = PlayerIdOf(uid);
            Order o = orders.Find(x => x.Id == id && x.Buyer == pid);
            if (o == null) return;
            orders.Remove(o);
            WriteOrders(zdo, orders);
            Dictionary<long, Mail> mail = ReadMail(zdo);
            MailOf(mail, pid).Gold += o.Price;
            WriteMail(zdo, mail);
            Plugin.Log.LogInfo($"[Mercado] encomenda #{id} cancelada; {o.Price} moedas na caixa postal de {o.BuyerName}.");
        }

        /// <summary>Vencimento por tempo absoluto: anúncios com mais de N dias voltam p/ caixa postal.</summary>
        internal static void OwnerExpire(Container c)
        {
            if (!Owner(c)) return;
            int days = ModConfig.AuctionListingDays.Value;
            if (days <= 0) return;
            ZDO zdo = c.m_nview.GetZDO();
            List<Listing> list = ReadListings(zdo);
            int today = Today();
            List<Listing> expired = list.FindAll(l => today >= l.Day + days);
            if (expired.Count == 0) return;
            Dictionary<long, Mail> mail = ReadMail(zdo);
            foreach (Listing l in expired)
            {
                list.Remove(l);
                MailOf(mail, l.Seller).Items.Add(l.ItemB64);
            }
            WriteListings(zdo, list);
            WriteMail(zdo, mail);
            Plugin.Log.LogInfo($"[Mercado] {expired.Count} anuncio(s) vencido(s) devolvido(s).");
        }

        /// <summary>
        /// Entrega ouro, itens e mensagem ao player do uid por routed RPC.
        /// </summary>
        private static void Deliver(long uid, int gold, List<string> items, string message)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(gold);
            pkg.Write(items?.Count ?? 0);
            if (items != null) foreach (string b in items) pkg.Write(b);
            pkg.Write(message ?? "");
            ZRoutedRpc.instance?.InvokeRoutedRPC(uid, RoutedDeliver, pkg);
        }

        internal static void Register()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.Register<ZPackage>(RoutedDeliver, OnDeliver);
            routed.Register<string>(RoutedMsg, OnMsg);
        }

        private static void OnDeliver(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || pkg == null) return;
            pkg.SetPos(0);
            int gold = pkg.ReadInt();
            int n = pkg.ReadInt();
            for (int i = 0; i < n; i++)
            {
                ItemDrop.ItemData it = ItemFromB64(pkg.ReadString());
                GiveItem(p, it);
            }
            string msg = pkg.ReadString();
            if (gold > 0) KillXpNetwork.GiveGoldPublic(p, gold, msg);
            else if (!string.IsNullOrEmpty(msg)) p.Message(MessageHud.MessageType.Center, msg);
            PendingBuy.Clear();
            AuctionUI.Dirty = true;
        }

        private static void OnMsg(long sender, string msg)
        {
            Player p = Player.m_localPlayer;
            if (p == null || msg == null) return;
            if (msg.StartsWith("refund:") && int.TryParse(msg.Substring(7), out int id)
                && PendingBuy.TryGetValue(id, out int gold))
            {
                PendingBuy.Remove(id);
                KillXpNetwork.GiveGoldPublic(p, gold, "Anuncio ja vendido: ouro devolvido.");
            }
            else p.Message(MessageHud.MessageType.Center, msg);
            AuctionUI.Dirty = true;
        }

        // ---------------------------------------------------------------
        // COLOCAÇÃO

        /// <summary>
        /// Instancia a central do mercado numa praça: baú de madeira padrão do
        /// jogo, persistente, marcado como peça da cidade, tagueado e registrado.
        /// </summary>
        internal static bool SpawnChest(Vector3 pos, Quaternion rot)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab("piece_chest_wood");
            if (prefab == null) return false;
            pos.y = CitySystem.GroundY(pos);
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, rot);
            var nv = go.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return false;
            ZDO zdo = nv.GetZDO();
            zdo.Persistent = true;
            zdo.Set("mmo_city_piece", true);
            zdo.Set(ZdoTag, true);
            Container cont = go.GetComponent<Container>();
            if (cont != null) RegisterView(cont);
            Plugin.Log.LogInfo($"[Mercado] Casa de Leiloes em {pos}.");
            return true;
        }
    }
}
