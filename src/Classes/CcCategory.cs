namespace ValheimMMO.Classes
{
    /// <summary>
    /// Crowd-control categories, sent as a byte; None means no crowd control.
    /// </summary>
    public enum CcCategory
    {
        None, Stun, Fear, Incapacitate, Root, Silence
    }
}
