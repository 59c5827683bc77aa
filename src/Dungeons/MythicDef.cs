namespace ValheimMMO.Dungeons
{
    /// <summary>Mythic scaling settings.</summary>
    public class MythicDef
    {
        public int maxTier = 5;
        public float healthPerTier = 0.15f; // creatures: +15% health per tier
        public float damagePerTier = 0.10f; // … +10% damage per tier
        /// <summary>
        /// A whole number of item levels per tier, unlike the fractional rates around it.
        /// </summary>
        public int itemLevelsPerTier = 2;
        public float copperPerTier = 0.25f; // +25% copper per tier
        public int packLeaderFrom = 2;
        public int extraEliteAffixFrom = 3;
        public int bossAffixFrom = 4;
        public int realmAffixAt = 5;
    }
}
