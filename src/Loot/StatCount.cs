using System.Collections.Generic;
using System.Globalization;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// How many stats a stored item may hold, and which it holds, read from the item's own customData (where the
    /// rolls are remembered).
    /// </summary>
    public static class StatCount
    {
        /// <summary>The prefix rolls are stored under, followed by the stat name.</summary>
        public const string Prefix = "ValheimMMO.Stat.";
        public const string KeyAverageGear = "ValheimMMO.AverageGear";

        public const int Common = 0;
        public const int Uncommon = 1;
        public const int Rare = 2;
        public const int Epic = 3;
        public const int Legendary = 4;

        /// <summary>
        /// How many stats an item of a rarity may hold: none common, 2 uncommon, 3 rare, 4 epic, 6 legendary.
        /// </summary>
        public static int MaxStats(int rarity)
        {
            if (rarity <= Common)
                return 0;
            // Example: uncommon 1 gives 2, rare 2 gives 3, epic 3 gives 4. Legendary and anything
            // above it gives 6; common and below give 0.
            return rarity < Legendary ? rarity + 1 : 6;
        }

        /// <summary>
        /// How many stats <paramref name="rarity"/> may hold; the caster's extra roll adds one below legendary.
        /// </summary>
        public static int Allowed(int rarity, bool extraCasterRoll)
        {
            // Example: a rare item with the caster roll may hold 4, and a legendary stays at 6.
            // Even a common item with the roll may hold 1.
            return MaxStats(rarity) + (rarity != Legendary && extraCasterRoll ? 1 : 0);
        }

        /// <summary>
        /// The stat lines an item's data holds, read straight from the dictionary. An unreadable value is
        /// reported rather than swallowed: an item that has lost a roll must not keep passing as a good item.
        /// </summary>
        public static List<StatType> Lines(IDictionary<string, string> data, out string unreadable)
        {
            unreadable = null;
            List<StatType> lines = new List<StatType>();
            if (data == null)
                return lines;
            // Each StatType from 0 below StatSheet.Count is looked up as Prefix plus its name, for
            // example "ValheimMMO.Stat.Resolve".
            for (int index = 0; index < StatSheet.Count; index++)
            {
                StatType stat = (StatType)index;
                string saved;
                if (!data.TryGetValue(Prefix + stat, out saved))
                    continue;
                float amount;
                if (!float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out amount)
                    || float.IsNaN(amount) || float.IsInfinity(amount) || amount < 0f)
                {
                    unreadable = "unreadable " + stat + " '" + saved + "'";
                    // Stops at the first bad value and returns the lines found so far along with
                    // it.
                    return lines;
                }
                // A stored 0 is readable but doesn't count as a line.
                if (amount > 0f)
                    lines.Add(stat);
            }
            return lines;
        }

        /// <summary>How many of <paramref name="lines"/> count towards the rarity: Resolve is not counted.</summary>
        public static int Counted(IEnumerable<StatType> lines)
        {
            int counted = 0;
            foreach (StatType stat in lines)
                if (stat != StatType.Resolve)
                    counted++;
            return counted;
        }

        /// <summary>
        /// The problem with an item's data against its rarity and caster roll, or null when it is all right.
        /// </summary>
        public static string Problem(int rarity, IDictionary<string, string> data, bool extraCasterRoll)
        {
            string unreadable;
            List<StatType> lines = Lines(data, out unreadable);
            if (unreadable != null)
                return unreadable;
            int counted = Counted(lines);
            int allowed = Allowed(rarity, extraCasterRoll);
            // Example: four counted lines on a rare item without the caster roll give "4 stats on
            // a Rare item (at most 3)".
            return counted <= allowed
                ? null
                : counted + " stats on a " + RarityName(rarity) + " item (at most " + allowed + ")";
        }

        public static bool IsAverageGear(IDictionary<string, string> data)
        {
            return data != null && data.ContainsKey(KeyAverageGear);
        }

        public static string RarityName(int r)
        {
            switch (r)
            {
                case Legendary: return "Legendary";
                case Epic: return "Epic";
                case Rare: return "Rare";
                case Uncommon: return "Uncommon";
                case Common: return "Common";
                default: return r.ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
