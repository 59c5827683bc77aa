namespace ValheimMMO.Loot
{
    /// <summary>
    /// Kinds of jewellery and armour pieces worn in the mod's own slots. Only names are used.
    /// </summary>
    public enum JewelryKind
    {
        None, Neck, Ring, Trinket, Belt, Wand, Quiver, Shoulders, Hands, Wrists, Feet
    }
}
