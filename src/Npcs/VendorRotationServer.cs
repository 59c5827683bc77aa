using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BepInEx;
using ValheimMMO.Loot;
using ValheimMMO.Pets;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Progression;
using ValheimMMO.Quests;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// The limited offers, on the server. Knows which items are gone for this
    /// offer — shared by everyone — and how many each character has bought of
    /// them. Saved as text, next to the others, so a restart doesn't give out
    /// stock twice.
    /// </summary>
    public static class VendorRotationServer
    {
        /// <summary>
        /// These are the RPC names on the wire. Both ends must use the same strings.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_VrReq";
        public const string ListRpc = "ValheimMMO_VrList";
        public const string BuyRpc = "ValheimMMO_VrBuy";
        public const string ResultRpc = "ValheimMMO_VrResult";
        public const string RefundRpc = "ValheimMMO_VrRefund";

        /// <summary>Last words from the sim side, newest last; empty when
        /// nothing happened.</summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>How many times one character's purchase can be given
        /// back.</summary>
        public const int MaxRefunds = 1;

        /// <summary>What has been sold, by key (offerId|prefab) — for the whole
        /// shop, not each player.</summary>
        public class Store
        {
            public Dictionary<string, int> Sold = new Dictionary<string, int>();

            /// <summary>Per character (lower-cased), by offerId|prefab|name: how
            /// many that one has bought under that cap.</summary>
            public Dictionary<string, int> Bought = new Dictionary<string, int>();

            /// <summary>Offers rolled by hand, by vendor.</summary>
            public Dictionary<string, LimitedOffer> Forced = new Dictionary<string, LimitedOffer>();

            /// <summary>Today's specials, which refill as time passes.</summary>
            public Dictionary<string, DailyStock> Stock =
                new Dictionary<string, DailyStock>();

            /// <summary>By key|character: how many times that purchase has
            /// been given back.</summary>
            public Dictionary<string, int> Refunded =
                new Dictionary<string, int>();
        }

        public class DailyStock
        {
            public int Left;
            public int Qty;

            /// <summary>When the restock countdown last ran.</summary>
            public long At;
        }

        private static string FilePath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "vendor_rotation_sold.json");

        private static Store _store;
        private static ZRoutedRpc _registeredOn;
        private static float _nextPrune;

        /// <summary>Seconds added to the clock — for testing a later slot
        /// without waiting. Zero, no offset.</summary>
        public static long ClockOffset;

        /// <summary>Whether a vendor's offers come from elsewhere rather than
        /// this server's own rotation.</summary>
        public static Func<string, bool> ExternalSeller;

        /// <summary>An external vendor's offer at the given time. Null → no
        /// offer.</summary>
        public static Func<string, long, LimitedOffer> ExternalOffer;

        /// <summary>Why an external vendor refuses this buyer (by peer), or
        /// null.</summary>
        public static Func<string, long, string> ExternalRefuse;

        /// <summary>Fires when an external vendor's list is asked for, with the
        /// asking peer.</summary>
        public static Action<string, long> ExternalRequested;

        /// <summary>The most a remote vendor may undercut its own ware by.</summary>
        public const int MaxExternalDiscountPct = 50;

        /// <summary>
        /// All slot and day math goes through this, so ClockOffset moves offers, daily specials and
        /// pruning together.
        /// </summary>
        public static long Now =>
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset;

        private static bool External(string vendor) =>
            vendor != null && ExternalSeller != null && ExternalSeller(vendor);

        // ---------------- lifecycle ----------------

        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Leaving the world drops the registration, the counts and the pending refunds, so
                // the next world reloads from its file and registers again.
                if (ZNet.instance == null) { _registeredOn = null; _store = null; Pendings.Clear(); }
                return;
            }
            // A new session brings a new ZRoutedRpc instance. The handlers are registered once per
            // instance, never twice on the same one.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string>(ReqRpc, RPC_Request);
                _registeredOn.Register<string, string, string, string>(BuyRpc, RPC_Buy);
                _registeredOn.Register<string, string>(RefundRpc, RPC_Refund);
            }
            if (_store == null) Load();
            // Prunes every 600 seconds of game time, on top of the prune done at load.
            if (Time.time >= _nextPrune) { _nextPrune = Time.time + 600f; Prune(); }
        }

        private static void Load()
        {
            try
            {
                // A null result from the loader becomes an empty store.
                _store = ValheimMMO.Core.AtomicFile.Load(FilePath, "VendorRotation",
                             s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("VendorRotation: could not read " + FilePath + ": " + e.Message);
                // Keeps the unreadable file aside before the empty store is saved over it.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch (Exception) { }
                _store = new Store();
            }
            // Pruned straight after loading, so stale rows never reach the first reply.
            Prune();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            ValheimMMO.Core.BackgroundWrite.Text(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented), "VendorRotation");
        }

        /// <summary>Offers that are past, and stock counters from someone
        /// else's day, are dropped — they'd only clutter a file that's read
        /// whole at every start.</summary>
        private static void Prune()
        {
            if (_store == null) return;
            long today = VendorRotation.DayOf(Now);
            long slot = Now / VendorRotation.SlotSeconds;
            bool changed = false;
            // Hand-rolled offers go once their end has passed.
            foreach (string k in _store.Forced.Where(kv => kv.Value.End < Now).Select(kv => kv.Key).ToList())
            { _store.Forced.Remove(k); changed = true; }
            foreach (string key in _store.Sold.Keys.Where(key =>
            {
                string[] p = key.Split('|');
                // Sold rows are offerId|prefab and the id holds two parts, so every row of ours
                // has at least three parts. Bought and Refunded rows add the character as a
                // fourth.
                if (p.Length < 3) return true; // not one of ours
                // The daily test comes before the "f" test, so a daily id is always judged by its
                // day. Today's and yesterday's rows are kept. For example, with today at 100, day
                // 99 stays and day 98 goes. Rows whose number won't parse are kept.
                if (p[1].StartsWith("d"))
                {
                    long d;
                    return long.TryParse(p[1].Substring(1), out d) && d < today - 1;
                }
                if (p[1].Contains("f")) // a hand-rolled offer
                    return !_store.Forced.Values.Any(o => o.Id == p[0] + "|" + p[1]);
                long w;
                // The current slot and the one before it are kept. Older slots are dropped.
                return long.TryParse(p[1], out w) && w < slot - 1;
            }).ToList())
            { _store.Sold.Remove(key); changed = true; }

            foreach (string k in _store.Bought.Keys.Where(key =>
            {
                string[] p = key.Split('|');
                if (p.Length < 3) return true;
                if (p[1].StartsWith("d"))
                {
                    long d;
                    return long.TryParse(p[1].Substring(1), out d) && d < today - 1;
                }
                if (p[1].Contains("f"))
                    return !_store.Forced.Values.Any(o => o.Id == p[0] + "|" + p[1]);
                long w;
                return long.TryParse(p[1], out w) && w < slot - 1;
            }).ToList())
            { _store.Bought.Remove(k); changed = true; }
            foreach (string key in _store.Stock.Keys.Where(key =>
            {
                string[] p = key.Split('|');
                if (p.Length < 3) return true;
                if (p[1].StartsWith("d"))
                {
                    long d;
                    return long.TryParse(p[1].Substring(1), out d) && d < today - 1;
                }
                if (p[1].Contains("f"))
                    return !_store.Forced.Values.Any(o => o.Id == p[0] + "|" + p[1]);
                long w;
                return long.TryParse(p[1], out w) && w < slot - 1;
            }).ToList())
            { _store.Stock.Remove(key); changed = true; }
            if (_store.Refunded != null)
                foreach (string key in _store.Refunded.Keys.Where(key =>
                {
                    string[] p = key.Split('|');
                    if (p.Length < 3) return true;
                    if (p[1].StartsWith("d"))
                    {
                        long d;
                        return long.TryParse(p[1].Substring(1), out d) && d < today - 1;
                    }
                    if (p[1].Contains("f"))
                        return !_store.Forced.Values.Any(o => o.Id == p[0] + "|" + p[1]);
                    long w;
                    return long.TryParse(p[1], out w) && w < slot - 1;
                }).ToList())
                { _store.Refunded.Remove(key); changed = true; }
            // Writes only when something was dropped. A failed write is logged and not thrown, so
            // Tick carries on.
            if (changed) try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("VendorRotation: could not save: " + e.Message); }
        }

        // ---------------- the clock ----------------

        private static void Note(string line)
        {
            Log.Add(line);
            while (Log.Count > 60) Log.RemoveAt(0);
        }

        /// <summary>offerId|prefab — the row in the sold count. The id already
        /// carries the vendor and the slot.</summary>
        private static string Key(LimitedOffer o, LimitedItem it) => o.Id + "|" + it.Prefab;

        /// <summary>Which character, by name, is behind a peer.</summary>
        private static string NameOf(long peer) =>
            PetServer.NameOfPeer(peer);

        /// <summary>Which offer is on the shelf at [at] (now by default), with
        /// what's left of each item — none while vendor offers are switched
        /// off.</summary>
        public static LimitedOffer Current(string vendor, long? at = null)
        {
            if (_store == null) Load();
            long now = at ?? Now;
            LimitedOffer o = null;
            // Another server's vendor is that server's offer, whatever this
            // one's clock says.
            if (External(vendor))
            {
                // An external offer is taken as given. It is not checked against its start and
                // end, and the offers switch does not apply to it.
                o = ExternalOffer?.Invoke(vendor, now);
            }
            else
            {
                if (!World.WorldSwitches.VendorOffersOn) return null;
                if (vendor != null && _store.Forced.TryGetValue(vendor, out LimitedOffer f) && now >= f.Start && now < f.End)
                    o = f;
                else
                {
                    o = VendorRotation.Plan(vendor, now / VendorRotation.SlotSeconds, false, 0, 0, "");
                    // Plan can return an offer whose window does not cover now. That counts as no
                    // offer.
                    if (o != null && (now < o.Start || now >= o.End)) o = null; // past, outside
                }
            }
            if (o == null) return null;
            // Left is set on the returned offer's items, floored at 0. External offers share the
            // same Sold rows, keyed by their own ids.
            foreach (LimitedItem it in o.Items) { _store.Sold.TryGetValue(Key(o, it), out int s); it.Left = Mathf.Max(0, it.Qty - s); }
            return o;
        }

        /// <summary>Tops up what's gone since the stock was last counted —
        /// [RestockStep] every [RestockEvery] seconds, up to [Qty] — and says
        /// how many are left.</summary>
        private static DailyStock StockOf(string key, LimitedItem it, long now)
        {
            if (!_store.Stock.TryGetValue(key, out DailyStock d))
            {
                // A row first seen starts full, with its clock at now.
                d = new DailyStock { Left = it.Qty, Qty = it.Qty, At = now };
                _store.Stock[key] = d;
            }
            // Qty follows the item's current value, so the cap applied on a refund matches today's
            // quantity.
            d.Qty = it.Qty;
            // A full stock has no countdown running, so its clock is held at now. This also pulls
            // Left down if the item's Qty was lowered.
            if (d.Left >= it.Qty) { d.Left = it.Qty; d.At = now; }
            else if (it.RestockEvery > 0)
            {
                long k = (now - d.At) / it.RestockEvery;
                if (k > 0)
                {
                    // Tops up by whole periods only. For example, with RestockEvery 600,
                    // RestockStep 2, Left 3, Qty 10 and 1500 seconds gone: k is 2, Left becomes 7,
                    // and At moves on by 1200, so the spare 300 seconds still count toward the
                    // next top-up.
                    d.Left = (int)Math.Min(it.Qty, d.Left + k * Math.Max(1, it.RestockStep));
                    d.At = d.Left >= it.Qty ? now : d.At + k * it.RestockEvery;
                }
            }
            return d;
        }

        private static string DailyKey(string vendor, long day, string prefab) =>
            VendorRotation.DailyOfferId(vendor, day) + "|" + prefab;

        /// <summary>Today's specials, with what's left of each and when the
        /// next comes back — the whole list's stock, not each player's.</summary>
        public static List<LimitedItem> DailyItems(string vendor, long? at = null)
        {
            if (_store == null) Load();
            long now = at ?? Now;
            if (External(vendor) || !World.WorldSwitches.VendorOffersOn) return new List<LimitedItem>();
            long day = VendorRotation.DayOf(now);
            var items = VendorRotation.DailyFor(vendor, day);
            foreach (LimitedItem it in items)
            {
                DailyStock d = StockOf(DailyKey(vendor, day, it.Prefab), it, now);
                it.Left = d.Left;
                // Seconds to the next top-up, never below 1 while one is due. 0 means nothing is
                // coming back.
                it.RestockIn = d.Left < it.Qty && it.RestockEvery > 0
                    ? Math.Max(1, it.RestockEvery - (now - d.At)) : 0;
            }
            return items;
        }

        public static RotationReply ReplyFor(string vendor)
        {
            long now = Now;
            LimitedOffer o = Current(vendor, now);
            long day = VendorRotation.DayOf(now);
            return new RotationReply
            {
                Daily = DailyItems(vendor, now), DailyDay = day,
                DailyLeft = (day + 1) * 86400L - now,
                Vendor = vendor,
                Offer = o,
                Left = o != null ? o.End - now : 0,
                Total = o != null ? o.End - o.Start : 0,
                NextIn = (o != null || External(vendor) || !World.WorldSwitches.VendorOffersOn)
                        ? -1 : VendorRotation.NextStart(vendor, now) // none on now → when the next one opens
            };
        }

        public static bool IsVendor(string id) =>
            id != null && (External(id) ||
                QuestManager.Db.npcs.Any(n => n.id == id && n.role == "vendor") && VendorRotation.VendorOf(id) != null);

        // ---------------- a buyer's purchase ----------------

        /// <summary>The outcome of a purchase — the same check, whether the
        /// vendor is one of ours or another server's: is the offer on the
        /// shelf, and does this character still fit under the cap?</summary>
        public static RotationBuyResult Take(string who, string vendor, string offerId, string prefab, out string key)
        {
            key = null;
            RotationBuyResult r = new RotationBuyResult { Vendor = vendor, OfferId = offerId, Prefab = prefab };
            if (_store == null) Load();
            if (string.IsNullOrEmpty(who)) { r.Reason = "no character"; return r; }
            if (!IsVendor(vendor)) { r.Reason = "unknown vendor"; return r; }

            // Only today's daily id goes to the daily path. A past day's id falls through and ends
            // as "the offer has ended".
            if (offerId == VendorRotation.DailyOfferId(vendor, VendorRotation.DayOf(Now)))
                return TakeDaily(who, vendor, prefab, r, out key);

            LimitedOffer o = Current(vendor);
            if (o == null || o.Id != offerId) { r.Reason = "the offer has ended"; return r; }
            LimitedItem it = o.Items.FirstOrDefault(x => x.Prefab == prefab);
            if (it == null) { r.Reason = "not in this offer"; return r; }
            if (it.Left <= 0)                                 { r.Reason = "sold out"; return r; }
            // The name is lower-cased, so case differences in a name don't split the count.
            string k = Key(o, it) + "|" + who.ToLowerInvariant();
            // The item's own Max wins when above 0. Otherwise the configured cap applies, never
            // below 1.
            int max = it.Max > 0 ? it.Max : Mathf.Max(1, VendorRotation.Data.perPlayerMax);
            _store.Bought.TryGetValue(k, out int mine);
            if (mine >= max)                                  { r.Reason = $"limit of {max} each"; return r; }

            // key is set only on success. It is what Give needs to put this sale back.
            key = Key(o, it);
            _store.Sold.TryGetValue(key, out int sold);
            _store.Sold[key] = sold + 1;
            _store.Bought[k] = mine + 1;
            // A failed write is only logged. The counts stay in memory and go out with the next
            // save.
            try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("VendorRotation: could not save: " + e.Message); }
            r.Ok = true; r.Count = it.Count; r.Price = it.Price;
            return r;
        }

        private static RotationBuyResult TakeDaily(string who, string vendor, string prefab, RotationBuyResult r, out string key)
        {
            key = null;
            long now = Now;
            long day = VendorRotation.DayOf(now);
            LimitedItem it = DailyItems(vendor, now).FirstOrDefault(x => x.Prefab == prefab);
            if (it == null) { r.Reason = "not among today's specials"; return r; }
            if (it.Left <= 0) { r.Reason = "sold out"; return r; }
            string ok = DailyKey(vendor, day, prefab);
            string pk = ok + "|" + who.ToLowerInvariant();
            int max = it.Max > 0 ? it.Max : Mathf.Max(1, VendorRotation.Data.daily.perPlayerMax);
            _store.Bought.TryGetValue(pk, out int mine);
            if (mine >= max) { r.Reason = $"limit of {max} a day"; return r; }
            DailyStock d = StockOf(ok, it, now);
            // StockOf already set At to now on a full row, so this leaves it there.
            if (d.Left >= it.Qty) d.At = now; // first taken since it filled: the clock starts
            d.Left -= 1;
            _store.Bought[pk] = mine + 1;
            try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("VendorRotation: could not save: " + e.Message); }
            key = ok;
            r.Ok = true; r.Count = it.Count; r.Price = it.Price;
            return r;
        }

        /// <summary>Gives one sale's stock back and lowers the buyer's count —
        /// for a refund, or when handing the item over failed. Each purchase
        /// is given back at most MaxRefunds times; [force] allows one more.</summary>
        public static bool Give(string who, string key, bool force = false)
        {
            if (_store == null) Load();
            string k = key + "|" + who.ToLowerInvariant();
            // May be null after deserializing, so it is created on demand.
            if (_store.Refunded == null) _store.Refunded = new Dictionary<string, int>();
            int given = _store.Refunded.TryGetValue(k, out int n) ? n : 0;
            // With one refund already recorded, a forced call sees 0, passes, and writes 1 again,
            // so the count does not grow. With none recorded, a forced call writes 1 and uses up
            // the refund.
            if (force) given = Math.Max(0, given - 1); // one more recovery, not one more refund
            if (given >= MaxRefunds)
            {
                // One purchase, given back once.
                Plugin.Log.LogWarning(
                    $"VendorRotation: {who} asked to give back {key} again "
                    + $"({given} given back already): refused, the purchase stands");
                return false;
            }

            // daily specials keep their own stock, by date — so they put
            // their own sale back there
            string[] parts = key.Split('|');
            if (parts.Length >= 3 && parts[1].StartsWith("d"))
            {
                // Once the stock row is pruned, a daily sale can no longer be given back.
                if (!_store.Stock.TryGetValue(key, out DailyStock d)) return false;
                _store.Refunded[k] = given + 1;
                // Capped at Qty when Qty is known, so a refund never overfills the stock.
                d.Left = d.Qty > 0 ? Math.Min(d.Qty, d.Left + 1) : d.Left + 1;
                if (_store.Bought.TryGetValue(k, out int n2)) _store.Bought[k] = Math.Max(0, n2 - 1);
                try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("VendorRotation: could not save: " + e.Message); }
                return true;
            }

            // Nothing to give back when no sale is counted, so Sold never goes below zero.
            if (!_store.Sold.TryGetValue(key, out int sold) || sold <= 0) return false;
            _store.Refunded[k] = given + 1;
            _store.Sold[key] = sold - 1;
            if (_store.Bought.TryGetValue(k, out int bought)) _store.Bought[k] = Math.Max(0, bought - 1);
            try { Save(); } catch (Exception e) { Plugin.Log.LogWarning("VendorRotation: could not save: " + e.Message); }
            return true;
        }

        // ---------------- messages ----------------

        private static void RPC_Request(long sender, string vendor)
        {
            if (!IsVendor(vendor)) return;
            if (External(vendor)) ExternalRequested?.Invoke(vendor, sender);
            Send(sender, vendor);
        }

        private static void Send(long peer, string vendor)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ListRpc, JsonConvert.SerializeObject(ReplyFor(vendor)));
        }

        /// <summary>The least a buyer may pay for the item: its price after
        /// her standing with the vendor's camp, or the capped discount for an
        /// external vendor. -1 when the item isn't on offer.</summary>
        internal static int LeastPrice(string who, string vendor, string offerId, string prefab)
        {
            LimitedItem it;
            if (offerId == VendorRotation.DailyOfferId(vendor, VendorRotation.DayOf(Now)))
                it = DailyItems(vendor).FirstOrDefault(x => x.Prefab == prefab);
            else
                it = Current(vendor)?.Items.FirstOrDefault(x => x.Prefab == prefab);
            if (it == null) return -1;
            // Integer division. For example, a price of 7 gives 7 * 50 / 100 = 3. The result is
            // never below 1.
            if (External(vendor)) return Mathf.Max(1, it.Price * MaxExternalDiscountPct / 100);
            string camp = QuestManager.Npc(vendor)?.camp;
            // A vendor with no camp is priced as the "starter" camp.
            return Reputation.Discounted(it.Price, ReputationServer.StandingOf(who, string.IsNullOrEmpty(camp) ? "starter" : camp));
        }

        private static void RPC_Buy(long sender, string vendor, string offerId, string prefab, string extra)
        {
            string who = NameOf(sender);
            long escrowId = 0L;
            long paid = 0L;
            try
            {
                // A missing or malformed extra leaves both at zero. The price check then refuses
                // unless the least price is zero.
                JObject j = JObject.Parse(string.IsNullOrEmpty(extra) ? "{}" : extra);
                escrowId = (long?)j["EscrowId"] ?? 0L;
                paid = (long?)j["Paid"] ?? 0L;
            }
            catch (Exception) { }
            RotationBuyResult r = new RotationBuyResult { Vendor = vendor, OfferId = offerId, Prefab = prefab };

            Func<string> check = () =>
            {
                if (string.IsNullOrEmpty(who)) return "no character";
                if (!IsVendor(vendor)) return "unknown vendor";
                // The external refusal is asked first. The npc refusal applies to both kinds of
                // vendor, and the ware refusal only to this server's own vendors.
                string why = External(vendor) ? ExternalRefuse?.Invoke(vendor, sender) : null;
                why = why ?? ReputationServer.RefusalAtNpc(who, vendor);
                if (why == null && !External(vendor))
                {
                    string camp = QuestManager.Npc(vendor)?.camp;
                    why = ReputationServer.WareRefusal(who, string.IsNullOrEmpty(camp) ? "starter" : camp, prefab);
                }
                if (why != null) return why;
                int least = LeastPrice(who, vendor, offerId, prefab);
                if (least < 0) return "the offer has ended";
                if (paid < least) return $"the price is {least}";
                return null;
            };

            Func<string> deliver = () =>
            {
                // deliver runs check again itself, so the offer, standing and price are judged at
                // delivery as well.
                string refused = check();
                if (refused != null) return refused;
                RotationBuyResult taken = Take(who, vendor, offerId, prefab, out string key);
                if (!taken.Ok) return taken.Reason;
                r.Count = taken.Count;
                r.Price = taken.Price;
                ItemDrop.ItemData item = VendorRotationClient.Make(vendor, prefab, Current(vendor))
                                         ?? ItemCodec.NewItem(prefab, taken.Count, 1);
                if (item == null)
                {
                    // forced, so stock is put back even when the purchase already had its one
                    // refund.
                    Give(who, key, true);
                    return "unknown item";
                }
                var packed = new List<string> { StoredItem.Pack(item) };
                // A null result from the journal means the hand-over failed. A buyer whose journal
                // can't hold items gets mail instead.
                if ((DeliveryJournal.CanHold(who)
                        ? DeliveryJournal.Give(who, 0L, packed, "Bought from " + (QuestManager.Npc(vendor)?.name ?? "the vendor"),
                            "vendor", "vr:" + sender + ":" + escrowId, "bags", default(Vector3), false)
                        : null) == null)
                {
                    if (DeliveryJournal.CanHold(who))
                    {
                        Give(who, key, true);
                        return "the vendor could not hand it over; try again";
                    }
                    MailServer.Give(who, 0L, packed, "Bought from the vendor", null, "vendor");
                }
                return null;
            };

            Action<bool, string> done = (ok, why) =>
            {
                r.Ok = ok;
                r.Delivered = ok;
                if (!ok) r.Reason = why ?? "refused";
                Note(ok ? $"{who}: bought {prefab} from {vendor} for {paid}"
                        : who + ": " + prefab + " at " + vendor + " refused: " + r.Reason);
                // Answers only a peer still connected, or the server's own player.
                if (ZNet.instance.GetPeer(sender) != null || sender == ZNet.GetUID())
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, ResultRpc, JsonConvert.SerializeObject(r));
                // The list is sent again so the buyer sees the new counts.
                if (IsVendor(vendor) && (ZNet.instance.GetPeer(sender) != null || sender == ZNet.GetUID()))
                    Send(sender, vendor);
            };

            // A negative paid is claimed as zero gold.
            EscrowPurchase.Run(sender, who, "limited offer", new EscrowClaim { Gold = Math.Max(0L, paid) }, escrowId,
                check, deliver, done);
        }

        private static void RPC_Refund(long sender, string vendor, string offerId)
        {
            // A refund must come within 30 seconds of the pending entry, and only for a key under
            // the named offer.
            if (!Pendings.TryGetValue(sender, out Pending p) || Time.time - p.At > 30f || !p.Key.StartsWith(offerId + "|"))
                return;
            // Removed before Give, so one pending entry allows one attempt.
            Pendings.Remove(sender);
            bool ok = Give(p.Who, p.Key);
            Note(p.Who + ": refund " + p.Key + " " + (ok ? "ok" : "nothing to give back"));
            if (IsVendor(vendor)) Send(sender, vendor);
        }

        // ---------------- the sim ----------------

        /// <summary>Rolls a fresh offer for the vendor now, lasting [minutes],
        /// and clears any counts already held under its id.</summary>
        public static LimitedOffer ForceRoll(string vendor, int minutes, string seed)
        {
            if (_store == null) Load();
            long now = Now;
            // The offer lasts at least one minute.
            LimitedOffer o = VendorRotation.Plan(vendor, now / VendorRotation.SlotSeconds, true, now, Mathf.Max(1, minutes), seed ?? "");
            if (o == null) return null;
            _store.Forced[vendor] = o;
            string prefix = o.Id + "|";
            // Clears any counts already under the new id, so the roll starts with full stock and
            // fresh caps.
            foreach (string k in _store.Sold.Keys.Where(s => s.StartsWith(prefix)).ToList()) _store.Sold.Remove(k);
            foreach (string k in _store.Bought.Keys.Where(s => s.StartsWith(prefix)).ToList()) _store.Bought.Remove(k);
            if (_store.Refunded != null)
                foreach (string k in _store.Refunded.Keys.Where(s => s.StartsWith(prefix)).ToList()) _store.Refunded.Remove(k);
            Save();
            Note("forced " + o.Id + ": " + string.Join(", ", o.Items.Select(i => i.Prefab + " x" + i.Qty)));
            return o;
        }

        public static void Reset()
        {
            if (_store == null) Load();
            _store.Sold.Clear();
            _store.Bought.Clear();
            _store.Forced.Clear();
            _store.Stock.Clear();
            _store.Refunded?.Clear();
            ClockOffset = 0;
            Save();
        }

        /// <summary>The state of one vendor, or of every rotating one when
        /// [vendor] is null — for the sim.</summary>
        public static object Describe(string vendor)
        {
            string[] vendors = vendor != null
                ? new[] { vendor }
                : VendorRotation.Data.vendors.Select(v => v.vendor).ToArray();
            return new
            {
                Now,
                ClockOffset,
                SlotMinutes = VendorRotation.Data.slotMinutes,
                LoadedFrom = VendorRotation.LoadedFrom,
                Vendors = vendors.Select(v => new { Vendor = v, Reply = ReplyFor(v) }).ToArray(),
                Sold = _store != null ? new Dictionary<string, int>(_store.Sold) : new Dictionary<string, int>(),
                Bought = _store != null ? new Dictionary<string, int>(_store.Bought) : new Dictionary<string, int>(),
                Log = Log.ToArray()
            };
        }

        /// <summary>
        /// At is in Time.time seconds, matched against the 30-second refund window.
        /// </summary>
        private class Pending { public string Key; public string Who; public float At; }
        private static readonly Dictionary<long, Pending> Pendings = new Dictionary<long, Pending>();
    }
}
