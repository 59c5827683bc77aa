using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// The monetary rules: 100 copper to a silver, 10,000 copper to a gold piece, the reward
    /// amounts derived from the per-kill curve, and how amounts are shown and typed.
    /// </summary>
    public static class Economy
    {
        /// <summary>One piece of silver in copper.</summary>
        public const long Silver = 100;
        /// <summary>One gold piece in copper.</summary>
        public const long GoldPiece = 10_000;
        public const long OldGoldInCopper = 10;
        public const string HexGold = "#F2C84B", HexSilver = "#C9D1D9", HexCopper = "#D08A4E";

        /// <summary>Copper one kill is worth on average at a level.</summary>
        public static float KillAverage(int level) => EconomyLevers.CurveAt(level);

        /// <summary>The level's hour at 120 kills per hour.</summary>
        public static long Hour(int level) => (long)(KillAverage(level) * 120f);

        /// <summary>Eight hours, the cap.</summary>
        public static long TargetWallet(int level) => Hour(Mathf.Clamp(level, 1, 99)) * 8;

        /// <summary>Twelve kills' worth at the level.</summary>
        public static long QuestReward(int level) => (long)Mathf.Round(KillAverage(level) * 12f);

        /// <summary>Forty kills' worth at the level.</summary>
        public static long DungeonReward(int level) => (long)Mathf.Round(KillAverage(level) * 40f);

        /// <summary>A dungeon reward scaled by the tier factor, never below the base reward.</summary>
        public static long MythicDungeonReward(long baseReward, float tierFactor) =>
            (long)Mathf.Round(baseReward * Mathf.Max(1f, tierFactor));

        /// <summary>
        /// Copper with its units: `3g 27s 66c`. Empty tiers are dropped, but zero reads `0c`
        /// rather than blank. `-` prefix when negative.
        /// </summary>
        public static string Format(long copper, bool color = true)
        {
            bool negative = copper < 0;
            copper = Math.Abs(copper);
            long g = copper / GoldPiece, s = (copper / Silver) % Silver, c = copper % Silver;
            var out_ = new StringBuilder();
            void Part(long v, string unit, string hex)
            {
                if (out_.Length > (negative ? 1 : 0)) out_.Append(' ');
                string part = (unit == "g" && color ? v.ToString("N0") : v.ToString()) + unit;
                out_.Append(color ? "<color=" + hex + ">" + part + "</color>" : part);
            }
            if (negative) out_.Append('-');
            if (g > 0) Part(g, "g", HexGold);
            if (s > 0) Part(s, "s", HexSilver);
            if (c > 0 || (g == 0 && s == 0)) Part(c, "c", HexCopper);
            return out_.ToString();
        }

        /// <summary>
        /// Parses a typed amount such as `3g 27s 66c`; a number without a unit counts as gold.
        /// Returns 0 for blank text and -1 on nonsense rather than throwing.
        /// </summary>
        public static long Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            var t = text.Trim().ToLowerInvariant().Replace(",", ".");
            var hits = Regex.Matches(t, @"(\d+(?:\.\d+)?)\s*([gsc]?)");
            if (hits.Count == 0) return -1;
            double total = 0;
            foreach (Match m in hits)
            {
                double n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                string unit = m.Groups[2].Value;
                total += n * (unit == "c" ? 1 : unit == "s" ? Silver : GoldPiece);
            }
            // Junk between the numbers is nonsense, not rounded away.
            if (Regex.Replace(text, @"[\d.,\sgscGSC]", "").Length > 0 || total > 1e12) return -1;
            return (long)Math.Round(total);
        }
    }
}
