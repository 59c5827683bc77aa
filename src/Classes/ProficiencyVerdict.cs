namespace ValheimMMO.Classes
{
    /// <summary>
    /// A proficiency check's verdict, as QuestManager names it.
    /// </summary>
    public enum ProficiencyVerdict
    {
        Ok
    }
}
