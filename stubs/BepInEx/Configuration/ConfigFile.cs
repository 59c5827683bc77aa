// Stand-in for BepInEx's ConfigFile (a plug-in's settings, kept in a .cfg file that is read at start
// and written on Save).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private static ManualLogSource _log;
        internal static ManualLogSource Log => _log ??= BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private bool _reloading;
        /// <summary>A Bind since the last save: the file is written once the binding stops (or sooner, see ScheduleSave).</summary>
        private bool _savePending;
        private Timer _saveTimer;
        private static readonly HashSet<ConfigFile> Pending = new HashSet<ConfigFile>();
        private int _savedLength;
        /// <summary>The comment block and key written for each setting (they never change).</summary>
        private readonly Dictionary<ConfigEntryBase, string> _descriptions = new Dictionary<ConfigEntryBase, string>();
        /// <summary>Every setting in the file (bound or not) by section and key, in the order they are written.</summary>
        private readonly SortedDictionary<string, SortedDictionary<string, ConfigDefinition>> _layout =
            new SortedDictionary<string, SortedDictionary<string, ConfigDefinition>>(StringComparer.Ordinal);

        /// <summary>Bound settings.</summary>
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values in the file that nothing has bound yet: a later Bind takes them, Save keeps them.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        /// <summary>Save the file whenever a setting is bound or changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound setting changes.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload has read the file again.</summary>
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        // ---- binding ------------------------------------------------------------

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                AddToLayout(configDefinition);
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) ScheduleSave();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase found) && found is ConfigEntry<T> typed)
                {
                    entry = typed;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
            TryGetEntry(new ConfigDefinition(section, key), out entry);

        /// <summary>
        /// Writes the file for a Bind: a plug-in binds its settings in a burst, so the file is written
        /// once the burst is over (a quarter second without a Bind), or before a Reload, an explicit
        /// Save, a changed value's save, or the end of the process, whichever comes first.
        /// </summary>
        private void ScheduleSave()
        {
            _savePending = true;
            lock (Pending)
            {
                if (Pending.Count == 0 && !_exitHooked)
                {
                    _exitHooked = true;
                    AppDomain.CurrentDomain.ProcessExit += (s, e) => FlushAll();
                }
                Pending.Add(this);
            }
            // A failed write on the timer's thread is logged and tried again, not left to end the process.
            _saveTimer ??= new Timer(_ =>
            {
                try { FlushPending(); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { Log.LogWarning("Saving " + ConfigFilePath + " failed: " + e.Message); ScheduleSave(); }
            }, null, Timeout.Infinite, Timeout.Infinite);
            _saveTimer.Change(250, Timeout.Infinite);
        }

        private static bool _exitHooked;

        private void FlushPending()
        {
            lock (_ioLock)
            {
                if (_savePending) Save();
            }
        }

        private static void FlushAll()
        {
            ConfigFile[] files;
            lock (Pending) files = Pending.ToArray();
            foreach (ConfigFile file in files)
            {
                try { file.FlushPending(); }
                catch (Exception e) { Console.Error.WriteLine("Saving " + file.ConfigFilePath + " failed: " + e.Message); }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !_reloading) Save();
        }

        // ---- the file -----------------------------------------------------------

        /// <summary>Reads the file again: bound settings take its values, the rest is kept for later.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                // What was bound is in the file before the file is read again.
                if (_savePending) Save();
                foreach (ConfigDefinition orphan in OrphanedEntries.Keys) RemoveFromLayout(orphan);
                OrphanedEntries.Clear();
                string section = string.Empty;
                _reloading = true;
                try
                {
                    string[] lines = File.Exists(ConfigFilePath) ? File.ReadAllLines(ConfigFilePath) : new string[0];
                    foreach (string raw in lines)
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else
                        {
                            OrphanedEntries[definition] = value;
                            AddToLayout(definition);
                        }
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every setting (and the values nothing has bound) to the file.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                _savePending = false;
                lock (Pending) Pending.Remove(this);
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder(_savedLength + 1024);
                if (_ownerMetadata != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_ownerMetadata.Name).Append(" v").Append(_ownerMetadata.Version).AppendLine();
                    text.Append("## Plugin GUID: ").Append(_ownerMetadata.GUID).AppendLine();
                    text.AppendLine();
                }
                foreach (KeyValuePair<string, SortedDictionary<string, ConfigDefinition>> section in _layout)
                {
                    text.Append('[').Append(section.Key).Append(']').AppendLine();
                    foreach (ConfigDefinition definition in section.Value.Values)
                    {
                        text.AppendLine();
                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                        {
                            if (!_descriptions.TryGetValue(entry, out string block))
                            {
                                var b = new StringBuilder();
                                WriteDescription(b, entry);
                                b.Append(definition.Key).Append(" = ");
                                _descriptions[entry] = block = b.ToString();
                            }
                            text.Append(block).Append(entry.GetSerializedValue()).AppendLine();
                        }
                        else if (OrphanedEntries.TryGetValue(definition, out string stored))
                        {
                            text.Append(definition.Key).Append(" = ").Append(stored).AppendLine();
                        }
                    }
                    text.AppendLine();
                }
                _savedLength = text.Length;
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        private void AddToLayout(ConfigDefinition definition)
        {
            if (!_layout.TryGetValue(definition.Section, out SortedDictionary<string, ConfigDefinition> keys))
                _layout[definition.Section] = keys = new SortedDictionary<string, ConfigDefinition>(StringComparer.Ordinal);
            keys[definition.Key] = definition;
        }

        private void RemoveFromLayout(ConfigDefinition definition)
        {
            if (!_layout.TryGetValue(definition.Section, out SortedDictionary<string, ConfigDefinition> keys)) return;
            keys.Remove(definition.Key);
            if (keys.Count == 0) _layout.Remove(definition.Section);
        }

        private static void WriteDescription(StringBuilder text, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
            {
                foreach (string line in entry.Description.Description.Replace("\r", "").Split('\n'))
                    text.Append("## ").Append(line).AppendLine();
            }
            text.Append("# Setting type: ").Append(entry.SettingType.Name).AppendLine();
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).AppendLine();
            if (entry.Description.AcceptableValues != null)
                text.Append(entry.Description.AcceptableValues.ToDescriptionString()).AppendLine();
            else if (entry.SettingType.IsEnum)
            {
                text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).AppendLine();
                if (entry.SettingType.IsDefined(typeof(FlagsAttribute), false))
                    text.Append("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)").AppendLine();
            }
        }

        // ---- the dictionary of bound settings --------------------------------------

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return Entries[key]; }
            set => throw new InvalidOperationException("Settings are added with Bind");
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return Entries.Keys.ToList(); } }

        public ICollection<ConfigEntryBase> Values { get { lock (_ioLock) return Entries.Values.ToList(); } }

        public int Count { get { lock (_ioLock) return Entries.Count; } }

        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return Entries.ContainsKey(key); }

        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { lock (_ioLock) return Entries.TryGetValue(key, out value); }

        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { lock (_ioLock) return ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).Contains(item); }

        public void Add(ConfigDefinition key, ConfigEntryBase value) => throw new InvalidOperationException("Settings are added with Bind");

        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) => Add(item.Key, item.Value);

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                if (!Entries.Remove(key)) return false;
                if (!OrphanedEntries.ContainsKey(key)) RemoveFromLayout(key);
                return true;
            }
        }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item)
        {
            lock (_ioLock) return Contains(item) && Remove(item.Key);
        }

        public void Clear()
        {
            lock (_ioLock)
            {
                foreach (ConfigDefinition key in Entries.Keys.ToList()) Remove(key);
            }
        }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            lock (_ioLock) ((ICollection<KeyValuePair<ConfigDefinition, ConfigEntryBase>>)Entries).CopyTo(array, arrayIndex);
        }

        /// <summary>Enumerates a copy, so settings may be bound while it runs.</summary>
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            List<KeyValuePair<ConfigDefinition, ConfigEntryBase>> copy;
            lock (_ioLock) copy = Entries.ToList();
            return copy.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
