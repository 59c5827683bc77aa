namespace ValheimMMO.Server
{
    /// <summary>
    /// Anti-cheat report severity; the value is the points a report adds to the player's score (AcLadder.Decide:
    /// alert at 10, kick at 40, temp ban at 100 with three Unambiguous reports). Hint and Strong are other names
    /// for Low and High.
    /// </summary>
    public enum AcSeverity
    {
        Log = 1, Low = 2, Medium = 5, High = 15, Unambiguous = 40, Hint = Low, Strong = High
    }
}
