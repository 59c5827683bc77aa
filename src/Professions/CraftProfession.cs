namespace ValheimMMO.Professions
{
    /// <summary>
    /// Primary crafting professions. Only names are used.
    /// </summary>
    public enum CraftProfession
    {
        Blacksmithing, Leatherworking, Tailoring, Alchemy, Enchanting, Engineering, Gemcutting
    }
}
