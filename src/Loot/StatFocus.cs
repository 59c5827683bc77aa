namespace ValheimMMO.Loot
{
    /// <summary>
    /// What an item's secondary stats favour. Only names are used.
    /// </summary>
    public enum StatFocus
    {
        Damage, Defense, Healing
    }
}
