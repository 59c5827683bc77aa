namespace ValheimMMO.Classes
{
    /// <summary>
    /// A class's resource. Only names are used.
    /// </summary>
    public enum ResourceType
    {
        None, Mana, Rage, Energy, Renown
    }
}
