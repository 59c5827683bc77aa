namespace ValheimMMO.Humans
{
    /// <summary>
    /// Human enemy kinds; a prefab name ends in the member name (HumanRoster.TryParse).
    /// </summary>
    public enum Archetype
    {
        Warrior, Archer, Caster, Leader
    }
}
