/*
 * Holds one float per StatType member in an array indexed by the enum's integer value, adds sheets
 * together with a scale, and builds a sheet from the four primary stats. The static helpers give
 * display labels and tell which stats are percents, school damage or resistances. The school and
 * resistance checks rely on those members being declared contiguously in the enum.
 */
using System;

namespace ValheimMMO.Stats
{
    /// <summary>
    /// Primary and derived stat amounts: flat values, plus percents for the
    /// secondary stats.
    /// </summary>
    public class StatSheet
    {
        /// <summary>
        /// Count is the number of enum members, so indexing by (int)s assumes values run 0 to
        /// Count−1 with no gaps.
        /// </summary>
        public static readonly int Count = Enum.GetValues(typeof(StatType)).Length;
        public readonly float[] Values = new float[Count];

        public float this[StatType s]
        {
            get => Values[(int)s];
            set => Values[(int)s] = value;
        }

        public void Add(StatSheet other, float scale = 1f)
        {
            // Adds another sheet element by element, so a scale of 0.5 adds half of each of its
            // values.
            for (int i = 0; i < Count; i++) Values[i] += other.Values[i] * scale;
        }

        public static StatSheet Of(float str, float agi, float intel, float sta)
        {
            // Only the four primary stats are set, and every other slot stays 0.
            return new StatSheet
            {
                [StatType.Strength] = str,
                [StatType.Agility] = agi,
                [StatType.Intellect] = intel,
                [StatType.Stamina] = sta,
            };
        }

        public static string Label(StatType s)
        {
            switch (s)
            {
                case StatType.Crit: return "Crit chance";
                case StatType.DamagePct: return "Damage";
                case StatType.MoveSpeed: return "Movement speed";
                case StatType.Hit: return "Hit";
                case StatType.Mastery: return "Mastery";
                case StatType.Resolve: return "Resolve";
                case StatType.FireDmg: return "Fire damage";
                case StatType.FrostDmg: return "Frost damage";
                case StatType.LightningDmg: return "Lightning damage";
                case StatType.SpiritDmg: return "Spirit damage";
                case StatType.PoisonDmg: return "Poison damage";
                case StatType.SpellCrit: return "Spell critical strike";
                case StatType.SpellHit: return "Spell hit";
                case StatType.ArmorPct: return "Armor";
                case StatType.FireRes: return "Fire resistance";
                case StatType.FrostRes: return "Frost resistance";
                case StatType.LightningRes: return "Lightning resistance";
                case StatType.PoisonRes: return "Poison resistance";
                case StatType.SpiritRes: return "Spirit resistance";
                // Stats without a case, including primary stats and Haste, show their enum name.
                default: return s.ToString();
            }
        }

        public static bool IsPercent(StatType s)
        {
            return s == StatType.Crit || s == StatType.Haste || s == StatType.DamagePct
                || s == StatType.MoveSpeed || s == StatType.Hit
                || s == StatType.Mastery || s == StatType.Resolve || IsSchoolDamage(s)
                || s == StatType.SpellCrit || s == StatType.SpellHit || s == StatType.ArmorPct
                || IsResistance(s);
        }

        /// <summary>
        /// Both range checks depend on the enum's declaration order, so a new member placed between
        /// the endpoints joins that group.
        /// </summary>
        public static bool IsSchoolDamage(StatType s) => s >= StatType.FireDmg && s <= StatType.PoisonDmg;
        public static bool IsResistance(StatType s) => s >= StatType.FireRes && s <= StatType.SpiritRes;
    }
}
