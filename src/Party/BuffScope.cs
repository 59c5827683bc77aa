namespace ValheimMMO.Party
{
    /// <summary>
    /// How far a shared buff reaches. Only names are used.
    /// </summary>
    public enum BuffScope
    {
        Party, Subgroup, Raid
    }
}
