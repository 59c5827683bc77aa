using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimMMO.Dungeons
{
    /// <summary>
    /// 5-player dungeons (docs/DUNGEONS.md): designed encounters in dungeon locations of the world,
    /// with entry rules, named bosses, per-boss loot, a completion reward and daily lockouts.
    ///
    /// THE COPIES: a dungeon resolves to up to its number of copies of its host location in THIS
    /// world, nearest the anchor camp first, and each copy holds one party's run at a time.
    ///
    /// The lockout is the server's own clock: it ends at the configured hour (UTC).
    ///
    /// dungeons.json holds the definitions (DungeonData); built dungeons come from DungeonBuilt.
    /// </summary>
    public static class DungeonServer
    {
        /// <summary>Dungeon interiors lie above this height.</summary>
        public const float InteriorHeight = 1000f;
        /// <summary>
        /// Seconds between the per-copy passes in Tick: policing, spawning and the run clocks.
        /// </summary>
        private const float CheckEvery = 1f;
        public const int EpicBonusLevels = 3;

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _resetHour;
        private static ConfigEntry<bool> _requireRoles;
        internal static ConfigEntry<float> TrashHealth;
        internal static ConfigEntry<float> TrashDamage;
        internal static ConfigEntry<float> BossDamage;
        internal static ConfigEntry<float> AggroRadius;
        internal static ConfigEntry<int> FixedGroupSize;

        /// <summary>Overrides the RequireRoles setting when set.</summary>
        public static bool? TestRequireRoles;
        /// <summary>
        /// When set, neither the role requirement nor the role warning applies.
        /// </summary>
        public static bool SkipRoleCheck;
        /// <summary>The completion purse of the last cleared run.</summary>
        public static long LastCompletionGold;

        /// <summary>
        /// The feature counts as on until Bind has run.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;
        /// <summary>
        /// The hour defaults to 4 before Bind and is kept within 0-23.
        /// </summary>
        public static int ResetHour => Mathf.Clamp(_resetHour?.Value ?? 4, 0, 23);
        // Boss mechanics are tuned for this many players, at most 5.
        public static int GroupSize => Mathf.Clamp(FixedGroupSize?.Value ?? 5, 1, 5);

        public static void Bind(ConfigFile config)
        {
            _enabled = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "Enabled", true,
                "5-player dungeons: designed encounters in some vanilla dungeon locations, with entry rules, bosses, loot and daily lockouts");
            _resetHour = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "LockoutResetHourUtc", 4,
                "Hour of the day (UTC) when dungeon lockouts end");
            _requireRoles = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "RequireRoles", false,
                "On: a new run needs a party with a tank, a healer and a damage dealer (the roles the players picked in their party). "
                + "Off (default): anyone may enter, alone or in any party of up to 5, and a party without those roles is only warned");
            AggroRadius = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "AggroRadius", 12f,
                "Default aggro radius (m) of dungeon packs: a player this close and in sight pulls the pack "
                + "(a pack's own 'aggro' in the dungeon file wins; docs/DUNGEONS.md)");
            FixedGroupSize = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "FixedGroupSize", 5,
                "Dungeon boss mechanics from bossmechanics.json are tuned for this many players, whatever the party's size "
                + "(dungeons never scale with the group)");
            TrashHealth = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "TrashHealth", 1.2f, "Health of dungeon creatures that aren't bosses (on top of the world's)");
            TrashDamage = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "TrashDamage", 1.25f, "Damage of dungeon creatures that aren't bosses (on top of the world's)");
            BossDamage = ValheimMMO.Core.ServerConfig.Bind(config, "Dungeons", "BossDamage", 1.2f, "Damage of dungeon bosses and their mechanics (on top of the file's)");
            Mythic.Bind(config);
            DungeonRegen.Bind(config);

            // dungeons.json sits next to the plugin's assembly.
            DungeonData.Load(Path.Combine(
                Path.GetDirectoryName(typeof(DungeonServer).Assembly.Location) ?? "", "dungeons.json"));
        }

        // ---------------------------------------------------------------------------
        // The copies: where each dungeon is in THIS world.
        // ---------------------------------------------------------------------------

        /// <summary>Text for a player when every copy is held: they are told when one frees up.</summary>
        public static string AllBusy(DungeonDef d, string name, int copies)
        {
            Wait(d, name);
            return $"All {copies} copies of {d.name} are held by other parties. You will be told when one frees up.";
        }

        /// <summary>Unique per run, even across a server restart: keys are built from it.</summary>
        private static int _runCounter;
        /// <summary>
        /// Seconds since the Unix epoch, kept to their last seven digits, times ten, plus the call
        /// counter's last digit. For example, 4,567,890 s with the counter at 13 gives 45,678,903.
        /// The largest possible value is 99,999,999, so it always fits an int.
        /// </summary>
        internal static int NewRunId()
            => (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 10_000_000) * 10 + (_runCounter = _runCounter + 1) % 10;

        public static bool Same(string a, string b)
            => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static Host HostByKey(string key)
            => Hosts.FirstOrDefault(h => h.Key == key);

        public static IEnumerable<Host> HostsOf(DungeonDef d)
            => Hosts.Where(h => h.Def == d);

        public static Host HostAt(Vector3 p)
            => Hosts.FirstOrDefault(h => h.Inside(p));

        public static Run RunById(int id)
            => Hosts.Select(h => h.Run).FirstOrDefault(r => r != null && r.Id == id);

        // ---------------------------------------------------------------------------
        // Resolving hosts. A host is a location of the world that holds the dungeon's host
        // prefab and can be reset; copies are the nearest such locations to the anchor.
        // ---------------------------------------------------------------------------

        public class Host
        {
            public DungeonDef Def;
            public int Index;
            public string Key;
            public Vector3 Position;
            public string LocationName;
            public ZoneSystem.ZoneLocation Location;
            public Vector3 GeneratorPos;
            public float InteriorRadius;
            public ZDOID Generator = ZDOID.None;
            public DungeonServer.Run Run;

            /// <summary>Set when the dungeon is built out of its blocks instead of the game's
            /// generator (DungeonBuilt).</summary>
            public DungeonBuilt.Copy Built;

            /// <summary>The interior exists on the server: its ZDOs can be read, moved and
            /// despawned.</summary>
            public bool Loaded => Built == null ? !Generator.IsNone() : Built.Loaded;

            /// <summary>
            /// A generated interior counts as inside when it is above InteriorHeight, within 300 m
            /// of the generator's height, and within InteriorRadius of it horizontally. Before the
            /// generator is found, nothing is inside.
            /// </summary>
            public bool Inside(Vector3 p)
                => Built != null ? Built.Inside(p)
                   : Loaded && p.y > InteriorHeight && Mathf.Abs(p.y - GeneratorPos.y) < 300f
                     && Utils.DistanceXZ(p, GeneratorPos) < InteriorRadius;
        }

        public static readonly List<Host> Hosts = new();
        private static readonly Dictionary<string, string> GeneratorNameOf = new();
        private static readonly Dictionary<string, bool> ResettableKind = new();
        private static readonly Dictionary<string, KeyValuePair<int, float>> GeneratorOf = new(); // location → (generator prefab hash, interior radius)
        /// <summary>
        /// A scratch list shared by FindGenerator and InteriorZdos. It is cleared before every use,
        /// and its contents are copied out, never handed on.
        /// </summary>
        private static readonly List<ZDO> Found = new();

        /// <summary>Players willing to be told, per dungeon id: name → expiry time. In memory on
        /// purpose.</summary>
        private static readonly Dictionary<string, Dictionary<string, float>> Waiting = new();

        /// <summary>Display names of the last boss loot handed out.</summary>
        public static readonly List<string> LastLoot = new();
        /// <summary>Item levels of the last boss loot that has a rarity.</summary>
        public static readonly List<int> LastLootLevels = new();

        // ---------------------------------------------------------------------------
        // Runs and their lockouts.
        // ---------------------------------------------------------------------------

        /// <summary>One instantiation of a copy.</summary>
        public class Run
        {
            public int Id;
            public Host Host;
            public string Leader;
            public float StartedAt;
            public float LastInside;
            public bool Spawned;
            public bool Completed;
            public bool ToldNoSpawn;
            /// <summary>Somebody has actually stepped inside. Only entering clocks a run.</summary>
            public bool Entered;
            /// <summary>0 normal; else the level this Heroic run is tuned to (docs/DUNGEONS.md).</summary>
            public int Heroic;
            public int LevelBoost;
            /// <summary>Who counted against the entry limits for this run: refunded when nobody
            /// ever entered.</summary>
            public List<string> Counted;
            /// <summary>The Mythic tier picked for this run.</summary>
            public int Mythic;
            /// <summary>When the next attempt to spawn the run's encounters may happen.</summary>
            public float NextSpawnTry;
            public readonly HashSet<string> Killed = new();
            public readonly List<Member> Members = new();
            public readonly List<DungeonEncounters.BossState> Bosses = new();
            /// <summary>pack index → the minions spawned for it.</summary>
            public readonly Dictionary<int, List<ZDOID>> Packs = new();

            public Member Find(string name)
                => Members.FirstOrDefault(m => Same(m.Name, name));
        }

        public class Member
        {
            public string Name;
            public int Level;
            public string ClassId = "";
            /// <summary>Last time this member's character was inside the dungeon.</summary>
            public float LastInside = -1000f;
        }

        /// <summary>One player's connection, wherever its character is right now.</summary>
        public class Online
        {
            public string Name;
            public long Peer;                 // the player's connection
            public Vector3 Pos;
            public Player Body;               // the character's body, when there is one
        }

        private static float _nextCheck, _nextEnsure, _nextHostTry;
        private static string _world;
        private static bool _hostsResolved;
        private static ZRoutedRpc _registeredOn;

        public static void Tick()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
            {
                // Not in a world (or shutting down): a new world must register its RPCs again.
                if (ZNet.instance == null) { _registeredOn = null; _world = null; Hosts.Clear(); _hostsResolved = false; DungeonMobs.Threat.Clear(); DungeonPulls.Clear(); DungeonCasts.Clear(); DungeonAfflictions.Clear(); }
                return;
            }
            // Registration is tied to the ZRoutedRpc instance. A new instance, such as after
            // rejoining, gets every handler registered again.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                DungeonClient.RegisterRpcs(_registeredOn);
                Mythic.RegisterRpcs(_registeredOn, ZNet.instance.IsServer());
                DungeonSystems.RegisterRpcs(_registeredOn, ZNet.instance.IsServer());
                if (ZNet.instance.IsServer()) RegisterServerRpcs(_registeredOn);
            }
            DungeonSystemsClient.Tick();
            // Everything below runs on the server only, and only while the feature is on.
            if (!ZNet.instance.IsServer() || !Enabled || ZoneSystem.instance == null || ZDOMan.instance == null) return;

            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // A new world starts with no hosts and loads its own lockout file. Runs held by the
            // old world's hosts are dropped along with them.
            if (_world != world)
            {
                _world = world;
                Hosts.Clear();
                _hostsResolved = false;
                Lockouts.Load(world);
            }
            // Hosts are resolved again every 10 s until it succeeds. ResolveHosts returns early,
            // unresolved, while the world's location list is empty.
            if (!_hostsResolved && Time.time >= _nextHostTry)
            {
                _nextHostTry = Time.time + 10f;
                ResolveHosts();
            }
            Lockouts.Tick();
            DungeonEncounters.Tick();

            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckEvery;

            var players = OnlinePlayers();
            // Spawned encounters are checked again every 5 s, less often than the once-a-second
            // pass.
            bool spawnedBossesEnsure = Time.time >= _nextEnsure;
            if (spawnedBossesEnsure) _nextEnsure = Time.time + 5f;

            foreach (var h in Hosts)
            {
                // The interior ZDO can take a while to replicate after the door triggers, and can go again.
                if (h.Built == null && (!h.Loaded || ZDOMan.instance.GetZDO(h.Generator) == null))
                {
                    h.Generator = ZDOID.None;
                    if (players.Any(p => Utils.DistanceXZ(p.Pos, h.Position) < 200f))
                        FindGenerator(h);
                }

                Police(h, players);

                var run = h.Run;
                if (run != null)
                {
                    // A failed spawn is retried every 3 s until it works. It only runs once the
                    // interior is loaded.
                    if (!run.Spawned && h.Loaded && Time.time >= run.NextSpawnTry)
                    {
                        run.NextSpawnTry = Time.time + 3f;
                        bool ok = DungeonEncounters.Spawn(run);
                        if (ok && run.ToldNoSpawn) Note(run, h.Def.name + " stirs after all: its creatures and bosses are awake.");
                        // The members are told only once, and only when the run is over 20 s old
                        // and a member was inside within the last 5 s. A later successful spawn
                        // tells them it woke after all.
                        if (!ok && !run.ToldNoSpawn && Time.time - run.StartedAt > 20f)
                        {
                            // Hybrid: the server has no neighbouring zones loaded, so the game won't
                            // generate the interior and we can't either. Say so instead of hanging.
                            if (run.Members.Any(m => Time.time - m.LastInside < 5f))
                            {
                                run.ToldNoSpawn = true;
                                Note(run, h.Def.name + " is quiet: its bosses can't wake while the realm is this busy. It plays as a plain dungeon for now.");
                                Plugin.Log.LogWarning($"Dungeons: run {run.Id} of {h.Def.name} can't spawn (the server hasn't built the dungeon; Hybrid simulation?)");
                            }
                        }
                    }
                    else if (run.Spawned && spawnedBossesEnsure)
                        DungeonEncounters.Ensure(run);

                    // Clocks: a run is kept alive by standing in it (LastInside follows Police). A
                    // run nobody entered is let go after a while.
                    float quiet = Time.time - run.LastInside;
                    // Without a runs section in the data, the defaults of RunTimesDef apply.
                    var dp = DungeonData.Db.runs ?? new RunTimesDef();
                    // The order of these checks matters. Only a run nobody ever entered is
                    // refunded. An entered run ends on the dungeon's idle minutes, or sooner when
                    // the party is gone. A completed run is freed once it has been empty for 60 s.
                    if (!run.Entered && quiet > dp.neverEnteredSeconds)
                    {
                        Note(run, "Your copy of " + h.Def.name + " was let go: nobody came in. Use its door again when you are ready.");
                        Refund(run);               // nobody came in: the run never began
                        EndRun(h, $"never entered ({Mathf.RoundToInt(quiet)} s)");
                    }
                    else if (run.Entered && quiet > h.Def.idleMinutes * 60f)
                        EndRun(h, $"nobody inside for {Mathf.RoundToInt(quiet / 60f)} min");
                    else if (run.Entered && quiet > dp.abandonedSeconds && Abandoned(run, players))
                        EndRun(h, $"nobody inside for {Mathf.RoundToInt(quiet / 60f)} min and the party is gone (logged out or disbanded)");
                    else if (run.Completed && quiet > 60f)
                        EndRun(h, "completed and left");
                }
            }
        }

        /// <summary>The party is gone: nobody of it is online, or no member online still shares a
        /// party with another member of the run.</summary>
        private static bool Abandoned(Run run, List<Online> players)
        {
            // Alive means members who are online now. A run with no member online counts as
            // abandoned at once.
            var alive = run.Members.Where(m => players.Any(p => Same(p.Name, m.Name))).ToList();
            if (alive.Count == 0) return true;
            // A run of one is never abandoned while its member is online.
            if (run.Members.Count < 2) return false;     // a group of one can still walk out and turn back
            // A party works while a member online still shares a party with another member of the run.
            return !alive.Any(m => run.Members.Any(o => o != m && SameParty(m.Name, o.Name)));
        }

        /// <summary>A run that started and ended without anybody entering costs nothing.</summary>
        private static void Refund(Run run)
        {
            // Counted is cleared after the refund, so a run can never be refunded twice.
            if (run.Counted == null || run.Counted.Count == 0) return;
            DungeonResets.Unrecord(run.Counted);
            run.Counted = null;
        }

        /// <summary>Finds each dungeon's copies: the locations of this world whose prefab starts
        /// with the dungeon's host, that can be reset and hold the right generator, nearest the
        /// anchor camp (else the start temple) first. A location is taken by one dungeon only.
        /// Built dungeons add their own hosts.</summary>
        private static void ResolveHosts()
        {
            Hosts.Clear();
            var all = ZoneSystem.instance.GetLocationList().ToList();
            if (all.Count == 0) return;
            // Each location key goes to one dungeon only. Dungeons earlier in DungeonData.Enabled
            // take the nearest locations first.
            var placed = new HashSet<string>();
            foreach (var d in DungeonData.Enabled)
            {
                if (DungeonBuilt.IsBuilt(d)) { DungeonBuilt.AddHosts(d, Hosts); continue; }
                var camp = World.Camps.Get(d.anchorCamp ?? "");
                // No anchor camp and no start temple: distances are measured from the world
                // origin.
                Vector3 anchor = camp != null ? camp.Position : (World.WorldUtil.TryGetStartTemple(out var t) ? t : Vector3.zero);
                var copies = all.Where(l => l.m_location != null
                        && (l.m_location.m_prefabName ?? "").StartsWith(d.host, StringComparison.OrdinalIgnoreCase)
                        && !placed.Contains(World.LocationReset.Key(l.m_position))
                        && CanHost(d, l.m_location))
                    .OrderBy(l => Utils.DistanceXZ(l.m_position, anchor))
                    .Take(Mathf.Max(1, d.copies))
                    .ToList();
                foreach (var l in copies) placed.Add(World.LocationReset.Key(l.m_position));
                for (int i = 0; i < copies.Count; i++)
                    Hosts.Add(new Host { Def = d, Index = i, Key = World.LocationReset.Key(copies[i].m_position), Position = copies[i].m_position, LocationName = copies[i].m_location.m_prefabName, Location = copies[i].m_location });
                if (copies.Count == 0)
                    Plugin.Log.LogWarning($"Dungeons: no '{d.host}' location in this world for {d.name}");
                else
                    Plugin.Log.LogInfo($"Dungeons: {d.name} in " + string.Join(", ", copies.Select(l => $"{l.m_location.m_prefabName} ({l.m_position.x:0}, {l.m_position.z:0})")));
            }
            // This is set even when some dungeon found no location, so that dungeon is not looked
            // for again in this world.
            _hostsResolved = true;
            // Built dungeons' footprints and the raids' vaults: overlaps are reported at startup.
            try
            {
                ValheimMMO.Raids.RaidDefs.CheckOverlaps(
                    System.Linq.Enumerable.Where(DungeonData.Enabled, DungeonBuilt.IsBuilt)
                        .Select(d => d.layout)
                        .Concat(ValheimMMO.Raids.RaidDefs.All));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Dungeons: footprint check failed: {e.Message}"); }
        }

        private static bool CanHost(DungeonDef d, ZoneSystem.ZoneLocation loc)
        {
            // Only a location that can be reset may hold a dungeon copy.
            // The kind of a place never changes: asked once per prefab.
            string pname = loc.m_prefabName ?? "";
            // The resettable answer is cached per prefab name, so each location prefab is asked
            // once per session.
            if (!ResettableKind.TryGetValue(pname, out bool kind))
                ResettableKind[pname] = kind = World.LocationReset.Resettable(loc, out _);
            if (!kind) return false;
            // A dungeon without a hostGenerator takes any resettable location whose prefab name
            // starts with its host.
            if (string.IsNullOrEmpty(d.hostGenerator)) return true;
            if (!GeneratorNameOf.TryGetValue(pname, out var want))
            {
                want = "";
                if (loc.m_prefab.IsValid)
                {
                    loc.m_prefab.Load();
                    var prefab = loc.m_prefab.Asset;
                    var locComp = prefab != null ? prefab.GetComponent<Location>() : null;
                    var gen = locComp != null ? (locComp.m_generator != null ? locComp.m_generator : locComp.GetComponentInChildren<DungeonGenerator>(true)) : null;
                    if (gen != null) want = Utils.GetPrefabName(gen.gameObject);
                }
                // An empty result is cached too. A prefab without a generator then never matches a
                // dungeon that names one.
                GeneratorNameOf[pname] = want;
                Plugin.Log.LogInfo($"Dungeons: {pname}'s interior is '{want}'");
            }
            return Same(want, d.hostGenerator);
        }

        /// <summary>Finds the host's interior: the generator's ZDO above InteriorHeight nearest the
        /// host, in the sectors around it. The interior's radius comes from the generator's zone
        /// size.</summary>
        private static void FindGenerator(Host h)
        {
            // Only searched while the location's zone is loaded on the server.
            if (!ZoneSystem.instance.IsZoneLoaded(h.Position)) return;
            string locationName = h.LocationName;
            if (!GeneratorOf.TryGetValue(locationName, out var gen))
            {
                var loc = h.Location;
                if (loc == null || !loc.m_prefab.IsValid) return;
                loc.m_prefab.Load();
                var prefab = loc.m_prefab.Asset;
                var locComp = prefab != null ? prefab.GetComponent<Location>() : null;
                var generator = locComp != null
                    ? (locComp.m_generator != null ? locComp.m_generator
                       : locComp.GetComponentInChildren<DungeonGenerator>(true))
                    : null;
                if (generator == null)
                {
                    Plugin.Log.LogWarning($"Dungeons: {locationName} has no dungeon inside");
                    return;
                }
                // Cached per location name as (generator prefab hash, radius). The radius is three
                // quarters of the larger zone side plus 10 m. For example, a 64 m zone gives 58 m.
                GeneratorOf[locationName] = gen = new KeyValuePair<int, float>(Utils.GetPrefabName(generator.gameObject).GetStableHashCode(),
                    Mathf.Max(generator.m_zoneSize.x, generator.m_zoneSize.z) * 0.75f + 10f);
            }
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(h.Position), new SimulationDistance(1, 0, false), Found, null);
            // The generator ZDO nearest the location (XZ), and only among those above
            // InteriorHeight, which is where the interiors lie.
            var root = Found
                .Where(z => z.GetPrefab() == gen.Key && z.GetPosition().y > InteriorHeight)
                .OrderBy(z => Utils.DistanceXZ(z.GetPosition(), h.Position)).FirstOrDefault();
            if (root == null) return;
            h.Generator = root.m_uid;
            h.GeneratorPos = root.GetPosition();
            h.InteriorRadius = gen.Value;
        }

        /// <summary>The interior ZDOs of a host: those in the sectors around its generator that lie
        /// inside it.</summary>
        public static List<ZDO> InteriorZdos(Host h)
        {
            if (h.Built != null) return DungeonBuilt.Zdos(h);
            // A new list is returned, so callers may keep it after Found is reused.
            var result = new List<ZDO>();
            if (!h.Loaded) return result;
            Found.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(h.GeneratorPos), new SimulationDistance(1, 0, false), Found, null);
            result.AddRange(Found.Where(z => h.Inside(z.GetPosition())));
            return result;
        }

        /// <summary>Every connected player, with where they are right now and which peer/character.</summary>
        public static List<Online> OnlinePlayers()
        {
            var list = new List<Online>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Peers that aren't ready are left out.
                if (!peer.IsReady()) continue;
                var obj = peer.m_characterID.IsNone() ? null : ZNetScene.instance.FindInstance(peer.m_characterID);
                var player = obj != null ? obj.GetComponent<Player>() : null;
                // Keyed by the character, not the account: the peer's player name is only the fallback.
                list.Add(new Online { Name = ValheimMMO.Server.CharacterServer.CharacterOf(peer.m_uid) ?? peer.m_playerName, Peer = peer.m_uid, Pos = player != null ? player.transform.position : peer.GetRefPos(), Body = player });
            }
            // On a hosted, non-dedicated game the host plays without being one of the peers, so it
            // is added here.
            if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
                list.Add(new Online { Name = Player.m_localPlayer.GetPlayerName(), Peer = ZNet.GetUID(), Pos = Player.m_localPlayer.transform.position, Body = Player.m_localPlayer });
            return list;
        }

        public static string NameOf(long sender)
            => ValheimMMO.Server.CharacterServer.CharacterOf(sender) ?? ValheimMMO.Social.ServerPlayers.NameOf(sender);    // THIS realm's character, the player's name as the fallback
        /// <summary>The connection of an online player, by name (0 when they are not
        /// connected).</summary>
        public static long PeerOf(string name)
            => OnlinePlayers().FirstOrDefault(p => Same(p.Name, name))?.Peer ?? 0L;

        /// <summary>Sends a routed RPC to a player by name, when they are connected.</summary>
        public static void Send(string name, string method, params object[] args)
        {
            long peer = PeerOf(name);
            // Nothing is sent to a name that isn't connected.
            if (peer != 0L) ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
        }

        /// <summary>A note to every member of the run.</summary>
        public static void Note(Run run, string text)
        {
            // Members who are not connected get nothing.
            foreach (var m in run.Members) Send(m.Name, "ValheimMMO_D5Note", text);
        }

        /// <summary>Keeps a copy's interior to its run: members inside keep the run's clocks going,
        /// anybody else (or a member without the progression key) is sent out.</summary>
        private static void Police(Host h, List<Online> players)
        {
            // Until the interior is found, nobody is sent out. Any member above InteriorHeight
            // keeps the run's clocks going and marks it entered.
            if (!h.Loaded)
            {
                // Interior not found yet: a member of the run up at interior height counts as inside.
                if (h.Run != null)
                    foreach (var p in players)
                    {
                        if (p.Pos.y <= InteriorHeight) continue;
                        var m = h.Run.Find(p.Name);
                        if (m == null) continue;
                        m.LastInside = h.Run.LastInside = Time.time;
                        h.Run.Entered = true;
                    }
                return;
            }
            string key = ValheimMMO.Progression.ProgressionGates.DungeonKey(h.Def);
            foreach (var p in players)
            {
                // A gm is never sent out and never clocks a run.
                if (!h.Inside(p.Pos) || ValheimMMO.Server.GmBypass.ForName(p.Name)) continue;
                var member = h.Run?.Find(p.Name);
                bool hasKey = ValheimMMO.Progression.ProgressionGates.ServerHasKey(p.Name, key);
                if (member != null && hasKey)
                {
                    member.LastInside = h.Run.LastInside = Time.time;
                    h.Run.Entered = true;
                }
                else if (member != null || !Hosts.Any(o => o != h && o.Run?.Find(p.Name) != null && o.Inside(p.Pos)))
                {
                    // Missing the key comes first in the reason, ahead of there being no run or
                    // another party's run.
                    string why = !hasKey ? SealedText(h.Def, key)
                        : h.Run == null ? h.Def.name + " is closed. Enter it through its door."
                        : "Another party holds this copy of " + h.Def.name + ".";
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.Peer, "ValheimMMO_D5Expel", why);
                }
            }
        }

        // ---------------------------------------------------------------------------
        // Server RPCs.
        // ---------------------------------------------------------------------------

        private static void RegisterServerRpcs(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("ValheimMMO_D5Enter", RPC_Enter);
            rpc.Register("ValheimMMO_D5Info", RPC_Info);
            rpc.Register<ZDOID>("ValheimMMO_D5BossDown", RPC_BossDown);
        }

        private static void RPC_Enter(long sender, ZPackage pkg)
        {
            // The read order must match the client's write: host key, level, class, raid flag,
            // then the roster as names joined by '|'. Empty names are dropped.
            string host = pkg.ReadString();
            int level = pkg.ReadInt();
            string cls = pkg.ReadString();
            bool raid = pkg.ReadBool();
            var roster = pkg.ReadString().Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var h = HostByKey(host);
            string msg = ValheimMMO.Server.Instances.Instances.IsInstance ? "Dungeons are entered from your home realm." : "";
            // Feature off (or a stale button): the game's own dungeon entrance, never a locked door.
            bool ok = !ValheimMMO.Server.Instances.Instances.IsInstance && (h == null || !Enabled
                ? VanillaDungeonOpen(sender, out msg)
                : TryEnter(h, NameOf(sender), level, cls, raid, roster, out msg));
            // The reply is the verdict, then a message, which is never null.
            var reply = new ZPackage(); reply.Write(ok); reply.Write(msg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_D5EnterReply", reply);
        }

        /// <summary>The dungeon entrance when the custom-dungeons feature is off (or its button is
        /// stale): let the player pass unless their level progression gate says the boss behind it
        /// is unbeaten.</summary>
        private static bool VanillaDungeonOpen(long sender, out string message)
        {
            message = "";
            var who = OnlinePlayers().FirstOrDefault(p => p.Peer == sender);
            // A sender not found online is let through.
            if (who == null) return true;
            string key = ValheimMMO.Progression.ProgressionGates.KeyForPosition(who.Pos);
            if (ValheimMMO.Progression.ProgressionGates.ServerHasKey(who.Name, key)) return true;
            message = "This place is sealed to you: you haven't defeated " + ValheimMMO.Progression.ProgressionGates.BossTitle(key) + ".";
            return false;
        }

        /// <summary>
        /// Pass/fail verdict of a dungeon entry: level band, class requirement and the player's
        /// progression boss key. Never mutates state.
        /// </summary>
        public static bool AdmitPlayer(DungeonDef d, string name, int reportedLevel, string reportedClass, bool raid, out int level, out string cls, out string message)
        {
            message = "";
            level = reportedLevel;
            cls = reportedClass ?? "";
            if (string.IsNullOrEmpty(name)) { message = "The server doesn't know your character yet."; return false; }

            var rec = ValheimMMO.Server.CharacterServer.ByName(name);
            // Level and class come from the server's character record when there is one. The
            // client's reported values are used only without it.
            level = rec != null ? rec.Level : reportedLevel;
            cls = rec != null && !string.IsNullOrEmpty(rec.ClassId) ? rec.ClassId : (reportedClass ?? "");
            bool gm = ValheimMMO.Server.GmBypass.ForName(name);

            // The zone of this level band may still be closed. (Dev override: ProgressionGates.TestAllKeys.)
            if (!gm && !ValheimMMO.Progression.ProgressionGates.TestAllKeys && ValheimMMO.Progression.OpenZones.Closed(d.minLevel))
                { message = ValheimMMO.Progression.OpenZones.ClosedText(d.name, d.minLevel); return false; }
            // Below the level band: refused.
            if (!gm && level < d.minLevel)
                { message = $"{d.name} is for levels {d.minLevel}-{d.maxLevel}. Come back at level {d.minLevel}."; return false; }

            string key = ValheimMMO.Progression.ProgressionGates.DungeonKey(d);
            if (!ValheimMMO.Progression.ProgressionGates.ServerHasKey(name, key))
                { message = SealedText(d, key); return false; }
            // No raids: one party alone (docs/DUNGEONS.md).
            if (raid)
                { message = $"{d.name} is for a party of up to {d.maxPlayers}, not a raid."; return false; }
            return true;
        }

        /// <summary>Builds the effective party and checks each member's rules.</summary>
        public static bool AdmitParty(DungeonDef d, string name, List<string> roster, bool gm,
            out List<string> party, out List<string> sealedOut, out string message)
        {
            message = "";
            string key = ValheimMMO.Progression.ProgressionGates.DungeonKey(d);
            // The entrant is always in the party and always first, whatever the roster holds.
            party = new List<string> { name };
            sealedOut = new List<string>();
            foreach (var other in roster)
            {
                // Duplicate names are skipped. So are names not in the entrant's party, silently.
                // Party members without the key are listed in sealedOut, not admitted.
                if (Same(other, name) || party.Any(p => Same(p, other))) continue;
                if (!SameParty(name, other)) continue;
                if (ValheimMMO.Progression.ProgressionGates.ServerHasKey(other, key)) party.Add(other);
                else sealedOut.Add(other);
            }
            // The size is checked after the filtering, so only admitted members count against
            // maxPlayers.
            if (party.Count > d.maxPlayers)
                { message = $"Your party has {party.Count} players; {d.name} is for up to {d.maxPlayers}."; return false; }
            // No group minimum: a group of one can walk in. Entry limits are per player, checked
            // for everyone entering. (gm comes from the caller.)
            if (!gm)
                foreach (var p in party)
                    if (!DungeonResets.Allowed(DungeonResets.AccountOf(p), p, out message)) return false;
            if (SkipRoleCheck || gm) return true;
            bool covered = RolesCovered(party, name, out string missing);
            if (RequireRoles && !covered)
                { message = d.name + " needs a party with a tank, a healer and a damage dealer. Your party is missing " + missing + ": pick roles in the party window, or type  role tank,  role healer  or  role dps  in chat.";
                  return false; }
            // When roles aren't required, a missing role only leaves a warning in message, and the
            // entry goes ahead.
            if (!covered) message = RoleWarning(d, party.Count, missing);
            return true;
        }

        /// <summary>
        /// One entry request: checks the party, the entry rules, instantiates a copy of the host
        /// ready to be found by the group. (A join of somebody already inside skips all of it.)
        /// </summary>
        public static bool TryEnter(Host h, string name, int reportedLevel, string reportedClass, bool raid, List<string> roster, out string message)
        {
            var d = h.Def;
            // Everything that is the entrant's own business: level band, progression key, raid.
            if (!AdmitPlayer(d, name, reportedLevel, reportedClass, raid, out int level, out string cls, out message)) return false;
            bool gm = ValheimMMO.Server.GmBypass.ForName(name);
            string key = ValheimMMO.Progression.ProgressionGates.DungeonKey(d);

            var run = h.Run;
            // Joining a running copy: only the party check, the size cap and the Heroic floor
            // apply. Entry limits are neither checked nor recorded for a joiner.
            if (run != null)
            {
                var existing = run.Find(name);
                if (existing == null)
                {
                    // A joiner needs to share a party with at least one member already in the run.
                    if (!run.Members.Any(m => SameParty(name, m.Name)))
                        { message = "Another party holds this copy of " + d.name + "." + FreeCopies(d, name); return false; }
                    if (run.Members.Count >= d.maxPlayers)
                        { message = $"{d.name} is full ({d.maxPlayers} players)."; return false; }
                    // A Heroic run is tuned for the highest level in it: a level too far below that
                    // can't join (a gm can).
                    int highest = run.Members.Max(m => m.Level);
                    if (run.Heroic > 0 && !gm && Heroic.TooLow(level, highest))
                        { message = d.name + " is running Heroic for level " + highest + ": level " + level + " is too far below to join it."; return false; }
                    run.Members.Add(existing = new Member { Name = name });
                    Note(run, name + " joins the run.");
                }
                existing.Level = level;
                existing.ClassId = cls;
                existing.LastInside = Time.time;
                // Before anyone has entered, a door use pushes back the never-entered timeout.
                // Once entered, only Police keeps the clock.
                if (!run.Entered) run.LastInside = Time.time;
                message = Welcome(d, name, run);
                return true;
            }

            // A new run: the party around the entrant, checked member by member.
            if (!AdmitParty(d, name, roster, gm, out var party, out var sealedOut, out message)) return false;
            // Kept to append to the welcome: the role warning from AdmitParty, if any.
            string noteHead = message;

            // New run. A Heroic (docs/DUNGEONS.md) tunes the WHOLE run to the highest level in the party.
            int heroic = 0, boost = 0; string heroicShed = "";
            if (!gm && Heroic.Enabled)
            {
                // The entrant's level is the one resolved at the door. Others come from their
                // record, or 0 without one.
                var levels = party.ToDictionary(p => p, p => Same(p, name) ? level : ValheimMMO.Server.CharacterServer.ByName(p)?.Level ?? 0, StringComparer.OrdinalIgnoreCase);
                int highest = levels.Values.Max();
                if (Heroic.Applies(d, highest))
                {
                    // Tuned for the highest level: the entrant may not be too far below it, and
                    // members too far below stay out.
                    var offender = levels.First(kv => kv.Value == highest).Key;
                    if (Heroic.TooLow(level, highest))
                        { message = $"{d.name} would run Heroic for {offender} (level {highest}); you are level {level}, too far below to go in with them. Normal is for levels {d.minLevel}-{d.maxLevel}."; return false; }
                    // Members at level 0, with no record, are never shed. A shed member has the
                    // key, so they are not named again in the "can't enter" line below.
                    foreach (var out1 in levels.Where(kv => kv.Value > 0 && Heroic.TooLow(kv.Value, highest)).Select(kv => kv.Key).ToList())
                    {
                        party.Remove(out1);
                        sealedOut.Add(out1);
                        heroicShed += " " + out1 + " (level " + levels[out1] + ") stays out: too far below this Heroic run.";
                    }
                    heroic = Heroic.ScaleLevel(d, highest);
                    boost = Heroic.Boost(d, heroic);
                }
            }

            // The Mythic tier is picked for the party before any member is shed above.
            int picked = Mythic.TierForNewRun(name, party, d, out var pickNote);
            var newRun = new Run
            {
                Id = NewRunId(), Host = h, Leader = name, StartedAt = Time.time, LastInside = Time.time,
                Mythic = picked, Heroic = heroic, LevelBoost = boost,
            };
            h.Run = newRun;
            DungeonChests.CloseDoors(h);
            foreach (var p in party)
                newRun.Members.Add(new Member { Name = p, Level = ValheimMMO.Server.CharacterServer.ByName(p)?.Level ?? 0 });
            if (!gm)
            {
                // Entry limits are recorded only for a non-gm start. The same list is kept so a
                // run nobody enters can be refunded.
                DungeonResets.Record(party);
                newRun.Counted = party.ToList();
            }
            // The entrant's own level and class, as resolved at the door.
            var self = newRun.Find(name);
            self.Level = level;
            self.ClassId = cls;
            self.LastInside = Time.time;
            Plugin.Log.LogInfo($"Dungeons: {name} starts a run of {d.name} (copy {h.Index + 1}, run {newRun.Id}, {Mythic.TierName(picked)}{(heroic > 0 ? ", Heroic " + heroic : "")}) with " + string.Join(", ", party)
                + (sealedOut.Count > 0 ? "; sealed out: " + string.Join(", ", sealedOut) : ""));
            // The welcome, the Mythic pick's note, the party warning and who stays out.
            message = Welcome(d, name, newRun) + pickNote + (string.IsNullOrEmpty(noteHead) ? "" : " " + noteHead) + heroicShed;
            // Only sealed-out members without the key are named here.
            var unsealed = sealedOut.Where(n => !ValheimMMO.Progression.ProgressionGates.ServerHasKey(n, key)).ToArray();
            if (unsealed.Length > 0)
                message += " " + string.Join(", ", unsealed) + " can't enter: they haven't defeated " + ValheimMMO.Progression.ProgressionGates.BossTitle(key) + ".";
            return true;
        }

        /// <summary>Whether a party run requires the raid-style role check (tank/healer/dps composition).</summary>
        public static bool RequireRoles
            => TestRequireRoles ?? (_requireRoles != null && _requireRoles.Value);

        /// <summary>The honest heads-up for a party without the full roles: everything in the
        /// dungeon is balanced around the full composition.</summary>
        public static string RoleWarning(DungeonDef d, int players, string missing)
            => $"Be warned: {d.name} is made for five, a tank, a healer and three damage dealers, and nothing in it gets easier for fewer. " +
               (players <= 1 ? "Alone, its bosses will very likely beat you." : "Your party has no " + missing.Replace("a ", "").Replace("an ", "") + ".");

        /// <summary>True when tank, healer and dps are all present among the party's chosen roles.</summary>
        public static bool RolesCovered(List<string> party, string me, out string missing)
        {
            // The role each member picked; on a hosted game the local player's own pick.
            var roles = party.Select(n =>
            {
                var r = ValheimMMO.Territory.PartyRegistry.RoleOf(n);
                // On a hosted game, the local player with no role in the registry falls back to
                // the role picked in their own party window.
                if (r == ValheimMMO.Party.PartyRole.None && ZNet.instance != null && !ZNet.instance.IsDedicated()
                    && Player.m_localPlayer != null && Same(n, Player.m_localPlayer.GetPlayerName()))
                    r = ValheimMMO.Party.PartyManager.MyRole;
                return r;
            }).ToList();
            var gaps = new List<string>();
            if (!roles.Contains(ValheimMMO.Party.PartyRole.Tank)) gaps.Add("a tank");
            if (!roles.Contains(ValheimMMO.Party.PartyRole.Healer)) gaps.Add("a healer");
            if (!roles.Contains(ValheimMMO.Party.PartyRole.Dps)) gaps.Add("a damage dealer");
            // Example: two gaps give "a tank and a healer". Three give "a tank, a healer and a
            // damage dealer".
            missing = gaps.Count > 1 ? string.Join(", ", gaps.Take(gaps.Count - 1).ToArray()) + " and " + gaps.Last()
                                     : gaps.FirstOrDefault() ?? "";
            return gaps.Count == 0;
        }

        /// <summary>The door's answer to a character whose progression gate is shut: names the
        /// boss they must beat first.</summary>
        public static string SealedText(DungeonDef d, string key)
            => d.name + " is sealed to you: you haven't defeated " + ValheimMMO.Progression.ProgressionGates.BossTitle(key) + ".";

        /// <summary>Everyone is of one party on a hosted game; on a dedicated server the party registry decides.</summary>
        public static bool SameParty(string a, string b)
            => !ZNet.instance.IsDedicated() || ValheimMMO.Territory.PartyRegistry.SameParty(a, b);

        /// <summary>How many other copies are free, or, with none, a promise to tell the player
        /// when one frees up.</summary>
        private static string FreeCopies(DungeonDef d, string name = null)
        {
            int free = HostsOf(d).Count(h => h.Run == null);
            if (free > 0) return $" {free} other {(free == 1 ? "copy is" : "copies are")} free.";
            // With no free copy, the player is put on the waiting list. A null name is not added.
            Wait(d, name);
            return FallbackText;
        }

        private const string FallbackText = " All copies are busy: you will be told when one frees up.";

        // ---------------------------------------------------------------------------
        // Running the copies.
        // ---------------------------------------------------------------------------

        /// <summary>The welcome a party gets: progress and lockouts.</summary>
        internal static string Welcome(DungeonDef d, string name, Run run)
        {
            var bosses = Lockouts.SavedBosses(name, d.id);
            string saved = bosses.Count == 0 ? "Not saved."
                : $"Saved to {bosses.Count}/{d.bosses.Count} bosses ({string.Join(", ", bosses.Select(b => d.Boss(b)?.name ?? b))}) until the reset in {Lockouts.HoursToReset():0.#} h: no loot from them.";
            string mod = run != null && run.Mythic > 0 ? " " + Mythic.Describe(run.Mythic) : "";
            return $"{d.name}: levels {d.minLevel}-{d.maxLevel}, up to {d.maxPlayers} players. {saved}{mod}{Heroic.Describe(run)}";
        }


        public static void EndRun(Host h, string why)
        {
            var run = h.Run;
            if (run == null) return;
            Plugin.Log.LogInfo($"Dungeons: run {run.Id} of {h.Def.name} (copy {h.Index + 1}) ends: {why}");
            // Freed before the despawn and the waiters' notes, so a waiter who answers at once
            // finds the copy free.
            h.Run = null;     // the copy is free for the next entry
            // The run's encounter objects go with it.
            DungeonEncounters.Despawn(run);
            TellWaiters(h.Def);
        }

        // ---------------------------------------------------------------------------
        // Waiting for a freed copy.
        // ---------------------------------------------------------------------------

        public static void Wait(DungeonDef d, string name)
        {
            if (d == null || string.IsNullOrEmpty(name)) return;
            if (!Waiting.TryGetValue(d.id, out var w)) Waiting[d.id] = w = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // The expiry is at least one minute. Waiting again replaces the old expiry.
            w[name] = Time.time + Mathf.Max(1f, (DungeonData.Db.runs ?? new RunTimesDef()).waiterMinutes) * 60f;
        }

        private static void TellWaiters(DungeonDef d)
        {
            if (!Waiting.TryGetValue(d.id, out var w) || w.Count == 0) return;
            // Expired waiters get no note. Everyone is cleared after each freed copy, so a waiter
            // is told once and must ask again.
            foreach (var kv in w.ToList())
                if (kv.Value > Time.time)
                    Send(kv.Key, "ValheimMMO_D5Note", $"A copy of {d.name} is free now. Use its door.");
            w.Clear();
        }

        // ---------------------------------------------------------------------------
        // Bosses. A kill seen by a client is reported to the server, which saves the party to
        // the boss and hands out its loot.
        // ---------------------------------------------------------------------------

        /// <summary>Called by any client when it sees a dungeon boss die: the server handles the
        /// kill.</summary>
        public static void OnBossDeath(Character boss, ZDO zdo)
        {
            if (ZNet.instance == null) return;
            // On the server the kill is handled directly, with no reporter. A client sends the
            // boss ZDO's id.
            if (ZNet.instance.IsServer()) BossDown(zdo, boss.transform.position, null);
            else ZRoutedRpc.instance?.InvokeRoutedRPC("ValheimMMO_D5BossDown", zdo.m_uid);
        }

        private static void RPC_BossDown(long sender, ZDOID id)
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return;
            // Run 0 or an empty boss id means the ZDO is not a tagged dungeon boss, so the report
            // is dropped.
            int run = zdo.GetInt("ValheimMMO.D5.Run", 0);
            string boss = zdo.GetString("ValheimMMO.D5.Boss", "");
            var at = zdo.GetPosition();
            string reporter = NameOf(sender);
            if (reporter == null || run == 0 || boss.Length == 0) return;
            // Counted once the server sees the boss dead; whoever reports it must be standing in the run.
            ValheimMMO.Server.KillVerify.WhenDead(id, $"dungeon boss {boss} (run {run}) reported by {reporter}", () => BossDown(run, boss, at, reporter));
        }

        public static void BossDown(ZDO zdo, Vector3 position, string reporter)
            => BossDown(zdo.GetInt("ValheimMMO.D5.Run", 0), zdo.GetString("ValheimMMO.D5.Boss", ""), position, reporter);

        private static void BossDown(int runId, string bossId, Vector3 position, string reporter)
        {
            var run = RunById(runId);
            if (run == null || bossId.Length == 0) return;
            if (reporter != null)
            {
                var me = run.Find(reporter);
                // A client's report counts only if the reporter is a member who was inside within
                // the last 10 s. A kill the server sees itself comes with a null reporter and
                // skips this check.
                if (me == null || Time.time - me.LastInside > 10f) return;
            }
            var st = run.Bosses.FirstOrDefault(x => x.Def.id == bossId);
            // A second report of the same kill stops here. Killed is set before any reward is
            // handed out, so one boss never pays twice.
            if (st == null || st.Killed) return;
            st.Killed = true;
            run.Killed.Add(bossId);
            // Balance (docs/BALANCE.md): how long this boss's body was fought.
            if (st.EngagedAt > 0f) ValheimMMO.Server.Balance.OnRunBoss(run, bossId, Time.time - st.EngagedAt);
            var d = run.Host.Def;
            var bd = st.Def;
            if (!string.IsNullOrEmpty(bd.deathYell))
                Player.MessageAllInRange(position, 60f, MessageHud.MessageType.Center, bd.deathYell);

            // Only members inside within the last 60 s count as present. Present members get the
            // save and the Mythic best. Of them, only the eligible ones get the loot and the
            // completion purse.
            var present = run.Members.Where(m => Time.time - m.LastInside < 60f && !ValheimMMO.Server.CharacterServer.IsGmName(m.Name)).ToList();      // a gm didn't put in the work: no save, and (below) no loot
            // Worked out before the saves below. Once a member is saved to this boss, IsSaved
            // would be true for everyone present, and nobody would get loot.
            var eligible = present.Where(m => !Lockouts.IsSaved(m.Name, d.id, bossId)).ToList();

            // Daily save per player per BOSS; the loot goes to the members present who weren't
            // saved to it yet.
            foreach (var m in present) Lockouts.Save(m.Name, d.id, bossId);
            // The names of the bosses not yet killed in this run.
            var saved = d.bosses.Where(x => !run.Killed.Contains(x.id)).Select(x => x.name).ToArray();
            Note(run, $"{bd.name} is defeated! ({run.Killed.Count}/{d.bosses.Count} bosses)"
                      + (saved.Length > 0 ? " Still waiting deeper in: " + string.Join(", ", saved) + "." : ""));
            foreach (var m in present.Where(m => !eligible.Contains(m)))
                Send(m.Name, "ValheimMMO_D5Note", $"You were already saved to {bd.name}: no loot from it for you until the reset.");
            if (eligible.Count > 0) GiveLoot(run, st, eligible, position);
            DungeonChests.OnBossDown(run, bd);
            // Rewards and the pet rolls go to the eligible members. Complete also raises the
            // Mythic best of everyone present.
            if (bd == d.FinalBoss) { Complete(run, eligible, present); RollDungeonPets(d, bd, eligible.Select(m => m.Name).ToList()); }
            // The kills and saves are written now, not at the next throttled save.
            Lockouts.MarkDirty();
            Lockouts.SaveNow();
            Plugin.Log.LogInfo($"Dungeons: {bd.name} down in run {run.Id}; present {present.Count}, eligible {eligible.Count}");
        }

        /// <summary>The dungeon's pet rolls: its final boss, and the zone content pool
        /// (PetRewards.OnZoneContent).</summary>
        private static void RollDungeonPets(DungeonDef d, BossDef boss, List<string> names)
        {
            try
            {
                ValheimMMO.Pets.PetRewards.OnDungeonFinal(d.id, boss.name, names);
                int tier = d.Zone != null ? d.Zone.Tier : World.Zones.TierForLevel(d.level);
                foreach (var n in names) ValheimMMO.Pets.PetRewards.OnZoneContent(n, tier, boss.name);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Dungeons: pet rolls failed: {e.Message}"); }
        }

        private static void Complete(Run run, List<Member> eligible, List<Member> present)
        {
            // Completed lets the run end after 60 s with nobody inside.
            run.Completed = true;
            ValheimMMO.Server.Balance.OnDungeonClear(run);
            var d = run.Host.Def;
            ValheimMMO.Server.RealmDigest.OnDungeonCleared(d.name, run.Mythic, Time.time - run.StartedAt, eligible.Select(m => m.Name));
            // The completion purse (Economy.MythicDungeonReward), scaled by the run's Mythic tier.
            long gold = CompletionCopper(d.completion.gold, run.Mythic);
            foreach (var m in eligible)
            {
                Lockouts.AddCompletion(m.Name, d.id);
                ValheimMMO.Progression.AccountProgress.OnDungeonClear(m.Name, d.id);
                ValheimMMO.Quests.GroupQuestServer.OnDungeonCleared(m.Name, d.id);
                // The package order must match the ValheimMMO_D5Reward handler: dungeon name, xp
                // levels, copper paid, Mythic tier.
                var pkg = new ZPackage();
                pkg.Write(d.name);
                // What the level sync lets through of the copper for this character.
                long paid = ValheimMMO.Progression.LevelSync.RewardCopper(m.Name, gold, d.maxLevel);
                pkg.Write(d.completion.xpLevels);
                pkg.Write(paid);
                pkg.Write(run.Mythic);
                ValheimMMO.Server.CharacterServer.Credit(m.Name, paid, 0, 0);
                ValheimMMO.Currency.EconomyTelemetry.Count("dungeon", paid, m.Name);
                Send(m.Name, "ValheimMMO_D5Reward", pkg);
            }
            // Guild title progress of the characters credited.
            ValheimMMO.Guilds.GuildAchievements.OnDungeonCleared(eligible.Select(m => m.Name));

            // The Mythic ladder: the best tier per member, and who unlocked the next tier.
            var unlocked = new List<string>();
            foreach (var m in present)
            {
                // Compared before and after, so only a member whose clear raised their unlocked
                // tier is named.
                int before = Mythic.Unlocked(m.Name, d);
                Lockouts.SetMythicBest(m.Name, d.id, run.Mythic);
                if (Mythic.Unlocked(m.Name, d) > before) unlocked.Add(m.Name);
            }
            Note(run, d.name + " is cleared" + (run.Mythic > 0 ? " on " + Mythic.TierName(run.Mythic) : "")
                   + "!" + (unlocked.Count > 0 ? " " + Mythic.TierName(run.Mythic + 1) + " unlocked for " + string.Join(", ", unlocked.ToArray()) + "." : ""));
            // The scaled purse before any member's level sync.
            LastCompletionGold = gold;
        }

        /// <summary>The completion purse of a Mythic-tier run.</summary>
        public static long CompletionCopper(long baseGold, int tier)
            => ValheimMMO.Currency.Economy.MythicDungeonReward(baseGold, Mythic.CopperFactor(tier));

        /// <summary>
        /// Rolls the loot for one defeated boss: gear aimed at the party's roles, a named item,
        /// boss reagents, gems and bags, then hands it out (HandOutRunLoot).
        /// </summary>
        private static void GiveLoot(Run run, DungeonEncounters.BossState st, List<Member> eligible, Vector3 position)
        {
            var d = run.Host.Def;
            var loot = st.Def.loot ?? new LootDef();
            int tier = d.Zone.Tier;
            // The extra item levels are capped at MaxItemLevelBonus - 3. With the +3 added below,
            // the top of the range is at most ilevel + MaxItemLevelBonus. For example, a cap of 10
            // allows a bonus up to 7, so rolls fall in ilevel..ilevel+10. A cap under 3 turns the
            // bonus off.
            int bonus = Mathf.Clamp(
                Mythic.ItemLevelBonus(run.Mythic) + (run.Heroic > 0 ? Heroic.ItemLevels(d, eligible.Select(m => m.Level)) : 0), 0,
                Mathf.Max(0, ValheimMMO.Loot.Reforge.MaxItemLevelBonus - 3));
            var roles = eligible.Select(m => ValheimMMO.Loot.ItemRoles.RoleOfClass(m.ClassId)).Where(r => r != 0).ToList();
            var items = new List<ItemDrop.ItemData>();
            int rare = 0, epic = 0;
            // The first pieces are gear a member hasn't collected yet, for that member's role.
            int uncollectedAt = ValheimMMO.Loot.LootRoller.UncollectedSlots(loot.items);
            // Uncollected pieces go round the eligible members, starting from a random one. With 3
            // members, receiver 2 and two such slots, they go to members 2 and then 0. The caller
            // only gets here with at least one eligible member.
            int receiver = UnityEngine.Random.Range(0, eligible.Count);    // which member the first of them is for
            for (int i = 0; i < loot.items; i++)
            {
                // 80% of the time the role is one of the party's class roles. Otherwise it is any
                // of roles 1-3, since Random.Range with ints excludes the upper bound.
                var role = roles.Count > 0 && UnityEngine.Random.value < 0.8f
                    ? roles[UnityEngine.Random.Range(0, roles.Count)]
                    : (ValheimMMO.Loot.ItemRole)UnityEngine.Random.Range(1, 4);
                var best = ValheimMMO.Loot.LootRoller.BestForLevel(d.level);
                ItemDrop.ItemData item;
                if (i < uncollectedAt)
                {
                    var who = eligible[(receiver + i) % eligible.Count];
                    var wearer = ValheimMMO.Loot.ItemRoles.RoleOfClass(who.ClassId);
                    var seen = ValheimMMO.Loot.DiscoveryServer.SetOf(who.Name);
                    item = ValheimMMO.Loot.LootRoller.CreateUncollectedGear(
                        tier, best, wearer != ValheimMMO.Loot.ItemRole.None ? wearer : role, seen.Contains);
                }
                else
                {
                    // Now and then a piece of the dungeon's own armour set.
                    string forcedSet = i == uncollectedAt && UnityEngine.Random.value < 0.25f
                        ? ValheimMMO.Loot.ArmorSets.DungeonPiece(d.id, role) : null;
                    item = forcedSet != null ? ValheimMMO.Loot.LootRoller.MakeGear(forcedSet, tier, best, role, false) : null;
                    if (item == null) item = ValheimMMO.Loot.LootRoller.CreateGear(tier, best, role);
                }
                if (item != null)
                {
                    // The base item level of the tier, plus two per step of the best quality for
                    // the dungeon's level.
                    int ilevel = ValheimMMO.World.Zones.ItemLevelForTier(tier) + 2 * (int)best;
                    ValheimMMO.Raids.RaidLoot.RaiseTo(item, ilevel, ilevel + 3 + bonus);
                    ValheimMMO.Loot.Binding.Set(item, ValheimMMO.Loot.BindType.Pickup);
                    if (UnityEngine.Random.value < loot.setChance) ValheimMMO.Loot.Specials.TryMakeSetPiece(item, tier);
                    item.m_customData["ValheimMMO.Dungeon"] = d.id;
                    // Every rolled gear piece that isn't Epic is counted as rare for the medals.
                    // Named items below are counted only when their rarity is Rare or Epic.
                    if (ValheimMMO.Loot.LootRoller.GetRarity(item) == ValheimMMO.Loot.Rarity.Epic) epic++;
                    else rare++;
                    items.Add(item);
                }
            }
            // Named items for this dungeon and boss.
            var named = ValheimMMO.Loot.NamedItems.Roll("dungeon", d.id + "/" + st.Def.id,
                eligible.Select(m => m.ClassId).ToList(), 3 + bonus, 1f);
            if (named != null)
            {
                named.m_customData["ValheimMMO.Dungeon"] = d.id;
                if (ValheimMMO.Loot.LootRoller.GetRarity(named) == ValheimMMO.Loot.Rarity.Epic) epic++;
                else if (ValheimMMO.Loot.LootRoller.GetRarity(named) == ValheimMMO.Loot.Rarity.Rare) rare++;
                items.Add(named);
            }
            // The dungeon's boss reagents, more on the final boss
            items.AddRange(ValheimMMO.Professions.Consumables.BossReagents(d.id, st.Def == d.FinalBoss));
            // Gems: "dungeonBoss", stronger on the dungeon's final boss
            items.AddRange(ValheimMMO.Loot.Gems.KillDrops("dungeonBoss", tier, st.Def == d.FinalBoss));
            // Bags (docs/BAGS.md), same two rates
            items.AddRange(ValheimMMO.InventoryExt.Bags.BossDrops(tier, st.Def == d.FinalBoss, false));
            if (items.Count == 0) return;

            HandOutRunLoot(run, st.Def.name, eligible, items, position, rare, epic);
            LastLoot.Clear();
            LastLoot.AddRange(items.Select(ValheimMMO.Loot.ItemCodec.DisplayName));
            // The per-item level badges, for the items that have a rarity.
            LastLootLevels.Clear();
            LastLootLevels.AddRange(items.Where(ValheimMMO.Loot.LootRoller.HasRarity).Select(ValheimMMO.Loot.LootRoller.ItemLevel));
        }

        /// <summary>
        /// Hands the loot to the party (ServerLoot.HandOutGroup). When that can't, the listed
        /// members get their medals and the items go to one connected member's client.
        /// </summary>
        internal static void HandOutRunLoot(Run run, string source, List<Member> eligible,
            List<ItemDrop.ItemData> items, Vector3 position, int rare, int epic)
        {
            var d = run.Host.Def;
            if (items.Count == 0 || eligible.Count == 0) return;
            // When the group hand-out can't place the items, the medals are credited here instead.
            // The items are then packed for one member's client. The package order must match what
            // the ValheimMMO_D5Loot handler reads: dungeon name, source, position, member count,
            // names, item count, packed items.
            if (!ValheimMMO.Loot.ServerLoot.HandOutGroup(items, eligible.Select(m => m.Name),
                run.Leader, position, $"{d.name}: {source}", true))
            {
                // Medals to the whole hand-out list.
                foreach (var m in eligible) ValheimMMO.Server.CharacterServer.Credit(m.Name, 0, rare, epic);
                // The items go to the leader's client, else any connected member's.
                var target = Looter(run, eligible);
                // With no member connected, nobody is sent the items. The medals above are
                // credited regardless.
                if (target == null) return;
                var pkg = new ZPackage();
                pkg.Write(d.name); pkg.Write(source); pkg.Write(position);
                pkg.Write(eligible.Count);
                foreach (var m in eligible) pkg.Write(m.Name);
                pkg.Write(items.Count);
                foreach (var item in items) pkg.Write(ValheimMMO.Loot.ItemCodec.Pack(item).GetArray());
                Send(target.Name, "ValheimMMO_D5Loot", pkg);
            }
        }

        private static Member Looter(Run run, List<Member> eligible)
        {
            // The leader is preferred, but only while connected. After that, the first connected
            // member in eligible order.
            var leader = eligible.FirstOrDefault(m => Same(m.Name, run.Leader) && PeerOf(m.Name) != 0L);
            return leader ?? eligible.FirstOrDefault(m => PeerOf(m.Name) != 0L);
        }

        // ---------------------------------------------------------------------------
        // The dungeons' status for a player.
        // ---------------------------------------------------------------------------

        private static void RPC_Info(long sender)
        {
            string name = NameOf(sender);
            var lines = new List<string>();
            foreach (var d in DungeonData.Enabled)
            {
                var saved = Lockouts.SavedBosses(name, d.id);
                int free = HostsOf(d).Count(h => h.Run == null);
                lines.Add($"{d.name} ({d.zone}, levels {d.minLevel}-{d.maxLevel}, {d.maxPlayers} players): "
                    + (saved.Count == 0 ? "not saved" : "saved to " + string.Join(", ", saved.Select(b => d.Boss(b)?.name ?? b)))
                    + $"; {free}/{HostsOf(d).Count()} copies free; cleared {Lockouts.Completions(name, d.id)} times"
                    + $"; Mythic unlocked up to {Mythic.Unlocked(name, d)}");
            }
            if (lines.Count == 0) lines.Add("No dungeons on this server.");
            else lines.Add($"Lockouts reset in {Lockouts.HoursToReset():0.#} h. Mythic pick: {Mythic.TierName(Mythic.PickOf(name))}; this week's realm affix: {Mythic.RealmAffixNow?.name ?? "none"}.");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_D5InfoReply", string.Join("\n", lines.ToArray()));
        }

        /// <summary>
        /// Per-player daily lockouts, keyed by character name. Reset at the configured UTC hour;
        /// an expired entry is dropped when it is next read.
        /// </summary>
        public static class Lockouts
        {
            public class Saved { public long resetAt; public List<string> bosses = new(); }
            public class Store
            {
                public Dictionary<string, Dictionary<string, Saved>> lockouts = new();
                public Dictionary<string, Dictionary<string, int>> completions = new();
                /// <summary>
                /// A store read from an older file may lack this map, which is why every use checks
                /// for null.
                /// </summary>
                public Dictionary<string, Dictionary<string, int>> mythic = new();     // best Mythic tier cleared per dungeon
            }
            private static Store _store = new();
            private static string _path;
            private static bool _dirty;
            private static float _nextSave;

            private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            public static long NextReset()
            {
                var now = DateTime.UtcNow;
                // Today's reset hour in UTC, or tomorrow's when it has passed or is now. With the
                // reset at 4: at 03:30 the reset is 0.5 h away, and at 04:00 it is 24 h away.
                var reset = new DateTime(now.Year, now.Month, now.Day, ResetHour, 0, 0, DateTimeKind.Utc);
                if (reset <= now) reset = reset.AddDays(1);
                return new DateTimeOffset(reset).ToUnixTimeSeconds();
            }

            public static float HoursToReset() => (NextReset() - Now) / 3600f;

            public static void Load(string world)
            {
                _path = ValheimMMO.Social.JsonStore.PathFor("dungeons", world);
                _store = ValheimMMO.Social.JsonStore.Load<Store>(_path, "Dungeons");
                _dirty = false;
            }

            public static void Tick()
            {
                // Throttled to one write per 10 s. The dirty flag is cleared before writing, so a
                // failed write waits for the next change.
                if (!_dirty || Time.time < _nextSave || _path == null) return;
                _nextSave = Time.time + 10f;
                _dirty = false;
                try { ValheimMMO.Social.JsonStore.Save(_path, _store); }
                catch (Exception e) { Plugin.Log.LogWarning($"Dungeons: could not save lockouts: {e.Message}"); }
            }

            public static void MarkDirty() => _dirty = true;

            /// <summary>Flush now: real progress must not wait out the throttle.</summary>
            public static void SaveNow()
            {
                // Moves the throttle forward, so Tick doesn't write the same state again right
                // away.
                if (!_dirty || _path == null) return;
                _nextSave = Time.time + 10f;
                _dirty = false;
                try { ValheimMMO.Social.JsonStore.Save(_path, _store); }
                catch (Exception e) { Plugin.Log.LogWarning($"Dungeons: could not save lockouts: {e.Message}"); }
            }

            /// <summary>
            /// Store keys are lower-case names, so "Ann" and "ann" share records.
            /// </summary>
            private static string K(string name) => (name ?? "").ToLowerInvariant();

            private static Saved Live(string name, string dungeon)
            {
                if (!_store.lockouts.TryGetValue(K(name), out var byDungeon)) return null;
                if (!byDungeon.TryGetValue(dungeon, out var s)) return null;
                // An expired row is dropped on read, and the drop is saved later.
                if (s.resetAt <= Now) { byDungeon.Remove(dungeon); _dirty = true; return null; }
                return s;
            }

            public static bool IsSaved(string name, string dungeon, string boss)
                => Live(name, dungeon)?.bosses.Contains(boss) ?? false;

            /// <summary>Defeated bosses among the player's saved: chest rows travel under their
            /// own key (SavedChests), never as boss names.</summary>
            public static List<string> SavedBosses(string name, string dungeon)
                => Live(name, dungeon)?.bosses.Where(b => !b.StartsWith("chest:", StringComparison.Ordinal)).ToList() ?? new List<string>();

            public static List<string> SavedChests(string name, string dungeon)
                => Live(name, dungeon)?.bosses.Where(b => b.StartsWith("chest:", StringComparison.Ordinal)).Select(b => b.Substring("chest:".Length)).ToList() ?? new List<string>();

            public static void Save(string name, string dungeon, string boss)
            {
                var s = Live(name, dungeon);
                if (s == null)
                {
                    if (!_store.lockouts.TryGetValue(K(name), out var d)) _store.lockouts[K(name)] = d = new Dictionary<string, Saved>();
                    // A new row takes the next reset. Later bosses in the same period join it
                    // without moving resetAt.
                    d[dungeon] = s = new Saved { resetAt = NextReset() };
                }
                if (!s.bosses.Contains(boss)) s.bosses.Add(boss);
                _dirty = true;
            }

            public static void Clear(string name, string dungeon)
            {
                if (!_store.lockouts.TryGetValue(K(name), out var d)) return;
                // A null dungeon clears all of this name's lockouts.
                if (dungeon == null) d.Clear(); else d.Remove(dungeon);
                _dirty = true;
            }

            /// <summary>Portable copy of this name's records: unexpired saved rows, completions,
            /// Mythic bests.</summary>
            public static Store ExportOf(string name)
            {
                var s = new Store();
                if (_store.lockouts.TryGetValue(K(name), out var d))
                    s.lockouts[K(name)] = d.Where(kv => kv.Value.resetAt > Now)
                        .ToDictionary(kv => kv.Key, kv => new Saved { bosses = kv.Value.bosses.ToList(), resetAt = kv.Value.resetAt });
                if (_store.completions.TryGetValue(K(name), out var c)) s.completions[K(name)] = new Dictionary<string, int>(c);
                if (_store.mythic != null && _store.mythic.TryGetValue(K(name), out var m)) s.mythic[K(name)] = new Dictionary<string, int>(m);
                return s;
            }

            /// <summary>Applies imported records to this name. Merge keeps the better of the
            /// existing and the sent records; otherwise the name's records are replaced.</summary>
            public static void ImportOf(string name, Store from, bool merge)
            {
                if (from == null) return;
                var k = K(name);
                // Without merge, this name's records are removed before the import is applied.
                if (!merge) { _store.lockouts.Remove(k); _store.completions.Remove(k); _store.mythic?.Remove(k); }
                // Records under every name in the import go to this name. Lockout rows go through
                // Save, so a boss added to a new row takes this server's next reset, not the
                // imported one.
                foreach (var od in from.lockouts.Values)
                    foreach (var kv in od)
                    {
                        if (kv.Value == null || kv.Value.resetAt <= Now) continue;
                        foreach (var b in kv.Value.bosses) Save(name, kv.Key, b);
                    }
                foreach (var cd in from.completions.Values)
                    foreach (var kv in cd)
                    {
                        if (!_store.completions.TryGetValue(k, out var d)) _store.completions[k] = d = new Dictionary<string, int>();
                        // Completions keep the larger count. The two are never added together.
                        d[kv.Key] = Math.Max(d.TryGetValue(kv.Key, out var have) ? have : 0, kv.Value);
                    }
                if (from.mythic != null)
                    foreach (var md in from.mythic.Values)
                        foreach (var kv in md)
                        {
                            if (_store.mythic == null) _store.mythic = new Dictionary<string, Dictionary<string, int>>();
                            if (!_store.mythic.TryGetValue(k, out var d)) _store.mythic[k] = d = new Dictionary<string, int>();
                            // -1 stands for no record, so an imported tier 0 is kept.
                            d[kv.Key] = Math.Max(d.TryGetValue(kv.Key, out var have) ? have : -1, kv.Value);
                        }
                _dirty = true;
            }

            /// <summary>This name's dungeon records are wiped outright.</summary>
            public static void ForgetOf(string name)
            {
                _store.lockouts.Remove(K(name));
                _store.completions.Remove(K(name));
                _store.mythic?.Remove(K(name));
                _dirty = true;
            }

            public static void AddCompletion(string name, string dungeon)
            {
                if (!_store.completions.TryGetValue(K(name), out var d)) _store.completions[K(name)] = d = new Dictionary<string, int>();
                d.TryGetValue(dungeon, out int c);
                d[dungeon] = c + 1;
                _dirty = true;
            }

            public static int Completions(string name, string dungeon)
                => _store.completions.TryGetValue(K(name), out var d) && d.TryGetValue(dungeon, out int c) ? c : 0;

            /// <summary>The best Mythic tier this character has cleared for the dungeon: -1 none.</summary>
            public static int MythicBest(string name, string dungeon)
                => _store.mythic != null && _store.mythic.TryGetValue(K(name), out var d) && d.TryGetValue(dungeon, out int t) ? t : -1;

            /// <summary>Records a clear: only a better tier is kept. Force (dev repair) writes any
            /// tier, and a negative tier with force clears the record.</summary>
            public static void SetMythicBest(string name, string dungeon, int tier, bool force = false)
            {
                if (_store.mythic == null) _store.mythic = new Dictionary<string, Dictionary<string, int>>();
                if (!_store.mythic.TryGetValue(K(name), out var d)) _store.mythic[K(name)] = d = new Dictionary<string, int>();
                if (force && tier < 0) d.Remove(dungeon);
                else if (force || tier > MythicBest(name, dungeon)) d[dungeon] = tier;
                _dirty = true;
            }

            /// <summary>A player's dungeon state, for diagnostics.</summary>
            public static object Describe(string name) => new
            {
                name,
                saved = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => SavedBosses(name, d.id).ToArray()),
                completions = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => Completions(name, d.id)),
                bests = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => MythicBest(name, d.id)),
                unlocked = DungeonData.Db.dungeons.ToDictionary(d => d.id, d => Mythic.Unlocked(name, d)),
                resetInHours = Math.Round(HoursToReset(), 2),
            };
        }
    }
}
