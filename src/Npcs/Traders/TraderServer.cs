using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Pets;
using ValheimMMO.World;

namespace ValheimMMO.Npcs.Traders
{
    /// <summary>
    /// Wandering traders: each walks a loop of roads between the camps, with
    /// guards, and may be set upon on the way. Without a player near, the walk
    /// is abstract: position, fights and arrivals are worked out along the
    /// waypoints. A player coming near meets a body in the world, which the
    /// server keeps on the road. A dead trader comes back once they are
    /// avenged, the offerings are given and enough travellers join the rite.
    /// </summary>
    public static class TraderServer
    {
        // RPC names, shared with the client verbatim.
        public const string StateRpc = "ValheimMMO_TrState";
        public const string ReqRpc = "ValheimMMO_TrReq";
        public const string AnnounceRpc = "ValheimMMO_TrAnnounce";
        public const string TellRpc = "ValheimMMO_TrTell";
        public const string OfferRpc = "ValheimMMO_TrOffer";
        public const string RiteRpc = "ValheimMMO_TrRite";
        public const string KillRpc = "ValheimMMO_TrKill";
        public const string AreaRpc = "ValheimMMO_TrArea";
        public const float AreaRadius = 100f;
        public const float AreaSeconds = 300f;

        /// <summary>Nobody has been within this of the body for this long: gone.</summary>
        public const float DespawnGrace = 15f;
        /// <summary>A body walks this far ahead of the abstract walk.</summary>
        public const float Lead = 10f;
        /// <summary>How close a body must be to its place on the road before it is walked on.</summary>
        public const float OnTrack = 12f;
        /// <summary>An off-track body not walked on for this long is put back on the road.</summary>
        public const float StuckAfter = 20f;
        /// <summary>After a trade is asked: how long the walk leaves a body be.</summary>
        public const float BusySeconds = 30f;
        /// <summary>Close enough to the keeper to give offerings or join the rite.</summary>
        public const float KeeperRange = 15f;
        /// <summary>Close enough to the trader to buy.</summary>
        public const float BuyRange = 12f;
        /// <summary>Below this share of their health the trader may escape.</summary>
        public const float EscapeShare = 0.15f;
        /// <summary>Players within this of the trader during and at the end of a fight are thanked for it.</summary>
        public const float HelpRange = 40f;
        /// <summary>Who hears that the trader is under attack; one call at most per <see cref="AttackNoticeSeconds"/>.</summary>
        public const float AttackNoticeRange = 100f;
        public const float AttackNoticeSeconds = 600f;
        /// <summary>How far back a missed tick is walked (2 hours).</summary>
        public const long CatchUpMax = 7200L;

        public static ConfigEntry<bool> Enabled;

        /// <summary>id → state. The server's memory, saved to disk.</summary>
        private static Store _store;

        /// <summary>Per-trader live bookkeeping (server side, never saved).</summary>
        private sealed class Live
        {
            public float BusyUntil;
            public bool InFight;
            public bool EscapeRolled;
            public bool AreaShown;
            public string OfferKey;
            public LimitedOffer Offer;
            public ZDOID Body = ZDOID.None;
            public readonly List<ZDOID> Escorts = new List<ZDOID>();
            public float LastNear = -10000f;
            public float StuckSince = -1f;
            public float LastFight = -10000f;
            public float FightStart = -1f;
            public float LastOff = float.MaxValue;
            public readonly HashSet<long> Witnesses = new HashSet<long>();
        }

        private static readonly Dictionary<string, Live> Lives = new Dictionary<string, Live>();
        private static readonly Dictionary<long, List<float>> KillRate = new Dictionary<long, List<float>>();

        /// <summary>Zones held by trader bodies, read from other threads.</summary>
        private static volatile HashSet<Vector2s> HeldZones = new HashSet<Vector2s>();
        private static HashSet<Vector2s> _nextHeld = new HashSet<Vector2s>();

        public static readonly List<string> Log = new List<string>();

        private class Store
        {
            public long LastTick;
            public Dictionary<string, TraderState> Traders = new Dictionary<string, TraderState>();
        }

        private static ZRoutedRpc _registeredOn;
        private static float _next;
        private static float _nextSave;
        private static bool _dirty;
        private static bool _hooked;

        /// <summary>
        /// Testing only: seconds added to the trader clock (journey, stays,
        /// offer slots), so the slow cycle can be watched an hour at a time.
        /// Game time is untouched; zero everywhere outside a test. Reset with
        /// the wanderers.
        /// </summary>
        public static long ClockOffset;

        /// <summary>How far a body at a market wanders.</summary>
        private const float MarketWander = 0.5f;

        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Traders", "Enabled", true,
                "Wandering traders walk the roads between the camps with rare wares; off: they are nowhere (their state is kept)");
        }

        /// <summary>Unix seconds, with the testing offset.</summary>
        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ClockOffset;

        private static string FilePath =>
            System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "wandering_traders_state.json");

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        public static bool On => (Enabled == null || Enabled.Value) && TraderPrefabs.Registered.Count > 0;

        /// <summary>A line for the diagnostic log (the last 120 are kept) and the plugin log.</summary>
        private static void Note(string line)
        {
            Log.Add($"{Time.time:0.0} {line}");
            if (Log.Count > 120)
            {
                Log.RemoveAt(0);
            }
            Plugin.Log.LogInfo("Traders: " + line);
        }

        // -- persistence ---------------------------------------------------

        private static void Load()
        {
            try
            {
                _store = AtomicFile.Load(FilePath, "TraderServer",
                    s => JsonConvert.DeserializeObject<Store>(s)) ?? new Store();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Traders: could not read " + FilePath + ": " + e.Message);
                try { System.IO.File.Copy(FilePath, FilePath + ".bad", true); } catch (Exception) { }
                _store = new Store();
            }
        }

        private static void Save()
        {
            if (_store == null)
            {
                return;
            }
            try
            {
                BackgroundWrite.Text(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented), "Traders");
                _dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Traders: could not save: " + e.Message);
            }
        }

        /// <summary>Writes the state at once if anything is unsaved or a background write is still pending.</summary>
        internal static void FlushIfDirty()
        {
            if (_store == null || (!_dirty && !BackgroundWrite.Pending(FilePath)))
            {
                return;
            }
            try
            {
                AtomicFile.WriteAllText(FilePath, JsonConvert.SerializeObject(_store, Formatting.Indented));
                _dirty = false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Traders: could not save: " + e.Message);
            }
        }

        private static Live LiveOf(string id)
        {
            if (!Lives.TryGetValue(id, out var l)) Lives[id] = l = new Live();
            return l;
        }

        // -- the walk --------------------------------------------------------

        /// <summary>The live circuit camps, in order.</summary>
        public static List<string> Route(TraderDef t) =>
            new List<string>(t.route.Where(c => Camps.Get(c) != null));

        private static int Seed(string text, long number)
        {
            unchecked
            {
                uint h = 2166136261u;
                foreach (char c in text) { h = (h ^ c) * 16777619u; }
                h ^= (uint)number; h *= 16777619u;
                h ^= (uint)(number >> 32); h *= 16777619u;
                return (int)h;
            }
        }

        private static System.Random Rng(TraderDef t, string what, long number) =>
            new System.Random(Seed(TraderData.Data.salt + "|" + what + "|" + t.id, number));

        /// <summary>The record for a trader (server side; the state is created on first look at the world).</summary>
        public static TraderState StateOf(TraderDef t)
        {
            if (_store == null) Load();
            if (_store.Traders.TryGetValue(t.id, out var s)) return s;
            var route = Route(t);
            long now = Now;
            s = new TraderState { Id = t.id, Visit = 1, VisitStart = now, Leg = route.Count > 0 ? (int)((uint)Seed(TraderData.Data.salt + "|start|" + t.id, 0) % (uint)route.Count) : 0 };
            s.StayUntil = now + StayMinutes(t, s.Visit) * 60L;
            _store.Traders[t.id] = s;
            _dirty = true;
            return s;
        }

        private static int StayMinutes(TraderDef t, int visit) =>
            Rng(t, "stay", visit).Next(t.stayMin, t.stayMax + 1);

        /// <summary>The camps this leg runs between.</summary>
        public static void LegCamps(TraderDef t, TraderState s, out string at, out string next)
        {
            var route = Route(t);
            at = next = null;
            if (route.Count < 2) return;
            int i = ((s.Leg % route.Count) + route.Count) % route.Count;
            at = route[i];
            next = route[(i + 1) % route.Count];
        }

        private static string PrevCamp(TraderDef t, TraderState s)
        {
            var route = Route(t);
            if (route.Count < 2) return null; // a lone camp has no road behind it either
            int i = ((s.Leg % route.Count) + route.Count) % route.Count;
            return route[(i - 1 + route.Count) % route.Count];
        }

        public static TraderRoutes.Leg LegOf(TraderDef t, TraderState s)
        {
            LegCamps(t, s, out var at, out var next);
            return at != null ? TraderRoutes.Get(at, next, t.id) : null;
        }

        /// <summary>Where the abstract walk says the trader is: at a camp, their market or stay spot; on the road, their point on the leg.</summary>
        public static Vector3? Position(TraderDef t, TraderState s, out bool sea)
        {
            sea = false;
            LegCamps(t, s, out string at, out string next);
            if (at == null) return null;
            if (!s.Travelling)
            {
                var market = TraderRoutes.MarketOf(at, t.id);
                return market?.Pos ?? TraderRoutes.StaySpot(at, PrevCamp(t, s) ?? next);
            }
            return TraderRoutes.Get(at, next, t.id)?.PointAt(s.Progress, out sea);
        }

        // -- the body in the world -------------------------------------------

        public static Vector3? BodyPosition(string id)
        {
            var c = Body(id);
            return c != null ? c.transform.position : null;
        }

        /// <summary>The live body behind a ZDO id, if it is loaded and alive.</summary>
        private static Character Find(ZDOID id)
        {
            if (id.IsNone() || ZNetScene.instance == null) return null;
            var go = ZNetScene.instance.FindInstance(id);
            var c = go != null ? go.GetComponent<Character>() : null;
            return c != null && !c.IsDead() ? c : null;
        }

        public static Character Body(string id) =>
            Lives.TryGetValue(id, out var l) ? Find(l.Body) : null;

        // -- the server loop ----------------------------------------------------

        public static void ServerTick()
        {
            if (!IsServer || ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _store = null; Lives.Clear(); _registeredOn = null; HeldZones = new HashSet<Vector2s>(); }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register(ReqRpc, new Action<long>(RPC_Request));
                _registeredOn.Register<string, string, int>(OfferRpc, (s, t, p, c) => RPC_Offer(s, t, p, c));
                _registeredOn.Register<string>(RiteRpc, (s, t) => RPC_Rite(s, t));
                _registeredOn.Register<string, long>(KillRpc, (s, p, k) => RPC_Kill(s, p, k));
            }
            if (!_hooked) Hook();
            if (_store == null) Load();
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            if (Camps.All.Count == 0 || WorldGenerator.instance == null) return; // zones and terrain not built yet

            long now = Now;
            long dt = _store.LastTick <= 0 ? 1 : now - _store.LastTick;
            _store.LastTick = now;
            if (dt < 0) dt = 0; // the clock stepped back: this tick moves nobody
            if (dt > CatchUpMax) { Note($"{dt} s since the last tick: walking on {CatchUpMax} s of it"); dt = CatchUpMax; }

            var players = PlayerPositions();
            _nextHeld = new HashSet<Vector2s>(); // each pass re-decides every held zone
            foreach (var t in TraderData.Data.traders)
            {
                if (Route(t).Count < 2) continue;
                var s = StateOf(t);
                var live = LiveOf(t.id);
                try
                {
                    if (!On) { Despawn(t, live, null); continue; }
                    Step(t, s, live, now, dt, players);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Traders: {t.id}: {e}");
                }
            }
            HeldZones = _nextHeld; // the zones a body's terrain comes from (cross-thread read)
            // A failed background write marks the state unsaved again.
            if (BackgroundWrite.TakeFailed(FilePath)) _dirty = true;
            if (_dirty && Time.time >= _nextSave) { _nextSave = Time.time + BusySeconds; Save(); }
            TraderScarcity.Tick();
        }

        // -- the shop offer -------------------------------------------------

        /// <summary>Hands the shop the traders' offers, the range check for buying and the busy marker.</summary>
        private static void Hook()
        {
            _hooked = true;
            VendorRotationServer.ExternalSeller = id => TraderData.IsTrader(id);
            VendorRotationServer.ExternalOffer = (id, now) => OfferNow(id);
            VendorRotationServer.ExternalRefuse = BuyRefusal;
            VendorRotationServer.ExternalRequested = OnTradeAsked;
        }

        /// <summary>Players and the host with it: a peer still handshaking does not have its position yet.</summary>
        private static List<Vector3> PlayerPositions()
        {
            var list = new List<Vector3>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady()) list.Add(peer.GetRefPos());
            }
            if (Player.m_localPlayer != null) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        /// <summary>The peers within <c>range</c> of a point, with the host if it is there.</summary>
        private static List<long> PeersNear(Vector3 at, float range)
        {
            var list = new List<long>();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && Utils.DistanceXZ(peer.GetRefPos(), at) < range) list.Add(peer.m_uid);
            }
            if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, at) < range)
            {
                list.Add(ZNet.GetUID());
            }
            return list;
        }

        private static Vector3? PeerPosition(long peer)
        {
            if (peer == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            var info = ZNet.instance.GetPeer(peer);
            return info != null && info.IsReady() ? info.GetRefPos() : (Vector3?)null;
        }

        private static void Step(TraderDef t, TraderState s, Live live, long now, long dt, List<Vector3> players)
        {
            if (s.Dead)
            {
                Despawn(t, live, null);
                return;
            }
            var body = Body(t.id);
            if (body == null)
            {
                live.Body = ZDOID.None; // gone
                HideArea(t, live);      // and its ring with it
            }
            var cfg = TraderData.Data;

            // 1. the trip: a stay ending, a body walking, or the abstract walk
            if (!s.Travelling)
            {
                if (now >= s.StayUntil && Time.time >= live.BusyUntil && !(body != null && Fighting(live)))
                {
                    StartTravel(t, s, now);
                }
            }
            else if (body != null)
            {
                RealStep(t, s, live, body, now, dt);
            }
            else
            {
                // In 5 s steps, so a delay a road fight sets holds the slices after it.
                for (long part = dt; part > 0 && s.Travelling && !s.Dead; part -= 5)
                {
                    AbstractStep(t, s, now - part + Math.Min(5, part), Math.Min(5, part));
                }
            }
            if (s.Dead) return;

            // 2. the body: kept if there is one, spawned on land when a player is near
            if (Position(t, s, out var sea) is not Vector3 pos) return;
            if (body != null)
            {
                KeepBody(t, s, live, body, players);
            }
            else if (!sea && now >= s.HiddenUntil && players.Any(p => Utils.DistanceXZ(p, pos) < cfg.spawnRange))
            {
                Spawn(t, s, live, pos);
            }
            // The (possibly new) body holds the zones around it.
            if (Body(t.id) is Character b) Hold(b.transform.position);
        }

        /// <summary>Marks every zone within one of the body so its terrain cannot leave underneath it.</summary>
        private static void Hold(Vector3 at)
        {
            var z = ZoneSystem.GetZone(at);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                _nextHeld.Add(new Vector2s(z.x + dx, z.y + dz));
        }

        /// <summary>Whether a trader body holds the zone of this point (read off the main thread: a tick stale at worst).</summary>
        public static bool HoldsCreatureAt(Vector3 pos)
        {
            var h = HeldZones;
            return h.Count > 0 && h.Contains(ZoneSystem.GetZone(pos));
        }

        private static void StartTravel(TraderDef t, TraderState s, long now)
        {
            s.Travelling = true;
            s.Progress = 0f;
            s.Segment = 0;
            s.DelayUntil = 0L;
            _dirty = true;
            LegCamps(t, s, out var at, out var next);
            Note($"{t.id}: leaves {at} for {next}");
        }

        private static void Arrive(TraderDef t, TraderState s, long now)
        {
            var route = Route(t);
            s.Travelling = false;
            s.Leg = (s.Leg + 1) % route.Count;
            s.Visit++;
            s.VisitStart = now;
            s.Progress = 0f;
            s.Segment = 0;
            s.StayUntil = now + StayMinutes(t, s.Visit) * 60L;
            _dirty = true;
            Note($"{t.id}: arrives at {route[s.Leg]} (visit {s.Visit}, stays {(s.StayUntil - now) / 60L} min)");
            SendAll(); // the shop follows the abstract journey too
        }

        /// <summary>One slice of an off-stage trip: walk, roll the dice at the anchors passed, arrive at the end.</summary>
        private static void AbstractStep(TraderDef t, TraderState s, long at, long dt)
        {
            if (at < s.DelayUntil) return;
            var leg = LegOf(t, s);
            if (leg == null) return;
            s.Progress += TraderData.Data.speed * dt;
            _dirty = true;
            RollSegments(t, s, leg, null, at);
            if (!s.Dead && s.Progress >= leg.Length) Arrive(t, s, at);
        }

        /// <summary>Every anchor the walk has passed and not yet rolled for: each one can be a fight (whose delay binds the next anchor).</summary>
        private static void RollSegments(TraderDef t, TraderState s, TraderRoutes.Leg leg, Character body, long now)
        {
            var cfg = TraderData.Data;
            int target = leg.SegmentsBy(s.Progress, Mathf.Max(50f, cfg.segmentMeters));
            while (s.Segment < target && !s.Dead)
            {
                s.Segment++;
                Encounter(t, s, leg, body, now, s.Segment, false, null);
            }
        }

        /// <summary>
        /// The dice at one anchor, deterministic from the visit and the anchor, so the trip is the same whether anyone
        /// watches or not. Anchors at sea roll nothing unless forced.
        /// </summary>
        private static string Encounter(TraderDef t, TraderState s, TraderRoutes.Leg leg, Character body, long now,
            int segment, bool force, bool? forceHard = null)
        {
            var cfg = TraderData.Data;
            var rng = Rng(t, "road", s.Visit * 10000L + segment);
            var at = leg.PointAt(leg.SegmentEnd(segment, Mathf.Max(50f, cfg.segmentMeters)), out bool sea);
            if (sea && !force) return null;
            if (rng.NextDouble() >= cfg.encounterChance && !force) return null;
            bool hard = forceHard ?? rng.NextDouble() < cfg.hardShare;
            var foes = TraderData.FoesOf(TraderRoutes.ZoneAt(at).Name);
            var pool = hard && foes.hard.Count > 0 ? foes.hard : foes.normal;
            if (pool.Count == 0) return null;
            var foe = pool[rng.Next(pool.Count)];

            if (body != null)
            {
                // The body is up right here: the creatures are too, aimed at it.
                s.RealFights++;
                Ambush(t, body, foe);
                return $"ambush: {foe.label}";
            }

            s.Fights++;
            if (hard) s.HardFights++;
            int secs = hard ? rng.Next(cfg.hardMinSeconds, cfg.hardMaxSeconds + 1) : rng.Next(cfg.fightMinSeconds, cfg.fightMaxSeconds + 1);
            s.DelayUntil = Math.Max(s.DelayUntil, now + secs);
            bool fled = hard && rng.NextDouble() < cfg.fleeChance;
            if (fled) s.Progress = Mathf.Max(0f, s.Progress - 60f); // 60 m back down the road
            // Deaths come only on a hard fight.
            bool killed = hard && rng.NextDouble() < cfg.deathOnHard * Mathf.Max(0f, t.deathScale);
            Note($"{t.id}: road fight with {foe.label}{(hard ? " (hard)" : "")}, {secs} s{(fled ? ", fled back" : "")}{(killed ? ", FELL" : "")}");
            if (killed) Die(t, s, foe.prefab, foe.label);
            return $"{(hard ? "hard" : "normal")}: {foe.label}, {secs} s{(fled ? ", fled" : "")}{(killed ? ", died" : "")}";
        }

        private static bool Fighting(Live live) =>
            TraderUnit.Of(Find(live.Body))?.Fighting == true ||
            live.Escorts.Any(id => TraderUnit.Of(Find(id))?.Fighting == true);

        /// <summary>A trader there to be seen: walk the leg on, keep the body on the road, roll the anchors.</summary>
        private static void RealStep(TraderDef t, TraderState s, Live live, Character body, long now, long dt)
        {
            var leg = LegOf(t, s);
            if (leg == null) return;
            if (Fighting(live) || Time.time < live.BusyUntil || now < s.DelayUntil)
            {
                live.StuckSince = -1f; // a fight or a trade is not being stuck
                return;
            }

            var want = leg.PointAt(s.Progress);
            float off = Utils.DistanceXZ(body.transform.position, want);
            if (off < OnTrack)
            {
                s.Progress += TraderData.Data.speed * dt;
                live.StuckSince = -1f;
                _dirty = true;
            }
            else if (live.StuckSince < 0f || off < live.LastOff - 0.5f)
            {
                live.StuckSince = Time.time; // getting closer again: give it the rest of the clock
            }
            else if (Time.time - live.StuckSince > StuckAfter)
            {
                live.StuckSince = -1f;
                Note($"{t.id}: {off:0} m off the road for {StuckAfter} s: put back on it");
                Place(body, want);
            }
            live.LastOff = off;

            RollSegments(t, s, leg, body, now);
            if (s.Dead) return;
            leg.PointAt(s.Progress, out bool sea); // the segment the walk has just reached
            if (sea)
            {
                // At sea: the body leaves by boat.
                Tell(body.transform.position, 60f, $"{t.name} boards a boat.");
                Despawn(t, live, "takes a boat");
                return;
            }
            if (s.Progress >= leg.Length) Arrive(t, s, now);
        }

        private static void Place(Character c, Vector3 at)
        {
            at.y = (ZoneSystem.instance.GetGroundHeight(at, out var h) ? h : WorldGenerator.instance.GetHeight(at.x, at.z)) + 0.3f;
            c.transform.position = at;
            var rb = c.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; if (!rb.isKinematic) rb.velocity = Vector3.zero; }
            var nv = c.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid()) nv.GetZDO().SetPosition(at); // otherwise the move would snap back at the next sync
        }

        private static void KeepBody(TraderDef t, TraderState s, Live live, Character body, List<Vector3> players)
        {
            var cfg = TraderData.Data;
            var at = body.transform.position;
            if (players.Any(p => Utils.DistanceXZ(p, at) < cfg.despawnRange))
            {
                live.LastNear = Time.time;
            }
            else if (Time.time - live.LastNear > DespawnGrace)
            {
                Despawn(t, live, "nobody near");
                return;
            }

            Own(body);
            Strays(t, live);
            bool fighting = Fighting(live), busy = Time.time < live.BusyUntil;
            TraderRoutes.Market market = null;
            if (!s.Travelling)
            {
                LegCamps(t, s, out string camp, out _);
                market = camp != null ? TraderRoutes.MarketOf(camp, t.id) : null;
            }
            // Fighting or busy, he holds where he is; on the road he walks Lead ahead of
            // the abstract point; at a camp he stands at his market, or at his stay spot.
            var want = fighting || busy ? at
                : s.Travelling ? LegOf(t, s)?.PointAt(s.Progress + Lead) ?? at
                : market?.Pos ?? Position(t, s, out _) ?? at;
            SetPatrol(body, want);
            Settle(body, market, market?.Pos, fighting || busy);
            live.Escorts.RemoveAll(id => Find(id) == null);
            for (int i = 0; i < live.Escorts.Count; i++)
            {
                var guard = Find(live.Escorts[i]);
                Own(guard);
                // At a market the guards stand on the stall's corners; elsewhere they pace either side of him.
                if (market != null && market.Guards.Count > 0 && !fighting)
                {
                    var stand = market.Guards[i % market.Guards.Count] - market.FacingDir * (1.5f * (i / market.Guards.Count));
                    SetPatrol(guard, stand);
                    Settle(guard, market, stand, false);
                }
                else
                {
                    Settle(guard, null, null, false);
                    var side = body.transform.right * (i % 2 == 0 ? 1.8f : -1.8f) - body.transform.forward * (2.2f + (i / 2) * 1.5f);
                    SetPatrol(guard, at + side);
                }
            }
            FightWatch(t, s, live, body);
        }

        /// <summary>At a market a body keeps to its spot and faces out from the stall; never while alerted, fighting or busy.</summary>
        private static void Settle(Character c, TraderRoutes.Market market, Vector3? spot, bool hold)
        {
            // Trader units only.
            var ai = TraderUnit.Of(c)?.Ai;
            if (ai == null) return;
            ai.m_randomMoveRange = market != null ? MarketWander : 1.5f;
            TraderUnit.SetMarketSpot(ai, market == null || hold ? null : spot);
            if (market == null || hold || !spot.HasValue || ai.IsAlerted()) return;
            if (Utils.DistanceXZ(c.transform.position, spot.Value) > 1.2f || c.GetVelocity().sqrMagnitude > 0.25f) return;
            c.SetLookDir(market.FacingDir, 0f);
        }

        private static void SetPatrol(Character c, Vector3 p)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            if (Utils.DistanceXZ(nv.GetZDO().GetVec3(ZDOVars.s_patrolPoint, Vector3.zero), p) < 1.5f) return;
            var ai = c.GetBaseAI();
            if (ai != null && SetPatrolAt != null) SetPatrolAt.Invoke(ai, new object[] { p });
            else { nv.GetZDO().Set(ZDOVars.s_patrolPoint, p); nv.GetZDO().Set(ZDOVars.s_patrol, true); }
        }

        /// <summary>A player's game may own a body: the server takes it back, and says so in the log.</summary>
        private static void Own(Character c)
        {
            var nv = c != null ? c.GetComponent<ZNetView>() : null;
            if (nv != null && nv.IsValid() && !nv.IsOwner() && !c.IsDead())
            {
                nv.ClaimOwnership();
                Note($"{c.m_name} held by a player's game: taken back");
            }
        }

        /// <summary>Removes any live copy of this trader or their guards that is not the body or a guard on record.</summary>
        private static void Strays(TraderDef t, Live live)
        {
            foreach (var u in TraderUnit.All.Where(u => u.Trader == t.id).ToList())
            {
                var nv = u.View;
                if (nv == null || !nv.IsValid() || u.Body == null || u.Body.IsDead()) continue;
                var id = nv.GetZDO().m_uid;
                if (id == live.Body || live.Escorts.Contains(id)) continue;
                Note($"{t.id}: a stray {(u.Escort ? "guard" : "copy")} removed");
                Destroy(nv);
            }
        }

        private static void Destroy(ZNetView nv)
        {
            if (nv == null || !nv.IsValid()) return;
            nv.ClaimOwnership();
            ZNetScene.instance.Destroy(nv.gameObject);
        }

        private static void Spawn(TraderDef t, TraderState s, Live live, Vector3 pos)
        {
            // A body of this trader still in the world is taken up again.
            Character keep = TraderUnit.All.FirstOrDefault(u => u.Trader == t.id && !u.Escort && u.Body != null && !u.Body.IsDead() && u.View != null && u.View.IsValid())?.Body;
            if (keep == null)
            {
                keep = Make(TraderPrefabs.TraderPrefab(t.id), t, pos);
            }
            if (keep == null) return;
            live.Body = keep.GetComponent<ZNetView>().GetZDO().m_uid;
            live.LastNear = Time.time;
            live.EscapeRolled = false;
            live.InFight = false;
            for (int i = live.Escorts.Count; i < t.escorts; i++)
            {
                // Around him; at a market, on the stall's corners.
                var dir = pos + Quaternion.Euler(0f, 140f + i * 80f, 0f) * Vector3.forward * 2.5f;
                if (!s.Travelling)
                {
                    LegCamps(t, s, out string camp, out _);
                    var market = camp != null ? TraderRoutes.MarketOf(camp, t.id) : null;
                    if (market != null && market.Guards.Count > 0) dir = market.Guards[i % market.Guards.Count] - market.FacingDir * (1.5f * (i / market.Guards.Count));
                }
                var g = Make(TraderPrefabs.EscortPrefab(t.id), t, dir);
                if (g != null) live.Escorts.Add(g.GetComponent<ZNetView>().GetZDO().m_uid);
            }
            Note($"{t.id}: spawned ({(s.Travelling ? $"on the road, {s.Progress:0} m" : "staying")}, {live.Escorts.Count} guards)");
        }

        private static Character Make(string prefab, TraderDef t, Vector3 pos)
        {
            var p = ZNetScene.instance.GetPrefab(prefab);
            if (p == null || p.GetComponent<Character>() == null) return null;
            pos.y = (ZoneSystem.instance.GetGroundHeight(pos, out var h) ? h : WorldGenerator.instance.GetHeight(pos.x, pos.z)) + 0.3f;
            var go = UnityEngine.Object.Instantiate(p, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var c = go.GetComponent<Character>();
            var nv = go.GetComponent<ZNetView>();
            if (c == null || nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(go); return null; }
            var zdo = nv.GetZDO();
            zdo.Set("ValheimMMO.Trader", prefab.StartsWith("MMO_TraderEscort_", StringComparison.Ordinal) ? t.id + "|escort" : t.id);
            zdo.Set("ValheimMMO.TraderSeed", UnityEngine.Random.Range(1, int.MaxValue));
            c.GetBaseAI()?.SetPatrolPoint();
            World.MobLevels.SetRank(c, World.MobRank.Normal);
            World.MobLevels.SetZoneLevel(c, TraderPrefabs.LevelOf(t));
            return c;
        }

        private static void ShowArea(TraderDef t, Live live, Vector3 at)
        {
            // The ring is drawn off-centre, so it does not point straight at him.
            var off = UnityEngine.Random.insideUnitCircle * 70f;
            off += off.normalized * AreaRadius * 0.1f;
            live.AreaShown = true;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, AreaRpc, t.id, t.name, at + new Vector3(off.x, 0f, off.y), AreaRadius);
        }

        private static void HideArea(TraderDef t, Live live)
        {
            if (!live.AreaShown) return;
            live.AreaShown = false;
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, AreaRpc, t.id, t.name, Vector3.zero, 0f);
        }

        /// <summary>Removes the body and its guards, loaded or not.</summary>
        private static void Despawn(TraderDef t, Live live, string why)
        {
            HideArea(t, live);
            bool had = !live.Body.IsNone() || live.Escorts.Count > 0;
            foreach (var id in new[] { live.Body }.Concat(live.Escorts))
            {
                if (id.IsNone()) continue;
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (go != null) Destroy(go.GetComponent<ZNetView>());
                else
                {
                    var zdo = ZDOMan.instance?.GetZDO(id);
                    if (zdo != null) { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
                }
            }
            live.Body = ZDOID.None;
            live.Escorts.Clear();
            live.InFight = false;
            live.Witnesses.Clear();
            if (had && why != null) Note($"{t.id}: despawned ({why})");
        }

        // -- fights -------------------------------------------------------------

        private static void Ambush(TraderDef t, Character body, TraderFoe foe)
        {
            var p = ZNetScene.instance.GetPrefab(foe.prefab);
            if (p == null) { Note($"{t.id}: no creature {foe.prefab} for an ambush"); return; }
            float facing = UnityEngine.Random.Range(0f, 360f);
            for (int i = 0; i < Mathf.Clamp(foe.count, 1, 8); i++)
            {
                // Spread around him, some twenty metres out.
                var at = body.transform.position + Quaternion.Euler(0f, facing + i * 25f, 0f) * Vector3.forward * (StuckAfter + (i % 3) * 2f);
                at.y = (ZoneSystem.instance.GetGroundHeight(at, out var h) ? h : WorldGenerator.instance.GetHeight(at.x, at.z)) + 0.5f;
                if (at.y < ZoneSystem.instance.m_waterLevel - 0.5f && p.GetComponent<Character>()?.m_canSwim != true)
                    continue; // creatures that cannot swim are not put in the water
                var c = UnityEngine.Object.Instantiate(p, at, Quaternion.LookRotation(body.transform.position - at));
                if (c.GetComponent<Character>()?.GetBaseAI() is MonsterAI ai)
                {
                    ai.Alert();
                    // Aimed at him from the start.
                    World.CampGuard.AiTarget(ai) = body;
                }
            }
            Note($"{t.id}: ambushed by {foe.label}");
        }

        /// <summary>
        /// The trader or a guard was hit: the fight starts, players near are noted as witnesses and shown the ring,
        /// and a call for help goes out at most once per <see cref="AttackNoticeSeconds"/>.
        /// </summary>
        public static void OnUnitHurt(TraderUnit u, Character attacker)
        {
            var t = u.Def;
            if (t == null || !IsServer) return;
            var live = LiveOf(t.id);
            live.LastFight = Time.time;
            if (live.InFight) return;
            live.InFight = true;
            live.FightStart = Time.time;
            var body = Find(live.Body) ?? u.Body;
            var s = StateOf(t);

            var seen = PeersNear(body.transform.position, AttackNoticeRange);
            foreach (var p in seen) live.Witnesses.Add(p);
            if (seen.Count > 0) ShowArea(t, live, body.transform.position);

            if (seen.Count == 0 || Now - s.LastAttackNotice < AttackNoticeSeconds) return;
            s.LastAttackNotice = Now;
            var given = t.name.Split(' ')[0]; // the given name alone
            Tell(body.transform.position, AttackNoticeRange, t.name + " is under attack! Help " + given + "!");
            Announce(t.name + ", the " + t.title.ToLowerInvariant() + ", is under attack on the road. Travellers nearby, lend " + given + " your blades!");
        }

        /// <summary>Low on health, the trader rolls once per fight to escape.</summary>
        public static void OnTraderHealth(TraderUnit u, float share)
        {
            var t = u.Def;
            if (t == null || !IsServer || share >= EscapeShare) return;
            var live = LiveOf(t.id);
            if (live.EscapeRolled) return; // one roll per fight: either he escaped or he was cornered
            live.EscapeRolled = true;
            if (UnityEngine.Random.value >= TraderData.Data.escapeChance)
            {
                Note($"{t.id}: at {share:P0} health and cornered");
                return;
            }
            var s = StateOf(t);
            s.Escapes++;
            // Not met again for three minutes, and not walked on for two.
            s.HiddenUntil = Now + 180L;
            s.DelayUntil = Now + 120L;
            _dirty = true;
            Tell(u.transform.position, 80f, t.name + " breaks away and escapes into the wilds!");
            Note($"{t.id}: escaped at {share:P0} health");
            Despawn(t, live, "escaped");
        }

        public static void OnUnitDied(TraderUnit u)
        {
            var t = u.Def;
            if (t == null || !IsServer) return;
            if (u.Escort) { Note($"{t.id}: a guard fell"); return; }
            var attacker = u.LastAttacker;
            string foe = attacker != null ? Utils.GetPrefabName(attacker.gameObject) : TraderData.FoesOf(TraderRoutes.ZoneAt(u.transform.position).Name).hard.FirstOrDefault()?.prefab ?? "Troll";
            var live = LiveOf(t.id);
            live.Body = ZDOID.None; // the body is down: nothing left to Despawn
            Die(t, StateOf(t), foe, attacker != null ? "a " + Localization.instance.Localize(attacker.m_name).ToLowerInvariant() : "the wilds");
        }

        /// <summary>A fight's a fight until the road goes quiet, then the travellers who lent a hand are thanked for it.</summary>
        private static void FightWatch(TraderDef t, TraderState s, Live live, Character body)
        {
            if (!live.InFight) return;
            foreach (var p in PeersNear(body.transform.position, HelpRange)) live.Witnesses.Add(p);
            if (Fighting(live) || Time.time - live.LastFight < Lead) return;
            live.InFight = false;
            live.EscapeRolled = false;
            HideArea(t, live); // the ring goes with the fight
            var cfg = TraderData.Data;
            foreach (var peer in PeersNear(body.transform.position, HelpRange).Where(live.Witnesses.Contains))
            {
                var who = PetServer.NameOfPeer(peer);
                if (string.IsNullOrEmpty(who)) continue;
                Thank(s, who, cfg.helpDiscountPct, cfg.helpDiscountHours * 3600L);
                TellPeer(peer, $"{t.name} thanks you for standing by on the road: {cfg.helpDiscountPct}% off for {cfg.helpDiscountHours} hours.");
            }
            live.Witnesses.Clear();
            Note($"{t.id}: the fight is over ({Time.time - live.FightStart:0} s)");
            SendAll(); // the shop discount is the snapshot's to carry
        }

        private static void Thank(TraderState s, string who, int pct, long seconds)
        {
            var key = who.ToLowerInvariant();
            long until = Now + seconds;
            // A fresher help never shortens an existing thanks.
            if (s.Thanks.TryGetValue(key, out var t) && t.Pct >= pct && t.Until >= until) return;
            s.Thanks[key] = new TraderThanks { Pct = Math.Max(pct, t != null && t.Until > Now ? t.Pct : 0), Until = Math.Max(until, t?.Until ?? 0L) };
            _dirty = true;
        }

        private static int DiscountFor(TraderState s, string who)
        {
            if (who == null || !s.Thanks.TryGetValue(who.ToLowerInvariant(), out var t) || t.Until < Now) return 0;
            return Mathf.Clamp(t.Pct, 0, 50); // never more than half off
        }

        private static void Die(TraderDef t, TraderState s, string killer, string label)
        {
            HideArea(t, LiveOf(t.id));
            if (s.Dead) return;
            var cfg = TraderData.Data;
            s.Dead = true;
            s.Travelling = false;
            s.DiedAt = Now;
            s.KilledBy = label;
            s.Deaths++;
            s.Revival = new TraderEffort { Killer = killer, KillerLabel = label, Started = Now };
            foreach (var o in t.offerings) s.Revival.Given[o.prefab] = 0;
            Despawn(t, LiveOf(t.id), "died");
            Save(); // a death is saved at once
            var keeper = Quests.QuestManager.NpcName(cfg.keeper);
            Note($"{t.id}: DIED to {label} ({killer})");
            Announce($"{t.name} has fallen on the road, slain by {label}. {keeper} the skald of Jarlsheim keeps the memory: avenge {t.name.Split(' ')[0]}, bring offerings and join the rite to call them back.");
            SendAll(); // the shop closes until the rite
        }

        private static bool AvengeDone(TraderEffort e) => e.Kills >= TraderData.Data.avengeNeed;

        private static bool OfferingsDone(TraderDef t, TraderEffort e) =>
            t.offerings.All(o => (e.Given.TryGetValue(o.prefab, out int g) ? g : 0) >= o.need);

        private static void Helped(TraderEffort e, string who)
        {
            if (!string.IsNullOrEmpty(who) && !e.Helpers.Contains(who.ToLowerInvariant()))
                e.Helpers.Add(who.ToLowerInvariant());
        }

        /// <summary>A slain creature counts toward the revival of every dead trader who fell to its kind.</summary>
        public static void Avenge(string prefab, string who, int count = 1)
        {
            if (_store == null || string.IsNullOrEmpty(prefab)) return;
            foreach (var t in TraderData.Data.traders)
            {
                var s = StateOf(t);
                if (!s.Dead || s.Revival == null || s.Revival.Killer != prefab || AvengeDone(s.Revival)) continue;
                s.Revival.Kills = Math.Min(TraderData.Data.avengeNeed, s.Revival.Kills + count);
                Helped(s.Revival, who);
                _dirty = true;
                if (AvengeDone(s.Revival))
                {
                    Note($"{t.id}: avenged");
                    Announce($"{t.name} is avenged: the realm has slain {TraderData.Data.avengeNeed} of {s.Revival.KillerLabel}'s kind.");
                    SendAll();
                }
            }
        }

        /// <summary>
        /// On the server a kill counts at once while any trader lies dead; a client sends the server only the kills
        /// of creatures a dead trader's revival waits for.
        /// </summary>
        public static void OnCreatureDied(Character victim, long killerPeer)
        {
            if (victim == null || ZNet.instance == null) return;
            var prefab = Utils.GetPrefabName(victim.gameObject);
            if (IsServer)
            {
                if (_store != null && _store.Traders.Values.Any(s => s.Dead))
                {
                    Avenge(prefab, PetServer.NameOfPeer(killerPeer));
                }
            }
            else if (TraderClient.WantsKill(prefab))
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(KillRpc, prefab, killerPeer);
            }
        }

        private static void RPC_Kill(long sender, string prefab, long killerPeer)
        {
            if (!KillRate.TryGetValue(sender, out var times)) KillRate[sender] = times = new List<float>();
            times.RemoveAll(x => Time.time - x > 60f);
            if (times.Count >= 40) return;
            times.Add(Time.time);
            Avenge(prefab, PetServer.NameOfPeer(killerPeer != 0L ? killerPeer : sender));
        }

        // -- request paths ---------------------------------------------------------

        /// <summary>Where the keeper stands, if the keeper is known.</summary>
        private static Vector3? KeeperPosition()
        {
            var npc = Quests.QuestManager.Npc(TraderData.Data.keeper);
            if (npc == null) return null;
            return Quests.QuestManager.NpcPosition(npc);
        }

        private static bool NearKeeper(long peer)
        {
            var ks = KeeperPosition();
            var at = PeerPosition(peer);
            return ks.HasValue && at.HasValue && Utils.DistanceXZ(ks.Value, at.Value) < TraderServer.KeeperRange;
        }

        public static int Give(string trader, string prefab, int count, string who, out string why)
        {
            why = null;
            var t = TraderData.Get(trader);
            var s = t != null ? StateOf(t) : null;
            var o = t != null ? t.offerings.FirstOrDefault(x => x.prefab == prefab) : null;
            if (s == null || !s.Dead || s.Revival == null) { why = "That trader needs nothing now."; return 0; }
            if (o == null) { why = "Not an offering for them."; return 0; }
            int have = s.Revival.Given.TryGetValue(prefab, out int g) ? g : 0;
            int took = Mathf.Clamp(count, 0, o.need - have); // never past 100%, however it is asked
            if (took <= 0) { why = "Enough of that has been given."; return 0; }
            s.Revival.Given[prefab] = have + took;
            Helped(s.Revival, who);
            _dirty = true;
            if (OfferingsDone(t, s.Revival))
            {
                Announce($"The offerings for {t.name} are complete. Only the rite remains, with {TraderData.Data.ritualNeed} travellers at the keeper's side.");
                SendAll();
            }
            return took;
        }

        public static string Rite(string trader, string who)
        {
            var t = TraderData.Get(trader);
            var s = t != null ? StateOf(t) : null;
            if (s == null || !s.Dead || s.Revival == null) return "There is no rite for them.";
            if (string.IsNullOrEmpty(who)) return "No character.";
            if (!AvengeDone(s.Revival) || !OfferingsDone(t, s.Revival)) return "The rite waits for the avenging and the offerings.";
            if (s.Revival.Rite.Contains(who.ToLowerInvariant())) return "You have already joined the rite.";
            s.Revival.Rite.Add(who.ToLowerInvariant());
            Helped(s.Revival, who);
            _dirty = true;
            if (s.Revival.Rite.Count >= TraderData.Data.ritualNeed)
            {
                Revive(t, s);
            }
            else
            {
                SendAll(); // counters and the button, for everyone
            }
            return null;
        }

        public static void Revive(TraderDef t, TraderState s)
        {
            var cfg = TraderData.Data;
            var who = s.Revival?.Helpers ?? new List<string>();
            var route = Route(t);
            s.Dead = false;
            s.Revival = null;
            s.KilledBy = null;
            s.Revivals++;
            s.Travelling = false;
            s.Visit++;
            s.VisitStart = Now;
            s.Leg = Math.Max(0, route.IndexOf("capital"));
            s.StayUntil = Now + t.stayMax * 60L; // the capital first, and time to say thank you
            s.HiddenUntil = 0L;
            foreach (var name in who) Thank(s, name, cfg.returnDiscountPct, cfg.returnDiscountDays * 86400L);
            Save();
            Note($"{t.id}: revived ({who.Count} helpers)");
            Announce($"{t.name} walks the roads again, thanks to {who.Count} traveller{(who.Count == 1 ? "" : "s")}. Everyone who helped has {t.name.Split(' ')[0]}'s thanks: {cfg.returnDiscountPct}% off for {cfg.returnDiscountDays} days.");
            SendAll();
        }

        // -- the shop ----------------------------------------------------------------

        /// <summary>The offer for the trader's current visit: planned once per visit and camp; its end is refreshed on each asking.</summary>
        public static LimitedOffer OfferNow(string id)
        {
            var t = TraderData.Get(id);
            if (t == null || Route(t).Count < 2) return null;
            var s = StateOf(t);
            if (s.Dead) return null;
            var live = LiveOf(t.id);
            LegCamps(t, s, out string at, out _);
            string key = s.Visit + "|" + at;
            if (live.OfferKey != key || live.Offer == null) { live.Offer = Plan(t, s, at); live.OfferKey = key; }
            live.Offer.End = Math.Max(Now + 60L, EstimateEnd(t, s));
            return live.Offer;
        }

        /// <summary>When this visit ends in game time: the stay is decided, the leg is not, so the next leg's length is an estimate.</summary>
        private static long EstimateEnd(TraderDef t, TraderState s)
        {
            float speed = Mathf.Max(0.2f, TraderData.Data.speed);
            float leg = LegOf(t, s)?.Length ?? 0f;
            return s.Travelling
                ? Now + (long)((leg - s.Progress) / speed) + Math.Max(0L, s.DelayUntil - Now)
                : s.StayUntil + (long)(leg / speed);
        }

        /// <summary>
        /// The visit's offer, seeded by the visit: goods drawn from the trader's pool for the camp's zone, maybe one named
        /// item, and maybe a profession row where that trade is scarce. Prices follow the zone's hourly wage.
        /// </summary>
        public static LimitedOffer Plan(TraderDef t, TraderState s, string camp)
        {
            var cfg = TraderData.Data;
            var zone = TraderData.ZoneOfCamp(camp) ?? Zones.All[0];
            int level = TraderData.LevelOf(zone);
            long hour = Currency.Economy.Hour(level);
            var rng = Rng(t, "offer", s.Visit);
            int Price(float hMin, float hMax) =>
                Mathf.Max(5, Mathf.RoundToInt(hour * Mathf.Lerp(hMin, hMax, (float)rng.NextDouble()) / 5f) * 5);

            var offer = new LimitedOffer
            {
                Id = t.id + "|" + (s.VisitStart / VendorRotation.SlotSeconds) + "|v" + s.Visit,
                Vendor = t.id,
                Start = s.VisitStart,
            };

            // Goods from the pool, weighted up where their profession is scarce.
            bool InZone(TraderRow r) => TraderData.InZone(r.zones, zone.Name);
            float Weight(TraderRow r) => r.weight * (1f + cfg.scarceWeight * TraderScarcity.Of(r.profession, zone.Tier));
            var mats = t.pool.Where(InZone).ToList();
            int wanted = Mathf.Clamp(rng.Next(cfg.itemsMin, Math.Max(cfg.itemsMin, cfg.itemsMax) + 1), 0, mats.Count);
            for (int i = 0; i < wanted && mats.Count > 0; i++)
            {
                double pick = rng.NextDouble() * mats.Sum(Weight);
                int k = 0;
                while (k < mats.Count - 1 && pick >= Weight(mats[k])) pick -= Weight(mats[k++]);
                var row = mats[k];
                mats.RemoveAt(k);
                int qty = rng.Next(row.qtyMin, row.qtyMax + 1);
                offer.Items.Add(new LimitedItem
                {
                    Prefab = row.prefab, Label = row.label ?? row.prefab, Tag = row.tag ?? "",
                    Count = Mathf.Max(1, row.count), MinLevel = row.minLevel,
                    Qty = qty, Left = qty, Max = row.max, Price = Price(row.hoursMin, row.hoursMax),
                });
            }

            // Possibly one named keepsake from this zone.
            if (rng.NextDouble() < cfg.namedChance)
            {
                var named = t.named.Where(n => TraderData.InZone(n.zones, zone.Name)).Select(n => new
                {
                    n, def = Loot.NamedItems.Get(n.id)
                }).Where(x => x.def != null && x.def.Tier <= Loot.LootRoller.MaxOpenTier).ToList();
                if (named.Count > 0)
                {
                    var pick = named[rng.Next(named.Count)];
                    offer.Items.Add(new LimitedItem
                    {
                        Prefab = "MMO_Named_" + pick.def.Id,
                        Label = pick.def.Name + " (" + pick.def.Rarity + ")",
                        Tag = "Named", Count = 1, Qty = 1, Left = 1, Max = 1,
                        MinLevel = Mathf.Max(1, zone.Min),
                        Price = Price(pick.n.hoursMin, pick.n.hoursMax),
                    });
                }
            }

            ScarceRow(t, offer, zone, rng, Price);
            return offer;
        }

        /// <summary>
        /// Possibly one row from a profession the trader deals in whose goods are scarce for this tier (TraderScarcity):
        /// the profession is picked by its scarcity, the good among those not already on offer, and the profession's hint
        /// becomes the offer's note.
        /// </summary>
        private static void ScarceRow(TraderDef t, LimitedOffer offer, Zones.Zone zone, System.Random rng, Func<float, float, int> price)
        {
            var cfg = TraderData.Data;
            var scarce = new List<KeyValuePair<string, float>>();
            foreach (var p in t.professions)
            {
                float w = TraderScarcity.Of(p, zone.Tier);
                if (w > 0f && GoodsOf(p, zone.Tier).Any(g => offer.Items.All(i => i.Prefab != g.prefab)))
                    scarce.Add(new KeyValuePair<string, float>(p, w));
            }
            float chance = (float)rng.NextDouble(); // drawn either way: the day's other rolls must not move with how scarce this one happened to be
            if (scarce.Count == 0 || chance >= cfg.scarceChance * scarce.Max(c => c.Value))
                return;

            double pick = rng.NextDouble() * scarce.Sum(c => c.Value);
            string prof = scarce.Last().Key;
            foreach (var c in scarce) { if (pick < c.Value) { prof = c.Key; break; } pick -= c.Value; }
            var options = GoodsOf(prof, zone.Tier).Where(g => offer.Items.All(i => i.Prefab != g.prefab)).ToList();
            var good = options[rng.Next(options.Count)];
            int qty = rng.Next(Mathf.Max(1, good.qtyMin), Mathf.Clamp(good.qtyMax, 1, 3) + 1);
            offer.Items.Add(new LimitedItem
            {
                Prefab = good.prefab, Label = good.label ?? good.prefab, Count = Mathf.Max(1, good.count),
                Qty = qty, Left = qty, Max = 1, Tag = good.kind == "gear" ? "Crafted:" + zone.Tier : "Profession",
                MinLevel = Mathf.Max(1, zone.Min), Price = price(good.hoursMin, good.hoursMax),
            });
            offer.Note = cfg.professionHints.TryGetValue(prof, out var hint) ? hint : null;
        }

        /// <summary>A profession's goods for a tier: its own rows for the tier and the consumables it makes at that tier.</summary>
        public static List<TraderGood> GoodsOf(string prof, int tier)
        {
            var list = new List<TraderGood>();
            if (TraderData.Data.professionGoods.TryGetValue(prof, out var own))
                list.AddRange(own.Where(g => tier >= g.minTier && tier <= g.maxTier));
            foreach (var c in Professions.Consumables.All)
            {
                if (c.tier != tier || c.ProfessionName != prof || c.epic) continue;
                if (c.kind == "drink") continue;
                if (list.Any(g => g.prefab == c.prefab)) continue;
                // Bandages and bombs are priced lower.
                bool small = c.kind == "bandage" || c.kind == "bomb";
                list.Add(new TraderGood
                {
                    prefab = c.prefab,
                    label = c.name + (c.amount > 1 ? $" ({c.amount})" : ""),
                    count = Mathf.Max(1, c.amount),
                    qtyMin = 1, qtyMax = 3,
                    hoursMin = small ? 0.2f : 0.3f,
                    hoursMax = small ? 0.3f : 0.4f,
                });
            }
            return list;
        }

        /// <summary>The shop asks this before a trade with a trader: the buyer must be close by.</summary>
        private static string BuyRefusal(string id, long peer)
        {
            var body = Body(id);
            var at = PeerPosition(peer);
            return body == null || at == null || Utils.DistanceXZ(body.transform.position, at.Value) > BuyRange
                ? "the trader is not here" : null;
        }

        /// <summary>A trade asked of him, whether it lands or not: his hands are on a buyer, and the walk leaves him be a while.</summary>
        private static void OnTradeAsked(string id, long peer)
        {
            var body = Body(id);
            var at = PeerPosition(peer);
            if (body != null && at != null && Utils.DistanceXZ(body.transform.position, at.Value) < BuyRange)
            {
                LiveOf(id).BusyUntil = Time.time + BusySeconds;
            }
            Send(peer);
        }

        /// <summary>The errand this visit carries, if any: one roll per visit, for the quest of the leg's next camp if it exists.</summary>
        public static string ErrandNow(TraderDef t, TraderState s)
        {
            if (s.Dead || t.errand == null) return null;
            if (Rng(t, "errand", s.Visit).NextDouble() >= TraderData.Data.errandChance) return null;
            LegCamps(t, s, out _, out string at);
            var id = TraderData.ErrandId(t.id, at);
            return Quests.QuestManager.Get(id) != null ? id : null;
        }

        // -- the snapshot --------------------------------------------------------------

        private static TraderView ViewFor(TraderDef t, string who)
        {
            var s = StateOf(t);
            var cfg = TraderData.Data;
            var v = new TraderView
            {
                Id = t.id, Name = t.name, Title = t.title, Speciality = t.speciality, Lore = t.lore,
                Alive = !s.Dead,
                Errand = ErrandNow(t, s),
                Discount = DiscountFor(s, who),
            };
            if (s.Dead && s.Revival != null)
            {
                v.Killer = s.Revival.Killer;
                v.KillerLabel = s.Revival.KillerLabel;
                v.Kills = s.Revival.Kills;
                v.KillsNeed = cfg.avengeNeed;
                v.Rite = s.Revival.Rite.Count;
                v.RiteNeed = cfg.ritualNeed;
                v.RiteDone = who != null && s.Revival.Rite.Contains(who.ToLowerInvariant());
                v.CanRite = AvengeDone(s.Revival) && OfferingsDone(t, s.Revival);
                foreach (var o in t.offerings)
                {
                    v.Offerings.Add(new TraderOfferingView
                    {
                        Prefab = o.prefab, Label = o.label ?? o.prefab, Need = o.need,
                        Given = s.Revival.Given.TryGetValue(o.prefab, out int g) ? g : 0,
                    });
                }
            }
            return v;
        }

        public static void Send(long peer)
        {
            if (ZRoutedRpc.instance == null) return;
            string who = PetServer.NameOfPeer(peer);
            var list = TraderData.Data.traders
                .Where(t => Route(t).Count >= 2)
                .Select(t => ViewFor(t, who))
                .ToList();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, JsonConvert.SerializeObject(list));
        }

        private static void SendAll()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady()) Send(peer.m_uid);
            }
            if (Player.m_localPlayer != null) Send(ZNet.GetUID());
        }

        private static void Announce(string text) { Note("announce: " + text); ZRoutedRpc.instance?.InvokeRoutedRPC(0L, AnnounceRpc, text); }
        private static void TellPeer(long peer, string text) => ZRoutedRpc.instance?.InvokeRoutedRPC(peer, TellRpc, text);

        private static void Tell(Vector3 at, float range, string text)
        {
            foreach (var peer in PeersNear(at, range)) TellPeer(peer, text);
        }

        // -- the RPCs ------------------------------------------------------------------

        private static void RPC_Request(long sender) => Send(sender);

        private static readonly MethodInfo SetPatrolAt =
            AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) });

        private static void RPC_Offer(long sender, string trader, string prefab, int count)
        {
            var who = PetServer.NameOfPeer(sender);
            int took = 0;
            string why = NearKeeper(sender) ? null : "Speak with the keeper to give offerings.";
            if (why == null) took = Give(trader, prefab, count, who, out why);
            Note($"{who}: offering {prefab} x{count} for {trader}: {took}{(why != null ? " (" + why + ")" : "")}");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellRpc,
                took > 0 ? $"offered:{prefab}:{took}" : why ?? "Nothing taken.");
            Send(sender);
        }

        private static void RPC_Rite(long sender, string trader)
        {
            var who = PetServer.NameOfPeer(sender);
            string why = NearKeeper(sender) ? Rite(trader, who) : "The rite is held at the keeper's side.";
            Note($"{who}: rite for {trader}: {why ?? "joined"}");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TellRpc, why ?? "You join the rite. The road remembers.");
            Send(sender);
        }

        // -- operator testing ------------------------------------------------------

        /// <summary>Back to nothing: every trader despawned and the state cleared, as from a fresh install.</summary>
        public static void Reset()
        {
            foreach (var t in TraderData.Data.traders) Despawn(t, LiveOf(t.id), "reset");
            _store = new Store();
            Lives.Clear();
            ClockOffset = 0L;
            Save();
        }

        /// <summary>Move a trader to a camp (and optionally a progress along her leg): settled there, ready to ride again.</summary>
        public static string Move(string id, string camp, float? progress)
        {
            var t = TraderData.Get(id);
            if (t == null) return "unknown trader";
            var s = StateOf(t);
            if (s.Dead) return "dead";
            Despawn(t, LiveOf(t.id), "moved");
            var route = Route(t);
            if (!string.IsNullOrEmpty(camp))
            {
                int i = route.IndexOf(camp);
                if (i < 0) return "not on its loop";
                s.Leg = i;
                s.Travelling = false;
                s.Visit++;
                s.VisitStart = Now;
                s.StayUntil = Now + StayMinutes(t, s.Visit) * 60L;
            }
            if (progress.HasValue)
            {
                if (!s.Travelling) StartTravel(t, s, Now);
                s.Progress = Mathf.Clamp(progress.Value, 0f, (LegOf(t, s)?.Length ?? 0f) - 1f);
                s.Segment = LegOf(t, s)?.SegmentsBy(s.Progress, Mathf.Max(50f, TraderData.Data.segmentMeters)) ?? 0;
                s.DelayUntil = 0L;
            }
            s.HiddenUntil = 0L;
            _dirty = true;
            Save(); // saved at once
            return null;
        }

        /// <summary>Put a fight on the trader right now (a way to watch the mechanic work). <c>hard</c> picks the table, as the dice would.</summary>
        public static string ForceFight(string id, bool hard)
        {
            var t = TraderData.Get(id);
            if (t == null) return "unknown trader";
            var s = StateOf(t);
            if (s.Dead) return "dead";
            var leg = LegOf(t, s);
            if (leg == null) return "no road";
            int seg = s.Segment + 1000 + UnityEngine.Random.Range(0, 100000);
            return Encounter(t, s, leg, Body(id), Now, seg, true, hard);
        }

        /// <summary>Put him down directly: despawn, death announcement, the revival opened. <c>killer</c> names what did it (a prefab); without one he falls to the first hard foe of his zone.</summary>
        public static string Kill(string id, string killer)
        {
            var t = TraderData.Get(id);
            if (t == null) return "unknown trader";
            var s = StateOf(t);
            if (s.Dead) return "already dead";
            // The same kind his own hard fights meet.
            var foe = TraderData.FoesOf(TraderRoutes.ZoneAt(Position(t, s, out _) ?? Vector3.zero).Name)
                .hard.FirstOrDefault();
            Die(t, s, killer ?? foe?.prefab ?? "Troll", killer != null ? "a " + killer.ToLowerInvariant() : foe?.label ?? "a troll");
            return null;
        }

        /// <summary>Finish a dead trader's revival outright.</summary>
        public static string ForceRevive(string id)
        {
            var t = TraderData.Get(id);
            if (t == null) return "unknown trader";
            var s = StateOf(t);
            if (!s.Dead) return "alive";
            Revive(t, s);
            return null;
        }

        /// <summary>Testing: count kills and offerings toward a revival, or join the rite as a named character.</summary>
        public static string AddProgress(string id, int kills, string prefab, int count, string rite)
        {
            var t = TraderData.Get(id);
            if (t == null) return "unknown trader";
            var s = StateOf(t);
            if (!s.Dead || s.Revival == null) return "not dead";
            if (kills > 0) Avenge(s.Revival.Killer, "tester", kills);
            if (!string.IsNullOrEmpty(prefab)) Give(id, prefab, count, "tester", out _);
            if (!string.IsNullOrEmpty(rite)) return Rite(id, rite);
            return null;
        }

        /// <summary>
        /// Each trader's exposure under the live settings: the loop's length, how long one loop takes (walking,
        /// fights and stays), loops per week, and per week the expected fights, hard fights and the chance of a death
        /// in percent. Fights fall only on the road part of the legs.
        /// </summary>
        public static object Risk()
        {
            var d = TraderData.Data;
            return TraderData.Data.traders.Where(t => Route(t).Count >= 2).Select(t =>
            {
                var route = Route(t);
                float length = 0f, road = 0f;
                for (int i = 0; i < route.Count; i++)
                {
                    var l = TraderRoutes.Get(route[i], route[(i + 1) % route.Count], t.id);
                    length += l?.Length ?? 0f;
                    road += l?.RoadLength ?? 0f;
                }
                float meetings = road / Mathf.Max(50f, d.segmentMeters) * d.encounterChance;
                float hard = meetings * d.hardShare;
                float perLoop = length / Mathf.Max(0.2f, d.speed)
                    + meetings * (1f - d.hardShare) * (d.fightMinSeconds + d.fightMaxSeconds) / 2f
                    + hard * (d.hardMinSeconds + d.hardMaxSeconds) / 2f
                    + route.Count * (t.stayMin + t.stayMax) / 2f * 60f;
                float perWeek = 604800f / Mathf.Max(60f, perLoop);
                float dieHard = 1f - Mathf.Pow(1f - d.deathOnHard * t.deathScale, hard);
                return new
                {
                    t.id,
                    length = Mathf.Round(length),
                    hours = Mathf.Round(perLoop / 360f) / 10f,
                    trips = Mathf.Round(perWeek * 10f) / 10f,
                    meetings = Mathf.Round(meetings * perWeek * 10f) / 10f,
                    hard = Mathf.Round(hard * perWeek * 10f) / 10f,
                    deaths = Mathf.Round((1f - Mathf.Pow(1f - dieHard, perWeek)) * 1000f) / 10f,
                };
            }).ToArray();
        }

        /// <summary>
        /// The traders in full (or one): where the abstract walk has them, their body and guards if any, the current
        /// offer, the revival and the thanks, with the last lines of the diagnostic log.
        /// </summary>
        public static object Describe(string only)
        {
            var cfg = TraderData.Data;
            return new
            {
                enabled = On,
                config = Enabled?.Value ?? true,
                now = Now,
                clockOffset = ClockOffset,
                traderFile = TraderData.LoadedFrom,
                prefabs = TraderPrefabs.Registered.ToArray(),
                wrongZone = TraderPrefabs.Problems.ToArray(),
                hoverCells = HeldZones.Count,
                held = TraderUnit.Count,
                traders = cfg.traders.Where(t => only == null || t.id == only).Select(t =>
                {
                    var s = StateOf(t);
                    var live = LiveOf(t.id);
                    LegCamps(t, s, out string at, out string next);
                    var p = Position(t, s, out bool sea);
                    var leg = LegOf(t, s);
                    var body = Body(t.id);
                    var offer = s.Dead ? null : OfferNow(t.id);
                    return new
                    {
                        id = t.id, name = t.name,
                        route = Route(t).ToArray(), dead = s.Dead,
                        travelling = s.Travelling, camp = at, nextCamp = next,
                        visit = s.Visit, leg = s.Leg, progress = Mathf.Round(s.Progress),
                        legLength = leg != null ? Mathf.Round(leg.Length) : 0f,
                        seaPoints = leg?.SeaPoints ?? 0, segment = s.Segment,
                        stayLeft = s.Travelling ? 0 : Math.Max(0L, s.StayUntil - Now),
                        delayLeft = Math.Max(0L, s.DelayUntil - Now),
                        hiddenLeft = Math.Max(0L, s.HiddenUntil - Now),
                        x = p != null ? Mathf.Round(p.Value.x) : 0f, z = p != null ? Mathf.Round(p.Value.z) : 0f,
                        sea, matched = body != null,
                        body = live.Body.ToString(),
                        health = body != null ? Mathf.Round(body.GetHealth()) : 0f,
                        maxHealth = body != null ? Mathf.Round(body.GetMaxHealth()) : 0f,
                        bodyX = body != null ? Mathf.Round(body.transform.position.x) : 0f,
                        bodyZ = body != null ? Mathf.Round(body.transform.position.z) : 0f,
                        owner = body != null ? body.GetComponent<ZNetView>().GetZDO().GetOwner() : 0L,
                        bodyAt = body != null ? P3(body.transform.position) : null,
                        bodyGround = body != null ? GroundAt(body.transform.position) : null,
                        market = s.Travelling || at == null ? null : MarketView(TraderRoutes.MarketOf(at, t.id)), // the stall he claims today, if he is at a camp
                        escorts = live.Escorts.Select(Find).Where(e => e != null)
                            .Select(e => new { at = P3(e.transform.position), ground = GroundAt(e.transform.position) }).ToArray(),
                        escortsSpawned = live.Escorts.Count(id => Find(id) != null),
                        bodies = TraderUnit.All.Count(u => u.Trader == t.id && !u.Escort && u.Body != null && !u.Body.IsDead()),
                        inFight = body != null && Fighting(live), fightOpen = live.InFight, busy = Time.time < live.BusyUntil,
                        fights = s.Fights, hardFights = s.HardFights, realFights = s.RealFights,
                        escapes = s.Escapes, deaths = s.Deaths, revivals = s.Revivals, killedBy = s.KilledBy,
                        errand = ErrandNow(t, s),
                        offer = offer == null ? null : new
                        {
                            id = offer.Id, end = offer.End, note = offer.Note,
                            items = offer.Items.Select(i => new { i.Prefab, i.Label, i.Tag, i.Count, i.Qty, i.Left, i.Price, i.Max, i.MinLevel }).ToArray(),
                        },
                        revival = s.Revival == null ? null : new
                        {
                            killer = s.Revival.Killer, killerLabel = s.Revival.KillerLabel,
                            kills = s.Revival.Kills, killsNeed = cfg.avengeNeed,
                            given = s.Revival.Given, rite = s.Revival.Rite.ToArray(), riteNeed = cfg.ritualNeed,
                            helpers = s.Revival.Helpers.Count, avenged = AvengeDone(s.Revival), offeringsDone = OfferingsDone(t, s.Revival),
                        },
                        thanks = s.Thanks.Where(kv => kv.Value.Until > Now).ToDictionary(kv => kv.Key, kv => kv.Value.Pct),
                    };
                }).ToArray(),
                log = Log.Skip(Math.Max(0, Log.Count - 40)).ToArray(),
            };
        }

        /// <summary>A position as x, y, z rounded to centimetres.</summary>
        private static float[] P3(Vector3 p) =>
            new[] { Mathf.Round(p.x * 100f) / 100f, Mathf.Round(p.y * 100f) / 100f, Mathf.Round(p.z * 100f) / 100f };

        /// <summary>The ground height under a point, where the terrain is loaded.</summary>
        private static float? GroundAt(Vector3 p) =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h) ? Mathf.Round(h * 100f) / 100f : (float?)null;

        /// <summary>The stall he claims today: where he stands, which way he faces, and the guards' corners.</summary>
        private static object MarketView(TraderRoutes.Market m) => m == null ? null : new
        {
            camp = m.Camp, at = P3(m.Pos), facing = Mathf.Round(m.Facing), planned = m.Planned,
            guards = m.Guards.Select(P3).ToArray(),
            stall = TraderRoutes.CampGeometry(m.Camp),
        };

        /// <summary>Drops the planned offer, so the next asking plans it afresh.</summary>
        public static void Reroll(string id)
        {
            if (Lives.TryGetValue(id, out var live)) { live.Offer = null; live.OfferKey = null; }
        }

        /// <summary>Plans the offers of many visits without touching a live record: item counts, rates and slots.</summary>
        public static object Preview(string id, string camp, int visits)
        {
            var t = TraderData.Get(id);
            if (t == null) return null;
            camp = camp ?? Route(t).FirstOrDefault();
            var counts = new List<int>();
            int eligible = 0, named = 0;
            var slots = new Dictionary<string, int>();
            int weightMax = 0;
            for (int n = 1; n <= Mathf.Clamp(visits, 1, 2000); n++)
            {
                var s = new TraderState { Id = t.id, Visit = 100000 + n, VisitStart = Now };
                var offer = Plan(t, s, camp);
                counts.Add(offer.Items.Count);
                if (offer.Note != null)
                {
                    eligible++;
                }
                foreach (var item in offer.Items)
                {
                    weightMax = Math.Max(weightMax, item.Qty);
                    if (item.Tag == "Named") named++;
                    string slot = (item.Tag ?? "").StartsWith("Crafted", StringComparison.Ordinal) ? "Crafted" : item.Tag ?? "";
                    slots[slot] = (slots.TryGetValue(slot, out int c) ? c : 0) + 1;
                }
            }
            return new
            {
                trader = id, camp, zone = TraderData.ZoneOfCamp(camp)?.Name,
                visits = counts.Count,
                itemsMin = counts.Min(), itemsMax = counts.Max(),
                itemsMean = Mathf.Round(counts.Average(x => (float)x) * 100f) / 100f,
                scarceRate = Mathf.Round(eligible * 1000f / counts.Count) / 1000f,
                namedRate = Mathf.Round(named * 1000f / counts.Count) / 1000f,
                qtyMax = weightMax,
                slots,
                mult = t.professions.ToDictionary(p => p, p => TraderScarcity.Of(p, TraderData.ZoneOfCamp(camp)?.Tier ?? 0)),
            };
        }

        /// <summary>Each leg of the loop with its points, for checking the roads.</summary>
        public static object RouteOf(string id)
        {
            var t = TraderData.Get(id);
            if (t == null) return null;
            var route = Route(t);
            return route.Select((c, i) =>
            {
                var leg = TraderRoutes.Get(c, route[(i + 1) % route.Count], t.id);
                return new
                {
                    from = c,
                    to = route[(i + 1) % route.Count],
                    length = leg != null ? Mathf.Round(leg.Length) : 0f,
                    points = leg?.Points.Count ?? 0,
                    sea = leg?.SeaPoints ?? 0,
                    roadStart = leg != null ? Mathf.Round(leg.RoadStart) : 0f,
                    roadEnd = leg != null ? Mathf.Round(leg.RoadEnd) : 0f,
                    path = leg == null
                        ? Array.Empty<float[]>()
                        : leg.Points.Select((p, idx) => new float[] { Mathf.Round(p.x), Mathf.Round(p.z), Mathf.Round(p.y * 10f) / 10f, leg.Sea[idx] ? 1f : 0f }).ToArray(),
                };
            }).ToArray();
        }
    }
}
