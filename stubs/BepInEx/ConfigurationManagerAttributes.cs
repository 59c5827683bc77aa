// Stand-in for ConfigurationManagerAttributes (the tag class of the ConfigurationManager convention,
// passed as a ConfigDescription tag; Jotunn's SynchronizationManager reads IsAdminOnly).
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Only an admin may change the setting; the server's value is sent to clients.</summary>
    public bool? IsAdminOnly;
}
