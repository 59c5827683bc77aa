namespace ValheimMMO.Loot
{
    /// <summary>
    /// A loot roll answer; 1 is Need and 2 Greed on the wire (RollChoices).
    /// </summary>
    public enum RollChoice
    {
        None, Need, Greed, Pass
    }
}
