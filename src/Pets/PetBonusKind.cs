namespace ValheimMMO.Pets
{
    /// <summary>
    /// What a pet's bonus improves. Only names are used.
    /// </summary>
    public enum PetBonusKind
    {
        MoveSpeed, Carry, Gathering, MiningSpeed, CraftSkill, StaminaRegen, EitrRegen, OutOfCombatRegen,
        FoodDuration, Xp, DiscoveryXp, Copper, SellPrice, QuestSight, MapReveal, DeathWear
    }
}
