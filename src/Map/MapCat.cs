namespace ValheimMMO.Map
{
    /// <summary>
    /// Map marker categories. MapBig keeps per-category arrays of 16, so the values stay below 16.
    /// </summary>
    public enum MapCat
    {
        None, Always, Yours, Pins, Shared, Allies, Quests, Services, Events, Dungeons, Bosses, Gathering,
        Pvp, Deaths
    }
}
