namespace ValheimMMO.Party
{
    /// <summary>
    /// Party roles, sent as ints; 1-3 are the roles (PartyRegistry.Report).
    /// </summary>
    public enum PartyRole
    {
        None, Tank, Healer, Dps
    }
}
