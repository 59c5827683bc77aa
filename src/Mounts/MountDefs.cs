namespace ValheimMMO.Mounts
{
    /// <summary>
    /// One riding tier. Tiers are learned in order, each needing the one below, a character level
    /// and a price.
    /// </summary>
    public class RidingTier
    {
        public int Tier;
        public string Name;
        public int Level;
        public long Price;
        /// <summary>Speed bonus granted at this tier.</summary>
        public float SpeedBonus;
    }

    /// <summary>
    /// One mount: its creature prefab, its price and the riding tier needed
    /// to own it.
    /// </summary>
    public class MountDef
    {
        public string Id;
        public string Name;
        public string Prefab;
        public string Description;
        public long Price;
        /// <summary>
        /// Defaults to 1, so a mount needs at least the first tier unless set otherwise.
        /// </summary>
        public int MinTier = 1;
        /// <summary>Optional tint; all zero leaves the creature as it is.</summary>
        public float Hue, Saturation, Value;
        /// <summary>
        /// Any non-zero channel counts: Hue 0.1 with the other two at 0 is tinted.
        /// </summary>
        public bool Tinted => Hue != 0 || Saturation != 0 || Value != 0;
        public string Icon;
        /// <summary>Handed out as a reward rather than bought.</summary>
        public bool Reward;
    }
}
