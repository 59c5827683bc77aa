namespace ValheimMMO.Diplomacy
{
    /// <summary>
    /// A human NPC's standing toward players as an older build kept it on the NPC's ZDO (an int
    /// on the Progression.Reputation.Standing thresholds). Nothing writes it now; the humans test
    /// command reads it to show what an old world's NPCs still carry.
    /// </summary>
    public static class Disposition
    {
        public const string Key = "ValheimMMO.Disposition";
    }
}
