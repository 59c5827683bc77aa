namespace ValheimMMO.UI
{
    /// <summary>
    /// Button looks of UiKit. Destructive, Normal, Selected and Tab are other names for Danger, Secondary, Primary
    /// and Secondary.
    /// </summary>
    public enum ButtonKind
    {
        Primary, Secondary, Danger, Ghost, Destructive = Danger, Normal = Secondary, Selected = Primary,
        Tab = Secondary
    }
}
