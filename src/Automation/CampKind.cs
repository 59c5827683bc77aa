namespace ValheimMMO.Automation
{
    /// <summary>
    /// Camp kinds the build coverage checks name.
    /// </summary>
    public enum CampKind
    {
        Ruin, Bandit, Town, Outpost, Trader
    }
}
