/*
 * Runs deep-sea finds on the host. Tick is called repeatedly; it registers the open RPC with the
 * current routed RPC instance and indexes existing anchor ZDOs once. After that, on three separate
 * timers, it keeps guards and lifetimes of known finds, rolls new finds for moving ships, and
 * spreads shore wreckage near players. Each anchor's durable facts live on its ZDO, and the
 * in-memory Find only mirrors them, so Scan and Make can rebuild everything after a restart. A
 * crate open goes through Open, which records the search on the ZDO before rolling, paying and
 * possibly waking a serpent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.Currency;
using ValheimMMO.Humans;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.World;
using Random = UnityEngine.Random;

namespace ValheimMMO.Sailing
{
    // Deep-ocean world finds, run on the server. Each find is one anchor object whose
    // ZDO carries id, seed, tier, zone, level, guards, serpent and kind; every game
    // builds the find from that data. Finds are rolled for ships that keep moving over
    // deep water, wreckage is spread along shallow shores near players, guards stand
    // while a player is within ActiveRange and go after IdleDespawn, and a find goes
    // once it is looted or too old and nobody is near.
    //
    // Opening is one request: the server checks the find, the crate, where the opener
    // stands, the guards and what that character has searched before, then rolls and
    // pays out.
    public static class OceanFindServer
    {
        /// <summary>
        /// A find counts as active while any player is within this XZ distance. Being active
        /// refreshes LastNear, keeps guards spawned and blocks removal. WakeSerpent also warns the
        /// players inside this radius.
        /// </summary>
        public const float ActiveRange  = 160f;
        /// <summary>
        /// Seconds without a nearby player before an active find's guards are despawned. The same
        /// span also prunes ship tracks that have not been seen.
        /// </summary>
        public const float IdleDespawn  = 300f;
        /// <summary>
        /// Seconds a fully looted find remains after the last player left its ActiveRange before it
        /// is removed.
        /// </summary>
        public const float LootedLinger = 120f;
        // How far from a crate the opener may stand
        public const float OpenReach = 9f;
        // A guard further than this from its find is taken away and counted as beaten
        public const float GuardLeash = 45f;

        private const float ShipTick    = 10f; // seconds between ship checks
        /// <summary>
        /// Seconds between TickFinds passes.
        /// </summary>
        private const float FindTick    = 2f;
        /// <summary>
        /// XZ radius in which any object with a creator id blocks a new find.
        /// </summary>
        private const float BuildRange  = 100f;
        /// <summary>
        /// CoastOf searches rings out to this radius. The refusal text "no coast within 3 km"
        /// matches it.
        /// </summary>
        private const float CoastSearch = 3000f;
        /// <summary>
        /// Spacing between CoastOf search rings, giving 20 rings out to CoastSearch.
        /// </summary>
        private const float CoastStep   = 150f;

        // Shipwreck loot: the shore, not the open ocean
        private const float WreckTick  = 20f;
        /// <summary>
        /// Minimum XZ gap between new wreckage and any existing find of any kind, unless forced.
        /// </summary>
        private const float WreckApart = 60f;
        /// <summary>
        /// World-wide cap on wreckage finds. Once it is reached, TickWreckage stops for every
        /// player.
        /// </summary>
        public const int MaxWreckage = 60;

        // Tracks every find ZDO
        private static ZdoSet              _findSet;
        /// <summary>
        /// False until Scan has indexed the existing anchors. While it is false, Tick does nothing
        /// else and IsOrphan reports nothing as orphaned.
        /// </summary>
        private static bool                _scanned;
        // Which routed RPC instance the open RPC was registered on
        private static ZRoutedRpc          _registeredOn;
        /// <summary>
        /// Time.time deadlines for the three timers in Tick. TestTick and TestRollNow zero them to
        /// force a pass.
        /// </summary>
        private static float               _nextShips;
        private static float               _nextFinds;
        private static float               _nextWreck;
        /// <summary>
        /// Lazily built from OceanFinds.ShipPrefabs on first use and then kept.
        /// </summary>
        private static HashSet<int>        _shipHashes;

        // Counters and log for Report
        public static int   Rolls        { get; private set; }
        public static int   Spawned      { get; private set; }
        public static int   RemovedCount { get; private set; }
        public static string LastRefusal { get; private set; } = ""; // why the last ship roll spawned nothing
        /// <summary>
        /// Ring of recent events shown by Report. Note keeps at most 60 entries.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// In-memory state for one anchor ZDO. Kind, Layout, Pos and Rot are read from the ZDO by
        /// Make, and Searched mirrors its Looted string.
        /// </summary>
        private sealed class Find
        {
            public ZDOID        Uid;
            public string       Id;
            public OceanFinds.Kind Kind;
            public OceanFinds.Layout Layout;
            public Vector3      Pos;
            public Quaternion   Rot;
            /// <summary>
            /// Time.time when a player was last within ActiveRange. Make sets it to now so that a
            /// freshly loaded or spawned find is not removed at once.
            /// </summary>
            public float        LastNear;
            /// <summary>
            /// True once a player has come near. It returns to false when guards are despawned for
            /// idleness.
            /// </summary>
            public bool         Active;
            public bool         Adopted;  // guards known after a restart
            public float        WaitSince = -1f; // since it waited for ground to spawn guards on
            /// <summary>
            /// ZDOIDs of the guards that currently exist. The ZDO's Guards int is the number still
            /// to beat; the difference is what KeepGuards spawns.
            /// </summary>
            public readonly List<ZDOID> Guards = new List<ZDOID>();
            public ZDOID          Serpent = ZDOID.None; // the one under the wreck
            // "index:name" pairs searched, kept in ValheimMMO.OF.Looted
            public readonly HashSet<string> Searched = new HashSet<string>();
        }

        // Where a ship was last seen and when it may be rolled for next
        private sealed class ShipTrack
        {
            /// <summary>
            /// Ship position and Time.time at the previous check, used to work out its speed.
            /// </summary>
            public Vector3 Pos;
            public float   At;
            /// <summary>
            /// Time.time before which this ship is not rolled for.
            /// </summary>
            public float   NextRoll;
            /// <summary>
            /// Time.time the ship last had a player aboard. Tracks unseen for IdleDespawn are
            /// dropped.
            /// </summary>
            public float   Seen;
        }

        /// <summary>
        /// Snapshot of one player taken for each tick; none of these objects is kept between ticks.
        /// </summary>
        private sealed class PlayerAt
        {
            /// <summary>
            /// Network peer uid, or the host's own uid for the local player.
            /// </summary>
            public long    Uid;
            public string  Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// Keyed by the id string stored on the anchor. Scan destroys duplicates, so each id has
        /// one Find.
        /// </summary>
        private static readonly Dictionary<string, Find>   Finds = new Dictionary<string, Find>();
        /// <summary>
        /// Per ship ZDO, filled by TickShips and pruned there.
        /// </summary>
        private static readonly Dictionary<ZDOID, ShipTrack> Ships = new Dictionary<ZDOID, ShipTrack>();
        /// <summary>
        /// Last open time per sender, used for the half-second throttle in Open.
        /// </summary>
        private static readonly Dictionary<long, float>    LastOpen = new Dictionary<long, float>();
        /// <summary>
        /// Shared scratch list for FindSectorObjects. Every user clears it first, so no caller may
        /// rely on its contents across another such call.
        /// </summary>
        private static readonly List<ZDO>                  Found = new List<ZDO>();
        /// <summary>
        /// Grid cell from CellOf mapped to the Time.time until which no new wreckage spawns for a
        /// player in, or at a spot in, that cell.
        /// </summary>
        private static readonly Dictionary<string, float>      WreckCooldown = new Dictionary<string, float>();
        /// <summary>
        /// Per character name, compared without case: the Time.time of each wreckage crate opened,
        /// used for the hourly limit.
        /// </summary>
        private static readonly Dictionary<string, List<float>> WreckOpens
            = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Stamps the line with UTC time and drops the oldest entry once there are more than 60.
        /// </summary>
        private static void Note(string line) {
            Log.Add(string.Format("{0:HH:mm:ss} {1}", DateTime.UtcNow, line));
            if (Log.Count > 60) Log.RemoveAt(0);
        }

        // ---------------------------------------------------------------- tick -----

        public static void Tick() {
            // Runs only on the server with every manager present. Caches are reset only when ZNet
            // itself is gone, so a new world session rescans and registers again.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null) {
                if (ZNet.instance == null) {
                    Finds.Clear();
                    Ships.Clear();
                    _scanned = false;
                    _registeredOn = null;
                }
                return;
            }
            // Registration belongs to a ZRoutedRpc instance, so it is repeated whenever the
            // instance changes, such as after joining a new session.
            if (_registeredOn != ZRoutedRpc.instance && ZRoutedRpc.instance != null) {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZDOID, int>("ValheimMMO_OceanOpen", RPC_Open);
            }
            // Scan may need several calls until the index is ready. The timers start only on the
            // call after it succeeds.
            if (!_scanned) {
                Scan();
                return;
            }
            float now = Time.time;
            // Each deadline is moved forward before its work runs, so every pass waits a full
            // interval after the one before.
            if (now >= _nextFinds) {
                _nextFinds = now + FindTick;
                TickFinds(Players());
            }
            if (now >= _nextShips) {
                _nextShips = now + ShipTick;
                // The deadline advances even while finds are off, so turning them on resumes
                // within one ShipTick.
                if (OceanFinds.On) TickShips(Players());
            }
            if (now >= _nextWreck) {
                _nextWreck = now + WreckTick;
                // Wreckage also needs its own economy switch besides OceanFinds.On.
                if (OceanFinds.On && EconomyLevers.Wreckage) TickWreckage(Players());
            }
        }

        /// <summary>
        /// Indexes anchors saved with the world. Anchors with an unknown kind, an empty id, or an
        /// id already taken are destroyed; the first ZDO seen for an id wins.
        /// </summary>
        private static void Scan() {
            if (_findSet == null)
                _findSet = WorldIndex.Track("oceanFinds", "MMO_OceanFind".GetStableHashCode());
            // The tracked set fills in over time; until then Tick retries on each call.
            if (!_findSet.Ready) return;
            foreach (ZDO z in _findSet.LiveNow()) {
                OceanFinds.Kind kind;
                if (!OceanFinds.KindOf(z, out kind)) {
                    DestroyZdo(z);
                    continue;
                }
                string id = z.GetString("ValheimMMO.OF.Id", "");
                if (id.Length == 0 || Finds.ContainsKey(id)) {
                    DestroyZdo(z);
                    continue;
                }
                Finds[id] = Make(z, id, kind);
            }
            _scanned = true;
            Note(string.Format("{0} finds in the world at start", Finds.Count));
            Plugin.Log.LogInfo(string.Format("Ocean finds: {0} in the world", Finds.Count));
        }

        /// <summary>
        /// The layout comes from kind and seed alone, so every game rebuilds the same crates and
        /// posts from the ZDO. A missing seed reads as 1.
        /// </summary>
        private static Find Make(ZDO z, string id, OceanFinds.Kind kind) {
            Find f = new Find {
                Uid = z.m_uid,
                Id = id,
                Kind = kind,
                Pos = z.GetPosition(),
                Rot = z.GetRotation(),
                Layout = OceanFinds.LayoutOf(kind, z.GetInt("ValheimMMO.OF.Seed", 1)),
                LastNear = Time.time
            };
            // Looted holds "index:name" keys joined by "|"; empty pieces are skipped.
            foreach (string key in z.GetString("ValheimMMO.OF.Looted", "").Split('|'))
                if (key.Length > 0) f.Searched.Add(key);
            return f;
        }

        /// <summary>
        /// Ready remote peers are placed at their reference position, and a host's own player at
        /// its transform. A dedicated server adds no local entry.
        /// </summary>
        private static List<PlayerAt> Players() {
            List<PlayerAt> list = new List<PlayerAt>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (peer.IsReady())
                    list.Add(new PlayerAt { Uid = peer.m_uid, Name = NameOf(peer.m_uid), Pos = peer.GetRefPos() });
            }
            if (Player.m_localPlayer != null)
                list.Add(new PlayerAt {
                    Uid = ZNet.GetUID(),
                    Name = Player.m_localPlayer.GetPlayerName(),
                    Pos = Player.m_localPlayer.transform.position
                });
            return list;
        }

        /// <summary>
        /// Resolves the character name for the uid, trying CharacterServer first and then
        /// ServerPlayers. A null or empty result makes Open refuse silently.
        /// </summary>
        private static string NameOf(long uid) {
            if (Player.m_localPlayer != null && uid == ZNet.GetUID())
                return Player.m_localPlayer.GetPlayerName();
            return CharacterServer.CharacterOf(uid) ?? ServerPlayers.NameOf(uid);
        }

        /// <summary>
        /// Unlike Players, this prefers the character ZDO position, because Open checks reach
        /// against the crate. Null means the peer is unknown or not ready.
        /// </summary>
        private static Vector3? PosOf(long uid) {
            if (Player.m_localPlayer != null && uid == ZNet.GetUID())
                return Player.m_localPlayer.transform.position;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null || !peer.IsReady()) return null;
            // The character's own position; the peer's reference position until it has one
            ZDO ch = !peer.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            return ch != null ? ch.GetPosition() : peer.GetRefPos();
        }

        /// <summary>
        /// Deep means ground at least DeepDepth (never less than 2) below the water line in an
        /// Ocean biome. For example, with a water line of 30 and DeepDepth 10, the height must be
        /// under 20.
        /// </summary>
        private static bool Deep(float x, float z) {
            WorldGenerator gen = WorldGenerator.instance;
            return gen.GetHeight(x, z) < OceanFinds.Water - Mathf.Max(2f, OceanFinds.DeepDepth.Value)
                && gen.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.Ocean;
        }

        // ------------------------------------------------------------ ship watching

        private static HashSet<int> ShipHashes {
            get {
                if (_shipHashes == null)
                    _shipHashes = new HashSet<int>(OceanFinds.ShipPrefabs.Select(s => s.GetStableHashCode()));
                return _shipHashes;
            }
        }

        /// <summary>
        /// The first pass links each player over deep water to the nearest ship within 10 m and
        /// groups them as crew. The second pass tracks each crewed ship's speed and rolls a find
        /// when it keeps moving and its timer allows.
        /// </summary>
        private static void TickShips(List<PlayerAt> players) {
            float now = Time.time;
            Dictionary<ZDOID, List<PlayerAt>> aboard = new Dictionary<ZDOID, List<PlayerAt>>();
            foreach (PlayerAt p in players) {
                if (!Deep(p.Pos.x, p.Pos.z)) continue;
                Found.Clear();
                // Searches the sectors around the player's zone; Found is cleared first because it
                // is shared.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(p.Pos), new SimulationDistance(1, 0, false), Found, null);
                ZDO ship = null;
                // Starting best at 10 means only a ship within 10 m counts as the one the player
                // is on.
                float best = 10f;
                foreach (ZDO z in Found) {
                    if (!ShipHashes.Contains(z.GetPrefab())) continue;
                    float d = Vector3.Distance(z.GetPosition(), p.Pos);
                    if (d < best) {
                        best = d;
                        ship = z;
                    }
                }
                if (ship == null) continue;
                List<PlayerAt> crew;
                if (!aboard.TryGetValue(ship.m_uid, out crew))
                    aboard[ship.m_uid] = crew = new List<PlayerAt>();
                crew.Add(p);
            }

            foreach (KeyValuePair<ZDOID, List<PlayerAt>> kv in aboard) {
                ZDO ship = ZDOMan.instance.GetZDO(kv.Key);
                if (ship == null) continue;
                Vector3 pos = ship.GetPosition();
                ShipTrack track;
                // The first sighting only records the ship. Its first roll is staggered between
                // half and all of RollSeconds so that ships do not roll together.
                if (!Ships.TryGetValue(kv.Key, out track)) {
                    Ships[kv.Key] = new ShipTrack {
                        Pos = pos, At = now, Seen = now,
                        NextRoll = now + RollSeconds * Random.Range(0.5f, 1f)
                    };
                    continue;
                }
                Vector3 moved = pos - track.Pos;
                moved.y = 0f;
                // XZ speed in m/s, dividing by at least one second. For example, 120 m over a 10 s
                // check gives 12 and may roll, while 10 m over 10 s gives 1, below 1.5, and is
                // skipped.
                float speed = moved.magnitude / Mathf.Max(1f, now - track.At);
                track.Pos = pos;
                track.At = now;
                track.Seen = now;
                if (speed < 1.5f || now < track.NextRoll) continue;
                // The next roll is scheduled before the chance check, so a failed chance still
                // waits a full RollSeconds.
                track.NextRoll = now + RollSeconds;
                Rolls++;
                if (Random.value >= Mathf.Clamp01(OceanFinds.RollChance.Value)) continue;
                // The find is placed along the heading since the last check, and the crew is
                // passed in so they can be told about it.
                string refusal = TrySpawn(pos, moved.normalized, null, kv.Value, false, -1, out _);
                if (refusal != null) {
                    LastRefusal = refusal;
                    Note(string.Format("roll for ship {0}: {1}", kv.Key, refusal));
                }
            }

            // Collected into a list first because entries are removed from Ships during the loop.
            foreach (ZDOID gone in Ships.Where(kv => now - kv.Value.Seen > IdleDespawn).Select(kv => kv.Key).ToList())
                Ships.Remove(gone);
        }

        /// <summary>
        /// At least 0.25 minutes, which is 15 s. A setting of 5 gives 300 s.
        /// </summary>
        private static float RollSeconds {
            get { return Mathf.Max(0.25f, OceanFinds.RollMinutes.Value) * 60f; }
        }

        // ---------------------------------------------------------------- spawn ----

        public static Zones.Zone CoastOf(Vector3 at) {
            WorldGenerator gen = WorldGenerator.instance;
            float land = OceanFinds.Water + 1f;
            for (float r = CoastStep; r <= CoastSearch; r += CoastStep) {
                int steps = Mathf.Clamp(Mathf.RoundToInt(6.2831855f * r / 200f), 12, 48);
                for (int i = 0; i < steps; i++) {
                    float angle = i * 2f * Mathf.PI / steps;
                    float x = at.x + Mathf.Cos(angle) * r;
                    float z = at.z + Mathf.Sin(angle) * r;
                    // Land means ground at least 1 m above the water line.
                    if (gen.GetHeight(x, z) < land) continue;
                    Zones.Zone zone = Zones.ForBiome(gen.GetBiome(x, z, 0.02f, false));
                    if (zone != null) return zone;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null on success, otherwise a refusal text. Force skips the on switch, MaxFinds,
        /// the depth and spacing checks, build proximity and the need for a coast; the id is set
        /// only on success.
        /// </summary>
        private static string TrySpawn(Vector3 origin, Vector3 dir, OceanFinds.Kind? kind, List<PlayerAt> aboard,
            bool force, int serpent, out string id)
        {
            id = null;
            if (!OceanFinds.On && !force) return "ocean finds are off";
            // Wreckage has its own cap and is not counted against MaxFinds.
            int count = Finds.Values.Count(f => f.Kind != OceanFinds.Kind.Wreckage);
            if (count >= Mathf.Max(0, OceanFinds.MaxFinds.Value) && !force)
                return string.Format("the world has {0} finds (MaxFinds)", count);

            dir.y = 0f;
            // A near-zero heading, such as from a ship that did not move or a test, is replaced by
            // a random horizontal direction.
            if (dir.sqrMagnitude < 0.01f)
                dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            dir.Normalize();
            // Horizontal perpendicular to dir, used for the sideways jitter.
            Vector3 side = new Vector3(dir.z, 0f, -dir.x);
            // The spot lies Ahead metres forward (at least 30) and up to 30 m to either side.
            Vector3 spot = origin + dir * Mathf.Max(30f, OceanFinds.Ahead.Value) + side * Random.Range(-30f, 30f);

            if (!force) {
                if (!Deep(spot.x, spot.z)) return "not deep ocean ahead";
                // Eight points on a 22 m ring around the spot must also be deep, which keeps finds
                // off shelf edges.
                for (int i = 0; i < 8; i++) {
                    float angle = i * Mathf.PI / 4f;
                    if (!Deep(spot.x + Mathf.Cos(angle) * 22f, spot.z + Mathf.Sin(angle) * 22f))
                        return "too close to shallows";
                }
                Find near = Finds.Values.FirstOrDefault(f => Utils.DistanceXZ(f.Pos, spot) < OceanFinds.MinApart.Value);
                if (near != null)
                    return string.Format("another find ({0}) within {1:0} m", near.Id, OceanFinds.MinApart.Value);
                string build = BuildNear(spot);
                if (build != null) return build;
            }

            Zones.Zone zone = CoastOf(spot);
            if (zone == null && !force) return "no coast within 3 km";
            // A forced spawn with no coast falls back to the first zone.
            if (zone == null) zone = Zones.All[0];
            // A zone above the highest open tier is replaced by the Zones.All entry at index
            // MaxOpenTier, clamped into range.
            if (zone.Tier > LootRoller.MaxOpenTier)
                zone = Zones.All[Mathf.Clamp(LootRoller.MaxOpenTier, 0, Zones.All.Length - 1)];

            OceanFinds.Kind picked = kind ?? PickKind();
            bool midTier = zone.Tier >= 2 && zone.Tier <= 6;
            // A serpent is possible only under a Wreck. A serpent argument of -1 rolls
            // SerpentChance for tiers 2..6, 0 forbids it, and a positive value forces it.
            bool withSerpent = picked == OceanFinds.Kind.Wreck
                && (serpent >= 0 ? serpent > 0 : midTier && Random.value < OceanFinds.SerpentChance.Value);

            GameObject prefab = ZNetScene.instance.GetPrefab("MMO_OceanFind");
            if (prefab == null) return "the anchor prefab is not registered";
            // The find faces roughly along the heading, turned by up to 60 degrees either way.
            float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + Random.Range(-60f, 60f);
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(spot.x, OceanFinds.Water, spot.z),
                Quaternion.Euler(0f, yaw, 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) {
                UnityEngine.Object.Destroy(go);
                return "the anchor has no ZDO";
            }
            ZDO zdo = view.GetZDO();
            // The id combines the low 16 bits of the ZDO's UserID with its ID, both in hex. For
            // example, UserID 0x12345678 and ID 42 give "of5678-2a".
            id = string.Format("of{0:x}-{1:x}", zdo.m_uid.UserID & 0xFFFF, zdo.m_uid.ID);
            zdo.Set("ValheimMMO.OF.Id", id);
            zdo.Set("ValheimMMO.OF.Seed", Random.Range(1, int.MaxValue));
            zdo.Set("ValheimMMO.OF.Tier", zone.Tier);
            zdo.Set("ValheimMMO.OF.Zone", zone.Name);
            // Unity's int Range excludes the upper bound, hence Max + 1 so that Max itself can be
            // chosen.
            zdo.Set("ValheimMMO.OF.Level", Random.Range(zone.Min, zone.Max + 1));
            // Stored in world seconds, so the age survives restarts, unlike Time.time.
            zdo.Set("ValheimMMO.OF.Born", (long)ZNet.instance.GetTimeSeconds());
            zdo.Set("ValheimMMO.OF.Guards", OceanFinds.GuardCount(picked));
            // Serpent state: 0 none, 1 asleep (set here), 2 woken (set by WakeSerpent and required
            // by Adopt).
            zdo.Set("ValheimMMO.OF.Serpent", withSerpent ? 1 : 0);
            zdo.Set("ValheimMMO.OF.Kind", OceanFinds.Name(picked));
            // Make reads the values just written back from the ZDO, so the in-memory find matches
            // what a restart would load.
            Finds[id] = Make(zdo, id, picked);
            Spawned++;
            Note(string.Format("{0}: {1} at {2:0},{3:0}, {4} coast{5}",
                id, OceanFinds.Name(picked), spot.x, spot.z, zone.Name, withSerpent ? ", a serpent under it" : ""));

            string message;
            switch (picked) {
                case OceanFinds.Kind.Skerry:
                    message = "A rock juts out of the sea ahead, and someone stands on it.";
                    break;
                case OceanFinds.Kind.Wreck:
                    message = "A wreck lies in the water ahead.";
                    break;
                case OceanFinds.Kind.Cargo:
                    message = "Something floats in the water ahead.";
                    break;
                default:
                    message = "A wooden fort on posts stands in the sea ahead.";
                    break;
            }
            // Only the crew of the rolling ship is told; a null crew tells nobody.
            foreach (PlayerAt p in aboard ?? new List<PlayerAt>())
                Tell(p.Uid, message);
            return null;
        }

        /// <summary>
        /// Weighted pick with negative weights treated as zero. For example, weights 4, 3, 2, 1 and
        /// a roll of 5.5 give Wreck. If every weight is 0, the roll stays under 0.001, no cargo
        /// test passes, and the result is Outpost.
        /// </summary>
        private static OceanFinds.Kind PickKind() {
            float cargo   = Mathf.Max(0f, OceanFinds.CargoWeight.Value);
            float wreck   = Mathf.Max(0f, OceanFinds.WreckWeight.Value);
            float skerry  = Mathf.Max(0f, OceanFinds.SkerryWeight.Value);
            float outpost = Mathf.Max(0f, OceanFinds.OutpostWeight.Value);
            float roll = Random.value * Mathf.Max(0.001f, cargo + wreck + skerry + outpost);
            if (roll < cargo) return OceanFinds.Kind.Cargo;
            if (roll < cargo + wreck) return OceanFinds.Kind.Wreck;
            if (roll < cargo + wreck + skerry) return OceanFinds.Kind.Skerry;
            return OceanFinds.Kind.Outpost;
        }

        /// <summary>
        /// Looks two sectors around the spot's zone for any object with a creator id within
        /// BuildRange. It returns a refusal text, or null when there is none.
        /// </summary>
        private static string BuildNear(Vector3 spot) {
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(spot), new SimulationDistance(2, 0, false), Found, null);
            foreach (ZDO z in Found) {
                if (z.GetLong(ZDOVars.s_creator, 0L) != 0L && Utils.DistanceXZ(z.GetPosition(), spot) < BuildRange)
                    return string.Format("a player's build within {0:0} m", BuildRange);
            }
            return null;
        }

        // ---------------------------------------------------------------- wreckage -

        private static string CellOf(Vector3 p) {
            float size = Mathf.Max(50f, EconomyLevers.WreckSearchRadius);
            return Mathf.FloorToInt(p.x / size).ToString() + ":" + Mathf.FloorToInt(p.z / size).ToString();
        }

        /// <summary>
        /// Accepts water 1.2 to 8 m deep. It then looks at 12 points on an 80 m ring, and the first
        /// point more than 0.5 m above the water line decides the zone through its biome; that zone
        /// can be null if the biome maps to none.
        /// </summary>
        public static Zones.Zone ShallowCoast(Vector3 spot) {
            WorldGenerator gen = WorldGenerator.instance;
            float height = gen.GetHeight(spot.x, spot.z);
            float depth = OceanFinds.Water - height;
            if (depth < 1.2f || depth > 8f) return null;
            for (int i = 0; i < 12; i++) {
                float angle = i * Mathf.PI / 6f;
                float x = spot.x + Mathf.Cos(angle) * 80f;
                float z = spot.z + Mathf.Sin(angle) * 80f;
                if (gen.GetHeight(x, z) > OceanFinds.Water + 0.5f)
                    return Zones.ForBiome(gen.GetBiome(x, z, 0.02f, false));
            }
            return null;
        }

        /// <summary>
        /// Handles each player in turn. The world cap ends the pass, while a player's local cap or
        /// a cooling cell only skips that player. Up to six random spots 40 m to 0.8 of the radius
        /// away are tried, stopping at the first spawn.
        /// </summary>
        private static void TickWreckage(List<PlayerAt> players) {
            float now = Time.time;
            float radius = EconomyLevers.WreckSearchRadius;
            foreach (PlayerAt p in players) {
                // Recounted for each player because a spawn for an earlier player raises the
                // total.
                if (Finds.Values.Count(f => f.Kind == OceanFinds.Kind.Wreckage) >= MaxWreckage) return;
                if (Finds.Values.Count(f => f.Kind == OceanFinds.Kind.Wreckage && Utils.DistanceXZ(f.Pos, p.Pos) < radius)
                    >= EconomyLevers.WreckNodesPerCoast) continue;
                float until;
                if (WreckCooldown.TryGetValue(CellOf(p.Pos), out until) && now < until) continue;
                for (int tries = 0; tries < 6; tries++) {
                    float angle = Random.Range(0f, 6.2831855f);
                    float dist = Random.Range(40f, radius * 0.8f);
                    Vector3 spot = new Vector3(p.Pos.x + Mathf.Cos(angle) * dist, 0f, p.Pos.z + Mathf.Sin(angle) * dist);
                    float cellUntil;
                    // The candidate spot's own cell may be cooling even when the player's cell is
                    // not.
                    if (WreckCooldown.TryGetValue(CellOf(spot), out cellUntil) && now < cellUntil) continue;
                    if (SpawnWreckage(spot, out _) == null) break;
                }
            }
        }

        /// <summary>
        /// Builds a wreckage anchor on the same anchor prefab with no guards and no serpent and an
        /// id starting "wk". Force skips the shallow-shore, spacing and build checks and falls back
        /// to the first zone.
        /// </summary>
        public static string SpawnWreckage(Vector3 spot, out string id, bool force = false) {
            id = null;
            Zones.Zone zone = ShallowCoast(spot);
            if (zone == null && !force) return "not shallow water near a shore";
            if (!force && Finds.Values.Any(f => Utils.DistanceXZ(f.Pos, spot) < WreckApart))
                return "another find is near";
            if (!force) {
                string build = BuildNear(spot);
                if (build != null) return build;
            }
            if (zone == null) zone = Zones.All[0];
            if (zone.Tier > LootRoller.MaxOpenTier)
                zone = Zones.All[Mathf.Clamp(LootRoller.MaxOpenTier, 0, Zones.All.Length - 1)];

            GameObject prefab = ZNetScene.instance.GetPrefab("MMO_OceanFind");
            if (prefab == null) return "the anchor prefab is not registered";
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(spot.x, OceanFinds.Water, spot.z),
                Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) {
                UnityEngine.Object.Destroy(go);
                return "the anchor has no ZDO";
            }
            ZDO zdo = view.GetZDO();
            id = string.Format("wk{0:x}-{1:x}", zdo.m_uid.UserID & 0xFFFF, zdo.m_uid.ID);
            zdo.Set("ValheimMMO.OF.Id", id);
            zdo.Set("ValheimMMO.OF.Seed", Random.Range(1, int.MaxValue));
            zdo.Set("ValheimMMO.OF.Tier", zone.Tier);
            zdo.Set("ValheimMMO.OF.Zone", zone.Name);
            zdo.Set("ValheimMMO.OF.Level", Random.Range(zone.Min, zone.Max + 1));
            zdo.Set("ValheimMMO.OF.Born", (long)ZNet.instance.GetTimeSeconds());
            zdo.Set("ValheimMMO.OF.Guards", 0);
            zdo.Set("ValheimMMO.OF.Serpent", 0);
            zdo.Set("ValheimMMO.OF.Kind", OceanFinds.Name(OceanFinds.Kind.Wreckage));
            Finds[id] = Make(zdo, id, OceanFinds.Kind.Wreckage);
            Spawned++;
            Note(string.Format("{0}: wreckage at {1:0},{2:0}, {3} shore", id, spot.x, spot.z, zone.Name));
            return null;
        }

        /// <summary>
        /// Sliding one-hour window per name; entries older than an hour are pruned on each check.
        /// With a limit of 3, opens at t=100, 1000 and 2000, and now at t=3000, the wait is
        /// 3600-2900=700 s, shown as 12 minutes.
        /// </summary>
        public static bool WreckAllowed(string name, out string message) {
            message = null;
            List<float> opens;
            // A name with no recorded opens is always allowed.
            if (!WreckOpens.TryGetValue(name ?? "", out opens)) return true;
            opens.RemoveAll(t => Time.time - t > 3600f);
            if (opens.Count < EconomyLevers.WreckMaxPerHour) return true;
            float wait = 3600f - (Time.time - opens.Min());
            message = string.Format("You have opened {0} sealed crates this hour. The next one can be opened in {1} minutes.",
                opens.Count, Mathf.CeilToInt(wait / 60f));
            return false;
        }

        /// <summary>
        /// Coin is the average kill at the reward level times WreckCoinKills, varied by ±20% and
        /// scaled by DropMult, with a minimum of 1. Supplies are one trash stack worth about
        /// WreckSupplyKills kills at its price, at least 1, or nothing when no trash item exists
        /// for the level.
        /// </summary>
        private static void RollWreckage(ZDO z, string name, out long copper, out List<ItemDrop.ItemData> items) {
            items = new List<ItemDrop.ItemData>();
            // LevelSync adjusts the level for this character, and the result is capped at the open
            // level cap.
            int level = Mathf.Min(LevelSync.RewardLevel(name, z.GetInt("ValheimMMO.OF.Level", 1)), OpenZones.LevelCap);
            float kill = Economy.KillAverage(level);
            copper = Math.Max(1L, (long)Mathf.Round(kill * EconomyLevers.WreckCoinKills * Random.Range(0.8f, 1.2f)
                * EconomyLevers.DropMult));
            EconomyLevers.TrashItem trash = EconomyLevers.TrashFor(level);
            int count = trash == null ? 0
                : Mathf.Max(1, Mathf.RoundToInt(kill * EconomyLevers.WreckSupplyKills / Mathf.Max(1, EconomyLevers.TrashPrice(trash))));
            ItemDrop.ItemData item = count > 0 ? ItemCodec.NewItem(trash.Prefab, count, 1) : null;
            if (item != null) items.Add(item);
        }

        // ---------------------------------------------------------------- finds ----

        private static void TickFinds(List<PlayerAt> players) {
            float now = Time.time;
            double worldNow = ZNet.instance.GetTimeSeconds();
            // Falls back to 1200 s when EnvMan is absent. This length turns LifetimeDays into
            // seconds.
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;
            foreach (Find f in Finds.Values.ToList()) {
                ZDO z = ZDOMan.instance.GetZDO(f.Uid);
                if (z == null) {
                    Finds.Remove(f.Id);
                    Note(f.Id + ": gone from the world");
                    continue;
                }
                // With no players, the distance is MaxValue, so every find counts as far away.
                float nearest = players.Count == 0 ? float.MaxValue : players.Min(p => Utils.DistanceXZ(p.Pos, f.Pos));
                if (nearest < ActiveRange) {
                    f.LastNear = now;
                    f.Active = true;
                    if (OceanFinds.GuardCount(f.Kind) > 0) KeepGuards(f, z);
                } else if (f.Active && now - f.LastNear > IdleDespawn) {
                    DespawnGuards(f);
                    f.Active = false;
                }
                if (nearest < ActiveRange) continue;
                // A missing Born reads as now, giving an age of 0.
                double age = worldNow - z.GetLong("ValheimMMO.OF.Born", (long)worldNow);
                if (OceanFinds.Looted(z, f.Layout) && now - f.LastNear > LootedLinger)
                    Remove(f, z, "looted, nobody near");
                else if (age > Mathf.Max(0.05f, OceanFinds.LifetimeDays.Value) * day && now - f.LastNear > 60f)
                    Remove(f, z, string.Format("{0:0.0} days old", age / day));
            }
        }

        /// <summary>
        /// Prunes guards that are gone or that strayed past GuardLeash, counting each as beaten on
        /// the ZDO, then spawns the shortfall at the layout's posts. For example, with 3 left and 3
        /// listed, one dead and one 50 m away leave 1 to beat and spawn none.
        /// </summary>
        private static void KeepGuards(Find f, ZDO z) {
            int left = z.GetInt("ValheimMMO.OF.Guards", 0);
            if (!f.Adopted) Adopt(f, z, left);
            int before = left;
            for (int i = f.Guards.Count - 1; i >= 0; i--) {
                ZDO guard = ZDOMan.instance.GetZDO(f.Guards[i]);
                if (guard != null && Utils.DistanceXZ(guard.GetPosition(), f.Pos) < GuardLeash) continue;
                if (guard != null) DestroyZdo(guard);
                f.Guards.RemoveAt(i);
                // Left never drops below zero even if more guards are listed than remain to beat.
                left = Mathf.Max(0, left - 1);
            }
            if (left != before) {
                SetZ(z, "ValheimMMO.OF.Guards", left);
                if (left == 0) Note(f.Id + ": its defenders are beaten");
            }
            int missing = left - f.Guards.Count;
            if (missing <= 0) return;

            // Spawning waits until the anchor is instantiated here and its OceanFindView reports
            // it built, since the posts need that ground.
            ZNetView view = ZNetScene.instance.FindInstance(z);
            OceanFindView built = view != null ? view.GetComponent<OceanFindView>() : null;
            if (built == null || !built.Built) {
                if (f.WaitSince < 0f) f.WaitSince = Time.time;
                // After waiting 30 s the find is left unguarded by setting its count to 0, which
                // also frees its guarded crates.
                if (Time.time - f.WaitSince > 30f) {
                    SetZ(z, "ValheimMMO.OF.Guards", 0);
                    Note(f.Id + ": no ground on the server for its guards; left unguarded");
                }
                return;
            }
            f.WaitSince = -1f;

            // The zone comes from the stored tier clamped into Zones.All, and the stored level
            // defaults to the zone minimum.
            Zones.Zone zone = Zones.All[Mathf.Clamp(z.GetInt("ValheimMMO.OF.Tier", 0), 0, Zones.All.Length - 1)];
            int level = z.GetInt("ValheimMMO.OF.Level", zone.Min);
            List<string> roster = Roster(f.Kind, zone);
            if (roster.Count == 0) {
                SetZ(z, "ValheimMMO.OF.Guards", 0);
                Note(f.Id + ": no creature for its guards; left unguarded");
                return;
            }
            for (int i = 0; i < missing && roster.Count > 0; i++) {
                int n = f.Guards.Count;
                // The guard's index in the list picks its post and its creature, both cycling, so
                // refilling gaps reuses positions in order.
                Vector3 post = f.Layout.Posts[n % f.Layout.Posts.Count];
                Character c = SpawnCreature(roster[n % roster.Count],
                    OceanFinds.ToWorld(f.Pos, f.Rot, post) + Vector3.up * 0.3f, f, "guard",
                    Mathf.Clamp(level + Random.Range(-1, 2), zone.Min, zone.Max));
                // A failed spawn is skipped; the shortfall is retried on the next pass.
                if (c == null) continue;
                // The first guard of an outpost is asked to be elite.
                if (f.Kind == OceanFinds.Kind.Outpost && n == 0)
                    MobLevels.RequestRank(c, MobRank.Elite);
                f.Guards.Add(c.GetComponent<ZNetView>().GetZDO().m_uid);
            }
        }

        /// <summary>
        /// Outposts in a biome with a human band get five humans: warrior, archer, warrior, archer,
        /// then a caster if the band has one, else a warrior. Other finds use a fixed creature trio
        /// per biome. Names without a Character prefab are dropped, and Draugr is the last
        /// fallback.
        /// </summary>
        private static List<string> Roster(OceanFinds.Kind kind, Zones.Zone zone) {
            List<string> names = new List<string>();
            HumanRoster.Band band = kind == OceanFinds.Kind.Outpost ? HumanRoster.ForBiome(zone.Biome) : null;
            if (band != null) {
                bool caster = HumanRoster.Archetypes(band).Contains(Archetype.Caster);
                foreach (Archetype a in new[] {
                    Archetype.Warrior, Archetype.Archer, Archetype.Warrior, Archetype.Archer,
                    caster ? Archetype.Caster : Archetype.Warrior })
                    names.Add(HumanRoster.PrefabName(band, a));
            } else {
                string[] set;
                switch (zone.Biome) {
                    case Heightmap.Biome.Meadows:
                        set = new[] { "Greyling", "Greyling", "Neck" };
                        break;
                    case Heightmap.Biome.BlackForest:
                        set = new[] { "Greydwarf", "Greydwarf_Shaman", "Greydwarf_Elite" };
                        break;
                    case Heightmap.Biome.Swamp:
                        set = new[] { "Draugr", "Draugr_Ranged", "Draugr_Elite" };
                        break;
                    case Heightmap.Biome.Mountain:
                        set = new[] { "Ulv", "Ulv", "Fenring" };
                        break;
                    case Heightmap.Biome.Plains:
                        set = new[] { "Goblin", "GoblinArcher", "GoblinBrute" };
                        break;
                    case Heightmap.Biome.Mistlands:
                        set = new[] { "Seeker", "Seeker", "SeekerBrute" };
                        break;
                    case Heightmap.Biome.AshLands:
                        set = new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage" };
                        break;
                    default:
                        set = new[] { "Skeleton_DeepNorth", "Greydwarf_Frozen", "Greydwarf_Shaman_Frozen" };
                        break;
                }
                if (kind == OceanFinds.Kind.Outpost)
                    set = set.Concat(set).Take(5).ToArray();
                names.AddRange(set);
            }
            List<string> usable = names.Where(n => ZNetScene.instance.GetPrefab(n)?.GetComponent<Character>() != null).ToList();
            if (usable.Count == 0 && ZNetScene.instance.GetPrefab("Draugr") != null)
                usable.Add("Draugr");
            return usable;
        }

        /// <summary>
        /// Humans go through BanditCamps and other creatures through a plain instantiate with
        /// random yaw. The find id and role tags on the ZDO are what Adopt and IsOrphan match
        /// against. Null means no valid spawn.
        /// </summary>
        private static Character SpawnCreature(string prefab, Vector3 pos, Find f, string role, int level) {
            GameObject source = ZNetScene.instance.GetPrefab(prefab);
            if (source == null || source.GetComponent<Character>() == null) return null;
            Character c = HumanRoster.IsHuman(prefab)
                ? BanditCamps.SpawnHuman(source, pos, -1)
                : UnityEngine.Object.Instantiate(source, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<Character>();
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) {
                if (c != null) UnityEngine.Object.Destroy(c.gameObject);
                return null;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set("ValheimMMO.OceanFind", f.Id);
            zdo.Set("ValheimMMO.OF.Role", role);
            // The level is never below the prefab's own floor.
            MobLevels.SetZoneLevel(c, Mathf.Max(level, MobLevels.FloorOf(prefab)));
            c.GetBaseAI()?.SetPatrolPoint();
            return c;
        }

        // Takes back the guards and the serpent that were saved with the world
        private static void Adopt(Find f, ZDO anchor, int left) {
            // Set first so that Adopt runs only once for each Find, even when nothing is found.
            f.Adopted = true;
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(f.Pos), new SimulationDistance(1, 0, false), Found, null);
            foreach (ZDO z in Found) {
                if (z.GetString("ValheimMMO.OceanFind", "") != f.Id) continue;
                string role = z.GetString("ValheimMMO.OF.Role", "");
                // Guards are taken back only up to the number still to beat, and the serpent only
                // when the anchor says it was woken. Every other object tagged with this find id
                // is destroyed.
                if (role == "guard" && f.Guards.Count < left && !f.Guards.Contains(z.m_uid))
                    f.Guards.Add(z.m_uid);
                else if (role == "serpent" && f.Serpent.IsNone() && anchor.GetInt("ValheimMMO.OF.Serpent", 0) == 2)
                    f.Serpent = z.m_uid;
                else
                    DestroyZdo(z);
            }
        }

        /// <summary>
        /// Only the live objects go; the ZDO's guard count is untouched, so the same number
        /// respawns when a player comes back.
        /// </summary>
        private static void DespawnGuards(Find f) {
            foreach (ZDOID uid in f.Guards) {
                ZDO z = ZDOMan.instance.GetZDO(uid);
                if (z != null) DestroyZdo(z);
            }
            f.Guards.Clear();
        }

        /// <summary>
        /// Destroys guards, any serpent, then the anchor, and forgets the find.
        /// </summary>
        private static void Remove(Find f, ZDO z, string why) {
            DespawnGuards(f);
            ZDO serpent = f.Serpent.IsNone() ? null : ZDOMan.instance.GetZDO(f.Serpent);
            if (serpent != null) DestroyZdo(serpent);
            Finds.Remove(f.Id);
            DestroyZdo(z);
            RemovedCount++;
            Note(f.Id + ": removed (" + why + ")");
        }

        /// <summary>
        /// The state is set to 2 before spawning, so it never wakes twice even when the spawn
        /// fails. Tier 6 and above uses BonemawSerpent if that prefab exists. The serpent appears
        /// at local offset (-9, -4, 0) one level above the find, with 25 assumed when no level is
        /// stored.
        /// </summary>
        private static void WakeSerpent(Find f, ZDO z, long opener) {
            SetZ(z, "ValheimMMO.OF.Serpent", 2);
            string prefab = z.GetInt("ValheimMMO.OF.Tier", 2) >= 6 && ZNetScene.instance.GetPrefab("BonemawSerpent") != null
                ? "BonemawSerpent" : "Serpent";
            Vector3 pos = OceanFinds.ToWorld(f.Pos, f.Rot, new Vector3(-9f, -4f, 0f));
            Character c = SpawnCreature(prefab, pos, f, "serpent", z.GetInt("ValheimMMO.OF.Level", 25) + 1);
            if (c == null) {
                Note(f.Id + ": no " + prefab + " to wake");
                return;
            }
            f.Serpent = c.GetComponent<ZNetView>().GetZDO().m_uid;
            foreach (PlayerAt p in Players().Where(p => Utils.DistanceXZ(p.Pos, f.Pos) < ActiveRange))
                Tell(p.Uid, "!Something stirs under the wreck!");
            Note(f.Id + ": the " + prefab + " under the wreck woke (opened by " + NameOf(opener) + ")");
        }

        // ---------------------------------------------------------------- open -----

        private static void RPC_Open(long sender, ZDOID uid, int index)
        {
            try {
                Tell(sender, Open(sender, uid, index));
            } catch (Exception e) {
                Plugin.Log.LogWarning("Ocean finds: open failed: " + e);
            }
        }

        /// <summary>
        /// Returns the reply for the player, or null for a silent refusal or a success. Checks run
        /// in this order: switch, throttle, name, GM, find, crate, reach, guards, earlier search,
        /// hourly wreckage limit; only then is the search recorded and paid.
        /// </summary>
        public static string Open(long sender, ZDOID uid, int index)
        {
            if (!OceanFinds.On) return "Ocean finds are off on this realm.";

            float now = Time.time;
            // Requests within half a second of the previous one are ignored, and the time is
            // stored even if this open fails later.
            if (LastOpen.TryGetValue(sender, out float at) && now - at < 0.5f) return null;
            LastOpen[sender] = now;

            string who = NameOf(sender);
            if (string.IsNullOrEmpty(who)) return null;
            if (CharacterServer.IsGmPeer(sender)) return "A GM character takes no loot.";

            ZDO zdo = ZDOMan.instance.GetZDO(uid);
            string label = zdo != null ? zdo.GetString("ValheimMMO.OF.Id", "") : "";
            Find find;
            if (zdo == null || !Finds.TryGetValue(label, out find)) return "It is gone.";
            OceanFinds.Crate crate = find.Layout.Crates.FirstOrDefault(c => c.Index == index);
            // An index that is not in the layout is ignored silently.
            if (crate == null) return null;

            Vector3? pos = PosOf(sender);
            Vector3 world = OceanFinds.ToWorld(find.Pos, find.Rot, crate.Local);
            // Reach allows 9 m across and 8 m up or down from the crate's world position.
            if (!pos.HasValue || Utils.DistanceXZ(pos.Value, world) > OpenReach || Mathf.Abs(pos.Value.y - world.y) > 8f)
            {
                Note(!pos.HasValue
                    ? string.Format("{0}: crate {1} of {2}: no position", who, index, find.Id)
                    : string.Format("{0}: crate {1} of {2}: too far ({3:0.0} m across, {4:0.0} m up; player {5:0},{6:0},{7:0}, crate {8:0},{9:0},{10:0})",
                        who, index, find.Id, Utils.DistanceXZ(pos.Value, world), pos.Value.y - world.y,
                        pos.Value.x, pos.Value.y, pos.Value.z, world.x, world.y, world.z));
                return "Too far away.";
            }
            // Guarded crates open only once the anchor's count still to beat is 0.
            if (crate.Guarded && zdo.GetInt("ValheimMMO.OF.Guards", 0) > 0)
                return "Its defenders still stand.";

            // One answer per player per crate
            string key = index + ":" + who.ToLowerInvariant();
            // The ZDO is checked as well as memory, using the lowercase name.
            if (find.Searched.Contains(key) || OceanFinds.Searched(zdo, index, who))
                return "You have searched it already.";

            bool wreckage = find.Kind == OceanFinds.Kind.Wreckage;
            // The hourly limit is checked before anything is recorded, so a refused open costs
            // nothing.
            if (wreckage && !WreckAllowed(who, out string refusal)) return refusal;

            // Recorded in memory and on the ZDO before rolling and paying.
            find.Searched.Add(key);
            string looted = zdo.GetString("ValheimMMO.OF.Looted", "");
            SetZ(zdo, "ValheimMMO.OF.Looted", looted.Length == 0 ? key : looted + "|" + key);
            HashSet<int> opened = OceanFinds.OpenedOf(zdo);
            // Opened holds each crate index once, sorted and comma-joined, whichever player opened
            // it.
            if (opened.Add(index))
                SetZ(zdo, "ValheimMMO.OF.Opened", string.Join(",", opened.OrderBy(x => x).Select(x => x.ToString()).ToArray()));

            long copper;
            List<ItemDrop.ItemData> items;
            if (wreckage) {
                RollWreckage(zdo, who, out copper, out items);
                List<float> opens;
                if (!WreckOpens.TryGetValue(who, out opens))
                    WreckOpens[who] = opens = new List<float>();
                opens.Add(Time.time);
                // Starts the cooldown for the find's cell, which stops TickWreckage placing new
                // wreckage there for WreckRespawnMinutes.
                WreckCooldown[CellOf(find.Pos)] = Time.time + EconomyLevers.WreckRespawnMinutes * 60f;
                EconomyTelemetry.Count("wreckage", copper, null);
            } else {
                Roll(find, zdo, crate, sender, who, out copper, out items);
                EconomyTelemetry.Count("oceanFind", copper, null);
            }
            Pay(sender, who, OceanFinds.CrateName(find.Kind, crate), copper, items);
            // Opening the main crate of a wreck with a sleeping serpent (state 1) wakes it, after
            // the payout has been sent.
            if (crate.Main && find.Kind == OceanFinds.Kind.Wreck && zdo.GetInt("ValheimMMO.OF.Serpent", 0) == 1)
                WakeSerpent(find, zdo, sender);
            return null;
        }

        /// <summary>
        /// The tier is the lowest of zone tier, the character's key cap and the top open tier; a
        /// lowered tier also caps the level at that zone's maximum. For example, zone tier 4 with
        /// cap 2 gives tier 2. When LevelSync changes the level, the tier follows the reward level,
        /// still capped.
        /// </summary>
        private static void Roll(Find f, ZDO z, OceanFinds.Crate crate, long sender, string name,
            out long copper, out List<ItemDrop.ItemData> items)
        {
            items = new List<ItemDrop.ItemData>();
            int zoneTier = z.GetInt("ValheimMMO.OF.Tier", 0);
            int cap = TierCap(sender, name);
            int tier = Mathf.Min(zoneTier, cap, LootRoller.MaxOpenTier);
            int level = z.GetInt("ValheimMMO.OF.Level", 1);
            if (tier < zoneTier)
                level = Mathf.Min(level, Zones.All[Mathf.Clamp(tier, 0, Zones.All.Length - 1)].Max);
            int rewardLevel = LevelSync.RewardLevel(name, level);
            rewardLevel = Mathf.Min(rewardLevel, OpenZones.LevelCap);
            Rarity best = LootRoller.BestForLevel(rewardLevel);
            if (rewardLevel != level)
                tier = Mathf.Min(LootRoller.TierForLevel(rewardLevel), cap);
            ItemRole role = RoleOf(name);
            Func<string, bool> known = KnownTest(sender, name);

            float coinShare, gearChance, extraChance;
            // Crate role sets the share of a quest reward, the gear chance and the extra chance.
            // An outpost chest gives 90% with certain gear and a certain extra; other crates give
            // 12% or 20% with 15% gear.
            switch (crate.Role) {
                case "captain":
                    coinShare = 0.35f;
                    gearChance = 1f;
                    extraChance = 0.25f;
                    break;
                case "chest":
                    coinShare = f.Kind == OceanFinds.Kind.Outpost ? 0.9f : 0.45f;
                    gearChance = 1f;
                    extraChance = f.Kind == OceanFinds.Kind.Outpost ? 1f : 0.35f;
                    break;
                default:
                    coinShare = f.Kind == OceanFinds.Kind.Outpost ? 0.2f : 0.12f;
                    gearChance = 0.15f;
                    extraChance = 0f;
                    break;
            }

            // The quest reward at the find's level varies by ±30%, at least 1, then LevelSync
            // adjusts it.
            copper = Math.Max(1L, (long)Mathf.Round(Economy.QuestReward(level) * coinShare * Random.Range(0.7f, 1.3f)));
            copper = LevelSync.RewardCopper(name, copper, level);
            bool notCargo = crate.Role != "cargo";
            if (Random.value < gearChance) {
                Rarity rarity = LootRoller.RollRarity(rewardLevel, false);
                // Non-cargo crates give at least Uncommon, but the best-for-level cap is applied
                // afterwards and wins.
                if (notCargo && rarity < Rarity.Uncommon) rarity = Rarity.Uncommon;
                if (rarity > best) rarity = best;
                ItemDrop.ItemData gear = WorldGear(tier, rarity, role, known, ref copper);
                if (gear != null) items.Add(gear);
            }
            if (Random.value < extraChance) {
                Rarity rarity = LootRoller.RollRarity(rewardLevel, true);
                if (rarity > best) rarity = best;
                ItemDrop.ItemData gear = LootRoller.CreateUncollectedGear(tier, rarity, role, known);
                if (gear != null) items.Add(gear);
            }
        }

        // An item the player has not discovered comes as its first crafting material,
        // or failing that as its worth in coin
        private static ItemDrop.ItemData WorldGear(int tier, Rarity rarity, ItemRole role, Func<string, bool> known, ref long copper) {
            // With discovery off, plain gear is made.
            if (!Discovery.On) return LootRoller.CreateGear(tier, rarity, role);
            string unknown;
            ItemDrop.ItemData gear = LootRoller.CreateWorldGear(tier, rarity, role, known, out unknown);
            // Returns the gear, or null when nothing was rolled.
            if (gear != null || unknown == null) return gear;

            // The substitute is the first requirement with an item and a positive amount.
            Piece.Requirement req = Discovery.RecipeOf(unknown)?.m_resources?
                .FirstOrDefault(q => q != null && q.m_resItem != null && q.m_amount > 0);
            if (req != null) {
                float share = rarity >= Rarity.Epic ? 1f
                    : rarity == Rarity.Rare ? 0.75f
                    : rarity == Rarity.Uncommon ? 0.5f : 0.25f;
                // A share of that amount set by rarity, at least 1 and at most a stack. For
                // example, 10 needed at Rare gives 7.5, which rounds to 8.
                int amount = Mathf.Clamp(Mathf.RoundToInt(req.m_amount * share), 1,
                    Mathf.Max(1, req.m_resItem.m_itemData.m_shared.m_maxStackSize));
                ItemDrop.ItemData mat = ItemCodec.NewItem(req.m_resItem.gameObject.name, amount, 1);
                if (mat != null) return mat;
            }
            ItemDrop.ItemData worth = LootRoller.MakeGear(unknown, tier, rarity, ItemRole.Any, false);
            // Otherwise the item's sell price (at least 1) is added to the coin, or 10 × (1 +
            // tier) when no item could be made; null is returned.
            copper += worth != null ? Mathf.Max(1, LootRoller.SellPrice(worth)) : 10 * (1 + tier);
            return null;
        }

        /// <summary>
        /// A host opening for itself uses its own player's discoveries unless discovery runs in
        /// server mode; everyone else uses the server's set for the character name.
        /// </summary>
        private static Func<string, bool> KnownTest(long sender, string name) {
            if (Player.m_localPlayer != null && sender == ZNet.GetUID() && !Discovery.ServerMode) {
                Player me = Player.m_localPlayer;
                return prefab => Discovery.IsDiscovered(me, prefab);
            }
            return DiscoveryServer.SetOf(name).Contains;
        }

        /// <summary>
        /// Counts tiers upward from 1 while the character holds each tier's key, on the server or,
        /// for the host, locally, and stops at the first gap. Keys for tiers 1, 2 and 4 give 2.
        /// </summary>
        public static int TierCap(long sender, string name) {
            bool local = Player.m_localPlayer != null && sender == ZNet.GetUID();
            int cap = 0;
            for (int t = 1; t < Zones.All.Length; t++) {
                string key = ProgressionGates.KeyForTier(t);
                if (!ProgressionGates.ServerHasKey(name, key) && !(local && ProgressionKeys.HasLocal(key))) break;
                cap = t;
            }
            return cap;
        }

        private static ItemRole RoleOf(string name) {
            ItemRole role = ItemRoles.RoleOfClass(CharacterServer.ByName(name)?.ClassId);
            // The class role is used 80% of the time; a character without one always gets a biased
            // random role.
            if (role == ItemRole.Any || Random.value >= 0.8f) return LootRoller.BiasedRole();
            return role;
        }

        /// <summary>
        /// Credits coin and rare and epic counts to the character, then sends title, copper, item
        /// count and packed items in that order, which the loot reader must follow.
        /// </summary>
        private static void Pay(long peer, string name, string title, long copper, List<ItemDrop.ItemData> items) {
            int rares = items.Count(i => LootRoller.GetRarity(i) == Rarity.Rare);
            int epics = items.Count(i => LootRoller.GetRarity(i) >= Rarity.Epic);
            CharacterServer.Credit(name, copper, rares, epics);
            ZPackage pkg = new ZPackage();
            pkg.Write(title);
            pkg.Write(copper);
            pkg.Write(items.Count);
            foreach (ItemDrop.ItemData item in items)
                pkg.Write(ItemCodec.Pack(item));
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "ValheimMMO_OceanLoot", new object[] { pkg });
            Note(string.Format("paid {0} {1}c and {2} items for {3}", name, copper, items.Count, title));
        }

        private static void Tell(long peer, string text) {
            var rpc = ZRoutedRpc.instance;
            // Skips empty text, a missing RPC instance and peer 0.
            if (string.IsNullOrEmpty(text) || rpc == null || peer == 0) return;
            rpc.InvokeRoutedRPC(peer, "ValheimMMO_OceanNote", new object[] { text });
        }

        private static void SetZ(ZDO z, string key, int v) {
            // Ownership is taken first so the value set from here is the one kept.
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set(key, v);
        }

        private static void SetZ(ZDO z, string key, string v) {
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set(key, v);
        }

        /// <summary>
        /// A ZDO that is instantiated here is destroyed through its view after claiming it.
        /// Otherwise the ZDO itself is taken over and destroyed.
        /// </summary>
        private static void DestroyZdo(ZDO z) {
            ZNetView view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid()) {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Lets other code clear tagged creatures: nothing is orphaned before Scan, anything naming
        /// an unknown find is, and after Adopt so is anything that is neither a listed guard nor
        /// the serpent.
        /// </summary>
        public static bool IsOrphan(ZDOID id, string find) {
            if (!_scanned) return false;
            Find f;
            if (!Finds.TryGetValue(find, out f)) return true;
            return f.Adopted && !f.Guards.Contains(id) && f.Serpent != id;
        }

        // ---------------------------------------------------------------- report ---

        public static object Report(Vector3? from) {
            double world = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;
            return new {
                on = OceanFinds.On,
                registered = OceanFinds.Registered,
                problems = OceanFinds.Problems.ToArray(),
                scanned = _scanned,
                rolls = Rolls,
                spawned = Spawned,
                removed = RemovedCount,
                lastRefusal = LastRefusal,
                ships = Ships.Count,
                maxFinds = OceanFinds.MaxFinds?.Value ?? 0,
                finds = Finds.Values.Select<Find, object>(f => {
                    ZDO anchor = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(f.Uid) : null;
                    return new {
                        id = f.Id,
                        kind = OceanFinds.Name(f.Kind),
                        x = Mathf.Round(f.Pos.x),
                        z = Mathf.Round(f.Pos.z),
                        distance = from.HasValue ? Mathf.Round(Utils.DistanceXZ(from.Value, f.Pos)) : -1f,
                        tier = anchor?.GetInt("ValheimMMO.OF.Tier", 0) ?? -1,
                        zone = anchor?.GetString("ValheimMMO.OF.Zone", ""),
                        level = anchor?.GetInt("ValheimMMO.OF.Level", 0) ?? 0,
                        guards = anchor?.GetInt("ValheimMMO.OF.Guards", 0) ?? 0,
                        guardsAlive = f.Guards.Count(g => ZDOMan.instance.GetZDO(g) != null),
                        serpent = anchor?.GetInt("ValheimMMO.OF.Serpent", 0) ?? 0,
                        serpentAlive = !f.Serpent.IsNone() && ZDOMan.instance.GetZDO(f.Serpent) != null,
                        opened = anchor?.GetString("ValheimMMO.OF.Opened", ""),
                        looted = anchor?.GetString("ValheimMMO.OF.Looted", ""),
                        isLooted = anchor != null && OceanFinds.Looted(anchor, f.Layout),
                        active = f.Active,
                        ageDays = anchor != null
                            ? Math.Round((world - anchor.GetLong("ValheimMMO.OF.Born", (long)world)) / day, 2) : 0d,
                        idleSeconds = Mathf.Round(Time.time - f.LastNear),
                        crates = f.Layout.Crates.Count,
                        posts = f.Layout.Posts.Count
                    };
                }).ToArray(),
                log = Log.ToArray()
            };
        }

        // ---------------------------------------------------------------- tests ----

        public static object TestSpawn(Vector3 origin, Vector3 dir, string kind, bool force, int serpent) {
            OceanFinds.Kind? wanted = null;
            if (!string.IsNullOrEmpty(kind)) {
                OceanFinds.Kind parsed;
                if (!OceanFinds.TryParse(kind, out parsed))
                    throw new ArgumentException("kind: cargo, wreck, skerry or outpost");
                wanted = parsed;
            }
            List<PlayerAt> aboard = Players().Where(p => Utils.DistanceXZ(p.Pos, origin) < 30f).ToList();
            string id;
            string refusal = TrySpawn(origin, dir, wanted, aboard, force, serpent, out id);
            return new { ok = refusal == null, refusal = refusal, id = id };
        }

        /// <summary>
        /// Runs the deep, coast, spacing and build checks from TrySpawn for one spot, without the
        /// 22 m shallows ring.
        /// </summary>
        public static object TestCheck(Vector3 spot) {
            bool deep = Deep(spot.x, spot.z);
            Zones.Zone coast = CoastOf(spot);
            Find near = Finds.Values.FirstOrDefault(f => Utils.DistanceXZ(f.Pos, spot) < OceanFinds.MinApart.Value);
            return new {
                deep = deep,
                coast = coast != null ? coast.Name : null,
                tier = coast != null ? coast.Tier : -1,
                build = BuildNear(spot),
                near = near != null ? near.Id : null,
                finds = Finds.Count
            };
        }

        /// <summary>
        /// Searches rings 100 m apart out to 5 km, starting with the centre point. It returns the
        /// first spot that is deep with eight points on a 60 m ring, at least MinApart + 200 m from
        /// any find, and has a coast.
        /// </summary>
        public static object TestSeaSpot(Vector3 from) {
            for (float r = 0f; r <= 5000f; r += 100f) {
                int steps = r <= 0f ? 1 : Mathf.Clamp(Mathf.RoundToInt(6.2831855f * r / 120f), 8, 160);
                for (int i = 0; i < steps; i++) {
                    float angle = i * 2f * Mathf.PI / steps;
                    Vector3 p = new Vector3(from.x + Mathf.Cos(angle) * r, 0f, from.z + Mathf.Sin(angle) * r);
                    bool deep = Deep(p.x, p.z);
                    for (int j = 0; deep && j < 8; j++)
                        deep = Deep(p.x + Mathf.Cos(j * Mathf.PI / 4f) * 60f, p.z + Mathf.Sin(j * Mathf.PI / 4f) * 60f);
                    if (!deep || Finds.Values.Any(f => Utils.DistanceXZ(f.Pos, p) < OceanFinds.MinApart.Value + 200f))
                        continue;
                    Zones.Zone coast = CoastOf(p);
                    if (coast != null)
                        return new { found = true, x = p.x, z = p.z, y = OceanFinds.Water, coast = coast.Name, tier = coast.Tier };
                }
            }
            return new { found = false, x = 0f, z = 0f, y = OceanFinds.Water, coast = "", tier = -1 };
        }

        /// <summary>
        /// Null, empty or "all" removes every find; an entry whose ZDO is gone is only forgotten.
        /// Returns how many were handled.
        /// </summary>
        public static int TestRemove(string id) {
            int removed = 0;
            foreach (Find f in Finds.Values.Where(f => string.IsNullOrEmpty(id) || id == "all" || f.Id == id).ToList()) {
                ZDO z = ZDOMan.instance.GetZDO(f.Uid);
                if (z != null) Remove(f, z, "test");
                else Finds.Remove(f.Id);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Makes a find older by moving its Born back by days × day length.
        /// </summary>
        public static bool TestAge(string id, float days) {
            Find f;
            if (!Finds.TryGetValue(id ?? "", out f)) return false;
            ZDO z = ZDOMan.instance.GetZDO(f.Uid);
            if (z == null) return false;
            float day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200f;
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            z.Set("ValheimMMO.OF.Born", z.GetLong("ValheimMMO.OF.Born", (long)ZNet.instance.GetTimeSeconds()) - (long)(days * day));
            return true;
        }

        /// <summary>
        /// The destroyed guards stay listed, so the next KeepGuards counts each one as beaten.
        /// </summary>
        public static int TestKillGuards(string id) {
            Find f;
            if (!Finds.TryGetValue(id ?? "", out f)) return -1;
            int killed = 0;
            foreach (ZDOID uid in f.Guards) {
                ZDO z = ZDOMan.instance.GetZDO(uid);
                if (z == null) continue;
                DestroyZdo(z);
                killed++;
            }
            return killed;
        }

        /// <summary>
        /// Backdates one find's LastNear and forces the find and ship passes on the next Tick.
        /// </summary>
        public static void TestTick(string idleId, float idleSeconds) {
            Find f;
            if (!string.IsNullOrEmpty(idleId) && Finds.TryGetValue(idleId, out f))
                f.LastNear = Time.time - idleSeconds;
            _nextFinds = 0f;
            _nextShips = 0f;
        }

        /// <summary>
        /// Clears the sender's throttle so repeated test opens are not ignored.
        /// </summary>
        public static string TestOpenAs(long peer, string id, int crate) {
            Find f;
            if (!Finds.TryGetValue(id ?? "", out f)) return "no find " + id;
            LastOpen.Remove(peer);
            return Open(peer, f.Uid, crate);
        }

        /// <summary>
        /// Makes every tracked ship eligible and forces a ship pass; a roll still needs speed and
        /// the chance.
        /// </summary>
        public static int TestRollNow() {
            foreach (ShipTrack track in Ships.Values) track.NextRoll = 0f;
            _nextShips = 0f;
            return Ships.Count;
        }

        public static object TestWreckage(Vector3 spot, bool force) {
            string id;
            string refusal = SpawnWreckage(spot, out id, force);
            return new { ok = refusal == null, refusal = refusal, id = id, coast = ShallowCoast(spot)?.Name };
        }

        /// <summary>
        /// A null or empty name clears every player's opens; cell cooldowns are always cleared.
        /// </summary>
        public static void TestWreckReset(string name) {
            if (string.IsNullOrEmpty(name)) WreckOpens.Clear();
            else WreckOpens.Remove(name);
            WreckCooldown.Clear();
        }

        /// <summary>
        /// Counts wreckage finds, cells still cooling, and the given name's opens within the last
        /// hour.
        /// </summary>
        public static object WreckState(string name) {
            List<float> opens;
            return new {
                wreckage = Finds.Values.Count(f => f.Kind == OceanFinds.Kind.Wreckage),
                cooling = WreckCooldown.Count(kv => kv.Value > Time.time),
                openedThisHour = name != null && WreckOpens.TryGetValue(name, out opens)
                    ? opens.Count(t => Time.time - t <= 3600f) : 0,
                maxPerHour = EconomyLevers.WreckMaxPerHour
            };
        }

        /// <summary>
        /// The host's own player matches without case; other names resolve through ServerPlayers.
        /// </summary>
        public static long PeerOfName(string name) {
            if (Player.m_localPlayer != null
                && string.Equals(Player.m_localPlayer.GetPlayerName(), name, StringComparison.OrdinalIgnoreCase))
                return ZNet.GetUID();
            return ServerPlayers.PeerOf(name);
        }
    }
}
