namespace ValheimMMO.Playtest
{
    /// <summary>
    /// Kinds of guided playtest steps. Only names are used.
    /// </summary>
    public enum StepKind
    {
        Manual, Level, Equip, Use, Drink, Potion, Kills, Shots, MoveCast, JumpInt, DodgeInt, Steady,
        Pushback, Stagger, Mastery, MasterySpent, QuestLog, QuestChoice, Saga, Repair, RepairTool,
        RepairKit, PetOwned, PetSummoned
    }
}
