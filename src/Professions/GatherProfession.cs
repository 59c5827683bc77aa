namespace ValheimMMO.Professions
{
    /// <summary>
    /// Gathering professions. Only names are used.
    /// </summary>
    public enum GatherProfession
    {
        Mining, Herbalism, Skinning, Logging, Other
    }
}
