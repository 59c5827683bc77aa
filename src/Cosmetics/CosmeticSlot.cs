namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// Where a cosmetic is worn. Only names are used.
    /// </summary>
    public enum CosmeticSlot
    {
        Back, Aura, Trail, Particles
    }
}
