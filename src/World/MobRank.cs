namespace ValheimMMO.World
{
    /// <summary>
    /// Creature rank, stored as an int and sent as 0-2 (DeathFeed clamps to 0..2).
    /// </summary>
    public enum MobRank
    {
        Normal, Elite, Champion
    }
}
