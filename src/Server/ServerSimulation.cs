/*
 * Runs the world on a dedicated server through Harmony patches that replace the game's object
 * building, ownership release, active-area check and send-queue cap, each falling back to the
 * game's code when the feature is off. Every frame, Tick feeds the frame time to Auto. Once a
 * second it picks the running level and refreshes the peers' pings into Picker. Tick then creates
 * zones around every player and virtual player within a time budget. The object pass gathers
 * objects around those centres, grouped by height layer, drops those that players' games run at
 * this level, and hands the rest to the game's create and remove methods. The ownership sweep
 * sorts each persistent object by kind, cached per prefab. Player-run objects go to the peer
 * Picker prefers, and the rest returns to the server after a grace time, with every handover
 * drawing on one shared rate bucket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Profiling;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// On a dedicated server, runs zone loading, object building and object ownership around
    /// every player. Full keeps the whole world on the server. Balanced hands scenery, and
    /// optionally creatures in areas with a fair ping, to players' games. Hybrid hands
    /// creatures to them too. Auto switches between Balanced and Hybrid by the server's frame
    /// time. Objects change hands to the best-connected player near them, at a limited rate.
    /// Camps, traders and priority content stay with the server in every mode.
    /// </summary>
    [HarmonyPatch]
    public static class ServerSimulation
    {
        /// <summary>
        /// What the config asks for. Auto is resolved every second in UpdateMode to Balanced or
        /// Hybrid, never to Full.
        /// </summary>
        public enum Mode { Full, Balanced, Hybrid, Auto }
        /// <summary>
        /// What actually runs. Mode.Auto has no Level of its own.
        /// </summary>
        public enum Level { Full, Balanced, Hybrid }
        /// <summary>
        /// The cache in FastKindOf stores a kind as its value plus one, so a zero byte there means
        /// an empty slot rather than Other.
        /// </summary>
        private enum Kind { Other, Player, Creature, Vehicle, Container, Fish, Item, Held, Terrain }
        /// <summary>The level the server is running right now.</summary>
        public static Level LevelNow { get; private set; } = Level.Full;
        /// <summary>
        /// True only in Hybrid. Balanced counts as not hybrid here.
        /// </summary>
        public static bool HybridNow => LevelNow == Level.Hybrid;
        /// <summary>
        /// Shared with UpdateMode and Status: it is fed every frame's time and asked once a second
        /// whether Hybrid is due.
        /// </summary>
        public static readonly AutoSwitch Auto = new AutoSwitch();
        /// <summary>
        /// Holds per-peer ping samples. RefreshPings fills it, while HybridAssign and
        /// CreaturesToPlayers read from it.
        /// </summary>
        public static readonly OwnerPicker Picker = new OwnerPicker();
        /// <summary>
        /// One bucket for every handover of every peer, so the HandoverPerSecond limit applies to
        /// the whole server, not to each player.
        /// </summary>
        private static readonly HandoverBucket Bucket = new HandoverBucket();
        public static ConfigEntry<Mode> SimMode;
        /// <summary>
        /// Reset before each filter pass. Scenery and player-area creatures are counted here and
        /// subtracted from the gathered count to give _wouldBuild.
        /// </summary>
        private static int _otherSeen;
        /// <summary>
        /// Earliest Time.time of the next object pass. It is set further ahead when the last near
        /// list was large.
        /// </summary>
        private static float _nextScan;
        public static ConfigEntry<float> MinMinutes;
        public static ConfigEntry<float> MaxOwnerPing;
        public static ConfigEntry<float> PingMargin;
        public static ConfigEntry<float> StableSeconds;
        public static ConfigEntry<float> SlowP95;
        public static ConfigEntry<int> HandoverPerSecond;
        public static ConfigEntry<bool> NoParticles;
        public static ConfigEntry<bool> SoloToPlayer;
        public static ConfigEntry<float> SharedMaxPing;
        public static ConfigEntry<float> MinOwnerFps;
        /// <summary>
        /// Handed to Auto on every check together with the would-build count. How Auto compares
        /// them is decided inside AutoSwitch.
        /// </summary>
        private const int HybridAbove = 30000;
        private const int FullBelow = 18000;
        /// <summary>
        /// The number of objects near players that the server would build at the current level. It
        /// is fed to Auto.Decide and written in the switch log.
        /// </summary>
        private static int _wouldBuild;
        /// <summary>
        /// The handovers counted in the current one-second window. RollHandedWindow moves this
        /// count to _handedLastSecond.
        /// </summary>
        private static int _handedThisSecond;
        private static int _handedLastSecond;
        /// <summary>
        /// The Time.time at which the current counting window started.
        /// </summary>
        private static float _handedWindow;
        /// <summary>
        /// Counts every successful handover since the server started. It is never reset.
        /// </summary>
        public static long HandedTotal;
        private static float _nextPing;
        /// <summary>
        /// The peers sampled by the last refresh, kept so that peers who left can be removed from
        /// Picker.
        /// </summary>
        private static readonly HashSet<long> KnownPeers = new HashSet<long>();
        /// <summary>
        /// A ping forced per peer uid. It wins over the measured ping in RefreshPings, and Status
        /// flags which peers have one.
        /// </summary>
        public static readonly Dictionary<long, int> PingOverride = new Dictionary<long, int>();

        /// <summary>
        /// Must run before the entries are read. Most reads elsewhere fall back to the same
        /// defaults bound here when an entry is null, but an unbound SimulationMode means Full, not
        /// Balanced.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            SimMode = config.Bind("Server", "SimulationMode", Mode.Balanced, "Full: the server runs the whole world. Balanced: the server runs players, creatures, chests, items, building pieces and stations; players' games run scenery (trees, rocks, bushes, pickables). Hybrid: players' games run creatures too (like vanilla). Auto: Balanced while the server keeps up, Hybrid when its frames stay slow");
            MinMinutes = ServerConfig.Bind(config, "Server", "SimulationMinMinutes", 10f, "Auto: the least time in Full or Hybrid before it may switch again (stops the back and forth)");
            SlowP95 = ServerConfig.Bind(config, "Server", "SimulationSlowMs", 28f, "Auto: switch to Hybrid when the 95th percentile of the server's frame time stays above this (ms) for 30 s");
            MaxOwnerPing = ServerConfig.Bind(config, "Server", "HybridMaxOwnerPing", 150f, "Hybrid: a player whose ping (ms) is above this never runs creatures and scenery near players with a better ping");
            PingMargin = ServerConfig.Bind(config, "Server", "HybridPingMarginMs", 50f, "Hybrid: another player takes over what a player runs only when his ping is at least this many ms lower ...");
            StableSeconds = ServerConfig.Bind(config, "Server", "HybridStableSeconds", 5f, "... for this many seconds in a row");
            NoParticles = config.Bind("Server", "NoParticlesOnServer", true, "The dedicated server switches the particle systems (fire, smoke, sparks) of the objects it builds off: nobody sees them there, and they cost frame time");
            SoloToPlayer = ServerConfig.Bind(config, "Server", "BalancedAreaCreatures", true, "Balanced: creatures in the open world are run by a player's game where that is fair: an area with one player is his, and an area shared by several players is the best-connected one's while their combined ping (best + worst) stays under BalancedSharedMaxPing. Dungeons, raids, world events and camps always stay with the server. Off: the server runs every creature");
            MinOwnerFps = ServerConfig.Bind(config, "Server", "HybridMinOwnerFps", 25f, "A player whose game reports a lower frame rate than this is treated like a high ping when the server picks who runs creatures and scenery (Hybrid, and Balanced's player areas): his game would run them badly for everyone near. 0 = ping only");
            SharedMaxPing = ServerConfig.Bind(config, "Server", "BalancedSharedMaxPing", 200f, "Balanced: an area shared by several players goes to the server when the best ping plus the worst ping there (ms) is above this, and back to the players under 80% of it");
            HandoverPerSecond = ServerConfig.Bind(config, "Server", "HandoverPerSecond", 500, "Most objects per second handed between the server and players' games when the mode or the owner changes (spreads a switch over several seconds)");
        }

        /// <summary>
        /// The kinds the server keeps even in Hybrid. Hybrid therefore hands out Other, Creature,
        /// Fish and Terrain.
        /// </summary>
        private static bool HeldInHybrid(Kind k) => k == Kind.Player || k == Kind.Container || k == Kind.Item || k == Kind.Held || k == Kind.Vehicle;
        /// <summary>
        /// The frame time goes to Auto every frame. The level choice runs at most once per game
        /// second and acts only when the chosen level differs from LevelNow.
        /// </summary>
        private static void UpdateMode()
        {
            // This runs before the one-second gate, so Auto's percentile window sees every frame,
            // including frames where no decision is made.
            Auto.Frame(Time.unscaledTime, Time.unscaledDeltaTime * 1000f);
            if (Time.time < _nextModeCheck) return;
            _nextModeCheck = Time.time + 1f;
            PriorityContent.Warm();
            // RefreshPings has its own one-second gate, so pings are sampled at most once a
            // second.
            RefreshPings();
            var mode = SimMode != null ? SimMode.Value : Mode.Full;
            // Minutes to seconds: the default 10 becomes 600.
            Auto.MinHoldSeconds = (MinMinutes != null ? MinMinutes.Value : 10f) * 60f;
            Auto.SlowP95Ms = SlowP95 != null ? SlowP95.Value : 28f;
            Auto.HybridAbove = HybridAbove;
            Auto.FullBelow = FullBelow;
            // For fixed modes the level follows the config directly. This start value is replaced
            // below when the mode is Auto.
            Level target = mode == Mode.Hybrid ? Level.Hybrid : mode == Mode.Balanced ? Level.Balanced : Level.Full;
            if (mode == Mode.Auto)
            {
                // Auto's own flag is brought in line with the level that is really running, for
                // example after a switch from a configured mode, so Decide starts from the true
                // state.
                if (Auto.Hybrid != HybridNow) Auto.SetMode(Time.unscaledTime, HybridNow, "set");
                // Decide uses the would-build count from the most recent object pass.
                Auto.Decide(Time.unscaledTime, _wouldBuild);
                // Auto only ever picks between Hybrid and Balanced.
                target = Auto.Hybrid ? Level.Hybrid : Level.Balanced;
            }
            // With no change there is no log and no SetMode, so Auto's record of when the mode
            // began stays as it is.
            if (target == LevelNow) return;
            LevelNow = target;
            // The reason is Auto's own when the mode is Auto, and "configured" otherwise.
            Auto.SetMode(Time.unscaledTime, target == Level.Hybrid, mode == Mode.Auto ? Auto.Reason : "configured");
            string what = target == Level.Hybrid ? "Hybrid (players' games run creatures and scenery)"
                : target == Level.Balanced ? "Balanced (the server runs creatures, players' games run scenery)" : "Full (the server runs everything)";
            Plugin.Log.LogWarning($"Server simulation: {what}: {Auto.Reason}; frame p95 {Auto.P95(Time.unscaledTime, 30f, out _):0.0} ms, {_wouldBuild} objects near players; objects change hands at {HandoverPerSecond?.Value ?? 500} a second");
        }
        /// <summary>
        /// The window is rolled before reading, so the figure drops to zero after a quiet spell
        /// instead of showing an old count.
        /// </summary>
        public static int HandedPerSecond { get { RollHandedWindow(Time.time); return _handedLastSecond; } }
        /// <summary>
        /// For example, a window opened at 10.0 is left alone by a call at 10.5. A call at 11.3
        /// reports the count and opens a new window. If the next call comes at 14.0, the gap is 2.7
        /// s, so 0 is reported, because that count spans more than one second.
        /// </summary>
        private static void RollHandedWindow(float now)
        {
            if (now - _handedWindow < 1f) return;
            _handedLastSecond = now - _handedWindow < 2f ? _handedThisSecond : 0; _handedThisSecond = 0; _handedWindow = now;
        }
        /// <summary>
        /// Callers change an owner only when this returns true. A refused handover leaves the
        /// object for a later sweep, which spreads a mode switch over several seconds.
        /// </summary>
        private static bool TakeHandover()
        {
            float now = Time.time;
            // The Max keeps at least one handover a second even when the setting is zero or
            // negative.
            if (!Bucket.Take(now, Mathf.Max(1, HandoverPerSecond != null ? HandoverPerSecond.Value : 500))) return false;
            RollHandedWindow(now);
            HandedTotal++; _handedThisSecond++;
            return true;
        }
        /// <summary>
        /// Passes each peer's ping, adjusted for a low frame rate, to Picker, and makes Picker
        /// forget peers who disconnected.
        /// </summary>
        private static void RefreshPings()
        {
            if (Time.time < _nextPing) return;
            _nextPing = Time.time + 1f;
            Picker.MaxPing = MaxOwnerPing != null ? MaxOwnerPing.Value : 150f;
            Picker.Margin = PingMargin != null ? PingMargin.Value : 50f;
            Picker.StableSeconds = StableSeconds != null ? StableSeconds.Value : 5f;
            var live = new HashSet<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                live.Add(peer.m_uid);
                // Precedence: a forced ping first, then the measured rate, else -1 for a ping not
                // known yet.
                int ping = PingOverride.TryGetValue(peer.m_uid, out var forced) ? forced
                    : ServerPerf.PeerRates.TryGetValue(peer.m_uid, out var r) ? r.Ping : -1;
                int fps = PingProbe.FpsOf(peer.m_uid);
                float floor = MinOwnerFps != null ? MinOwnerFps.Value : 25f;
                // Example: ping 40 and fps 18 under a floor of 25, with MaxPing 150, gives 190.
                // That is above MaxPing, so Picker treats the peer like a badly connected one.
                // This applies only when both values are known and the floor is above 0.
                if (ping >= 0 && fps >= 0 && floor > 0 && fps < floor) ping += (int)Picker.MaxPing;
                // A peer is sampled even when its ping is -1.
                Picker.Sample(peer.m_uid, ping);
            }
            // The list is copied first because KnownPeers is changed inside the loop.
            foreach (var gone in KnownPeers.Where(k => !live.Contains(k)).ToList()) { Picker.Forget(gone); KnownPeers.Remove(gone); }
            KnownPeers.UnionWith(live);
        }
        /// <summary>
        /// A 4096-slot direct-mapped front for KindOf. Two prefabs with the same low 12 bits
        /// overwrite each other's slot and fall back to KindOf. A kind is stored here only after
        /// KindOf has cached it in Kinds, so prefabs missing from the scene are looked up again
        /// each time.
        /// </summary>
        private static Kind FastKindOf(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            // The AND works because the size is a power of two. It also maps negative hashes into
            // 0..4095; for example, 0x12345 maps to slot 0x345.
            int slot = prefab & (KindCacheSize - 1);
            // A zero value means an empty slot. A key match is still required, since slots are
            // shared.
            if (KindCacheValue[slot] != 0 && KindCacheKey[slot] == prefab) return (Kind)(KindCacheValue[slot] - 1);
            var kind = KindOf(zdo);
            if (Kinds.ContainsKey(prefab)) { KindCacheKey[slot] = prefab; KindCacheValue[slot] = (byte)((int)kind + 1); }
            return kind;
        }
        private const int KindCacheSize = 4096;
        private static readonly int[] KindCacheKey = new int[KindCacheSize];
        private static readonly byte[] KindCacheValue = new byte[KindCacheSize];

        private static float _nextModeCheck;

        /// <summary>Whether players' games run objects of this kind at the current level.</summary>
        private static bool PlayersRun(Kind k)
        {
            // Hybrid hands out everything except the kinds held by the server.
            if (LevelNow == Level.Hybrid) return !HeldInHybrid(k);
            // Balanced hands out only scenery and terrain, and Full hands out nothing. Balanced
            // creatures are decided per area by CreaturesToPlayers.
            return LevelNow == Level.Balanced && (k == Kind.Other || k == Kind.Terrain);
        }

        /// <summary>PlayersRun for a concrete object: a creature held by a camp or a trader
        /// stays with the server, whatever mode is running.</summary>
        private static bool PlayersRunHere(ZDO z, Kind k) =>
            (PlayersRun(k) || LevelNow == Level.Balanced && CreaturesToPlayers(z, k)) && !CampHeld(z, k);
        /// <summary>A creature at a guarded camp or a trader is held by the server.</summary>
        private static bool CampHeld(ZDO z, Kind k) =>
            k == Kind.Creature && (ValheimMMO.World.GuardServer.HoldsCreatureAt(z.GetPosition())
                || ValheimMMO.Npcs.Traders.TraderServer.HoldsCreatureAt(z.GetPosition()));

        /// <summary>
        /// Starts far in the past, so the first dropped-objects warning is logged at once.
        /// </summary>
        private static float _lastDeadNote = -999f;
        /// <summary>
        /// Private game methods reached by reflection. CreateLocalZones runs per centre in Tick,
        /// CreateObjects and RemoveObjects run in the object pass, and InitFinders turns the two
        /// finders into delegates.
        /// </summary>
        private static readonly MethodInfo CreateLocalZones = AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones");
        private static readonly MethodInfo CreateObjects = AccessTools.Method(typeof(ZNetScene), "CreateObjects");
        private static readonly MethodInfo RemoveObjects = AccessTools.Method(typeof(ZNetScene), "RemoveObjects");
        private static readonly MethodInfo FindObjects = AccessTools.Method(typeof(ZDOMan), "FindObjects");
        private static readonly MethodInfo FindDistantObjects = AccessTools.Method(typeof(ZDOMan), "FindDistantObjects");
        /// <summary>Milliseconds per frame that zone creation may take.</summary>
        private const float ZoneBudgetMs = 6f;
        /// <summary>Seconds a player-owned object stays with its player after it became due.</summary>
        private const float DefaultGrace = 6f;
        /// <summary>Seconds a player-owned fish stays with its player.</summary>
        private const float FishGrace = 90f;
        /// <summary>A vehicle is not taken back while any player is within this many metres.</summary>
        private const float VehicleRange = 20f;
        /// <summary>
        /// Returns true while the peer keeps the object. Creatures and vehicles have no timer: they
        /// stay while a user is set or, for vehicles, while a player is within 20 m. A container
        /// stays while it is in use or for 6 s. A fish stays for 90 s, and anything else for 6 s;
        /// for example, an item first due at t=100 stays until t=106.
        /// </summary>
        private static bool PlayerStillUsing(ZDO zdo, Kind kind, float since)
        {
            switch (kind)
            {
                case Kind.Creature:
                    return zdo.GetLong(ZDOVars.s_user, 0L) != 0L;
                case Kind.Container:
                    return zdo.GetInt(ZDOVars.s_inUse, 0) == 1 || Time.time - since < DefaultGrace;
                case Kind.Vehicle:
                    return zdo.GetLong(ZDOVars.s_user, 0L) != 0L || PlayerNear(zdo.GetPosition(), VehicleRange);
                case Kind.Fish:
                    return Time.time - since < FishGrace;
                default:
                    return Time.time - since < DefaultGrace;
            }
        }
        /// <summary>
        /// Peer character positions, rebuilt at most once a frame, however many vehicles are
        /// checked.
        /// </summary>
        private static readonly List<Vector3> PlayerPositions = new List<Vector3>();
        private static int _positionsFrame = -1;
        /// <summary>
        /// Uses each peer's character object position rather than its reference position. Peers
        /// without a character are skipped. The comparison uses squared distances, so 20 m becomes
        /// 400.
        /// </summary>
        private static bool PlayerNear(Vector3 pos, float range)
        {
            if (_positionsFrame != Time.frameCount)
            {
                _positionsFrame = Time.frameCount;
                PlayerPositions.Clear();
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    var play = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (play != null) PlayerPositions.Add(play.GetPosition());
                }
            }
            float max = range * range;
            foreach (var pp in PlayerPositions) if ((pp - pos).sqrMagnitude < max) return true;
            return false;
        }

        /// <summary>
        /// Scratch lists reused on every sweep. BuildNeighbours fills NeighbourUids and
        /// NeighbourPos in step, and HybridAssign fills Covering.
        /// </summary>
        private static readonly List<long> NeighbourUids = new List<long>();
        private static readonly List<Vector3> NeighbourPos = new List<Vector3>();
        private static readonly List<long> Covering = new List<long>();
        /// <summary>Balanced: whether a creature's area goes to a player's game. An area with one
        /// player is his; a shared area is the players' while their best plus worst ping stays
        /// under BalancedSharedMaxPing, and comes back only under 80% of it.</summary>
        private static bool CreaturesToPlayers(ZDO z, Kind k)
        {
            // Only creatures, only when the setting is on, and only while the network exists.
            if (k != Kind.Creature || SoloToPlayer == null || !SoloToPlayer.Value || ZNet.instance == null) return false;
            var pos = z.GetPosition();
            Vector2s area = ZoneSystem.GetZone(pos);
            // The per-area answers are memoised for one frame only, so ping changes are seen the
            // next frame.
            if (_areaFrame != Time.frameCount)
            {
                _areaFrame = Time.frameCount;
                AreaToPlayers.Clear();
                // Clearing also forgets which areas were on the server, so those areas are judged
                // again against the full line, not the 80% one.
                if (AreaOnServer.Count > KindCacheSize) AreaOnServer.Clear(); // areas visited once per session pile up otherwise
            }
            if (AreaToPlayers.TryGetValue(area, out bool hit)) return hit;
            int holders = 0;
            float best = float.MaxValue, worst = 0f;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // Only ready peers whose active area contains the creature count as holders.
                if (!peer.IsReady() || !ZNetScene.InActiveArea(pos, peer.GetRefPos())) continue;
                holders++;
                Picker.KnownPing(peer.m_uid, out float ping, out _);
                best = Mathf.Min(best, ping); worst = Mathf.Max(worst, ping);
            }
            // With no holder the area stays with the server, and with one holder it is his. Either
            // way the area leaves the hysteresis set.
            if (holders <= 1) { hit = holders == 1; AreaOnServer.Remove(area); }
            else
            {
                // Example with a limit of 200: best 40 plus worst 170 gives 210, so the server
                // takes the area. Later, a spread of 190 is still over 160, so it stays with the
                // server. At 150 the area goes back to the players.
                float spread = best + worst;
                float max = SharedMaxPing != null ? SharedMaxPing.Value : 200f;
                bool server = AreaOnServer.Contains(area) ? spread > max * 0.8f : spread > max; // leaving the list needs a clear margin under the line
                if (server) AreaOnServer.Add(area); else AreaOnServer.Remove(area);
                hit = !server;
            }
            AreaToPlayers[area] = hit;
            return hit;
        }

        /// <summary>
        /// Memoised answers for this frame's areas, keyed by zone. Status counts them.
        /// </summary>
        private static readonly Dictionary<Vector2s, bool> AreaToPlayers = new Dictionary<Vector2s, bool>();
        /// <summary>
        /// Shared areas currently held by the server. Membership lowers the line for returning to
        /// the players to 80%.
        /// </summary>
        private static readonly HashSet<Vector2s> AreaOnServer = new HashSet<Vector2s>();

        private static int _areaFrame = -1;
        /// <summary>Replaces the game's fixed send-queue cap of 10240: the first use with
        /// QueueLimit, the second with FillLimit.</summary>
        [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ZDOMan_SendZDOs(IEnumerable<CodeInstruction> instructions)
        {
            // Counts matched constants, so the first 10240 in the method body becomes QueueLimit
            // and every later one becomes FillLimit.
            int seen = 0;
            foreach (var ins in instructions)
            {
                if (ins.opcode == OpCodes.Ldc_I4 && ins.operand is int n && n == 10240)
                {
                    // A call with no arguments that returns an int pushes one int, just like the
                    // constant it replaces, so the stack stays the same.
                    ins.opcode = OpCodes.Call;
                    ins.operand = AccessTools.Method(typeof(ServerSimulation), seen++ == 0 ? "QueueLimit" : "FillLimit");
                }
                yield return ins;
            }
        }

        /// <summary>
        /// With the feature off, the game's own cap stays in force.
        /// </summary>
        internal static int QueueLimit() => !Enabled ? 10240 : NetInterest.QueueLimit();
        /// <summary>The cap for filling the outgoing queue, clamped to the room each peer has now.</summary>
        private static int FillLimit() => NetInterest.SendRoom(QueueLimit());

        /// <summary>
        /// Refilled on every object pass and passed straight to the game's CreateObjects and
        /// RemoveObjects. Only the ground layer uses Visited; sky and basement have their own sets.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();
        private static readonly List<ZDO> Distant = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// A reused one-element argument array for CreateLocalZones, which avoids an allocation per
        /// centre per frame.
        /// </summary>
        private static readonly object[] ZoneArgs = new object[1];

        /// <summary>
        /// Takes the ZDOMan instance as its first parameter, so the private instance finders can be
        /// bound as open delegates.
        /// </summary>
        private delegate void FindFn(ZDOMan self, Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited);
        private static FindFn _findNear, _findDistant;

        /// <summary>When a player-owned object first became due to return to the server.</summary>
        private static readonly Dictionary<ZDOID, float> PeerOwnedSince = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Used with RemoveAll, where true removes the object from the build list. An object is
        /// removed when players run it here and another peer owns it. Server-owned objects stay
        /// built until they are handed over, and priority content always stays built.
        /// </summary>
        private static readonly Predicate<ZDO> NotHeldInHybrid = z =>
        {
            var kind = FastKindOf(z);
            // Terrain is never filtered out, whatever the level.
            if (kind == Kind.Terrain) return false;
            bool toPlayers = CreaturesToPlayers(z, kind);
            // The count happens before the proxy checks, so proxies also lower _wouldBuild.
            if (kind == Kind.Other || toPlayers) _otherSeen++;
            if (kind == Kind.Other && ValheimMMO.World.LocationReset.IsInteriorProxy(z)) return false;
            if (kind == Kind.Other && ValheimMMO.World.LocationReset.IsGroundProxy(z)) return false;
            // Comparing the owner with the server's session id keeps objects the server still owns
            // in the list until a sweep hands them over.
            if ((PlayersRun(kind) || LevelNow == Level.Balanced && toPlayers) && !CampHeld(z, kind) && z.GetOwner() != ZDOMan.GetSessionID())
                return !PriorityContent.Is(z, kind == Kind.Creature || kind == Kind.Vehicle || kind == Kind.Fish);
            return false;
        };
        /// <summary>
        /// An object not built yet waits until its zone is loaded. Already built objects stay in
        /// the list whatever their zone's state.
        /// </summary>
        private static readonly Predicate<ZDO> NotBuildableYet = z => !z.Created && !ZoneSystem.instance.IsZoneLoaded(z.GetSector());

        /// <summary>
        /// Checks run in order and the first match wins. A prefab missing from the scene returns
        /// Other without being cached, so it is looked up again later.
        /// </summary>
        private static Kind KindOf(ZDO zdo)
        {
            int prefabHash = zdo.GetPrefab();
            if (Kinds.TryGetValue(prefabHash, out Kind cached)) return cached;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            if (prefab == null) return Kind.Other;
            Kind kind;
            // Players carry Character too, so Player must be tested first.
            if (prefab.GetComponent<Player>() != null) kind = Kind.Player;
            else if (prefab.GetComponent<Character>() != null) kind = Kind.Creature;
            else if (prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null) kind = Kind.Vehicle;
            else if (prefab.GetComponent<Fish>() != null) kind = Kind.Fish;
            else if (prefab.GetComponent<ItemDrop>() != null) kind = Kind.Item;
            // Terrain changes, but not those belonging to a building piece.
            else if ((prefab.GetComponent<TerrainComp>() != null || prefab.GetComponent<TerrainModifier>() != null) && prefab.GetComponent<WearNTear>() == null) kind = Kind.Terrain;
            // A storage anywhere in the prefab counts.
            else if (prefab.GetComponentInChildren<Container>() != null) kind = Kind.Container;
            else if (prefab.GetComponent<WearNTear>() != null || prefab.GetComponentInChildren<Door>() != null
                || prefab.GetComponent<Pickable>() != null && Cultivated().Contains(prefab.name)
                || prefab.GetComponent<TeleportWorld>() != null || prefab.GetComponent<PrivateArea>() != null
                || prefab.GetComponent<Smelter>() != null || prefab.GetComponent<Fermenter>() != null
                || prefab.GetComponent<CookingStation>() != null || prefab.GetComponent<Beehive>() != null
                || prefab.GetComponent<Bed>() != null || prefab.GetComponent<Sign>() != null
                || prefab.GetComponent<ItemStand>() != null
                || prefab.GetComponent<CraftingStation>() != null
                || prefab.GetComponent<Fireplace>() != null
                || prefab.GetComponent<Plant>() != null
                || prefab.GetComponentInChildren<CreatureSpawner>() != null
                || prefab.GetComponentInChildren<SpawnArea>() != null) kind = Kind.Held;
            else kind = Kind.Other;
            // Cached for good, since a prefab's components don't change during a session.
            Kinds[prefabHash] = kind;
            return kind;
        }
        /// <summary>Names of the prefabs that plants grow into.</summary>
        private static HashSet<string> Cultivated()
        {
            if (_cultivated != null) return _cultivated;
            _cultivated = new HashSet<string>();
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var plant = prefab != null ? prefab.GetComponent<Plant>() : null;
                if (plant?.m_grownPrefabs != null)
                    foreach (var grown in plant.m_grownPrefabs)
                        if (grown != null) _cultivated.Add(grown.name);
            }
            return _cultivated;
        }
        private static HashSet<string> _cultivated;
        /// <summary>
        /// The centre at which the next frame's zone creation starts.
        /// </summary>
        private static int _nextZonePeer;
        private static float _nextPrune;
        private static int _nextReleasePeer;
        /// <summary>
        /// The fractional number of players due for a release sweep, carried over between frames.
        /// </summary>
        private static float _releaseCarry;

        /// <summary>
        /// Every patch and the per-frame work in Tick first check this and leave the game's
        /// behaviour alone when it is false.
        /// </summary>
        public static bool Enabled => ZNet.instance != null && ZNet.instance.IsDedicated()
            && Plugin.ServerSimulation != null && Plugin.ServerSimulation.Value;

        /// <summary>
        /// Players and Centers clear and return these shared lists, so a caller holding one sees it
        /// refilled by the next call.
        /// </summary>
        private static readonly List<ZNetPeer> PlayersList = new List<ZNetPeer>();
        private static readonly List<Vector3> CentersList = new List<Vector3>();
        /// <summary>The peers that are ready.</summary>
        private static List<ZNetPeer> Players
        {
            get
            {
                PlayersList.Clear();
                foreach (var peer in ZNet.instance.GetPeers()) if (peer.IsReady()) PlayersList.Add(peer);
                return PlayersList;
            }
        }
        /// <summary>Every ready player's position plus the virtual players.</summary>
        private static List<Vector3> Centers
        {
            get
            {
                CentersList.Clear();
                foreach (var peer in Players) CentersList.Add(peer.GetRefPos());
                // Virtual players follow the real ones and count as centres for zones and
                // building.
                CentersList.AddRange(VirtualPlayers);
                return CentersList;
            }
        }

        /// <summary>Whether the server builds objects at this point: inside the near area of a
        /// player on the same height layer.</summary>
        public static bool BuildsAt(Vector3 at)
        {
            // When off, every point counts as built, matching the game's own behaviour.
            if (!Enabled || ZoneSystem.instance == null) return true;
            UpdateOffsets(ZNet.instance.GetSyncedSimulationDistance());
            Vector2s zone = ZoneSystem.GetZone(at);
            int layer = ValheimMMO.World.HeightLayers.Layer(at.y);
            foreach (var centre in Centers)
            {
                // Centres on another height layer are ignored, so a player in the sky layer
                // doesn't make the server build ground objects under him.
                if (ValheimMMO.World.HeightLayers.Layer(centre.y) != layer) continue;
                var centreZone = ZoneSystem.GetZone(centre);
                // The test uses the near offsets only, not the distant ring.
                foreach (var o in NearOffsets)
                    if (centreZone.x + o.x == zone.x && centreZone.y + o.y == zone.y) return true;
            }
            return false;
        }

        /// <summary>
        /// Example key: near 2, total 4, not classic gives 2·4096 + 8 + 0 = 8200. Keys stay
        /// distinct while total·2 + 1 is under 4096.
        /// </summary>
        private static int _offsetsKey = int.MinValue;
        private static readonly List<Vector2s> NearOffsets = new List<Vector2s>();
        private static readonly List<Vector2s> DistantOffsets = new List<Vector2s>();
        /// <summary>
        /// Zone sets of the centres per layer: ground, sky and basement. Each layer has its own
        /// visited-sector set, so the layers are scanned independently.
        /// </summary>
        private static readonly HashSet<Vector2s> CenterSectors = new HashSet<Vector2s>();
        private static readonly HashSet<Vector2s> SkySectors = new HashSet<Vector2s>();
        private static readonly HashSet<ZoneSystem.SectorIndex> VisitedSky = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly HashSet<Vector2s> BasementSectors = new HashSet<Vector2s>();
        private static readonly HashSet<ZoneSystem.SectorIndex> VisitedBasement = new HashSet<ZoneSystem.SectorIndex>();

        /// <summary>
        /// Reads the scene's private instance table. Objects above 1000 m count as high. A second
        /// pass then finds the zones holding the most common prefab, keyed for example as "3,-2
        /// (~192,-128)" for zone (3,-2).
        /// </summary>
        public static object Breakdown(int top = 30)
        {
            var instances = Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value;
            int high = 0;
            var byKind = new Dictionary<string, int>();
            var byPrefab = new Dictionary<string, int>();
            foreach (var kv in instances)
            {
                if (kv.Key == null || kv.Value == null) continue;
                // Uses KindOf rather than FastKindOf, which fills Kinds but not the fast slots.
                var kind = KindOf(kv.Key).ToString();
                byKind[kind] = byKind.TryGetValue(kind, out int k) ? k + 1 : 1;
                if (kv.Key.GetPosition().y > 1000f) high++;
                string name = kv.Value.gameObject.name.Replace("(Clone)", "");
                byPrefab[name] = byPrefab.TryGetValue(name, out int n) ? n + 1 : 1;
            }
            // This is null when nothing is built, and then the zone pass matches nothing.
            string top1 = byPrefab.OrderByDescending(x => x.Value).Select(x => x.Key).FirstOrDefault();
            var zones = new Dictionary<string, int>();
            foreach (var kv in instances)
                if (kv.Value != null && kv.Key != null && kv.Value.gameObject.name.Replace("(Clone)", "") == top1)
                {
                    var sector = ZoneSystem.GetZone(kv.Key.GetPosition());
                    var key = $"{sector.x},{sector.y} (~{sector.x * 64},{sector.y * 64})";
                    zones[key] = zones.TryGetValue(key, out int z) ? z + 1 : 1;
                }
            return new
            {
                total = instances.Count,
                high,
                hybrid = HybridNow,
                mode = LevelNow.ToString(),
                topPrefab = top1,
                topZones = zones.OrderByDescending(x => x.Value).Take(6).ToDictionary(x => x.Key, x => x.Value),
                byKind,
                top = byPrefab.OrderByDescending(x => x.Value).Take(top).ToDictionary(x => x.Key, x => x.Value),
            };
        }
        /// <summary>Switches built objects off and on by kind ("kind:Creature"), their particle systems, or parts of creatures
        /// (animators, ai, character, rigidbody, zsync).</summary>
        public static int Probe(string what, bool on)
        {
            var instances = Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value;
            int changed = 0;
            // Iterates a copy of the instance table, so the loop does not depend on the live
            // dictionary.
            foreach (var kv in instances.ToList())
            {
                if (kv.Key == null || kv.Value == null) continue;
                var go = kv.Value.gameObject;
                var kind = KindOf(kv.Key);
                // Example: "kind:fish" matches Fish, because the text after the five-character
                // prefix is compared without case.
                if (what.StartsWith("kind:"))
                {
                    if (!string.Equals(kind.ToString(), what.Substring(5), StringComparison.OrdinalIgnoreCase)) continue;
                    go.SetActive(on); changed++;
                }
                else if (what == "particles")
                {
                    // Inactive children are included, so systems switched off by their parents are
                    // reached as well.
                    foreach (var p in go.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var em = p.emission; em.enabled = on;
                        // Clearing removes particles already alive. Children are left out because
                        // each child system is already in the list.
                        if (on) p.Play(); else p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        changed++;
                    }
                }
                else if (kind == Kind.Creature)
                {
                    switch (what)
                    {
                        case "animators": foreach (var c in go.GetComponentsInChildren<Animator>(true)) { c.enabled = on; changed++; } break;
                        case "ai": foreach (var c in go.GetComponents<BaseAI>()) { c.enabled = on; changed++; } break;
                        case "character": foreach (var c in go.GetComponents<Character>()) { c.enabled = on; changed++; } break;
                        // "Off" here means kinematic, which stops physics moving the body.
                        case "rigidbody": foreach (var c in go.GetComponents<Rigidbody>()) { c.isKinematic = !on; changed++; } break;
                        case "zsync": foreach (var c in go.GetComponents<MonoBehaviour>()) if (c is ZSyncTransform || c is ZSyncAnimation) { c.enabled = on; changed++; } break;
                    }
                }
            }
            // Counts changed objects or components, not creatures.
            return changed;
        }
        /// <summary>
        /// Runs the whole census in one step with no time limit. It returns null when there is no
        /// scene.
        /// </summary>
        public static object CensusLight() { var run = CensusBegin(); if (run == null) return null; run.Step(double.MaxValue); return run.Result; }
        public static CensusRun CensusBegin()
        {
            if (ZNetScene.instance == null) return null;
            // The table is copied, so later steps walk a fixed list. Entries destroyed in the
            // meantime are skipped by the null checks in Step.
            return new CensusRun(new List<KeyValuePair<ZDO, ZNetView>>(Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value));
        }
        /// <summary>Counts the component types of every built object.</summary>
        public static object Census(int top = 40)
        {
            // Walks every component of every built object, including inactive ones, in one call,
            // so its cost grows with the whole scene.
            var instances = Traverse.Create(ZNetScene.instance).Field<Dictionary<ZDO, ZNetView>>("m_instances").Value;
            var byType = new Dictionary<string, int>();
            foreach (var kv in instances)
            {
                if (kv.Value == null) continue;
                foreach (var c in kv.Value.GetComponentsInChildren<Component>(true))
                {
                    if (c == null) continue;
                    string name = c.GetType().Name;
                    byType[name] = byType.TryGetValue(name, out int n) ? n + 1 : 1;
                }
            }
            return new
            {
                total = instances.Count,
                top = byType.OrderByDescending(x => x.Value).Take(top).ToDictionary(x => x.Key, x => x.Value),
            };
        }

        /// <summary>A census of the built objects that can be spread over several frames:
        /// each Step works until its time budget is spent, and Result is set once it is done.</summary>
        public sealed class CensusRun
        {
            private readonly List<KeyValuePair<ZDO, ZNetView>> _items;
            private readonly Dictionary<Kind, int> _byKind = new Dictionary<Kind, int>();
            private readonly Dictionary<int, int> _byPrefab = new Dictionary<int, int>();
            /// <summary>
            /// The server's session id, taken once when the run is created, is used to count
            /// server-owned objects.
            /// </summary>
            private readonly long _server = ZDOMan.GetSessionID();
            private int _next, _creatures, _owned;
            public object Result;
            internal CensusRun(List<KeyValuePair<ZDO, ZNetView>> items) { _items = items; }
            /// <summary>
            /// Returns false while work remains and true once Result is set. Later calls return
            /// true at once.
            /// </summary>
            public bool Step(double ms)
            {
                if (Result != null) return true;
                var sw = Stopwatch.StartNew();
                while (_next < _items.Count)
                {
                    // The clock is read only after each batch of 256, so a step may overrun its
                    // budget by one batch.
                    for (int batch = 0; batch < 256 && _next < _items.Count; batch++)
                    {
                        var kv = _items[_next++];
                        if (kv.Key == null || kv.Value == null) continue;
                        var kind = FastKindOf(kv.Key);
                        _byKind[kind] = _byKind.TryGetValue(kind, out int k) ? k + 1 : 1;
                        if (kind == Kind.Creature) _creatures++;
                        if (kv.Key.GetOwner() == _server) _owned++;
                        int prefab = kv.Key.GetPrefab();
                        _byPrefab[prefab] = _byPrefab.TryGetValue(prefab, out int p) ? p + 1 : 1;
                    }
                    if (sw.Elapsed.TotalMilliseconds > ms) return false;
                }
                // Prefab hashes become names only at the end. An unknown hash shows as "#" plus
                // the hash, and prefabs sharing a name are summed.
                var names = new Dictionary<string, int>();
                foreach (var kv in _byPrefab)
                {
                    string name = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(kv.Key)?.name : null;
                    if (name == null) name = "#" + kv.Key;
                    names[name] = names.TryGetValue(name, out int x) ? x + kv.Value : kv.Value;
                }
                var byName = new Dictionary<string, int>();
                foreach (var kv in _byKind) byName[kv.Key.ToString()] = kv.Value;
                Result = new
                {
                    mode = LevelNow.ToString(),
                    total = _items.Count,
                    owned = _owned,
                    creatures = _creatures,
                    byKind = byName,
                    top = names.OrderByDescending(x => x.Value).Take(10).ToDictionary(x => x.Key, x => x.Value),
                    handedPerSecond = HandedPerSecond,
                };
                return true;
            }
        }

        /// <summary>
        /// True for creatures at every level, with no check of mode or area.
        /// </summary>
        public static bool ServerOwned(ZDO zdo) => KindOf(zdo) == Kind.Creature;
        [HarmonyPatch(typeof(ZoneSystem), "IsActiveAreaLoaded")]
        [HarmonyPrefix]
        private static bool ZoneSystem_IsActiveAreaLoaded(ref bool __result)
        {
            // When on, the game's check is skipped and the area is always reported as loaded. Zone
            // creation is driven by Tick instead.
            if (!Enabled) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Prefab hash to kind, never cleared. FastKindOf sits in front of it.
        /// </summary>
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>();

        /// <summary>
        /// A snapshot for diagnostics. The area counts come from the current frame's memo only, so
        /// they show only areas looked at this frame.
        /// </summary>
        public static object Status()
        {
            float now = Time.unscaledTime;
            // The 95th percentile over the last 30 seconds of frame times.
            float p95 = Auto.P95(now, 30f, out _);
            return new
            {
                mode = SimMode?.Value.ToString() ?? "?",
                runs = LevelNow.ToString().ToLowerInvariant(),
                reason = Auto.Reason,
                heldSeconds = System.Math.Round(now - Auto.ModeSince, 1),
                minHoldSeconds = Auto.MinHoldSeconds,
                frameP95 = Math.Round(p95, 1),
                msPerObject = Math.Round(Auto.MsPerObject, 5),
                wouldBuild = _wouldBuild,
                handedPerSecond = HandedPerSecond,
                handedTotal = HandedTotal,
                areas = new
                {
                    soloToPlayer = SoloToPlayer != null && SoloToPlayer.Value,
                    areasToPlayers = AreaToPlayers.Count(kv => kv.Value),
                    areasOnServer = AreaToPlayers.Count(kv => !kv.Value),
                    switchedAway = AreaOnServer.Count,
                },
                peers = ZNet.instance == null ? null : ZNet.instance.GetPeers().Select(p =>
                { Picker.KnownPing(p.m_uid, out var ping, out bool fresh);
                    return new { uid = p.m_uid, name = p.m_playerName, ping = Math.Round(ping, 0), jitter = PingProbe.Of(p.m_uid), fps = PingProbe.FpsOf(p.m_uid), live = fresh, overridden = PingOverride.ContainsKey(p.m_uid) }; }).ToArray(),
            };
        }

        /// <summary>
        /// Collects ready peers whose zone is within 2·near + 1 zones on each axis. With near 2 the
        /// range is 5: a peer 5 zones away on x is included, and one 6 zones away is not.
        /// </summary>
        private static void BuildNeighbours(Vector2s zone, int near, long uid)
        {
            NeighbourUids.Clear(); NeighbourPos.Clear();
            // Wider than one near area, so every peer whose active area could reach an object in
            // this sweep is present.
            int range = near * 2 + 1;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                var pos = peer.GetRefPos();
                var pz = ZoneSystem.GetZone(pos);
                // The sweeping peer itself is always included, even past zone range.
                if (peer.m_uid != uid && (Mathf.Abs(pz.x - zone.x) > range || Mathf.Abs(pz.y - zone.y) > range)) continue;
                NeighbourUids.Add(peer.m_uid); NeighbourPos.Add(pos);
            }
        }

        private static void UpdateOffsets(SimulationDistance dist)
        {
            // Packs the three settings into one key, so the offsets are rebuilt only when the
            // synced distance changes.
            int key = dist.NearSimulationDistance * 4096 + dist.TotalSimulationDistance * 2 + (dist.IsClassic ? 1 : 0);
            if (key == _offsetsKey) return;
            _offsetsKey = key;
            NearOffsets.Clear();
            DistantOffsets.Clear();
            var zones = ZoneSystem.instance;
            var origin = new Vector2s(0, 0);
            int near = dist.NearSimulationDistance, total = dist.TotalSimulationDistance;
            for (int dx = -near; dx <= near; dx++)
                for (int dy = -near; dy <= near; dy++)
                {
                    var o = new Vector2s((short)dy, (short)dx);
                    // The centre is always kept. Classic keeps the whole square, for example 25
                    // offsets for near 2, and otherwise the radius test decides.
                    if ((dx == 0 && dy == 0) || dist.IsClassic || zones.ZonesWithinRadius(origin, o, near, false)) NearOffsets.Add(o);
                }
            for (int dx = -total; dx <= total; dx++)
                for (int dy = -total; dy <= total; dy++)
                {
                    var o = new Vector2s((short)dy, (short)dx);
                    if (dist.IsClassic || zones.ZonesWithinRadius(origin, o, total, true)) DistantOffsets.Add(o);
                }
        }

        /// <summary>
        /// With one peer near, the sweeper takes objects that are unowned, server-owned, or outside
        /// their owner's area. With several, Picker chooses among the peers whose area covers the
        /// object.
        /// </summary>
        private static void HybridAssign(ZDO zdo, long owner, long sweeper, Vector3 position, long server)
        {
            long current = owner != server && owner != 0 ? owner : 0; // assignments never name the server
            if (NeighbourUids.Count <= 1)
            {
                // Only the sweeper is near, so a current owner who still sees the object keeps it.
                if (owner == sweeper) return; // already mine
                if (!zdo.HasOwner() || owner == server || !InPeerArea(position, owner))
                { if (TakeHandover()) zdo.SetOwner(sweeper); }
                return;
            }
            Covering.Clear();
            // Only neighbours whose active area contains the object may be picked.
            for (int i = 0; i < NeighbourUids.Count; i++)
                if (ZNetScene.InActiveArea(position, NeighbourPos[i])) Covering.Add(NeighbourUids[i]);
            if (current != 0 && !Covering.Contains(current)) current = 0; // last holder walked away
            // Picker applies its ping limit, margin and stability time. Passing the current holder
            // lets it keep him unless someone is clearly better.
            long pick = Picker.Pick(Covering, current, Time.time);
            // Zero means Picker made no choice, and picking the present owner needs no change.
            if (pick == 0 || pick == owner) return;
            // A refused token leaves the owner as is until a later sweep.
            if (TakeHandover()) zdo.SetOwner(pick);
        }

        /// <summary>
        /// For the server's own id, any peer whose area holds the point counts. For a peer that has
        /// left, the answer is false.
        /// </summary>
        private static bool InPeerArea(Vector3 point, long uid)
        {
            if (uid == ZDOMan.GetSessionID())
            {
                foreach (var p in ZNet.instance.GetPeers()) if (ZNetScene.InActiveArea(point, p.GetRefPos())) return true;
                return false;
            }
            var peer = ZNet.instance.GetPeer(uid);
            return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos());
        }
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix]
        private static bool ZNetScene_CreateDestroyObjects(ZNetScene __instance)
        {
            if (!Enabled) return true;
            // Returning false here skips the game's pass for this frame, so built objects stay as
            // they are.
            if (Time.time < _nextScan) return false;
            int cached = Near.Count;
            // Near still holds the previous pass's list. Example: 8000 objects means a pass every
            // 0.1 s, 20000 means every 0.2 s, and 6000 or fewer means every frame.
            _nextScan = Time.time + (cached > 15000 ? 0.2f : cached > 6000 ? 0.1f : 0f);
            var sw = Stopwatch.StartNew();
            var phase = Stopwatch.StartNew();
            // Outside Full, objects that players' games run are not built here, and distant objects are not gathered.
            bool hybrid = LevelNow != Level.Full;
            // Distant objects are gathered only in Full.
            GatherAroundPlayers(!hybrid);
            ServerPerf.Add("objects.gather", phase);
            int gathered = Near.Count;
            _otherSeen = 0;
            if (hybrid)
            {
                phase.Reset(); phase.Start();
                Near.RemoveAll(NotHeldInHybrid);
                ServerPerf.Add("objects.filter", phase);
                // Example: 10000 gathered with 6000 counted as scenery or area creatures gives
                // 4000.
                _wouldBuild = gathered - _otherSeen;
            }
            else _wouldBuild = gathered;
            phase.Reset(); phase.Start();
            // Both lists are cleared of objects whose zone has not loaded, so nothing is built on
            // missing ground.
            Near.RemoveAll(NotBuildableYet);
            Distant.RemoveAll(NotBuildableYet);
            ServerPerf.Add("objects.zoneWait", phase);
            phase.Reset(); phase.Start();
            // The arguments are wrapped in a new array on each call.
            CreateObjects.Invoke(__instance, new object[] { Near, Distant });
            ServerPerf.Add("objects.create", phase);
            phase.Reset(); phase.Start();
            // Kept in a variable so the retry passes the same lists.
            object[] removeArgs = { Near, Distant };
            try { RemoveObjects.Invoke(__instance, removeArgs); }
            catch (TargetInvocationException e) when (e.InnerException is NullReferenceException)
            {
                // Destroyed objects still listed in the scene break the removal pass: drop them and retry.
                int fixedUp = ValheimMMO.World.HeightLayers.DropDead(__instance);
                // If nothing was dropped, the original exception goes up unchanged.
                if (fixedUp == 0) throw;
                // At most one warning a minute, however often this happens.
                if (Time.time - _lastDeadNote > 60f)
                {
                    _lastDeadNote = Time.time;
                    Plugin.Log.LogWarning($"Object pass: {fixedUp} destroyed object(s) still listed, dropped");
                }
                // Retried once. A second failure propagates.
                if (fixedUp > 0) RemoveObjects.Invoke(__instance, removeArgs);
            }
            ServerPerf.Add("objects.remove", phase);
            ServerPerf.Add("objects", sw);
            ServerPerf.Get("objectsNear").Add(Near.Count);
            // The game's own CreateDestroyObjects never runs while the feature is on.
            return false;
        }
        /// <summary>Mirrors ZNetScene.CreateDestroyObjects + ZDOMan.CreateSyncList, for every player's neighbourhood.</summary>
        private static void GatherAroundPlayers(bool distant)
        {
            // Lists from the last pass are cleared. The finders must be ready before the first
            // scan.
            Near.Clear(); Distant.Clear(); Visited.Clear();
            InitFinders();
            var zdoMan = ZDOMan.instance;
            UpdateOffsets(ZNet.instance.GetSyncedSimulationDistance());
            // The zones to scan are grouped by the height layer of each centre.
            CenterSectors.Clear(); SkySectors.Clear(); VisitedSky.Clear();
            BasementSectors.Clear(); VisitedBasement.Clear();
            // Each centre's zone goes to its height layer: 2 is the basement, 1 is the sky, and
            // anything else is the ground.
            foreach (var point in Centers)
            {
                int layer = ValheimMMO.World.HeightLayers.Layer(point.y);
                (layer == 2 ? BasementSectors : layer == 1 ? SkySectors : CenterSectors).Add(ZoneSystem.GetZone(point));
            }
            int offsideKept = 0;
            // Each layer in use is scanned with its own visited set, so a sector already scanned
            // for the ground is scanned again for the sky.
            foreach (int layer in LayersInUse())
            {
                var centres = layer == 2 ? BasementSectors : layer == 1 ? SkySectors : CenterSectors;
                var seen = layer == 2 ? VisitedBasement : layer == 1 ? VisitedSky : Visited;
                // The height each layer passes to KeepLayer: 8000 for the basement, 1001 for the
                // sky and 0 for the ground.
                float min = layer == 2 ? 8000f : layer == 1 ? 1001f : 0f;
                // The mark limits KeepLayer to the objects this layer just added.
                int mark = Near.Count;
                foreach (var centre in centres)
                    foreach (var o in NearOffsets) _findNear(zdoMan, new Vector2s((short)(centre.x + o.x), (short)(centre.y + o.y)), Near, seen);
                offsideKept += ValheimMMO.World.HeightLayers.KeepLayer(Near, mark, min);
                if (!distant) continue;
                mark = Distant.Count;
                foreach (var centre in centres)
                    foreach (var o in DistantOffsets) _findDistant(zdoMan, new Vector2s((short)(centre.x + o.x), (short)(centre.y + o.y)), Distant, seen);
                offsideKept += ValheimMMO.World.HeightLayers.KeepLayer(Distant, mark, min);
            }
            ServerPerf.Get("objectsOtherLayer").Add(offsideKept);
        }

        /// <summary>
        /// Yields only the layers with at least one centre, in the order ground, sky, basement.
        /// </summary>
        private static IEnumerable<int> LayersInUse()
        {
            if (CenterSectors.Count > 0) yield return 0;
            if (SkySectors.Count > 0) yield return 1;
            if (BasementSectors.Count > 0) yield return 2;
        }

        /// <summary>
        /// Builds fast open delegates once. If that fails, it falls back to Invoke, which allocates
        /// an argument array on every call.
        /// </summary>
        private static void InitFinders()
        {
            if (_findNear != null) return;
            try
            {
                _findNear = AccessTools.MethodDelegate<FindFn>(FindObjects);
                _findDistant = AccessTools.MethodDelegate<FindFn>(FindDistantObjects);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Server simulation: object finders via reflection (" + e.Message + ")");
                _findNear = (z, s, l, v) => FindObjects.Invoke(z, new object[] { s, l, v });
                _findDistant = (z, s, l, v) => FindDistantObjects.Invoke(z, new object[] { s, l, v });
            }
        }

        /// <summary>
        /// Extra centres that get zones and built objects like players. Their ownership sweeps run
        /// under the server's own id.
        /// </summary>
        public static readonly List<Vector3> VirtualPlayers = new List<Vector3>();

        /// <summary>Per frame: updates the mode, creates zones around every centre within the
        /// zone budget, and releases objects around the virtual players.</summary>
        public static void Tick()
        {
            if (!Enabled || ZoneSystem.instance == null) return;
            UpdateMode();
            var centers = Centers;
            // With no centres, the pass also skips the virtual release.
            if (centers.Count == 0) return;
            var sw = Stopwatch.StartNew();
            // Starts at the rotating index. Over budget, the next frame starts at the centre that
            // was skipped. When a centre's CreateLocalZones returns true, the next frame starts
            // just after it. Example: with 4 centres starting at 1, centre 2 returning true sets
            // the start to 3.
            for (int n = 0; n < centers.Count; n++)
            {
                if (sw.Elapsed.TotalMilliseconds > ZoneBudgetMs) { _nextZonePeer = (_nextZonePeer + n) % centers.Count; break; }
                ZoneArgs[0] = centers[(_nextZonePeer + n) % centers.Count];
                if ((bool)CreateLocalZones.Invoke(ZoneSystem.instance, ZoneArgs)) { _nextZonePeer = (_nextZonePeer + n + 1) % centers.Count; break; }
            }
            ServerPerf.Add("zones", sw);
            if (VirtualPlayers.Count > 0)
            {
                // The rate is count/2 per second, so each virtual player is visited about every
                // two seconds. For example, 3 virtual players at 60 fps add 0.025 a frame, giving
                // one sweep every 40 frames.
                _virtualCarry += VirtualPlayers.Count * Time.deltaTime / 2f;
                // The cap stops a long frame from sweeping the same point twice in one frame.
                int due = Mathf.Min(VirtualPlayers.Count, Mathf.FloorToInt(_virtualCarry));
                _virtualCarry -= due;
                var release = Stopwatch.StartNew();
                for (int i = 0; i < due; i++)
                {
                    ReleaseArgs[0] = VirtualPlayers[_nextVirtual++ % VirtualPlayers.Count];
                    // Under the server's id, the sweep leaves player-run objects alone and takes
                    // other objects back to the server.
                    ReleaseArgs[1] = ZDOMan.GetSessionID();
                    ReleaseNearby.Invoke(ZDOMan.instance, ReleaseArgs);
                }
                if (due > 0) ServerPerf.Add("ownershipVirtual", release);
            }
        }

        /// <summary>Releases objects around each ready player in turn, about one player every two seconds.</summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
        [HarmonyPrefix]
        private static bool ZDOMan_ReleaseZDOS(ZDOMan __instance, float dt)
        {
            if (!Enabled) return true;
            var players = Players;
            if (players.Count == 0) return false;
            // Same carry scheme as the virtual players: each ready player is swept about every two
            // seconds, one after another.
            _releaseCarry += players.Count * dt / 2f;
            int due = Mathf.Min(players.Count, Mathf.FloorToInt(_releaseCarry));
            _releaseCarry -= due;
            for (int i = 0; i < due; i++)
            {
                var peer = players[_nextReleasePeer++ % players.Count];
                // Sweeps around the peer's reference position, under the peer's own uid.
                ReleaseArgs[0] = peer.m_refPos;
                ReleaseArgs[1] = peer.m_uid;
                ReleaseNearby.Invoke(__instance, ReleaseArgs);
            }
            return false;
        }

        /// <summary>Decides who owns each persistent object near a player: players own their own
        /// character, objects that players' games run go to the best-connected player, and the
        /// rest comes back to the server once its player no longer uses it.</summary>
        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        [HarmonyPrefix]
        private static bool ZDOMan_ReleaseNearbyZDOS(ZDOMan __instance, Vector3 refPosition, long uid, List<ZDO> ___m_tempNearObjects)
        {
            if (!Enabled) return true;
            var sw = Stopwatch.StartNew();
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            var dist = ZNet.instance.GetSyncedSimulationDistance();
            ___m_tempNearObjects.Clear();
            // Only the near area is searched, because the distant distance is 0.
            __instance.FindSectorObjects(zone, new SimulationDistance(dist.NearSimulationDistance, 0, dist.IsClassic), ___m_tempNearObjects, null);
            long server = ZDOMan.GetSessionID();
            float now = Time.time;
            // Neighbours are needed only outside Full, where HybridAssign may run.
            if (LevelNow != Level.Full) BuildNeighbours(zone, dist.NearSimulationDistance, uid);
            foreach (var zdo in ___m_tempNearObjects)
            {
                // Objects that are not persistent are left alone.
                if (!zdo.Persistent) continue;
                var kind = KindOf(zdo);
                long owner = zdo.GetOwner();
                var pos = zdo.GetPosition();
                bool inArea = ZNetScene.InActiveArea(pos, zone);
                // A peer holds only characters inside its area. Its own character is released to
                // nobody once it leaves, and an unowned or stranded character inside is taken.
                if (kind == Kind.Player)
                {
                    if (owner == uid) { if (!inArea) zdo.SetOwner(0L); }
                    else if ((!zdo.HasOwner() || !InPeerArea(pos, owner)) && inArea) zdo.SetOwner(uid);
                }
                else if (PlayersRunHere(zdo, kind) && !PriorityContent.Is(zdo, kind != Kind.Other))
                {
                    // Server sweeps, such as those around virtual players, never assign player-run
                    // objects.
                    if (uid == server) continue;
                    // Outside the sweeper's area, an object is only released, and only if the
                    // sweeper owns it.
                    if (!inArea) { if (owner == uid) zdo.SetOwner(0L); }
                    else HybridAssign(zdo, owner, uid, pos, server);
                }
                else if (owner == server) PeerOwnedSince.Remove(zdo.m_uid);
                else if (!inArea)
                {
                    // Outside the sweeper's area, only vehicles come back, and only when the owner
                    // can't see them, nobody is using them and no player is within 20 m.
                    if (kind == Kind.Vehicle && owner != 0L && !InPeerArea(pos, owner) && zdo.GetLong(ZDOVars.s_user, 0L) == 0L && !PlayerNear(pos, VehicleRange))
                    {
                        zdo.SetOwner(server);
                        PeerOwnedSince.Remove(zdo.m_uid);
                    }
                }
                else
                {
                    // While the owner still sees the object, a grace timer starts the first time
                    // it is found due. The object stays while PlayerStillUsing holds or no token
                    // is left. An unowned object, or one whose owner can't see it, is taken at
                    // once without a token.
                    if (owner != 0L && InPeerArea(pos, owner))
                    {
                        if (!PeerOwnedSince.TryGetValue(zdo.m_uid, out float since)) PeerOwnedSince[zdo.m_uid] = since = now;
                        if (PlayerStillUsing(zdo, kind, since) || !TakeHandover()) continue;
                    }
                    // Owned objects go through ZdoTake.ToServer, while unowned ones are simply
                    // given the server's id.
                    if (owner != 0L) ValheimMMO.Core.ZdoTake.ToServer(zdo);
                    else zdo.SetOwner(server);
                    PeerOwnedSince.Remove(zdo.m_uid);
                }
            }
            // Every 30 s, timers older than 300 s or belonging to objects that no longer exist are
            // dropped.
            if (now > _nextPrune)
            {
                _nextPrune = now + 30f;
                foreach (var id in PeerOwnedSince.Where(kv => now - kv.Value > 300f || ZDOMan.instance.GetZDO(kv.Key) == null).Select(kv => kv.Key).ToList())
                    PeerOwnedSince.Remove(id);
            }
            ServerPerf.Add("ownership", sw);
            return false;
        }

        /// <summary>The dedicated server switches off the particle systems of the objects it builds.</summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        [HarmonyPostfix]
        private static void ZNetScene_CreateObject(GameObject __result)
        {
            // Runs only on the enabled server with the setting on. Hidden systems are stopped as
            // well.
            if (__result == null || !Enabled || NoParticles == null || !NoParticles.Value) return;
            foreach (var ps in __result.GetComponentsInChildren<ParticleSystem>(true))
            {
                var e = ps.emission; e.enabled = false;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }

        [HarmonyPatch(typeof(ShipEffects), "SetWake")]
        [HarmonyPrefix]
        private static bool ShipEffects_SetWake() => !ValheimMMO.Core.Headless.Is;

        /// <summary>On the server, creatures always animate. On a player's game with the server simulation
        /// off locally, a boss that game owns is handed to the server.</summary>
        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake(Character __instance)
        {
            // Players are never changed here.
            if (__instance is Player) return;
            if (!Enabled)
            {
                if (__instance.IsBoss()) GiveBossToServer(__instance);
                return;
            }
            // Animators keep running without a camera, so creatures on the server still animate.
            foreach (var animator in __instance.GetComponentsInChildren<Animator>(true))
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        private static void GiveBossToServer(Character c)
        {
            // Only on a game that is not the server, and only with both the plugin's simulation
            // setting and priority content turned on.
            if (ZNet.instance == null || ZNet.instance.IsServer() || Plugin.ServerSimulation == null || !Plugin.ServerSimulation.Value) return;
            if (PriorityContent.Enabled == null || !PriorityContent.Enabled.Value) return;
            c.StartCoroutine(GiveBossToServerSoon(c));
        }

        /// <summary>
        /// Waits half a second, then hands the boss over only if it is alive, untamed, still owned
        /// by this game and a server peer is known.
        /// </summary>
        private static IEnumerator GiveBossToServerSoon(Character c)
        {
            yield return new WaitForSeconds(0.5f);
            if (c == null || c.IsDead() || c.IsTamed() || ZNet.instance == null || ZDOMan.instance == null) yield break;
            var view = c.GetComponent<ZNetView>();
            long server = ZNet.instance.GetServerPeer()?.m_uid ?? 0L;
            if (server == 0L || view == null || !view.IsValid() || !view.IsOwner()) yield break;
            view.GetZDO().SetOwner(server);
        }

        [HarmonyPatch(typeof(Ship), "UpdateSailSize")]
        [HarmonyPrefix]
        private static bool Ship_UpdateSailSize() => !ValheimMMO.Automation.TestBridge.IsServer;

        /// <summary>
        /// Reused by both release loops in Tick and ZDOMan_ReleaseZDOS: slot 0 is the position and
        /// slot 1 is the uid.
        /// </summary>
        private static readonly MethodInfo ReleaseNearby = AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS");
        private static readonly object[] ReleaseArgs = new object[2];
        /// <summary>
        /// The rotating index of the next virtual player to sweep. It is taken modulo the current
        /// count.
        /// </summary>
        private static int _nextVirtual;
        private static float _virtualCarry;
    }
}
