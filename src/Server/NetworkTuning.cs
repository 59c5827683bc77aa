/*
 * Lifts the dedicated server's player limit and reshapes how world updates go out. A transpiler
 * swaps the literal 10 that follows GetNrOfPlayers in RPC_PeerInfo for a call to PlayerLimit. A
 * prefix replaces SendZDOToPeers2: it either hands each frame to ParallelSync, or it runs a round
 * over m_peers every 50 ms and calls SendZDOs for each peer until the per-frame budget is spent.
 * _timer, _next and _left carry a round across frames. Tick applies the frame rate and sets
 * Steam's player count once.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>Server networking caps (dedicated process only):
    /// - ZNet.RPC_PeerInfo refuses players past its fixed limit of 10; ours is MaxPlayers, plus a reserve of 10
    ///   while the login queue is active.
    /// - ZDOMan.SendZDOToPeers2 is replaced by one pass over all peers every 50 ms, spread across frames: each
    ///   frame sends until SendBudgetMs are used and the rest continue next frame.
    /// - The dedicated server's frame rate is set to TargetFps and Steam's player count to MaxPlayers.</summary>
    [HarmonyPatch]
    public static class NetworkTuning
    {
        /// <summary>
        /// 0.05 s between rounds gives 20 rounds a second.
        /// </summary>
        private const float SendInterval = 0.05f;
        public static ConfigEntry<int> MaxPlayers;
        public static ConfigEntry<float> SendBudgetMs;
        public static ConfigEntry<int> ServerFps;
        private static float _timer;
        /// <summary>
        /// The index into m_peers persists across frames and rounds, so a peer cut off by the
        /// budget is sent to first on the next frame.
        /// </summary>
        private static int _next;
        /// <summary>
        /// The number of peers still due in the current round; while it is above zero, no new round
        /// starts.
        /// </summary>
        private static int _left;
        private static readonly FieldInfo PeersField = AccessTools.Field(typeof(ZDOMan), "m_peers");
        private static readonly MethodInfo SendZDOs = AccessTools.Method(typeof(ZDOMan), "SendZDOs");
        /// <summary>
        /// One argument array and one boxed false are reused for every reflective SendZDOs call, so
        /// each call allocates nothing; false fills the second argument.
        /// </summary>
        private static readonly object[] SendArgs = new object[2];
        private static readonly object NoFlush = false;

        public static void Bind(ConfigFile config)
        {
            MaxPlayers = config.Bind("Server", "MaxPlayers", 80, new ConfigDescription(
                "Most players on this dedicated server at once (vanilla: 10)",
                new AcceptableValueRange<int>(1, 500)));
            SendBudgetMs = config.Bind("Server", "SendBudgetMs", 8f, new ConfigDescription(
                "Milliseconds per frame the server may spend preparing world updates for players; the rest continue next frame",
                new AcceptableValueRange<float>(1f, 50f)));
            ServerFps = config.Bind("Server", "TargetFps", 60, new ConfigDescription(
                "Frame rate the dedicated server aims for (creature AI, sync and combat run once per frame). 0 = no limit",
                new AcceptableValueRange<int>(0, 240)));
        }

        private static bool Active => ZNet.instance != null && ZNet.instance.IsDedicated();

        public static void Tick()
        {
            if (!Active) return;
            // A setting of 0 or below becomes -1, Unity's value for no fixed target.
            var fps = ServerFps.Value <= 0 ? -1 : ServerFps.Value;
            // vSyncCount is zeroed because Unity ignores targetFrameRate while vsync is on; both
            // are set only when the rate differs.
            if (Application.targetFrameRate != fps) { Application.targetFrameRate = fps; QualitySettings.vSyncCount = 0; }
            if (!_steamCapSet && SteamManager.Initialized)
            {
                try
                {
                    Steamworks.SteamGameServer.SetMaxPlayerCount(MaxPlayers.Value);
                    _steamCapSet = true;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Could not set the Steam player count: " + e.Message);
                    // The flag is set even on failure, so the call is not retried and the warning
                    // is not logged again every frame.
                    _steamCapSet = true;
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ZNet_RPC_PeerInfo(IEnumerable<CodeInstruction> instructions)
        {
            var getNr = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
            var peers = instructions.ToList();
            var replaced = 0;
            // Only a literal 10 that directly follows the GetNrOfPlayers call is replaced. A
            // static call with no arguments pushes an int just as the literal did.
            for (var i = 0; i < peers.Count - 1; i++)
            {
                if (!peers[i].Calls(getNr) || !IsTen(peers[i + 1])) continue;
                peers[i + 1].opcode = OpCodes.Call;
                peers[i + 1].operand = AccessTools.Method(typeof(NetworkTuning), "PlayerLimit");
                replaced++;
            }
            if (replaced == 0) Plugin.Log.LogWarning("NetworkTuning: player limit check not found in ZNet.RPC_PeerInfo (still 10 players)");
            return peers;
        }

        private static bool IsTen(CodeInstruction ins)
        {
            return (ins.opcode == OpCodes.Ldc_I4_S && System.Convert.ToInt32(ins.operand) == 10) ||
                   (ins.opcode == OpCodes.Ldc_I4 && System.Convert.ToInt32(ins.operand) == 10);
        }

        /// <summary>
        /// MaxPlayers 80 with the login queue active gives 90.
        /// </summary>
        private static int PlayerLimit() { return MaxPlayers == null ? 10 : MaxPlayers.Value + (LoginQueue.Active ? 10 : 0); }

        // --- the send loop: spread what vanilla did in bursts across each 50 ms ---

        private static bool _steamCapSet;

        [HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
        [HarmonyPrefix]
        private static bool ZDOMan_SendZDOToPeers2(ZDOMan __instance, float dt)
        {
            if (!Active) return true;
            var peers = (IList)PeersField.GetValue(__instance);
            var count = peers.Count;
            // Returning false skips vanilla even with no peers.
            if (count == 0) return false;
            if (ParallelSync.On)
            {
                // Zeroing _left means that after ParallelSync is switched off, the next frame
                // waits for the timer and starts a fresh round.
                _left = 0;
                ParallelSync.Frame(__instance, peers, dt, SendInterval);
                return false;
            }
            if (_left <= 0)
            {
                _timer += dt;
                // The timer only advances between rounds, so a round that takes longer than 50 ms
                // delays the next one.
                if (_timer < SendInterval) return false;
                _timer = 0f;
                _left = count;
            }
            var stopwatch = Stopwatch.StartNew();
            var sent = 0;
            while (_left > 0)
            {
                // The index is taken modulo the current count because the peer list can shrink
                // between frames.
                _next %= count;
                var peer = peers[_next];
                _next++;
                _left--;
                // A peer that ServerLean.SkipHighPing skips still uses up its place in the round.
                if (ServerLean.SkipHighPing(NetInterest.UidOf(peer))) continue;
                SendArgs[0] = peer;
                SendArgs[1] = NoFlush;
                SendZDOs.Invoke(__instance, SendArgs);
                sent++;
                // The budget is checked after each send, so at least one peer is served every
                // frame.
                if (stopwatch.Elapsed.TotalMilliseconds > SendBudgetMs.Value) break;
            }
            ServerPerf.Add("sync", stopwatch);
            ServerPerf.Get("syncPeersPerFrame").Add(sent);
            return false;
        }
    }
}
