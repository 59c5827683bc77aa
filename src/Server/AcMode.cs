namespace ValheimMMO.Server
{
    /// <summary>
    /// How an anti-cheat detector acts. Only names are used.
    /// </summary>
    public enum AcMode
    {
        Off, Report, Enforce
    }
}
