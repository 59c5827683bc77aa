namespace ValheimMMO.Classes
{
    /// <summary>
    /// Thul stave kinds; None is an empty stave line.
    /// </summary>
    public enum Stave
    {
        None, Night, Mead, Blood, Iron
    }
}
