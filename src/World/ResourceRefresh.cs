/*
 * Brings natural resources back on the server after players pick, chop or mine them, and adds new
 * ones to zones that hold fewer than their biome's targets. A destroy hook on ZDOMan turns each
 * destroyed natural object from the pickable, ore or regrow lists into an Entry, stored in Pending
 * by zone. Tick loads the world's saved entries and writes them back when changed. Every call it
 * counts one queued zone, noting picked pickables and part-mined veins and planning top-ups. Every
 * CheckEvery seconds it spawns or restores due entries near players, within a shared budget,
 * unpicks pickables whose wait is over, and queues stale zones. Players, Found and the ore budget
 * are static state that these passes share, and the public helpers at the end run the same steps
 * on demand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.Territory;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World
{
    // Picked stones, flints, branches, herbs and berries come back after minutes, and the
    // trees, logs, rocks and ore nodes that were chopped or mined down come back after hours,
    // near camps and in the open world. Part-mined veins are made whole after the ore wait.
    // Zones that are thinner than the configured targets are topped up with a few new spawns
    // a pass. The state lives in a file per world.
    public static class ResourceRefresh
    {
        /// <summary>
        /// One object waiting to come back, as written to the world's JSON file: where it stood,
        /// how it was turned and scaled, when it is due and how it returns.
        /// </summary>
        public class Entry
        {
            /// <summary>
            /// Set from the prefab object's name when the entry is made; Load and the lazy lookups
            /// in IsDue, TrySpawn and TryRestore rebuild Hash from it.
            /// </summary>
            public string P;
            /// <summary>
            /// The position as three separate floats, so the JSON holds plain numbers; Pos turns
            /// them back into a vector.
            /// </summary>
            public float X, Y, Z;
            /// <summary>
            /// Euler rotation in degrees and the object's scale; a scale of all zeros means none
            /// was saved, and Spawn then writes no scale.
            /// </summary>
            public float RX, RY, RZ, SX, SY, SZ;
            /// <summary>
            /// Server time in seconds (ZNet time) at which the entry may come back; for pickables
            /// near the starter camp IsDue can let it come back earlier.
            /// </summary>
            public double Due;
            /// <summary>
            /// Holds the int value of Kind, and ProcessZone and Status cast it back with (Kind).
            /// </summary>
            public int K;                     // Kind
            // the stable hash of a part-mined vein's saved health, taken when the vein is
            // noted: a vein whose health changed since then waits again before it is made whole
            public int H;
            /// <summary>
            /// Not saved: Load fills it from P, and code that finds it at 0 computes it from P
            /// before use.
            /// </summary>
            [JsonIgnore] public int Hash;
            /// <summary>
            /// Built fresh on every read, so changes to X, Y or Z show at once; Add takes the
            /// entry's zone from it.
            /// </summary>
            [JsonIgnore] public Vector3 Pos { get { return new Vector3(X, Y, Z); } }
        }

        /// <summary>
        /// Saved as ints inside Entry.K, so the order of these members decides how existing state
        /// files are read. Restore is the only kind that is not spawned: it rewrites the health of
        /// a vein that still stands.
        /// </summary>
        public enum Kind { Pickable, Regrow, TopUp, Ore, Restore }

        /// <summary>
        /// One prefab's minimum count per zone in a biome, parsed from the Targets setting.
        /// </summary>
        public class Target
        {
            public string Prefab;
            public int Hash;
            public int Count;
        }

        /// <summary>
        /// A prefab list resolved against the scene's prefab table and cached; Key and SceneCount
        /// decide whether a cached result still holds.
        /// </summary>
        public class Resolved
        {
            public string Key;
            /// <summary>
            /// How many named prefabs the scene had when this was resolved; a different count,
            /// including 0 before the scene exists, makes Resolve run again.
            /// </summary>
            public int SceneCount;
            /// <summary>
            /// Hashes is what destroyed objects are matched against; Names and Unmatched only feed
            /// the log line and ListInfo.
            /// </summary>
            public HashSet<int> Hashes = new HashSet<int>();
            public SortedSet<string> Names = new SortedSet<string>();
            public SortedSet<string> Unmatched = new SortedSet<string>();
        }

        /// <summary>
        /// Default for PickablePrefabs: pickables that Valheim destroys when picked, so they reach
        /// OnDestroyed and come back as Pickable entries.
        /// </summary>
        public const string PickDefault =
            "Pickable_Stone,Pickable_Flint,Pickable_Branch,Pickable_Branch_Snow," +
            "Pickable_StoneRock,Pickable_HardRockOffspring,Pickable_Tin," +
            "Pickable_BogIronOre,Pickable_Obsidian,Pickable_Meteorite," +
            "Pickable_SulfurRock,Pickable_Ashstone,Pickable_Charredskull," +
            "Pickable_Pot_Shard,Pickable_Snowball," +
            "Pickable_Mushroom_Magecap,Pickable_Mushroom_JotunPuffs," +
            "Pickable_Barley_Wild,Pickable_Flax_Wild," +
            "Pickable_SeedCarrot,Pickable_SeedTurnip,Pickable_SeedOnion," +
            "Pickable_SeedKale";

        public const string PickOld = "Pickable_Stone,Pickable_Flint,Pickable_Branch";

        /// <summary>
        /// Default for GatherPrefabs: these are hidden when picked, not destroyed, and are brought
        /// back by NotePicked and Unpick instead of by entries.
        /// </summary>
        public const string GatherDefault =
            "Pickable_Thistle,Pickable_Mushroom,Pickable_Mushroom_yellow," +
            "Pickable_Mushroom_blue,Pickable_Dandelion,RaspberryBush,BlueberryBush," +
            "CloudberryBush,LingonberryBush,Pickable_SmokePuff,Pickable_Fiddlehead," +
            "VineGreen,VineAsh,Pickable_RoyalJelly,Pickable_GlowWorm";

        /// <summary>
        /// Plain names match one prefab exactly, a name ending in * matches by prefix, and
        /// auto:trees is expanded by Resolve once the scene is loaded.
        /// </summary>
        private const string RegrowDefault =
            "Beech1,Beech_small1,Beech_small2,Birch1,Birch2,Birch1_aut,Birch2_aut,Oak1,FirTree," +
            "FirTree_small,FirTree_small_dead,Pinetree_01,SwampTree1,SwampTree2,YggaShoot*,FirTree_oldLog," +
            "Rock_3,Rock_4,rock4_forest,rock4_coast,auto:trees";

        /// <summary>
        /// Default for OrePrefabs, resolved the same way as the regrow list but with auto:veins and
        /// without the felled-log filter.
        /// </summary>
        private const string OreDefault =
            "rock4_copper,MineRock_Copper,minerock_copper,MineRock_Tin,minerock_tin," +
            "MineRock_Iron,minerock_iron,silvervein,MineRock_Obsidian,minerock_obsidian,mudpile," +
            "mudpile2,mudpile_old,flametal*,giant_*,auto:veins";

        /// <summary>
        /// Seconds of Time.time between full passes; counting of queued zones runs on every Tick
        /// call regardless.
        /// </summary>
        const float CheckEvery = 5f;
        const int ActiveRadius = 2;       // zones around players that are handled
        /// <summary>
        /// The number of entries that may come back in one full pass, shared by all active zones;
        /// dropped entries do not use it up.
        /// </summary>
        const int MaxSpawnsPerTick = 40;
        /// <summary>
        /// How many stale zones one full pass may queue for counting.
        /// </summary>
        const int MaxEvalsPerTick = 6;
        const int MaxTopUpPerEval = 3;    // one zone is never dumped full in a single pass
        /// <summary>
        /// Add refuses new entries once this many are pending.
        /// </summary>
        const int MaxPending = 100000;
        /// <summary>
        /// Anything above this height is treated as not being open ground: it is not noted, not
        /// counted as a player near the start area and not used for active zones.
        /// </summary>
        const float InteriorHeight = 1000f;
        /// <summary>
        /// A wild spawn waits while a player is closer than this horizontally; it is also the
        /// default player count for the start area's full speedup and the smallest radius a
        /// location is given.
        /// </summary>
        const float PlayerKeepAway = 10f;
        /// <summary>
        /// A tree, log, rock or ore node is dropped when something players built stands closer than
        /// this.
        /// </summary>
        const float BuiltKeepAway = 12f;
        /// <summary>
        /// The radius of a camp that has no built layout and is not a town, and the distance beyond
        /// which TrySpawn ignores nearby objects.
        /// </summary>
        const float WardRadius = 32f;
        /// <summary>
        /// Two objects of one prefab closer than this horizontally are taken as the same object.
        /// </summary>
        const float SameSpot = 0.25f;

        /// <summary>
        /// Pending entries grouped by zone, so a pass only looks at zones near players; RemoveEntry
        /// drops a zone's list once it is empty, and _count mirrors the total.
        /// </summary>
        static readonly Dictionary<Vector2s, List<Entry>> Pending =
            new Dictionary<Vector2s, List<Entry>>();
        /// <summary>
        /// Server time at which each zone was last queued or counted; it orders the zones for
        /// counting and throttles them to ZoneCheckMinutes.
        /// </summary>
        static readonly Dictionary<Vector2s, double> LastEval = new Dictionary<Vector2s, double>();
        /// <summary>
        /// How many times each zone has been topped up; the number is mixed into TopUp's random
        /// seed.
        /// </summary>
        static readonly Dictionary<Vector2s, int> EvalCounter = new Dictionary<Vector2s, int>();
        /// <summary>
        /// ZDOs this code removes itself; OnDestroyed consumes each id once and notes nothing for
        /// it.
        /// </summary>
        static readonly HashSet<ZDOID> Ignored = new HashSet<ZDOID>();
        /// <summary>
        /// A scratch list filled by Around and returned to callers, so anyone who calls Around
        /// again while still reading it must copy it first.
        /// </summary>
        static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// Reference positions of the ready peers, refreshed by ActiveZones; the player checks in
        /// TrySpawn, GuardGround, StartPlayers and SetUnpicked all read this list.
        /// </summary>
        static readonly List<Vector3> Players = new List<Vector3>();

        /// <summary>
        /// For each picked pickable being tracked, the server time its wait counts from. Not saved:
        /// Load clears it, and NotePicked finds picked objects again using their saved pick time.
        /// </summary>
        static readonly Dictionary<ZDOID, double> PickedSince = new Dictionary<ZDOID, double>();
        /// <summary>
        /// Zones with at least one tracked picked pickable; Unpick removes a zone once nothing in
        /// it is still waiting.
        /// </summary>
        static readonly HashSet<Vector2s> PickedZones = new HashSet<Vector2s>();

        /// <summary>
        /// ZoneSystem's private set of generated zones, read through a Harmony field reference;
        /// TopUp leaves zones outside it alone.
        /// </summary>
        static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _startRadius, _startMaxSpeedup, _startFullAt, _startFloorMinutes;
        static ConfigEntry<float> _pickMinutes, _regrowMinutes, _regrowNearCamps;
        // mined-out nodes and part-mined veins, and trees, logs and rocks away from camps
        static ConfigEntry<float> _oreMinutes, _wildMinutes;
        /// <summary>
        /// _campBoost raises the top-up targets near camps, and _zoneCheckMinutes throttles how
        /// often a zone is counted.
        /// </summary>
        static ConfigEntry<float> _campBoost, _campBoostRadius, _zoneCheckMinutes;
        static ConfigEntry<float> _gatherMinutes;
        /// <summary>
        /// The pickable and gatherable hashes together; PickSet rebuilds it whenever either config
        /// string changes.
        /// </summary>
        static HashSet<int> _pickSet = new HashSet<int>();
        static ConfigEntry<string> _pickPrefabs, _gatherPrefabs, _regrowPrefabs, _targets, _orePrefabs;
        /// <summary>
        /// The parsed Targets setting, rebuilt only when the raw string differs from _targetsKey.
        /// </summary>
        static Dictionary<Heightmap.Biome, List<Target>> _targetMap =
            new Dictionary<Heightmap.Biome, List<Target>>();
        /// <summary>
        /// Per prefab hash, whether it is a stump; filled by IsStump.
        /// </summary>
        static readonly Dictionary<int, bool> Stumps = new Dictionary<int, bool>();
        static HashSet<int> _gatherSet = new HashSet<int>();

        /// <summary>
        /// ZNetScene's private name-hash to prefab table, read through a Harmony field reference;
        /// Resolve scans its values and uses its count as the cache key.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
        /// <summary>
        /// List strings already logged by Resolve, so each distinct list is logged once.
        /// </summary>
        static readonly HashSet<string> LoggedLists = new HashSet<string>();
        // the zones near players that are due for a count, handled one per tick
        static readonly Queue<Vector2s> EvalQueue = new Queue<Vector2s>();

        /// <summary>
        /// The ZDOMan the destroy handler was added to; when ZDOMan.instance is a different object,
        /// Tick adds the handler to the new one.
        /// </summary>
        static ZDOMan _hookedOn;
        /// <summary>
        /// The world whose state is loaded; a different world name in Tick loads that world's file
        /// and drops what was held.
        /// </summary>
        static string _world;
        static float _next;
        /// <summary>
        /// Time.time before which no save runs, so saves are at least 30 seconds apart.
        /// </summary>
        static float _nextSave;
        /// <summary>
        /// Set by every change to the entries, cleared when a save starts or right after a load.
        /// </summary>
        static bool _dirty;
        /// <summary>
        /// Keeps the full-list warning to a single log line.
        /// </summary>
        static bool _warnedFull;
        /// <summary>
        /// Per prefab hash, the unscaled horizontal half-size found by FootprintOf.
        /// </summary>
        static readonly Dictionary<int, float> Footprints = new Dictionary<int, float>();
        static readonly Dictionary<int, bool> Rock5Memo = new Dictionary<int, bool>();
        /// <summary>
        /// Held by the background save task, so two saves never write the file at the same moment.
        /// </summary>
        static readonly object SaveLock = new object();
        /// <summary>
        /// Total entries across all Pending lists, kept in step by Add and RemoveEntry.
        /// </summary>
        static int _count;
        static double _lastTickMs;

        /// <summary>
        /// Running totals since start, reported by Status.
        /// </summary>
        static int _spawnedTotal, _recordedTotal, _droppedTotal, _unpickedTotal;

        /// <summary>
        /// When set, this wait in minutes replaces both PickableRespawnMinutes and
        /// GatherRespawnMinutes.
        /// </summary>
        public static System.Nullable<float> PickMinutesOverride;

        public static System.Nullable<float> RegrowMinutesOverride;

        /// <summary>
        /// When set, multiplies the top-up targets in TargetScale in place of 1.
        /// </summary>
        public static System.Nullable<float> TargetScaleOverride;

        public static System.Nullable<float> OreMinutesOverride;

        /// <summary>
        /// When set, replaces the counted number of players near the starter camp in
        /// StartAreaFactor.
        /// </summary>
        public static System.Nullable<int> StartPlayersOverride;

        /// <summary>
        /// The starter camp's position once found; while no camp with that id exists, every call
        /// searches Camps.All again.
        /// </summary>
        static System.Nullable<Vector3> _startCamp;

        /// <summary>
        /// The two config strings, joined, that the current pick and gather sets were built from.
        /// </summary>
        static string _pickKey;

        static string _targetsKey;

        static Resolved _regrowRes;

        static Resolved _oreRes;

        /// <summary>
        /// Ore spawns plus vein restores allowed in one pass; further ones return "wait" and are
        /// tried on a later pass.
        /// </summary>
        const int MaxOrePerTick = 8;

        const float BuiltNearGround = 12f;

        // ore spawns and vein restores in the current pass: capped so one tick never does a
        // whole area's worth of terrain work at once
        static int _oreOps;
        /// <summary>
        /// Terrain height and paint edits made by TerrainRestore, and veins made whole, reported by
        /// Status.
        /// </summary>
        static int _groundRestored, _veinsRestored;

        /// <summary>
        /// Registers every setting through ServerConfig.Bind; until this runs, the properties below
        /// fall back to the same numbers as the defaults given here.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Resources", "Enabled", true,
                "Picked stone, flint and branches come back, trees and rocks near camps regrow, " +
                "thin zones are topped up");
            _pickMinutes = ServerConfig.Bind(config, "Resources", "PickableRespawnMinutes", 30f,
                "Minutes before a picked stone, flint or branch (PickablePrefabs) is back on its " +
                "spot");
            _pickPrefabs = ServerConfig.Bind(config, "Resources", "PickablePrefabs", PickDefault,
                "Wild pickables that Valheim destroys when picked (its respawn time is 0) and " +
                "that come back after PickableRespawnMinutes (prefab names, comma separated): " +
                "loose stone, flint and branches, bog iron, tin and obsidian lumps, Mistlands " +
                "mushrooms, wild barley and flax, wild crop seeds");
            _gatherPrefabs = ServerConfig.Bind(config, "Resources", "GatherPrefabs", GatherDefault,
                "Wild herbs, berries and mushrooms that Valheim hides when picked and brings back " +
                "only after 4 to 5 hours: they come back after GatherRespawnMinutes instead " +
                "(prefab names, comma separated; never inside a location, which keeps Valheim's own " +
                "timer and resets)");
            _gatherMinutes = ServerConfig.Bind(config, "Resources", "GatherRespawnMinutes", 60f,
                "Minutes before a picked herb, berry or mushroom (GatherPrefabs) is back (0 = " +
                "Valheim's own timer)");
            _regrowMinutes = ServerConfig.Bind(config, "Resources", "RegrowMinutes", 180f,
                "Minutes before a chopped tree, a fallen log or a mined rock near a camp " +
                "(RegrowPrefabs) grows back");
            _regrowPrefabs = ServerConfig.Bind(config, "Resources", "RegrowPrefabs", RegrowDefault,
                "Trees, logs and rocks that grow back after RegrowMinutes near camps and " +
                "WildRegrowMinutes elsewhere (prefab names, comma separated; NAME* matches a prefix, " +
                "auto:trees every tree and log of the game)");
            // Moves a RegrowPrefabs value that still equals the earlier default list to the
            // current default, leaving any hand-edited list as it is.
            Migrate(_regrowPrefabs,
                "Beech1,Beech_small1,Beech_small2,Birch1,Birch2,Oak1,FirTree,FirTree_small," +
                "Pinetree_01,FirTree_oldLog,Rock_3,Rock_4,rock4_forest");
            _regrowNearCamps = ServerConfig.Bind(config, "Resources", "RegrowNearCamps", 500f,
                "Trees, logs and rocks within this many metres of a camp grow back after " +
                "RegrowMinutes (0 = everywhere that way)");
            _wildMinutes = ServerConfig.Bind(config, "Resources", "WildRegrowMinutes", 720f,
                "Minutes before a tree, log or rock farther than RegrowNearCamps from every camp " +
                "grows back (0 = never; never inside a ward or next to a building)");
            _oreMinutes = ServerConfig.Bind(config, "Resources", "OreRegrowMinutes", 360f,
                "Minutes before a mined-out ore node (OrePrefabs) is back, anywhere in the open " +
                "world, and a part-mined vein left alone that long is whole again; the pits dug " +
                "around it are filled in (0 = never)");
            _orePrefabs = ServerConfig.Bind(config, "Resources", "OrePrefabs", OreDefault,
                "Ore nodes and mineable rocks that come back (prefab names, comma separated; " +
                "NAME* matches a prefix among the game's mineable prefabs, auto:veins every " +
                "MineRock and MineRock5 of the game)");
            _targets = ServerConfig.Bind(config, "Resources", "Targets",
                "Meadows: Pickable_Stone=8, Pickable_Branch=6, Pickable_Flint=3; " +
                "BlackForest: Pickable_Stone=8, Pickable_Branch=6, Pickable_Flint=2",
                "Fewest of each per zone (64 x 64 m) by biome; a zone with fewer is topped up a few " +
                "at a time, after PickableRespawnMinutes (empty = no top-up)");
            _campBoost = ServerConfig.Bind(config, "Resources", "CampBoost", 1.5f,
                "Targets are multiplied by this within CampBoostRadius of a camp (where most " +
                "players gather)");
            _campBoostRadius = ServerConfig.Bind(config, "Resources", "CampBoostRadius", 300f,
                "See CampBoost (metres)");
            _zoneCheckMinutes = ServerConfig.Bind(config, "Resources", "ZoneCheckMinutes", 5f,
                "A zone near players is counted against Targets at most this often");
            _startRadius = ServerConfig.Bind(config, "Resources", "StartAreaRadius", 500f,
                "Within this many metres of the realm's starter camp (the Meadows Camp) picked " +
                "stone, flint, branches, berries, mushrooms and herbs come back faster the more " +
                "players are there (0 = off)");
            _startMaxSpeedup = ServerConfig.Bind(config, "Resources", "StartAreaMaxSpeedup", 4f,
                "The most the start area's respawn waits are divided by (1 = off; the cap that " +
                "keeps it from being farmed)");
            _startFullAt = ServerConfig.Bind(config, "Resources", "StartAreaPlayersForMax",
                PlayerKeepAway,
                "Players within StartAreaRadius of the starter camp that give the full " +
                "StartAreaMaxSpeedup (one player alone = normal pace, in between it grows " +
                "evenly)");
            _startFloorMinutes = ServerConfig.Bind(config, "Resources", "StartAreaMinMinutes", 5f,
                "A pickable of the start area never waits less than this many minutes (or its " +
                "normal wait when that is shorter)");
        }

        // an entry still holding an old default gets the new one
        static void Migrate(ConfigEntry<string> entry, string oldDefault)
        {
            // An exact string comparison: a value that differs from the old default in any
            // character, spaces included, counts as hand-edited and is kept.
            if (entry != null && entry.Value == oldDefault)
            {
                entry.Value = (string)entry.DefaultValue;
            }
        }

        public static bool Enabled
        {
            // Before Bind has run the feature counts as on.
            get { return _enabled == null || _enabled.Value; }
        }

        public static float PickMinutes
        {
            // The override wins, then the setting, then the 30-minute default used before Bind.
            get { return PickMinutesOverride ?? (_pickMinutes != null ? _pickMinutes.Value : 30f); }
        }

        public static float RegrowMinutes
        {
            get
            {
                return RegrowMinutesOverride ?? (_regrowMinutes != null ? _regrowMinutes.Value : 180f);
            }
        }

        public static float OreMinutes
        {
            get { return OreMinutesOverride ?? (_oreMinutes != null ? _oreMinutes.Value : 360f); }
        }

        public static float WildMinutes
        {
            get { return _wildMinutes != null ? _wildMinutes.Value : 720f; }
        }

        /// <summary>
        /// The position of the camp whose Id is "starter", or null when there is none.
        /// </summary>
        public static Vector3? StarterCamp()
        {
            if (_startCamp.HasValue)
            {
                return _startCamp;
            }
            foreach (var camp in Camps.All)
            {
                if (camp.Id == "starter")
                {
                    _startCamp = camp.Position;
                    break;
                }
            }
            return _startCamp;
        }

        // Near the starter camp the pickables' waits are divided by a factor that grows with
        // the players there: one player alone gets the normal pace, StartAreaPlayersForMax
        // players get StartAreaMaxSpeedup, the cap.
        public static float StartAreaFactor(Vector3 p)
        {
            float radius = _startRadius != null ? _startRadius.Value : 500f;
            float max = _startMaxSpeedup != null ? _startMaxSpeedup.Value : 4f;
            // A radius of 0 or a maximum of 1 or less turns the speedup off.
            if (radius <= 0f || max <= 1f)
            {
                return 1f;
            }
            var camp = StarterCamp();
            if (!camp.HasValue || Utils.DistanceXZ(camp.Value, p) > radius)
            {
                return 1f;
            }
            // Players are counted from the Players list as of the last ActiveZones call.
            int n = StartPlayersOverride ?? StartPlayers(camp.Value, radius);
            // Kept at 2 or more so the division below never has a zero or negative divisor.
            float full = Mathf.Max(2f, _startFullAt != null ? _startFullAt.Value : PlayerKeepAway);
            // With full = 10 and max = 4: one player gives f = 0 and a factor of 1; four players
            // give 3/9 and a factor of 2; ten or more give f = 1 and a factor of 4. No players
            // gives -1/9, which Clamp01 raises to 0.
            float f = Mathf.Clamp01((n - 1) / (full - 1f));
            return Mathf.Clamp(1f + f * (max - 1f), 1f, max);
        }

        static int StartPlayers(Vector3 camp, float radius)
        {
            int n = 0;
            foreach (var p in Players)
            {
                if (Utils.DistanceXZ(p, camp) <= radius && p.y <= InteriorHeight)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Shortens a pickable's wait near the starter camp by StartAreaFactor, without going below
        /// the StartAreaMinMinutes floor or above the normal wait.
        /// </summary>
        public static double StartAreaWait(Vector3 p, double seconds)
        {
            float f = StartAreaFactor(p);
            if (f <= 1f)
            {
                return seconds;
            }
            // The floor is the shorter of the normal wait and StartAreaMinMinutes. With a
            // 30-minute wait and a factor of 4: 1800 / 4 = 450 s, above the 300 s floor, so 450 s.
            // With a 6-minute wait: 360 / 4 = 90 s, raised to 300 s. With a 3-minute wait the
            // floor is 180 s, so nothing is shortened.
            double min = Math.Min(seconds,
                Math.Max(0f, _startFloorMinutes != null ? _startFloorMinutes.Value : 5f) * 60d);
            return Math.Max(seconds / f, min);
        }

        /// <summary>
        /// Due holds the full wait from when the entry was made. For pickables the start time is
        /// worked back as Due minus the current normal wait and compared with that start plus the
        /// shortened wait: a 1800 s wait at factor 4 is due 450 s after the pick. Other kinds wait
        /// for Due itself.
        /// </summary>
        static bool IsDue(Entry e, double now)
        {
            if (e.Due <= now)
            {
                return true;
            }
            if (e.K != (int)Kind.Pickable)
            {
                return false;
            }
            if (e.Hash == 0)
            {
                e.Hash = e.P.GetStableHashCode();
            }
            double due = WaitMinutes(e.Hash) * 60d;
            // A wait of zero or less allows no early return; such an entry comes back only when
            // its stored Due passes.
            if (due <= 0d)
            {
                return false;
            }
            return now >= e.Due - due + StartAreaWait(e.Pos, due);
        }

        /// <summary>
        /// Splits on commas, trims, drops empty items and hashes each exact name with Valheim's
        /// stable hash, so names must match in case and spelling.
        /// </summary>
        static HashSet<int> ParseSet(string list)
        {
            return new HashSet<int>((list ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => s.GetStableHashCode()));
        }

        // pickables and gatherables as one set; the gatherables are also kept apart for
        // their own wait
        public static HashSet<int> PickSet()
        {
            // Joining both strings means a change to either one rebuilds both sets.
            string key = (_pickPrefabs != null ? _pickPrefabs.Value : "") + "|" +
                         (_gatherPrefabs != null ? _gatherPrefabs.Value : "");
            if (key != _pickKey)
            {
                _pickKey = key;
                _pickSet = ParseSet(_pickPrefabs != null ? _pickPrefabs.Value : "");
                _gatherSet = ParseSet(_gatherPrefabs != null ? _gatherPrefabs.Value : "");
                // The gather set is parsed on its own first, so WaitMinutes can still tell
                // gatherables apart after the union.
                _pickSet.UnionWith(_gatherSet);
            }
            return _pickSet;
        }

        // What a pickable of this prefab waits for before it comes back.
        public static double WaitMinutes(int prefab)
        {
            // Called only so that _gatherSet matches the current config before it is read.
            PickSet();
            // The override replaces the wait for gatherables as well as pickables.
            if (PickMinutesOverride.HasValue)
            {
                return PickMinutesOverride.Value;
            }
            if (!_gatherSet.Contains(prefab))
            {
                return PickMinutes;
            }
            var m = _gatherMinutes;
            return m != null ? m.Value : 60f;
        }

        /// <summary>
        /// The regrow list's hashes, resolved through the cached _regrowRes.
        /// </summary>
        public static HashSet<int> RegrowSet()
        {
            return Resolve(_regrowPrefabs != null ? _regrowPrefabs.Value : "", false,
                ref _regrowRes).Hashes;
        }

        public static HashSet<int> OreSet()
        {
            return Resolve(_orePrefabs != null ? _orePrefabs.Value : "", true, ref _oreRes).Hashes;
        }

        /// <summary>
        /// Turns a comma-separated list into prefab hashes. The cached result is reused while both
        /// the list text and the scene's prefab count are unchanged. Exact names are hashed as
        /// written; NAME* and auto: entries are expanded against the scene's networked prefabs,
        /// leaving out build pieces, creatures and debris.
        /// </summary>
        public static Resolved Resolve(string list, bool ore, ref Resolved cache)
        {
            // Zero while there is no scene or no prefab table, which also makes the cache miss
            // once the scene appears.
            int scene = ZNetScene.instance != null && NamedPrefabs(ZNetScene.instance) != null
                ? NamedPrefabs(ZNetScene.instance).Count : 0;
            if (cache != null && cache.Key == list && cache.SceneCount == scene)
            {
                return cache;
            }
            var fresh = new Resolved { Key = list, SceneCount = scene };
            var all = scene > 0 ? NamedPrefabs(ZNetScene.instance) : null;
            // Only the regrow list needs the felled-log names; the ore list does not leave them
            // out.
            var felled = all != null && !ore ? FelledLogs(all) : null;
            foreach (string raw in (list ?? "").Split(','))
            {
                string item = raw.Trim();
                if (item.Length == 0)
                {
                    continue;
                }
                // before the world is up there is nothing to match: keep what was configured
                if (all == null)
                {
                    // Without a scene every item is hashed as written, so exact names still match
                    // destroyed objects; the result is replaced once the scene count changes.
                    fresh.Hashes.Add(item.GetStableHashCode());
                    continue;
                }
                if (item.Equals("auto:trees", StringComparison.OrdinalIgnoreCase) ||
                    item.Equals("auto:veins", StringComparison.OrdinalIgnoreCase))
                {
                    // Which expansion is wanted is read from the suffix: "trees" gives trees and
                    // logs, anything else gives veins.
                    bool trees = item.EndsWith("trees", StringComparison.OrdinalIgnoreCase);
                    foreach (var o in all.Values)
                    {
                        // build pieces and creatures are never regrown
                        if (o == null || o.GetComponent<ZNetView>() == null ||
                            o.GetComponent<Piece>() != null || o.GetComponent<Character>() != null)
                        {
                            continue;
                        }
                        bool isTree = o.GetComponent<TreeBase>() != null ||
                                      o.GetComponent<TreeLog>() != null;
                        bool isVein = o.GetComponent<MineRock5>() != null ||
                                      o.GetComponent<MineRock>() != null;
                        // Trees take any TreeBase or TreeLog prefab that no tree or log drops when
                        // it falls; veins take any MineRock or MineRock5 prefab whose name does
                        // not look like debris.
                        if (trees ? isTree && (felled == null || !felled.Contains(o.name))
                                  : isVein && !Debris(o.name))
                        {
                            fresh.Hashes.Add(o.name.GetStableHashCode());
                            fresh.Names.Add(o.name);
                        }
                    }
                }
                else if (item.EndsWith("*"))
                {
                    // The prefix is compared ignoring case, so "giant_*" also matches "Giant_...".
                    string prefix = item.Substring(0, item.Length - 1);
                    bool any = false;
                    foreach (var o in all.Values)
                    {
                        // items, pickables and debris may share a prefix with the nodes
                        // themselves and would come back as nodes
                        if (o == null || !o.name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                            o.GetComponent<ZNetView>() == null ||
                            o.GetComponent<Piece>() != null || o.GetComponent<Character>() != null ||
                            o.GetComponent<ItemDrop>() != null || o.GetComponent<Pickable>() != null ||
                            Debris(o.name))
                        {
                            continue;
                        }
                        // what a felled tree leaves behind is not a tree of its own
                        if (felled != null && felled.Contains(o.name))
                        {
                            continue;
                        }
                        // anything in the prefab that chops or mines is the point
                        if (o.GetComponent<MineRock5>() != null || o.GetComponent<MineRock>() != null
                            || o.GetComponent<Destructible>() != null
                            || (!ore && (o.GetComponent<TreeBase>() != null
                                         || o.GetComponent<TreeLog>() != null)))
                        {
                            fresh.Hashes.Add(o.name.GetStableHashCode());
                            fresh.Names.Add(o.name);
                            any = true;
                        }
                    }
                    // A prefix that matched nothing is listed as not in this game.
                    if (!any)
                    {
                        fresh.Unmatched.Add(item);
                    }
                }
                else
                {
                    // Exact names are hashed even when the scene has no such prefab; they are only
                    // reported as unmatched.
                    fresh.Hashes.Add(item.GetStableHashCode());
                    if (all.ContainsKey(item.GetStableHashCode()))
                    {
                        fresh.Names.Add(item);
                    }
                    else
                    {
                        fresh.Unmatched.Add(item);
                    }
                }
            }
            // Logged once per distinct list text, and only once the scene exists, so a list
            // resolved before world start is not logged as all unmatched.
            if (all != null && LoggedLists.Add((ore ? "ore|" : "regrow|") + list))
            {
                Plugin.Log.LogInfo((ore ? "Resources: OrePrefabs" : "Resources: RegrowPrefabs") +
                    " resolved to " + fresh.Names.Count + " prefabs" +
                    (fresh.Unmatched.Count > 0
                        ? "; not in this game: " + string.Join(", ", fresh.Unmatched) : ""));
            }
            // Written through ref so the caller's static cache field holds the new result.
            cache = fresh;
            return fresh;
        }

        // What a tree or log leaves behind when it topples, so it comes back as the tree it
        // was rather than as one of its own pieces.
        static HashSet<string> FelledLogs(Dictionary<int, GameObject> all)
        {
            // Ignores case, and Resolve's Contains calls on this set use the same comparer.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in all.Values)
            {
                if (o == null)
                {
                    continue;
                }
                // The log a standing tree drops when it falls.
                var tree = o.GetComponent<TreeBase>();
                if (tree != null && tree.m_logPrefab != null)
                {
                    names.Add(tree.m_logPrefab.name);
                }
                var log = o.GetComponent<TreeLog>();
                // The smaller log a fallen log breaks into.
                if (log != null && log.m_subLogPrefab != null)
                {
                    names.Add(log.m_subLogPrefab.name);
                }
            }
            return names;
        }

        // Cracks, shards and effects a prefab drops when it is destroyed: they have no natural
        // spot, but they still carry the name they came from.
        static bool Debris(string name)
        {
            // Any of the three substrings, in any case, marks a name as debris.
            return name.IndexOf("_frac", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("beacon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("destruction", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parses Targets, e.g. "Meadows: Pickable_Stone=8, Pickable_Flint=3; BlackForest:
        /// Pickable_Stone=8", into a list per biome. Items without exactly one '=' or with a count
        /// that is not a positive integer are skipped, a biome left with no items is left out, and
        /// a later group for the same biome replaces the earlier one.
        /// </summary>
        public static Dictionary<Heightmap.Biome, List<Target>> Targets()
        {
            string raw = _targets != null ? _targets.Value : "";
            // The parsed map is kept until the raw string changes; the key starts as null, so even
            // an empty setting is parsed once.
            if (raw == _targetsKey)
            {
                return _targetMap;
            }
            _targetsKey = raw;
            _targetMap = new Dictionary<Heightmap.Biome, List<Target>>();
            foreach (string group in raw.Split(';'))
            {
                int colon = group.IndexOf(':');
                // A group with no colon, or one that starts with a colon, names no biome and is
                // skipped.
                if (colon <= 0)
                {
                    continue;
                }
                Heightmap.Biome biome;
                try
                {
                    // The biome name is matched ignoring case; a name that does not parse logs a
                    // warning and the group is skipped.
                    biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome),
                        group.Substring(0, colon).Trim(), true);
                }
                catch (Exception)
                {
                    Plugin.Log.LogWarning("Resources: unknown biome in Targets: '" +
                        group.Substring(0, colon).Trim() + "'");
                    continue;
                }
                var list = new List<Target>();
                foreach (string item in group.Substring(colon + 1).Split(','))
                {
                    string[] kv = item.Split('=');
                    int count;
                    if (kv.Length == 2 && int.TryParse(kv[1].Trim(), out count) && count > 0)
                    {
                        string prefab = kv[0].Trim();
                        list.Add(new Target { Prefab = prefab, Hash = prefab.GetStableHashCode(),
                            Count = count });
                    }
                }
                if (list.Count > 0)
                {
                    _targetMap[biome] = list;
                }
            }
            return _targetMap;
        }

        // A stump a felled tree leaves behind: a prefab named "stub" that is not a build piece.
        static bool IsStump(int prefab)
        {
            // Each result is kept per prefab hash.
            bool memo;
            if (Stumps.TryGetValue(prefab, out memo))
            {
                return memo;
            }
            var g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            memo = g != null && g.name.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0 &&
                   g.GetComponent<Piece>() == null;
            Stumps[prefab] = memo;
            return memo;
        }

        /// <summary>
        /// Runs on the server only. Order per call: hook the destroy event once per ZDOMan, load on
        /// a world change, save when dirty and due, then, when enabled and not deferred, count one
        /// queued zone; every CheckEvery seconds it also runs the full pass.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
                ZoneSystem.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null)
            {
                return;
            }
            if (_hookedOn != ZDOMan.instance)
            {
                _hookedOn = ZDOMan.instance;
                // From here on every destroyed ZDO in the world goes through OnDestroyed.
                ZDOMan.instance.m_onZDODestroyed += OnDestroyed;
            }
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world))
            {
                return;
            }
            // A different world clears all entries and tracking and reads that world's file.
            if (_world != world)
            {
                Load(world);
            }
            // Saving comes before the Enabled and Defer checks, so changes already made still
            // reach disk while the feature is off or deferred.
            if (_dirty && Time.time >= _nextSave)
            {
                Save();
            }
            // When the feature is off, or ServerLean.Defer("resources") returns true, nothing else
            // happens this call.
            if (!Enabled || ServerLean.Defer("resources"))
            {
                return;
            }
            // one queued zone per tick, so counting zones is spread over the ticks
            if (EvalQueue.Count > 0)
            {
                var es = Stopwatch.StartNew();
                var z0 = EvalQueue.Dequeue();
                double tn = ZNet.instance.GetTimeSeconds();
                LastEval[z0] = tn;
                // A copy, because NotePicked, NotePartial and TopUp all read it and the shared
                // Found list is overwritten by the next Around call.
                var noticed = new List<ZDO>(Around(z0));
                NotePicked(z0, noticed, tn);
                NotePartial(z0, noticed, tn);
                // Top-ups for this zone go to Pending with a later Due; nothing is spawned here.
                TopUp(z0, tn, null, noticed);
                ServerPerf.Add("resources.eval", es);
            }
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + CheckEvery;
            // The ore budget is per full pass, so at most MaxOrePerTick ore spawns and restores
            // happen between two passes.
            _oreOps = 0;
            var sw = Stopwatch.StartNew();
            double now = ZNet.instance.GetTimeSeconds();
            // Also refreshes Players, which the spawn checks below read.
            var active = ActiveZones();
            int budget = MaxSpawnsPerTick;
            // due entries in the zones near players
            foreach (var zone in active)
            {
                if (budget <= 0)
                {
                    break;
                }
                List<Entry> list;
                if (Pending.TryGetValue(zone, out list))
                {
                    // ProcessZone returns how many came back, so one zone may use only part of
                    // what is left and the rest carries to the next zone.
                    budget -= ProcessZone(zone, list, now, budget, null);
                }
            }
            // picked pickables in the zones near players come back once their wait is over
            foreach (var zone in active)
            {
                // Unpicking has no budget: every due pickable in the active zones is set back in
                // the same pass.
                if (PickedZones.Contains(zone))
                {
                    Unpick(zone, null, now, null);
                }
            }
            // re-count the zone with players nearby at most every ZoneCheckMinutes
            double due = Mathf.Max(0.1f, _zoneCheckMinutes != null ? _zoneCheckMinutes.Value : 5f) * 60d;
            int evals = 0;
            // Zones never counted sort first (MinValue), then the longest unchecked ones; since
            // the order is by last time, the first zone still inside its interval means every
            // later one is too, so the loop stops there.
            foreach (var zone in active.OrderBy(z =>
                         LastEval.TryGetValue(z, out var t) ? t : double.MinValue))
            {
                if (evals >= MaxEvalsPerTick)
                {
                    break;
                }
                if (LastEval.TryGetValue(zone, out double last) && now - last < due)
                {
                    break;
                }
                // Stamped when queued, so a zone waiting in EvalQueue is not queued again; it is
                // stamped once more when it is counted.
                LastEval[zone] = now;
                // counted later, one zone per tick
                EvalQueue.Enqueue(zone);
                evals++;
            }
            _lastTickMs = sw.Elapsed.TotalMilliseconds;
            ServerPerf.Add("resources.tick", sw);
        }

        /// <summary>
        /// The zones within ActiveRadius (a 5 x 5 block) of each ready peer below InteriorHeight;
        /// peers above it are still added to Players but add no zones.
        /// </summary>
        static HashSet<Vector2s> ActiveZones()
        {
            var zones = new HashSet<Vector2s>();
            Players.Clear();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady())
                {
                    continue;
                }
                var pos = peer.GetRefPos();
                Players.Add(pos);
                if (pos.y > InteriorHeight)
                {
                    continue;
                }
                var z = ZoneSystem.GetZone(pos);
                for (int dx = -ActiveRadius; dx <= ActiveRadius; dx++)
                {
                    for (int dy = -ActiveRadius; dy <= ActiveRadius; dy++)
                    {
                        zones.Add(new Vector2s(z.x + dx, z.y + dy));
                    }
                }
            }
            return zones;
        }

        // So an object this server removes itself does not come back.
        public static void Ignore(ZDOID id)
        {
            // The whole set is cleared once it holds more than 10000 ids, to bound its size.
            if (Ignored.Count > 10000)
            {
                Ignored.Clear();
            }
            Ignored.Add(id);
        }

        /// <summary>
        /// Notes a destroyed natural object from one of the lists as an Entry. The lists are
        /// checked pickables first, then ore, then regrow, so a prefab in several lists takes the
        /// first match. Objects with a creator, above InteriorHeight or inside a camp or location
        /// are not noted, and neither is anything whose wait works out to zero or less.
        /// </summary>
        static void OnDestroyed(ZDO z)
        {
            // Remove both tests and consumes the id, so an ignored object is skipped exactly once.
            if (z == null || Ignored.Remove(z.m_uid) || !Enabled ||
                ZNet.instance == null)
            {
                return;
            }
            int prefab = z.GetPrefab();
            Kind kind;
            if (PickSet().Contains(prefab))
            {
                kind = Kind.Pickable;
            }
            else if (OreSet().Contains(prefab))
            {
                kind = Kind.Ore;
            }
            else if (RegrowSet().Contains(prefab))
            {
                kind = Kind.Regrow;
            }
            else
            {
                return;
            }
            // what players built does not come back
            if (z.GetLong(ZDOVars.s_creator, 0L) != 0)
            {
                return;
            }
            var pos = z.GetPosition();
            if (pos.y > InteriorHeight || Excluded(pos, 2f))
            {
                return;
            }
            // The pickable wait is the default; ore and regrow replace it below.
            double minutes = WaitMinutes(prefab);
            if (kind == Kind.Ore)
            {
                minutes = OreMinutes;
            }
            else if (kind == Kind.Regrow)
            {
                // With the defaults, a tree chopped within 500 m of a camp is due in 180 minutes
                // and one farther out in 720.
                minutes = NearCamp(pos, _regrowNearCamps != null ? _regrowNearCamps.Value : 500f)
                    ? RegrowMinutes : WildMinutes;
            }
            if (minutes <= 0)
            {
                return;
            }
            // The scene's prefab object supplies the name saved in the entry; a hash the scene
            // does not know is not noted.
            var prefabObj = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObj == null)
            {
                return;
            }
            // The saved vector scale is preferred, then the scalar one; when neither is saved the
            // scale stays zero and Spawn later writes none.
            var scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            // a scalar scale where no vector is saved
            if (scale == Vector3.zero)
            {
                float s = z.GetFloat(ZDOVars.s_scaleScalarHash, 0f);
                if (s > 0f)
                {
                    scale = new Vector3(s, s, s);
                }
            }
            var rot = z.GetRotation().eulerAngles;
            // Counted only when Add accepted it, which fails once MaxPending entries wait.
            if (Add(new Entry
            {
                P = prefabObj.name, Hash = prefab,
                X = pos.x, Y = pos.y, Z = pos.z,
                RX = rot.x, RY = rot.y, RZ = rot.z,
                SX = scale.x, SY = scale.y, SZ = scale.z,
                Due = ZNet.instance.GetTimeSeconds() + minutes * 60d, K = (int)kind
            }))
            {
                _recordedTotal++;
            }
        }

        /// <summary>
        /// Files the entry under the zone of its position, creating that zone's list on first use,
        /// and marks the state for saving.
        /// </summary>
        static bool Add(Entry e)
        {
            if (_count >= MaxPending)
            {
                if (!_warnedFull)
                {
                    Plugin.Log.LogWarning("Resources: " + MaxPending +
                        " objects already wait to come back; not noting more");
                }
                _warnedFull = true;
                // False: the caller did not get its object noted, so it must not count one
                return false;
            }
            var zone = ZoneSystem.GetZone(e.Pos);
            List<Entry> list;
            if (!Pending.TryGetValue(zone, out list))
            {
                Pending[zone] = list = new List<Entry>();
            }
            list.Add(e);
            _count++;
            _dirty = true;
            return true;
        }

        /// <summary>
        /// Removes the entry by reference; an entry not in the list changes nothing, so _count
        /// stays right when the same entry is removed twice.
        /// </summary>
        static void RemoveEntry(Vector2s zone, List<Entry> list, Entry e)
        {
            if (!list.Remove(e))
            {
                return;
            }
            _count--;
            _dirty = true;
            if (list.Count == 0)
            {
                Pending.Remove(zone);
            }
        }

        /// <summary>
        /// A camp with a built layout uses that layout's ClearRadius; otherwise a town uses its
        /// ward radius from Camps and any other camp uses WardRadius.
        /// </summary>
        internal static float CampRadius(Camps.Camp camp)
        {
            // a built camp's clear radius, else the ward radius of a town or the default one
            foreach (var b in CampBuilder.All)
            {
                if (b.Camp != null && b.Camp.Id == camp.Id && b.Build != null)
                {
                    return b.Build.ClearRadius;
                }
            }
            return !Camps.IsTown(camp.Id) ? WardRadius : Camps.WardRadiusOf(camp);
        }

        // Inside a camp or a location: nothing is brought back there.
        public static bool Excluded(Vector3 p, float margin)
        {
            foreach (var camp in Camps.All)
            {
                if (Utils.DistanceXZ(camp.Position, p) < CampRadius(camp) + margin)
                {
                    return true;
                }
            }
            var z = ZoneSystem.GetZone(p);
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    ZoneSystem.LocationInstance loc;
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(
                            new Vector2s(z.x + dx, z.y + dy), out loc) &&
                        Utils.DistanceXZ(loc.m_position, p) < Mathf.Max(loc.m_location != null
                                ? loc.m_location.m_exteriorRadius : PlayerKeepAway,
                            PlayerKeepAway) + margin)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A range of 0 or less counts every point as near a camp.
        /// </summary>
        static bool NearCamp(Vector3 p, float range)
        {
            if (range <= 0f)
            {
                return true;
            }
            foreach (var camp in Camps.All)
            {
                if (Utils.DistanceXZ(camp.Position, p) < range)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// With the defaults a zone center within 300 m of a camp gets 1.5: a target of 8 stones
        /// becomes 12. A boost set below 1 is raised to 1, so targets are never reduced near camps.
        /// </summary>
        public static float TargetScale(Vector3 p)
        {
            float boost = NearCamp(p, _campBoostRadius != null ? _campBoostRadius.Value : 300f) ?
                Mathf.Max(1f, _campBoost != null ? _campBoost.Value : 1.5f) : 1f;
            return (TargetScaleOverride ?? 1f) * boost;
        }

        // A 3x3 zone area.
        internal static List<ZDO> AroundZone(Vector2s zone) { return Around(zone); }

        /// <summary>
        /// Fills the shared Found list with the ZDOs of the zone and its eight neighbours and
        /// returns it; callers that need the result past another call copy it.
        /// </summary>
        static List<ZDO> Around(Vector2s zone)
        {
            Found.Clear();
            // the zone's own area and the ring of zones around it, nothing more
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false),
                Found, null);
            return Found;
        }

        /// <summary>
        /// Handles the due entries of one zone, in list order, until budget entries came back. The
        /// due list is a ToList snapshot so RemoveEntry can change the real list during the loop.
        /// The zone's objects are searched only once something is due. Returns how many came back;
        /// report, when given, gets a line per entry.
        /// </summary>
        static int ProcessZone(Vector2s zone, List<Entry> list, double now, int budget, List<object> report)
        {
            List<ZDO> around = null;
            int done = 0;
            // IsDue is checked for all entries up front, so the due set is fixed for this call.
            foreach (var e in list.Where(x => IsDue(x, now)).ToList())
            {
                if (done >= budget)
                {
                    break;
                }
                if (around == null)
                {
                    around = new List<ZDO>(Around(zone));
                }
                // a part-mined vein is made whole where it stands rather than spawned
                if (e.K == (int)Kind.Restore)
                {
                    // Restore entries are not spawned: TryRestore rewrites the standing vein's
                    // health, and only its null result counts towards the budget.
                    string r = TryRestore(e, around, now);
                    if (r == "wait" || r == "touched")
                    {
                        // the entry stays: it waits for the next tick, or its wait started
                        // over because the vein was mined again
                        report?.Add(new { what = e.P, x = e.X, z = e.Z,
                            result = r == "wait" ? "waits" : "mined again: the wait starts over",
                            after = "Restore" });
                    }
                    else
                    {
                        RemoveEntry(zone, list, e);
                        if (r == null)
                        {
                            done++;
                            report?.Add(new { what = e.P, x = e.X, z = e.Z, result = "back", after = "Restore" });
                        }
                        else
                        {
                            report?.Add(new { what = e.P, x = e.X, z = e.Z, result = "dropped: " + r, after = "Restore" });
                        }
                    }
                    continue;
                }
                ZDO spawned;
                string why = TrySpawn(e, around, out spawned);
                // "wait" keeps the entry for a later pass without using the budget.
                if (why == "wait")
                {
                    report?.Add(new { what = e.P, x = e.X, z = e.Z, result = "waits: a player is close or the tick's ore budget is used" });
                    continue;
                }
                // Any other result ends the entry: it came back or it was dropped with a reason.
                RemoveEntry(zone, list, e);
                if (why == null)
                {
                    done++;
                    _spawnedTotal++;
                    // Added to the object list so a later entry at the same spot in this call
                    // finds it and is dropped as "already there".
                    around.Add(spawned);
                    report?.Add(new { what = e.P, x = e.X, y = spawned.GetPosition().y, z = e.Z, result = "back",
                        uid = spawned.m_uid.ToString(), kind = ((Kind)e.K).ToString() });
                }
                else
                {
                    _droppedTotal++;
                    report?.Add(new { what = e.P, x = e.X, z = e.Z, result = "dropped: " + why });
                }
            }
            return done;
        }

        // Brings one entry back at its spot: null when it is back, "wait" to try again on a
        // later tick, otherwise why it was dropped.
        static string TrySpawn(Entry e, List<ZDO> around, out ZDO made)
        {
            made = null;
            if (e.Hash == 0)
            {
                e.Hash = e.P.GetStableHashCode();
            }
            var prefab = ZNetScene.instance.GetPrefab(e.Hash);
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                return "unknown prefab";
            }
            // A regrow prefab taken out of RegrowPrefabs since it was noted is dropped instead of
            // spawned.
            if (e.K == (int)Kind.Regrow && !RegrowSet().Contains(e.Hash))
            {
                return "no longer grows back";
            }
            var pos = e.Pos;
            bool ore = e.K == (int)Kind.Ore;
            // Only regrow and ore entries are wild, so pickables and top-ups skip the player wait
            // and the ward checks.
            bool wild = e.K == (int)Kind.Regrow || ore;
            if (Excluded(pos, 2f))
            {
                return "a camp or location is there";
            }
            // Only ore needs a footprint, for its ground reset and ground guard.
            float footprint = ore ? Footprint(e) : 0f;
            // ore waits for the tick's budget and for ground nobody stands near or built on
            if (ore)
            {
                if (_oreOps >= MaxOrePerTick)
                {
                    return "wait";
                }
                // GuardGround's "wait" is passed on and keeps the entry; its other answers drop
                // it.
                string verdict = GuardGround(pos, footprint, around);
                if (verdict != null)
                {
                    return verdict;
                }
            }
            if (wild)
            {
                // A player within 10 m horizontally and 30 m vertically delays the spawn, so
                // nothing grows up inside a player.
                foreach (var p in Players)
                {
                    if (Utils.DistanceXZ(p, pos) < PlayerKeepAway &&
                        Mathf.Abs(p.y - pos.y) < 30f)
                    {
                        return "wait";
                    }
                }
            }
            // What the spot holds now.
            var weeds = new List<ZDO>();
            foreach (var z in around)
            {
                if (z == null || !z.IsValid())
                {
                    continue;
                }
                var opos = z.GetPosition();
                // Objects more than 40 m above or below the spot are ignored.
                if (Mathf.Abs(opos.y - pos.y) > 40f)
                {
                    continue;
                }
                // a player's ward whose square covers the spot keeps trees and ore out
                if (wild && Access.IsWard(z) && z.GetLong(ZDOVars.s_creator, 0L) != 0 &&
                    Access.InSquare(opos, pos, 0f))
                {
                    return "inside a ward";
                }
                float dist = Utils.DistanceXZ(opos, pos);
                if (dist > WardRadius)
                {
                    continue;
                }
                int opref = z.GetPrefab();
                // The same prefab within 0.25 m means the object is already back; the entry is
                // dropped.
                if (opref == e.Hash && dist < SameSpot)
                {
                    return "already there";
                }
                // For something built, a ward blocks any wild spawn, and a wild spawn needs 12 m
                // from other built objects while a pickable or top-up needs only 1.5 m.
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0)
                {
                    if (wild && Access.IsWard(z))
                    {
                        return "inside a ward";
                    }
                    if (dist < (wild ? BuiltKeepAway : 1.5f))
                    {
                        return "players have built there";
                    }
                    continue;
                }
                // Natural objects matter only within 1.5 m of the spot.
                if (dist >= 1.5f)
                {
                    continue;
                }
                // A stump at the spot does not block: a wild spawn removes it just before
                // spawning, and other kinds leave it.
                if (IsStump(opref))
                {
                    if (wild)
                    {
                        weeds.Add(z);
                    }
                    continue;
                }
                // Other vegetation at the spot blocks a tree or ore node, while pickables there
                // never block.
                if (wild && VegetationClearing.IsVegetation(opref) && !PickSet().Contains(opref))
                {
                    // a node regrowing where another node of the ore list stands is allowed
                    if (!ore || !OreSet().Contains(opref))
                    {
                        return "something else grows there";
                    }
                }
            }
            // A top-up's spot was checked when it was planned; it is checked again because the
            // zone may have changed since.
            if (e.K == (int)Kind.TopUp && !SpotIsFree(pos, around, e.Hash))
            {
                return "the spot is taken";
            }
            if (ore)
            {
                // Ore takes budget only here, once every check has passed.
                _oreOps++;
                // The dug ground within the footprint is reset before the node returns.
                var edits = TerrainRestore.Reset(pos, footprint);
                _groundRestored += edits.Height + edits.Paint;
                if (edits.Height + edits.Paint > 0)
                {
                    Plugin.Log.LogInfo(string.Format(
                        "Resources: {0} at {1:0},{2:0} is back; ground restored within {3:0.0} m ({4})",
                        e.P, pos.x, pos.z, footprint, edits));
                }
            }
            else
            {
                float ground;
                // Only in a loaded zone: a saved height that differs from the ground by more than
                // 1.5 m for wild kinds or 0.6 m for others is moved to the ground. A tree saved at
                // 20.0 over ground at 21.0 stays at 20.0; a stone there would move to 21.0.
                if (ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(pos)) &&
                    ZoneSystem.instance.GetGroundHeight(pos, out ground))
                {
                    if (Mathf.Abs(ground - pos.y) > (wild ? 1.5f : 0.6f))
                    {
                        pos.y = ground;
                    }
                }
            }
            foreach (var z in weeds)
            {
                Remove(z);
            }
            made = Spawn(e.Hash, pos, Quaternion.Euler(e.RX, e.RY, e.RZ),
                new Vector3(e.SX, e.SY, e.SZ));
            return made != null ? null : "could not spawn";
        }

        /// <summary>
        /// Creates only the ZDO, copying the prefab's ZNetView flags, prefab hash and rotation;
        /// scale is written only when the prefab syncs its initial scale and a non-zero scale was
        /// given. Returns null for a prefab without a ZNetView.
        /// </summary>
        internal static ZDO Spawn(int hash, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            var view = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (view == null)
            {
                return null;
            }
            var z = ZDOMan.instance.CreateNewZDO(pos, hash);
            z.Persistent = view.m_persistent;
            z.Type = view.m_type;
            z.Distant = view.m_distant;
            z.SetPrefab(hash);
            z.SetRotation(rot);
            if (view.m_syncInitialScale && scale != Vector3.zero)
            {
                z.Set(ZDOVars.s_scaleHash, scale);
            }
            return z;
        }

        /// <summary>
        /// Removes an object without having it noted to come back. A loaded instance is destroyed
        /// through the scene after claiming ownership; otherwise the server takes ownership of the
        /// ZDO and destroys it.
        /// </summary>
        static void Remove(ZDO z)
        {
            // so the removal is not noted to come back
            Ignore(z.m_uid);
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// The node's footprint at its saved scale: the larger of SX and SZ, and never less than 1.
        /// </summary>
        static float Footprint(Entry e)
        {
            return FootprintOf(e.Hash, Mathf.Max(new[] { e.SX, e.SZ, 1f }));
        }

        /// <summary>
        /// The unscaled horizontal half-size comes from all renderer bounds together, or collider
        /// bounds when the prefab has no renderer, or 1.5 when it has neither, and is kept per
        /// hash. The result is half-size times scale plus 2.5, clamped to 3..14 m: a half-size of 2
        /// at scale 1.2 gives 4.9, a half-size of 0.2 gives 2.7 and so 3.
        /// </summary>
        public static float FootprintOf(int hash, float scale)
        {
            float memo;
            if (!Footprints.TryGetValue(hash, out memo))
            {
                var prefab = ZNetScene.instance.GetPrefab(hash);
                memo = 1.5f;
                if (prefab != null)
                {
                    Bounds bounds;
                    bounds = default(Bounds);
                    bool any = false;
                    foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!any)
                        {
                            bounds = r.bounds;
                            any = true;
                        }
                        else
                        {
                            bounds.Encapsulate(r.bounds);
                        }
                    }
                    if (!any)
                    {
                        foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
                        {
                            if (!any)
                            {
                                bounds = c.bounds;
                                any = true;
                            }
                            else
                            {
                                bounds.Encapsulate(c.bounds);
                            }
                        }
                    }
                    if (any)
                    {
                        memo = Mathf.Max(bounds.extents.x, bounds.extents.z);
                    }
                }
                Footprints[hash] = memo;
            }
            return Mathf.Clamp(memo * Mathf.Max(scale, 1f) + 2.5f, 3f, 14f);
        }

        // Whether the ground around an ore node may be restored: "wait" while a player is
        // near, a reason when a ward protects it or something built stands within reach,
        // null when it is free.
        public static string GuardGround(Vector3 pos, float radius, List<ZDO> around)
        {
            foreach (var p in Players)
            {
                if (Utils.DistanceXZ(p, pos) < radius + PlayerKeepAway &&
                    (Mathf.Abs(p.y - pos.y) < 30f || pos.y > InteriorHeight &&
                        p.y < InteriorHeight))
                {
                    return "wait";
                }
            }
            // ground a ward protects is left as it is
            if (WardTerrain.AnyProtectedCircle(pos, radius))
            {
                return "inside a ward";
            }
            // The spot itself and the four points one radius away to the east, west, north and
            // south; a ward square covering any of them protects the ground.
            var probes = new[] { pos, pos + new Vector3(radius, 0, 0), pos - new Vector3(radius, 0, 0),
                pos + new Vector3(0, 0, radius), pos - new Vector3(0, 0, radius) };
            foreach (var z in around)
            {
                // Only objects with a creator are checked below; natural objects never block
                // ground work.
                if (z == null || !z.IsValid() || z.GetLong(ZDOVars.s_creator, 0L) == 0)
                {
                    continue;
                }
                var op = z.GetPosition();
                if (Access.IsWard(z) && probes.Any(pt => Access.InSquare(op, pt, 0f)))
                {
                    return "inside a ward";
                }
                if (Utils.DistanceXZ(op, pos) < radius + 12f)
                {
                    return "players have built there";
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the prefab has a MineRock5, kept per hash; false while the scene is missing.
        /// </summary>
        static bool IsMineRock5(int hash)
        {
            bool memo;
            if (Rock5Memo.TryGetValue(hash, out memo))
            {
                return memo;
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            memo = prefab != null && prefab.GetComponent<MineRock5>() != null;
            Rock5Memo[hash] = memo;
            return memo;
        }

        // The full health of one area of a MineRock5: the prefab's health, raised by the
        // world level's mine health multiplier when the world level is above 0.
        public static float FullAreaHealth(int hash)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            var rock = prefab != null ? prefab.GetComponent<MineRock5>() : null;
            if (rock == null)
            {
                return 0f;
            }
            float health = rock.m_health;
            try
            {
                if (Game.m_worldLevel > 0 && Game.instance != null)
                {
                    health += Game.m_worldLevel * rock.m_health *
                              Game.instance.m_worldLevelMineHPMultiplier;
                }
            }
            catch (Exception)
            {
            }
            return health;
        }

        // The saved health of a whole MineRock5: a count followed by that many floats (one
        // area health each), Base64 encoded. null when the prefab is not a MineRock5.
        public static string FullHealth(int hash)
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            if (prefab == null || prefab.GetComponent<MineRock5>() == null)
            {
                return null;
            }
            // DamageVein counts the areas the same way, so the two strings have the same number of
            // areas.
            int areas = prefab.GetComponentsInChildren<Collider>().Length;
            float full = FullAreaHealth(hash);
            var p = new ZPackage();
            p.Write(areas);
            for (int i = 0; i < areas; i++)
            {
                p.Write(full);
            }
            return Convert.ToBase64String(p.GetArray());
        }

        // Having a saved health string does not make a vein part-mined: it is part-mined when
        // any area in it is below full health.
        public static bool IsPartial(ZDO z)
        {
            string health = z.GetString(ZDOVars.s_health, "");
            if (string.IsNullOrEmpty(health))
            {
                return false;
            }
            try
            {
                var p = new ZPackage(Convert.FromBase64String(health));
                int areas = p.ReadInt();
                // The 0.01 margin keeps rounding in a saved float from counting as damage.
                float full = FullAreaHealth(z.GetPrefab()) - 0.01f;
                for (int i = 0; i < areas; i++)
                {
                    if (p.ReadSingle() < full)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // Part-mined veins of the zone are noted while they still stand, with a hash of their
        // health, so they can be made whole after the ore wait.
        static void NotePartial(Vector2s zone, List<ZDO> around, double now)
        {
            // An ore wait of zero turns vein restoring off.
            if (OreMinutes <= 0f)
            {
                return;
            }
            var ores = OreSet();
            List<Entry> list;
            Pending.TryGetValue(zone, out list);
            foreach (var z in around)
            {
                if (z == null || !z.IsValid() || z.GetSector() != zone)
                {
                    continue;
                }
                int prefab = z.GetPrefab();
                if (!ores.Contains(prefab) || !IsMineRock5(prefab) || !Natural(z) ||
                    !IsPartial(z))
                {
                    continue;
                }
                var pos = z.GetPosition();
                if (Excluded(pos, 2f))
                {
                    continue;
                }
                if (list != null && list.Any(e => e.K == (int)Kind.Restore && e.Hash == prefab &&
                                                   Utils.DistanceXZ(e.Pos, pos) < SameSpot))
                {
                    continue;
                }
                var prefabObj = ZNetScene.instance.GetPrefab(prefab);
                var scale = z.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
                var rot = z.GetRotation().eulerAngles;
                if (Add(new Entry
                {
                    P = prefabObj.name, Hash = prefab,
                    X = pos.x, Y = pos.y, Z = pos.z,
                    RX = rot.x, RY = rot.y, RZ = rot.z,
                    SX = scale.x, SY = scale.y, SZ = scale.z,
                    H = z.GetString(ZDOVars.s_health, "").GetStableHashCode(),
                    Due = now + OreMinutes * 60d, K = (int)Kind.Restore
                }))
                {
                    _recordedTotal++;
                    // The zone's list exists only after the first Add, so it is fetched again for
                    // the duplicate check on later veins.
                    if (list == null)
                    {
                        Pending.TryGetValue(zone, out list);
                    }
                }
            }
        }

        // A part-mined vein at the end of its wait: made whole (null) when it is still
        // part-mined and untouched since it was noted; "touched" restarts the wait when its
        // health changed, "wait" tries again later, anything else drops the entry.
        static string TryRestore(Entry e, List<ZDO> around, double now)
        {
            if (e.Hash == 0)
            {
                e.Hash = e.P.GetStableHashCode();
            }
            ZDO z = null;
            foreach (var o in around)
            {
                if (o != null && o.IsValid() && o.GetPrefab() == e.Hash &&
                    Utils.DistanceXZ(o.GetPosition(), e.Pos) < SameSpot &&
                    Mathf.Abs(o.GetPosition().y - e.Y) < 2f)
                {
                    z = o;
                    break;
                }
            }
            if (z == null)
            {
                // a vein destroyed meanwhile is noted on its own when it goes
                return "gone: mined out meanwhile (the destroyed node is noted on its own)";
            }
            if (!IsPartial(z))
            {
                return "already whole";
            }
            // A changed health hash means someone mined it since it was noted: the wait starts
            // over from now. A vein noted at T and mined again before T plus 6 hours is next due
            // at the time of that check plus 6 hours.
            int h = z.GetString(ZDOVars.s_health, "").GetStableHashCode();
            if (h != e.H)
            {
                e.H = h;
                e.Due = now + OreMinutes * 60d;
                _dirty = true;
                return "touched";
            }
            // Uses the same per-pass ore budget as ore spawns.
            if (_oreOps >= MaxOrePerTick)
            {
                return "wait";
            }
            float area = Footprint(e);
            string verdict = GuardGround(e.Pos, area, around);
            if (verdict == "wait")
            {
                return "wait";
            }
            if (verdict != null)
            {
                return verdict;
            }
            string full = FullHealth(e.Hash);
            if (full == null)
            {
                return "not a MineRock5";
            }
            // Budget is taken only once every check has passed.
            _oreOps++;
            var edits = TerrainRestore.Reset(e.Pos, area);
            _groundRestored += edits.Height + edits.Paint;
            // The server takes ownership before writing the new health.
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set(ZDOVars.s_health, full);
            _veinsRestored++;
            Plugin.Log.LogInfo(string.Format(
                "Resources: part-mined {0} at {1:0},{2:0} made whole; ground restored within {3:0.0} m ({4})",
                e.P, e.X, e.Z, area, edits));
            return null;
        }

        /// <summary>
        /// A pickable's picked flag in its ZDO; false when it was never set.
        /// </summary>
        static bool IsPicked(ZDO z)
        {
            return z.GetBool(ZDOVars.s_picked, false);
        }

        /// <summary>
        /// Starts tracking each picked pickable in the zone's own sector that is natural, outside
        /// camps and locations, has a positive wait and is not tracked yet. Objects already tracked
        /// keep their start time.
        /// </summary>
        static void NotePicked(Vector2s zone, List<ZDO> around, double now)
        {
            var set = PickSet();
            foreach (var z in around)
            {
                if (z == null || !z.IsValid() || z.GetSector() != zone ||
                    !set.Contains(z.GetPrefab()) || !Natural(z) ||
                    !IsPicked(z) || PickedSince.ContainsKey(z.m_uid) ||
                    Excluded(z.GetPosition(), 2f) || WaitMinutes(z.GetPrefab()) <= 0)
                {
                    continue;
                }
                // the wait counts from the saved pick time where there is one
                long t = z.GetLong(ZDOVars.s_pickedTime, 0);
                // s_pickedTime holds ticks of 100 ns, so 10,000,000 of them make one second;
                // values of 0 or 1 are taken as no saved time and the wait starts now. An object
                // picked 600 s ago starts at now - 600, so a 30-minute wait has 1200 s left.
                double ago = t > 1 ? (ZNet.instance.GetTime().Ticks - t) / 10000000.0 : 0;
                // A saved time in the future would make ago negative, so it is held at 0.
                PickedSince[z.m_uid] = now - Math.Max(0, ago);
                PickedZones.Add(zone);
                _recordedTotal++;
            }
        }

        /// <summary>
        /// Notes new picks first, then sets back every tracked pickable in the zone's sector whose
        /// wait, with any start-area speedup, has passed. Tracking ends for objects already
        /// unpicked by other means. The zone leaves PickedZones once none of its tracked objects is
        /// still waiting. Returns how many were set back.
        /// </summary>
        static int Unpick(Vector2s zone, List<ZDO> around, double now, List<object> report)
        {
            if (around == null)
            {
                around = new List<ZDO>(Around(zone));
            }
            NotePicked(zone, around, now);
            var set = PickSet();
            int done = 0, still = 0;
            foreach (var z in around)
            {
                if (z == null || !z.IsValid() || z.GetSector() != zone ||
                    !set.Contains(z.GetPrefab()))
                {
                    continue;
                }
                double since;
                if (!PickedSince.TryGetValue(z.m_uid, out since))
                {
                    continue;
                }
                // The wait uses the current settings, so a changed wait applies to objects already
                // being tracked.
                double wait = StartAreaWait(z.GetPosition(), WaitMinutes(z.GetPrefab()) * 60d);
                if (!IsPicked(z))
                {
                    // Already back: nothing left to bring back.
                    PickedSince.Remove(z.m_uid);
                    continue;
                }
                if (now - since < wait)
                {
                    still++;
                    continue;
                }
                SetUnpicked(z);
                PickedSince.Remove(z.m_uid);
                _unpickedTotal++;
                done++;
                var pos = z.GetPosition();
                report?.Add(new { what = ZNetScene.instance.GetPrefab(z.GetPrefab())?.name, x = pos.x, y = pos.y, z = pos.z, result = "back", uid = z.m_uid.ToString(), kind = "Unpicked" });
            }
            if (still == 0)
            {
                PickedZones.Remove(zone);
            }
            return done;
        }

        // A loaded pickable is unpicked through its own RPC; otherwise the RPC is routed when
        // a player is near, and the ZDO is written directly when nobody is near, when this
        // server owns it or when it has no owner.
        static void SetUnpicked(ZDO z)
        {
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid())
            {
                view.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
                return;
            }
            var pos = z.GetPosition();
            // A player within 160 m horizontally decides whether the routed RPC is sent.
            bool anyone = Players.Any(p => Utils.DistanceXZ(p, pos) < 160f);
            if (anyone)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZNetView.Everybody, z.m_uid, "RPC_SetPicked", false);
            }
            if (!anyone || z.IsOwner() || z.GetOwner() == 0)
            {
                z.SetOwner(ZDOMan.GetSessionID());
                z.Set(ZDOVars.s_picked, false);
            }
        }

        /// <summary>
        /// Whether ZoneSystem has generated the zone; false when the private set cannot be read.
        /// </summary>
        static bool Generated(Vector2s zone)
        {
            var generated = GeneratedZones(ZoneSystem.instance);
            return generated != null && generated.Contains(zone);
        }

        // A generated zone with fewer natural objects (plus planned ones) than its biome's
        // targets gets up to MaxTopUpPerEval new entries per target, at random spots within
        // 30 m of its center; each pass uses a fresh random sequence.
        static int TopUp(Vector2s zone, double now, List<object> report, List<ZDO> around)
        {
            if (!Generated(zone))
            {
                return 0;
            }
            var center = ZoneSystem.GetZonePos(zone);
            // The biome is taken at the zone's center, so the whole zone uses that biome's
            // targets.
            var biome = WorldGenerator.instance.GetBiome(center.x, center.z, 0.02f, false);
            List<Target> targets;
            if (!Targets().TryGetValue(biome, out targets))
            {
                return 0;
            }
            float scale = TargetScale(center);
            List<Entry> list;
            Pending.TryGetValue(zone, out list);
            // A fresh plan on every counting pass: repeated refusals must not mean the same
            // spots forever.
            int pass;
            if (!EvalCounter.TryGetValue(zone, out pass))
            {
                pass = 0;
            }
            EvalCounter[zone] = pass + 1;
            // The world seed, the zone's coordinates and the pass number are mixed into the seed,
            // so each pass in each zone draws different spots.
            var rng = new System.Random(WorldGenerator.instance.GetSeed()
                ^ (zone.x * 73856093) ^ (zone.y * 19349663) ^ (pass * 83492791));
            int added = 0;
            foreach (var t in targets)
            {
                int have = around.Count(o => o.GetPrefab() == t.Hash && o.GetSector() == zone &&
                                             o.GetLong(ZDOVars.s_creator, 0L) == 0) +
                           (list != null ? list.Count(e => e.Hash == t.Hash) : 0);
                int want = Mathf.RoundToInt(t.Count * scale);
                // Runs want - have times, at most 3; when the zone already holds enough the count
                // is zero or less and nothing is queued.
                for (int i = Mathf.Min(want - have, MaxTopUpPerEval); i-- > 0;)
                {
                    Vector3 spot;
                    // When no spot is found after FindSpot's tries, this target gets no more
                    // entries this pass.
                    if (!FindSpot(zone, biome, around, t.Hash, rng, out spot))
                    {
                        break;
                    }
                    if (!Add(new Entry
                        {
                            P = t.Prefab, Hash = t.Hash, X = spot.x, Y = spot.y, Z = spot.z,
                            RY = (float)rng.NextDouble() * 360f,
                            Due = now + PickMinutes * 60d * (0.5 + 0.5 * rng.NextDouble()),
                            K = (int)Kind.TopUp
                        }))
                    {
                        return added;
                    }
                    if (list == null)
                    {
                        Pending.TryGetValue(zone, out list);
                    }
                    added++;
                    report?.Add(new { what = t.Prefab, x = spot.x, z = spot.z, result = "queued",
                        have, want });
                }
            }
            return added;
        }

        /// <summary>
        /// Up to 16 random tries in the 60 x 60 m square around the zone center. A spot must be in
        /// the same biome, at least 0.5 m above water, and rise no more than 0.8 m over 1 m east or
        /// north. It also must be outside camps and locations by 6 m, free by SpotIsFree, and at
        /// least 3 m from any pending entry of this zone.
        /// </summary>
        static bool FindSpot(Vector2s zone, Heightmap.Biome biome, List<ZDO> around, int hash,
            System.Random rng, out Vector3 at)
        {
            var center = ZoneSystem.GetZonePos(zone);
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            for (int tries = 0; tries < 16; tries++)
            {
                float x = center.x - 30f + (float)rng.NextDouble() * 60f;
                float z = center.z - 30f + (float)rng.NextDouble() * 60f;
                if (WorldGenerator.instance.GetBiome(x, z, 0.02f, false) != biome)
                {
                    continue;
                }
                float h = WorldGenerator.instance.GetHeight(x, z);
                if (h < waterLevel + 0.5f || Mathf.Abs(WorldGenerator.instance.GetHeight(x + 1, z) - h) > 0.8f ||
                    Mathf.Abs(WorldGenerator.instance.GetHeight(x, z + 1) - h) > 0.8f)
                {
                    continue;
                }
                at = new Vector3(x, h, z);
                // Over a loaded zone the exact ground height is used.
                float g;
                // Generator heights ignore terrain edits, so over a loaded zone the real ground
                // height replaces them.
                if (ZoneSystem.instance.IsZoneLoaded(zone) && ZoneSystem.instance.GetGroundHeight(at, out g))
                {
                    at.y = g;
                }
                if (Excluded(at, 6f) || !SpotIsFree(at, around, hash))
                {
                    continue;
                }
                Vector3 spot = at;
                List<Entry> tally;
                if (!Pending.TryGetValue(zone, out tally) || !tally.Any(e => Utils.DistanceXZ(e.Pos, spot) < 3f))
                {
                    return true;
                }
            }
            at = Vector3.zero;
            return false;
        }

        // Nothing built within 6 m, no object of the same prefab within 4 m and no
        // vegetation within 3 m of the spot.
        static bool SpotIsFree(Vector3 at, List<ZDO> around, int hash)
        {
            foreach (var o in around)
            {
                if (o == null || !o.IsValid())
                {
                    continue;
                }
                var p = o.GetPosition();
                // Objects more than 40 m above or below are ignored; anything built within 6 m
                // rules the spot out.
                if (Mathf.Abs(p.y - at.y) > 40f)
                {
                    continue;
                }
                float d = Utils.DistanceXZ(p, at);
                if (d > 6f)
                {
                    continue;
                }
                int phash = o.GetPrefab();
                if (o.GetLong(ZDOVars.s_creator, 0L) != 0)
                {
                    return false;
                }
                if (phash == hash && d < 4f)
                {
                    return false;
                }
                if (d < 3f && VegetationClearing.IsVegetation(phash))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The file sits in a ValheimMMO folder under BepInEx's config path; characters other than
        /// letters, digits, underscore and hyphen become underscores, so "My World!" gives
        /// resources_My_World_.json.
        /// </summary>
        static string PathFor(string world)
        {
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"),
                "resources_" + Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_") + ".json");
        }

        /// <summary>
        /// Clears all in-memory entries and tracking for the new world, then reads its file.
        /// Entries without a prefab name are skipped, Hash is rebuilt from the name, and Add still
        /// enforces MaxPending. If the file cannot be read, the state stays empty and a warning is
        /// logged.
        /// </summary>
        private static void Load(string world)
        {
            _world = world;
            Pending.Clear();
            LastEval.Clear();
            PickedSince.Clear();
            PickedZones.Clear();
            EvalCounter.Clear();
            _count = 0;
            try
            {
                var items = AtomicFile.Load(PathFor(world), "ResourceRefresh",
                    s => JsonConvert.DeserializeObject<List<Entry>>(s));
                if (items == null)
                {
                    return;
                }
                foreach (var e in items.Where(x => !string.IsNullOrEmpty(x.P)))
                {
                    e.Hash = e.P.GetStableHashCode();
                    Add(e);
                }
                _dirty = false;  // what was read is saved
                Plugin.Log.LogInfo("Resources: " + _count + " picked or felled objects wait to come back");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Resources: could not read the state: " + ex.Message);
            }
        }

        static void Save()
        {
            // Cleared and rescheduled before writing, so changes made while the write runs mark
            // the state dirty again for the next save.
            _dirty = false;
            _nextSave = Time.time + 30f;
            try
            {
                // Snapshot now, write off the main thread
                string path = PathFor(_world);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The list is built on the main thread, before the background task starts.
                var snapshot = Pending.Values.SelectMany(l => l).ToList();
                Task.Run(() =>
                {
                    try
                    {
                        lock (SaveLock)
                        {
                            AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(snapshot));
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Resources: could not save the state: " + ex.Message);
                    }
                });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Resources: could not save the state: " + ex.Message);
            }
        }

        /// <summary>
        /// No creator set and below InteriorHeight.
        /// </summary>
        static bool Natural(ZDO z)
        {
            return z.GetLong(ZDOVars.s_creator, 0L) == 0 && z.GetPosition().y < InteriorHeight;
        }

        // How much of each tracked natural object sits in a ring around a point, per count
        // and per hectare.
        public static object Density(Vector3 at, float r, float rin, bool all)
        {
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(r / 64f) + 1, 0, false),
                found, null);
            var picks = PickSet();
            var regrow = RegrowSet();
            var counts = new SortedDictionary<string, int>();
            foreach (var z in found)
            {
                float dist = Utils.DistanceXZ(z.GetPosition(), at);
                if (dist > r || dist < rin || !Natural(z) || IsPicked(z))
                {
                    continue;
                }
                int prefab = z.GetPrefab();
                if (!(picks.Contains(prefab) || regrow.Contains(prefab) ||
                      (all && VegetationClearing.IsVegetation(prefab))))
                {
                    continue;
                }
                string name = ZNetScene.instance.GetPrefab(prefab)?.name ?? prefab.ToString();
                int n;
                counts[name] = counts.TryGetValue(name, out n) ? n + 1 : 1;
            }
            double ha = Math.PI * (r * r - rin * rin) / 10000.0;
            var perHa = counts.ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value / ha, 1));
            return new { x = at.x, z = at.z, r, rin, ha = Math.Round(ha, 3), counts,
                perHa, biome = WorldGenerator.instance.GetBiome(at.x, at.z, 0.02f, false).ToString() };
        }

        // What is waiting and for when. at/radius filter the listing (the counts cover
        // everything).
        public static object Status(Vector3? at, float r)
        {
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            var all = Pending.Values.SelectMany(l => l);
            return new
            {
                on = Enabled,
                pickMinutes = PickMinutes,
                gatherMinutes = _gatherMinutes != null ? _gatherMinutes.Value : 60f,
                regrowMinutes = RegrowMinutes,
                waitScale = TargetScaleOverride ?? 1f,
                campBoost = _campBoost?.Value,
                campBoostRadius = _campBoostRadius?.Value,
                regrowNearCamps = _regrowNearCamps?.Value,
                targets = Targets().ToDictionary(kv => kv.Key.ToString(),
                    kv => kv.Value.ToDictionary(t => t.Prefab, t => t.Count)),
                pending = _count,
                byKind = all.GroupBy(e => ((Kind)e.K).ToString()).ToDictionary(g => g.Key, g => g.Count()),
                recorded = _recordedTotal, spawned = _spawnedTotal, dropped = _droppedTotal,
                lastTickMs = Math.Round(_lastTickMs, 3),
                zonesChecked = LastEval.Count,
                unpickedWaiting = PickedSince.Count, unpicked = _unpickedTotal,
                oreMinutes = OreMinutes, wildMinutes = WildMinutes,
                groundRestored = _groundRestored, veinsRestored = _veinsRestored,
                atIsExcluded = at.HasValue && Excluded(at.Value, 2f),
                near = at.HasValue ? all.Where(e => Utils.DistanceXZ(e.Pos, at.Value) < r)
                    .OrderBy(e => e.Due).Take(60)
                    .Select(e => new { what = e.P, x = Math.Round(e.X, 2), y = Math.Round(e.Y, 2), z = Math.Round(e.Z, 2), kind = ((Kind)e.K).ToString(), dueInSeconds = Math.Round(e.Due - now, 1) }).ToArray() : null
            };
        }

        // The nearest natural, unpicked object of one prefab or of the tracked lists - a
        // lookup only.
        public static ZDO Nearest(Vector3 at, float r, string prefab, bool regrowToo)
        {
            var found = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at),
                new SimulationDistance(Mathf.CeilToInt(r / 64f) + 1, 0, false),
                found, null);
            int want = string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();
            var pick = PickSet();
            var regrow = RegrowSet();
            var ore = OreSet();
            return found.Where(z => Natural(z) && !IsPicked(z) && Utils.DistanceXZ(z.GetPosition(), at) < r &&
                (want != 0 ? z.GetPrefab() == want
                    : (pick.Contains(z.GetPrefab()) || (regrowToo && (regrow.Contains(z.GetPrefab()) ||
                        ore.Contains(z.GetPrefab())))))
                && !Excluded(z.GetPosition(), 2f))
                .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).FirstOrDefault();
        }

        // Picks a loaded pickable this server owns; anything else is destroyed.
        public static string PickNow(ZDO z)
        {
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid() && view.IsOwner() &&
                view.GetComponent<Pickable>() != null)
            {
                view.InvokeRPC("RPC_Pick", 0);
                return "picked";
            }
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return "destroyed";
            }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
            return "destroyed";
        }

        // The same zone pass the tick makes, for an admin who does not want to wait for it.
        public static object RunZone(Vector3 at, bool topUp)
        {
            if (ZNet.instance == null || ZDOMan.instance == null)
            {
                throw new InvalidOperationException("no world");
            }
            double now = ZNet.instance.GetTimeSeconds();
            ActiveZones();
            var zone = ZoneSystem.GetZone(at);
            var report = new List<object>();
            int toppedUp = 0, restored = 0;
            var nearby = new List<ZDO>(Around(zone));
            NotePicked(zone, nearby, now);
            NotePartial(zone, nearby, now);
            // The ore budget is reset so an admin run is not refused because a pass already used
            // it.
            _oreOps = 0;
            if (topUp)
            {
                // Stamped so the regular pass does not count this zone again right away.
                LastEval[zone] = now;
                toppedUp = TopUp(zone, now, report, nearby);
            }
            List<Entry> list;
            if (Pending.TryGetValue(zone, out list))
            {
                restored = ProcessZone(zone, list, now, 1000, report);
            }
            restored += Unpick(zone, nearby, now, report);
            return new { zone = string.Format("{0},{1}", zone.x, zone.y), toppedUp, restored,
                due = report, pending = Pending.TryGetValue(zone, out list) ? list.Count : 0 };
        }

        // What the ore and regrowth lists will pick up, resolved: a wrongly spelled entry in a
        // hand-edited config never finds anything to bring back.
        public static object ListInfo()
        {
            var ore = Resolve(_orePrefabs != null ? _orePrefabs.Value : "", true, ref _oreRes);
            var regrow = Resolve(
                _regrowPrefabs != null ? _regrowPrefabs.Value : "", false, ref _regrowRes);
            return new
            {
                oreMinutes = OreMinutes, wildMinutes = WildMinutes, regrowMinutes = RegrowMinutes,
                campRadius = _regrowNearCamps?.Value,
                ore = ore.Names.ToArray(), oreUnmatched = ore.Unmatched.ToArray(),
                regrow = regrow.Names.ToArray(), regrowUnmatched = regrow.Unmatched.ToArray()
            };
        }

        /// <summary>
        /// Writes a health string in which the first areas areas are at 0 and the rest at full
        /// health; with 6 areas and areas = 2 that is 0, 0 and then four full values. Returns the
        /// total area count and throws for anything that is not a MineRock5.
        /// </summary>
        public static int DamageVein(ZDO z, int areas)
        {
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            if (prefab == null || prefab.GetComponent<MineRock5>() == null)
            {
                throw new InvalidOperationException("not a MineRock5 vein");
            }
            int total = prefab.GetComponentsInChildren<Collider>().Length;
            float full = FullAreaHealth(z.GetPrefab());
            // the first `areas` areas are mined out, the rest stay at full health
            var p = new ZPackage();
            p.Write(total);
            for (int i = 0; i < total; i++)
            {
                p.Write(i < areas ? 0f : full);
            }
            z.SetOwner(ZDOMan.GetSessionID());
            z.Set(ZDOVars.s_health, Convert.ToBase64String(p.GetArray()));
            return total;
        }

        /// <summary>
        /// GuardGround at a point, after refreshing the player positions; "free" when nothing
        /// stands in the way.
        /// </summary>
        public static string GuardAt(Vector3 at, float radius)
        {
            ActiveZones();
            return GuardGround(at, radius, new List<ZDO>(Around(ZoneSystem.GetZone(at)))) ?? "free";
        }

        /// <summary>
        /// Whether the vein counts as part-mined, its saved health string and the full string it
        /// would be restored to.
        /// </summary>
        public static object VeinState(ZDO z)
        {
            return new { partial = IsPartial(z), saved = z.GetString(ZDOVars.s_health, ""),
                full = z.GetPrefab() != 0 ? FullHealth(z.GetPrefab()) : null };
        }

        /// <summary>
        /// Queues an entry for an existing object, due after inSeconds. The kind is chosen as ore,
        /// then regrow, then pickable, which differs from OnDestroyed's order. No scale is stored,
        /// so the spawn writes none; returns false when the prefab is unknown or the list is full.
        /// </summary>
        public static bool Requeue(ZDO z, double inSeconds)
        {
            var pos = z.GetPosition();
            var rot = z.GetRotation().eulerAngles;
            var prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
            if (prefab == null)
            {
                return false;
            }
            bool regrow = RegrowSet().Contains(z.GetPrefab());
            bool ore = OreSet().Contains(z.GetPrefab());
            return Add(new Entry
            {
                P = prefab.name, Hash = z.GetPrefab(),
                X = pos.x, Y = pos.y, Z = pos.z, RX = rot.x, RY = rot.y, RZ = rot.z,
                Due = ZNet.instance.GetTimeSeconds() + inSeconds,
                K = ore ? (int)Kind.Ore : regrow ? (int)Kind.Regrow : (int)Kind.Pickable
            });
        }

        // Makes everything whose site is within r due now (or forgets the entries
        // entirely), so an admin does not wait for a due time to pass.
        // Spawning happens on the next tick (ProcessZone's own wait rules apply).
        public static int Hurry(Vector3 at, float r, bool forget)
        {
            int n = 0;
            double now = ZNet.instance.GetTimeSeconds();
            // Pending and each matching set are copied first, because RemoveEntry can drop entries
            // and whole zones during the loop.
            foreach (var kv in Pending.ToList())
            {
                foreach (var e in kv.Value.Where(x => Utils.DistanceXZ(x.Pos, at) < r).ToList())
                {
                    if (forget)
                    {
                        RemoveEntry(kv.Key, kv.Value, e);
                    }
                    else
                    {
                        e.Due = now;
                        _dirty = true;
                    }
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Destroys each valid ZDO through Remove, so none of them is noted to come back; returns
        /// how many were removed.
        /// </summary>
        public static int RemoveQuietly(IEnumerable<ZDO> zdos)
        {
            int n = 0;
            foreach (var z in zdos.Where(x => x != null && x.IsValid()))
            {
                Remove(z);
                n++;
            }
            return n;
        }
    }
}
