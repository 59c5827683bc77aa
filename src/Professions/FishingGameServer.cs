/*
 * Runs the server half of the fishing bar game. A client asks to start with the fish it hooked,
 * RPC_Start checks that request through Start and answers with the game's parameters, and RPC_End
 * later checks the recorded inputs through End, which replays them with FishingGameSim and, on a
 * real catch, goes through Grant and ExtrasFor to give bonuses, rare fish and chests by mail. Open
 * holds one live session per sender between those two calls. LastEnd, the per-name Hourly windows,
 * LastTrace and Granted carry the pacing, caps and duplicate checks across sessions. Tick must run
 * on the server to register the handlers and sweep stale state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Server;
using ValheimMMO.Social;

namespace ValheimMMO.Professions
{
    /// <summary>
    /// The server side of the fishing bar game.
    ///
    /// Nothing here trusts the client. The client sends a couple of small
    /// packages - what it caught, where, and which inputs it made while
    /// playing - and the server decides what that was worth, by running the
    /// same simulation (FishingGameSim) with the same numbers and the same
    /// seed. A recording that is impossible (too fast, an input during a
    /// fight that did not last that long, or a catch in fewer steps than
    /// the fastest one can win in) is refused.
    /// </summary>
    public static class FishingGameServer
    {
        /// <summary>
        /// Name of the client's request to start a game, answered on StartRpc.
        /// </summary>
        public const string StartReqRpc = "ValheimMMO_FishGameReq";
        public const string StartRpc = "ValheimMMO_FishGameStart";
        /// <summary>
        /// Name of the client's report of a finished or aborted game, answered on ResultRpc.
        /// </summary>
        public const string EndRpc = "ValheimMMO_FishGameEnd";
        public const string ResultRpc = "ValheimMMO_FishGameResult";

        /// <summary>How far from the catch you can be when you pull it in.</summary>
        public const float MaxCatchDistance = 60f;
        /// <summary>Between one finished fish and the next, at least.</summary>
        public const float MinSecondsBetween = 3f;
        /// <summary>Allow for the client clock being a little slow.</summary>
        public const float ClockSlack = 1.5f;
        /// <summary>Extra time before a session that never finishes is dropped.</summary>
        public const float StartSlack = 12f;
        /// <summary>A perfect catch, on top of the level gain.</summary>
        public const float PerfectXpFactor = 1f;
        public const float LunkerWeightMin = 1.5f;
        public const float LunkerWeightMax = 2.1f;
        /// <summary>A sunken chest is only found this close to your own level.</summary>
        public const float TreasureMaxLevelAbove = 5f;
        /// <summary>
        /// RPC_End refuses a report with more toggles than this before reading any of them.
        /// </summary>
        public const int MaxToggles = 400;
        /// <summary>A classic catch (bar game off) must still be played this long.</summary>
        public const float ClassicMinSeconds = 3f;

        /// <summary>
        /// One open game, made by Start and taken out of Open by End or by the Tick sweep. P holds
        /// the numbers the replay uses, so it must be the same object the client was sent.
        /// </summary>
        public class Session
        {
            public long Id;
            /// <summary>
            /// Routed peer id of the fisher, and the key of this session in Open.
            /// </summary>
            public long Sender;
            public string Name;
            public string Prefab;
            public string Zone;
            public ZDOID Fish;
            public int Quality;
            public int Level;
            public bool Knows;
            /// <summary>
            /// Set equal to Knows when the session is made.
            /// </summary>
            public bool Profession;
            public bool Classic;
            public float Skill;
            public float StartedAt;
            public FishingGameSim.Params P;
        }
        /// <summary>
        /// At most one session per sender: a new Start replaces it, and every End that matches
        /// removes it.
        /// </summary>
        private static readonly Dictionary<long, Session> Open = new Dictionary<long, Session>();
        /// <summary>
        /// Time of each sender's last ended or aborted session, read by Start to keep
        /// MinSecondsBetween.
        /// </summary>
        private static readonly Dictionary<long, float> LastEnd = new Dictionary<long, float>();

        /// <summary>Per hour, not per character's session: relogging gets no extra catches.</summary>
        private class Hourly
        {
            /// <summary>
            /// Start of this hour window, in realtimeSinceStartup seconds; the window is fixed, not
            /// sliding.
            /// </summary>
            public float Since;
            public int Sessions, Perfects, Treasures, Lunkers, Rares;
        }
        private static readonly Dictionary<string, Hourly> Hours = new Dictionary<string, Hourly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The last input record per player: the same one twice is refused.</summary>
        private static readonly Dictionary<string, int> LastTrace = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Every fish object that has been counted, until it is removed.</summary>
        private static readonly HashSet<ZDOID> Granted = new HashSet<ZDOID>();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Newest entries are at the end; Note keeps at most 100.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// Running totals shown by State and zeroed by Reset; an "off" refusal is not counted.
        /// </summary>
        public static int Started, Caught, Escaped, Refused;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> SessionsPerHour, PerfectsPerHour, TreasuresPerHour, LunkersPerHour, RaresPerHour;
        internal static ConfigEntry<float> LunkerBase, LunkerPerSkill;

        /// <summary>
        /// Registers the server settings. Until this runs, every limit below falls back to the
        /// number written at its use.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enabled = ServerConfig.Bind(config, "Fishing", "MinigameEnabled", true,
                "The fishing bar game: a hooked fish is played on a bar, the server checks the result and grants the catch and its rewards. Off: Valheim's own reeling");
            SessionsPerHour = ServerConfig.Bind(config, "Fishing", "MinigameSessionsPerHour", 150, "Most bar-game fish one player can start in an hour (normal fishing is well under this)");
            PerfectsPerHour = ServerConfig.Bind(config, "Fishing", "PerfectBonusesPerHour", 30, "Most perfect-catch bonuses (extra skill, +1 quality) one player gets in an hour");
            TreasuresPerHour = ServerConfig.Bind(config, "Fishing", "TreasuresPerHour", 8, "Most sunken chests and snagged junk one player gets in an hour");
            LunkersPerHour = ServerConfig.Bind(config, "Fishing", "LunkersPerHour", 6, "Most lunker fish one player can start in an hour");
            RaresPerHour = ServerConfig.Bind(config, "Fishing", "RareFishPerHour", 10, "Most rare fish one player gets in an hour");
            LunkerBase = ServerConfig.Bind(config, "Fishing", "LunkerChance", 0.02f, "Chance a hooked fish is a lunker (a bigger, wilder fish) for someone who knows Fishing, at skill 0");
            LunkerPerSkill = ServerConfig.Bind(config, "Fishing", "LunkerChancePerSkill", 0.06f, "Extra lunker chance at skill 100 (grows with skill)");
        }

        /// <summary>
        /// The game counts as on while the setting is not yet bound.
        /// </summary>
        public static bool On { get { return Enabled == null || Enabled.Value; } }

        private static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 100) Log.RemoveAt(0);
        }

        /// <summary>Server thread only.</summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Needs to be called repeatedly on the server. When the network is gone it forgets the
        /// registration and the session state, but keeps Hours and LastTrace. The handlers are
        /// registered again whenever the routed RPC instance is a new one.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { _registeredOn = null; Open.Clear(); LastEnd.Clear(); Granted.Clear(); }
                return;
            }
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(StartReqRpc, RPC_Start);
                _registeredOn.Register<ZPackage>(EndRpc, RPC_End);
            }
            // Sweeps at most every 10 seconds of game time, while sessions are timed in real
            // seconds.
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + 10f;
            float now = Time.realtimeSinceStartup;
            // A session is dropped once it is older than its longest fight plus 32 seconds, for
            // example MaxTicks 3000 at 0.02 s per step gives 60 + 12 + 20 = 92 s, or once its
            // sender is no longer a peer. The host itself has no peer, so it is kept.
            foreach (long sender in Open.Where(kv => now - kv.Value.StartedAt > kv.Value.P.MaxTicks * 0.02f + StartSlack + 20f
                || (ZNet.instance.GetPeer(kv.Value.Sender) == null && kv.Value.Sender != ZNet.GetUID())).Select(kv => kv.Key).ToList())
            {
                Note(Open[sender].Name + ": session dropped (left or never finished)");
                Open.Remove(sender);
            }
            // Past 5000 ids the set is emptied as a whole.
            if (Granted.Count > 5000) Granted.Clear();
            // Stale windows are only purged when there are more than 500 names.
            if (Hours.Count > 500) foreach (string n in Hours.Where(kv => now - kv.Value.Since > 3600f).Select(kv => kv.Key).ToList()) Hours.Remove(n);
        }
        private static float _nextSweep;

        /// <summary>
        /// Returns the player's current window, opening a fresh one with zero counts when none
        /// exists or the old one is over an hour old.
        /// </summary>
        private static Hourly HourOf(string name)
        {
            float t = Time.realtimeSinceStartup;
            Hourly h;
            if (!Hours.TryGetValue(name, out h) || t - h.Since > 3600f) Hours[name] = h = new Hourly { Since = t };
            return h;
        }
        /// <summary>
        /// Gives the live counts and age of a player's window, or null when there is none or it has
        /// expired, in the shape ImportHour reads.
        /// </summary>
        public static JObject ExportHour(string name)
        {
            Hourly h;
            if (!Hours.TryGetValue(name, out h) || Time.realtimeSinceStartup - h.Since > 3600f) return null;
            return new JObject { ["age"] = Time.realtimeSinceStartup - h.Since, ["sessions"] = h.Sessions,
                ["perfects"] = h.Perfects, ["treasures"] = h.Treasures, ["lunkers"] = h.Lunkers, ["rares"] = h.Rares };
        }
        /// <summary>
        /// Restores a window, back-dating Since by the given age so it ends when it would have. A
        /// missing age counts as 0, and an age over an hour is ignored. With merge and a live local
        /// window, each counter takes the larger of the two; otherwise the imported counts replace
        /// it.
        /// </summary>
        public static void ImportHour(string name, JObject j, bool merge)
        {
            if (string.IsNullOrEmpty(name) || j == null) return;
            float age = (float?)j["age"] ?? 0f;
            if (age > 3600f) return;
            Hourly o; Hours.TryGetValue(name, out o);
            bool live = merge && o != null && Time.realtimeSinceStartup - o.Since <= 3600f;
            var h = new Hourly { Since = Time.realtimeSinceStartup - age };
            h.Sessions = Math.Max((int?)j["sessions"] ?? 0, live ? o.Sessions : 0);
            h.Perfects = Math.Max((int?)j["perfects"] ?? 0, live ? o.Perfects : 0);
            h.Treasures = Math.Max((int?)j["treasures"] ?? 0, live ? o.Treasures : 0);
            h.Lunkers = Math.Max((int?)j["lunkers"] ?? 0, live ? o.Lunkers : 0);
            h.Rares = Math.Max((int?)j["rares"] ?? 0, live ? o.Rares : 0);
            Hours[name] = h;
        }
        public static void ForgetHour(string name) { Hours.Remove(name); }
        /// <summary>
        /// Unlike ExportHour, this opens a new window when none is live, so it never returns
        /// nothing.
        /// </summary>
        public static object HourState(string name)
        {
            Hourly h = HourOf(name);
            return new { sessions = h.Sessions, perfects = h.Perfects, treasures = h.Treasures,
                lunkers = h.Lunkers, rares = h.Rares, age = Time.realtimeSinceStartup - h.Since };
        }

        /// <summary>A test seam: levels and skill for fake peers, without a save.</summary>
        public static readonly Dictionary<string, float> TestSkill = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only read by NameOf while TestBridge is enabled.
        /// </summary>
        public static readonly Dictionary<long, string> TestNames = new Dictionary<long, string>();

        /// <summary>
        /// Looks up whether the player knows Fishing, their skill and their level, starting from
        /// knows false, skill 0 and level 1. A test skill wins, with a negative value meaning the
        /// player does not know Fishing, and the level is then fixed at 60. The host is read from
        /// the local player and anyone else from their save summary. Without a summary the defaults
        /// stay.
        /// </summary>
        private static void Profile(long sender, string name, out bool knows, out float skill, out int level)
        {
            knows = false; skill = 0f; level = 1;
            float t;
            if (TestSkill.TryGetValue(name, out t)) { knows = t >= 0f; skill = Mathf.Max(0f, t); level = 60; return; }
            if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
            {
                knows = Fishing.Knows(Player.m_localPlayer);
                skill = Fishing.Skill(Player.m_localPlayer);
                level = ProgressionGuard.LevelOf(Player.m_localPlayer);
                return;
            }
            SaveSummary s = CharacterServer.SummaryOf(name);
            if (s == null) return;
            level = Mathf.Max(1, s.Level);
            knows = s.Custom.ContainsKey("ValheimMMO.Fishing");
            skill = Mathf.Clamp(ProfessionRanks.SkillOf(s.Custom, "Fishing"), 0f, ProfessionData.MaxSkill);
        }

        /// <summary>
        /// Who is fishing.
        /// </summary>
        private static string NameOf(long sender)
        {
            string n;
            // Outside automation the name comes from the character bound to the connection, then
            // from the player list; null or empty makes Start refuse.
            if (TestBridge.Enabled && TestNames.TryGetValue(sender, out n)) return n;
            string byConnection = CharacterServer.CharacterOf(sender);
            return byConnection ?? ServerPlayers.NameOf(sender);
        }

        /// <summary>
        /// Vector3.zero means the position is unknown, and Start then skips the distance check.
        /// </summary>
        private static Vector3 PositionOf(long sender)
        {
            if (sender == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null ? peer.m_refPos : Vector3.zero;
        }

        /// <summary>How fast a fish fights that the client may not dispute.</summary>
        public static float DifficultyOf(string prefab, Fishing.ZoneDef zone, bool rare)
        {
            float tier = zone != null ? zone.tier : 1f;
            return Mathf.Clamp(0.08f + 0.115f * tier + (rare ? 0.12f : 0f)
                + ((prefab ?? "").GetStableHashCode() & 255) / 255f * 0.12f - 0.06f, 0.05f, 0.9f);
        }

        private static void Reply(long sender, ZPackage pkg, string rpc)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, rpc, pkg);
        }
        /// <summary>
        /// Answers on StartRpc with id -1 when the game is off, so the client can fall back to
        /// normal reeling, and with id 0 otherwise. Real sessions never have id 0.
        /// </summary>
        private static void Refuse(long sender, string why)
        {
            if (why != "off") Refused++;
            var pkg = new ZPackage();
            pkg.Write(why == "off" ? -1L : 0L);
            pkg.Write(why);
            Reply(sender, pkg, StartRpc);
        }

        /// <summary>
        /// The client writes the prefab, quality, fish object id and a classic flag (1 means
        /// classic) in this order.
        /// </summary>
        private static void RPC_Start(long sender, ZPackage pkg)
        {
            string prefab = pkg.ReadString();
            int quality = pkg.ReadInt();
            ZDOID fish = pkg.ReadZDOID();
            bool classic = pkg.ReadInt() == 1;
            Session s;
            string why;
            Start(sender, prefab, quality, fish, classic, out s, out why);
            if (s == null) { Refuse(sender, why); return; }
            Reply(sender, Describe(s), StartRpc);
        }
        /// <summary>
        /// The client must read these values in exactly this order. The empty string sits in the
        /// slot after the id, and the seed goes out as an int carrying the same bits as the uint.
        /// </summary>
        private static ZPackage Describe(Session s)
        {
            var pkg = new ZPackage();
            FishingGameSim.Params p = s.P;
            pkg.Write(s.Id); pkg.Write("");
            pkg.Write((int)p.Seed); pkg.Write(p.Difficulty);
            pkg.Write(p.FishSpeed); pkg.Write(p.DartChance); pkg.Write(p.DartSize);
            pkg.Write(p.Drift); pkg.Write(p.Retarget); pkg.Write(p.BarSize);
            pkg.Write(p.FillSeconds); pkg.Write(p.DrainSeconds);
            pkg.Write(p.MaxTicks); pkg.Write(p.Lunker);
            pkg.Write(s.Knows); pkg.Write(s.Prefab);
            return pkg;
        }

        /// <summary>Public for the test bridge. Reports whether, and why not.</summary>
        public static Session Start(long sender, string prefab, int quality, ZDOID fish, bool classic,
            out Session session, out string why)
        {
            session = null; why = null;
            string name = NameOf(sender);
            if (string.IsNullOrEmpty(name)) { why = "unknown player"; return null; }
            if (!On) { why = "off"; return null; }
            float now = Time.realtimeSinceStartup;

            // Dropping the old session first means it can no longer be ended, and a new start
            // never waits on an unfinished one.
            if (Open.ContainsKey(sender)) { Note(name + ": an unfinished session was dropped for a new one"); Open.Remove(sender); }
            float last;
            // Pacing is measured from the last end or abort, not from the last start.
            if (LastEnd.TryGetValue(sender, out last) && now - last < MinSecondsBetween) { Note(name + ": refused, too soon after the last fish"); why = "too soon"; return null; }
            Hourly h = HourOf(name);
            // Counts sessions started, whether or not they end in a catch.
            if (h.Sessions >= (SessionsPerHour?.Value ?? 150)) { Note(name + ": refused, hourly session cap"); why = "you have fished a lot this hour; rest a while"; return null; }

            ZDO fishZdo = fish.IsNone() ? null : ZDOMan.instance.GetZDO(fish);
            Vector3 place;
            if (fishZdo == null)
            {
                // Outside automation the object has to be real. Fake peers have
                // no server objects, so the test suite places them.
                if (!TestBridge.Enabled)
                {
                    Note(name + ": refused " + prefab + ", the server cannot see that fish");
                    why = "the fish is not there"; return null;
                }
                place = PositionOf(sender);
            }
            else
            {
                // A fish already granted here or already counted by the contest cannot be played
                // again.
                if (Granted.Contains(fish) || FishingContest.WasCounted(fish))
                { Note(name + ": refused " + prefab + ", that fish was already caught"); why = "already caught"; return null; }
                if (fishZdo.GetPrefab() != (prefab ?? "").GetStableHashCode())
                { Note(name + ": refused " + prefab + ", the object is something else"); why = "not that fish"; return null; }
                place = fishZdo.GetPosition();
                Vector3 at = PositionOf(sender);
                // Distance is measured flat, ignoring height.
                if (at != Vector3.zero && Utils.DistanceXZ(at, place) > MaxCatchDistance)
                { Note(name + ": refused " + prefab + ", too far"); why = "too far"; return null; }
                // The quality stored on the fish object overrides what the client sent.
                quality = fishZdo.GetInt(ZDOVars.s_quality, quality);
            }

            bool knows; float skill; int level;
            Profile(sender, name, out knows, out skill, out level);
            Fishing.SpeciesDef species = Fishing.SpeciesOf(prefab);
            // The species' own zone is preferred; the zone at the fish's place is the fallback.
            Fishing.ZoneDef zone = species != null ? (Fishing.ZoneNamed(species.zone) ?? Fishing.ZoneAt(place)) : Fishing.ZoneAt(place);
            bool lunker = false;
            // Lunkers are rolled only for bar games by someone who knows Fishing on a known
            // species, and count against the hourly cap as soon as they are rolled, even if the
            // fish then escapes.
            if (!classic && knows && species != null && h.Lunkers < (LunkersPerHour?.Value ?? 6))
            {
                // Base chance plus the per-skill chance scaled by ProfessionData.Unit of the
                // skill.
                float chance = (LunkerBase?.Value ?? 0.02f) + (LunkerPerSkill?.Value ?? 0.06f) * ProfessionData.Unit(skill);
                lunker = Rng.NextDouble() < chance;
                if (lunker) h.Lunkers++;
            }
            // The seed and the difficulty are fixed here and sent to the client, so that End can
            // replay the same fight. Rarity is not part of this difficulty.
            FishingGameSim.Params p = FishingGameSim.Make(
                (uint)(Rng.Next(1, int.MaxValue) ^ (Rng.Next() << 1)),
                DifficultyOf(prefab, zone, false), skill, knows, lunker);

            // Mixes two random ints with the start counter in the high bits; 0 is replaced by 1
            // because 0 is the refusal id.
            session = new Session { Id = (((long)Rng.Next()) << 31) ^ Rng.Next() ^ ((long)Started << 50),
                Sender = sender, Name = name, Prefab = prefab, Fish = fish, Quality = quality,
                Level = level, Knows = knows, Profession = knows, Classic = classic,
                Skill = skill, StartedAt = now, P = p, Zone = zone != null ? zone.zone : null };
            if (session.Id == 0) session.Id = 1;
            Open[sender] = session;
            h.Sessions++;
            Started++;
            Note(name + ": session " + session.Id + " " + prefab + (classic ? " classic" : " d" + p.Difficulty.ToString("0.00")) + " skill " + skill.ToString("0") + (lunker ? " LUNKER" : ""));
            return session;
        }

        /// <summary>
        /// Reads the id, the tick count, the toggle count and then that many toggle ticks. A
        /// negative tick count is an abort. It only closes the session when the id matches, and it
        /// still sets the pacing time.
        /// </summary>
        private static void RPC_End(long sender, ZPackage pkg)
        {
            long id = pkg.ReadLong();
            int ticks = pkg.ReadInt();
            int n = pkg.ReadInt();
            if (ticks < 0) { Session s0; if (Open.TryGetValue(sender, out s0) && s0.Id == id) { Open.Remove(sender); LastEnd[sender] = Time.realtimeSinceStartup; Note(NameOf(sender) + ": session " + id + " aborted"); } return; }
            // A bad toggle count closes the sender's session whatever its id, and no reply is
            // sent.
            if (n < 0 || n > MaxToggles) { Note(NameOf(sender) + ": refused an end with " + n + " toggles"); Open.Remove(sender); Refused++; return; }
            var toggles = new List<int>(n);
            for (int i = 0; i < n; i++) toggles.Add(pkg.ReadInt());
            // The result reply always goes out. A second message carries the weight and note only
            // when one of them is set.
            Result r = End(sender, id, ticks, toggles);
            var reply = new ZPackage();
            reply.Write(r.Id); reply.Write((int)r.Outcome);
            reply.Write(r.Perfect); reply.Write(r.Quality); reply.Write(r.Weight);
            reply.Write(r.SkillBonus); reply.Write(r.Lunker); reply.Write(r.Note ?? "");
            Reply(sender, reply, ResultRpc);
            if (r.Weight > 0f || !string.IsNullOrEmpty(r.Note))
            {
                var tell = new ZPackage();
                tell.Write(r.Prefab ?? "");
                tell.Write(r.Weight);
                tell.Write(r.Note ?? "");
                Reply(sender, tell, "ValheimMMO_FishWeight");
            }
        }

        public enum Verdict { Refused, Escaped, Caught }

        /// <summary>
        /// Outcome stays Refused unless End or Grant changes it. Weight is -1 from Grant when the
        /// player does not know Fishing, and 0 from EndClassic in that case.
        /// </summary>
        public class Result
        {
            public long Id;
            public Verdict Outcome = Verdict.Refused;
            public bool Perfect, Lunker;
            public string Prefab;
            public int Quality;
            public float Weight;
            public float SkillBonus;
            public string Note, Extra;
        }

        /// <summary>Public for the test bridge.</summary>
        public static Result End(long sender, long id, int ticks, List<int> toggles)
        {
            var r = new Result { Id = id };
            string name = NameOf(sender);
            Session s;
            if (!Open.TryGetValue(sender, out s) || s.Id != id)
            { Note(name + ": refused an end for session " + id + " (none open or not theirs)"); Refused++; r.Note = "That catch was not valid."; return r; }
            Open.Remove(sender);
            r.Prefab = s.Prefab;
            float now = Time.realtimeSinceStartup;
            LastEnd[sender] = now;
            // Checked again because the fish can be caught by another route while this game runs.
            if (!s.Fish.IsNone() && (Granted.Contains(s.Fish) || FishingContest.WasCounted(s.Fish)))
            { Note(name + ": refused " + s.Prefab + ", that fish was already caught"); Refused++; r.Note = "That catch was not valid."; return r; }
            float elapsed = now - s.StartedAt;
            // Each step of the recording is 0.02 seconds, so 1500 ticks is 30 s of play.
            float played = ticks * 0.02f;

            if (s.Classic) return EndClassic(sender, name, s, elapsed, r);

            // The record must end within the session's step limit plus one. Its toggles must be
            // strictly increasing and lie in 1..ticks. For example, [10, 40, 40] fails on the
            // repeat.
            bool shape = ticks > 0 && ticks <= s.P.MaxTicks + 1;
            for (int i = 0; shape && i < toggles.Count; i++)
                if (toggles[i] < 1 || toggles[i] > ticks || (i > 0 && toggles[i] <= toggles[i - 1])) shape = false;
            if (!shape) { Note(name + ": refused, the record is impossible"); Refused++; r.Note = "That catch was not valid."; return r; }
            // The whole fight is at least the play itself; less than that played
            // away cannot have happened.
            if (played > elapsed + ClockSlack)
            { Note(name + ": refused, played " + played.ToString("0.0") + "s in " + elapsed.ToString("0.0") + "s (sped up)"); Refused++; r.Note = "That catch was not valid."; return r; }

            // The server's own replay decides the outcome; the client's claimed result is never
            // read.
            FishingGameSim.State sim = FishingGameSim.Replay(s.P, toggles, ticks);
            if (sim.Result != FishingGameSim.Outcome.Caught)
            {
                // An escape is not counted as refused and grants nothing.
                Escaped++;
                r.Outcome = Verdict.Escaped;
                Note(name + ": " + s.Prefab + " got away (replay " + sim.Result + ", " + ticks + " steps)");
                return r;
            }
            // The fastest possible catch is checked both in steps and in real time, allowing for
            // ClockSlack.
            if (sim.Tick < s.P.MinCatchTicks || elapsed < s.P.MinCatchTicks * 0.02f - ClockSlack)
            { Note(name + ": refused, a catch in " + sim.Tick + " steps (fastest " + s.P.MinCatchTicks + ")"); Refused++; r.Note = "That catch was not valid."; return r; }
            // At least one input per 3 seconds of fight, and never fewer than 3. For example, 1200
            // ticks is 24 s, which needs 8 toggles, while 300 ticks is 6 s, which still needs 3.
            int minToggles = Mathf.Max(3, Mathf.FloorToInt(sim.Tick * 0.02f / 3f));
            int trace = HashOf(toggles);
            int last;
            LastTrace.TryGetValue(name, out last);
            // Stored before the test, so even a refused record becomes the one the next catch is
            // compared with. The comparison is per character name, not per connection.
            LastTrace[name] = trace;
            if (toggles.Count < minToggles || last == trace)
            { Note(name + ": refused, " + toggles.Count + " inputs for " + (sim.Tick * 0.02f).ToString("0") + "s" + (last == trace ? " (same record as last time)" : "")); Refused++; r.Note = "That catch was not valid."; return r; }
            Caught++; Grant(sender, name, s, sim, r);
            return r;
        }

        /// <summary>
        /// A classic catch has no recording to replay. Only its time since the hook is checked, it
        /// gets no perfect or extras, and its weight comes from the contest only for someone who
        /// knows Fishing.
        /// </summary>
        private static Result EndClassic(long sender, string name, Session s, float elapsed, Result r)
        {
            if (elapsed < ClassicMinSeconds)
            { Note(name + ": refused a classic catch " + elapsed.ToString("0.0") + "s after the hook"); Refused++; r.Note = "That was too quick to be a catch."; return r; }
            Caught++;
            r.Outcome = Verdict.Caught;
            r.Quality = s.Quality;
            if (!s.Fish.IsNone()) Granted.Add(s.Fish);
            if (s.Knows) r.Note = FishingContest.CatchChecked(sender, name, s.Prefab, s.Quality, s.Fish, false, out r.Weight);
            Note(name + ": caught " + s.Prefab + " classic " + r.Weight.ToString("0.00") + " kg");
            return r;
        }

        /// <summary>
        /// An order-sensitive combination of the toggle ticks, used only to spot the same record
        /// twice in a row.
        /// </summary>
        private static int HashOf(List<int> toggles)
        {
            int h = 17;
            foreach (int t in toggles) h = h * 31 + t;
            return h;
        }

        /// <summary>
        /// Marks the fish as granted and fills in the result. The perfect bonus (a skill gain and
        /// +1 quality up to the item's maximum) and the extras only go to someone who knows
        /// Fishing. A perfect over the hourly cap is reported as not perfect.
        /// </summary>
        private static void Grant(long sender, string name, Session s, FishingGameSim.State sim, Result r)
        {
            Hourly h = HourOf(name);
            r.Outcome = Verdict.Caught;
            r.Lunker = s.P.Lunker;
            r.Perfect = sim.Perfect;
            if (!s.Fish.IsNone()) Granted.Add(s.Fish);
            float skill = s.Skill;
            int q = s.Quality;
            var notes = new List<string>();
            if (s.Knows)
            {
                if (r.Perfect)
                {
                    if (h.Perfects < (PerfectsPerHour?.Value ?? 30))
                    {
                        h.Perfects++;
                        r.SkillBonus = Fishing.GainAt(skill) * PerfectXpFactor;
                        int max = MaxQuality(s.Prefab);
                        if (q < max) q++;
                        notes.Add("Perfect catch!");
                    }
                    else r.Perfect = false;
                }
                r.Extra = ExtrasFor(name, s, skill, h, notes);
            }
            r.Quality = q;
            float weight = -1f;
            // The contest check gives the weight and a size note; without Fishing the weight stays
            // -1.
            string sizeNote = s.Knows ? FishingContest.CatchChecked(sender, name, s.Prefab, q, s.Fish, s.P.Lunker, out weight) : null;
            r.Weight = weight;
            // The lunker note only shows when the contest gave a real weight.
            if (s.P.Lunker && weight > 0f) notes.Add("A lunker!");
            if (!string.IsNullOrEmpty(sizeNote)) notes.Add(sizeNote);
            // Notes are joined with two spaces in the order they were added.
            r.Note = string.Join("  ", notes.ToArray());
            Note(name + ": caught " + s.Prefab + " q" + q + " " + weight.ToString("0.00") + " kg perfect=" + r.Perfect + " lunker=" + r.Lunker + (r.Extra != null ? " + " + r.Extra : ""));
        }

        /// <summary>
        /// Falls back to 1 when the item database or the prefab is unknown.
        /// </summary>
        private static int MaxQuality(string prefab)
        {
            GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality) : 1;
        }

        /// <summary>The rare fish or the treasure, if this catch found one.</summary>
        private static string ExtrasFor(string name, Session s, float skill, Hourly h, List<string> notes)
        {
            // The zone comes from the name saved at start, so a session without a zone gets no
            // extras.
            Fishing.ZoneDef zone = Fishing.ZoneNamed(s.Zone);
            if (zone == null) return null;
            string roll = Fishing.Roll(Fishing.OddsAt(zone, skill));
            switch (roll)
            {
                case "rare":
                    // A rare roll gives nothing when the zone has no rare fish, the hourly cap is
                    // reached, or the item cannot be made. The fish is mailed, not put in the
                    // inventory.
                    if (zone.rare == null || h.Rares >= (RaresPerHour?.Value ?? 10)) return null;
                    ItemDrop.ItemData rare = ItemCodec.NewItem(zone.rare.prefab, 1, 1);
                    if (rare == null) return null;
                    h.Rares++;
                    MailServer.Give(name, 0, new List<string> { StoredItem.Pack(rare) }, "Rare catch", null);
                    notes.Add("Rare catch!");
                    return "rare:" + zone.rare.prefab;
                case "treasure":
                    // Chests and junk share the Treasures counter and its cap.
                    if (h.Treasures >= (TreasuresPerHour?.Value ?? 8)) return null;
                    {
                        Fishing.TreasureDef t = zone.treasure ?? new Fishing.TreasureDef();
                        // The chest level is the zone's level, but at most 5 above the player's.
                        // For example, zone 20 and player 10 give 15.
                        int level = Mathf.Min(zone.level, s.Level + (int)TreasureMaxLevelAbove);
                        // The coin range is the zone's kill multipliers, 3 for both ends when none
                        // are given. For example, a kill average of 40 at a roll of 3 gives 120
                        // coins, and never less than 1.
                        float lo = t.kills != null && t.kills.Length > 0 ? t.kills[0] : 3f;
                        float hi = t.kills != null && t.kills.Length > 1 ? t.kills[1] : lo;
                        long coin = Math.Max(1, (long)Mathf.Round(Economy.KillAverage(level) * UnityEngine.Random.Range(lo, hi)));
                        var extra = new List<string>();
                        int pn;
                        string mat = ZoneMaterial(zone, out pn);
                        if (mat != null) extra.Add(StoredItem.Pack(ItemCodec.NewItem(mat, pn, 1)));
                        h.Treasures++;
                        MailServer.Give(name, coin, extra, "Sunken chest", null);
                        notes.Add("Sunken chest!");
                        return "treasure:" + coin + (mat != null ? "+" + pn + "x" + mat : "");
                    }
                case "junk":
                    if (h.Treasures >= (TreasuresPerHour?.Value ?? 8)) return null;
                    {
                        int jn;
                        // Junk takes the listed amount without the tripling a chest gets, and adds
                        // no note.
                        string junk = ZoneMaterial(zone, out jn, true);
                        if (junk == null) return null;
                        h.Treasures++;
                        MailServer.Give(name, 0, new List<string> { StoredItem.Pack(ItemCodec.NewItem(junk, jn, 1)) }, "Snagged", null);
                        return "junk:" + jn + "x" + junk;
                    }
            }
            return null;
        }

        /// <summary>
        /// Each junk line lists alternative names split by '|' with an optional ":count". The first
        /// name the item database knows is used, and gated items give null. For example, "X|Y:4"
        /// with only Y known gives Y, amount 4, or 12 unless single.
        /// </summary>
        private static string ZoneMaterial(Fishing.ZoneDef z, out int amount, bool single = false)
        {
            amount = 1;
            if (z.junk == null || z.junk.items.Count == 0) return null;
            string line = z.junk.items[UnityEngine.Random.Range(0, z.junk.items.Count)];
            int colon = line.LastIndexOf(':');
            int n;
            // A colon at index 0, or a count that does not parse, leaves the amount at 1; a parsed
            // count is at least 1.
            amount = colon > 0 && int.TryParse(line.Substring(colon + 1), out n) ? Mathf.Max(1, n) : 1;
            string name = (colon > 0 ? line.Substring(0, colon) : line).Split(new[] { '|' }).Select(x => x.Trim())
                .FirstOrDefault(x => ObjectDB.instance?.GetItemPrefab(x) != null);
            if (name == null) return null;
            ItemDrop.ItemData i = ItemCodec.NewItem(name, 1, 1);
            if (i == null || ProgressionGuard.IsGated(i)) return null;
            amount = single ? amount : amount * 3;
            return name;
        }

        /// <summary>The test bridge resets fishing between phases.</summary>
        public static void Reset()
        {
            // Clears every table and counter; the test dictionaries are left as they are.
            Open.Clear(); LastEnd.Clear(); Hours.Clear(); LastTrace.Clear(); Granted.Clear(); Log.Clear();
            Started = Caught = Escaped = Refused = 0;
        }
        /// <summary>
        /// A snapshot for inspection: open sessions, totals, the configured caps (null before Bind)
        /// and the last 25 log lines.
        /// </summary>
        public static object State()
        {
            return new {
                on = On,
                opened = Open.Values.Select(x => new { id = x.Id, who = x.Name, prefab = x.Prefab, diff = x.P.Difficulty, lunker = x.P.Lunker, skill = x.Skill }).ToArray(),
                started = Started, caught = Caught, escaped = Escaped, refused = Refused,
                limits = new {
                    sessionsLimit = SessionsPerHour?.Value, perfectLimit = PerfectsPerHour?.Value,
                    treasureLimit = TreasuresPerHour?.Value, lunkerLimit = LunkersPerHour?.Value,
                    rareLimit = RaresPerHour?.Value
                },
                log = Log.Skip(Math.Max(0, Log.Count - 25)).ToArray()
            };
        }
        /// <summary>
        /// Removes the sender's last end time, so the next start skips the MinSecondsBetween wait.
        /// </summary>
        public static void ForgetPace(long sender) { LastEnd.Remove(sender); }
        public static Session OpenOf(long sender) { Session s; return Open.TryGetValue(sender, out s) ? s : null; }
        /// <summary>
        /// Moves the start time back, so the session looks older by that many seconds to End's
        /// timing checks and to the sweep.
        /// </summary>
        public static void AgeSession(long sender, float seconds) { Session s; if (Open.TryGetValue(sender, out s)) s.StartedAt -= seconds; }
        /// <summary>
        /// Overwrites the counts of the current window, opening a fresh one first if it has
        /// expired.
        /// </summary>
        public static void SetHourly(string name, int sessions, int perfects, int treasures, int lunkers, int rares)
        {
            Hourly h = HourOf(name);
            h.Sessions = sessions; h.Perfects = perfects; h.Treasures = treasures; h.Lunkers = lunkers; h.Rares = rares;
        }
    }
}
