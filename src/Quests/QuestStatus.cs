namespace ValheimMMO.Quests
{
    /// <summary>
    /// Where a quest stands for a player. Offer and Complete are other names for Available and ReadyToTurnIn.
    /// </summary>
    public enum QuestStatus
    {
        Locked, LevelTooLow, NotStarted, Available, Active, ReadyToTurnIn, Done, Offer = Available,
        Complete = ReadyToTurnIn
    }
}
