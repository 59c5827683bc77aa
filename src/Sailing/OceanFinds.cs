/*
 * Defines the shared vocabulary of ocean finds, all held in static state: config entries bound
 * through ServerConfig, the ZDO key and RPC names, and an invisible persistent network prefab
 * registered once vanilla prefabs load. LayoutOf turns a kind and a seed into crates, pieces and
 * guard posts using only the Hash01 mixer, so any peer that reads the same kind and seed from a
 * ZDO rebuilds identical geometry, and ToWorld places those local positions around the anchor. The
 * ZDO helpers read back the kind, searched crate entries and opened crate indices. Looted combines
 * the opened set with a layout to decide whether a find is spent, and setup failures are collected
 * in Problems rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Sailing
{
    /// <summary>
    /// Ocean finds: as a boat moves through deep open water it now and then
    /// reveals something ahead of it. This can be floating cargo, a wreck, a
    /// small skerry or, rarely, a sea outpost. The find is anchored by a
    /// persistent, distant-synced <c>MMO_OceanFind</c> object
    /// (<see cref="OceanFindView"/>). Its deed (kind, seed, zone, level, born)
    /// rides the anchor's ZDO. Crates, pieces and guard posts come from a
    /// deterministic layout built from the kind and seed.
    /// </summary>
    public static class OceanFinds
    {
        public const string Prefab = "MMO_OceanFind";
        public const string KeyKind = "ValheimMMO.OF.Kind";
        public const string KeyId = "ValheimMMO.OF.Id";
        public const string KeySeed = "ValheimMMO.OF.Seed";
        public const string KeyTier = "ValheimMMO.OF.Tier";
        public const string KeyZone = "ValheimMMO.OF.Zone";
        public const string KeyLevel = "ValheimMMO.OF.Level";
        public const string KeyBorn = "ValheimMMO.OF.Born";
        /// <summary>
        /// Read by Searched as one string of "index:name" entries, names lowercased and joined by
        /// '|', so any writer must use that same lowercase form or lookups miss.
        /// </summary>
        public const string KeyLooted = "ValheimMMO.OF.Looted"; // searched crate entries
        /// <summary>
        /// Read by OpenedOf as comma-separated integers; parts that do not parse are skipped, so an
        /// empty or partly garbled value still yields a usable set.
        /// </summary>
        public const string KeyOpened = "ValheimMMO.OF.Opened"; // opened crate indices
        public const string KeyGuards = "ValheimMMO.OF.Guards";
        public const string KeySerpent = "ValheimMMO.OF.Serpent";
        public const string KeyFind = "ValheimMMO.OceanFind";
        public const string KeyRole = "ValheimMMO.OF.Role";

        public const string OpenRpc = "ValheimMMO_OceanOpen";
        public const string LootRpc = "ValheimMMO_OceanLoot";
        public const string NoteRpc = "ValheimMMO_OceanNote";
        /// <summary>
        /// Computed once from Prefab with the game's stable string hash, which gives the same
        /// number on every machine, unlike string.GetHashCode.
        /// </summary>
        public static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(Prefab);

        public static readonly string[] ShipPrefabs =
            {"Raft", "Karve", "VikingShip", "VikingShip_Ashlands"};

        // ---- Config ----
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> RollMinutes;
        internal static ConfigEntry<float> RollChance;
        internal static ConfigEntry<float> LifetimeDays;
        internal static ConfigEntry<float> MinApart;
        internal static ConfigEntry<float> DeepDepth;
        internal static ConfigEntry<float> SerpentChance;
        internal static ConfigEntry<float> Ahead;
        internal static ConfigEntry<int> MaxFinds;
        internal static ConfigEntry<float> CargoWeight;
        internal static ConfigEntry<float> WreckWeight;
        internal static ConfigEntry<float> SkerryWeight;
        internal static ConfigEntry<float> OutpostWeight;

        /// <summary>
        /// Binds every tunable under the "Ocean" section through ServerConfig.Bind; until this runs
        /// all these fields are null, and On treats that state as enabled.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Ocean", "Finds", true,
                "Ocean finds: sailing deep ocean now and then reveals floating cargo, a wreck, a skerry or a sea outpost ahead of the boat (the server places them and rolls their loot)");
            RollMinutes = ServerConfig.Bind(config, "Ocean", "RollMinutes", 3f,
                "Minutes between the find rolls of one moving boat in deep ocean");
            RollChance = ServerConfig.Bind(config, "Ocean", "RollChance", 0.35f,
                "Chance of a find at each roll (0-1)");
            MaxFinds = ServerConfig.Bind(config, "Ocean", "MaxFinds", 12,
                "Most finds in the world at once");
            LifetimeDays = ServerConfig.Bind(config, "Ocean", "LifetimeDays", 3f,
                "In-game days an unlooted find stays (it waits while a player is near)");
            MinApart = ServerConfig.Bind(config, "Ocean", "MinApart", 400f,
                "Metres between two finds");
            DeepDepth = ServerConfig.Bind(config, "Ocean", "DeepDepth", 12f,
                "Metres of water under a find (and under the boat for a roll)");
            Ahead = ServerConfig.Bind(config, "Ocean", "Ahead", 150f,
                "Metres ahead of the boat a find appears");
            SerpentChance = ServerConfig.Bind(config, "Ocean", "SerpentChance", 0.5f,
                "Chance a wreck off a serpent coast (Swamp to Ashlands) has a serpent under it");
            // The four weights are relative; the defaults 50, 27, 18 and 5 sum to 100, so each
            // default reads directly as a percentage.
            CargoWeight = ServerConfig.Bind(config, "Ocean", "CargoWeight", 50f,
                "How often a find is floating cargo (relative weight)");
            WreckWeight = ServerConfig.Bind(config, "Ocean", "WreckWeight", 27f,
                "How often a find is a wreck (relative weight)");
            SkerryWeight = ServerConfig.Bind(config, "Ocean", "SkerryWeight", 18f,
                "How often a find is a skerry with guards (relative weight)");
            OutpostWeight = ServerConfig.Bind(config, "Ocean", "OutpostWeight", 5f,
                "How often a find is a sea outpost (relative weight; rare)");
        }

        /// <summary>
        /// Water level from the running ZoneSystem, or 30 when there is no instance, so callers get
        /// a number even before a world is loaded.
        /// </summary>
        public static float Water
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }

        /// <summary>
        /// Set only after AddPrefab finishes without an error; it stays false if the empty prefab
        /// could not be created or registration threw.
        /// </summary>
        public static bool Registered { get; private set; }

        /// <summary>
        /// Only subscribes; the prefab itself is built later, when Jotunn reports vanilla prefabs
        /// as available.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPrefab;
        }

        private static void AddPrefab()
        {
            // Unsubscribing first makes the handler run once even if the event fires again, so the
            // prefab is not created twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPrefab;
            try
            {
                GameObject go = PrefabManager.Instance.CreateEmptyPrefab(Prefab, false);
                if (go == null)
                {
                    Problems.Add("could not create the anchor prefab");
                    return;
                }
                // The anchor carries nothing visible or physical: transform sync, colliders,
                // renderer and mesh filter are stripped, leaving a bare object that only owns a
                // ZNetView and the OceanFindView.
                foreach (ZSyncTransform sync in go.GetComponents<ZSyncTransform>())
                    UnityEngine.Object.DestroyImmediate(sync);
                foreach (Collider col in go.GetComponents<Collider>())
                    UnityEngine.Object.DestroyImmediate(col);
                UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(go.GetComponent<MeshFilter>());
                // Reuses a ZNetView the empty prefab may already have; persistent keeps the ZDO
                // saved with the world and distant keeps it synced to clients far from it, so the
                // deed stays readable wherever players are.
                ZNetView nview = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
                nview.m_persistent = true;
                nview.m_distant = true;
                go.AddComponent<OceanFindView>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                Registered = true;
            }
            catch (Exception e)
            {
                // The short message goes to Problems for later reporting, while the full exception
                // with its stack goes to the log.
                Problems.Add(e.Message);
                Plugin.Log.LogError("Ocean finds: the anchor prefab failed: " + e);
            }
        }

        /// <summary>
        /// Must agree with LayoutOf: the outpost layout adds 5 posts and the skerry 3, and the
        /// other kinds add none, so changing a count here means changing the post list too.
        /// </summary>
        public static int GuardCount(Kind k)
        {
            switch (k)
            {
                case Kind.Outpost: return 5;
                case Kind.Skerry: return 3;
                default: return 0;
            }
        }

        // ---- Layout records (shared by server and clients) ----
        public sealed class Crate
        {
            /// <summary>
            /// Position in the layout's crate list and the number written into the opened and
            /// searched records, so it must stay the same for a given kind and seed.
            /// </summary>
            public int Index;
            public string Role;              // cargo | chest | captain | sealed
            public Vector3 Local;
            public float Yaw;
            public string Prefab;
            public bool Floats;              // floating cargo (bobs on the water)
            /// <summary>
            /// Marks the crates whose opening decides Looted; kinds with no main crate need every
            /// crate opened.
            /// </summary>
            public bool Main;
            /// <summary>
            /// Set only on the skerry chest and the two outpost crates, the layouts that also have
            /// guard posts.
            /// </summary>
            public bool Guarded;
        }

        // A Valheim piece of a find's layout.
        public sealed class Piece
        {
            public string Prefab;
            public Vector3 Local;
            public Vector3 Euler;
            /// <summary>
            /// Set on floors, rocks, poles, walls and the stair; the loose planks, hull, mast beam
            /// and brazier leave it false.
            /// </summary>
            public bool Solid;
            /// <summary>
            /// Defaults to 1; only the skerry rocks and the rock mass under the skerry change it.
            /// </summary>
            public float Scale = 1f;
        }

        public sealed class Layout
        {
            public Kind Kind;
            public readonly List<Crate> Crates = new List<Crate>();
            public readonly List<Piece> Pieces = new List<Piece>();
            public readonly List<Vector3> Posts = new List<Vector3>();
            /// <summary>
            /// Height of the walkable surface above the anchor: left at 0 for cargo, wreck and
            /// wreckage, 1.5 for a skerry and 1.8 for an outpost.
            /// </summary>
            public float Top;
        }

        // 0..1, deterministic per (seed, salt) - the layout generator
        private static float Hash01(int seed, int salt)
        {
            // Overflow in the multiplications wraps here instead of throwing; the final unsigned
            // modulo picks one of 10000 steps, so the result runs from 0 to 0.9999 and never
            // reaches 1.
            unchecked
            {
                int x = seed * 73856093 ^ salt * 19349663;
                x = (x ^ (int)((uint)x >> 13)) * 1540483477;
                x = x ^ (int)((uint)x >> 15);
                return (float)((uint)x % 10000) / 10000f;
            }
        }

        // Deterministic layout: server and clients build the same picture
        // from the kind and seed. Local-space pieces.
        public static Layout LayoutOf(Kind kind, int seed)
        {
            // Built fresh on each call with no shared state, so the result depends only on kind
            // and seed; changing any salt or constant changes how every stored find looks on every
            // peer.
            var lay = new Layout { Kind = kind };
            switch (kind)
            {
                case Kind.Cargo:
                {
                    // 3-5 crates bobbing in a ring around the anchor
                    int n = 3 + (int)(Hash01(seed, 1) * 3f);
                    // As Hash01 stays below 1, the count is 3 plus 0, 1 or 2; a seed giving 0.7
                    // yields 3 + 2 = 5 crates.
                    for (int i = 0; i < n; i++)
                    {
                        // Crates are spaced evenly around the ring and each is pushed up to 40
                        // degrees further; with 4 crates, crate 2 lands between 180 and 220
                        // degrees, at a radius of 2.5 to just under 6.5 m.
                        float a = (i * 360f / n + Hash01(seed, 10 + i) * 40f) * Mathf.Deg2Rad;
                        float r = 2.5f + Hash01(seed, 20 + i) * 4f;
                        lay.Crates.Add(new Crate { Index = i, Role = "cargo",
                            Local = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r),
                            Yaw = Hash01(seed, 30 + i) * 360f,
                            Prefab = i == 0 ? "CargoCrate|piece_chest_wood" : "CargoCrate|piece_chest_wood",
                            Floats = true });
                    }
                    // Tipped about 90 degrees on z so they lie near horizontal, 0.2 m below the
                    // anchor, and with no Solid flag.
                    lay.Pieces.Add(new Piece { Prefab = "wood_beam|wood_pole2",
                        Local = new Vector3(-3f, -0.2f, 4f), Euler = new Vector3(0f, 30f, 88f) });
                    lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_beam",
                        Local = new Vector3(4f, -0.2f, -3f), Euler = new Vector3(0f, 110f, 92f) });
                    break;
                }
                case Kind.Wreck:
                {
                    // About 40% of seeds take the first hull choice, which sits 1.1 m down instead
                    // of 1.6 m; the roll of 14 to 28 degrees lists the hull either way.
                    bool small = Hash01(seed, 2) < 0.4f;
                    float roll = 14f + Hash01(seed, 3) * 14f;
                    lay.Pieces.Add(new Piece { Prefab = small ? "Karve|VikingShip" : "VikingShip|Karve",
                        Local = new Vector3(0f, small ? -1.1f : -1.6f, 0f),
                        Euler = new Vector3(6f, 0f, roll) });
                    // the deck plank the captain chest stands on
                    lay.Pieces.Add(new Piece { Prefab = "wood_floor|wood_floor_1x1",
                        Local = new Vector3(4.5f, -0.05f, -2f), Euler = new Vector3(4f, 20f, -6f),
                        Solid = true });
                    lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_beam",
                        Local = new Vector3(5.5f, -0.3f, 1.5f), Euler = new Vector3(0f, 70f, 85f) });
                    // the captain chest + two cargo crates around it
                    lay.Crates.Add(new Crate { Index = 0, Role = "captain",
                        Local = new Vector3(4.5f, 0.05f, -2f), Yaw = 200f,
                        Prefab = "piece_chest|piece_chest_wood", Main = true });
                    lay.Crates.Add(new Crate { Index = 1, Role = "cargo",
                        Local = new Vector3(-5f, 0f, 3f), Yaw = Hash01(seed, 4) * 360f,
                        Prefab = "CargoCrate|piece_chest_wood", Floats = true });
                    lay.Crates.Add(new Crate { Index = 2, Role = "cargo",
                        Local = new Vector3(-3.5f, 0f, -5.5f), Yaw = Hash01(seed, 5) * 360f,
                        Prefab = "CargoCrate|piece_chest_wood", Floats = true });
                    break;
                }
                case Kind.Wreckage:
                {
                    // One sealed crate bobbing beside its planks.
                    lay.Crates.Add(new Crate {
                        Index = 0, Role = "sealed", Local = Vector3.zero,
                        Yaw = Hash01(seed, 4) * 360f,
                        Prefab = "CargoCrate|piece_chest_wood",
                        Floats = true, Main = true });
                    lay.Pieces.Add(new Piece { Prefab = "wood_beam|wood_pole2",
                        Local = new Vector3(-2.2f, -0.2f, 1.6f),
                        Euler = new Vector3(0f, Hash01(seed, 5) * 180f, 88f) });
                    lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_beam",
                        Local = new Vector3(2f, -0.25f, -1.4f),
                        Euler = new Vector3(0f, Hash01(seed, 6) * 180f, 92f) });
                    break;
                }
                case Kind.Skerry:
                {
                    // small island of stone floors ringed by coast rock;
                    // chest + guard posts at the top
                    lay.Top = 1.5f;
                    // Nine tiles on a 2 m grid from -2 to 2 on each axis, at Top - 0.5 = 1.0 m;
                    // the extra tile added after them sits lower, at 0.4 m, out at z = -4.2.
                    for (int x = -1; x <= 1; x++)
                        for (int z = -1; z <= 1; z++)
                            lay.Pieces.Add(new Piece { Prefab = "stone_floor_2x2|stone_floor",
                                Local = new Vector3(x * 2f, lay.Top - 0.5f, z * 2f), Solid = true });
                    lay.Pieces.Add(new Piece { Prefab = "stone_floor_2x2|stone_floor",
                        Local = new Vector3(0f, 0.4f, -4.2f), Euler = new Vector3(0f, 0f, 0f),
                        Solid = true });
                    string[] rocks = {"rock4_coast|rock4_forest|rock1_mountain",
                                      "rock4_forest|rock4_coast|rock1_mountain",
                                      "rock1_mountain|rock4_coast"};
                    for (int i = 0; i < 6; i++)
                    {
                        float a = (i * 60f + Hash01(seed, 40 + i) * 25f + 30f) * Mathf.Deg2Rad;
                        // Skips any rock whose base angle, before jitter, is within 35 degrees of
                        // 270; of 30, 90, 150, 210, 270 and 330 only i = 4 matches, leaving five
                        // rocks and a gap on the -z side where the lower tile lies.
                        if (Mathf.Abs(Mathf.Repeat(i * 60f + 30f, 360f) - 270f) < 35f) continue;
                        // Rock choices cycle through the three entries by index, so rocks 0 and 3
                        // share a prefab string.
                        lay.Pieces.Add(new Piece { Prefab = rocks[i % rocks.Length],
                            Local = new Vector3(Mathf.Cos(a) * 4.2f, -2.5f, Mathf.Sin(a) * 4.2f),
                            Euler = new Vector3(0f, Hash01(seed, 50 + i) * 360f, 0f),
                            Scale = 1.4f + Hash01(seed, 60 + i) * 0.8f, Solid = true });
                    }
                    // the heart of the island: a submerged rock mass under the floors
                    lay.Pieces.Add(new Piece { Prefab = "rock1_mountain|rock4_coast",
                        Local = new Vector3(0f, -6f, 0f), Scale = 2.2f, Solid = true });
                    // The chest and all three posts stand at Top, so guards and loot share the
                    // upper floor; three posts match GuardCount for a skerry.
                    lay.Crates.Add(new Crate { Index = 0, Role = "chest",
                        Local = new Vector3(0f, lay.Top, 2.2f), Yaw = 180f,
                        Prefab = "piece_chest|piece_chest_wood", Main = true, Guarded = true });
                    lay.Posts.Add(new Vector3(-1.8f, lay.Top, 0.5f));
                    lay.Posts.Add(new Vector3(1.8f, lay.Top, 0.5f));
                    lay.Posts.Add(new Vector3(0f, lay.Top, -1.6f));
                    break;
                }
                case Kind.Outpost:
                {
                    // 4x4 wooden platform on poles, 1.8 m above the waterline,
                    // half walls and a stair, chest + cargo + guard posts.
                    lay.Top = 1.8f;
                    // Tiles centred at -3, -1, 1 and 3 on each axis, 2 m apart, so the 16 of them
                    // cover -4 to 4.
                    for (int x = 0; x < 4; x++)
                        for (int z = 0; z < 4; z++)
                            lay.Pieces.Add(new Piece { Prefab = "wood_floor",
                                Local = new Vector3(-3f + x * 2f, lay.Top, -3f + z * 2f),
                                Solid = true });
                    // Nine pole positions, each stacked three high at Top - 2, Top - 4 and Top -
                    // 6, that is -0.2, -2.2 and -4.2 m, for 27 poles reaching below the waterline.
                    foreach (float px in new[] { -4f, 0f, 4f })
                        foreach (float pz in new[] { -4f, 0f, 4f })
                            for (int h = 0; h < 3; h++)
                                lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_pole",
                                    Local = new Vector3(px, lay.Top - 2f - h * 2f, pz),
                                    Solid = true });
                    // Four half walls each along z = 4, x = -4 and x = 4, twelve in all; the z =
                    // -4 edge stays open, where the stair at z = -5.2 leads up.
                    for (int x = 0; x < 4; x++)
                    {
                        float ex = -3f + x * 2f;
                        lay.Pieces.Add(new Piece { Prefab = "wood_wall_half|woodwall",
                            Local = new Vector3(ex, lay.Top, 4f), Solid = true });
                        lay.Pieces.Add(new Piece { Prefab = "wood_wall_half|woodwall",
                            Local = new Vector3(-4f, lay.Top, ex), Euler = new Vector3(0f, 90f, 0f),
                            Solid = true });
                        lay.Pieces.Add(new Piece { Prefab = "wood_wall_half|woodwall",
                            Local = new Vector3(4f, lay.Top, ex), Euler = new Vector3(0f, 90f, 0f),
                            Solid = true });
                    }
                    lay.Pieces.Add(new Piece { Prefab = "wood_stair|wood_stepladder",
                        Local = new Vector3(0f, 0f, -5.2f), Euler = new Vector3(0f, 0f, 0f),
                        Solid = true });
                    // Two poles stacked 2 m apart in one corner, rising above the platform.
                    lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_pole",
                        Local = new Vector3(3.2f, lay.Top, 3.2f), Solid = true });
                    lay.Pieces.Add(new Piece { Prefab = "wood_pole2|wood_pole",
                        Local = new Vector3(3.2f, lay.Top + 2f, 3.2f), Solid = true });
                    lay.Pieces.Add(new Piece { Prefab = "piece_brazierfloor01|fire_pit",
                        Local = new Vector3(-2.6f, lay.Top + 0.1f, 2.6f) });
                    // Both outpost crates are guarded, but only the chest is Main, so Looted turns
                    // true once the chest is opened even if the supply crate is not.
                    lay.Crates.Add(new Crate { Index = 0, Role = "chest",
                        Local = new Vector3(0f, lay.Top + 0.1f, 3f), Yaw = 180f,
                        Prefab = "piece_chest|piece_chest_wood", Main = true, Guarded = true });
                    lay.Crates.Add(new Crate { Index = 1, Role = "cargo",
                        Local = new Vector3(2.5f, lay.Top + 0.1f, 1f), Yaw = 15f,
                        Prefab = "CargoCrate|piece_chest_wood", Guarded = true });
                    // Five posts, matching GuardCount for an outpost.
                    lay.Posts.Add(new Vector3(-2f, lay.Top + 0.2f, -2f));
                    lay.Posts.Add(new Vector3(2f, lay.Top + 0.2f, -2f));
                    lay.Posts.Add(new Vector3(-2f, lay.Top + 0.2f, 1.5f));
                    lay.Posts.Add(new Vector3(1f, lay.Top + 0.2f, 1.5f));
                    lay.Posts.Add(new Vector3(0f, lay.Top + 0.2f, 0f));
                    break;
                }
            }
            // A kind value outside the switch returns an empty layout with Top 0, and Looted then
            // reports it looted at once, because All over no crates is true.
            return lay;
        }

        /// <summary>
        /// Rotates the local offset by the anchor's rotation, then adds it; with a 90 degree yaw,
        /// local (0, 0, 2) becomes (2, 0, 0) added to the anchor.
        /// </summary>
        public static Vector3 ToWorld(Vector3 anchor, Quaternion rot, Vector3 local) { return anchor + rot * local; }

        public static bool KindOf(ZDO z, out Kind kind)
        {
            // Returns false with kind set to Cargo for a null ZDO or an unrecognised string, so
            // the out value must not be trusted without the result.
            kind = Kind.Cargo; return z != null && TryParse(z.GetString(KeyKind, ""), out kind);
        }

        // crate-i-is-searched record: crate index + name, entries joined with '|'
        public static bool Searched(ZDO z, int crate, string name)
        {
            // A null ZDO or empty name means not searched; otherwise crate 1 named "Ham" becomes
            // "1:ham", and an empty record never matches because every needed entry holds a colon.
            if (z == null || string.IsNullOrEmpty(name)) return false;
            string need = crate + ":" + name.ToLowerInvariant();
            return (z.GetString(KeyLooted, "")).Split('|').Contains(need);
        }
        public static HashSet<int> OpenedOf(ZDO z)
        {
            var set = new HashSet<int>();
            if (z == null) return set;
            foreach (string p in (z.GetString(KeyOpened, "")).Split(','))
                if (int.TryParse(p, out int i)) set.Add(i);
            return set;
        }
        /// <summary>
        /// With no main crate, as in floating cargo, every crate counts: four crates with {0, 1, 2}
        /// opened stay unlooted until crate 3 is opened.
        /// </summary>
        public static bool Looted(ZDO z, Layout l)
        {
            // looted once every main crate is opened (every crate when none is main)
            HashSet<int> opened = OpenedOf(z);
            var q = l.Crates.Where(c => c.Main).ToList();
            if (q.Count > 0) return q.All(c => opened.Contains(c.Index));
            return l.Crates.All(c => opened.Contains(c.Index));
        }

        public static bool On
        {
            // Reads as enabled until Bind has created the entry, so code running before config
            // binding behaves as if finds were on.
            get { return Enabled == null || Enabled.Value; }
        }

        /// <summary>
        /// Lowercased enum name, for example "wreckage"; TryParse matches only this form.
        /// </summary>
        public static string Name(Kind k) { return k.ToString().ToLowerInvariant(); }
        public static bool TryParse(string s, out Kind k) {
            // The match is exact and case-sensitive against the lowercase names, so "Wreck" does
            // not parse; a new Kind value must be added to this list or its finds read back as
            // unrecognised.
            foreach (Kind c in new[] { Kind.Cargo, Kind.Wreck, Kind.Skerry, Kind.Outpost, Kind.Wreckage })
                if (Name(c) == s) { k = c; return true; }
            k = Kind.Cargo; return false;
        }
        public static string CrateName(Kind kind, Crate c)
        {
            // Any role other than the three named ones takes the default: a "cargo" crate reads
            // "Crate from the hold" in a wreck, "Supply crate" in an outpost and "Floating cargo"
            // elsewhere.
            switch (c.Role)
            {
                case "captain":         return "Captain's chest";
                case "sealed":          return "Sealed crate";           // Wreckage's one crate
                // A "chest" role occurs on skerries and outposts, so a skerry chest reads
                // "Weathered chest".
                case "chest":           return kind == Kind.Outpost ? "Outpost strongroom chest" : "Weathered chest";
                default:                return kind == Kind.Outpost ? "Supply crate" : (kind == Kind.Wreck ? "Crate from the hold" : "Floating cargo");
            }
        }

        /// <summary>
        /// Filled by AddPrefab with setup failure messages; it is static and shared, and nothing
        /// here clears it.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();

        /// <summary>
        /// Finds store a kind by its lowercase name rather than its number, so reordering these
        /// values does not change how saved finds parse.
        /// </summary>
        public enum Kind { Cargo, Wreck, Skerry, Outpost, Wreckage }
    }
}
