using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>Keeps the named sets of ZDOs the mod needs, fed by ONE shared walk.
    ///
    /// Membership is recorded once by id and prefab hash (see WorldBook); a set costs a
    /// dictionary lookup per change. New ZDOs join as they are created, destroyed ones leave
    /// through the manager's destroy hook, and sets that are not yet Ready are filled by a
    /// walk over the world, budgeted per frame: BudgetMs while players are online,
    /// QuietBudgetMs while the server is empty.</summary>
    [HarmonyPatch]
    public static class WorldIndex
    {
        /// <summary>Per-frame walk budget while any player is online.</summary>
        public const double BudgetMs = 1.5;

        /// <summary>Per-frame walk budget while no player is online: there is nobody whose
        /// frame to protect.</summary>
        public const double QuietBudgetMs = 4.0;

        /// <summary>A ZDO created with no prefab gets one when its data arrives. How long to
        /// let a fresh one settle before concluding it never will.</summary>
        private const float PendingSeconds = 10f;

        private static ZdoWalker _walk;
        private static ZDOMan _hookedOn;
        /// <summary>
        /// These counters accumulate for the whole process; Reset does not clear them.
        /// </summary>
        public static int Passes;
        public static long Visited;
        public static double MaxSliceMs;
        public static double TotalMs;
        public static long Frames;

        /// <summary>
        /// Declaring a name that exists returns the existing set and ignores the prefabs or test
        /// given here.
        /// </summary>
        public static ZdoSet Track(string name, int prefab) => Book.Declare(name, new[] { prefab }, null);
        public static ZdoSet Track(string name, IEnumerable<int> prefabs) => Book.Declare(name, prefabs, null);
        public static ZdoSet TrackWhere(string name, Func<ZDO, bool> test) => Book.Declare(name, null, test);

        /// <summary>Call where a mod changes something it owns directly -- spawning, retiming,
        /// converting a node. Every set it belongs to takes it at once. Cheap and
        /// safe to call unconditionally.</summary>
        public static void Note(ZDO z)
        {
            // Offer only adds. A ZDO that has stopped matching a set is not removed by this call.
            if (z != null && Book.Any && z.IsValid()) Book.Offer(z);
        }

        /// <summary>Call where a mod knows it has destroyed something, so no set keeps
        /// the id of a ZDO the engine has freed.</summary>
        public static void Forget(ZDO z)
        {
            if (z != null && Book.Any) Book.Forget(z);
        }

        private static bool OnServer =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

        public static void Tick()
        {
            // Tick may be reached more than once a frame; the walk runs once per frame.
            int frame = Time.frameCount;
            // _frame starts at -1, so the first call always runs.
            if (frame == _frame) return;
            _frame = frame;
            if (!OnServer)
            {
                // Once ZNet is gone (a quit to the main menu), drop the hook and the walk so
                // the next server's ZDOMan is adopted fresh.
                if (ZNet.instance == null && (_hookedOn != null || _walk != null)) Reset();
                return;
            }
            // A different ZDOMan means a different world. Reset must come before the assignment,
            // because Reset unhooks and clears _hookedOn.
            if (!ReferenceEquals(_hookedOn, ZDOMan.instance))
            {
                Reset();
                _hookedOn = ZDOMan.instance;
                _hookedOn.m_onZDODestroyed += OnDestroyed;
            }

            // Settled every frame as well, so pending ZDOs time out even when no data arrives.
            Settle();

            if (_walk == null)
            {
                // A fill starts only once the scene exists and some set is not yet filled.
                if (ZNetScene.instance == null || !Book.HasUnfilled) return;
                // A set declared after this is neither Ready nor Filling, stays unready when this
                // walk ends, and starts another walk next frame.
                Book.BeginFill();
                _walk = new ZdoWalker();
            }

            var timer = Stopwatch.StartNew();
            // With no peers the larger budget applies.
            bool done = _walk.Step(IdleMaintenance.Budget(ZNet.instance.GetPeers().Count == 0 ? 4.0 : BudgetMs), Visit);
            ServerPerf.Add("worldIndex", timer);
            Frames++;
            TotalMs += timer.Elapsed.TotalMilliseconds;
            if (timer.Elapsed.TotalMilliseconds > MaxSliceMs) MaxSliceMs = timer.Elapsed.TotalMilliseconds;
            // An unfinished walk stays in _walk and resumes next frame.
            if (!done) return;

            // Only finished walks add here; Describe adds the running walker's count itself.
            Visited += _walk.Visited;
            Book.EndFill();
            _walk = null;
            Passes++;
            Plugin.Log.LogInfo("World index: " + string.Join(", ", Names()) + " filled");
        }

        private static IEnumerable<string> Names()
        {
            foreach (ZdoSet s in Book.All) yield return $"{s.Name} {s.Count}";
        }

        private static void Visit(ZDO z) => Book.OfferFill(z);

        /// <summary>Every set is cleared together so no set keeps stale members from an
        /// older manager.</summary>
        private static void Reset()
        {
            // Unhooked before the reference is dropped; otherwise the old manager keeps calling
            // OnDestroyed on the cleared sets.
            if (_hookedOn != null) _hookedOn.m_onZDODestroyed -= OnDestroyed;
            _hookedOn = null;
            _walk = null;
            Pending.Clear();
            PendingAt.Clear();
            Book.Reset();
        }

        private static void OnDestroyed(ZDO z)
        {
            // Any destruction removes the id, not only those the mod reports through Forget.
            if (z != null) Book.Forget(z);
        }

        /// <summary>A ZDO created with its prefab already known is offered at once;
        /// one created without it joins Pending until its data arrives.</summary>
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        [HarmonyPostfix]
        private static void ZDOMan_CreateNewZDO(ZDO __result)
        {
            // With no set declared nothing is kept. A set declared later is filled by a walk.
            if (__result == null || !Book.Any || !OnServer) return;
            // A prefab of 0 means the prefab is not yet known.
            if (__result.GetPrefab() != 0) { Book.Offer(__result); return; }
            // Pending and PendingAt are parallel: same index, always added and compacted together.
            Pending.Add(__result);
            PendingAt.Add(Time.time);
        }

        /// <summary>Data from a peer may give a pending ZDO its prefab; settle once the
        /// whole handler has run.</summary>
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyFinalizer]
        static void ZDOMan_RPC_ZDOData_Done() => Settle();

        /// <summary>
        /// Runs each Tick and after each RPC_ZDOData. A Harmony finalizer runs even when the
        /// handler throws.
        /// </summary>
        private static void Settle()
        {
            if (Pending.Count == 0) return;
            float now = Time.time;
            int keep = 0;
            for (int i = 0; i < Pending.Count; i++)
            {
                ZDO z = Pending[i];
                // The manager must still map this id to this same object; a destroyed or replaced
                // entry fails the test.
                bool live = z != null && z.IsValid() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(z.m_uid) == z;
                if (live && z.GetPrefab() != 0) { Book.Offer(z); continue; }
                // A ZDO that is not live, or still has no prefab after PendingSeconds, is dropped
                // without being offered.
                if (live && now - PendingAt[i] <= PendingSeconds)
                {
                    // Compacted in place: order is kept, the two lists stay aligned, and nothing
                    // is allocated.
                    Pending[keep] = z; PendingAt[keep] = PendingAt[i]; keep++;
                }
            }
            Pending.RemoveRange(keep, Pending.Count - keep);
            PendingAt.RemoveRange(keep, PendingAt.Count - keep);
        }

        // ---- diagnostics ---------------------------------------------------

        /// <summary>verify=true walks the manager per set (so it is not cheap) and checks two
        /// behaviours: membership agrees, and no member has no ZDO behind it. only names one
        /// set and ids samples that many of its ids.</summary>
        public static object Describe(bool verify, string only = null, int ids = 0)
        {
            // Reads the manager's private map by reflection, and only when verifying.
            var objects = verify ? AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID").Invoke(ZDOMan.instance) : null;
            var sets = new List<object>();
            foreach (ZdoSet set in Book.All)
            {
                if (only != null && set.Name != only) continue;
                // -1 means not measured because verify was false.
                int manager = -1;
                int missed = -1;
                int stale = 0;
                if (verify)
                {
                    manager = 0;
                    missed = 0;
                    foreach (ZDO z in objects.Values)
                    {
                        // Follows the same routing as WorldBook: prefab sets by hash, test sets by
                        // Match.
                        bool member = set.Prefabs != null ? set.Prefabs.Contains(z.GetPrefab()) : set.Match(z);
                        if (member)
                        {
                            manager++;
                            if (!set.Contains(z.m_uid)) missed++;
                        }
                    }
                    // Stale counts member ids that no longer have a ZDO in the manager.
                    foreach (ZDOID id in set.Ids) if (!objects.ContainsKey(id)) stale++;
                }
                var sample = new List<string>();
                if (ids > 0)
                    foreach (ZDOID id in set.Ids)
                    {
                        if (sample.Count >= ids) break;
                        ZDO z = ZDOMan.instance?.GetZDO(id);
                        sample.Add(z != null
                            ? $"{id} {ZNetScene.instance?.GetPrefab(z.GetPrefab())?.name} {z.GetPosition().x:0},{z.GetPosition().z:0}"
                            : $"{id} (gone)");
                    }
                sets.Add(new { set.Name, Kind = set.Kind, set.Ready, set.Filling, Count = set.Count, Manager = manager, Missed = missed, Stale = stale, Ids = sample });
            }
            return new
            {
                Sets = sets,
                Filling = _walk != null,
                FillPercent = _walk != null ? Mathf.Round(_walk.Progress * 100f) : 100f,
                Passes,
                Visited = Visited + (_walk?.Visited ?? 0),
                Frames,
                MaxSliceMs = Math.Round(MaxSliceMs, 2),
                TotalMs = Math.Round(TotalMs, 1),
                Pending = Pending.Count,
                BudgetMs, QuietBudgetMs,
                HookOnCurrentManager = _hookedOn != null,
            };
        }

        /// <summary>
        /// Members are keyed by m_uid and routed by GetPrefab.
        /// </summary>
        private static readonly WorldBook<ZDOID, ZDO, ZdoSet> Book = new WorldBook<ZDOID, ZDO, ZdoSet>(
            z => z.m_uid,
            z => z.GetPrefab(),
            (name, prefabs, match) => new ZdoSet(name, prefabs, match));

        // The frame Tick last ran in.
        private static int _frame = -1;

        // ---- unnamed ZDOs --------------------------------------------------
        // ZDOs created without a prefab, and when each was created.
        private static readonly List<ZDO> Pending = new List<ZDO>();
        private static readonly List<float> PendingAt = new List<float>();
    }
}
