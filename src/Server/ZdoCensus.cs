/*
 * Counts every ZDO in the world through a ZdoWalker that takes one budgeted step per Tick. It
 * tallies objects per prefab, item objects whose spawn time is older than a chosen number of days,
 * and the categories OrphanCleanup.Inspect returns. Request either answers from a cached result
 * younger than ten minutes, or starts a walk if none is running and queues a Waiter. When the walk
 * finishes, Complete builds the report, caches it in _last and answers every queued Waiter.
 * Waiters that outlast their deadline get a progress snapshot instead and leave the queue.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    // A read-only audit of the world: what it holds per prefab, how many dropped items
    // are old, and which share OrphanCleanup attributes to a mod. Removing any of it is
    // a separate decision.
    //
    // It is spread over frames, under a budget per frame, and run off a request.
    public static class ZdoCensus
    {
        // The walk's budget per frame.
        public const double BudgetMs = 1.5;

        // Re-used this long, so an admin does not make four pulls turn into four walks.
        private const float KeepSeconds = 600f;

        // How long a request waits for the result before it gets the progress.
        private const float WaitSeconds = 25f;

        // A request waiting on a walk another request started.
        private sealed class Waiter
        {
            /// <summary>
            /// Called once for this request, with either the report or a progress object; the
            /// Waiter is then removed.
            /// </summary>
            public Action<object> Ok;
            // After this the request gets the walk's progress instead of the result.
            public float Until;
        }

        /// <summary>
        /// Non-null exactly while a walk is in progress; Running, Request and Tick all test it.
        /// </summary>
        private static ZdoWalker _walk;
        private static readonly List<Waiter> Waiters = new List<Waiter>();
        /// <summary>
        /// The last finished report and when it was built, in realtimeSinceStartup seconds; the
        /// initial -1000 makes the cache look expired at startup.
        /// </summary>
        private static object _last;
        private static float _lastAt = -1000f;
        private static Run _run;

        // One request's walk: the running counts and how old is old enough to drop.
        private sealed class Run
        {
            public long NoPrefab;
            public long Persistent;
            public readonly Dictionary<int, int> Counts = new Dictionary<int, int>();
            public long Items;
            public long OldItemTotal;
            public readonly Dictionary<int, int> OldItems = new Dictionary<int, int>();
            /// <summary>
            /// Per OrphanCleanup category: slot 0 counts every object Inspect put in it, and slot 1
            /// counts those for which it reported present.
            /// </summary>
            public readonly Dictionary<string, int[]> Mod = new Dictionary<string, int[]>();
            public long ItemsNoTime;
            public HashSet<int> ItemPrefabs;
            /// <summary>
            /// Game time in DateTime ticks at the start of the walk, and the cutoff below which an
            /// item's spawn time counts as old.
            /// </summary>
            public long NowTicks;
            public long OldTicks;
            public float OldDays;
            public float StartedAt;
        }

        public static bool Running => _walk != null;

        public static void Request(JObject args, Action<object> ok, Action<string> fail)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null || ZNet.instance == null)
            {
                fail("the world is not loaded yet");
                return;
            }
            // The cache is used unless fresh is true, and a cached report is sent even if it was
            // built with a different oldDays.
            if (!((bool?)args?["fresh"] ?? false) && _last != null && Time.realtimeSinceStartup - _lastAt < KeepSeconds)
            {
                ok(_last);
                return;
            }
            if (_walk == null)
            {
                // oldDays matters only for the request that starts the walk; a request that joins
                // a running walk gets that walk's threshold.
                Start((float?)args?["oldDays"] ?? 7f);
            }
            Waiters.Add(new Waiter
            {
                Ok = ok,
                Until = Time.realtimeSinceStartup + WaitSeconds,
            });
        }

        private static void Start(float oldDays)
        {
            _run = new Run
            {
                OldDays = Mathf.Clamp(oldDays, 0.01f, 3650f),
                StartedAt = Time.realtimeSinceStartup,
            };
            // The game's own clock, so the age survives restarts.
            _run.NowTicks = ZNet.instance.GetTime().Ticks;
            // Example: 7 days subtracts 7 × 864,000,000,000 = 6,048,000,000,000 ticks from the
            // current game time.
            _run.OldTicks = _run.NowTicks - (long)(_run.OldDays * TimeSpan.TicksPerDay);
            // Which prefabs are items is fixed for the whole run.
            _run.ItemPrefabs = new HashSet<int>();
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                // Prefabs with an ItemDrop but no Piece count as items; their name hashes are
                // matched against z.GetPrefab() in Visit.
                if (go != null && go.GetComponent<ItemDrop>() != null && go.GetComponent<Piece>() == null)
                {
                    _run.ItemPrefabs.Add(go.name.GetStableHashCode());
                }
            }
            // OrphanCleanup is prepared before the first Visit, which calls OrphanCleanup.Inspect
            // on every object.
            OrphanCleanup.Prepare();
            _walk = new ZdoWalker();
        }

        public static void Tick()
        {
            if (_walk == null)
            {
                return;
            }
            if (ZDOMan.instance == null)
            {
                // If the ZDO manager goes away mid-walk, every waiter is answered with an error
                // and the walk is dropped, with no report and no cache update.
                _walk = null;
                foreach (Waiter w in Waiters)
                {
                    w.Ok(new { error = "the world went away" });
                }
                Waiters.Clear();
                return;
            }
            Stopwatch sw = Stopwatch.StartNew();
            // Visit runs for each object inside the budgeted step; done is true only once every
            // sector has been walked.
            bool done = _walk.Step(BudgetMs, Visit);
            ServerPerf.Add("zdoCensus", sw);
            if (done)
            {
                Complete();
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Iterating backwards lets expired waiters be removed in the same pass without
            // skipping entries.
            for (int i = Waiters.Count - 1; i >= 0; i--)
            {
                if (now > Waiters[i].Until)
                {
                    Waiters[i].Ok(new
                    {
                        walking = true,
                        progress = Mathf.Round(_walk.Progress * 100f),
                        visited = _walk.Visited,
                        note = "the walk continues; ask again for the result",
                    });
                    Waiters.RemoveAt(i);
                }
            }
        }

        private static void Visit(ZDO z)
        {
            Run r = _run;
            // Prefab 0 is counted on its own and never checked against the item set.
            int prefab = z.GetPrefab();
            if (prefab == 0)
            {
                r.NoPrefab++;
            }
            else
            {
                r.Counts.TryGetValue(prefab, out int c);
                r.Counts[prefab] = c + 1;
                if (r.ItemPrefabs.Contains(prefab))
                {
                    r.Items++;
                    long t = z.GetLong(ZDOVars.s_spawnTime, 0L);
                    // A missing spawn time reads as 0 and is counted separately rather than as
                    // old.
                    if (t == 0L)
                    {
                        r.ItemsNoTime++;
                    }
                    else if (t < r.OldTicks)
                    {
                        r.OldItemTotal++;
                        r.OldItems.TryGetValue(prefab, out int o);
                        r.OldItems[prefab] = o + 1;
                    }
                }
            }
            if (z.Persistent)
            {
                r.Persistent++;
            }
            // Runs for every object, with or without a prefab; a null category means Inspect
            // assigned it none.
            String why = OrphanCleanup.Inspect(z, out bool present, out _);
            if (why != null)
            {
                if (!r.Mod.TryGetValue(why, out int[] c))
                {
                    r.Mod[why] = c = new int[2];
                }
                c[0]++;
                if (present)
                {
                    c[1]++;
                }
            }
        }

        private static string NameOf(int hash)
        {
            GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            // Hashes the scene cannot resolve are shown as # followed by the number.
            return g != null ? g.name : "#" + hash;
        }

        private static void Complete()
        {
            Run r = _run;
            // The walker is kept locally for its statistics while _walk is cleared, so Running is
            // already false when the waiters are answered.
            ZdoWalker sliced = _walk;
            _walk = null;
            int prefabsSeen = r.Counts.Count;
            // Prefabs the game does not know.
            long unknown = 0;
            System.Collections.Generic.List<KeyValuePair<int, int>> unknownList
                = new System.Collections.Generic.List<KeyValuePair<int, int>>();
            foreach (KeyValuePair<int, int> kv in r.Counts)
            {
                // A prefab hash seen on objects that ZNetScene cannot resolve counts as unknown;
                // its objects are summed, and the ten largest are listed by raw hash.
                if (ZNetScene.instance.GetPrefab(kv.Key) == null)
                {
                    unknown += kv.Value;
                    unknownList.Add(kv);
                }
            }
            // The total is the walker's own count of non-null entries; notVisited compares it with
            // the manager's object count and floors the difference at zero.
            long total = sliced.Visited;
            var result = new
            {
                ok = true,
                total,
                nrOfObjects = ZDOMan.instance.NrOfObjects(),
                // What the walk never reached, to know if it saw it all.
                notVisited = Math.Max(0, ZDOMan.instance.NrOfObjects() - total),
                persistent = r.Persistent,
                prefabs = prefabsSeen,
                noPrefab = r.NoPrefab,
                orphans = new
                {
                    objects = unknown,
                    prefabs = unknownList.Count,
                    top = unknownList.OrderByDescending(kv => kv.Value).Take(10)
                        .Select(kv => new { prefab = kv.Key, count = kv.Value }).ToArray(),
                },
                // The most common prefabs.
                top = r.Counts.OrderByDescending(kv => kv.Value).Take(50).Select(kv => new
                {
                    prefab = NameOf(kv.Key),
                    count = kv.Value,
                    percent = Math.Round(100.0 * kv.Value / Math.Max(1, total), 2),
                }).ToArray(),
                // Items lying in the world (an ItemDrop and no Piece), and how many are older than oldDays.
                items = new
                {
                    count = r.Items,
                    oldDropped = r.OldItemTotal,
                    oldDays = r.OldDays,
                    withoutSpawnTime = r.ItemsNoTime,
                    top_old = r.OldItems.OrderByDescending(kv => kv.Value).Take(10).Select(kv => new
                    {
                        prefab = NameOf(kv.Key),
                        count = kv.Value,
                    }).ToArray(),
                },
                // Objects per category that OrphanCleanup reports.
                mod = r.Mod.OrderByDescending(kv => kv.Value[0]).Select(kv => new
                {
                    category = kv.Key,
                    objects = kv.Value[0],
                    onTilesNoPlayerLoads = kv.Value[1],
                }).ToArray(),
                dynamicZones = ZonesNow(),
                walk = new
                {
                    totalMilliseconds = Math.Round(sliced.TotalMs, 1),
                    frames = sliced.Frames,
                    worstFrameMilliseconds = Math.Round(sliced.MaxSliceMs, 2),
                    budgetMilliseconds = BudgetMs,
                    wallSeconds = Math.Round(Time.realtimeSinceStartup - r.StartedAt, 1),
                },
                // What the process uses here.
                memory = new
                {
                    managedMb = GC.GetTotalMemory(false) >> 20,
                    processMb = ServerFootprint.ProcessMb(),
                },
            };
            // Cached here, so later Requests within ten minutes get this same object.
            _last = result;
            _lastAt = Time.realtimeSinceStartup;
            _run = null;
            Plugin.Log.LogInfo($"ZDO census: {total} objects, {prefabsSeen} prefabs, top " +
                $"{(result.top.Length > 0 ? result.top[0].prefab + " " + result.top[0].count : "-")}, " +
                $"{r.OldItemTotal} old dropped items, {r.Mod.Values.Sum(x => x[1])} orphans; " +
                $"{sliced.TotalMs:0} ms in {sliced.Frames} slices (longest {sliced.MaxSliceMs:0.0} ms)");
            // The waiters still queued are those whose deadline had not passed; each gets the full
            // report once.
            foreach (Waiter w in Waiters)
            {
                w.Ok(_last);
            }
            Waiters.Clear();
        }

        public static object ZonesNow()
        {
            // m_zones is read by reflection and used only for its keys, which are cast to Vector2s
            // zone coordinates.
            var zones = HarmonyLib.AccessTools.Field(typeof(ZoneSystem), "m_zones")?.GetValue(ZoneSystem.instance)
                as System.Collections.IDictionary;
            if (zones == null || ZoneSystem.instance == null)
            {
                // The -1 marks that the zone dictionary could not be read.
                return new { error = -1 };
            }
            List<Vector2s> players = new List<Vector2s>();
            if (ZNet.instance != null)
            {
                foreach (var p in ZNet.instance.GetPeers())
                {
                    if (p.IsReady())
                    {
                        // Each ready peer and each ServerSimulation virtual player adds the zone
                        // holding its position; two players in one zone are listed twice.
                        players.Add(ZoneSystem.GetZone(p.GetRefPos()));
                    }
                }
            }
            foreach (UnityEngine.Vector3 v in ServerSimulation.VirtualPlayers)
            {
                players.Add(ZoneSystem.GetZone(v));
            }
            int area = ActiveArea();
            int loaded = 0, active = 0;
            foreach (object k in zones.Keys)
            {
                loaded++;
                Vector2s zone = (Vector2s)k;
                foreach (Vector2s p in players)
                {
                    // A loaded zone is active when it lies within area zones of some player on
                    // both axes, which is a square and not a circle. With area 2 that square is 5
                    // by 5, the 25 reported as activeTheory for a single player.
                    if (System.Math.Abs(zone.x - p.x) <= area && System.Math.Abs(zone.y - p.y) <= area)
                    {
                        active++;
                        break;
                    }
                }
            }
            return new
            {
                zonesLoaded = loaded,
                zonesActive = active,
                zonesQuiet = loaded - active,
                area,
                activeTheory = (2 * area + 1) * (2 * area + 1),
                players = players.Count,
            };
        }

        private static int ActiveArea()
        {
            int active = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 0;
            // Falls back to 2 zones when there is no ZNet or the synced near distance is zero or
            // less.
            return active > 0 ? active : 2;
        }
    }
}
