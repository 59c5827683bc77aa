using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Pure price logic for the valuable market (no Unity, no I/O).
    ///
    /// The multiplier is m = max·D/(D+r): it is `max` with nothing sold recently and falls as
    /// `r` (how many were sold, recently) grows, never below `min`. D is the market's depth in
    /// units of the valuable, the configured depth in copper over its base price, so a dear
    /// valuable has a shallower market than a cheap one. With a depth's worth sold recently the
    /// price is half of its top.
    ///
    /// Each unit of a batch is priced as the market stands after the ones before it, and the
    /// recently-sold count decays with a half-life, so the price recovers with time.
    /// </summary>
    public static class ValuableMarketRules
    {
        public struct Params
        {
            /// <summary>Hours for the valuable's "sold lately" count to halve - the way the price recovers.</summary>
            public double HalfLifeHours;
            /// <summary>Lowest multiplier on a valuable's own Valheim value.</summary>
            public double Min;
            /// <summary>Highest multiplier.</summary>
            public double Max;
            /// <summary>How deep the market is, in copper: the multiplier is at its top at rest and half of it
            /// with a depth's worth sold recently. Dearer valuables have shallower markets.</summary>
            public double DepthCopper;

            public static Params Default => new Params
            {
                HalfLifeHours = 24, Min = 0.25, Max = 1.2, DepthCopper = 200000,
            };

            /// <summary>
            /// Max is kept at or above Min so the clamp in Multiplier holds. The 0.1 h half-life
            /// floor also covers values from a received table.
            /// </summary>
            public Params Clean()
            {
                var p = this;
                p.HalfLifeHours = Math.Max(0.1, Math.Min(720, p.HalfLifeHours));
                p.Min = Math.Max(0.01, Math.Min(1, p.Min));
                p.Max = Math.Max(p.Min, Math.Min(3, p.Max));
                p.DepthCopper = Math.Max(10, p.DepthCopper);
                return p;
            }
        }

        /// <summary>How deep the market is for this one, in units - dearer valuables are shallower.</summary>
        public static double Depth(int baseCopper, Params p)
            => Math.Max(2, p.DepthCopper / Math.Max(1, baseCopper));

        /// <summary>
        /// What sold recently, decayed. No time gone (or a clock that went back) leaves it as it is.
        /// </summary>
        public static double Decay(double recent, double hours, double halfLifeHours)
        {
            // A negative count comes back as 0. No time, or negative time, leaves the count
            // unchanged.
            if (recent <= 0 || hours <= 0) return Math.Max(0, recent);
            return recent * Math.Pow(0.5, hours / Math.Max(0.1, halfLifeHours));
        }

        /// <summary>The market's multiplier for a valuable: m = max·D/(D+r), D and r in units.</summary>
        public static double Multiplier(double recent, int baseCopper, Params p)
        {
            // Cleaned again here, since callers may pass raw params.
            p = p.Clean();
            double depth = Depth(baseCopper, p);
            // Example: with D 2000 and max 1.2, r 0 gives 1.2 and r 2000 gives 0.6. With min 0.25
            // the floor is reached from r 7600.
            double m = p.Max * depth / (depth + Math.Max(0, recent));
            return Math.Max(p.Min, Math.Min(p.Max, m));
        }

        /// <summary>One unit at the current recently-sold count, in copper (the first sale of a pile).</summary>
        public static int UnitPrice(int baseCopper, double recent, Params p)
            => baseCopper > 0 ? Math.Max(1, (int)Math.Round(baseCopper * Multiplier(recent, baseCopper, p))) : 0;

        /// <summary>
        /// Total for a batch: units are each priced at the market as it falls during the batch
        /// (every sale counts against the next), and a batch pays at least one copper a unit.
        /// </summary>
        public static long Quote(int baseCopper, double recent, int count, Params p, out double recentAfter)
        {
            double total = 0;
            double r = Math.Max(0, recent);
            if (baseCopper > 0)
            {
                // The work grows with count. The server keeps count at most MaxUnitsPerSale.
                for (int i = 0; i < count; i++)
                {
                    total += baseCopper * Multiplier(r, baseCopper, p);
                    r += 1; // one more sold, counted before the next is priced
                }
            }
            else r += Math.Max(0, count);
            recentAfter = r;
            // Rounded once for the whole batch, so the total can differ from summing UnitPrice per
            // unit.
            return baseCopper > 0
                ? (count > 0 ? Math.Max(count, (long)Math.Round(total)) : 0)
                : 0;
        }

        /// <summary>How the market reads now, for the sell dialog and the price line.</summary>
        public static string Trend(double multiplier)
        {
            if (multiplier < 0.50) return "falling: far too many sold lately";
            if (multiplier < 0.85) return "falling: many sold lately";
            // With the default max of 1.2, a market at rest reads "rising".
            if (multiplier > 1.10) return "rising: few sold lately";
            return "steady";
        }

        public class State
        {
            [JsonProperty("at")] public double At;
            [JsonProperty("recent")] public Dictionary<string, double> Recent =
                new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Settle every tally to <paramref name="nowSeconds"/>, dropping the ones that wore away.</summary>
            public void Advance(double nowSeconds, double halfLifeHours)
            {
                double hours = (nowSeconds - At) / 3600.0;
                if (At <= 0 || hours < 0) { At = nowSeconds; return; } // first read, or the clock went back
                if (hours == 0) return;
                var gone = new List<string>();
                // The keys are copied because values are rewritten inside the loop.
                foreach (var prefab in new List<string>(Recent.Keys))
                {
                    double v = Decay(Recent[prefab], hours, halfLifeHours);
                    // Counts below 0.01 are dropped, and Get reads them as 0.
                    if (v < 0.01) gone.Add(prefab); else Recent[prefab] = v;
                }
                foreach (var prefab in gone) Recent.Remove(prefab);
                At = nowSeconds;
            }

            public double Get(string prefab)
                => prefab != null && Recent.TryGetValue(prefab, out var v) ? v : 0;

            public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented);

            public static State FromJson(string json)
            {
                var s = JsonConvert.DeserializeObject<State>(json) ?? new State();
                // Rebuilt case-insensitive whatever dictionary deserialization produced. A missing
                // "recent" becomes empty.
                s.Recent = s.Recent == null ? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, double>(s.Recent, StringComparer.OrdinalIgnoreCase);
                return s;
            }
        }
    }
}
