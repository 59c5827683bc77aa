using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.World
{
    /// <summary>
    /// Two jobs. The live fall guard stands an owned creature found sunk below the ground back
    /// on it. The slow sweep removes creature objects that lie far below the generated terrain
    /// and are held by no instance.
    ///
    /// Server only.
    /// </summary>
    public static class FallGuard
    {
        private const float Every = 2f;      // seconds between passes over the owned creatures.
        private const float SweepEvery = 600f;
        private const float Below = 3f;      // metres under the ground a creature counts as fallen.
        private const float Lost = 50f;      // metres under the generated terrain a creature counts as lost.

        private static float _next;
        private static HashSet<int> _creatures;
        public static int Lifted { get; private set; }
        public static int Removed { get; private set; }

        /// <summary>
        /// The normal 1.5 ms a frame, as scaled by IdleMaintenance.Budget.
        /// </summary>
        private static float SliceMs { get { return (float)IdleMaintenance.Budget(NormalSliceMs); } }
        private const float NormalSliceMs = 1.5f;
        /// <summary>The pass in progress: how many characters it has looked at, and whether
        /// one is running.</summary>
        private static int _cursor;
        private static bool _checking;
        // The whole-map sweep is sliced over several frames; this times the whole of it.
        private static Stopwatch _sweepClock;

        private static float _passStart;

        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || ZoneSystem.instance == null)
                return;
            // A new pass starts only once the last one has finished and Every seconds have passed
            // since it began.
            if (!_checking && Time.time >= _next)
            {
                _checking = true;
                _cursor = 0;
                _passStart = Time.time;
            }
            if (_checking)
                CheckSlice();
            // A _sweepAt of -1 means no sweep is running. While one runs it is continued and no
            // new one is scheduled, and the fall check above has already had its slice.
            if (_sweepAt >= 0)
            {
                SweepSlice();
                return;
            }
            if (Time.time >= _nextSweep)
            {
                if (ServerLean.Defer("fallGuard"))
                {
                    // A deferred sweep is tried again in 30 seconds rather than a full SweepEvery
                    // later.
                    _nextSweep = Time.time + 30f;
                    return;
                }
                // Rescheduled before starting, so if StartSweep finds no world generator or
                // ZDOMan, the next try comes a full SweepEvery later.
                _nextSweep = Time.time + SweepEvery;
                StartSweep();
            }
        }

        public static void PullForward(float minSecondsSinceLast)
        {
            // A sweep already running is left alone.
            if (_sweepAt >= 0)
                return;
            // _nextSweep minus SweepEvery is taken as the moment the last sweep started, and zero
            // makes the next Tick start one. Example: a sweep started at 1000 s leaves _nextSweep
            // at 1600; at 1150 s with a minimum of 120, 150 ≥ 120 and the sweep is pulled forward.
            if (Time.time - (_nextSweep - SweepEvery) >= minSecondsSinceLast)
                _nextSweep = 0f;
        }

        /// <summary>One slice of the pass over the owned creatures: any found sunk below the
        /// ground is stood back on it.</summary>
        private static void CheckSlice()
        {
            Stopwatch sw = Stopwatch.StartNew();
            var characters = Character.GetAllCharacters();
            // At least 50 characters a frame, or enough to cover every character in Every seconds
            // at the current frame time. Example: 6000 characters at 60 fps give 6000 × 0.0167 / 2
            // ≈ 50.
            int budget = Mathf.Max(50, Mathf.CeilToInt(characters.Count * Time.unscaledDeltaTime / Every));
            int end = Mathf.Min(characters.Count, _cursor + budget);
            while (_cursor < end)
            {
                var character = characters[_cursor];
                if (character != null && !character.IsPlayer() && !character.IsDead())
                {
                    ZNetView nview = character.GetComponent<ZNetView>();
                    // Only creatures this instance owns are moved.
                    if (!(nview == null) && nview.IsValid() && nview.IsOwner())
                    {
                        Vector3 p = character.transform.position;
                        // Anything above 1000 m is left alone, and so is a point that gives no
                        // ground height.
                        if (p.y <= 1000f && ZoneSystem.instance.GetGroundHeight(p, out float ground)
                            && p.y <= ground - Below)
                        {
                            // Set half a metre above the ground. Its speed is cleared so it does
                            // not carry on falling; kinematic bodies are left as they are.
                            character.transform.position = new Vector3(p.x, ground + 0.5f, p.z);
                            Rigidbody rb = character.GetComponent<Rigidbody>();
                            if (rb != null && !rb.isKinematic)
                                rb.velocity = Vector3.zero;
                            Lifted++;
                            Plugin.Log.LogInfo($"FallGuard: {Utils.GetPrefabName(character.gameObject)} back on the ground at ({p.x:0}, {p.z:0}) from {p.y:0} m");
                        }
                    }
                }
                _cursor++;
            }
            if (_cursor >= characters.Count)
            {
                _checking = false;
                // Timed from the start of the pass, so a pass spread over several frames does not
                // push the next one back by its own length.
                _next = _passStart + Every;
            }
            ServerPerf.Add("fallGuard.check", sw);
        }

        /// <summary>Start a whole-world pass: find first, remove when nothing is left to find.</summary>
        private static void StartSweep()
        {
            // Without these no sweep starts, and _sweepAt stays -1.
            if (WorldGenerator.instance == null || ZDOMan.instance == null)
                return;
            EnsureCreatures();
            SweepLost.Clear();
            _sweepAt = 0;
            _sweepClock = Stopwatch.StartNew();
        }

        /// <summary>Name hashes of every loadable creature prefab, once. The ZDO's prefab id is the
        /// hash of the prefab's name.</summary>
        private static void EnsureCreatures()
        {
            // Built once and kept while the server runs. Players are left out.
            if (_creatures != null)
                return;
            _creatures = new HashSet<int>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                if (prefab != null && prefab.GetComponent<Character>() != null && prefab.GetComponent<Player>() == null)
                    _creatures.Add(prefab.name.GetStableHashCode());
        }

        /// <summary>One slice of the world pass: sectors, until the time budget is spent.</summary>
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorLists = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static float _nextSweep = 30f;
        private static int _sweepAt = -1;
        private static readonly List<ZDO> SweepLost = new List<ZDO>();
        private static void SweepSlice()
        {
            Stopwatch sw = Stopwatch.StartNew();
            List<ZDO>[] sectors = SectorLists(ZDOMan.instance);
            int visited = 0;
            while (_sweepAt < sectors.Length)
            {
                // The index moves on before the scan, so a slice that stops leaves _sweepAt on the
                // first sector not yet read.
                List<ZDO> sector = sectors[_sweepAt++];
                if (sector != null)
                    ScanForLost(sector);
                // The clock is read only every 64th sector, null ones included, so a slice can run
                // up to 63 sectors past its budget.
                if ((++visited & 63) == 0 && sw.Elapsed.TotalMilliseconds > SliceMs)
                    break;
            }
            ServerPerf.Add("fallGuard.sweep", sw);
            // Removal waits until every sector has been read.
            if (_sweepAt < sectors.Length)
                return;
            _sweepAt = -1;
            RemoveLost(_sweepClock);
        }

        /// <summary>Collects the creature objects of one sector that lie far under the generated
        /// terrain and have no instance.</summary>
        static void ScanForLost(List<ZDO> list)
        {
            foreach (ZDO zdo in list)
                if (_creatures.Contains(zdo.GetPrefab()))
                {
                    Vector3 p = zdo.GetPosition();
                    // Measured against the generated height, not the live ground. A creature with
                    // a loaded instance is skipped here and left to the live check.
                    if (p.y <= 1000f && p.y <= WorldGenerator.instance.GetHeight(p.x, p.z) - Lost
                        && ZNetScene.instance.FindInstance(zdo) == null)
                        SweepLost.Add(zdo);
                }
        }

        /// <summary>Destroy what the sweep has found.
        /// Deleting mutates the very sector lists the walk is reading, so the pass finishes first.</summary>
        private static int RemoveLost(Stopwatch clock = null)
        {
            int removed = 0;
            foreach (ZDO zdo in SweepLost)
                if (zdo.IsValid())
                {
                    // Ownership is taken first so that this server is the one destroying it.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
            SweepLost.Clear();
            Removed += removed;
            if (removed > 0)
                Plugin.Log.LogInfo($"FallGuard: removed {removed} creatures lying under the world ({clock?.ElapsedMilliseconds ?? 0} ms over several frames)");
            return removed;
        }

        /// <summary>Find, then remove, the way the pass does, all at once. For a caller without a
        /// frame budget, such as a dev command.</summary>
        public static int Sweep()
        {
            if (WorldGenerator.instance == null || ZDOMan.instance == null)
                return 0;
            EnsureCreatures();
            SweepLost.Clear();
            // A sliced sweep in progress is abandoned, along with what it had found. _nextSweep
            // stays as it was.
            _sweepAt = -1;
            foreach (List<ZDO> sector in SectorLists(ZDOMan.instance))
                if (sector != null)
                    ScanForLost(sector);
            return RemoveLost();
        }
    }
}
