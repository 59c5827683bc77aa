using System;
using ValheimMMO.Stats;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// A gem definition: a stat gem, a meta gem or a specialisation gem, with
    /// its tier, grade and the skill needed to work it.
    /// </summary>
    public class GemDef
    {
        public string Id, Name, Kind, Colour, Description, Spec, EffectId;
        public int Tier, Grade, Skill;
        public StatType Stat;
        public float Value;
        public StatType Secondary;
        public float SecondaryValue;
        public int Index;
        public string Stone;
        /// <summary>
        /// Kind is compared exactly, so case matters.
        /// </summary>
        public bool IsMeta { get { return Kind == "meta"; } }
        public bool IsStat { get { return Kind == "stat"; } }
        /// <summary>
        /// This depends only on Spec being non-null, independent of Kind.
        /// </summary>
        public bool IsSpec { get { return Spec != null; } }
    }

    public class GemRecipe
    {
        public string Kind, Name, Spec;
        public GemDef Result;
        public readonly ReforgeCost Cost = new ReforgeCost();
        public int Skill;
    }

    /// <summary>Whether an item's roll may be shown as a twin: never for items
    /// fixed by design, and for items without a roll id only when they carry
    /// at least LegacyMinLines stat lines.</summary>
    public static class TwinRules
    {
        public const int LegacyMinLines = 4;

        public static bool Eligible(bool hasRollId, int statLines, bool fixedByDesign)
        {
            // Example: an item without a roll id is eligible with 4 stat lines but not with 3. An
            // item fixed by design never is.
            return !fixedByDesign && (hasRollId || statLines >= LegacyMinLines);
        }
    }
}
