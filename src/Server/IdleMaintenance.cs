using System;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>Work the busy realm would rather not do, done between visits: with nobody visiting, the slow world passes (orphan cleanup, fall sweep, terrain compiler scan) can take bigger bites of the frame, and a full garbage collection can be forced while that costs nobody a frame. Busy() puts it all away the moment anyone connects.</summary>
    public static class IdleMaintenance
    {
        static ConfigEntry<bool>? _enabled;
        static ConfigEntry<float>? _minutes, _gcMB, _budgetMs;
        /// <summary>
        /// A negative _idleSince means no idle period is being timed. The first quiet tick only
        /// records the start.
        /// </summary>
        static float _nextGcCheck, _idleSince = -1f;
        static bool _active;          // past the idle threshold (the budget lift applies only then)
        static bool _started;         // the slow passes have been pulled forward this idle period
        static int _periods, _collections, _pulled;
        static float _lastCollectMs;

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Performance", "IdleMaintenance", true,
                "While nobody is on the realm: run the garbage collection (one stop), start the slow world passes early and give them a bigger slice per frame, where it costs no player a frame");
            _minutes = ServerConfig.Bind(config, "Performance", "IdleMinutes", 3f,
                "Minutes with nobody online (or connecting) before the idle maintenance starts");
            _gcMB = ServerConfig.Bind(config, "Performance", "IdleGcMB", 256f,
                "While idle: one full collection when the heap has grown this much (MB) since the last collection (a lower bar than GcHeadroomMB, which a busy realm needs for fewer stops)");
            _budgetMs = ServerConfig.Bind(config, "Performance", "IdleBudgetMs", 8f,
                "While idle: milliseconds per frame the slow world passes (orphan cleanup, fall sweep, terrain compiler scan) may use");
        }

        public static bool Active => _active;

        /// <summary>The per-frame budget a slow pass may use: its normal budget, raised to the idle budget while the realm is idle.</summary>
        public static double Budget(double normalMs)
        {
            // This never lowers a pass's own budget. With an 8 ms idle budget, a 2 ms pass gets 8
            // and a 10 ms pass keeps 10.
            return !_active || _budgetMs == null ? normalMs : Math.Max(normalMs, _budgetMs.Value);
        }

        static bool Busy()
        {
            var net = ZNet.instance;
            // With no network or no server, nothing can be known about visitors, so the realm
            // counts as busy.
            if (net == null || !net.IsServer()) return true;
            // Anyone queued, holding a reserved slot, being claimed by a visit or mid-transfer
            // counts as present, so maintenance never starts under an arriving player.
            return net.GetPeers().Count > 0 || LoginQueue.Length > 0
                || LoginQueue.ReservedCount > 0 || Visit.VisitHost.ClaimingCount > 0
                || Transfer.TransferServer.BusyCount > 0;
        }

        public static void Tick()
        {
            // When off, not dedicated or torn down, clearing _active returns every pass to its
            // normal budget at once.
            if (_enabled == null || !_enabled.Value || ZNet.instance == null || !ZNet.instance.IsDedicated()) { _active = false; return; }
            var now = Time.realtimeSinceStartup;
            if (Busy())
            {
                // Any activity restarts the idle clock. Clearing _started means the next idle
                // period pulls the slow passes forward again.
                _idleSince = -1f; _active = false; _started = false;
                return;
            }
            if (_idleSince < 0f) { _idleSince = now; return; }
            // The threshold is floored at 0.1 min (6 s). The default 3 min waits 180 s.
            if (now - _idleSince < Mathf.Max(0.1f, _minutes.Value) * 60f) return;
            if (!_active)
            {
                _active = true; _periods++;
                ServerPerf.Get("idle.periods").Add(1);
            }
            if (!_started)
            {
                // the slow passes now, once per idle period, at their next turn and full slice
                _started = true;
                OrphanCleanup.PullForward(300f);
                World.FallGuard.PullForward(300f);
                _pulled++;
                Plugin.Log.LogInfo($"Idle maintenance: nobody on for {_minutes.Value:0.#} min; the slow world passes run now");
            }
            // the collection: at most every 15 seconds, only when the heap has grown enough, and only if still nobody is connecting
            if (now < _nextGcCheck) return;
            // This is set before the heap test, so a check that finds too little growth also waits
            // 15 s.
            _nextGcCheck = now + 15f;
            // The default 256 MB is 268,435,456 bytes. The floor is 1 MB.
            if (GcPacer.Collecting || GcPacer.GrownBytes < (long)(Mathf.Max(1f, _gcMB.Value) * 1048576f)) return;
            if (Busy()) return;
            var before = System.GC.GetTotalMemory(false);
            _lastCollectMs = GcPacer.FullCollect("idle");
            _collections++;
            ServerPerf.Get("idle.gc").Add(_lastCollectMs);
            // The shift by 20 gives whole MB, rounded down.
            Plugin.Log.LogInfo($"Idle maintenance: full collection {_lastCollectMs:0} ms ({before >> 20} -> {System.GC.GetTotalMemory(false) >> 20} MB)");
        }

        public static object Status() => new
        {
            enabled = _enabled?.Value ?? false,
            active = _active,
            idleSec = _idleSince < 0f ? 0 : (int)(Time.realtimeSinceStartup - _idleSince),
            periods = _periods, collections = _collections, pulled = _pulled,
            lastCollectMs = Math.Round(_lastCollectMs, 1),
            thresholdMin = _minutes?.Value ?? 0f, gcMB = _gcMB?.Value ?? 0f, budgetMs = _budgetMs?.Value ?? 0f,
        };
    }
}
