namespace ValheimMMO.Territory
{
    /// <summary>
    /// Whom a ward rule is for, in the order of the ward panel's rows and of WardRules.Encode.
    /// </summary>
    public enum AccessRole
    {
        Permitted, Party, Guild, Everyone
    }
}
