namespace ValheimMMO.Party
{
    /// <summary>
    /// Party loot modes: four, sent as 0-3 and cycled with (mode + 1) % 4 (PartyPanel, ServerLoot).
    /// </summary>
    public enum LootMode
    {
        FreeForAll, RoundRobin, NeedGreed, MasterLooter
    }
}
