using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// A client sent the server a forged admin list and became an admin.
    ///
    /// Valheim sends AdminList, PlayerList and HistoricalPlayerList from the server to clients, so a message of
    /// these kinds that reaches the server from a connected peer is a forgery: drop it (no reply), log it, and
    /// record an "adminlist" anti-cheat incident.
    /// </summary>
    [HarmonyPatch]
    public static class AdminListGuard
    {
        /// <summary>
        /// Null until Bind runs. Readers treat null as enabled.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>How many forged messages have been dropped since start (status).</summary>
        public static long Dropped;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Server", "AdminListGuard", true, "The server drops Valheim's admin list, player list and player history messages when a player's game sends them to the server (only the server sends them; a forged admin list made the sender admin, ticket #123). Off = Valheim as is");
        }

        /// <summary>True only on the server with the guard enabled.</summary>
        private static bool Guarding => (Enabled?.Value ?? true) && ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Priority.First makes this prefix run ahead of other prefixes on the same method.
        /// Returning false skips Valheim's handler.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_AdminList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_AdminList(ZRpc rpc, ZPackage pkg) => !Guarding || Refuse(rpc, "AdminList", Count(pkg));

        [HarmonyPatch(typeof(ZNet), "RPC_PlayerList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_PlayerList(ZRpc rpc, ZPackage pkg) => !Guarding || Refuse(rpc, "PlayerList", Count(pkg));

        [HarmonyPatch(typeof(ZNet), "RPC_HistoricalPlayerList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool ZNet_RPC_HistoricalPlayerList(ZRpc rpc, ZPackage pkg) => !Guarding || Refuse(rpc, "HistoricalPlayerList", Count(pkg));

        /// <summary>The Int32 entry count at the payload start (all three messages start with it).</summary>
        private static int Count(ZPackage pkg)
        {
            if (pkg == null) return -1;
            // The read position is restored even if ReadInt throws, so the package stays unread
            // for any later reader. An unreadable count, or a null package, gives -1.
            int pos = pkg.GetPos();
            try { return pkg.ReadInt(); }
            catch (Exception) { return -1; }
            finally { pkg.SetPos(pos); }
        }

        /// <summary>Drop a server-only message a client sent: log at most once per peer every ten seconds, report at most once a minute.</summary>
        private static bool Refuse(ZRpc rpc, string what, int entries)
        {
            // Counts every drop, including those whose log line or report is held back by a
            // cooldown.
            Dropped++;
            ZNetPeer peer = PeerOf(rpc);
            long uid = peer != null ? peer.m_uid : 0;
            string host = peer != null ? peer.m_socket?.GetHostName() ?? "?" : "?";
            string who = peer != null ? (CharacterServer.CharacterOf(peer.m_uid) ?? peer.m_playerName ?? "?") : "?";
            float now = Time.realtimeSinceStartup;
            string detail = what == "AdminList"
                ? $"sent the server a forged admin list ({entries} entries): an attempt to make itself admin; dropped"
                : $"sent the server a forged {what} ({entries} entries), a message only the server sends; dropped";
            // Cooldowns are keyed by uid. Unknown senders all share uid 0 and so share one
            // cooldown slot.
            if (!LoggedAt.TryGetValue(uid, out float logged) || now - logged >= 10f)
            {
                // Clearing past 500 entries bounds memory. Afterwards every peer may log again at
                // once.
                if (LoggedAt.Count > 500) LoggedAt.Clear();
                LoggedAt[uid] = now;
                Plugin.Log.LogWarning($"AdminListGuard: {who} ({host}, peer {uid}) {detail} (#123; {Dropped} dropped since start)");
            }
            if (!ReportedAt.TryGetValue(uid, out float reported) || now - reported >= 60f)
            {
                if (ReportedAt.Count > 500) ReportedAt.Clear();
                ReportedAt[uid] = now;
                // Without a peer there is no uid to attach an incident to, so the report uses the
                // host and name instead, which are then "?".
                if (peer != null)
                    AntiCheatIncidents.Record("adminlist", AcSeverity.Unambiguous, peer.m_uid, detail,
                        new Dictionary<string, double> { { "entries", entries }, { "dropped", Dropped } });
                else
                    AntiCheat.Report(host, who, "[adminlist] " + detail, true);
            }
            return false; // never dispatch the forged message to Valheim's handlers
        }

        /// <summary>The ZNetPeer whose ZRpc sent a message, or null. The server has few peers, so a linear scan is fine.</summary>
        internal static ZNetPeer PeerOf(ZRpc rpc)
        {
            if (rpc == null || ZNet.instance == null) return null;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (peer.m_rpc == rpc) return peer;
            return null;
        }

        public static object Status() => new
        {
            enabled = Enabled?.Value ?? true,
            dropped = Dropped,
        };

        /// <summary>Per-peer cooldown for log lines.</summary>
        private static readonly Dictionary<long, float> LoggedAt = new Dictionary<long, float>();
        /// <summary>Per-peer cooldown for central incident reports.</summary>
        private static readonly Dictionary<long, float> ReportedAt = new Dictionary<long, float>();
    }
}
