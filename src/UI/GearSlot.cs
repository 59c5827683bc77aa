namespace ValheimMMO.UI
{
    /// <summary>
    /// Character sheet slots. The 14 body slots come first (TestCommands.GhostBuildAndGm lists values below 14), Ring1..Trinket2
    /// and Bag1..Bag4 are ranges with every bag slot after the rings and trinkets (CharacterMenu,
    /// EquipShortcuts). Ring and Trinket are other names for Ring1 and Trinket1.
    /// </summary>
    public enum GearSlot
    {
        Head, Neck, Shoulders, Back, Chest, Wrists, Hands, Belt, Legs, Feet, Ring1, Ring2, Trinket1,
        Trinket2, Set1Main, Set1Off, Set2Main, Set2Off, Utility, Wand, Quiver, Shirt, Tabard, Bag1, Bag2,
        Bag3, Bag4, ProfBag, None, Ring = Ring1, Trinket = Trinket1
    }
}
