using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Npcs
{
    /// <summary>
    /// Opt-in: only fields marked JsonProperty are read or written, and keys missing from the file
    /// keep these defaults.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RotationRow
    {
        [JsonProperty("prefab")] public string prefab;
        [JsonProperty("label")] public string label;
        [JsonProperty("priceMin")] public int priceMin;
        [JsonProperty("priceMax")] public int priceMax;
        /// <summary>World tags for perk conditions, eg "tutorial".</summary>
        [JsonProperty("tag")] public string tag = "";
        /// <summary>Pack size, so a perk's quantity line matches the delivered stack.</summary>
        [JsonProperty("count")] public int count = 1;
        /// <summary>
        /// Relative draw weight. Rows at 0 or below are dropped on load.
        /// </summary>
        [JsonProperty("weight")] public int weight = 1;
        /// <summary>
        /// Stock range for a rotation offer, both ends inclusive. A row whose qtyMax is below
        /// qtyMin is dropped on load.
        /// </summary>
        [JsonProperty("qtyMin")] public int qtyMin = 3;
        [JsonProperty("qtyMax")] public int qtyMax = 6;
        /// <summary>Only sold once the buyer has reached this player level, so a rotation
        /// can carry rarer gear without the low levels outbidding their own tier.</summary>
        [JsonProperty("minLevel")] public int minLevel = 1;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class RotationVendor
    {
        [JsonProperty("vendor")] public string vendor;       // role id: thrall / groothi / tinto / ...
        [JsonProperty("zone")] public string zone;            // catalog biome, also the traveller's loot band
        [JsonProperty("level")] public int level;             // travelling-merchant difficulty
        [JsonProperty("pool")] public List<RotationRow> pool = new List<RotationRow>();
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class DailyDef
    {
        [JsonProperty("enabled")] public bool enabled = true;
        /// <summary>
        /// 0 or less turns the daily list off; it is then an empty map for every vendor.
        /// </summary>
        [JsonProperty("vendorsPerDay")] public int vendorsPerDay = 3;
        /// <summary>
        /// Values below 1 still give one item, and a vendor with a small pool gives fewer.
        /// </summary>
        [JsonProperty("itemsPerVendor")] public int itemsPerVendor = 1;
        /// <summary>Restock cadence, in real minutes; 0 takes the day's stock once and stays down.</summary>
        [JsonProperty("restockMinutes")] public int restockMinutes = 45;
        /// <summary>How many of an item come back per restock tick.</summary>
        [JsonProperty("restockStep")] public int restockStep = 1;
        /// <summary>Per-item starting stock range, rolled once per day per item.</summary>
        [JsonProperty("qtyMin")] public int qtyMin = 4;
        /// <summary>
        /// Both ends are inclusive, 4..8 gives 4 to 8. A qtyMax below qtyMin gives exactly qtyMin,
        /// and the low end is never under 1.
        /// </summary>
        [JsonProperty("qtyMax")] public int qtyMax = 8;
        /// <summary>Per-player-per-day buy cap on a daily special.</summary>
        [JsonProperty("perPlayerMax")] public int perPlayerMax = 3;
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class RotationFile
    {
        /// <summary>
        /// Part of every seed, so changing it reshuffles every rotation and every daily list at
        /// once.
        /// </summary>
        [JsonProperty("salt")] public string salt = "";
        /// <summary>
        /// Clamped to 10..1440 on load. 240 gives four-hour slots of 14400 seconds.
        /// </summary>
        [JsonProperty("slotMinutes")] public int slotMinutes = 240;
        /// <summary>
        /// Chance per vendor per slot. An offer lists when a draw in [0,1) falls below it, so 0
        /// never lists and 1 always does.
        /// </summary>
        [JsonProperty("chance")] public float chance = 0.7f;
        /// <summary>
        /// Clamped to between 1 and the vendor's pool size when drawn.
        /// </summary>
        [JsonProperty("itemsMin")] public int itemsMin = 2;
        [JsonProperty("itemsMax")] public int itemsMax = 4;
        /// <summary>
        /// Drawn in 5-minute steps and clamped to 5..slotMinutes. 30..120 gives 19 steps: 30, 35,
        /// ... 120.
        /// </summary>
        [JsonProperty("durationMin")] public int durationMin = 30;
        [JsonProperty("durationMax")] public int durationMax = 120;
        [JsonProperty("perPlayerMax")] public int perPlayerMax = 2;
        [JsonProperty("daily")] public DailyDef daily = new DailyDef();
        [JsonProperty("vendors")] public List<RotationVendor> vendors = new List<RotationVendor>();
    }

    /// <summary>One item with a real stock count; the vendor's shelf shows "Left: n" on it.</summary>
    public class LimitedItem
    {
        public string Prefab, Label;
        public int Price;
        public int Qty;                 // total the window started with
        public int Left;                // in stock right now
        public int Max;                 // per-player-per-window cap
        public string Tag = "";         // World tag for perk conditions
        public int Count = 1;           // Pack size per purchase
        public int MinLevel = 1;        // Player level gate
        // Daily-special fields: only set on the daily list.
        public bool Daily;              // true for daily-list rows
        public int RestockStep;         // units added per restock tick
        public long RestockEvery;       // seconds between ticks; 0 = no restock
        public long RestockIn;          // seconds until next tick (set at send-time)
    }

    public class LimitedOffer
    {
        public string Id;               // vendor|slot: stock is kept per slot
        public string Vendor;
        public string Note;             // what this visitor is, eg "A travelling Haldor"
        public long Start, End;
        public List<LimitedItem> Items = new List<LimitedItem>();
    }

    public class RotationReply
    {
        public string Vendor;
        public LimitedOffer Offer;      // null: nothing listed in this window
        public long Left;               // seconds until an offer lists, -1: nothing soon
        public long Total;              // how long an offer runs, to set the timer's scale
        public long DailyDay;           // the server's day id, so the client colour-codes NEW
        public long DailyLeft;          // seconds until the 24 h day rolls
        public long NextIn = -1;        // seconds until the daily restock tick fires, -1 = unknown
        public List<LimitedItem> Daily = new List<LimitedItem>();
    }

    public class RotationBuyResult
    {
        public bool Ok;
        public string Reason = "";
        public string Vendor, OfferId, Prefab;
        public int Count, Price;
        public bool Delivered;
    }

    /// <summary>
    /// Rotating limited stock for the storefronts: each vendor in the table has a chance,
    /// per slot, to list a limited-time offer. The table is config; the schedule is a pure
    /// seeded function of the slot, so every client and the server agree.
    /// </summary>
    public static class VendorRotation
    {
        private static RotationFile _data;
        /// <summary>Where the active rotation table was read from, for the boot log and doctor.</summary>
        public static string LoadedFrom = "";
        /// <summary>
        /// Read lazily on first use; Load can be called again to reread.
        /// </summary>
        public static RotationFile Data { get { if (_data == null) Load(); return _data; } }

        public static void Load()
        {
            // Looked for next to the plugin's assembly.
            var path = Path.Combine(Path.GetDirectoryName(typeof(VendorRotation).Assembly.Location) ?? "", "vendor_rotation.json");
            try
            {
                // The file wins; with none, the copy built into the plugin stands in,
                // so a download alone gives a rotation that can run.
                _data = JsonConvert.DeserializeObject<RotationFile>(DataFiles.Text(path) ?? "{}") ?? new RotationFile();
                LoadedFrom = File.Exists(path) ? path : "built in";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"VendorRotation: could not read vendor_rotation.json: {ex.Message}");
                // A file that will not parse leaves the defaults, with no vendors, so no vendor
                // has a rotation.
                _data = new RotationFile();
            }
            // Drop rows that cannot be sold or drawn.
            foreach (var v in _data.vendors)
                v.pool.RemoveAll(r => string.IsNullOrEmpty(r.prefab) || r.priceMax < r.priceMin || r.qtyMax < r.qtyMin || r.weight <= 0);
            _data.slotMinutes = Mathf.Clamp(_data.slotMinutes, 10, 1440);
            if (_data.daily == null) _data.daily = new DailyDef();
            // Clears the daily cache so a reload shows in today's specials.
            _daily = null;
        }

        /// <summary>The pool for a vendor id, or null when that stall has no rotation.</summary>
        public static RotationVendor VendorOf(string id) =>
            id == null ? null : Data.vendors.FirstOrDefault(v => string.Equals(v.vendor, id, StringComparison.OrdinalIgnoreCase));

        public static long SlotSeconds => Data.slotMinutes * 60L;

        /// <summary>FNV-1a: the same window means the same offer on every client and server.</summary>
        private static int Seed(string text, long number)
        {
            // Unchecked so the FNV multiplies wrap instead of throwing under overflow checking.
            unchecked
            {
                uint h = 2166136261;
                // Mixes each 16-bit char, not UTF-8 bytes; every side runs this same loop.
                foreach (var b in text) { h ^= b; h *= 16777619; }
                // The low 32 bits of the number go in, then the high 32.
                h ^= (uint)number; h *= 16777619;
                h ^= (uint)(number >> 32); h *= 16777619;
                return (int)h;
            }
        }

        /// <summary>
        /// For example "thrall|42": stock is kept per vendor per slot.
        /// </summary>
        public static string OfferId(string vendor, long slot) => vendor + "|" + slot;

        /// <summary>Seconds in a day; the day index is unix / 86400. Everyone agrees.</summary>
        public const long DaySeconds = 86400;
        /// <summary>
        /// Unix 172800 is day 2. Days roll at midnight UTC.
        /// </summary>
        public static long DayOf(long unix) => unix / DaySeconds;
        /// <summary>
        /// The "d" keeps daily ids apart from slot ids: "thrall|d2" against "thrall|2".
        /// </summary>
        public static string DailyOfferId(string vendor, long day) => vendor + "|d" + day;

        // One day's daily specials, per vendor, built once and reused until the day changes.
        private static Dictionary<string, List<LimitedItem>> _daily;
        private static long _dailyDay = -1;

        /// <summary>The day's specials: which vendors it visits (capped by the config),
        /// which rows each one sells, and at what price, frozen for the whole day.</summary>
        public static Dictionary<string, List<LimitedItem>> DailySpecials(long day)
        {
            // The cache is keyed on the day alone; Load clears it.
            if (_daily != null && _dailyDay == day) return _daily;
            var built = new Dictionary<string, List<LimitedItem>>();
            var d = Data;
            var cfg = d.daily ?? new DailyDef();
            if (cfg.enabled && cfg.vendorsPerDay > 0)
            {
                // One generator drives vendor order, rows, stock and prices in turn, so changing
                // the order of these draws changes every day's specials.
                var rng = new System.Random(Seed(d.salt + "|daily", day));
                // Spread the visits across zones first, then take what is left: so today's
                // specials are not three from one band.
                var order = d.vendors.Where(v => v.pool.Count > 0).Select(v => new { v, k = rng.Next() }).OrderBy(x => x.k).Select(x => x.v).ToList();
                var picked = new List<RotationVendor>();
                foreach (var v in order)
                {
                    if (picked.Count >= cfg.vendorsPerDay) break;
                    // First pass: at most one vendor per zone.
                    if (picked.Any(c => c.zone == v.zone)) continue;
                    picked.Add(v);
                }
                // Second pass: fills any places left from the same shuffled order, zones
                // repeating.
                foreach (var v in order)
                {
                    if (picked.Count >= cfg.vendorsPerDay) break;
                    if (!picked.Contains(v)) picked.Add(v);
                }
                foreach (var v in picked)
                {
                    var pool = new List<RotationRow>(v.pool);
                    var picks = new List<LimitedItem>();
                    // At least one item per vendor, stopping early if the pool runs out.
                    for (int n = 0; n < Mathf.Max(1, cfg.itemsPerVendor) && pool.Count > 0; n++)
                    {
                        // Weighted draw. With weights 3 and 1 the total is 4: a cut of 0 to 2
                        // takes the first row, 3 the second. The last row takes whatever is left.
                        int total = pool.Sum(r => r.weight), cut = rng.Next(0, total), i = 0;
                        while (i < pool.Count - 1 && cut >= pool[i].weight) cut -= pool[i++].weight;
                        var row = pool[i];
                        // Removed so one vendor never sells the same row twice in a day.
                        pool.RemoveAt(i);
                        int qty = rng.Next(Mathf.Max(1, cfg.qtyMin), Mathf.Max(cfg.qtyMin, cfg.qtyMax) + 1);
                        picks.Add(new LimitedItem
                        {
                            Prefab = row.prefab, Label = row.label ?? row.prefab,
                            Tag = row.tag ?? "", Count = Mathf.Max(1, row.count),
                            MinLevel = row.minLevel, Qty = qty, Left = qty,
                            Price = Mathf.Max(1, rng.Next(row.priceMin, row.priceMax + 1)),
                            Max = Mathf.Max(1, cfg.perPlayerMax), Daily = true,
                            RestockStep = Mathf.Max(1, cfg.restockStep),
                            RestockEvery = Mathf.Max(0, cfg.restockMinutes) * 60L,
                        });
                    }
                    // Keyed by the id as spelled in the table.
                    built[v.vendor] = picks;
                }
            }
            // An empty result is cached too, for a disabled or empty day.
            _daily = built; _dailyDay = day;
            return built;
        }

        /// <summary>Today's specials for one vendor, as fresh copies with full stock.</summary>
        public static List<LimitedItem> DailyFor(string vendor, long day)
        {
            List<LimitedItem> list;
            // The cached list is never handed out. Each call gets copies at full stock, so
            // spending stock on a copy leaves the cache alone.
            if (vendor == null || !DailySpecials(day).TryGetValue(vendor, out list)) return new List<LimitedItem>();
            return list.Select(i => new LimitedItem
            {
                Prefab = i.Prefab, Label = i.Label, Tag = i.Tag, Count = i.Count,
                MinLevel = i.MinLevel, Qty = i.Qty, Left = i.Qty, Price = i.Price, Max = i.Max,
                Daily = true, RestockStep = i.RestockStep, RestockEvery = i.RestockEvery,
            }).ToList();
        }

        /// <summary>One vendor's offer in one slot: null when nothing is listed in it.
        /// Force always builds an offer, starting at forceStart and, if given, running
        /// forceMinutes. saltExtra varies one stall's schedule.</summary>
        public static LimitedOffer Plan(string vendor, long slot, bool force = false,
            long forceStart = 0, int forceMinutes = 0, string saltExtra = "")
        {
            var d = Data; var v = VendorOf(vendor);
            if (v == null || v.pool.Count == 0) return null;
            // Seeded per vendor and slot, so the same slot always gives the same plan.
            var rng = new System.Random(Seed(d.salt + saltExtra + "|" + v.vendor, slot));
            // The chance draw comes first. A forced plan skips it, so its later draws shift and it
            // can list different items than the unforced plan of that slot.
            if (!force && rng.NextDouble() >= d.chance) return null;
            long win = SlotSeconds;
            // With the defaults: 30 plus 0..18 steps of 5, giving 30 to 120 minutes, never beyond
            // one slot.
            int minutes = Mathf.Clamp(d.durationMin + rng.Next(0, Mathf.Max(1, (d.durationMax - d.durationMin) / 5 + 1)) * 5, 5, d.slotMinutes);
            if (force && forceMinutes > 0) minutes = forceMinutes;
            long duration = minutes * 60L;
            // Starts at a random point in the slot's first (slot length minus duration) seconds,
            // so an unforced offer ends by the slot's end. Slot 10 of 14400 s with 60 minutes
            // starts between 144000 and 154800.
            long start = slot * win + (long)(rng.NextDouble() * Math.Max(0, win - duration));
            if (force) start = forceStart;
            int n = Mathf.Clamp(rng.Next(d.itemsMin, Math.Max(d.itemsMin, d.itemsMax) + 1), 1, v.pool.Count);
            var pool = new List<RotationRow>(v.pool);
            // A forced offer's id, "thrall|0f" plus its start, keeps its stock apart from every
            // slot's.
            var offer = new LimitedOffer { Id = force ? OfferId(v.vendor, 0) + "f" + forceStart : OfferId(v.vendor, slot), Vendor = v.vendor, Start = start, End = start + duration };
            for (int i = 0; i < n && pool.Count > 0; i++)
            {
                int total = pool.Sum(r => r.weight);
                int cut = rng.Next(0, total);
                int j = 0;
                while (j < pool.Count - 1 && cut >= pool[j].weight) cut -= pool[j++].weight;
                var row = pool[j];
                pool.RemoveAt(j);
                offer.Items.Add(new LimitedItem
                {
                    Prefab = row.prefab, Label = row.label ?? row.prefab, Tag = row.tag ?? "", Count = Mathf.Max(1, row.count), MinLevel = row.minLevel,
                    Qty = rng.Next(row.qtyMin, row.qtyMax + 1), Left = 0,
                    Price = Mathf.Max(1, rng.Next(row.priceMin, row.priceMax + 1))
                });
            }
            // Every item opens at full stock.
            foreach (var x in offer.Items) x.Left = x.Qty;
            return offer;
        }

        /// <summary>Seconds until this vendor's next offer lists (-1: nothing listed in the
        /// next twelve slots). Same seeded function the server serves from.</summary>
        public static long NextStart(string vendor, long now)
        {
            long slot = now / SlotSeconds;
            // Looks twelve slots ahead, 48 hours with four-hour slots. An offer that has already
            // started does not count.
            for (long s = slot; s < slot + 12; s++)
            {
                var o = Plan(vendor, s);
                if (o != null && o.Start > now) return o.Start - now;
            }
            return -1;
        }
    }
}
