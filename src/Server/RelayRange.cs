using System;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>Vanilla relays every ZDO-addressed RPC (damage, registered effects, door
    /// toggles, crafting...) to every connection while talking to any one of them, which
    /// ships the whole server's action to the whole server. Relay it only to players
    /// the object is realistically loaded for, same rule ZDO distribution uses
    /// (character position plus how far the peer simulates), plus the ZDO's owner.</summary>
    [HarmonyPatch]
    public static class RelayRange
    {
        public static ConfigEntry<bool> Enabled;
        public static long Sent, Skipped;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Network", "RelayByRange", true,
                "Relay an action aimed at an object (hits, effects, doors...) only to the players whose game can have that object loaded, and its owner, not to everyone online (dedicated server)");
        }

        static readonly AccessTools.FieldRef<ZRoutedRpc, List<ZNetPeer>> PeersOf =
            AccessTools.FieldRefAccess<ZRoutedRpc, List<ZNetPeer>>("m_peers");
        static readonly AccessTools.FieldRef<ZRoutedRpc, bool> IsServer =
            AccessTools.FieldRefAccess<ZRoutedRpc, bool>("m_server");

        [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
        [HarmonyPrefix]
        static bool ZRoutedRpc_RouteRPC(ZRoutedRpc __instance, ZRoutedRpc.RoutedRPCData rpcData)
        {
            // Anything not handled here goes to the vanilla relay: the setting off, a client, a
            // peer-addressed RPC, a non-dedicated server, or an unknown ZDO.
            if (Enabled == null || !Enabled.Value || !IsServer(__instance)) return true;
            if (rpcData.m_targetPeerID != 0L || rpcData.m_targetZDO.IsNone()) return true; // addressed by peer id already
            if (global::ZNet.instance == null || !global::ZNet.instance.IsDedicated()) return true;
            var zdo = ZDOMan.instance?.GetZDO(rpcData.m_targetZDO);
            if (zdo == null) return true;
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            // The owner always gets the RPC, in range or not.
            long owner = zdo.GetOwner();

            ZPackage package = null;
            foreach (var peer in PeersOf(__instance))
            {
                // The sender never gets its own RPC back, and peers that aren't ready get nothing.
                if (peer.m_uid == rpcData.m_senderPeerID || !peer.IsReady()) continue;
                if (peer.m_uid != owner && !InRange(peer, zone)) { Skipped++; continue; }
                // Serialized once, for the first recipient, and the same package goes to all of
                // them.
                if (package == null) { package = new ZPackage(); rpcData.Serialize(package); }
                peer.m_rpc.Invoke("RoutedRPC", new object[] { package });
                Sent++;
            }
            // Returning false skips the vanilla broadcast.
            return false;
        }

        static bool InRange(ZNetPeer peer, Vector2s zone)
        {
            var p = ZoneSystem.GetZone(peer.GetRefPos());
            // Counted in zones, with at least 4 plus one zone of slack, and tested as a square. A
            // distance of 4 covers the 11×11 zones around the peer.
            int margin = Mathf.Max(peer.m_simulationDistance.TotalSimulationDistance, 4) + 1;
            return Math.Abs(p.x - zone.x) <= margin && Math.Abs(p.y - zone.y) <= margin;
        }

        public static object Status() => new { enabled = Enabled?.Value ?? false, sent = Sent, skipped = Skipped };
    }
}
