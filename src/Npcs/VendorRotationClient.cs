using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Events;
using ValheimMMO.Loot;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.UI;
using ValheimMMO.World;

namespace ValheimMMO.Npcs
{
    // Limited offers, the player's half. Buys go through escrow, and the
    // server refunds a refused purchase.
    public static class VendorRotationClient
    {
        private static ZRoutedRpc _registeredOn;
        private static readonly Dictionary<string, Held> Replies = new Dictionary<string, Held>();
        /// <summary>
        /// This counts stock replies that parsed and were stored.
        /// </summary>
        public static int Lists;
        // The purchase in flight (Buy refuses until it has an answer).
        public static string Pending;
        public static readonly List<string> Log = new List<string>();
        public static Action Changed;
        // Shown in the calendar read-model as flavour; item stocks stay hidden.
        public const string RestockDetail = "New limited stock, a few of each, while it lasts. Visit to see what's for sale.";

        // Calendar read-model: each limited-offer slot across the next 48 hours,
        // computed from the same Plan the server uses (deterministic, no stock).
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each entry covers one limited-offer slot that overlaps the window. The window is clipped
        /// so it starts no earlier than now and ends no later than now plus 48 hours. With slot =
        /// 3600, a = 5400 and b = 12000, Plan is asked for n = 1, 2 and 3; it stops at 4 because 4
        /// * 3600 is not below 12000.
        /// </summary>
        private static IEnumerable<CalendarEntry> CalendarOffers(DateTime fromUtc, DateTime toUtc, DateTime nowUtc)
        {
            var list = new List<CalendarEntry>();
            long slot = VendorRotation.SlotSeconds;
            // A zero or negative slot length would divide by zero at a / slot, so no entries are
            // listed.
            if (slot <= 0) return list;
            DateTime f = fromUtc > nowUtc ? fromUtc : nowUtc;
            DateTime t = toUtc < nowUtc.AddDays(2) ? toUtc : nowUtc.AddDays(2);
            // An empty or inverted window, for example one lying wholly in the past, gives no
            // entries.
            if (t <= f) return list;
            long a = (long)(f - Epoch).TotalSeconds, b = (long)(t - Epoch).TotalSeconds;
            foreach (var v in VendorRotation.Data.vendors)
            {
                // A vendor id with no NPC definition is still listed, under its raw id and the
                // "starter" camp.
                NpcDef d = QuestManager.Db.npcs.FirstOrDefault(n => n.id == v.vendor);
                string label = d != null ? d.name : v.vendor;
                string camp = d != null && d.camp != null ? d.camp : "starter";
                Camps.Camp c = Camps.Get(camp);
                for (long n = a / slot; n * slot < b; n++)
                {
                    LimitedOffer o = VendorRotation.Plan(v.vendor, n);
                    // Plan may return nothing for a slot. Only offers that overlap [a, b) are
                    // kept.
                    if (o == null || o.End <= a || o.Start >= b) continue;
                    list.Add(new CalendarEntry
                    {
                        Id = "vendor:" + o.Id,
                        Category = "vendor",
                        Start = Epoch.AddSeconds(o.Start),
                        End = Epoch.AddSeconds(o.End),
                        Title = label + " restocks" + (c != null ? " (" + c.Name + ")" : ""),
                        Detail = RestockDetail
                    });
                }
            }
            return list;
        }

        public static void Tick()
        {
            // The calendar source is registered once per process, whether or not a connection
            // exists.
            if (!_calendar) { _calendar = true; GameCalendar.Register("vendors", CalendarOffers); }
            // Without a router, connection state is dropped so that replies and an unanswered
            // purchase do not carry into the next session.
            if (ZRoutedRpc.instance == null) { _registeredOn = null; Replies.Clear(); Pending = null; return; }
            // Handlers are registered once per router instance, and again on the new instance
            // after a reconnect.
            if (_registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<string>("ValheimMMO_VrList", RPC_List);
            _registeredOn.Register<string>("ValheimMMO_VrResult", RPC_Result);
        }

        private static void Note(string line)
        {
            Log.Add(line);
            // Only the newest 40 lines are kept.
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        // Ask for a vendor's stock.
        public static void Request(string vendor)
        {
            if (ZRoutedRpc.instance == null || string.IsNullOrEmpty(vendor)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VrReq", vendor);
        }

        public static RotationReply Get(string vendor)
        {
            Held h;
            if (vendor == null || !Replies.TryGetValue(vendor, out h)) return null;
            // A daily stock keeps the reply alive while its own time runs.
            bool bonus = h.Reply.Daily != null && h.Reply.Daily.Count > 0
                && h.Reply.DailyLeft - (long)(Time.realtimeSinceStartup - h.At) > 0;
            return SecondsLeft(h.Reply, h.At) > 0 || bonus ? h.Reply : null;
        }

        // A stock's restock countdown, ticking like the others; 0 when there is none.
        public static long RestockIn(string vendor, LimitedItem it)
        {
            Held h;
            if (vendor == null || it == null || !Replies.TryGetValue(vendor, out h)) return 0;
            if (it.RestockIn <= 0) return 0;
            // While a restock is due this never shows 0; it stays at 1 until a newer reply
            // replaces the held one.
            return Math.Max(1, it.RestockIn - (long)(Time.realtimeSinceStartup - h.At));
        }

        public static long SecondsLeft(string vendor)
        {
            Held h;
            return vendor == null || !Replies.TryGetValue(vendor, out h) ? 0 : SecondsLeft(h.Reply, h.At);
        }

        // The server sends the real remaining time, so an adjusted
        // host clock cannot refresh a sold-out offer (or extend one).
        private static long SecondsLeft(RotationReply r, float at)
            => r?.Offer == null ? 0 : r.Left - (long)(Time.realtimeSinceStartup - at);

        // Seconds until the server's next offer, -1 without an answer.
        public static long NextIn(string vendor)
            => vendor != null && Replies.TryGetValue(vendor, out var h) ? h.Reply.NextIn : -1;

        /// <summary>
        /// Examples: 3725 gives "1h 02m", 89 gives "89s", and 150 gives "3m", because the 90 to
        /// 3599 range rounds to the nearest minute: (150 + 30) / 60 = 3.
        /// </summary>
        public static string Span(long seconds)
        {
            seconds = Math.Max(0, seconds);
            if (seconds >= 3600) return string.Format("{0}h {1:00}m", seconds / 3600, seconds % 3600 / 60);
            if (seconds < 90) return seconds + "s";
            return ((seconds + 30) / 60) + "m";
        }

        // The money leaves at once (escrow first, like every spend), the goods
        // arrive with the reply. Returns why it refused, or null once the
        // answer is coming.
        public static string Buy(Player player, string vendor, LimitedOffer offer, LimitedItem item, int pay)
        {
            // Every refusal up to the inventory check returns before any money moves.
            if (player == null || offer == null || item == null || ZRoutedRpc.instance == null) return "not ready";
            if (Pending != null) return "Wait for the last purchase";
            if (item.Left <= 0) return "Sold out";
            if (Gold.Get(player) < pay) return "Not enough money";
            GameObject go = ObjectDB.instance.GetItemPrefab(item.Prefab);
            if (go == null) return "Unknown item";
            if (!((Humanoid)player).GetInventory().CanAddItem(go, item.Count)) return "Inventory full";
            // The spend, its escrow record and the buy request all sit between Before and After.
            EscrowClient.Before();
            // This can still fail after the balance check; nothing has been recorded yet when it
            // does.
            if (!Gold.TrySpend(player, pay)) { EscrowClient.After(); return "Not enough money"; }
            // The escrow record id goes to the server along with the price.
            long pid = EscrowClient.Record(pay);
            // These fields carry the purchase to RPC_Result. While Pending is set, Buy refuses.
            Pending = item.Prefab;
            _pendingPrice = pay;
            _pendingVendor = vendor;
            _pendingOffer = offer.Id;
            ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VrBuy", vendor, offer.Id, item.Prefab,
                JsonConvert.SerializeObject(new { EscrowId = pid, Paid = (long)pay }));
            EscrowClient.After();
            return null;
        }

        private static int _pendingPrice;
        private static string _pendingVendor, _pendingOffer;

        /// <summary>
        /// A host accepts only its own UID, and a client accepts only the server peer's UID.
        /// </summary>
        private static bool FromServer(long sender)
        {
            if (ZNet.instance == null) return false;
            if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
            ZNetPeer peer = ZNet.instance.GetServerPeer();
            return peer != null && sender == peer.m_uid;
        }

        private static void RPC_List(long sender, string json)
        {
            if (!FromServer(sender)) return;
            RotationReply r;
            // A reply that does not parse is dropped, and the earlier reply for that vendor stays.
            try { r = JsonConvert.DeserializeObject<RotationReply>(json); }
            catch { return; }
            if (r == null || r.Vendor == null) return;
            // This replaces the vendor's earlier reply. At is local real time, which all the
            // countdowns subtract from.
            Replies[r.Vendor] = new Held { Reply = r, At = Time.realtimeSinceStartup };
            Lists++;
            Changed?.Invoke();
        }

        private static void RPC_Result(long sender, string json)
        {
            if (!FromServer(sender)) return;
            RotationBuyResult r;
            try { r = JsonConvert.DeserializeObject<RotationBuyResult>(json); }
            catch { return; }
            // The pending purchase is read and Pending is cleared before any early return, so Buy
            // is open again whatever the outcome.
            string vendor = _pendingVendor, offerId = _pendingOffer;
            int pay = _pendingPrice;
            Pending = null;
            Player player = Player.m_localPlayer;
            if (r == null || player == null) return; // the server's escrow pending stands
            if (!r.Ok)
            {
                // Refunded already; say why.
                Note("refused: " + r.Reason);
                Toast.Show("Limited offer: " + r.Reason, Theme.Bad);
                return;
            }
            // The server has already placed the goods, so nothing is added here.
            if (r.Delivered)
            {
                Note(string.Format("ok {0} x{1} for {2} (delivered)", r.Prefab, r.Count, pay));
                Changed?.Invoke();
                return;
            }
            // Named and crafted goods are built here exactly as the reward
            // paths build them; the goods travel as a string.
            GameObject go = ObjectDB.instance.GetItemPrefab(r.Prefab);
            // Make returns null for a plain item. The room check then uses the prefab and count
            // instead of the built item.
            ItemDrop.ItemData made = go != null ? Make(vendor, r.Prefab) : null;
            bool room = go != null && (made != null ? ((Humanoid)player).GetInventory().CanAddItem(made)
                : ((Humanoid)player).GetInventory().CanAddItem(go, r.Count));
            // Telemetry counts the buy only when there is room; the money already left in Buy.
            if (room) EconomyTelemetry.Count("vendorBuy", pay);
            if (!room)
            {
                // Cannot take it after all: ask the server to refund.
                ZRoutedRpc.instance.InvokeRoutedRPC("ValheimMMO_VrRefund", vendor, offerId);
                Note("failed: money or room");
                // Only room can be short here, since the money was taken in Buy.
                Toast.Show("Inventory full", Theme.Bad);
                return;
            }
            if (made != null) ((Humanoid)player).GetInventory().AddItem(made);
            else ((Humanoid)player).GetInventory().AddItem(go, r.Count);
            Note(string.Format("ok {0} x{1} for {2}", r.Prefab, r.Count, pay));
            Changed?.Invoke();
        }

        // A named or crafted item out of the vendor's current stock.
        private static ItemDrop.ItemData Make(string vendor, string prefab)
        {
            // This is built from the vendor's current reply. Once that has expired, only named
            // items are built, and crafted ones come back as plain.
            return Make(vendor, prefab, Get(vendor)?.Offer);
        }

        // Built from the given offer rather than the vendor's current one;
        // null for a plain item.
        internal static ItemDrop.ItemData Make(string vendor, string prefab, LimitedOffer offer)
        {
            // Named items do not depend on the offer; the prefix is stripped to get the named id.
            if (prefab.StartsWith("MMO_Named_", StringComparison.Ordinal))
                return QuestRewards.Create(NamedItems.Get(prefab.Substring("MMO_Named_".Length)), 0);
            LimitedItem seed = offer != null
                ? offer.Items.FirstOrDefault(i => i.Prefab == prefab) : null;
            int quality;
            // A tag such as "Crafted:3" gives quality 3. A missing seed, another tag or a number
            // that does not parse means a plain item.
            if (seed == null || seed.Tag == null || !seed.Tag.StartsWith("Crafted:", StringComparison.Ordinal)
                || !int.TryParse(seed.Tag.Substring("Crafted:".Length), out quality))
                return null;
            return LootRoller.MakeGear(prefab, quality, Rarity.Uncommon, ItemRole.Any, false);
        }

        /// <summary>
        /// This is a diagnostic snapshot. A null vendor includes every held reply.
        /// </summary>
        public static object Describe(string vendor) => new
        {
            Lists,
            Pending,
            Log = Log.ToArray(),
            Replies = Replies.Where(kv => vendor == null || kv.Key == vendor)
                .ToDictionary(kv => kv.Key, kv => new { kv.Value.Reply, Left = SecondsLeft(kv.Value.Reply, kv.Value.At) }),
        };

        /// <summary>
        /// At is Time.realtimeSinceStartup when the reply arrived.
        /// </summary>
        private class Held
        {
            public RotationReply Reply;
            public float At;
        }

        private static bool _calendar;
    }
}
