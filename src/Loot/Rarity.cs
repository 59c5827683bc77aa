namespace ValheimMMO.Loot
{
    /// <summary>
    /// Item rarity, an ordered scale stored as 0-4 ("ValheimMMO.Rarity"). Normal, Magic, Purple and Elite are other
    /// names on the same scale.
    /// </summary>
    public enum Rarity
    {
        Common, Uncommon, Rare, Epic, Legendary, Normal = Common, Magic = Uncommon, Purple = Epic,
        Elite = Epic
    }
}
