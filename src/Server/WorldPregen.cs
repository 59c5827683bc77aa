/*
 * Builds a list of zone coordinates inside a radius around 0,0, ordered nearest first, and spawns
 * the ones not yet generated from Tick under a small time budget. Once the list is exhausted it
 * saves the world. Start fills Pending and resets the counters, Tick advances _index through the
 * list, and Status reports progress from the same static fields, so only one pass runs at a time.
 * Start must run while ZoneSystem.instance exists, because it reads the zone size from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    // Generates the zones a map radius covers ahead of time.
    //
    // Chunked over frames, outward from 0,0 (the map spawn), so a request for
    // 5000 m has the middle of the map end up done first.
    public static class WorldPregen
    {
        /// <summary>
        /// Both game methods are looked up by reflection once; IsGenerated is the overload that
        /// takes a Vector2s.
        /// </summary>
        private static readonly MethodInfo SpawnZone = AccessTools.Method(typeof(ZoneSystem), "SpawnZone");
        private static readonly MethodInfo IsGenerated = AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated", new[]
        {
            typeof(Vector2s),
        });
        /// <summary>
        /// Reused argument array for the IsZoneGenerated calls; Tick fills slot 0 before each call.
        /// </summary>
        private static readonly object[] OneArg = new object[1];
        private static readonly List<Vector2s> Pending = new List<Vector2s>();
        private static int _index;
        private static int _generated;
        private static int _skipped;
        private static int _waits;
        /// <summary>
        /// The number of failed spawn attempts in a row before the zone at _index is given up and
        /// counted as skipped; the count resets whenever _index moves.
        /// </summary>
        private const int MaxWaitFrames = 600;
        private static float _radius;
        private static float _startedAt;
        private static bool _running;
        public static bool Running => _running;

        public static object Start(float radius)
        {
            // A radius of zero or less stops a running pass without clearing Pending, so Status
            // still shows how far it got.
            if (radius <= 0f)
            {
                _running = false;
                return Status();
            }
            _radius = Mathf.Min(radius, 10500f);
            Pending.Clear();
            // Half-width of the square of zones to test. With a zone size of 64, 5000 m gives
            // ceil(78.125) = 79, a 159 by 159 square. Only zones whose index distance from 0,0
            // times the zone size is within the radius are queued.
            int step = Mathf.CeilToInt(_radius / ZoneSystem.instance.m_zoneSize);
            for (int cy = -step; cy <= step; cy++)
            {
                for (int cx = -step; cx <= step; cx++)
                {
                    // A corner zone outside the radius stays on demand
                    if (new Vector2(cx, cy).magnitude * ZoneSystem.instance.m_zoneSize <= _radius)
                    {
                        Pending.Add(new Vector2s(cx, cy));
                    }
                }
            }
            // Ordered by squared distance from 0,0 in zone units, so zone 1,0 (1) comes before 1,1
            // (2), which comes before 2,0 (4).
            Pending.Sort((a, b) => (a.x * a.x + a.y * a.y).CompareTo(b.x * b.x + b.y * b.y));
            _index = _generated = _skipped = _waits = 0;
            _startedAt = Time.realtimeSinceStartup;
            _running = true;
            Plugin.Log.LogInfo($"World pre-generation: {Pending.Count} zones within {_radius:0} m");
            return Status();
        }

        public static object Status()
        {
            float elapsed = Time.realtimeSinceStartup - _startedAt;
            // Average real seconds per processed list entry, with skipped and already-generated
            // entries included. Example: 120 s for 200 entries is 0.6 s each; with 800 left that
            // gives 480 s, an eta of 8 minutes.
            float perZone = _index > 0 ? elapsed / _index : 0f;
            return new
            {
                running = _running,
                radius = _radius,
                done = _index,
                total = Pending.Count,
                generated = _generated,
                skipped = _skipped,
                percent = Pending.Count > 0 ? Mathf.Round(100f * _index / Pending.Count) : 0f,
                etaMinutes = _running && perZone > 0f ? Mathf.Round(perZone * (Pending.Count - _index) / 60f) : 0f,
            };
        }

        public static void Tick()
        {
            if (!_running || ZoneSystem.instance == null || ServerLean.Defer("pregen"))
            {
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            // Already-generated zones are passed through in bulk until the 4 ms run out, but every
            // path that calls SpawnZone ends with break, so at most one spawn happens per Tick.
            while (_index < Pending.Count && sw.Elapsed.TotalMilliseconds < 4.0)
            {
                Vector2s zone = Pending[_index];
                OneArg[0] = zone;
                if ((bool)IsGenerated.Invoke(ZoneSystem.instance, OneArg))
                {
                    _index++;
                    _waits = 0;
                    continue;
                }
                // Reflection writes the out parameter back into the third slot, which is why a
                // fresh array is used here instead of OneArg. The object it hands back is
                // destroyed right away.
                object[] args = { zone, ZoneSystem.SpawnMode.Ghost, null };
                bool ok = (bool)SpawnZone.Invoke(ZoneSystem.instance, args);
                if (args[2] is GameObject go)
                {
                    UnityEngine.Object.Destroy(go);
                }
                if (!ok)
                {
                    // The zone is not ready to spawn yet. Let the frame finish and try again shortly.
                    if (++_waits < MaxWaitFrames)
                    {
                        break;
                    }
                    _skipped++;
                    Plugin.Log.LogWarning($"World pre-generation: zone {zone.x},{zone.y} not ready after {MaxWaitFrames} frames, skipped");
                }
                else if ((bool)IsGenerated.Invoke(ZoneSystem.instance, OneArg))
                {
                    _generated++;
                }
                _index++;
                _waits = 0;
                break;
            }
            ServerPerf.Add("pregen", sw);
            if (_index < Pending.Count)
            {
                return;
            }
            // Reached only once the list is exhausted; the world is then saved once.
            _running = false;
            Plugin.Log.LogInfo($"World pre-generation done: {_generated} new zones, {_skipped} skipped, in {(Time.realtimeSinceStartup - _startedAt) / 60f:0} min");
            ZNet.instance?.Save(false, false, false);
        }
    }
}
