namespace ValheimMMO.Classes
{
    /// <summary>
    /// Aura priority, lowest first (the lowest is dropped first), sent as a byte.
    /// </summary>
    public enum AuraPriority
    {
        Trivial, Low, Mid, High, Boss
    }
}
