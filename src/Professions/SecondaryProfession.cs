namespace ValheimMMO.Professions
{
    /// <summary>
    /// Secondary professions. Only names are used.
    /// </summary>
    public enum SecondaryProfession
    {
        Cooking, FirstAid
    }
}
