namespace ValheimMMO.Cosmetics
{
    /// <summary>
    /// How a cosmetic is obtained. Only names are used.
    /// </summary>
    public enum CosmeticSource
    {
        Free, Earned, Vip, IapVipClan
    }
}
