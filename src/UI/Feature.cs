namespace ValheimMMO.UI
{
    /// <summary>
    /// Interface features the UI mode can own. Only names are used.
    /// </summary>
    public enum Feature
    {
        RestyleVanilla, GameMenu, BagLayout, ChestDock, SortButton, CraftFilter, CraftAmount,
        StationTimers, StatusEffectFit, Nameplates, DamageTextRound, Clock, Coordinates, RoundMinimap,
        MapPinFilter, MapFilterPanel
    }
}
