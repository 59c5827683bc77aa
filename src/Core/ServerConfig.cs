namespace ValheimMMO.Core;

using System.Collections.Generic;
using BepInEx.Configuration;

/// <summary>
/// Settings steered by the server administrator. Every entry bound here is marked admin-only
/// for the ConfigurationManager window and kept in one list for the panel.
/// </summary>
public static class ServerConfig
{
    /// <summary>Every value the administrator can steer, for the panel.</summary>
    public static System.Collections.Generic.IList<BepInEx.Configuration.ConfigEntryBase> Entries => Registry.AsReadOnly();
    private static readonly List<ConfigEntryBase> Registry = new();

    /// <summary>
    /// Corrects every value already stored by an older build of this mod. Call <b>first</b>,
    /// before anything is bound: BepInEx reads the file as it binds, and whatever it does not
    /// already hold is written there when the file is saved - the stale value goes back in.
    /// See <see cref="ConfigMigrations" />.
    /// </summary>
    public static int Sweep(ConfigFile config) => ConfigMigrations.Sweep(config);

    /// <summary>
    /// Every description gets " (Set by the server.)" appended.
    /// </summary>
    public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description)
    {
        // Administrator-only bindings: the description says so.
        var entry = config.Bind(section, key, value,
            new ConfigDescription(description + " (Set by the server.)", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        if (!Registry.Contains(entry))
        {
            Registry.Add(entry); // binding the same key again returns the same entry
        }
        // This also runs when a key is bound again, not only the first time.
        ConfigMigrations.OnBound(config, entry);
        return entry;
    }

    public static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T value, string description, AcceptableValueBase range)
    {
        // BepInEx checks the stored value against the range.
        var entry = config.Bind(section, key, value,
            new ConfigDescription(description + " (Set by the server.)", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        if (!Registry.Contains(entry))
        {
            Registry.Add(entry);
        }
        ConfigMigrations.OnBound(config, entry);
        return entry;
    }

    /// <summary>A set of values: the configuration window draws a drop-down rather than a free-text field.</summary>
    public static ConfigEntry<string> BindChoice(ConfigFile config, string section, string key, string value, string[] choices, string description)
    {
        // The choices become an AcceptableValueList, which the window draws as a drop-down and
        // BepInEx checks the value against.
        var entry = config.Bind(section, key, value,
            new ConfigDescription(description + " (Set by the server.)", new AcceptableValueList<string>(choices),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        if (!Registry.Contains(entry))
        {
            Registry.Add(entry);
        }
        ConfigMigrations.OnBound(config, entry);
        return entry;
    }
}
