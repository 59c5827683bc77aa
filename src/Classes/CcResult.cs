namespace ValheimMMO.Classes
{
    /// <summary>
    /// What became of a crowd-control attempt, sent as an int.
    /// </summary>
    public enum CcResult
    {
        Off, Sent, Applied, Diminished, Immune, BossImmune
    }
}
