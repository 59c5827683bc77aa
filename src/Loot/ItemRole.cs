namespace ValheimMMO.Loot
{
    /// <summary>
    /// Who an item is for. Melee, Ranged and Caster are 1-3 (loot rolls pick (ItemRole)Random.Range(1, 4)).
    /// </summary>
    public enum ItemRole
    {
        None, Melee, Ranged, Caster, Hall, Any, Off, NotGear, Auto, Weapon, Novice, Pdps, Balanced,
        Universal, Normal
    }
}
