namespace ValheimMMO.Party
{
    /// <summary>
    /// Party loot modes: four, sent as 0-3 and cycled with (mode + 1) % 4. NeedBeforeGreed and GroupLoot are
    /// other names for NeedGreed.
    /// </summary>
    public enum LootMode
    {
        FreeForAll, RoundRobin, NeedGreed, MasterLooter, NeedBeforeGreed = NeedGreed, GroupLoot = NeedGreed
    }
}
