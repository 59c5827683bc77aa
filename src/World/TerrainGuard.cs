using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.World;
using Object = UnityEngine.Object;

namespace ValheimMMO.World
{
    /// <summary>
    /// On a dedicated server, never lets a zone's terrain data be deleted, or overwritten by a
    /// client's copy, while no other copy of that zone holds at least as many edits. A refused
    /// deletion is sent out again to the clients after a short while.
    /// </summary>
    [HarmonyPatch]
    public static class TerrainGuard
    {
        /// <summary>ServerConfig switch; on by default.</summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>Counts since boot, for /diag check.</summary>
        public static long RefusedRemovals;

        public static long RefusedOverwrites;

        private static readonly int Prefab = StringExtensionMethods.GetStableHashCode("_TerrainCompiler");

        /// <summary>Seconds after a refused deletion before the compiler is sent out again.</summary>
        private const float ResendAfter = 12f;

        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> BySector =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");

        /// <summary>
        /// Private GetPeer overload that takes a ZRpc, found by reflection.
        /// </summary>
        private static readonly MethodInfo PeerOfRpc =
            AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });

        /// <summary>Compilers whose deletion was refused, and when to send them out again.</summary>
        private static readonly Dictionary<ZDOID, float> Resend = new Dictionary<ZDOID, float>();

        /// <summary>Who sent the ZDO data being received, for the log.</summary>
        private static string _sender = "?";

        /// <summary>
        /// Above zero only while RPC_ZDOData runs, so compiler Deserialize calls made outside a
        /// client's data message are not checked.
        /// </summary>
        private static int _receiving;

        private static float _nextRemovalLog;

        /// <summary>
        /// The game's static set, read once when the type loads. When it is null the cleanup prefix
        /// does nothing.
        /// </summary>
        private static readonly HashSet<TerrainComp> Duplicates =
            (HashSet<TerrainComp>)AccessTools.Field(typeof(TerrainComp), "s_duplicateInstances").GetValue(null);

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(
                config, "Server", "TerrainGuard", true,
                "Never let a zone's terrain edits (digging, raised walls, levelled ground, paths) be deleted or written over by a game " +
                "that doesn't have them: the server keeps its copy (ticket #122). Off = Valheim as is");
        }

        private static bool On
        {
            get
            {
                if (Enabled != null && !Enabled.Value)
                {
                    return false;
                }

                // Acts only on a dedicated server. An unbound config counts as on.
                return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated()
                       && ZDOMan.instance != null;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix]
        private static void ZDOMan_RPC_ZDOData_Enter(ZRpc rpc)
        {
            // The finalizer always decrements, even when the RPC throws, which keeps this counter
            // balanced.
            _receiving++;
            try
            {
                _sender = PeerOfRpc.Invoke(ZNet.instance, new object[] { rpc }) is ZNetPeer peer
                    ? $"{peer.m_playerName} ({peer.m_uid})"
                    : "?";
            }
            catch
            {
                _sender = "?";
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyFinalizer]
        private static void ZDOMan_RPC_ZDOData_Leave()
        {
            _receiving--;
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void ZDO_Deserialize_Pre(ZDO __instance, out byte[] __state)
        {
            __state = null;
            // Runs first so the server's bytes are captured before other prefixes can touch the
            // ZDO.
            if (_receiving <= 0 || __instance.GetPrefab() != Prefab || !On)
            {
                return;
            }

            // A compiler with no data yields null here, which makes the postfix skip it.
            __state = __instance.GetByteArray(ZDOVars.s_TCData);
        }

        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        [HarmonyPostfix]
        private static void ZDO_Deserialize_Post(ZDO __instance, byte[] __state)
        {
            if (__state == null)
            {
                return;
            }

            byte[] incoming = __instance.GetByteArray(ZDOVars.s_TCData);
            // The same array means the message did not change the data.
            if (incoming == __state)
            {
                return;
            }

            // E.g. server 40, incoming 12 or unreadable: the server copy is kept. Server 0: the
            // incoming copy always stands.
            int kept = TerrainGuardRules.Operations(__state);
            int bringing = TerrainGuardRules.Operations(incoming);

            if (!TerrainGuardRules.KeepServerCopy(kept, bringing))
            {
                return;
            }

            // Puts the server's bytes back after the incoming ones were already applied.
            __instance.Set(ZDOVars.s_TCData, __state);
            RefusedOverwrites++;
            Plugin.Log.LogWarning(
                $"TerrainGuard: kept zone {ZoneSystem.GetZone(__instance.GetPosition())}'s terrain " +
                $"({kept} edits) over a copy with {bringing} from {_sender}");
        }

        /// <summary>Leaves only the duplicates of the same zone in the game's list of duplicate
        /// terrain components before it cleans them up.</summary>
        [HarmonyPatch(typeof(TerrainComp), "TryCleanInvalidTCs")]
        [HarmonyPrefix]
        private static void TerrainComp_TryCleanInvalidTCs(TerrainComp __instance)
        {
            if (Duplicates == null || Duplicates.Count == 0 || !Duplicates.Contains(__instance))
            {
                return;
            }

            Vector2s zone = ZoneSystem.GetZone(__instance.transform.position);
            // Cuts the game's set down to the calling component's zone, so the cleanup only weighs
            // compilers of one zone against each other.
            Duplicates.RemoveWhere(t => t == null || ZoneSystem.GetZone(t.transform.position) != zone);
        }

        /// <summary>Refuses the deletion of a compiler when no other compiler in its zone has
        /// as many edits.</summary>
        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        [HarmonyPrefix]
        private static bool ZDOMan_HandleDestroyedZDO(ZDOMan __instance, ZDOID uid)
        {
            if (!On)
            {
                return true;
            }

            ZDO z = __instance.GetZDO(uid);
            if (z == null || z.GetPrefab() != Prefab)
            {
                return true;
            }

            int ops = TerrainGuardRules.Operations(z.GetByteArray(ZDOVars.s_TCData));

            if (TerrainGuardRules.MayRemove(ops, OthersInZone(__instance, z)))
            {
                return true;
            }

            RefusedRemovals++;

            // Every refusal sets the timer to 12 s from now, so repeated refusals push the resend
            // back.
            Resend[uid] = Time.time + ResendAfter;
            // Logs at most once every 10 s. Refusals are still counted.
            if (Time.time < _nextRemovalLog)
            {
                return false;
            }

            _nextRemovalLog = Time.time + 10f;
            Plugin.Log.LogWarning(
                $"TerrainGuard: refused to delete the terrain of zone {ZoneSystem.GetZone(z.GetPosition())} " +
                $"({ops} edits, owner {z.GetOwner()}): no other compiler there has as many\n{Environment.StackTrace}");
            // False skips the game's handling, so the ZDO stays.
            return false;
        }

        /// <summary>Sends the compilers whose deletion was refused out again once their time
        /// has come: ownerless, with a new revision.</summary>
        [HarmonyPatch(typeof(ZDOMan), "Update")]
        [HarmonyPostfix]
        private static void ZDOMan_Update(ZDOMan __instance)
        {
            if (Resend.Count == 0)
            {
                return;
            }

            float now = Time.time;

            List<ZDOID> due = null;
            // Due entries are collected first because Resend cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<ZDOID, float> pending in Resend)
            {
                if (now >= pending.Value)
                {
                    (due ?? (due = new List<ZDOID>())).Add(pending.Key);
                }
            }

            if (due == null)
            {
                return;
            }

            foreach (ZDOID uid in due)
            {
                Resend.Remove(uid);
                ZDO z = __instance.GetZDO(uid);
                if (z != null)
                {
                    // Ownerless and with a raised revision, so the ZDO counts as changed and goes
                    // out to clients again.
                    z.SetOwner(0);
                    z.DataRevision += 1;
                    __instance.SetDirtySector(z);
                }
            }
        }

        /// <summary>The edit counts of the other compilers in the same sector.</summary>
        private static IEnumerable<int> OthersInZone(ZDOMan man, ZDO z)
        {
            List<ZDO>[] all = BySector(man);
            uint sector = ZoneSystem.GetSectorIndex(z.GetPosition()).Sector;
            if (all == null || sector >= all.Length || all[sector] == null)
            {
                yield break;
            }

            // Copied because this is enumerated lazily and the sector list can change meanwhile.
            foreach (ZDO other in all[sector].ToArray())
            {
                if (other != null && !ReferenceEquals(other, z) && other.GetPrefab() == Prefab)
                {
                    yield return TerrainGuardRules.Operations(other.GetByteArray(ZDOVars.s_TCData));
                }
            }
        }
    }
}
