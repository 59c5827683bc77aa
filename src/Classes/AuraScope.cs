namespace ValheimMMO.Classes
{
    /// <summary>
    /// Who an aura lands on. Only names are used.
    /// </summary>
    public enum AuraScope
    {
        Self, Target, Party, Subgroup, Raid, Both
    }
}
