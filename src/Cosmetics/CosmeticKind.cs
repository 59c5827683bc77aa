namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// What a cosmetic looks like. Only names are used.
    /// </summary>
    public enum CosmeticKind
    {
        Wings, Aura, Trail, Effect
    }
}
