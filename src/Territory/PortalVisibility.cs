namespace ValheimMMO.Territory
{
    /// <summary>
    /// Who may travel to a portal, stored as an int with 0 for Private, in the order of the portal panel's help
    /// texts.
    /// </summary>
    public enum PortalVisibility
    {
        Private, Public, Party, Guild
    }
}
