namespace ValheimMMO.Classes
{
    /// <summary>
    /// Kinds of mastery and item effects. Only names are used (parsed from data by name).
    /// </summary>
    public enum Fx
    {
        Stat, Behavior, AbilityDamage, AbilityHeal, AbilityCooldown, AbilityCost, AbilityResource,
        ResourceGain, BuffDuration, MaxCharges, WeaponDamage, OffhandDamage, DualSwingSpeed, OffhandRage,
        RageDamage, CritDamage, EliteDamage, ExecuteDamage, OpenerDamage, MarkDamage, DamageTaken,
        LowHealthDamageTaken, HealingDone, KillHeal, CheatDeath, DashDistance, DashBuffDamage,
        BattleCryArmor
    }
}
