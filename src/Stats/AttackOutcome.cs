namespace ValheimMMO.Stats
{
    /// <summary>
    /// Outcomes of the combat table roll. Only names are used.
    /// </summary>
    public enum AttackOutcome
    {
        Hit, Miss, Dodge, Parry, Block, Glancing, Crit
    }
}
