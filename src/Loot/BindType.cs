namespace ValheimMMO.Loot
{
    /// <summary>
    /// Binding rules: 0 none, 1 on pickup, 2 on equip (EconomyRules.BindFor). Free, OnPickup and OnEquip are other
    /// names for them.
    /// </summary>
    public enum BindType
    {
        None, Pickup, Equip, Free = None, OnPickup = Pickup, OnEquip = Equip
    }
}
