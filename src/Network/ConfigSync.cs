using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Merchant;

namespace ValheimMMO.Network
{
    /// <summary>
    /// Sincroniza a configuração do MOD do SERVIDOR para os clientes, ignorando as seções que
    /// importam só para o cliente (interface, rede).
    /// </summary>
    internal static class ConfigSync
    {
        private const string Rpc = "ValheimMMO_Config";

        /// <summary>Config local do cliente, guardada antes da primeira sincronização; volta ao desconectar.</summary>
        private static Dictionary<ConfigDefinition, string> _snapshot;

        public static bool Synced { get; private set; }

        /// <summary>Conexão nova: passa a ouvir a config mandada pelo servidor.</summary>
        internal static void OnNewConnection(ZNetPeer peer)
        {
            if (peer?.m_rpc == null) { return; }
            peer.m_rpc.Register<ZPackage>(Rpc, OnConfig);
        }

        /// <summary>Seção exclusiva do cliente: não viaja nem é sobrescrita pelo servidor.</summary>
        private static readonly string[] LocalOnlySections = { "10 - Interface", "18 - Rede" };

        private static bool IsLocalOnly(string section)
        {
            foreach (string s in LocalOnlySections) { if (section == s) { return true; } }
            return false;
        }

        /// <summary>Envia o pacote ao cliente que acabou de entrar. Só o servidor.</summary>
        internal static void SendTo(ZRpc rpc)
        {
            if (!Config.ModConfig.ConfigSyncEnabled.Value || rpc == null) { return; }
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }

            ConfigFile cfg = Plugin.Instance.Config;
            var list = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
            {
                if (!IsLocalOnly(kv.Key.Section)) { list.Add(kv); }
            }

            var pkg = new ZPackage();
            pkg.Write(list.Count);
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in list)
            {
                pkg.Write(kv.Key.Section);
                pkg.Write(kv.Key.Key);
                pkg.Write(kv.Value.GetSerializedValue());
            }

            rpc.Invoke(Rpc, new object[] { pkg });
            Plugin.Log.LogInfo($"[Config] {list.Count} entradas enviadas ao cliente.");
        }

        private static void OnConfig(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) { return; }   // nunca no servidor

            ConfigFile cfg = Plugin.Instance.Config;

            if (_snapshot == null)
            {
                _snapshot = new Dictionary<ConfigDefinition, string>();
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> kv in cfg)
                {
                    if (!IsLocalOnly(kv.Key.Section)) { _snapshot[kv.Key] = kv.Value.GetSerializedValue(); }
                }
            }

            // SaveOnConfigSet em false: senão cada entrada grava no .cfg do cliente os valores do servidor.
            bool previo = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;

            int aplicadas = 0, desconhecidas = 0;
            try
            {
                int n = pkg.ReadInt();
                for (int i = 0; i < n; ++i)
                {
                    string section = pkg.ReadString();
                    string key = pkg.ReadString();
                    string value = pkg.ReadString();

                    if (IsLocalOnly(section)) { continue; }
                    var def = new ConfigDefinition(section, key);
                    if (!cfg.ContainsKey(def)) { ++desconhecidas; continue; }

                    ConfigEntryBase entry = cfg[def];
                    try { entry.SetSerializedValue(value); aplicadas++; }
                    catch (System.Exception e) { Plugin.Log.LogWarning($"[Config] {section}/{key}: {e.Message}"); }
                }
            }
            finally { cfg.SaveOnConfigSet = previo; }

            Synced = true;

            MerchantItems.Invalidate();   // a lista do mercador segue a config recebida
            Plugin.Log.LogInfo($"[Config] Sincronizada do servidor: {aplicadas} entradas aplicadas" +
                (desconhecidas > 0 ? $", {desconhecidas} desconhecidas" : "."));

            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Configuracao do servidor aplicada.");
        }

        /// <summary>Desconectar ou mudar de servidor: devolve o que era do cliente.</summary>
        internal static void Restore()
        {
            if (_snapshot == null) { return; }

            ConfigFile cfg = Plugin.Instance.Config;
            bool previo = cfg.SaveOnConfigSet;
            cfg.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> kv in _snapshot)
                {
                    if (!cfg.ContainsKey(kv.Key)) { continue; }
                    ConfigEntryBase entry = cfg[kv.Key];
                    try { entry.SetSerializedValue(kv.Value); } catch { }
                }
            }
            finally { cfg.SaveOnConfigSet = previo; }

            _snapshot = null;
            Synced = false;
            MerchantItems.Invalidate();
            Plugin.Log.LogInfo("[Config] Config local restaurada.");
        }
    }

    /// <summary>Conexão nova: registra o RPC que recebe a config.</summary>
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ZNet_OnNewConnection_ConfigPatch
    {
        private static void Postfix(ZNetPeer peer) => ConfigSync.OnNewConnection(peer);
    }

    /// <summary>PeerInfo voltou do cliente: é o gancho para mandar a config.</summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNet_RPC_PeerInfo_ConfigPatch
    {
        private static void Postfix(ZRpc rpc)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }

            // Só manda a config a cliente com versão aceita.
            if (!VersionCheck.Allow(rpc, out _)) { return; }

            ConfigSync.SendTo(rpc);
        }
    }

    /// <summary>Single-player e desconexão: nunca deixa a config da rede no seu jogo.</summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNet_OnDestroy_ConfigPatch
    {
        private static void Prefix() => ConfigSync.Restore();
    }
}
