namespace ValheimMMO.Map
{
    /// <summary>
    /// When map pin labels show. Only names are used.
    /// </summary>
    public enum PinLabelMode
    {
        Always, Hover, None
    }
}
