namespace ValheimMMO.Progression
{
    /// <summary>
    /// Where experience came from. Only names are used.
    /// </summary>
    public enum XpSource
    {
        Kill, Quest, Admin
    }
}
