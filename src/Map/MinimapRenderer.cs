namespace ValheimMMO.Map
{
    /// <summary>
    /// How the round minimap is drawn; Auto is the default.
    /// </summary>
    public enum MinimapRenderer
    {
        Auto, Mask, Mesh
    }
}
