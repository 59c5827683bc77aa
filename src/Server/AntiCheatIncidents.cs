/*
 * Records anti-cheat detections per account and per world, keeps a decaying score for each
 * account, and turns a detector's configured mode into an action: nothing, a staff report, a kick
 * or a temporary ban. Record finds the account and position from a peer uid when it has one,
 * applies a per-account, per-detector flood limit, and asks AcLadder.Decide for the action. It
 * then stores the incident and acts on it. Incidents go to an in-memory recent list capped at 5000
 * and to dated JSON-lines files per world, and EnsureLoaded rebuilds the list and the standings
 * from recent files whenever the world name changes. Retention and erasure delete or rewrite those
 * files, temp bans live in their own lazily loaded JSON file, and the Admin methods read this
 * shared state for staff views.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Core;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Anti-cheat detectors: their modes, the evidence they keep and the action they take against the account (docs/ANTICHEAT.md).
    ///
    /// <para>Kept for IncidentDays (90 by default), JSON lines, one set of dated files per world under the mod's own config folder; the retention
    /// job deletes what is past the cut (docs/DATA_LIFECYCLE.md). Erasure (docs/PRIVACY.md) removes the account's evidence.</para>
    /// </summary>
    public static class AntiCheatIncidents
    {
        // -------------------------------------------------------------- modes ------------------------------------------------------- //

        /// <summary>Every detector's code. They are the keys of their own modes.</summary>
        public static readonly string[] Detectors = { Damage, Movement, Abilities, Ownership, Farming, Skills, Config, Attestation, Terrain, ForgedAdminList, RpcSender };
        /// <summary>
        /// These strings are written into each stored incident's det field, and AdminList's
        /// detector filter compares against them exactly, so changing a value stops it matching
        /// incidents already on disk.
        /// </summary>
        public const string Damage = "damage";
        public const string Movement = "movement";
        public const string Abilities = "abilities";
        public const string Ownership = "ownership";
        public const string Farming = "farming";
        public const string Skills = "skills";
        public const string Config = "config";
        public const string Attestation = "attestation";
        /// <summary>A sender's terrain modifiers landing in a ward that is not theirs, or an old copy of a ward's terrain.</summary>
        public const string Terrain = "terrain";
        /// <summary>A player's game sending an admin list, player list or player history that only the server sends.</summary>
        public const string ForgedAdminList = "adminlist";
        /// <summary>A routed message from a player's game naming another sender.</summary>
        public const string RpcSender = "rpcsender";

        /// <summary>
        /// Filled by Bind. Until Bind has run for a detector, ModeOf finds no entry and falls back
        /// to Report.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<AcMode>> Modes = new Dictionary<string, ConfigEntry<AcMode>>();
        /// <summary>
        /// Read only while TestBridge.Enabled, and then it wins over the configured mode for any
        /// detector it holds.
        /// </summary>
        public static readonly Dictionary<string, AcMode> TestModes = new Dictionary<string, AcMode>();

        /// <summary>
        /// Must run before the configured values mean anything. Until then ModeOf gives Report and
        /// every reader of the entries below uses its own hard-coded default, which matches the
        /// default bound here.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Local helper that binds one detector's mode under the AntiCheat section and appends
            // the shared explanation of the three modes to its description.
            void BindMode(string det, string key, AcMode def, string what)
            {
                Modes[det] = ServerConfig.Bind(config, "AntiCheat", key, def,
                    what + ". Off: not checked. Report: stored, scored and shown to staff. Enforce: also acted on (see docs/ANTICHEAT.md)");
            }

            BindMode(Damage, "DamageMode", AcMode.Report,
                "Player hits on creatures and players above the level's ceiling, impossible backstab bonuses, melee from out of reach, hits sent as another player; "
                + "Enforce drops the impossible hits");
            BindMode(Movement, "MovementMode", AcMode.Report,
                "Hovering high above the ground (fly), with the teleport and run-speed checks scored; Enforce lets the score kick");
            BindMode(Abilities, "AbilityMode", AcMode.Report,
                "Abilities used faster than their cooldowns and the global cooldown allow, and Energy spent faster than it comes (from the ability messages the server sees)");
            BindMode(Ownership, "OwnershipMode", AcMode.Report,
                "A player's game taking over a chest, ward or boss the server (or another player) runs; Enforce gives it back to the server and puts the contents, "
                + "permits or health back");
            BindMode(Farming, "FarmingMode", AcMode.Report,
                "Bot-like farming: kill rhythms far more regular than people play, hours in one spot, marathon sessions. Never more than a staff alert, whatever the mode");
            BindMode(Skills, "SkillMode", AcMode.Report,
                "Skills that rose above the level's cap or jumped in one save (the save is kept either way)");
            BindMode(Config, "ConfigMode", AcMode.Report,
                "Server-set settings that differ on a player's game (twice in a row) in its anti-cheat answer");
            BindMode(Attestation, "AttestationMode", AcMode.Report,
                "The join check (files, debugger, cheat tools) still kicks as before in every mode; Enforce adds temp bans after repeated unambiguous answers "
                + "(a forged answer, a debugger, a cheat tool)");
            BindMode(Terrain, "TerrainMode", AcMode.Report,
                "A player's game sending terrain changes inside a ward it has no right to build in, or an old copy of a ward's terrain that would undo edits. "
                + "The server refuses and puts the ward's ground back in every mode; Report/Enforce only decide whether it is stored and scored");
            BindMode(ForgedAdminList, "AdminListMode", AcMode.Report,
                "A player's game sending the server an admin list, player list or player history (only the server sends them; a forged admin list made the sender admin, #123). "
                + "The server drops it in every mode (Server/AdminListGuard)");
            BindMode(RpcSender, "RpcSenderMode", AcMode.Report,
                "A routed message from a player's game naming another sender (the server, an admin, another player; #123). The server drops it in every mode (Server/RpcGuard)");
            // The ladder thresholds are not cached here; Rules() reads them again on every Record,
            // so an edited value applies from the next incident.
            AlertScore = ServerConfig.Bind(config, "AntiCheat", "AlertScore", 10f,
                "Score at which an account's incidents go to staff (web UI Anti-cheat page, the Discord #anticheat feed). Weights: Low 1, Medium 3, High 10, Unambiguous 25");
            KickScore = ServerConfig.Bind(config, "AntiCheat", "KickScore", 40f, "Score at which an incident from an Enforce detection kicks the player (at most once every 10 minutes)");
            TempBanScore = ServerConfig.Bind(config, "AntiCheat", "TempBanScore", 100f, "Score needed (with TempBanUnambiguous) for a temp ban");
            TempBanUnambiguous = ServerConfig.Bind(config, "AntiCheat", "TempBanUnambiguous", 3, "Unambiguous incidents from Enforce detections within 24 hours needed for a temp ban");
            TempBanHours = ServerConfig.Bind(config, "AntiCheat", "TempBanHours", 24f,
                "How long an automatic temp ban lasts (hours). Staff lift it in the web UI or with the Admin API's ac_tempban_lift");
            TempBans = ServerConfig.Bind(config, "AntiCheat", "TempBans", true, "Automatic temp bans at all (only ever from Enforce detections)");
            HalfLifeHours = ServerConfig.Bind(config, "AntiCheat", "ScoreHalfLifeHours", 24f, "An account's score halves in this many hours");
            // Read by PruneOlderThan as the retention floor and by AdminList as the largest window
            // a staff query may ask for.
            IncidentDays = ServerConfig.Bind(config, "AntiCheat", "IncidentDays", 90, "Days incident evidence is kept");
        }

        public static ConfigEntry<float> AlertScore;
        public static ConfigEntry<float> KickScore;
        public static ConfigEntry<float> TempBanScore;
        public static ConfigEntry<float> HalfLifeHours;
        public static ConfigEntry<float> TempBanHours;
        public static ConfigEntry<int> TempBanUnambiguous;
        public static ConfigEntry<int> IncidentDays;
        public static ConfigEntry<bool> TempBans;

        /// <summary>Tests: incidents from the test bridge's peer are acted on instead of being immune.</summary>
        public static bool TestActOnBridge;

        /// <summary>
        /// Resolution order: the test override while the bridge is enabled, then the bound config
        /// entry, else Report. An unknown detector code therefore behaves as Report rather than
        /// Off.
        /// </summary>
        public static AcMode ModeOf(string detector)
            => TestBridge.Enabled && TestModes.TryGetValue(detector, out AcMode t) ? t
             : Modes.TryGetValue(detector, out ConfigEntry<AcMode> e) && e != null ? e.Value : AcMode.Report;

        /// <summary>The detector runs: its mode is not Off.</summary>
        public static bool On(string detector) => ModeOf(detector) != AcMode.Off;

        /// <summary>
        /// True only for Enforce. Report and Off both give false.
        /// </summary>
        public static bool Enforced(string detector) => ModeOf(detector) == AcMode.Enforce;

        /// <summary>
        /// Built fresh on each call from the current entries. Any entry still null because Bind has
        /// not run falls back to the same defaults Bind uses.
        /// </summary>
        private static AcLadderRules Rules() => new AcLadderRules
        {
            AlertScore = AlertScore?.Value ?? 10f, KickScore = KickScore?.Value ?? 40f, TempBanScore = TempBanScore?.Value ?? 100f,
            HalfLifeHours = HalfLifeHours?.Value ?? 24f, TempBanUnambiguous = TempBanUnambiguous?.Value ?? 3, TempBans = TempBans?.Value ?? true,
        };

        /// <summary>
        /// Unix seconds in UTC. Incident times, score timestamps and ban expiries all use this
        /// clock, so they can be compared with each other directly.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ------------------------------------------------------ recording + acting ---------------------------------------------------- //

        private static readonly Dictionary<string, AcStanding> Standings = new Dictionary<string, AcStanding>();
        /// <summary>
        /// Keyed by account plus "|" plus detector. Holds the Time.realtimeSinceStartup moments of
        /// incidents stored in the last 60 seconds. It lives only in memory, so a restart empties
        /// it.
        /// </summary>
        private static readonly Dictionary<string, Queue<float>> Flood = new Dictionary<string, Queue<float>>();
        /// <summary>
        /// Same key as Flood. Counts the incidents dropped while the key was over its limit, until
        /// the next stored incident's text absorbs the count.
        /// </summary>
        private static readonly Dictionary<string, int> Suppressed = new Dictionary<string, int>();

        /// <summary>Incidents one account's one detector may record per minute (a replayed packet must not fill the disk); the overflow counts the next incident's text.</summary>
        private const int PerMinuteMax = 30;

        /// <summary>
        /// Record an incident: the evidence goes to the log for its world and the account's standing is updated and the mode's action
        /// taken. Peer-keyed detectors pass the sender's uid (the account, name and position come from it); others pass the account, name and position themselves.
        /// </summary>
        public static AcAction Record(string detector, AcSeverity severity, long peerUid, string what,
            Dictionary<string, double> numbers = null, Vector3? at = default, bool reported = false)
        {
            // The peer may be null, for example when the uid is no longer connected. The account
            // and name then come only from CharacterServer, and a missing account becomes "?" in
            // the overload below.
            ZNetPeer peer = ZNet.instance?.GetPeer(peerUid);
            string account = CharacterServer.AccountOf(peerUid) ?? peer?.m_socket?.GetHostName();
            string name = CharacterServer.CharacterOf(peerUid) ?? peer?.m_playerName ?? "?";
            // A position passed by the caller wins. Otherwise the peer's character position is
            // used, or zero when there is no peer.
            return Record(detector, severity, account, name, what, numbers, at ?? PositionOf(peer), peerUid, reported);
        }

        /// <summary>
        /// Every incident passes through here. The peer overload only fills in account, name and
        /// position, and detectors without a peer call this directly with peerUid 0.
        /// </summary>
        public static AcAction Record(string detector, AcSeverity severity, string account, string name, string what,
            Dictionary<string, double> numbers, Vector3 pos, long peerUid = 0, bool reported = false)
        {
            AcMode mode = ModeOf(detector);
            // An Off detector returns before the flood guard, so it neither stores, counts nor
            // uses up the minute's quota.
            if (mode == AcMode.Off)
            {
                return AcAction.None;
            }

            // All incidents without a known account share the "?" standing and flood key. TempBan
            // refuses to ban "?".
            account = string.IsNullOrEmpty(account) ? "?" : account;

            // Flood guard: one account's one detector may record 30 a minute; further incidents count what they would have said.
            string fKey = account + "|" + detector;
            if (!Flood.TryGetValue(fKey, out Queue<float> times))
            {
                Flood[fKey] = times = new Queue<float>();
            }

            // Sliding 60-second window. With 30 incidents stored at 0 to 29 s, one at 30 s is
            // dropped; at 61 s only the 0 s entry is older than 60 s, so exactly one slot frees.
            while (times.Count > 0 && Time.realtimeSinceStartup - times.Peek() > 60)
            {
                times.Dequeue();
            }

            // A dropped incident returns Log without touching the standing, so a replayed burst
            // cannot push the score up or cause a kick.
            if (times.Count >= PerMinuteMax)
            {
                // Total drops since start, shown to staff in AdminList.
                Flooded++;
                Suppressed[fKey] = Suppressed.TryGetValue(fKey, out int lost) ? lost + 1 : 1;
                return AcAction.Log;
            }

            // The time is queued only once the incident has passed the guard, so dropped incidents
            // do not keep the window full.
            times.Enqueue(Time.realtimeSinceStartup);
            // For example, after 5 drops the next stored incident's text ends with "(+5 more like
            // it not stored one by one)", and the count starts again from zero.
            if (Suppressed.TryGetValue(fKey, out int catchingUp) && catchingUp > 0)
            {
                what += $" (+{catchingUp} more like it not stored one by one)";
                Suppressed.Remove(fKey);
            }

            string tag = Immunity(account, peerUid);
            // The test bridge's peer counts as immune unless TestActOnBridge is set. Immune
            // incidents are still stored, carry their tag and go to Decide with the immune flag.
            bool immune = tag != null && (tag != "bridge" || !TestActOnBridge);
            // A first incident creates a standing whose score clock starts now.
            if (!Standings.TryGetValue(account, out AcStanding standing))
            {
                Standings[account] = standing = new AcStanding { ScoreAt = Now };
            }

            // Decide receives the standing, severity, mode, current rules, time, immunity and
            // whether this is the Farming detector. The score stored below is the standing's value
            // after Decide returns.
            AcAction action = AcLadder.Decide(standing, severity, mode, Rules(), Now, immune, detector == Farming);
            // Ids come from _nextId. Level is looked up by character name and is 0 when that
            // lookup finds nothing. The text is cut to 400 characters.
            Incident inc = new Incident
            {
                Id = ++_nextId, T = Now, Det = detector, Sev = severity.ToString(), Account = account,
                Name = name ?? "?", Level = CharacterServer.ByName(name)?.Level ?? 0,
                X = pos.x, Y = pos.y, Z = pos.z, What = Clean(what, 400), Numbers = numbers,
                Mode = mode.ToString(), Action = action.ToString(), Score = Math.Round(standing.Score, 1), Tag = tag,
            };
            // Storing comes before acting, so the evidence is already kept if reporting or kicking
            // throws.
            Store(inc);
            Recorded++;
            // The caller's reported flag only holds back the Alert report. Kick and TempBan report
            // regardless.
            Act(inc, action, peerUid, reported);
            return action;
        }

        /// <summary>gms and admins are never acted on; the test bridge's peer is immune unless TestActOnBridge.</summary>
        private static string Immunity(string account, long peerUid)
        {
            if (peerUid != 0 && CharacterServer.IsGmPeer(peerUid))
            {
                return "gm";
            }

            if (ZNet.instance != null && RealmRules.IsAdmin(account))
            {
                return "admin";
            }

            return peerUid != 0 && AntiCheat.BridgePeer(peerUid) ? "bridge" : null;
        }

        /// <summary>
        /// Only Alert, Kick and TempBan do anything here; any other action leaves the incident
        /// stored and nothing more.
        /// </summary>
        private static void Act(Incident inc, AcAction action, long peerUid, bool reported)
        {
            string line = $"[{inc.Det}] {inc.What} (score {inc.Score:0})";
            switch (action)
            {
                case AcAction.Alert:
                    if (!reported)
                    {
                        AntiCheat.Report(inc.Account, inc.Name, line, true);
                    }

                    break;
                case AcAction.Kick:
                    AntiCheat.Report(inc.Account, inc.Name, line + " -> kicked", true);
                    // Account-only incidents have no peer to kick, so they get only the report.
                    if (peerUid != 0)
                    {
                        CharacterServer.Kick(peerUid, KickMessage, timeline: true);
                    }

                    break;
                case AcAction.TempBan:
                    // At least one hour, so a configured 0.5 becomes 1. TempBan is given this
                    // value as well.
                    double hours = Math.Max(1f, TempBanHours?.Value ?? 24f);
                    AntiCheat.Report(inc.Account, inc.Name, line + $" -> temp ban {hours:0} h", true);
                    TempBan(inc.Account, hours, inc.Det + ": " + inc.What, "anti-cheat");
                    // Every connected peer whose socket host name equals the account is kicked,
                    // the same value Record falls back to when CharacterServer knows no account.
                    foreach (ZNetPeer p in ZNet.instance.GetPeers().Where(p => p.m_socket?.GetHostName() == inc.Account).ToList())
                    {
                        CharacterServer.Kick(p.m_uid, $"temporarily banned for {hours:0} hours by the anti-cheat; appeal on the Discord ticket channel", timeline: true);
                    }

                    break;
            }
        }

        public const string KickMessage = "the anti-cheat saw something no normal game does. If this is a mistake, open a ticket on the Discord";

        /// <summary>
        /// Zero is also what incidents get when no position is given and the peer is gone, and that
        /// zero is written as the stored coordinates.
        /// </summary>
        private static Vector3 PositionOf(ZNetPeer peer)
        {
            if (peer == null)
            {
                return Vector3.zero;
            }

            // A peer without a spawned character, or whose character ZDO is not found, gives its
            // reference position instead.
            ZDO z = peer.m_characterID.IsNone() ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
            return z != null ? z.GetPosition() : peer.GetRefPos();
        }

        // --------------------------------------------------------- the log & its retention ------------------------------------------- //

        public class Incident
        {
            /// <summary>
            /// Short JSON names keep each line small. EraseAccount finds an account's lines by the
            /// exact text of the "a" property, so renaming that property would stop erasure from
            /// matching.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("id")] public long Id;
            [Newtonsoft.Json.JsonProperty("t")] public long T;
            [Newtonsoft.Json.JsonProperty("det")] public string Det;
            [Newtonsoft.Json.JsonProperty("sev")] public string Sev;
            [Newtonsoft.Json.JsonProperty("a")] public string Account;
            [Newtonsoft.Json.JsonProperty("n")] public string Name;
            [Newtonsoft.Json.JsonProperty("lv")] public int Level;
            [Newtonsoft.Json.JsonProperty("x")] public float X;
            [Newtonsoft.Json.JsonProperty("y")] public float Y;
            [Newtonsoft.Json.JsonProperty("z")] public float Z;
            [Newtonsoft.Json.JsonProperty("what")] public string What;
            /// <summary>
            /// Numbers and Tag are left out of the line when null, so most untagged incidents carry
            /// no "tag" key.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("num", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public Dictionary<string, double> Numbers;
            [Newtonsoft.Json.JsonProperty("mode")] public string Mode;
            [Newtonsoft.Json.JsonProperty("act")] public string Action;
            [Newtonsoft.Json.JsonProperty("score")] public double Score;
            [Newtonsoft.Json.JsonProperty("tag", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)] public string Tag;
        }

        /// <summary>
        /// Kept oldest first by both Store and EnsureLoaded. LastFor's early stop and AdminScores'
        /// LastOrDefault rely on that order.
        /// </summary>
        private static readonly List<Incident> Recent = new List<Incident>();
        private const int RecentMax = 5000;
        /// <summary>
        /// Seeded from the clock in milliseconds times ten, so a later start begins above an
        /// earlier run's ids as long as that run recorded fewer than ten incidents per millisecond
        /// between the two starts.
        /// </summary>
        private static long _nextId = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 10;
        /// <summary>
        /// The world the recent list and standings were last built for. EnsureLoaded rebuilds when
        /// the current world differs.
        /// </summary>
        private static string _loadedWorld;

        /// <summary>Incidents since the last restart.</summary>
        public static long Recorded;
        /// <summary>Incidents dropped over the per-minute flood guard.</summary>
        public static long Flooded;

        /// <summary>
        /// PruneOlderThan and EraseAccount search with the literal pattern "anticheat_incidents_*",
        /// which must keep matching this prefix.
        /// </summary>
        private const string DirPrefix = "anticheat_incidents_";

        private static string Root => Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO");

        /// <summary>
        /// Characters outside letters, digits, underscore and hyphen become underscores; a world
        /// named "My World!" uses the folder anticheat_incidents_My_World_. With no world loaded
        /// the result is null.
        /// </summary>
        private static string WorldDir()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            return !string.IsNullOrEmpty(world)
                ? Path.Combine(Root, DirPrefix + Regex.Replace(world, "[^A-Za-z0-9_\\-]", "_")) : null;
        }

        /// <summary>
        /// With no world directory, the incident stays only in the in-memory list and is lost on
        /// restart.
        /// </summary>
        private static void Store(Incident inc)
        {
            EnsureLoaded();
            Recent.Add(inc);
            // Trims the oldest entries so the list never holds more than 5000.
            if (Recent.Count > RecentMax)
            {
                Recent.RemoveRange(0, Recent.Count - RecentMax);
            }

            string dir = WorldDir();
            if (dir == null)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(dir);
                // One file per UTC day of the incident's own time, one JSON object per line, UTF-8
                // without a byte-order mark. ReadFiles skips any line not starting with '{'.
                File.AppendAllText(Path.Combine(dir, DateTimeOffset.FromUnixTimeSeconds(inc.T).UtcDateTime.ToString("yyyy-MM-dd") + ".jsonl"),
                    JsonConvert.SerializeObject(inc) + "\n", new UTF8Encoding(false));
            }
            catch (IOException e)
            {
                Plugin.Log.LogWarning("Anti-cheat incidents: " + e.Message);
            }
        }

        /// <summary>First touch after a world load (or a restart): bring the recent list back from its dated files and rebuild the standings from it.</summary>
        private static void EnsureLoaded()
        {
            string world = ZNet.instance?.GetWorldName();
            if (world == null || world == _loadedWorld)
            {
                return;
            }

            _loadedWorld = world;
            Recent.Clear();
            Standings.Clear();
            // Only Score, ScoreAt and the incident count are rebuilt. Each score is decayed from
            // the previous incident's time and the severity's enum value is added, so those values
            // act as the weights. The unambiguous history starts empty.
            foreach (Incident inc in ReadFiles(3).OrderBy(i => i.T))
            {
                Recent.Add(inc);
                if (!Standings.TryGetValue(inc.Account ?? "?", out AcStanding s))
                {
                    Standings[inc.Account ?? "?"] = s = new AcStanding { ScoreAt = inc.T };
                }

                // A line whose severity does not parse still goes into the recent list but adds
                // nothing to any score.
                if (Enum.TryParse(inc.Sev, out AcSeverity sev))
                {
                    s.Score = AcLadder.Decayed(s.Score, inc.T - s.ScoreAt, HalfLifeHours?.Value ?? 24f) + (int)sev;
                    s.ScoreAt = inc.T;
                    s.Incidents++;
                }
            }

            if (Recent.Count > RecentMax)
            {
                Recent.RemoveRange(0, Recent.Count - RecentMax);
            }
        }

        /// <summary>The current world's files dated from UTC day (today - days) on; the reload after a world load reads 3 days.</summary>
        private static IEnumerable<Incident> ReadFiles(int days)
        {
            string dir = WorldDir();
            if (dir == null || !Directory.Exists(dir))
            {
                yield break;
            }

            // At least one day back, so days of 0 still reads yesterday's and today's files.
            string from = DateTime.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");
            foreach (string file in Directory.GetFiles(dir, "*.jsonl").Where(f => string.CompareOrdinal(Path.GetFileNameWithoutExtension(f), from) >= 0).OrderBy(f => f))
            {
                string[] lines;
                try
                {
                    lines = File.ReadAllLines(file, Encoding.UTF8);
                }
                catch (IOException)
                {
                    continue;
                }

                foreach (string line in lines)
                {
                    // Blank lines and lines that are not a JSON object are skipped before parsing,
                    // and lines that fail to parse are dropped silently.
                    if (line.Length == 0 || line[0] != '{')
                    {
                        continue;
                    }

                    Incident inc = null;
                    try { inc = JsonConvert.DeserializeObject<Incident>(line); } catch (JsonException) { }
                    if (inc != null)
                    {
                        yield return inc;
                    }
                }
            }
        }

        /// <summary>The retention job (docs/DATA_LIFECYCLE.md): delete evidence files dated before the later of the given cut and IncidentDays; returns the lines deleted.</summary>
        public static int PruneOlderThan(DateTime cutoffUtc)
        {
            // The cut is the later of the caller's date and IncidentDays ago. With 90 days, a
            // 30-day cutoff deletes more and a 200-day cutoff is raised to 90, so the file window
            // is never kept longer than IncidentDays.
            DateTime cut = DateTime.UtcNow.AddDays(-Math.Max(1, IncidentDays?.Value ?? 90));
            if (cutoffUtc > cut)
            {
                cut = cutoffUtc;
            }

            // Only files dated strictly before this day go; the cut day's own file stays. The
            // in-memory list and standings are not touched.
            string keep = cut.ToString("yyyy-MM-dd");
            int pruned = 0;
            if (!Directory.Exists(Root))
            {
                return 0;
            }

            // Covers every world's folder, not only the loaded world.
            foreach (string dir in Directory.GetDirectories(Root, "anticheat_incidents_*"))
            {
                foreach (string file in Directory.GetFiles(dir, "*.jsonl"))
                {
                    if (string.CompareOrdinal(Path.GetFileNameWithoutExtension(file), keep) < 0)
                    {
                        try
                        {
                            pruned += File.ReadAllLines(file).Length;
                            File.Delete(file);
                        }
                        catch (IOException) { }
                    }
                }
            }

            return pruned;
        }

        /// <summary>Erasure (docs/PRIVACY.md): every incident that named the account, in the recent list and in every world's files.</summary>
        public static int EraseAccount(string account)
        {
            if (string.IsNullOrEmpty(account) || !Directory.Exists(Root))
            {
                return 0;
            }

            int removed = Recent.RemoveAll(i => i.Account == account);
            Standings.Remove(account);
            foreach (string dir in Directory.GetDirectories(Root, "anticheat_incidents_*"))
            {
                foreach (string file in Directory.GetFiles(dir, "*.jsonl"))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                        // JsonConvert.ToString adds the quotes and escaping Json.NET uses when
                        // writing, so for account bob the needle is "a":"bob" including the
                        // closing quote and a line for bobby does not match.
                        string needle = "\"a\":" + JsonConvert.ToString(account);
                        string[] kept = lines.Where(l => !l.Contains(needle)).ToArray();
                        // Files without a match are left untouched and are not rewritten.
                        if (kept.Length == lines.Length)
                        {
                            continue;
                        }

                        removed += lines.Length - kept.Length;
                        // A file left with no lines is deleted rather than rewritten as empty.
                        if (kept.Length == 0)
                        {
                            File.Delete(file);
                        }
                        else
                        {
                            AtomicFile.WriteAllText(file, string.Join("\n", kept) + "\n");
                        }
                    }
                    catch (IOException) { }
                }
            }

            return removed;
        }

        // ------------------------------------------------------------- temp bans ------------------------------------------------------ //

        public class Ban
        {
            /// <summary>
            /// Until and At are Unix seconds on the same clock as Now.
            /// </summary>
            public long Until;
            public long At;
            public string Reason = "";
            public string By = "";
        }

        /// <summary>
        /// Null until the first Bans() call. SaveBans writes this field, so every writer goes
        /// through Bans() before saving.
        /// </summary>
        private static Dictionary<string, Ban> _bans;
        private static string BansPath => Path.Combine(Root, "anticheat_tempbans.json");

        /// <summary>
        /// Loaded once. When the load gives null, an empty dictionary is used, and the file only
        /// comes into being at the first save.
        /// </summary>
        private static Dictionary<string, Ban> Bans() => _bans ?? (_bans =
            AtomicFile.Load(BansPath, "Anti-cheat temp bans", s => JsonConvert.DeserializeObject<Dictionary<string, Ban>>(s))
            ?? new Dictionary<string, Ban>());

        private static void SaveBans() => AtomicFile.WriteAllText(BansPath, JsonConvert.SerializeObject(_bans, Formatting.Indented));

        /// <summary>A temp ban for the account (from the Enforce ladder or from staff; lifting it is the appeal).</summary>
        public static void TempBan(string account, double hours, string reason, string by)
        {
            if (string.IsNullOrEmpty(account) || account == "?")
            {
                return;
            }

            // Replaces any ban the account already has, so a new ban restarts the clock. The hours
            // become whole seconds, so 1.5 hours is 5400 s.
            Bans()[account] = new Ban { Until = Now + (long)(hours * 3600), At = Now, Reason = Clean(reason, 300), By = Clean(by, 64) };
            SaveBans();
            Plugin.Log.LogWarning($"Anti-cheat: temp ban of {account} for {hours:0.#} h: {reason}");
        }

        /// <summary>The sign-in refusal text while the account is banned, or null; an expired ban is removed.</summary>
        public static string Refuse(string account)
        {
            // Expired bans are cleared lazily here, when the account is next checked. Nothing else
            // removes them from the file.
            if (string.IsNullOrEmpty(account) || !Bans().TryGetValue(account, out Ban ban))
            {
                return null;
            }

            if (ban.Until <= Now)
            {
                _bans.Remove(account);
                SaveBans();
                return null;
            }

            // Hours left round up: 5400 s left shows "2 more hours" and 1800 s shows "1 more
            // hour".
            double left = Math.Ceiling((ban.Until - Now) / 3600.0);
            return $"This account is temporarily banned by the anti-cheat ({left:0} more hour{(left == 1 ? "" : "s")}). If this is a mistake, open a ticket on the Discord.";
        }

        /// <summary>Staff view: the active temp bans, soonest to end first.</summary>
        public static object AdminTempBans() => Bans().Where(kv => kv.Value.Until > Now).OrderBy(kv => kv.Value.Until)
            .Select(kv => new { account = kv.Key, until = kv.Value.Until, at = kv.Value.At, reason = kv.Value.Reason, by = kv.Value.By }).ToArray();

        /// <summary>Staff lift (the appeal): the ban goes and the standing starts fresh.</summary>
        public static object AdminLift(string account, string by)
        {
            // The standing is reset below even when there was no ban. Score and unambiguous
            // history go, while the incident count and ScoreAt stay.
            bool was = account != null && Bans().Remove(account);
            if (was)
            {
                SaveBans();
                Plugin.Log.LogInfo("Anti-cheat: temp ban of " + account + " lifted by " + by);
            }

            if (account != null && Standings.TryGetValue(account, out AcStanding s))
            {
                s.Score = 0;
                s.Unambiguous.Clear();
            }

            return new { account, lifted = was };
        }

        /// <summary>Staff list: the incidents, filtered, newest first, across the kept window.</summary>
        public static object AdminList(string name, string account, string detector, int days, int limit)
        {
            EnsureLoaded();
            days = Mathf.Clamp(days, 1, IncidentDays?.Value ?? 90);
            limit = Mathf.Clamp(limit, 1, 2000);
            IEnumerable<Incident> src = days <= 3 || WorldDir() == null ? Recent.AsEnumerable() : ReadFiles(days);
            long from = Now - days * 86400L;
            // Name matches ignore case, while account and detector must match exactly. Equal times
            // are ordered by the higher id first.
            Incident[] rows = src.Where(i => i.T >= from && (string.IsNullOrEmpty(name) || string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
                    && (string.IsNullOrEmpty(account) || i.Account == account) && (string.IsNullOrEmpty(detector) || i.Det == detector))
                .OrderByDescending(i => i.T).ThenByDescending(i => i.Id).Take(limit).ToArray();
            return new { incidents = rows, recorded = Recorded, flooded = Flooded };
        }

        /// <summary>
        /// A player asking for the incident last given them: the newest one of the account (and of the character, when a name is given) that is
        /// newer than the given moment and was more than logged or flagged. Only the detector, the wording, the outcome, the mode, the score and when;
        /// the evidence itself (level, place, the detector's numbers) stays with the staff.
        /// </summary>
        public static object LastFor(string name, string account, long since)
        {
            EnsureLoaded();
            for (int i = Recent.Count - 1; i >= 0; i--)
            {
                Incident x = Recent[i];
                if (x.T < since)
                {
                    break; // the list is oldest first: nothing newer is behind
                }

                if (x.Account == account && (string.IsNullOrEmpty(name) || string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                    && x.Action != AcAction.Log.ToString() && x.Action != AcAction.Flag.ToString())
                {
                    return new { t = x.T, det = x.Det, what = x.What, action = x.Action, mode = x.Mode, score = x.Score };
                }
            }

            return null;
        }

        /// <summary>The Anti-cheat page's player list: every account with a score, highest first; temp-banned accounts are flagged.</summary>
        public static object AdminScores(int limit)
        {
            EnsureLoaded();
            double half = HalfLifeHours?.Value ?? 24f;
            return Standings.Select(kv => new
            {
                account = kv.Key, score = Math.Round(AcLadder.Decayed(kv.Value.Score, Now - kv.Value.ScoreAt, half), 1),
                incidents = kv.Value.Incidents, unambiguous = kv.Value.Unambiguous.Count,
                last = Recent.LastOrDefault(i => i.Account == kv.Key), banned = Refuse(kv.Key) != null,
            }).Where(s => s.score >= 0.5).OrderByDescending(s => s.score).Take(Mathf.Clamp(limit, 1, 1000)).ToArray();
        }

        /// <summary>The settings page: current modes, ladder, retention.</summary>
        public static object AdminModes() => new
        {
            modes = Detectors.ToDictionary(d => d, d => ModeOf(d).ToString()),
            rules = Rules(), tempBanHours = TempBanHours?.Value ?? 24f, retentionDays = IncidentDays?.Value ?? 90,
            tolerances = AntiCheat.Tolerances(),
        };

        // ------------------------------------------------------- helpers & test ------------------------------------------------------- //

        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s ?? "";
            }

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (!char.IsControl(c))
                {
                    sb.Append(c);
                }
            }

            string clean = sb.ToString();
            return clean.Length <= max ? clean : clean.Substring(0, max);
        }

        /// <summary>Tests: a clean slate between outcome checks.</summary>
        public static void TestReset()
        {
            Standings.Clear();
            Flood.Clear();
            Suppressed.Clear();
        }

        /// <summary>The account's current standing, or null when it never had one.</summary>
        public static object StandingOf(string account) => account != null && Standings.TryGetValue(account, out AcStanding s)
            ? new { score = Math.Round(AcLadder.Decayed(s.Score, Now - s.ScoreAt, HalfLifeHours?.Value ?? 24f), 1), incidents = s.Incidents, unambiguous = s.Unambiguous.Count }
            : null;
    }
}
