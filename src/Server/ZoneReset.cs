/*
 * Works out which generated zones of the world hold nothing the server must keep, and can reset
 * those zones so they generate again. An analysis runs across frames from Tick. It marks the zones
 * the server's own systems need, walks the ZDOs to flag zones with player or special objects, and
 * reads the characters' saved maps on a background thread. It then classifies the generated zones
 * and takes back any that would split a location's footprint. The finished analysis is cached in
 * _last and handed to queued callers or to Poll. A reset starts a fresh analysis and then moves
 * through save, backup, destroy and two more saves, held in _reset and advanced at most one phase
 * per tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Server
{
    /// <summary>
    /// All state is static and is driven from Tick and the public request methods. The two
    /// background threads write only into the run object they were given.
    /// </summary>
    public static class ZoneReset
    {
        /// <summary>
        /// The zone grid spans -180..180 on both axes, 361 zones per side. Idx flattens a zone into
        /// an index: (0,0) gives 180·361+180 = 65160, and (180,180) gives 130320, the last slot of
        /// the 361·361 arrays. Zones outside this range are never marked.
        /// </summary>
        private const int Half = 180, Side = 361;
        /// <summary>
        /// Width in metres of one pixel of a character's explored map, which MarkExplored uses to
        /// turn pixels into world positions.
        /// </summary>
        private const float PixelSize = 12f;

        /// <summary>
        /// Prefab kinds that KindOf assigns and caches per prefab hash. Visit and Removable both
        /// branch on them, so a new kind needs handling in both.
        /// </summary>
        private const byte KPlain = 0, KPiece = 1, KVehicle = 2, KTomb = 3, KItem = 4, KWard = 5, KTerrain = 6,
            KCreature = 7, KUnknown = 8, KProxy = 9, KBed = 10, KTrader = 11;

        /// <summary>
        /// Each flag is one reason to keep a zone. The flags are OR-ed into the int grids Needs and
        /// FinalNeeds, and their enum names become the cause labels in the summary and the csv.
        /// </summary>
        [Flags]
        public enum Need
        {
            None = 0,
            /// <summary>
            /// Explored and NearExplored come only from the characters' maps, in Classify, and a
            /// zone gets at most one of the two.
            /// </summary>
            Explored = 1,
            NearExplored = 2,
            Centre = 4,
            Camp = 8,
            Bandits = 16,
            Quest = 32,
            Puzzle = 64,
            Trader = 128,
            Dungeon = 256,
            Raid = 512,
            Battleground = 1024,
            GuildHall = 2048,
            Pvp = 4096,
            SailRace = 8192,
            WorldBoss = 16384,
            CharacterSpot = 32768,
            /// <summary>
            /// Location alone keeps a zone only when Options.KeepLocations is set, while
            /// KeyLocation always keeps it.
            /// </summary>
            Location = 65536,
            PlayerObjects = 131072,
            NearPlayerObjects = 262144,
            Terrain = 524288,
            OurObjects = 1048576,
            HighLayer = 2097152,
            Items = 4194304,
            UnknownPrefab = 8388608,
            Loaded = 16777216,
            Resources = 33554432,
            Wards = 67108864,
            KeyLocation = 134217728,
            /// <summary>
            /// Set only by Footprints, after Classify, on zones taken back out of the candidates.
            /// </summary>
            LocationEdge = 268435456,
        }

        /// <summary>
        /// Parsed request settings. Key identifies an analysis both for caching and for matching a
        /// reset with its dry run.
        /// </summary>
        public sealed class Options
        {
            /// <summary>
            /// Radius in metres round the world origin whose zones are all kept; From clamps it to
            /// 0..10500.
            /// </summary>
            public float KeepRadius = 1000f;
            /// <summary>
            /// Metres added round system positions (SystemMargin) and round camps, bandit camps and
            /// vanilla trader sites (CampMargin).
            /// </summary>
            public float SystemMargin = 128f;
            public float CampMargin = 300f;
            /// <summary>
            /// Margins counted in zones, 0..8: how far an explored zone, or a zone with player
            /// objects or wards, also keeps its neighbours.
            /// </summary>
            public int ExploredMargin = 1;
            public int ObjectsMargin = 1;
            public bool KeepLocations;
            /// <summary>
            /// Milliseconds per tick for the walk and for Classify; DestroySlice gets four times
            /// this.
            /// </summary>
            public double BudgetMs = 2d;

            /// <summary>
            /// A null object gives all defaults. Missing keys keep their defaults and present ones
            /// are clamped, so keepRadius 20000 becomes 10500 and budgetMs 0 becomes 0.2.
            /// </summary>
            public static Options From(JObject a)
            {
                Options o = new Options();
                if (a == null)
                {
                    return o;
                }
                o.KeepRadius = Mathf.Clamp((float?) a["keepRadius"] ?? o.KeepRadius, 0f, 10500f);
                o.SystemMargin = Mathf.Clamp((float?) a["systemMargin"] ?? o.SystemMargin, 0f, 1000f);
                o.CampMargin = Mathf.Clamp((float?) a["campMargin"] ?? o.CampMargin, 0f, 2000f);
                o.ExploredMargin = Mathf.Clamp((int?) a["exploredMargin"] ?? o.ExploredMargin, 0, 8);
                o.ObjectsMargin = Mathf.Clamp((int?) a["objectsMargin"] ?? o.ObjectsMargin, 0, 8);
                o.KeepLocations = (bool?) a["keepLocations"] ?? o.KeepLocations;
                o.BudgetMs = Mathf.Clamp((float?) a["budgetMs"] ?? (float) o.BudgetMs, 0.2f, 50f);
                return o;
            }

            /// <summary>
            /// BudgetMs is left out, so runs that differ only in budget share a cached result and a
            /// dry run.
            /// </summary>
            public string Key => KeepRadius + "|" + SystemMargin + "|" + CampMargin + "|" + ExploredMargin + "|" +
                                 ObjectsMargin + "|" + KeepLocations;
        }

        /// <summary>
        /// State of one analysis, carried across ticks. The grids are indexed by Idx: Needs holds
        /// flags from the systems and the walk, and FinalNeeds holds the flags after Classify and
        /// Footprints.
        /// </summary>
        private sealed class Analysis
        {
            public Options O;
            public float StartedAt, ReadyWaitUntil;
            /// <summary>
            /// Goes systems, walk, explore, classify, done; TickAnalysis switches on this string.
            /// </summary>
            public string Phase = "systems";

            public ZdoWalker Walk;
            /// <summary>
            /// Per zone, these hold the ZDO count, the count of owned objects and the need flags.
            /// </summary>
            public readonly int[] Zdos = new int[Side * Side];
            public readonly int[] Players = new int[Side * Side];
            public readonly int[] Needs = new int[Side * Side];
            /// <summary>
            /// Written by the exploration thread and read on the main thread only after ExploreDone
            /// is seen.
            /// </summary>
            public readonly bool[] Explored = new bool[Side * Side];
            /// <summary>
            /// Cache of KindOf results keyed by prefab hash, living as long as this analysis.
            /// </summary>
            public readonly Dictionary<int, byte> Kinds = new Dictionary<int, byte>();
            public long Outside;
            public long TotalZdos;
            /// <summary>
            /// Holds the systems still not ready when the wait ran out, plus any system whose
            /// marking threw.
            /// </summary>
            public readonly List<string> NotReady = new List<string>();
            /// <summary>
            /// How many zones each system newly flagged, keyed by system name, as MarkCircle adds
            /// them.
            /// </summary>
            public readonly Dictionary<string, int> SystemZones = new Dictionary<string, int>();

            public readonly List<Vector3> CharacterSpots = new List<Vector3>();
            /// <summary>
            /// Volatile, so the main thread sees the thread's earlier writes once it reads true. It
            /// is set in a finally, so it is always set.
            /// </summary>
            public volatile bool ExploreDone;
            public string ExploreError;
            public int Characters, WithMap, Deleted, MapCells;

            /// <summary>
            /// Snapshot of the generated zones taken when exploration is done; ClassifyAt is the
            /// resume position in it.
            /// </summary>
            public List<Vector2s> Generated;
            public int ClassifyAt;
            /// <summary>
            /// Zones that no kept flag covers. Footprints narrows this list, and a reset takes its
            /// zones from it in order.
            /// </summary>
            public readonly List<Vector2s> Candidates = new List<Vector2s>();
            public readonly Dictionary<Vector2s, Heightmap.Biome> Biomes = new Dictionary<Vector2s, Heightmap.Biome>();
            public readonly int[] FinalNeeds = new int[Side * Side];

            public object Result;
            public float DoneAt;
            public double WalkMs, MaxSliceMs, SystemsMs;
            public int Frames;
        }

        /// <summary>
        /// A Request caller waiting for the result; Until is when it gets a progress answer
        /// instead.
        /// </summary>
        private sealed class Waiter
        {
            public Action<object> Ok;
            public float Until;
        }

        /// <summary>
        /// _run is the analysis in progress, and _last is the most recent finished one, reused as a
        /// cache.
        /// </summary>
        private static Analysis _run, _last;
        /// <summary>
        /// KeepSeconds is the normal age limit for a cached result and FreshSeconds the limit when
        /// fresh is asked. WaitSeconds is how long a Request waiter is held.
        /// </summary>
        private const float KeepSeconds = 900f;
        private const float FreshSeconds = 60f;
        private const float WaitSeconds = 25f;

        /// <summary>
        /// Reflection handles into non-public fields and a method of the game's zone and ZDO
        /// managers. DestroySlice, SaveAfterReset, CountSector and Regenerate read or change the
        /// game state through them.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        private static readonly FieldInfo LoadedZonesField = AccessTools.Field(typeof(ZoneSystem), "m_zones");
        private static System.Collections.IDictionary LoadedZones(ZoneSystem zs) => (System.Collections.IDictionary) LoadedZonesField.GetValue(zs);
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> SectorLists =
            AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, long>> DeadZdos =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, long>>("m_deadZDOs");
        private static readonly AccessTools.FieldRef<ZDOMan, ChunkSaveMapping> ChunkMapping =
            AccessTools.FieldRefAccess<ZDOMan, ChunkSaveMapping>("m_chunkSaveMapping");
        private static readonly MethodInfo HandleDestroyed = AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO");
        /// <summary>
        /// Read statically in MarkSystems; when the field is missing or not a dictionary, the
        /// resources step marks nothing.
        /// </summary>
        private static readonly FieldInfo ResourcePending =
            AccessTools.Field(typeof(ValheimMMO.World.ResourceRefresh), "Pending");
        /// <summary>
        /// Answer empties this list, and TickAnalysis times out entries that waited longer than
        /// WaitSeconds.
        /// </summary>
        private static readonly List<Waiter> Waiters = new List<Waiter>();

        /// <summary>
        /// A placed location whose prefab name starts with one of these counts as a key location
        /// and is never reset.
        /// </summary>
        private static readonly string[] KeyLocationPrefixes =
        {
            "StartTemple", "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance",
            "FaderLocation", "Vendor_", "Hildir", "BogWitch",
        };

        private static bool InGrid(int x, int y) => x >= -Half && x <= Half && y >= -Half && y <= Half;
        /// <summary>
        /// Row-major by x, so all zy of one zx sit next to each other.
        /// </summary>
        private static int Idx(int x, int y) => (x + Half) * Side + (y + Half);

        /// <summary>
        /// True while an analysis or a reset is under way.
        /// </summary>
        public static bool Running => _run != null || _reset != null;

        /// <summary>
        /// Answers at once from the cache when the last result has the same Key and is younger than
        /// 900 s, or 60 s with fresh: true. Otherwise it starts an analysis if none is running and
        /// queues ok. A running analysis is joined whatever its options. The callback gets the
        /// result when the analysis ends, or a progress object after 25 s. fail is called only for
        /// Ready's refusals.
        /// </summary>
        public static void Request(JObject args, Action<object> ok, Action<string> fail)
        {
            if (!Ready(fail))
            {
                return;
            }
            Options o = Options.From(args);
            bool fresh = (bool?) args?["fresh"] ?? false;
            if (_run == null && _last?.Result != null && _last.O.Key == o.Key &&
                Time.realtimeSinceStartup - _last.DoneAt < (fresh ? FreshSeconds : KeepSeconds))
            {
                ok(_last.Result);
                return;
            }
            if (_run == null)
            {
                Begin(o);
            }
            Waiters.Add(new Waiter {Ok = ok, Until = Time.realtimeSinceStartup + WaitSeconds});
        }

        /// <summary>
        /// Non-blocking form of Request. It returns progress while an analysis runs, or the cached
        /// result under the same age rules, or else starts a new analysis and returns its first
        /// progress. Ready's refusal is thrown as an InvalidOperationException.
        /// </summary>
        public static object Poll(JObject args)
        {
            if (!Ready(e => throw new InvalidOperationException(e)))
            {
                return null;
            }
            Options o = Options.From(args);
            bool fresh = (bool?) args?["fresh"] ?? false;
            if (_run != null)
            {
                return Progress();
            }
            if (_last?.Result != null && _last.O.Key == o.Key &&
                Time.realtimeSinceStartup - _last.DoneAt < (fresh ? FreshSeconds : KeepSeconds))
            {
                return _last.Result;
            }
            Begin(o);
            return Progress();
        }

        /// <summary>
        /// Passes only on a server with a loaded world and all four managers present; otherwise it
        /// calls fail with the reason and returns false.
        /// </summary>
        private static bool Ready(Action<string> fail)
        {
            if (!Automation.TestBridge.IsServer || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                fail("server only");
                return false;
            }
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null ||
                WorldGenerator.instance == null)
            {
                fail("the world is not loaded yet");
                return false;
            }
            return true;
        }

        /// <summary>
        /// progress is the walk's fraction as a whole percentage, 0 before the walk starts. Every
        /// field tolerates having no analysis running.
        /// </summary>
        private static object Progress() => new
        {
            writing = true, phase = _run?.Phase, progress = Mathf.Round((_run?.Walk?.Progress ?? 0f) * 100f),
            visited = _run?.Walk?.Visited ?? 0L, explorationDone = _run?.ExploreDone == true,
            nextPoll = "the analysis continues; ask again for the result",
        };

        /// <summary>
        /// Character saves are flushed first so the exploration thread reads current files. The
        /// systems get up to 120 s to become ready. The thread runs at below-normal priority and
        /// fills only run's exploration fields.
        /// </summary>
        private static void Begin(Options o)
        {
            Analysis run = new Analysis {O = o, StartedAt = Time.realtimeSinceStartup, ReadyWaitUntil = Time.realtimeSinceStartup + 120f};
            _run = run;
            string dir = Path.Combine(Paths.ConfigPath, "ValheimMMO", "characters");
            CharacterServer.FlushAllSaves();
            new Thread(() => ReadExploration(run, dir)) {IsBackground = true, Name = "ZoneReset.Explore",
                Priority = ThreadPriority.BelowNormal}.Start();
            Plugin.Log.LogInfo("Zone needs: analysis started (keep " + o.KeepRadius.ToString("0") + " m round the centre, margins " +
                o.SystemMargin.ToString("0") + "/" + o.CampMargin.ToString("0") + " m, explored +" + o.ExploredMargin +
                ", objects +" + o.ObjectsMargin + " zones)");
        }

        /// <summary>
        /// Called each frame. It advances the analysis before the reset, so a reset in its analysis
        /// phase sees _run cleared in the same tick.
        /// </summary>
        public static void Tick()
        {
            if (_run != null)
            {
                TickAnalysis();
            }
            if (_reset != null)
            {
                TickReset();
            }
        }

        /// <summary>
        /// Runs at most one phase step per call. Any exception ends the analysis, answers the
        /// waiters with the error and stops a reset that was waiting on it. Afterwards, waiters
        /// past their Until get a progress answer and are dropped, so no Request caller is held
        /// longer than WaitSeconds.
        /// </summary>
        private static void TickAnalysis()
        {
            Analysis r = _run;
            // The world can unload between ticks, so the analysis is dropped rather than reading
            // from missing managers.
            if (ZDOMan.instance == null || ZoneSystem.instance == null)
            {
                _run = null;
                Answer(new {error = "the world went away"});
                return;
            }
            // Timed for ServerPerf and handed to Classify as its budget clock.
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                switch (r.Phase)
                {
                    case "systems":
                        // Waits for the systems until ReadyWaitUntil. After that it marks anyway,
                        // and NotReady keeps the names of what was missing.
                        if (!SystemsReady(r) && Time.realtimeSinceStartup < r.ReadyWaitUntil)
                        {
                            break;
                        }
                        Stopwatch sys = Stopwatch.StartNew();
                        MarkSystems(r);
                        r.SystemsMs = sys.Elapsed.TotalMilliseconds;
                        // Prepared here, just before the walk, whose Visit calls
                        // OrphanCleanup.Inspect for creatures.
                        OrphanCleanup.Prepare();
                        r.Walk = new ZdoWalker();
                        r.Phase = "walk";
                        break;
                    case "walk":
                        // Step visits ZDOs for up to BudgetMs; only when it returns true has the
                        // walk finished and the phase moves on.
                        if (!r.Walk.Step(r.O.BudgetMs, z => Visit(r, z)))
                        {
                            break;
                        }
                        r.WalkMs = r.Walk.TotalMs;
                        r.MaxSliceMs = r.Walk.MaxSliceMs;
                        r.Frames = (int) r.Walk.Frames;
                        r.Phase = "explore";
                        break;
                    case "explore":
                        // Waits for the exploration thread. CharacterSpots is read only after
                        // ExploreDone, so no lock is taken here.
                        if (!r.ExploreDone)
                        {
                            break;
                        }
                        foreach (Vector3 p in r.CharacterSpots)
                        {
                            // Logout, custom spawn, death and home spots of every character keep
                            // the zones within 64 m.
                            MarkCircle(r, p, 64f, Need.CharacterSpot, "characterSpots");
                        }
                        // The generated set is copied after the walk so Classify works over a
                        // fixed list.
                        r.Generated = GeneratedZones.Invoke(ZoneSystem.instance).ToList();
                        r.Phase = "classify";
                        break;
                    case "classify":
                        // Classify returns false when its budget runs out and resumes next tick.
                        // Footprints runs once, in the tick Classify finishes.
                        if (Classify(r, sw) && Footprints(r))
                        {
                            r.DoneAt = Time.realtimeSinceStartup;
                            r.Result = Summary(r);
                            r.Phase = "done";
                            // The finished run becomes the cache before the waiters are answered.
                            _last = r;
                            _run = null;
                            Answer(r.Result);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Zone needs: analysis failed: " + e);
                _run = null;
                Answer(new {error = "the analysis failed: " + e.Message});
                AbortReset("the analysis failed: " + e.Message);
            }
            ServerPerf.Add("zoneNeeds", sw);
            if (_run == null)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Runs backwards so RemoveAt does not skip entries.
            for (int i = Waiters.Count - 1; i >= 0; i--)
            {
                if (now > Waiters[i].Until)
                {
                    Waiters[i].Ok(Progress());
                    Waiters.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Every waiter gets the same object, whether it is a result or an error.
        /// </summary>
        private static void Answer(object result)
        {
            foreach (Waiter w in Waiters)
            {
                w.Ok(result);
            }
            Waiters.Clear();
        }

        /// <summary>
        /// Rebuilds NotReady on each call. A system counts as not ready while its list is empty, so
        /// a world with no camps at all waits the full 120 s.
        /// </summary>
        private static bool SystemsReady(Analysis r)
        {
            r.NotReady.Clear();
            if (!ZoneSystem.instance.LocationsGenerated)
            {
                r.NotReady.Add("locations");
            }
            if (World.Camps.All.Count == 0)
            {
                r.NotReady.Add("camps");
            }
            if (Humans.BanditCamps.All.Count == 0)
            {
                r.NotReady.Add("banditCamps");
            }
            if (!Puzzles.PuzzleWorld.Ready)
            {
                r.NotReady.Add("puzzles");
            }
            if (Dungeons.DungeonServer.Hosts.Count == 0)
            {
                r.NotReady.Add("dungeonHosts");
            }
            return r.NotReady.Count == 0;
        }

        /// <summary>
        /// Marks the zones each server system needs, each system inside Try so one failing system
        /// only adds to NotReady. Most systems use circles of their own radius plus SystemMargin or
        /// CampMargin. Locations, pending resources and loaded zones are flagged zone by zone
        /// instead.
        /// </summary>
        private static void MarkSystems(Analysis r)
        {
            Options o = r.O;
            float sm = o.SystemMargin, cm = o.CampMargin;
            // KeepRadius is used with no margin: with the default 1000 m, every zone whose square
            // comes within 1000 m of the origin is kept.
            MarkCircle(r, Vector3.zero, o.KeepRadius, Need.Centre, "centre");

            Try(r, "camps", () =>
            {
                foreach (World.Camps.Camp c in World.Camps.All)
                {
                    World.Builds.TownPlan plan = World.Builds.CampBuilder.Plan(c.Id);
                    float ward = World.Camps.WardRadiusOf(c);
                    // A camp keeps the larger of its ward radius and its plan's radius or clear
                    // radius (60 m with no plan), plus CampMargin. For example, ward 40 with plan
                    // radius 50 and clear radius 70 gives 70 + 300 = 370 m under the defaults.
                    float build = plan != null ? Mathf.Max(plan.radius, plan.clearRadius) : 60f;
                    MarkCircle(r, c.Position, Mathf.Max(ward, build) + cm, Need.Camp, "camps");
                }
            });
            Try(r, "banditCamps", () =>
            {
                foreach (Humans.BanditCamps.Camp c in Humans.BanditCamps.All)
                {
                    // Patrolling bandit camps reserve 110 m and the others 22 m, plus CampMargin;
                    // each route point gets SystemMargin.
                    MarkCircle(r, c.Center, (c.Patrol ? 110f : 22f) + cm, Need.Bandits, "banditCamps");
                    if (c.Route != null)
                    {
                        foreach (Vector3 p in c.Route)
                        {
                            MarkCircle(r, p, sm, Need.Bandits, "banditCamps");
                        }
                    }
                }
            });
            Try(r, "quests", () =>
            {
                foreach (Quests.QuestAreas.Area a in Quests.QuestAreas.All())
                {
                    MarkCircle(r, a.Center, a.Radius + sm, Need.Quest, "quests");
                    if (a.Spots != null)
                    {
                        foreach (Vector3 p in a.Spots)
                        {
                            MarkCircle(r, p, sm, Need.Quest, "quests");
                        }
                    }
                }
                foreach (Quests.QuestDef q in Quests.QuestManager.Db.quests)
                {
                    // A failing route lookup counts as no route for that objective, so one broken
                    // quest does not stop the rest.
                    for (int i = 0; i < (q.objectives?.Count ?? 0); i++)
                    {
                        MarkRoute(r, SafeRoute(() => Quests.QuestRoutes.Path(q, i)), sm);
                        MarkRoute(r, SafeRoute(() => Quests.QuestRoutes.Home(q, i)), sm);
                        MarkPoints(r, SafeList(() => Quests.QuestRoutes.Trail(q, i)), sm, Need.Quest, "quests");
                        MarkPoints(r, SafeList(() => Quests.QuestRoutes.Vantage(q, i)), sm, Need.Quest, "quests");
                    }
                }
                foreach (Quests.NpcDef n in Quests.QuestManager.Db.npcs)
                {
                    Vector3? p = null;
                    try { p = Quests.QuestManager.NpcPosition(n); }
                    catch (Exception) { }
                    if (p.HasValue)
                    {
                        MarkCircle(r, p.Value, sm, Need.Quest, "quests");
                    }
                }
            });
            Try(r, "puzzles", () =>
            {
                // Puzzles are stepped first, and only those whose placement reports Ok are marked.
                Puzzles.PuzzleWorld.StepAll();
                foreach (Puzzles.Placed p in Puzzles.PuzzleWorld.All)
                {
                    if (p.Ok)
                    {
                        MarkCircle(r, p.Anchor, p.Radius + sm, Need.Puzzle, "puzzles");
                    }
                }
            });
            Try(r, "traders", () =>
            {
                foreach (Npcs.Traders.TraderDef def in Npcs.Traders.TraderData.Data.traders)
                {
                    List<string> route = def.route ?? new List<string>();
                    for (int i = 0; i < route.Count; i++)
                    {
                        Npcs.Traders.TraderRoutes.Leg leg = null;
                        // Legs run from each stop to the next, wrapping round, so a route A,B,C
                        // gives A→B, B→C and C→A.
                        try { leg = Npcs.Traders.TraderRoutes.Get(route[i], route[(i + 1) % route.Count], def.id); }
                        catch (Exception) { }
                        if (leg != null)
                        {
                            MarkPoints(r, leg.Points, sm, Need.Trader, "traders");
                        }
                        Npcs.Traders.TraderRoutes.Market market = null;
                        try { market = Npcs.Traders.TraderRoutes.MarketOf(route[i], def.id); }
                        catch (Exception) { }
                        if (market != null)
                        {
                            MarkCircle(r, market.Pos, sm, Need.Trader, "traders");
                        }
                    }
                }
                foreach (Npcs.VanillaTraders.VanillaTraderSites.Site s in Npcs.VanillaTraders.VanillaTraderSites.List)
                {
                    MarkCircle(r, new Vector3(s.X, 0f, s.Z), FreshSeconds + cm, Need.Trader, "traders");
                }
                foreach (Npcs.VanillaTraders.VanillaTraderKind kind in Npcs.VanillaTraders.VanillaTraderKinds.All)
                {
                    Npcs.VanillaTraders.VtState st = null;
                    try { st = Npcs.VanillaTraders.VanillaTraderServer.StateOf(kind); }
                    catch (Exception) { }
                    if (st?.Spots != null)
                    {
                        foreach (Npcs.VanillaTraders.VtSpot p in st.Spots)
                        {
                            MarkCircle(r, new Vector3(p.X, 0f, p.Z), FreshSeconds + sm, Need.Trader, "traders");
                        }
                    }
                }
            });
            Try(r, "dungeons", () =>
            {
                foreach (Dungeons.DungeonServer.Host h in Dungeons.DungeonServer.Hosts)
                {
                    // A host with no location definition uses 32 m as its exterior radius.
                    float ext = h.Location != null ? h.Location.m_exteriorRadius : 32f;
                    MarkCircle(r, h.Position, ext + sm, Need.Dungeon, "dungeons");
                    // A zero generator position means there is none, so it is not marked.
                    if (h.GeneratorPos != Vector3.zero)
                    {
                        MarkCircle(r, h.GeneratorPos, 64f, Need.Dungeon, "dungeons");
                    }
                }
                foreach (Dungeons.DungeonDef def in Dungeons.DungeonBuilt.All)
                {
                    MarkVault(r, def.layout, sm, Need.Dungeon, "dungeons");
                }
            });
            Try(r, "raids", () =>
            {
                foreach (Raids.RaidDef def in Raids.RaidDefs.All)
                {
                    MarkVault(r, def, sm, Need.Raid, "raids");
                }
            });
            Try(r, "battlegrounds", () =>
            {
                foreach (Battlegrounds.BgMapDef def in Battlegrounds.BgDefs.Maps)
                {
                    // Each copy of a battleground map has its own origin and is marked separately.
                    for (int i = 0; i < def.copies; i++)
                    {
                        MarkCircle(r, Battlegrounds.BgDefs.Origin(def, i), Battlegrounds.BgDefs.Radius(def) + sm,
                            Need.Battleground, "battlegrounds");
                    }
                }
            });
            Try(r, "guildHalls", () =>
            {
                foreach (Guilds.HallInfo h in Guilds.GuildHallServer.Halls)
                {
                    MarkCircle(r, h.Position, h.Radius + sm, Need.GuildHall, "guildHalls");
                }
            });
            Try(r, "pvp", () =>
            {
                foreach (Pvp.PvpZones.Zone z in Pvp.PvpZones.All)
                {
                    MarkCircle(r, z.Center, z.Radius + sm, Need.Pvp, "pvp");
                }
            });
            Try(r, "sailRaces", () =>
            {
                foreach (Sailing.Course c in Sailing.SailRaceCatalog.All())
                {
                    MarkPoints(r, c.Points, sm, Need.SailRace, "sailRaces");
                }
            });
            Try(r, "worldBosses", () =>
            {
                // Active boss runs, the spots of boss definitions and running events each keep 64
                // m plus SystemMargin.
                foreach (WorldEvents.WorldEventServer.BossRun run in WorldEvents.WorldEventServer.Bosses.Values)
                {
                    MarkCircle(r, run.Home, 64f + sm, Need.WorldBoss, "worldBosses");
                }
                foreach (WorldEvents.WorldBossDef def in WorldEvents.WorldEventDefs.Data.bosses)
                {
                    Vector3? p = null;
                    try { p = WorldEvents.WorldEventServer.BossSpot(def); }
                    catch (Exception) { }
                    if (p.HasValue)
                    {
                        MarkCircle(r, p.Value, 64f + sm, Need.WorldBoss, "worldBosses");
                    }
                }
                foreach (WorldEvents.WorldEventServer.Run run in WorldEvents.WorldEventServer.Runs)
                {
                    MarkCircle(r, run.Spot, 64f + sm, Need.WorldBoss, "worldBosses");
                }
            });
            Try(r, "locations", () =>
            {
                // Flags the zone of each placed location instance with Location, and also with
                // KeyLocation when KeyLocation() says so.
                foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in ZoneSystem.instance.m_locationInstances)
                {
                    if (kv.Value.m_placed && InGrid(kv.Key.x, kv.Key.y))
                    {
                        int i = Idx(kv.Key.x, kv.Key.y);
                        r.Needs[i] |= (int) Need.Location;
                        if (KeyLocation(kv.Value.m_location))
                        {
                            r.Needs[i] |= (int) Need.KeyLocation;
                        }
                    }
                }
            });
            Try(r, "resources", () =>
            {
                // Pending keys that are not Vector2s are ignored.
                System.Collections.IDictionary pending = ResourcePending?.GetValue(null) as System.Collections.IDictionary;
                if (pending != null)
                {
                    foreach (object key in pending.Keys)
                    {
                        if (key is Vector2s v && InGrid(v.x, v.y))
                        {
                            r.Needs[Idx(v.x, v.y)] |= (int) Need.Resources;
                        }
                    }
                }
            });
            Try(r, "loaded", () =>
            {
                // Zones loaded right now are kept, and DestroySlice skips loaded zones again at
                // reset time.
                foreach (object key in LoadedZones(ZoneSystem.instance).Keys)
                {
                    if (key is Vector2s v && InGrid(v.x, v.y))
                    {
                        r.Needs[Idx(v.x, v.y)] |= (int) Need.Loaded;
                    }
                }
            });
        }

        /// <summary>
        /// A missing definition counts as key, so unknown locations are kept. Unique locations,
        /// those with a placed or always-shown icon, and prefab names with a listed prefix are key
        /// as well.
        /// </summary>
        private static bool KeyLocation(ZoneSystem.ZoneLocation l)
        {
            if (l == null)
            {
                return true;
            }
            if (l.m_unique || l.m_iconPlaced || l.m_iconAlways)
            {
                return true;
            }
            string prefab = l.m_prefabName ?? "";
            foreach (string p in KeyLocationPrefixes)
            {
                if (prefab.StartsWith(p, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs one system's marking. An exception is logged and recorded in NotReady as "name:
        /// message" instead of ending the analysis.
        /// </summary>
        private static void Try(Analysis r, string what, Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                r.NotReady.Add(what + ": " + e.Message);
                Plugin.Log.LogWarning("Zone needs: " + what + " failed: " + e);
            }
        }

        /// <summary>
        /// Turns a failing lookup into null, which MarkRoute and MarkPoints skip.
        /// </summary>
        private static Quests.QuestRoutes.Route SafeRoute(Func<Quests.QuestRoutes.Route> f)
        {
            try { return f(); } catch (Exception) { return null; }
        }

        private static List<Vector3> SafeList(Func<List<Vector3>> f)
        {
            try { return f(); } catch (Exception) { return null; }
        }

        /// <summary>
        /// Marks the route's start and each of its points with the margin as the radius.
        /// </summary>
        private static void MarkRoute(Analysis r, Quests.QuestRoutes.Route route, float margin)
        {
            if (route == null)
            {
                return;
            }
            MarkCircle(r, route.Start, margin, Need.Quest, "quests");
            MarkPoints(r, route.Points, margin, Need.Quest, "quests");
        }

        private static void MarkPoints(Analysis r, List<Vector3> points, float margin, Need need, string system)
        {
            if (points == null)
            {
                return;
            }
            foreach (Vector3 p in points)
            {
                MarkCircle(r, p, margin, need, system);
            }
        }

        /// <summary>
        /// The entrance gets 50 m plus the margin. Each copy's bounds get their own radius plus 64
        /// m, without the margin.
        /// </summary>
        private static void MarkVault(Analysis r, Raids.VaultLayout layout, float margin, Need need, string system)
        {
            if (layout == null)
            {
                return;
            }
            MarkCircle(r, Raids.RaidDefs.Entrance(layout), 50f + margin, need, system);
            for (int i = 0; i < layout.copies; i++)
            {
                Raids.RaidDefs.Bounds(layout, i, out Vector3 origin, out float radius);
                MarkCircle(r, origin, radius + 64f, need, system);
            }
        }

        /// <summary>
        /// Flags every grid zone whose 64 m square comes within radius of c. dx and dz are the
        /// distances from c to the square along each axis, 0 inside it. For c at x 100, z 0 with
        /// radius 10: zone (1,0) is centred at 64, so dx = 36 − 32 = 4 and dz = 0, and 16 ≤ 100
        /// marks it; zone (2,0) at 128 gives dx = 0 and is marked too.
        /// </summary>
        private static void MarkCircle(Analysis r, Vector3 c, float radius, Need need, string system)
        {
            Vector2s min = ZoneSystem.GetZone(new Vector3(c.x - radius, 0f, c.z - radius));
            Vector2s max = ZoneSystem.GetZone(new Vector3(c.x + radius, 0f, c.z + radius));
            // Only zones that lacked this flag are counted, so overlapping circles of one system
            // are not counted twice.
            int before = 0;
            for (int zx = min.x; zx <= max.x; zx++)
            {
                for (int zy = min.y; zy <= max.y; zy++)
                {
                    if (!InGrid(zx, zy))
                    {
                        continue;
                    }
                    float dx = Mathf.Max(Mathf.Abs(c.x - zx * 64f) - 32f, 0f);
                    float dz = Mathf.Max(Mathf.Abs(c.z - zy * 64f) - 32f, 0f);
                    if (dx * dx + dz * dz > radius * radius)
                    {
                        continue;
                    }
                    int i = Idx(zx, zy);
                    if ((r.Needs[i] & (int) need) == 0)
                    {
                        before++;
                    }
                    r.Needs[i] |= (int) need;
                }
            }
            // TryGetValue leaves had at 0 for a system not seen before.
            r.SystemZones.TryGetValue(system, out int had);
            r.SystemZones[system] = had + before;
        }

        /// <summary>
        /// The first matching test wins, so the order decides. A prefab with both Bed and Piece is
        /// a bed, one with TerrainComp and Piece is terrain, and a trader prefab is a trader
        /// whatever its components. A hash with no prefab is unknown. Results are cached in
        /// r.Kinds.
        /// </summary>
        private static byte KindOf(Analysis r, int hash)
        {
            if (r.Kinds.TryGetValue(hash, out byte k))
            {
                return k;
            }
            GameObject p = ZNetScene.instance.GetPrefab(hash);
            if (p == null)
            {
                k = KUnknown;
            }
            else if (p.name == "LocationProxy")
            {
                k = KProxy;
            }
            else if (Npcs.VanillaTraders.VanillaTraderKinds.ByPrefab(hash) != null)
            {
                k = KTrader;
            }
            else if (p.GetComponent<Ship>() != null || p.GetComponent<Vagon>() != null)
            {
                k = KVehicle;
            }
            else if (p.GetComponent<TombStone>() != null)
            {
                k = KTomb;
            }
            else if (p.GetComponent<PrivateArea>() != null || p.GetComponent<TeleportWorld>() != null)
            {
                k = KWard;
            }
            else if (p.GetComponent<Bed>() != null)
            {
                k = KBed;
            }
            else if (p.GetComponent<TerrainComp>() != null)
            {
                k = KTerrain;
            }
            else if (p.GetComponent<Piece>() != null)
            {
                k = KPiece;
            }
            else if (p.GetComponent<ItemDrop>() != null)
            {
                k = KItem;
            }
            else if (p.GetComponent<Character>() != null)
            {
                k = KCreature;
            }
            else
            {
                k = KPlain;
            }
            r.Kinds[hash] = k;
            return k;
        }

        /// <summary>
        /// Called by the walker for each ZDO. It counts the ZDO in its zone, then sets flags by
        /// kind. ZDOs with a creator, and vehicles, tombstones, beds, wards, tamed creatures and
        /// ghost builds, count as owned and add to Players and PlayerObjects. A ZDO off the grid
        /// only raises Outside.
        /// </summary>
        private static void Visit(Analysis r, ZDO z)
        {
            Vector2s zone = z.GetSector();
            r.TotalZdos++;
            if (!InGrid(zone.x, zone.y))
            {
                r.Outside++;
                return;
            }
            int i = Idx(zone.x, zone.y);
            r.Zdos[i]++;
            float y = z.GetPosition().y;
            // Objects more than 1000 m above or below zero only flag HighLayer and are not
            // classified further.
            if (y > 1000f || y < -1000f)
            {
                r.Needs[i] |= (int) Need.HighLayer;
                return;
            }
            byte kind = KindOf(r, z.GetPrefab());
            bool owned = z.GetLong(ZDOVars.s_creator, 0L) != 0L;
            switch (kind)
            {
                case KUnknown:
                    r.Needs[i] |= (int) Need.UnknownPrefab;
                    break;
                case KTrader:
                    r.Needs[i] |= (int) Need.Trader;
                    break;
                case KVehicle:
                case KTomb:
                case KBed:
                    // These kinds count as a player's even without a creator.
                    owned = true;
                    break;
                case KWard:
                    owned = true;
                    r.Needs[i] |= (int) Need.Wards;
                    break;
                case KTerrain:
                    r.Needs[i] |= (int) Need.Terrain;
                    break;
                case KItem:
                    r.Needs[i] |= (int) Need.Items;
                    break;
                case KCreature:
                    if (z.GetBool(ZDOVars.s_tamed, false))
                    {
                        owned = true;
                    }
                    else if (OrphanCleanup.Inspect(z, out _, out _) != null || PriorityContent.Is(z))
                    {
                        // Untamed creatures that OrphanCleanup recognises, or that are priority
                        // content, mark OurObjects.
                        r.Needs[i] |= (int) Need.OurObjects;
                    }
                    break;
            }
            // Creatures were already checked above with the one-argument form; every other kind
            // uses the form with false.
            if (kind != KCreature && PriorityContent.Is(z, false))
            {
                r.Needs[i] |= (int) Need.OurObjects;
            }
            if (Building.GhostBuild.IsGhost(z))
            {
                owned = true;
            }
            if (owned)
            {
                r.Players[i]++;
                r.Needs[i] |= (int) Need.PlayerObjects;
            }
        }

        /// <summary>
        /// Runs on its own thread and reads every .bin file in the characters folder, plus files
        /// renamed with .bin.deleted-, so deleted characters still count. A file that fails to
        /// parse is logged and skipped, while a failing map only loses that character's
        /// exploration. Spots are added under a lock on CharacterSpots. ExploreDone is set in
        /// finally, so the explore phase never waits forever, even when the folder is missing.
        /// </summary>
        private static void ReadExploration(Analysis r, string dir)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    r.ExploreError = "no characters folder";
                    return;
                }
                foreach (string f in Directory.GetFiles(dir))
                {
                    string name = Path.GetFileName(f);
                    bool deleted = name.Contains(".bin.deleted-");
                    if (!name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase) && !deleted)
                    {
                        continue;
                    }
                    r.Characters++;
                    if (deleted)
                    {
                        r.Deleted++;
                    }
                    CharacterData data;
                    try
                    {
                        data = CharacterData.FromBytes(File.ReadAllBytes(f));
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Zone needs: " + name + " unreadable: " + e.Message);
                        continue;
                    }
                    lock (r.CharacterSpots)
                    {
                        if (data.HaveLogout)
                        {
                            r.CharacterSpots.Add(data.Logout);
                        }
                        if (data.HaveCustomSpawn)
                        {
                            r.CharacterSpots.Add(data.CustomSpawn);
                        }
                        if (data.HaveDeath)
                        {
                            r.CharacterSpots.Add(data.Death);
                        }
                        if (data.Home != Vector3.zero)
                        {
                            r.CharacterSpots.Add(data.Home);
                        }
                    }
                    // A map shorter than 8 bytes is treated as no map.
                    if (data.MapData == null || data.MapData.Length < 8)
                    {
                        continue;
                    }
                    try
                    {
                        r.MapCells += MarkExplored(r, data.MapData);
                        r.WithMap++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("Zone needs: " + name + " map unreadable: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                r.ExploreError = e.Message;
            }
            finally
            {
                r.ExploreDone = true;
            }
        }

        /// <summary>
        /// Reads a saved map. A leading int of 7 or more means the rest is a compressed package,
        /// followed by a size and size×size pixel bytes. Each non-zero pixel counts as explored and
        /// marks every zone its 12 m square touches. A size outside 16..4096 throws, which the
        /// caller logs. Returns the count of explored pixels.
        /// </summary>
        private static int MarkExplored(Analysis r, byte[] mapData)
        {
            ZPackage pkg = new ZPackage(mapData);
            if (pkg.ReadInt() >= 7)
            {
                pkg = pkg.ReadCompressedPackage();
            }
            int size = pkg.ReadInt();
            if (size < 16 || size > 4096)
            {
                throw new InvalidOperationException("odd map size " + size);
            }
            byte[] px = pkg.ReadByteArray(size * size);
            int explored = 0, half = size / 2;
            for (int row = 0; row < size; row++)
            {
                int at = row * size;
                // Rows run along z and columns along x, centred on the map's middle pixel.
                float wz = (row - half) * PixelSize;
                for (int col = 0; col < size; col++)
                {
                    if (px[at + col] == 0)
                    {
                        continue;
                    }
                    explored++;
                    float wx = (col - half) * PixelSize;
                    // The far edge is taken 0.01 m short so a pixel ending on a zone border stays
                    // in one zone. With size 2048, column 1024 gives wx 0 and only zone 0. Column
                    // 1026 gives wx 24, so floor(56/64) = 0 and floor(67.99/64) = 1, marking zones
                    // 0 and 1.
                    int zx0 = Mathf.FloorToInt((wx + 32f) / 64f);
                    int zx1 = Mathf.FloorToInt((wx + PixelSize - 0.01f + 32f) / 64f);
                    int zy0 = Mathf.FloorToInt((wz + 32f) / 64f);
                    int zy1 = Mathf.FloorToInt((wz + PixelSize - 0.01f + 32f) / 64f);
                    for (int zx = zx0; zx <= zx1; zx++)
                    {
                        for (int zy = zy0; zy <= zy1; zy++)
                        {
                            if (InGrid(zx, zy))
                            {
                                r.Explored[Idx(zx, zy)] = true;
                            }
                        }
                    }
                }
            }
            return explored;
        }

        /// <summary>
        /// True when any cell in the (2m+1)×(2m+1) square round x,y, itself included, is set; cells
        /// off the grid are ignored. With m = 1 it checks the 3×3 block.
        /// </summary>
        private static bool AnyAround(bool[] grid, int x, int y, int m)
        {
            for (int dx = -m; dx <= m; dx++)
            {
                for (int dy = -m; dy <= m; dy++)
                {
                    if (InGrid(x + dx, y + dy) && grid[Idx(x + dx, y + dy)])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The same square test on flags, but the centre cell is skipped, so a zone never counts as
        /// near itself.
        /// </summary>
        private static bool AnyAround(int[] grid, int flag, int x, int y, int m)
        {
            for (int dx = -m; dx <= m; dx++)
            {
                for (int dy = -m; dy <= m; dy++)
                {
                    if ((dx != 0 || dy != 0) && InGrid(x + dx, y + dy) && (grid[Idx(x + dx, y + dy)] & flag) != 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resumes at ClassifyAt over the generated snapshot. It adds Explored or NearExplored,
        /// then NearPlayerObjects when a neighbour within ObjectsMargin has player objects or wards
        /// and the zone itself has neither. A zone with no kept flag becomes a candidate and gets
        /// its biome sampled at the zone centre. Returns false once BudgetMs is spent, and true
        /// when all zones are done.
        /// </summary>
        private static bool Classify(Analysis r, Stopwatch sw)
        {
            List<Vector2s> all = r.Generated;
            int objectNeeds = (int) (Need.PlayerObjects | Need.Wards);
            while (r.ClassifyAt < all.Count)
            {
                Vector2s z = all[r.ClassifyAt++];
                if (!InGrid(z.x, z.y))
                {
                    continue;
                }
                int i = Idx(z.x, z.y);
                int need = r.Needs[i];
                if (r.Explored[i])
                {
                    need |= (int) Need.Explored;
                }
                else if (r.O.ExploredMargin > 0 && AnyAround(r.Explored, z.x, z.y, r.O.ExploredMargin))
                {
                    need |= (int) Need.NearExplored;
                }
                if (r.O.ObjectsMargin > 0 && (need & objectNeeds) == 0 && AnyAround(r.Needs, objectNeeds, z.x, z.y, r.O.ObjectsMargin))
                {
                    need |= (int) Need.NearPlayerObjects;
                }
                r.FinalNeeds[i] = need;
                // Every flag except Location and LocationEdge keeps a zone, and Location joins
                // only with KeepLocations. LocationEdge is added later, by Footprints.
                int kept = (int) (Need.Explored | Need.NearExplored | Need.Centre | Need.Camp | Need.Bandits |
                                  Need.Quest | Need.Puzzle | Need.Trader | Need.Dungeon | Need.Raid |
                                  Need.Battleground | Need.GuildHall | Need.Pvp | Need.SailRace | Need.WorldBoss |
                                  Need.CharacterSpot | Need.PlayerObjects | Need.NearPlayerObjects | Need.Terrain |
                                  Need.OurObjects | Need.HighLayer | Need.Items | Need.UnknownPrefab | Need.Loaded |
                                  Need.Resources | Need.Wards | Need.KeyLocation |
                                  (r.O.KeepLocations ? Need.Location : 0));
                if ((need & kept) == 0)
                {
                    r.Candidates.Add(z);
                    Vector3 zp = ZoneSystem.GetZonePos(z);
                    // Summary reads the biome of every candidate, so each candidate gets one here.
                    r.Biomes[z] = WorldGenerator.instance.GetBiome(zp.x, zp.z, 0.02f, false);
                }
                // ClassifyAt & 63 is 0 on every 64th zone, so the stopwatch is read only that
                // often.
                if ((r.ClassifyAt & 63) == 0 && sw.Elapsed.TotalMilliseconds > r.O.BudgetMs)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps each location's footprint whole. A group is the location's zone plus every grid
        /// zone that its exterior radius plus 8 m reaches. When only part of a group is candidate,
        /// all of its candidates are removed and flagged LocationEdge. Removals can split other
        /// groups, so this repeats until nothing changes, at most 50 passes. Always returns true.
        /// </summary>
        private static bool Footprints(Analysis r)
        {
            HashSet<Vector2s> candidates = new HashSet<Vector2s>(r.Candidates);
            List<List<Vector2s>> groups = new List<List<Vector2s>>();
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in ZoneSystem.instance.m_locationInstances)
            {
                if (!kv.Value.m_placed)
                {
                    continue;
                }
                // The default exterior radius of 32 m gives 40 m, so a location at a zone's centre
                // reaches the 3×3 zones round it.
                float radius = (kv.Value.m_location?.m_exteriorRadius ?? 32f) + 8f;
                Vector3 c = kv.Value.m_position;
                Vector2s min = ZoneSystem.GetZone(new Vector3(c.x - radius, 0f, c.z - radius));
                Vector2s max = ZoneSystem.GetZone(new Vector3(c.x + radius, 0f, c.z + radius));
                List<Vector2s> g = new List<Vector2s> {kv.Key};
                for (int zx = min.x; zx <= max.x; zx++)
                {
                    for (int zy = min.y; zy <= max.y; zy++)
                    {
                        if ((zx != kv.Key.x || zy != kv.Key.y) && InGrid(zx, zy))
                        {
                            g.Add(new Vector2s(zx, zy));
                        }
                    }
                }
                // A location inside a single zone is skipped, since that zone alone cannot be
                // split.
                if (g.Count > 1)
                {
                    groups.Add(g);
                }
            }
            bool changed;
            int passes = 0;
            do
            {
                changed = false;
                foreach (List<Vector2s> g in groups)
                {
                    // A group that is wholly candidate or wholly kept is already consistent and is
                    // left alone.
                    bool all = g.All(candidates.Contains);
                    bool any = g.Any(candidates.Contains);
                    if (all || !any)
                    {
                        continue;
                    }
                    foreach (Vector2s z in g)
                    {
                        if (candidates.Remove(z))
                        {
                            r.FinalNeeds[Idx(z.x, z.y)] |= (int) Need.LocationEdge;
                            changed = true;
                        }
                    }
                }
            }
            while (changed && ++passes < 50);
            // The list keeps its order; only the removed zones drop out.
            r.Candidates.RemoveAll(z => !candidates.Contains(z));
            return true;
        }

        /// <summary>
        /// Builds the report object. For each generated zone on the grid it sums ZDOs and owned
        /// objects, and for every flag set it counts the zone and its ZDOs under that flag's name.
        /// A zone with exactly one flag is also counted under aloneCauses. Candidates are then
        /// grouped by biome and by 1000 m ring from the origin. The csv is written along the way,
        /// and its path or a failure message goes in csv.
        /// </summary>
        private static object Summary(Analysis r)
        {
            HashSet<Vector2s> generated = new HashSet<Vector2s>(r.Generated);
            long total = 0, candZdos = 0, genZdos = 0, genZdosKept = 0, players = 0;
            int genKept = 0, genCand = 0;
            int maxDist = 32764;
            Dictionary<string, long[]> causes = new Dictionary<string, long[]>();
            Dictionary<string, long[]> alone = new Dictionary<string, long[]>();
            foreach (Vector2s z in r.Generated)
            {
                if (!InGrid(z.x, z.y))
                {
                    continue;
                }
                int i = Idx(z.x, z.y);
                int z0 = r.Zdos[i];
                int need = r.FinalNeeds[i];
                total += z0;
                players += r.Players[i];
                if ((need & (int) Need.Explored) == 0)
                {
                    genCand++;
                    genZdos += z0;
                    if ((need & maxDist) == 0)
                    {
                        genKept++;
                        genZdosKept += z0;
                    }
                }
                int causeCount = 0;
                string cause = null;
                // Enum.GetValues lists each flag once, with None skipped. cause ends as the last
                // flag found, which only matters when there was exactly one.
                foreach (Need n in Enum.GetValues(typeof(Need)))
                {
                    if (n == Need.None || (need & (int) n) == 0)
                    {
                        continue;
                    }
                    causeCount++;
                    cause = n.ToString();
                    if (!causes.TryGetValue(cause, out long[] c))
                    {
                        causes[cause] = c = new long[2];
                    }
                    c[0]++;
                    c[1] += z0;
                }
                if (causeCount == 1)
                {
                    if (!alone.TryGetValue(cause, out long[] one))
                    {
                        alone[cause] = one = new long[2];
                    }
                    one[0]++;
                    one[1] += z0;
                }
            }
            SortedDictionary<string, long[]> byBiome = new SortedDictionary<string, long[]>();
            SortedDictionary<int, long[]> byDistance = new SortedDictionary<int, long[]>();
            foreach (Vector2s z in r.Candidates)
            {
                int z0 = r.Zdos[Idx(z.x, z.y)];
                candZdos += z0;
                string biome = r.Biomes[z].ToString();
                if (!byBiome.TryGetValue(biome, out long[] b))
                {
                    byBiome[biome] = b = new long[2];
                }
                b[0]++;
                b[1] += z0;
                // A zone centre 2500 m from the origin falls in ring 2000.
                int ring = Mathf.FloorToInt(ZoneSystem.GetZonePos(z).magnitude / 1000f) * 1000;
                if (!byDistance.TryGetValue(ring, out long[] d))
                {
                    byDistance[ring] = d = new long[2];
                }
                d[0]++;
                d[1] += z0;
            }
            // Counts grid zones marked explored, which is not the same as the explored pixel
            // count.
            int explored = r.Explored.Count(e => e);
            string csv = WriteCsv(r);
            return new
            {
                world = ZNet.World?.m_name, options = r.O,
                generatedZones = r.TotalZdos, zdosOutsideGrid = r.Outside,
                generatedZonesToday = generated.Count, generatedZdos = total, playerObjects = players,
                locationInstances = ZoneSystem.instance.m_locationInstances.Count,
                locationInstancesPlaced = ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_placed),
                exploration = new {characters = r.Characters, deleted = r.Deleted, withMap = r.WithMap,
                    explorePixels = r.MapCells, zonesExplored = explored, error = r.ExploreError},
                futureWorld = new
                {
                    generatedZones = genCand, generatedZdos = genZdos,
                    keptAlone = new {generatedZones = genKept, generatedZdos = genZdosKept},
                },
                removable = new
                {
                    generatedZones = r.Candidates.Count, generatedZdos = candZdos,
                    percentOfGeneratedZdos = r.TotalZdos > 0 ? Math.Round(100d * candZdos / r.TotalZdos, 1) : 0d,
                },
                removableByBiome = Ranked(byBiome),
                removableByOriginDistance = Ranked(byDistance),
                causes = Ranked(causes),
                aloneCauses = Ranked(alone),
                systemZones = r.SystemZones, notReady = r.NotReady,
                timings = new {analysisSeconds = Math.Round(r.DoneAt - r.StartedAt, 1),
                    systemsMs = Math.Round(r.SystemsMs, 1), walkMs = Math.Round(r.WalkMs),
                    maxSliceMs = Math.Round(r.MaxSliceMs, 2), frames = r.Frames},
                csv, firstRemovable = r.Candidates.Take(20).Select(z => new {zx = z.x, zy = z.y,
                    zdos = r.Zdos[Idx(z.x, z.y)], biome = r.Biomes[z].ToString()}).ToArray(),
            };
        }

        /// <summary>
        /// Writes one row per generated grid zone to zone_needs_&lt;world&gt;.csv in the config
        /// folder, replacing any earlier file of that name. The world name keeps only letters,
        /// digits, '_' and '-'. Needs print as flag names joined by '|', or None. Returns the path,
        /// or "not written:" with the error message.
        /// </summary>
        private static string WriteCsv(Analysis r)
        {
            try
            {
                string safe = System.Text.RegularExpressions.Regex.Replace(ZNet.World?.m_name ?? "world", "[^A-Za-z0-9_\\-]", "_");
                string path = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "zone_needs_" + safe + ".csv");
                HashSet<Vector2s> removable = new HashSet<Vector2s>(r.Candidates);
                System.Text.StringBuilder csv = new System.Text.StringBuilder("zx,zy,x,z,distance,zdos,playerObjects,candidate,needs\n");
                foreach (Vector2s z in r.Generated)
                {
                    if (!InGrid(z.x, z.y))
                    {
                        continue;
                    }
                    int i = Idx(z.x, z.y);
                    Vector3 p = ZoneSystem.GetZonePos(z);
                    csv.Append(z.x).Append(',').Append(z.y).Append(',').Append((int) p.x).Append(',').Append((int) p.z)
                        .Append(',').Append((int) p.magnitude)
                        .Append(',').Append(r.Zdos[i]).Append(',').Append(r.Players[i]).Append(',')
                        .Append(removable.Contains(z) ? 1 : 0).Append(',')
                        .Append(((Need) r.FinalNeeds[i]).ToString().Replace(", ", "|")).Append('\n');
                }
                File.WriteAllText(path, csv.ToString());
                return path;
            }
            catch (Exception e)
            {
                return "not written: " + e.Message;
            }
        }

        /// <summary>
        /// State of one reset. Phase goes analysis, save, backup, destroy, save after, verify save,
        /// done, and AbortReset sets stopped. BackupDone is volatile because the backup thread sets
        /// it.
        /// </summary>
        private sealed class ResetRun
        {
            public Options O;
            public string Phase = "analysis";
            public string Error, BackupDir, WorldDir;
            public bool DryRun;
            public int MaxZones;
            public List<Vector2s> Zones;
            /// <summary>
            /// At is the next index into Zones and counts skipped zones too, while ZonesDone counts
            /// only the zones reset.
            /// </summary>
            public int At, ZonesDone, ZonesSkipped, LocationsUnplaced;
            public long ZdosRemoved;
            public float StartedAt, PhaseAt, LastLog;
            public bool SaveAsked;
            public volatile bool BackupDone;
            public string BackupError;
            public long BackupBytes;
            public int BackupFiles;
            /// <summary>
            /// Files of chunks left empty after the reset, deleted once the save after is written.
            /// </summary>
            public readonly List<string> EmptyChunkFiles = new List<string>();
            public double DestroyMs, MaxSliceMs;
            public object Analysis;
            public long ZdosBefore, ZdosAfter;
            public bool Force;
            public int RiskyZones;
            public int ChunksMarked, PlayerBlocksMarked;
        }

        /// <summary>
        /// _reset is the running reset and _lastReset the most recent finished or stopped one, kept
        /// for status. _dryKey and _dryAt record the last dry run's options and time; the start
        /// value of _dryAt fails the 24 h check until a dry run happens.
        /// </summary>
        private static ResetRun _reset, _lastReset;
        private static string _dryKey;
        private static float _dryAt = -1000000000f;
        private const float DryRunValid = 24 * 3600f;

        /// <summary>
        /// With a reset running, this returns its status, and empty args return instructions or the
        /// last status. When dryRun is missing or true, it runs or polls the analysis. A real run
        /// needs confirm equal to the world name, no refusal from RefuseReset, no analysis running
        /// and a dry run with the same Key within 24 h. It then starts a fresh analysis and returns
        /// the status.
        /// </summary>
        public static object Reset(JObject a)
        {
            if (_reset != null)
            {
                return ResetStatus(_reset);
            }
            if (a == null || a.Count == 0)
            {
                return _lastReset == null
                    ? (object) new {ready = true, how = "{dryRun: true} lists what a reset would do; " +
                        "{dryRun: false, confirm: \"<world>\"} does it in a maintenance window"}
                    : ResetStatus(_lastReset);
            }
            if (!Ready(e => throw new InvalidOperationException(e)))
            {
                return null;
            }
            Options o = Options.From(a);
            if ((bool?) a["dryRun"] != false)
            {
                object ans = Poll(a);
                // Only the very cached object counts as finished; a progress object, or a result
                // for other options, goes back as it is and records no dry run.
                if (_last?.Result == null || _last.O.Key != o.Key || ans != _last.Result)
                {
                    return ans;
                }
                _dryKey = o.Key;
                _dryAt = Time.realtimeSinceStartup;
                int risky = RiskyCount(_last);
                SaveIntegrity.AuditTool("zone_reset", ZNet.World?.m_name, "dry run",
                    _last.Candidates.Count + " zones, " + risky + " of them hold players' objects", true);
                // The sample holds at most 500 candidate zones as x,y pairs; the csv holds all of
                // them.
                return new
                {
                    objectRisk = new
                    {
                        zonesWithPlayerObjects = risky,
                        why = risky > 0
                            ? "a real run refuses these unless force: true (the objects themselves are never " +
                              "removed: wards, pieces with a creator, terrain edits are kept)"
                            : "none",
                    },
                    dryRun = true,
                    analysis = ans,
                    removable = new
                    {
                        generatedZones = _last.Candidates.Count,
                        generatedZdos = _last.Candidates.Sum(z => (long) _last.Zdos[Idx(z.x, z.y)]),
                    },
                    sample = _last.Candidates.Take(500).Select(z => new short[] {z.x, z.y}).ToArray(),
                    how = "every zone is in the csv; run {dryRun: false, confirm: \"<world>\"} in a maintenance window",
                };
            }
            string world = ZNet.World?.m_name;
            if ((string) a["confirm"] != world)
            {
                throw new ArgumentException("confirm must be the world's name (" + world + ")");
            }
            string busy = RefuseReset();
            if (busy != null)
            {
                throw new InvalidOperationException(busy);
            }
            if (_run != null)
            {
                throw new InvalidOperationException("an analysis is running; wait for it");
            }
            // The window is DryRunValid, 24 h. A different Key, such as another keepRadius, needs
            // its own dry run.
            if (_dryKey != o.Key || Time.realtimeSinceStartup - _dryAt > DryRunValid)
            {
                SaveIntegrity.AuditTool("zone_reset", world, "refused",
                    "no dry run with these options in the last 24 h (run {dryRun: true} first)", false);
                throw new InvalidOperationException("run the dry run first, with the same options " +
                    "({dryRun: true}, same keepRadius etc.): a real run needs one from the last 24 hours");
            }
            // MaxZones, clamped to 1..1,000,000, caps how many candidates the reset takes, in
            // candidate order.
            _reset = new ResetRun
            {
                Force = (bool?) a["force"] ?? false,
                O = o, DryRun = false, MaxZones = Mathf.Clamp((int?) a["maxZones"] ?? 1000000, 1, 1000000),
                StartedAt = Time.realtimeSinceStartup, PhaseAt = Time.realtimeSinceStartup,
                WorldDir = AdminApi.WorldDir(ZNet.World),
                ZdosBefore = ZDOMan.instance.NrOfObjects(),
            };
            // The run is cleared before throwing, so the next call does not find a reset running.
            if (string.IsNullOrEmpty(_reset.WorldDir) || !Directory.Exists(_reset.WorldDir))
            {
                _reset = null;
                throw new InvalidOperationException("the world's save folder is unknown");
            }
            // A fresh analysis, not the dry run's, decides the zones; TickReset waits for it in
            // the analysis phase.
            Begin(o);
            Plugin.Log.LogWarning("Zone reset: started on " + world + " (" + _reset.ZdosBefore + " objects); analysis first");
            SaveIntegrity.AuditTool("zone_reset", world, "started",
                "force=" + _reset.Force + ", maxZones " + _reset.MaxZones + ", " + _reset.ZdosBefore + " objects", true);
            return ResetStatus(_reset);
        }

        // Zones at risk: anything with an owner (a character's pieces, ships, beds), any ward, or terrain a
        // character edited. Resetting a zone where one of these stands would delete the player's work.
        private static int RiskyCount(Analysis a, List<Vector2s> zones = null)
        {
            // Without zones it counts over the analysis's candidates; zones off the grid are not
            // counted.
            int n = 0;
            foreach (Vector2s z in zones ?? a.Candidates)
            {
                if (!InGrid(z.x, z.y))
                {
                    continue;
                }
                int i = Idx(z.x, z.y);
                if (a.Players[i] > 0 || (a.FinalNeeds[i] & (int) (Need.PlayerObjects | Need.Wards | Need.Terrain)) != 0)
                {
                    n++;
                }
            }
            return n;
        }

        // What stops a reset: a living world (players connected, maintenance off, virtual players running, pre-gen writing the saves).
        private static string RefuseReset()
        {
            // The reasons are checked in this order, and the first one that applies is returned.
            if (ZNet.instance.GetPeers().Count > 0)
            {
                return ZNet.instance.GetPeers().Count + " player(s) connected: a reset runs only with nobody on";
            }
            if (!RealmRules.Maintenance.On)
            {
                return "maintenance is off: turn it on first (Admin API maintenance {on: true})";
            }
            if (ServerSimulation.VirtualPlayers.Count > 0)
            {
                return "virtual players are running";
            }
            if (WorldPregen.Running)
            {
                return "world pre-generation is running";
            }
            return null;
        }

        /// <summary>
        /// Does nothing without a running reset. Otherwise it records the reason, logs and audits
        /// the zones done so far, and moves the run to _lastReset.
        /// </summary>
        private static void AbortReset(string why)
        {
            if (_reset == null)
            {
                return;
            }
            _reset.Error = why;
            _reset.Phase = "stopped";
            Plugin.Log.LogWarning("Zone reset: stopped: " + why + " (" + _reset.ZonesDone + " zones, " + _reset.ZdosRemoved + " objects done)");
            SaveIntegrity.AuditTool("zone_reset", ZNet.World?.m_name, "stopped",
                why + " (" + _reset.ZonesDone + " zones, " + _reset.ZdosRemoved + " objects done)", false);
            _lastReset = _reset;
            _reset = null;
        }

        /// <summary>
        /// Advances the reset by at most one step per tick. Each waiting phase simply returns until
        /// its condition holds.
        /// </summary>
        private static void TickReset()
        {
            ResetRun r = _reset;
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                AbortReset("the world went away");
                return;
            }
            // Check again that nobody came on.
            string busy = r.Phase == "destroy" || r.Phase == "analysis" ? RefuseReset() : null;
            if (busy != null)
            {
                AbortReset(busy);
                // When some zones were already reset, the chunk list is pruned and the world saved
                // before leaving.
                if (r.ZonesDone > 0)
                {
                    SaveAfterReset(r);
                }
                return;
            }
            switch (r.Phase)
            {
                case "analysis":
                {
                    if (_run != null)
                    {
                        break;
                    }
                    // A missing result, or one for other options, means this run's analysis gave
                    // nothing, so the run stops.
                    if (_last?.Result == null || _last.O.Key != r.O.Key)
                    {
                        AbortReset("the analysis gave no result");
                        break;
                    }
                    r.Analysis = _last.Result;
                    // Takes the first MaxZones candidates in candidate order.
                    r.Zones = _last.Candidates.Take(r.MaxZones).ToList();
                    r.RiskyZones = RiskyCount(_last, r.Zones);
                    // Without force, any risky zone stops the whole run, not only that zone.
                    if (r.RiskyZones > 0 && !r.Force)
                    {
                        AbortReset(r.RiskyZones + " of the zones hold players' objects (wards, pieces, terrain edits): " +
                            "refused; run again with force: true to reset the rest (those objects are kept either way)");
                        break;
                    }
                    r.Phase = "save";
                    r.PhaseAt = Time.realtimeSinceStartup;
                    Plugin.Log.LogWarning("Zone reset: " + r.Zones.Count + " zones to reset; saving the world before the copy");
                    break;
                }
                case "save":
                {
                    // SaveAsked makes the save be requested once, and later ticks wait for it.
                    if (!r.SaveAsked)
                    {
                        r.SaveAsked = true;
                        ZNet.instance.Save(false, false, false);
                        r.PhaseAt = Time.realtimeSinceStartup;
                        break;
                    }
                    // ZNet.Save is async. Give it time to start and write before the backup copies the files.
                    if (ZNet.instance.IsSaving() || SpreadSave.Busy || Time.realtimeSinceStartup - r.PhaseAt < 3f)
                    {
                        break;
                    }
                    r.SaveAsked = false;
                    r.Phase = "backup";
                    // The backup folder sits beside the world folder and is named after it with a
                    // local timestamp.
                    string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    string from = r.WorldDir.TrimEnd('/', '\\');
                    r.BackupDir = from + "_backup_zonereset-" + stamp;
                    // The copy runs on its own thread, and the backup phase polls BackupDone.
                    new Thread(() => CopyBackup(r, from)) {IsBackground = true, Name = "ZoneReset.Backup"}.Start();
                    break;
                }
                case "backup":
                {
                    if (!r.BackupDone)
                    {
                        break;
                    }
                    // A failed backup stops the run before anything is destroyed.
                    if (r.BackupError != null)
                    {
                        AbortReset("no backup, nothing reset: " + r.BackupError);
                        break;
                    }
                    Plugin.Log.LogWarning("Zone reset: backup " + r.BackupDir + " (" + r.BackupFiles + " files, " +
                        (r.BackupBytes / 1048576d).ToString("0.0") + " MB); resetting zones");
                    r.Phase = "destroy";
                    r.PhaseAt = Time.realtimeSinceStartup;
                    break;
                }
                case "destroy":
                {
                    // No destruction happens while a save is writing.
                    if (ZNet.instance.IsSaving() || SpreadSave.Busy)
                    {
                        break;
                    }
                    DestroySlice(r);
                    // At reaches the end whether the zones were reset or skipped.
                    if (r.At >= r.Zones.Count)
                    {
                        r.Phase = "save after";
                        r.PhaseAt = Time.realtimeSinceStartup;
                    }
                    break;
                }
                case "save after":
                {
                    if (!r.SaveAsked)
                    {
                        r.SaveAsked = true;
                        SaveAfterReset(r);
                        r.PhaseAt = Time.realtimeSinceStartup;
                        break;
                    }
                    if (ZNet.instance.IsSaving() || SpreadSave.Busy || Time.realtimeSinceStartup - r.PhaseAt < 3f)
                    {
                        break;
                    }
                    // The save after the reset is written: delete the files of the chunks that were left empty.
                    foreach (string fn in r.EmptyChunkFiles)
                    {
                        // A file that cannot be deleted is left in place, and the others are still
                        // deleted.
                        try
                        {
                            string path = Path.Combine(r.WorldDir, fn);
                            if (File.Exists(path))
                            {
                                File.Delete(path);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    r.ZdosAfter = ZDOMan.instance.NrOfObjects();
                    // The return value is the number of blocks with players' objects marked for
                    // writing, which the status reports.
                    r.PlayerBlocksMarked = SaveIntegrity.ForceFullPlayerSave();
                    r.Phase = "verify save";
                    r.PhaseAt = Time.realtimeSinceStartup;
                    r.SaveAsked = false;
                    Plugin.Log.LogWarning("Zone reset: " + r.PlayerBlocksMarked + " blocks with players' objects are written again");
                    break;
                }
                case "verify save":
                {
                    // IsSaving can be false for a save that has not started yet: save once, then wait for it.
                    if (!r.SaveAsked)
                    {
                        r.SaveAsked = true;
                        ZNet.instance.Save(false, false, false);
                        r.PhaseAt = Time.realtimeSinceStartup;
                        break;
                    }
                    if (ZNet.instance.IsSaving() || SpreadSave.Busy || Time.realtimeSinceStartup - r.PhaseAt < 3f)
                    {
                        break;
                    }
                    r.Phase = "done";
                    Plugin.Log.LogWarning("Zone reset: done: " + r.ZonesDone + " zones (" + r.ZonesSkipped +
                        " skipped), " + r.ZdosRemoved + " objects removed, " + r.ZdosBefore + " -> " + r.ZdosAfter +
                        "; world saved; restart the server to give the memory back");
                    SaveIntegrity.AuditTool("zone_reset", ZNet.World?.m_name, "done", r.ZonesDone +
                        " zones reset, " + r.ZonesSkipped + " skipped, " + r.ZdosRemoved + " objects removed, " +
                        r.ChunksMarked + " zones marked, " + r.EmptyChunkFiles.Count + " empty chunks dropped, " +
                        r.PlayerBlocksMarked + " player blocks rewritten, backup " + r.BackupDir, true);

                    _lastReset = r;
                    _reset = null;
                    break;
                }
            }
        }

        // Takes every save chunk with nothing persistent left in it off the world's chunk list and notes its file
        // for deletion, then saves.
        private static void SaveAfterReset(ResetRun r)
        {
            try
            {
                ChunkSaveMapping mapping = ChunkMapping(ZDOMan.instance);
                List<ZDO>[] sectors = SectorLists(ZDOMan.instance);
                // Iterates a copy because entries are removed from Chunks inside the loop.
                foreach (KeyValuePair<ZoneSystem.ChunkIndex, ChunkSaveMapping.ChunkInfo> kv in mapping.Chunks.ToList())
                {
                    ZoneSystem.ChunkIndex ci = kv.Key;
                    // The zero chunk and the portal chunk always stay.
                    if (ci.m_chunkSize == 0 && (ci.Equals(ZoneSystem.ChunkZero) || ci.Equals(ZoneSystem.ChunkPortal)))
                    {
                        continue;
                    }
                    // The chunk number packs x in its low byte and y above it, in steps of 8
                    // sectors from -256, and the side is 8 sectors shifted left by m_chunkSize.
                    // With low byte 32, high byte 32 and size 0, the chunk covers sectors 0..7 on
                    // both axes.
                    int x0 = (ci.Chunk & 0xFF) * 8 - 256;
                    int y0 = (ci.Chunk >> 8) * 8 - 256;
                    int size = 8 << ci.m_chunkSize;
                    bool any = false;
                    // Stops at the first persistent ZDO; a chunk holding one stays on the list.
                    for (int y = y0; y < y0 + size && !any; y++)
                    {
                        for (int x = x0; x < x0 + size && !any; x++)
                        {
                            uint si = ZoneSystem.SectorToIndex(x, y).Sector;
                            List<ZDO> zs = si < sectors.Length ? sectors[si] : null;
                            if (zs == null)
                            {
                                continue;
                            }
                            if (zs.Any(z => z != null && z.Persistent))
                            {
                                any = true;
                            }
                        }
                    }
                    if (any)
                    {
                        continue;
                    }
                    string fn = mapping.GetChunkFilename(ci);
                    mapping.Chunks.Remove(ci);
                    if (!string.IsNullOrEmpty(fn))
                    {
                        r.EmptyChunkFiles.Add(fn);
                    }
                }
                if (r.EmptyChunkFiles.Count > 0)
                {
                    Plugin.Log.LogInfo("Zone reset: " + r.EmptyChunkFiles.Count + " save chunks are empty now and leave the chunk list");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Zone reset: the empty chunks could not be taken out of the chunk list: " + e);
            }
            // The save is requested even when pruning failed.
            ZNet.instance.Save(false, false, false);
        }

        /// <summary>
        /// Copies each file of the world folder, but not its subfolders, refusing to overwrite, and
        /// checks each copy's length against the source. An empty folder is an error. The .fwl and
        /// .db files beside the folder are copied too but not added to BackupBytes. Any exception
        /// becomes BackupError, and BackupDone is set in finally so the backup phase always moves
        /// on.
        /// </summary>
        private static void CopyBackup(ResetRun r, string from)
        {
            try
            {
                Directory.CreateDirectory(r.BackupDir);
                long bytes = 0;
                int files = 0;
                foreach (string f in Directory.GetFiles(from))
                {
                    string dst = Path.Combine(r.BackupDir, Path.GetFileName(f));
                    File.Copy(f, dst, false);
                    long size = new FileInfo(f).Length;
                    if (new FileInfo(dst).Length != size)
                    {
                        throw new IOException("copy of " + f + " is short");
                    }
                    bytes += size;
                    files++;
                }
                if (files == 0)
                {
                    throw new IOException("the save folder is empty");
                }
                // The world info lives next to the folder and restoring needs it.
                foreach (string ext in new[] {".fwl", ".db"})
                {
                    if (File.Exists(from + ext))
                    {
                        File.Copy(from + ext, r.BackupDir + ext, false);
                        files++;
                    }
                }
                r.BackupBytes = bytes;
                r.BackupFiles = files;
            }
            catch (Exception e)
            {
                r.BackupError = e.Message;
            }
            finally
            {
                r.BackupDone = true;
            }
        }

        // Destroys the objects of the next zones within the time budget, unplaces their locations and forgets the
        // zones as generated, so they generate again the next time they load.
        private static void DestroySlice(ResetRun r)
        {
            Stopwatch sw = Stopwatch.StartNew();
            ZoneSystem zs = ZoneSystem.instance;
            HashSet<Vector2s> generated = GeneratedZones(zs);
            System.Collections.IDictionary loaded = LoadedZones(zs);
            List<ZDO>[] sectors = SectorLists(ZDOMan.instance);
            Dictionary<ZDOID, long> dead = DeadZdos(ZDOMan.instance);
            Analysis an = _last;
            // Four times BudgetMs, which is 8 ms with the default of 2.
            double budget = r.O.BudgetMs * 4d;
            while (r.At < r.Zones.Count && sw.Elapsed.TotalMilliseconds < budget)
            {
                Vector2s z = r.Zones[r.At++];
                // A zone that is no longer generated, or is loaded right now, is skipped and
                // counted.
                if (!generated.Contains(z) || loaded.Contains(z))
                {
                    r.ZonesSkipped++;
                    continue;
                }
                // A ward protects part of the zone: skip it.
                Vector3 zp = ZoneSystem.GetZonePos(z);
                if (Territory.WardTerrain.AnyProtected(zp.x - 32f, zp.z - 32f, zp.x + 32f, zp.z + 32f))
                {
                    r.ZonesSkipped++;
                    continue;
                }
                uint si = ZoneSystem.SectorToIndex(z).Sector;
                List<ZDO> list = si < sectors.Length ? sectors[si] : null;
                // Doomed collects the zone's ZDOs first, so the sector list is not enumerated
                // while objects are destroyed.
                Doomed.Clear();
                bool keep = false;
                if (list != null)
                {
                    foreach (ZDO v in list)
                    {
                        // The filter keeps only ZDOs whose own sector is this zone.
                        if (v == null || v.GetSector() != z)
                        {
                            continue;
                        }
                        // One object that Removable refuses leaves the whole zone untouched,
                        // because the world may have changed since the analysis.
                        if (!Removable(an, v))
                        {
                            keep = true;
                            break;
                        }
                        Doomed.Add(v);
                    }
                }
                if (keep)
                {
                    r.ZonesSkipped++;
                    Plugin.Log.LogWarning("Zone reset: zone " + z.x + "," + z.y + " changed since the analysis (a kept object), skipped");
                    continue;
                }
                long sid = ZDOMan.GetSessionID();
                Action<ZDO> cb = ZDOMan.instance.m_onZDODestroyed;
                ZDOMan.instance.m_onZDODestroyed = null; // mods watch this event: do not fire it for every destroyed object
                try
                {
                    foreach (ZDO v in Doomed)
                    {
                        // Destroying the object is not enough: its ZDO is destroyed right away too.
                        ZDOID uid = v.m_uid;
                        WorldIndex.Forget(v);
                        ZNetView inst = ZNetScene.instance.FindInstance(v);
                        if (inst != null && inst)
                        {
                            ZNetScene.instance.Destroy(inst.gameObject);
                        }
                        v.SetOwner(sid);
                        OneArg[0] = uid;
                        HandleDestroyed.Invoke(ZDOMan.instance, OneArg);
                        // The ID is also taken off the dead list, when there is one.
                        dead?.Remove(uid);
                        r.ZdosRemoved++;
                    }
                }
                finally
                {
                    ZDOMan.instance.m_onZDODestroyed = cb;
                }
                Doomed.Clear();
                if (zs.m_locationInstances.TryGetValue(z, out ZoneSystem.LocationInstance li) && li.m_placed)
                {
                    li.m_placed = false; // placed again the next time the zone loads
                    zs.m_locationInstances[z] = li;
                    r.LocationsUnplaced++;
                }
                // Removing the zone from the generated set is what makes it generate again on its
                // next load. MarkZone is counted in ChunksMarked.
                generated.Remove(z);
                SaveIntegrity.MarkZone(z.x, z.y);
                r.ChunksMarked++;
                r.ZonesDone++;
            }
            double spent = sw.Elapsed.TotalMilliseconds;
            r.DestroyMs += spent;
            if (spent > r.MaxSliceMs)
            {
                r.MaxSliceMs = spent;
            }
            ServerPerf.Add("zoneReset", sw);
            // Logs at most every 10 s, and once at the end.
            if (Time.realtimeSinceStartup - r.LastLog > 10f || r.At >= r.Zones.Count)
            {
                r.LastLog = Time.realtimeSinceStartup;
                Plugin.Log.LogInfo("Zone reset: " + r.At + "/" + r.Zones.Count + " zones, " + r.ZdosRemoved + " objects removed, " + r.ZonesSkipped + " skipped");
            }
        }

        /// <summary>
        /// Shared buffers reused across DestroySlice calls; OneArg holds the single argument for
        /// the reflected HandleDestroyedZDO call.
        /// </summary>
        private static readonly List<ZDO> Doomed = new List<ZDO>();
        private static readonly object[] OneArg = new object[1];

        // Only what the zone generates again goes: objects with a creator, ghosts, ships, tombstones, items, wards,
        // terrain edits, beds, traders, unknown prefabs, tamed or our own creatures and key locations stay.
        private static bool Removable(Analysis a, ZDO z)
        {
            // Mirrors Visit's checks, so a zone the analysis passed fails here mainly when its
            // objects changed since.
            float y = z.GetPosition().y;
            if (y > 1000f || y < -1000f)
            {
                return false;
            }
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0L || Building.GhostBuild.IsGhost(z))
            {
                return false;
            }
            byte kind = KindOf(a, z.GetPrefab());
            switch (kind)
            {
                case KVehicle:
                case KTomb:
                case KItem:
                case KWard:
                case KTerrain:
                case KUnknown:
                case KBed:
                case KTrader:
                    return false;
                case KCreature:
                    if (z.GetBool(ZDOVars.s_tamed, false) || OrphanCleanup.Inspect(z, out _, out _) != null ||
                        PriorityContent.Is(z))
                    {
                        return false;
                    }
                    break;
                case KProxy:
                    // Location proxies are kept with KeepLocations, or when the zone's location is
                    // a key location.
                    if (a.O.KeepLocations)
                    {
                        return false;
                    }
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(z.GetSector(), out ZoneSystem.LocationInstance li) && KeyLocation(li.m_location))
                    {
                        return false;
                    }
                    break;
            }
            // Anything left goes unless it is priority content.
            return !PriorityContent.Is(z, false);
        }

        /// <summary>
        /// zonesDone is At, which includes skipped zones, while done counts reset zones only.
        /// analysis shows the analysis progress while the run waits for it.
        /// </summary>
        private static object ResetStatus(ResetRun r)
        {
            return new
            {
                phase = r.Phase, error = r.Error, running = _reset == r,
                zones = r.Zones?.Count ?? 0, zonesDone = r.At, done = r.ZonesDone, skipped = r.ZonesSkipped,
                locationsUnplaced = r.LocationsUnplaced, zdosRemoved = r.ZdosRemoved,
                zdosBefore = r.ZdosBefore, zdosAfter = r.ZdosAfter, zdosNow = ZDOMan.instance?.NrOfObjects() ?? 0,
                // Chunks with no objects left get their files removed and come off the world's chunk list after the save.
                emptyChunks = r.EmptyChunkFiles.Count,
                zonesWithPlayerObjects = r.RiskyZones,
                chunksMarked = r.ChunksMarked, playerBlocksWritten = r.PlayerBlocksMarked, force = r.Force,
                backup = r.BackupDir, backupFiles = r.BackupFiles, backupMb = Math.Round(r.BackupBytes / 1048576d, 1),
                destroySeconds = Math.Round(r.DestroyMs / 1000d, 1), maxSliceMs = Math.Round(r.MaxSliceMs, 1),
                elapsedMinutes = Math.Round((Time.realtimeSinceStartup - r.StartedAt) / 60f, 1),
                analysis = r.Phase == "analysis" ? Progress() : null,
            };
        }

        /// <summary>
        /// When the zone is not generated, spawns it through the reflected SpawnZone in ghost mode
        /// and destroys the root object handed back in the out argument. A false return means the
        /// terrain is not ready and the caller should ask again. An already generated zone is only
        /// reported. The location fields come from the zone's location instance, if there is one.
        /// </summary>
        public static object Regenerate(int x, int y)
        {
            Vector2s zone = new Vector2s(x, y);
            HashSet<Vector2s> generated = GeneratedZones(ZoneSystem.instance);
            bool was = generated.Contains(zone);
            int before = CountSector(zone);
            if (!was)
            {
                // Spawn the zone as a ghost: its objects are written, the root object it returns is destroyed.
                object[] pa = {zone, ZoneSystem.SpawnMode.Ghost, null};
                bool made = (bool) AccessTools.Method(typeof(ZoneSystem), "SpawnZone").Invoke(ZoneSystem.instance, pa);
                if (pa[2] is GameObject ghost)
                {
                    UnityEngine.Object.Destroy(ghost);
                }
                if (!made)
                {
                    return new {zone = new[] {x, y}, generated = false, reason = "terrain not ready yet: ask again"};
                }
            }
            ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li);
            return new
            {
                zone = new[] {x, y}, generatedBefore = was, generatedNow = generated.Contains(zone),
                zdosBefore = before, zdosNow = CountSector(zone),
                location = li.m_location?.m_prefabName, locationPlaced = li.m_placed,
            };
        }

        /// <summary>
        /// Reports whether the zone is generated, its ZDO count and its location, without changing
        /// anything.
        /// </summary>
        public static object ZoneInfo(int x, int y)
        {
            Vector2s zone = new Vector2s(x, y);
            ZoneSystem.instance.m_locationInstances.TryGetValue(zone, out ZoneSystem.LocationInstance li);
            return new
            {
                zone = new[] {x, y}, generated = GeneratedZones(ZoneSystem.instance).Contains(zone),
                zdos = CountSector(zone), location = li.m_location?.m_prefabName, locationPlaced = li.m_placed,
            };
        }

        /// <summary>
        /// Counts only ZDOs whose sector is this zone; a sector index past the array gives 0.
        /// </summary>
        private static int CountSector(Vector2s zone)
        {
            List<ZDO>[] sectors = SectorLists(ZDOMan.instance);
            uint si = ZoneSystem.SectorToIndex(zone).Sector;
            List<ZDO> list = si < sectors.Length ? sectors[si] : null;
            return list == null ? 0 : list.Count(z => z != null && z.GetSector() == zone);
        }

        // Collects garbage twice and measures both collections.
        public static object Heap()
        {
            Stopwatch sw = Stopwatch.StartNew();
            GC.Collect();
            double first = sw.Elapsed.TotalMilliseconds;
            // Finalizers run before the second collection, so it also frees what they released.
            GC.WaitForPendingFinalizers();
            sw.Restart();
            GC.Collect();
            double second = sw.Elapsed.TotalMilliseconds;
            return new {gcMs = Math.Round(first, 1), gcAgainMs = Math.Round(second, 1),
                totalMemoryMb = Math.Round(GC.GetTotalMemory(false) / 1048576d, 1),
                zdos = ZDOMan.instance?.NrOfObjects() ?? 0};
        }

        /// <summary>
        /// Orders entries by ZDO count, highest first. Each value array holds the zone count at 0
        /// and the ZDO count at 1.
        /// </summary>
        internal static object Ranked<TK>(IDictionary<TK, long[]> d) => d.OrderByDescending(kv => kv.Value[1])
            .Select(kv => new {kind = kv.Key.ToString(), generatedZones = kv.Value[0], zdos = kv.Value[1]}).ToArray();
    }
}
