// Stand-in for Jotunn's SynchronizationManager (admin-only settings sent from the server to clients).
// The server sends every plug-in's admin-only entries to each client when it joins, and again when
// they change; a client takes the server's values for the session (its own file keeps its own).
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private const string SyncRpc = "JotunnConfigSync";
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Raised when admin-only settings arrive from a server.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        private ZRoutedRpc _registeredOn;
        private readonly HashSet<long> _synced = new HashSet<long>();
        private readonly HashSet<ConfigFile> _watched = new HashSet<ConfigFile>();

        /// <summary>Sends the admin-only settings to the connected clients (each takes those that differ).</summary>
        public void SynchronizeChangedConfig() => Send(ZRoutedRpc.Everybody, AdminEntries(), false);

        /// <summary>Each frame (Jotunn's Main): registers the message, watches the plug-ins' files, and
        /// on the server sends the settings to each client that joined since.</summary>
        internal void Update()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null) { _registeredOn = null; _synced.Clear(); return; }
            if (_registeredOn != rpc)
            {
                _registeredOn = rpc;
                _synced.Clear();
                rpc.Register<ZPackage>(SyncRpc, RPC_ConfigSync);
            }
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && _watched.Add(info.Instance.Config)) info.Instance.Config.SettingChanged += OnSettingChanged;
            if (!ZNet.instance.IsServer()) return;
            _synced.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.IsReady() && _synced.Add(peer.m_uid)) Send(peer.m_uid, AdminEntries(), true);
        }

        private static bool IsAdminOnly(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description.Tags)
                if (tag is ConfigurationManagerAttributes a && a.IsAdminOnly == true) return true;
            return false;
        }

        private static List<KeyValuePair<string, ConfigEntryBase>> AdminEntries()
        {
            var entries = new List<KeyValuePair<string, ConfigEntryBase>>();
            foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos)
            {
                if (plugin.Value.Instance == null) continue;
                foreach (ConfigEntryBase entry in plugin.Value.Instance.Config.Values)
                    if (IsAdminOnly(entry)) entries.Add(new KeyValuePair<string, ConfigEntryBase>(plugin.Key, entry));
            }
            return entries;
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (!IsAdminOnly(e.ChangedSetting)) return;
            foreach (KeyValuePair<string, PluginInfo> plugin in Chainloader.PluginInfos)
                if (plugin.Value.Instance != null && plugin.Value.Instance.Config == e.ChangedSetting.ConfigFile)
                    Send(ZRoutedRpc.Everybody, new List<KeyValuePair<string, ConfigEntryBase>> { new KeyValuePair<string, ConfigEntryBase>(plugin.Key, e.ChangedSetting) }, false);
        }

        /// <summary>The server's part: initial flag, count, then per entry the plug-in's GUID, section, key and .cfg text.</summary>
        private void Send(long target, List<KeyValuePair<string, ConfigEntryBase>> entries, bool initial)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || _registeredOn == null || _registeredOn != ZRoutedRpc.instance) return;
            if (ZNet.instance.GetPeers().Count == 0 || entries.Count == 0) return;
            var pkg = new ZPackage();
            pkg.Write(initial);
            pkg.Write(entries.Count);
            foreach (KeyValuePair<string, ConfigEntryBase> e in entries)
            {
                pkg.Write(e.Key);
                pkg.Write(e.Value.Definition.Section);
                pkg.Write(e.Value.Definition.Key);
                pkg.Write(e.Value.GetSerializedValue());
            }
            _registeredOn.InvokeRoutedRPC(target, SyncRpc, pkg);
        }

        /// <summary>A client's part: takes the server's values of admin-only entries without saving them.</summary>
        private void RPC_ConfigSync(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            var args = new ConfigurationSynchronizationEventArgs { InitialSynchronization = pkg.ReadBool() };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string guid = pkg.ReadString();
                var definition = new ConfigDefinition(pkg.ReadString(), pkg.ReadString());
                string value = pkg.ReadString();
                if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null) continue;
                ConfigFile file = info.Instance.Config;
                if (!file.TryGetValue(definition, out ConfigEntryBase entry) || !IsAdminOnly(entry) || entry.GetSerializedValue() == value) continue;
                bool save = file.SaveOnConfigSet;
                file.SaveOnConfigSet = false;
                try { entry.SetSerializedValue(value); }
                finally { file.SaveOnConfigSet = save; }
                args.UpdatedPluginGUIDs.Add(guid);
            }
            if (args.InitialSynchronization || args.UpdatedPluginGUIDs.Count > 0) OnConfigurationSynchronized?.Invoke(this, args);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<string> UpdatedPluginGUIDs { get; set; } = new HashSet<string>();
    }
}
