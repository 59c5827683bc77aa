namespace ValheimMMO.Classes
{
    /// <summary>
    /// Whether an aura is one per target or one per caster.
    /// </summary>
    public enum AuraUnique
    {
        Global, PerCaster
    }
}
