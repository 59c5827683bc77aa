namespace ValheimMMO.UI
{
    /// <summary>
    /// Text styles of UiKit (font, size and colour by style). Only names are used.
    /// </summary>
    public enum TextStyle
    {
        Title, Header, Tab, Button, ButtonSmall, Body, BodyBold, Small, SmallBold, Caption, Hud, HudSmall,
        HudName, Combat, CombatSmall, Label
    }
}
