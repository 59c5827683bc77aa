namespace ValheimMMO.Professions
{
    /// <summary>
    /// Difficulty colour of a recipe, hardest first; indexes ProfessionData.Chances (1, 0.75, 0.25, 0).
    /// </summary>
    public enum SkillColor
    {
        Orange, Yellow, Green, Gray
    }
}
