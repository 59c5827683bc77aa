/*
 * Holds the economy's tunable numbers as mutable static fields and turns them into charges:
 * auction deposits, the auction cut, respec fees and item binding codes. Load reads a text file
 * and passes it to Apply. Apply overwrites only the keys present in the JSON, clamping most of
 * them to ranges, then hands the same parsed object to EconomyLevers. A failed load is logged, and
 * any fields assigned before the exception keep their new values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ValheimMMO.Mounts;

namespace ValheimMMO.Currency
{
    // rules.json "economy": tax schedule, durations, caps, respec fee, binding
    // policy -- all tunable without rebuilds. Every consumer of these numbers
    // reads the live fields, so reloading the file applies instantly.
    public static class EconomyRules
    {
        /// <summary>
        /// AuctionDurations (hours) and DepositPercent are parallel arrays. The position of a
        /// duration picks its deposit percent, and Apply replaces both arrays together or neither.
        /// </summary>
        public static int[] AuctionDurations = { 2, 8, 24 };
        public static int[] DepositPercent = { 15, 30, 60 };
        public static long MinDepositBasis = 50;
        public static int CutPercent = 5;
        public static int MaxListings = 50;                // per player
        public static int MinBidStepPercent = 5;
        public static long MaxPrice = 10000000;
        public static long Postage = 30;                   // mail flat fee
        public static long CodMax = 5000000;               // COD cap
        public static int MailMaxItems = 4;                // 1-12
        public static int MailExpireDays = 30;
        public static int CodExpireDays = 3;
        public static int TradeSlots = 6;                  // item slots per side (max 12)
        public static int ServiceSlots = 1;
        /// <summary>
        /// Indexed by the decayed respec count, clamped to the last entry, so every respec past the
        /// eleventh costs 500000.
        /// </summary>
        public static long[] RespecSteps = { 10000, 60000, 110000, 160000, 210000, 260000, 310000, 360000, 410000, 460000, 500000 };
        public static int RespecFullLevel = 60;
        public static int RespecDecayHours = 720;          // 30d per decay step
        public static int RespecFreeBelowLevel = 10;
        public static bool RespecScaleByLevel = false;
        public static float RespecMinScale = 0.03f;
        public static float RespecExponent = 1.8f;
        public sealed class BindRule { public string Bind; public int MinRarity; public BindRule(string bind, int minRarity) { Bind = bind; MinRarity = minRarity; } }
        /// <summary>
        /// Keys match case-insensitively. Apply adds or replaces entries but never removes the
        /// defaults.
        /// </summary>
        public static readonly Dictionary<string, BindRule> Binding = new Dictionary<string, BindRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["bossSignature"] = new BindRule("pickup", 2),
            ["raidLoot"] = new BindRule("pickup", 0),
            ["quest"] = new BindRule("pickup", 0),
            ["specCraft"] = new BindRule("pickup", 1),
            ["worldDrop"] = new BindRule("equip", 1),
            ["craftedGear"] = new BindRule("equip", 0),
            ["pvp"] = new BindRule("pickup", 0),
            ["material"] = new BindRule("none", 0),
            ["consumable"] = new BindRule("none", 0),
        };

        /// <summary>
        /// Returns 0 for a duration not listed. Example: vendorValue 20 for 8 hours raises the
        /// basis to 50, and (50*30+99)/100 gives 15. vendorValue 1000 for 24 hours gives
        /// (60000+99)/100, which is 600.
        /// </summary>
        public static long Deposit(long vendorValue, int hours)
        {
            int i = Array.IndexOf(AuctionDurations, hours);
            if (i < 0 || i >= DepositPercent.Length) return 0;
            long basis = Math.Max(MinDepositBasis, vendorValue);
            return Math.Max(1, (basis * DepositPercent[i] + 99) / 100);   // ceil, never 0
        }
        // Named tax at the governor's effective rate.
        public static long Cut(long price) { return price * EconomyGovernor.EffectiveCutPercent / 100; }
        /// <summary>
        /// Levels below RespecFreeBelowLevel pay nothing. Otherwise the step for the counted
        /// respecs is charged, either in full or scaled by (level/RespecFullLevel)^RespecExponent,
        /// clamped to [RespecMinScale, 1]. Example: level 30 of 60 with exponent 1.8 gives a scale
        /// of about 0.287, so a 10000 step costs 2872.
        /// </summary>
        public static long RespecFee(int level, int counted)
        {
            if (level < RespecFreeBelowLevel) return 0;
            // A negative count clamps to the first step.
            long baseFee = RespecSteps[Math.Max(0, Math.Min(counted, RespecSteps.Length - 1))];
            if (!RespecScaleByLevel) return Math.Max(1, baseFee);        // binary: full fee at every level
            float scale = Math.Max(RespecMinScale, Math.Min(1f, (float)Math.Pow(level / (double)Math.Max(1, RespecFullLevel), RespecExponent)));
            return Math.Max(1, (long)Math.Round(baseFee * scale));
        }
        /// <summary>
        /// Each full RespecDecayHours elapsed forgives one respec. Example: count 3 with 1500 hours
        /// since and 720 per step drops 2, leaving 1; the result never goes below 0.
        /// </summary>
        public static int RespecCounted(int count, double hoursSince) { return Math.Max(0, count - (int)(hoursSince / Math.Max(1, RespecDecayHours))); }
        // minRarity semantics: 0..4 = bind at that tier; >rarity = tradable below it.
        public static int BindFor(string source, int rarity)
        {
            BindRule r;
            // A null or unknown source, or a rarity under the rule's MinRarity, is unbound (0).
            // For example, worldDrop at rarity 0 gives 0 and at rarity 1 gives 2.
            if (!Binding.TryGetValue(source ?? "", out r) || rarity < r.MinRarity) return 0;
            // 1 means bind on pickup, 2 means bind on equip, and "none" maps to 0.
            return r.Bind == "pickup" ? 1 : r.Bind == "equip" ? 2 : 0;
        }

        public static void Load(string path)
        {
            // Mount prices are refreshed only when Apply completes without throwing.
            try { Apply(Core.DataFiles.Text(path)); MountCatalog.ApplyPrices(); }
            catch (Exception e) { Plugin.Log.LogError("Economy rules: " + e.Message + " (defaults kept)"); }
        }
        internal static void Apply(string json)
        {
            // Empty input changes nothing, and EconomyLevers is not called.
            if (string.IsNullOrEmpty(json)) return;
            var j = JObject.Parse(json);
            if (j["auction"] is JObject a)
            {
                var d = Ints(a["durations"]); var p = Ints(a["depositPercent"]);
                // Durations and percents are accepted only as non-empty arrays of equal length
                // with positive values, and percents no higher than 100. Otherwise the old pair
                // stays while the other auction keys still apply.
                if (d != null && p != null && d.Length > 0 && d.Length == p.Length && d.All(x => x > 0) && p.All(x => x > 0 && x <= 100)) { AuctionDurations = d; DepositPercent = p; }
                MinDepositBasis = (long?)a["minDepositBasis"] ?? MinDepositBasis;
                // Missing keys keep the current value, and the cut is clamped to 0..50.
                CutPercent = Math.Max(0, Math.Min(50, (int?)a["cutPercent"] ?? CutPercent));
                MaxListings = Math.Max(1, (int?)a["maxListings"] ?? MaxListings);
                MaxPrice = Math.Max(1, (long?)a["maxPrice"] ?? MaxPrice);
                MinBidStepPercent = Math.Max(1, (int?)a["minBidStepPercent"] ?? MinBidStepPercent);
            }
            if (j["mail"] is JObject m)
            {
                Postage = Math.Max(0, (long?)m["postage"] ?? Postage);
                // Items per mail are clamped to 1..12, matching the trade slot cap below.
                MailMaxItems = Math.Max(1, Math.Min(12, (int?)m["maxItems"] ?? MailMaxItems));
                MailExpireDays = Math.Max(1, (int?)m["expireDays"] ?? MailExpireDays);
                CodMax = Math.Max(1, (long?)m["codMax"] ?? CodMax);
                CodExpireDays = Math.Max(1, (int?)m["codExpireDays"] ?? CodExpireDays);
            }
            if (j["trade"] is JObject t)
            {
                TradeSlots = Math.Max(1, Math.Min(12, (int?)t["slots"] ?? TradeSlots));
                // Service slots can only be 0 or 1.
                ServiceSlots = Math.Max(0, Math.Min(1, (int?)t["serviceSlots"] ?? ServiceSlots));
            }
            if (j["respec"] is JObject r)
            {
                // Steps are replaced only when the array is non-empty and has no negative entry. A
                // value that cannot convert to long throws and stops the rest of Apply.
                if (r["steps"] is JArray st) { var s = st.Select(x => (long)x).ToArray(); if (s.Length > 0 && s.All(x => x >= 0)) RespecSteps = s; }
                RespecFullLevel = Math.Max(1, (int?)r["fullLevel"] ?? RespecFullLevel);
                RespecMinScale = Math.Max(0f, Math.Min(1f, (float?)r["minScale"] ?? RespecMinScale));
                RespecExponent = Math.Max(0.5f, Math.Min(4f, (float?)r["scaleExponent"] ?? RespecExponent));
                RespecDecayHours = Math.Max(1, (int?)r["decayHours"] ?? RespecDecayHours);
                RespecFreeBelowLevel = Math.Max(0, (int?)r["freeBelowLevel"] ?? RespecFreeBelowLevel);
            }
            // EconomyLevers receives the whole parsed document after the sections above have been
            // applied.
            EconomyLevers.Apply(j);
            // Scale-by-level changes only when the key is present, so omitting it keeps the
            // current mode.
            if (j["respec"] is JObject r2 && r2["scaleByLevel"] != null) RespecScaleByLevel = (bool)r2["scaleByLevel"];
            if (j["binding"] is JObject b)
                foreach (var p in b.Properties().Where(x => x.Value is JObject))
                {
                    // Entries whose bind is not one of the three known words are skipped.
                    // minRarity defaults to 0 and is clamped to 0..4.
                    string bind = (string)p.Value["bind"];
                    if (bind == "none" || bind == "pickup" || bind == "equip")
                        Binding[p.Name] = new BindRule(bind, Math.Max(0, Math.Min(4, (int?)p.Value["minRarity"] ?? 0)));
                }
        }
        /// <summary>
        /// Returns null for anything that is not an array, which Apply treats as keeping the
        /// current values.
        /// </summary>
        static int[] Ints(JToken t) { return t is JArray a ? a.Select(x => (int)x).ToArray() : null; }
    }
}
