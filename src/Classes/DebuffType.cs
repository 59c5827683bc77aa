namespace ValheimMMO.Classes
{
    /// <summary>
    /// Dispel types of auras, sent as a byte.
    /// </summary>
    public enum DebuffType
    {
        None, Magic, Curse, Poison, Disease, Physical
    }
}
