namespace ValheimMMO.Stats
{
    /// <summary>
    /// Stat sheet entries. StatSheet indexes its Values by (int)StatType, so the values run from 0 to Count-1
    /// with no gaps; FireDmg..PoisonDmg and FireRes..SpiritRes are ranges (StatSheet.IsSchoolDamage,
    /// IsResistance); TestCommands.Armor resets ArmorPct as Values[20].
    /// </summary>
    public enum StatType
    {
        Strength, Agility, Intellect, Stamina, Spirit, Armor, Crit, Haste, DamagePct, MoveSpeed, Hit,
        Mastery, Resolve, FireDmg, FrostDmg, LightningDmg, SpiritDmg, PoisonDmg, SpellCrit, SpellHit,
        ArmorPct, FireRes, FrostRes, LightningRes, PoisonRes, SpiritRes, Guard, Attack, Growth
    }
}
