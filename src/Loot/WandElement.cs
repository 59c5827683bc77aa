namespace ValheimMMO.Loot
{
    /// <summary>
    /// Elements of wands and caster weapons, in the order of Wands.Elements and WeaponElements.Names.
    /// </summary>
    public enum WandElement
    {
        Fire, Frost, Lightning, Spirit, Poison
    }
}
