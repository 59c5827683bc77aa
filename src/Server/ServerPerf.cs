using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Measures the server side, independent of any client: frame time, the cost of each
    /// named phase, and per-peer traffic and ping.
    /// </summary>
    public static class ServerPerf
    {
        public class Counter
        {
            public double AvgMs;     // exponential moving average, per call
            public double MaxMs;     // largest single call, last 10 s window
            public double LastMs;
            public long Calls;
            // Largest single call since the last rollover.
            public double MaxWindowMs;
            // Summed, not inferred back from avg·calls: those drift as the window resets.
            public double TotalMs;

            public void Add(double ms)
            {
                LastMs = ms;
                TotalMs += ms;
                AvgMs = Calls == 0 ? ms : AvgMs * 0.95 + ms * 0.05;
                if (ms > MaxWindowMs) MaxWindowMs = ms;
                Calls++;
            }
        }

        public class PeerRate
        {
            public int SentPerSec;
            public int RecvPerSec;
            public int QueueBytes;
            public int Ping = -1;            // -1 while unknown
        }

        public static readonly Dictionary<string, Counter> Counters = new Dictionary<string, Counter>();
        public static readonly Dictionary<long, PeerRate> PeerRates = new Dictionary<long, PeerRate>();
        // The last 300 frame times.
        private static readonly Queue<float> Frames = new Queue<float>();
        private static float _nextRates, _windowStart;

        public static float FrameAvgMs
        {
            get
            {
                if (Frames.Count == 0) return 0f;
                // Average over the most recent ~5 s of frames, newest first.
                float s = 0f; int n = 0;
                foreach (float ms in Frames.Reverse()) { s += ms; n++; if (s > 5000f) break; }
                return s / n;
            }
        }

        public static Counter Get(string name)
        {
            lock (Counters)
            {
                if (!Counters.TryGetValue(name, out var c)) Counters[name] = c = new Counter();
                return c;
            }
        }

        public static void Add(string name, Stopwatch sw)
        {
            var c = Get(name);
            lock (c)
            {
                var ms = sw.Elapsed.TotalMilliseconds;
                c.Add(ms);
            }
            // Exact per-call time on the matching Prof counter, where one exists for this name.
            if (Prof.On) Prof.Record(Prof.ForCounter(name), sw.ElapsedTicks);
        }

        public static void Tick()
        {
            var frameMs = Time.unscaledDeltaTime * 1000f;
            Frames.Enqueue(frameMs);
            while (Frames.Count > 300) Frames.Dequeue();

            if (Time.unscaledTime >= _nextRates && ZNet.instance != null)
            {
                var dt = Mathf.Max(0.5f, Time.unscaledTime - (_nextRates - 1f));
                _nextRates = Time.unscaledTime + 1f;
                var seen = new HashSet<long>();
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (peer.m_socket == null) continue;
                    seen.Add(peer.m_uid);
                    if (!PeerRates.TryGetValue(peer.m_uid, out var r)) PeerRates[peer.m_uid] = r = new PeerRate();
                    peer.m_socket.GetAndResetStats(out var sent, out var recv);
                    r.SentPerSec = (int)(sent / dt);
                    r.RecvPerSec = (int)(recv / dt);
                    r.QueueBytes = peer.m_socket.GetSendQueueSize();
                    try { peer.m_socket.GetConnectionQuality(out _, out _, out var ping, out _, out _); r.Ping = ping; }
                    catch (Exception) { r.Ping = -1; }
                    // Fall back to the probe when the socket reports no ping.
                    if (r.Ping < 0) r.Ping = PingProbe.Of(peer.m_uid);
                }
                foreach (var stale in PeerRates.Keys.Where(k => !seen.Contains(k)).ToList()) PeerRates.Remove(stale);
            }

            // Max over the 10 s window, not forever — otherwise one startup spike is the answer for the whole session
            if (Time.unscaledTime - _windowStart >= 10f)
            {
                _windowStart = Time.unscaledTime;
                lock (Counters)
                    foreach (var c in Counters.Values)
                    {
                        c.MaxMs = c.MaxWindowMs;
                        c.MaxWindowMs = 0;
                    }
            }
        }

        public static object Snapshot()
        {
            var f = Frames.ToArray(); Array.Sort(f);
            var avg = f.Length > 0 ? f.Average() : 0;
            Dictionary<string, Counter> counters;
            lock (Counters) counters = new Dictionary<string, Counter>(Counters);
            return new
            {
                fps = avg > 0 ? Mathf.Round(1000f / avg) : 0,
                frameAvgMs = Math.Round(avg, 1),
                frameP95Ms = f.Length > 0 ? Math.Round(f[(int)(f.Length * 0.95f)], 1) : 0,
                frameMaxMs = f.Length > 0 ? Math.Round(f[f.Length - 1], 1) : 0,
                peerRates = ZNet.instance != null
                    ? ZNet.instance.GetPeers().Select(p =>
                    {
                        PeerRates.TryGetValue(p.m_uid, out var r);
                        return new
                        {
                            name = p.m_playerName,
                            sentPerSec = r != null ? r.SentPerSec : 0,
                            recvPerSec = r != null ? r.RecvPerSec : 0,
                            ping = r != null ? r.Ping : -1,
                            queueBytes = r != null ? r.QueueBytes : 0,
                        };
                    }).ToArray()
                    : null,
                packRatio = Math.Round(NetCompression.Ratio, 3),
                interest = NetInterest.Snapshot(),
                // Simulation mode and per-area authority status.
                hybridSim = ServerSimulation.HybridNow ? "hybrid" : "full",
                hybridAreas = ServerSimulation.Status(),
                zdos = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0,
                instances = ZNetScene.instance != null ? ZNetScene.instance.NrOfInstances() : 0,
                // Every per-phase cost: average, window max, call count, exact mean per call and total ms.
                counters = counters.ToDictionary(kv => kv.Key, kv => new
                {
                    // Rounded to match the other headline numbers.
                    avgMs = Math.Round(kv.Value.AvgMs, 2),
                    maxMs = Math.Round(Math.Max(kv.Value.MaxMs, kv.Value.MaxWindowMs), 2),
                    calls = kv.Value.Calls,
                    meanMs = kv.Value.Calls > 0 ? Math.Round(kv.Value.TotalMs / kv.Value.Calls, 3) : 0,
                    totalMs = Math.Round(kv.Value.TotalMs, 0),
                }),
            };
        }
    }

    /// <summary>
    /// On a headless server, performs the owner's side of a pick directly: effect, drops,
    /// aggravation and the picked flag. Non-owners and already-picked objects are skipped;
    /// with a local player the vanilla path runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    public static class ServerPick
    {
        private static readonly System.Reflection.MethodInfo DropMethod = HarmonyLib.AccessTools.Method(
            typeof(Pickable), "Drop", new[] { typeof(GameObject), typeof(int), typeof(int) });
        private static readonly System.Reflection.MethodInfo SpawnOffset = HarmonyLib.AccessTools.Method(typeof(Pickable), "GetSpawnOffset");

        [HarmonyLib.HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyLib.HarmonyPrefix,
         HarmonyLib.HarmonyPriority(200)]
        private static bool Pickable_RPC_Pick(Pickable __instance, int bonus,
            ZNetView ___m_nview, bool ___m_picked, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            var self = __instance;
            if (Player.m_localPlayer != null) return true;   // local client: vanilla path
            if (___m_nview == null || !___m_nview.IsOwner() || ___m_picked) return false;
            Vector3 pos = self.m_pickEffectAtSpawnPoint
                ? self.transform.position + (Vector3)SpawnOffset.Invoke(self, null)
                : self.transform.position;
            self.m_pickEffector.Create(pos, Quaternion.identity, null);
            int amount = self.m_dontScale ? self.m_amount : Mathf.Max(self.m_minAmountScaled, Game.instance.ScaleDrops(self.m_itemPrefab, self.m_amount));
            amount += bonus;
            int stackIdx = 0;
            for (int i = 0; i < amount; i++) DropMethod.Invoke(self, new object[] { self.m_itemPrefab, stackIdx++, 1 });
            if (!self.m_extraDrops.IsEmpty())
                foreach (ItemDrop.ItemData drop in self.m_extraDrops.GetDropListItems())
                    DropMethod.Invoke(self, new object[] { drop.m_dropPrefab, stackIdx++, drop.m_stack });
            if (self.m_aggravateRange > 0f) BaseAI.AggravateAllInArea(self.transform.position, self.m_aggravateRange, BaseAI.AggravatedReason.Theif);
            ___m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
            return false;
        }
    }
}
