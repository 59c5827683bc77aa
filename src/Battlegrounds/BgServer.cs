/*
 * Runs the server-side battlegrounds from a periodic Tick. Tick registers one routed RPC for
 * client requests and rebuilds a snapshot of online players' positions every quarter second, and
 * every routine below reads that snapshot. Requests add or remove queue entries or answer
 * invitations. Every two seconds Matchmake turns waiting entries into invitations to running or
 * new matches. Each second TickMatch moves a match through forming, prep, active and ended, while
 * flags and capture points are ticked every quarter second. Changes set a match's Dirty flag so
 * Broadcast pushes a fresh view to accepted players, and deserter deadlines and return spots are
 * kept in a per-world file that Load reads and Save writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Pvp;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;

namespace ValheimMMO.Battlegrounds
{
    /// <summary>
    /// The server-authoritative battlegrounds: queue, matchmaking by level
    /// bracket, matches on copies of each arena, objectives, honor and
    /// deserters. Every player, the host included, is tracked by name from
    /// the server's view of their character.
    ///
    ///   Queueing.
    ///     Solo players and parties queue for one map or any. Waiting entries
    ///     of a bracket first fill running matches of that bracket, then new
    ///     matches once each side has the map's minimum (waiting a while for
    ///     a full match first).
    ///
    ///   Matches.
    ///     Invited players accept before a deadline or leave the queue; a
    ///     match short of the minimum is cancelled and those who entered are
    ///     queued again. Preparation keeps everyone at their start, then CTF
    ///     (flag captures and returns) or Control (resources per tick by the
    ///     points held). Disconnected, idle or reported-AFK players are
    ///     removed as deserters; a side left empty too long loses.
    /// </summary>
    public static class BgServer
    {
        /// <summary>
        /// Filled by Bind. Until then each reader falls back to a built-in default through the
        /// null-conditional, and Enabled counts as true.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<int> _minPerSide, _deserterMinutes;
        static ConfigEntry<float> _readySeconds, _fillWait, _afkSeconds, _reportIdle, _grace, _emptyTeam;

        /// <summary>
        /// Also true before Bind has run, so an unbound server accepts queueing.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>
        /// Registers every battleground setting through ServerConfig. The values take effect from
        /// the next read, since no setting is cached elsewhere.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Battlegrounds", "Enabled", true,
                "Players can queue for battlegrounds");
            // A value of 0 (or less) hands the choice to each map's own minPerSide; see MinPerSide
            // below for the full order of precedence.
            _minPerSide = ServerConfig.Bind(config, "Battlegrounds", "MinPerSide", 0,
                "Players per side needed to start a match (0 = each map's own, 3 by default; " +
                "matches fill up to the map's team size)");
            _readySeconds = ServerConfig.Bind(config, "Battlegrounds", "ReadySeconds", 40f,
                "Seconds to accept a match that was found");
            _fillWait = ServerConfig.Bind(config, "Battlegrounds", "FillWaitSeconds", 30f,
                "A match that could start below full size waits this long for more players first");
            _deserterMinutes = ServerConfig.Bind(config, "Battlegrounds", "DeserterMinutes", 15,
                "Leaving a match early (or being removed as AFK) locks you out of the queue this long");
            _afkSeconds = ServerConfig.Bind(config, "Battlegrounds", "AfkSeconds", 180f,
                "A player who doesn't move this long in a running match is removed (0 = never)");
            _reportIdle = ServerConfig.Bind(config, "Battlegrounds", "ReportIdleSeconds", 45f,
                "A teammate reported AFK is removed once idle this long");
            _grace = ServerConfig.Bind(config, "Battlegrounds", "DisconnectGraceSeconds", 60f,
                "A disconnected player keeps their place this long");
            _emptyTeam = ServerConfig.Bind(config, "Battlegrounds", "EmptyTeamSeconds", 90f,
                "A match ends when one side has had nobody this long (the other side wins)");
        }

        /// <summary>
        /// Runtime values that win over the config and the map definitions. A negative value means
        /// unset. The integer pair only applies when above 0, so 0 also means unset there. The
        /// floats apply when 0 or above, so an override of 0 is a real value.
        /// </summary>
        public static class Overrides
        {
            public static int MinPerSide = -1, ScoreToWin = -1;
            public static float Prep = -1, Respawn = -1, End = -1, Ready = -1, FillWait = -1, Capture = -1,
                TimeLimit = -1, Afk = -1, ReportIdle = -1, EmptyTeam = -1, DropReturn = -1, DebuffAfter = -1;

            /// <summary>
            /// Puts every override back to unset, so config and map values apply again.
            /// </summary>
            public static void Reset()
            {
                MinPerSide = ScoreToWin = -1;
                Prep = Respawn = End = Ready = FillWait = Capture = TimeLimit =
                    Afk = ReportIdle = EmptyTeam = DropReturn = DebuffAfter = -1f;
            }
        }

        /// <summary>
        /// Picks the override when it is set. For example, Or(-1, 40) gives 40 and Or(0, 40) gives
        /// 0.
        /// </summary>
        static float Or(float over, float value) => over >= 0f ? over : value;

        /// <summary>
        /// Precedence is a positive override, then a positive config value, then the map's own
        /// minimum. With the override at -1, the config at 0 and a map minimum of 3, the result is
        /// 3.
        /// </summary>
        static int MinPerSide(BgMapDef m)
        {
            return Overrides.MinPerSide > 0 ? Overrides.MinPerSide
                : (_minPerSide != null && _minPerSide.Value > 0 ? _minPerSide.Value : m.minPerSide);
        }

        /// <summary>
        /// Only a positive override replaces the map's score. CTF counts captures toward it, and
        /// Control counts resources.
        /// </summary>
        static int ScoreToWin(BgMapDef m)
        {
            return Overrides.ScoreToWin > 0 ? Overrides.ScoreToWin : m.scoreToWin;
        }

        /// <summary>
        /// Seconds an invitee has to answer. The order is the override, then the config value, then
        /// 40 when Bind has not run.
        /// </summary>
        static float ReadySeconds => Or(Overrides.Ready, (_readySeconds?.Value ?? 40f));

        // Authoritative state

        public sealed class Entry
        {
            /// <summary>
            /// Id takes the shared counter with a "q" prefix. Map is "any" or a map id. MatchId is
            /// set while the members hold an invitation and is null while they wait to be matched.
            /// </summary>
            public string Id;
            public string Leader;
            public string Map = "any";
            /// <summary>
            /// Matchmaking only groups entries whose Bracket is the very same object (reference
            /// equality), not an equal copy.
            /// </summary>
            public BracketDef Bracket;
            public readonly List<string> Members = new List<string>();
            /// <summary>
            /// Levels and Classes are keyed case-insensitively by member name. Balance reads them
            /// for level sums and healer counts, and Invite copies them onto each MPlayer.
            /// </summary>
            public readonly Dictionary<string, int> Levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Seconds on the Now clock. Matchmaking serves the oldest first, and back-dating this
            /// value moves an entry forward.
            /// </summary>
            public double QueuedAt;
            public string MatchId;

            /// <summary>
            /// "any" matches every map. Otherwise the id is compared ignoring case.
            /// </summary>
            public bool Wants(BgMapDef m) => Map == "any" || string.Equals(Map, m.id, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One player's state inside a match. Team is 0 or 1, and all times are on the Now clock.
        /// </summary>
        public sealed class MPlayer
        {
            public string Name, Cls = "", QueueMap = "any", EntryId;
            public int Team, Level;
            /// <summary>
            /// Accepted is set once the player takes the invitation. Inside is set when they are
            /// sent into the arena. Fallen lasts from a reported death until RespawnAt.
            /// </summary>
            public bool Accepted, Inside, Fallen;
            /// <summary>
            /// InvitedUntil is the answer deadline. LastMoved and MovedFrom feed the AFK check.
            /// LastSeen feeds the disconnect grace. Graveyard is where the pending respawn happens.
            /// </summary>
            public double InvitedUntil, RespawnAt, LastMoved, LastSeen, JoinedAt;
            public Vector3 LastPos, MovedFrom, Graveyard;
            /// <summary>
            /// Obj1 counts flag captures and points taken, Obj2 counts flag returns, Hk counts
            /// honorable kills shared as a squad member, and Honor totals what this match awarded.
            /// </summary>
            public int Kills, Deaths, Hk, Obj1, Obj2, Honor;
            /// <summary>
            /// The names of teammates who reported this player AFK. A repeated report from the same
            /// teammate counts once, and the set is emptied as soon as the player moves.
            /// </summary>
            public readonly HashSet<string> ReportedBy = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The flag owned by Team. State cycles through "home", "carried" and "dropped". Pos is a
        /// world position that is reset to the stand while home.
        /// </summary>
        public sealed class FlagState
        {
            public int Team;
            public string State = "home", Carrier;
            public Vector3 Pos;
            /// <summary>
            /// DroppedAt starts the automatic return countdown. LeftHomeAt drives the debuff stacks
            /// in Stacks.
            /// </summary>
            public double DroppedAt, LeftHomeAt;
        }

        /// <summary>
        /// Owner and CapTeam use -1 for none. Progress runs from 0 to 1 for CapTeam and is reset to
        /// 0 when the point changes hands.
        /// </summary>
        public sealed class PointState
        {
            public int Owner = -1, CapTeam = -1;
            public float Progress;
            public bool Contested;
        }

        /// <summary>
        /// Phase runs "forming", "prep", "active", "ended". Winner is -2 while undecided, -1 for a
        /// draw, or the winning team.
        /// </summary>
        public sealed class Match
        {
            public string Id;
            public BgMapDef Map;
            public int Copy;
            public BracketDef Bracket;
            public readonly Dictionary<string, MPlayer> Players = new Dictionary<string, MPlayer>(StringComparer.OrdinalIgnoreCase);
            public string Phase = "forming";
            /// <summary>
            /// PhaseEnds is the deadline of forming, prep or ended. ActiveStart and ActiveEnds
            /// bound the fight, and LastObjectives gives the objective tick its time step.
            /// </summary>
            public double PhaseEnds, ActiveEnds, CreatedAt, LastObjectives, ActiveStart;
            /// <summary>
            /// CTF counts captures here. Control mirrors the floored Resources.
            /// </summary>
            public readonly int[] Score = new int[2];
            public readonly float[] Resources = new float[2];
            /// <summary>
            /// How many resource milestones each side has already been paid honor for, so each
            /// milestone pays once.
            /// </summary>
            public readonly int[] ResourceHonorPaid = new int[2];
            public int ResourceTicks;
            /// <summary>
            /// Empty arrays on maps without flags or points, so the loops over them do nothing.
            /// </summary>
            public FlagState[] Flags = new FlagState[0];
            public PointState[] Points = new PointState[0];
            public int Winner = -2;
            /// <summary>
            /// Game time at which a side was first seen empty, or -1 while it has players.
            /// </summary>
            public double EmptySince0 = -1, EmptySince1 = -1;
            public bool Dirty;
            /// <summary>
            /// Keyed "killer&gt;victim" to count repeated kills of the same player, which lowers
            /// the honor they give.
            /// </summary>
            public readonly Dictionary<string, int> KillPairs = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Both scan Players on every call and include invited players who have not accepted
            /// yet.
            /// </summary>
            public IEnumerable<MPlayer> Team(int t) => Players.Values.Where(p => p.Team == t);
            public int Count(int t) => Players.Values.Count(p => p.Team == t);
            /// <summary>
            /// Prep and active count as running. Forming and ended do not.
            /// </summary>
            public bool Running => Phase == "prep" || Phase == "active";
        }

        /// <summary>
        /// Kept in insertion order. Matchmaking sorts by QueuedAt rather than by position in the
        /// list.
        /// </summary>
        public static readonly List<Entry> Queue = new List<Entry>();
        public static readonly List<Match> Matches = new List<Match>();
        /// <summary>
        /// Shared by Tell and Log, which each trim it to the newest 200 lines.
        /// </summary>
        public static readonly List<string> EventLog = new List<string>();

        /// <summary>
        /// The part of the state saved per world. Deserters holds Unix-second end times, and
        /// returns holds an [x, y, z] position for each player sent into an arena.
        /// </summary>
        class StateFile
        {
            public Dictionary<string, long> deserters = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, float[]> returns = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase);
        }

        static StateFile _state = new StateFile();
        static string _world;
        /// <summary>
        /// Set whenever _state changes. Tick then saves once the five-second throttle allows it.
        /// </summary>
        static bool _dirty;

        /// <summary>
        /// One row of the per-tick snapshot: the routing id, the character name and the latest
        /// known position.
        /// </summary>
        sealed class Peer
        {
            public long Uid;
            public string Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// Rebuilt from scratch every quarter second and keyed case-insensitively by character
        /// name. "Online" throughout this code means present in this snapshot.
        /// </summary>
        static readonly Dictionary<string, Peer> Online = new Dictionary<string, Peer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The RPC instance the request handler is registered on. A new instance gets the handler
        /// registered again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Deadlines on Time.time for the quarter-second pass, the one-second pass, matchmaking and
        /// saving.
        /// </summary>
        static float _nextFast, _nextSecond, _nextMatchmake, _nextSave;
        /// <summary>
        /// Time of the last status message per name. Keys prefixed "home:" throttle the sends made
        /// by Intruders instead.
        /// </summary>
        static readonly Dictionary<string, float> LastStatus = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When a waiting queue member was first found offline, so they can be dropped after 30
        /// seconds.
        /// </summary>
        static readonly Dictionary<string, double> MissingSince = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One counter for both "q" entry ids and "bg" match ids.
        /// </summary>
        static int _ids;

        /// <summary>True while a player is away in another world; a queue entry with such a member waits.</summary>
        public static System.Func<string, bool> ExternalBusy;

        /// <summary>
        /// Game time in seconds since start. It stamps every in-memory deadline, while persisted
        /// deserter deadlines use Unix seconds instead.
        /// </summary>
        public static double Now => Time.time;
        static long Unix => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Tick

        public static void Tick()
        {
            // On a client, or before routed RPC exists, nothing runs. When no network object
            // exists at all, the whole in-memory state is dropped so the next session starts
            // clean.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    Queue.Clear(); Matches.Clear(); Online.Clear(); _world = null; _registeredOn = null;
                }
                return;
            }
            // Registration happens per RPC instance, so a recreated instance gets the handler
            // again.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_BgReq", RPC_Request);
            }
            var world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            // A change of world reloads the persisted state, which also clears the queue and the
            // matches.
            if (_world != world) Load(world);
            if (_dirty && Time.time >= _nextSave) Save();

            // Everything below runs at most every quarter second, even though Tick itself may be
            // called every frame.
            if (Time.time < _nextFast) return;
            _nextFast = Time.time + 0.25f;

            // Must come first: every routine below reads positions and presence from the fresh
            // snapshot.
            RefreshPeers();

            // Objectives run fast: pickup and capture frames are short.
            var now = Now;
            // A copy of the list is iterated, since the objective code can end a match while the
            // loop runs.
            foreach (var m in Matches.ToList()) TickObjectives(m, now);

            if (Time.time >= _nextSecond)
            {
                _nextSecond = Time.time + 1f;
                // TickMatch can cancel or close a match, which removes it from Matches, so the
                // copy is needed here.
                foreach (var m in Matches.ToList()) TickMatch(m, now);
                Intruders();
                // Once a second every match is broadcast whether dirty or not, which keeps
                // clients' timers current. Between seconds only dirty matches are sent.
                foreach (var m in Matches) { Broadcast(m); m.Dirty = false; }
            }
            else
            {
                foreach (var m in Matches.Where(x => x.Dirty).ToList()) { Broadcast(m); m.Dirty = false; }
            }

            if (Time.time >= _nextMatchmake)
            {
                // Queue status is pushed right after matchmaking so new invitations reach players
                // promptly.
                _nextMatchmake = Time.time + 2f;
                Matchmake(now);
                PushQueueStatus();
            }
        }

        /// <summary>
        /// Takes only ready peers whose name resolves. It prefers the position of the character's
        /// network object over the peer's reference position.
        /// </summary>
        static void RefreshPeers()
        {
            Online.Clear();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                var name = NameOf(peer.m_uid);
                if (name == null) continue;
                var at = peer.GetRefPos();
                if (!peer.m_characterID.IsNone())
                {
                    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo != null) at = zdo.GetPosition();
                }
                Online[name] = new Peer { Uid = peer.m_uid, Name = name, Pos = at };
            }
            // The host plays without a peer entry, so their local player is added under the
            // server's own id. It replaces any peer row with the same name.
            var me = Player.m_localPlayer;
            if (me != null)
            {
                Online[me.GetPlayerName()] = new Peer
                    { Uid = ZNet.GetUID(), Name = me.GetPlayerName(), Pos = me.transform.position };
            }
        }

        /// <summary>
        /// Resolution order is the host's local player for the server's own id, then the server's
        /// character record, then the peer's player name. It returns null when none of these gives
        /// a name, and callers then drop the request.
        /// </summary>
        public static string NameOf(long uid)
        {
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
            var owned = CharacterServer.CharacterOf(uid);
            if (owned != null) return owned;
            var peer = ZNet.instance.GetPeer(uid);
            return peer == null || string.IsNullOrEmpty(peer.m_playerName) ? null : peer.m_playerName;
        }

        /// <summary>
        /// True when the server holds the character for this id. In that case levels and party
        /// membership come from server records rather than from the client's request.
        /// </summary>
        static bool ServerCharacters(long uid) => CharacterServer.CharacterOf(uid) != null;

        /// <summary>
        /// Reads only the snapshot. An offline player gives false with a zero position.
        /// </summary>
        static bool PosOf(string name, out Vector3 pos)
        {
            if (Online.TryGetValue(name, out var p)) { pos = p.Pos; return true; }
            pos = Vector3.zero; return false;
        }

        // Queue

        static void RPC_Request(long sender, string op, string json)
        {
            // Every operation parses the JSON first, so a malformed body aborts any operation. The
            // exception is logged rather than thrown. An unknown op does nothing.
            try
            {
                var name = NameOf(sender);
                if (name == null) return;
                var req = BgNet.Read<BgRequest>(json);
                switch (op)
                {
                    case "queue":       QueueUp(sender, name, req); break;
                    case "leave_queue": LeaveQueue(name, "You left the queue."); break;
                    case "accept":      Answer(name, true); break;
                    case "decline":     Answer(name, false); break;
                    case "leave":       LeaveMatch(name, "You left the battleground."); break;
                    case "fell":        Fell(name, req.killer, req.Pos); break;
                    case "report":      Report(name, req.name); break;
                    // Info is answered straight to the sending id rather than by name.
                    case "info":        Send(sender, "info", Info(sender, name, req)); break;
                    case "status":      SendStatus(name); break;
                    case "where":       Where(name); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Battlegrounds: bad request '{op}' from {sender}: {e.Message}"); }
        }

        /// <summary>
        /// The smallest full match any map allows, counted as two sides at their minimum. For maps
        /// with minimums of 3 and 5 this gives 6, and it gives 2 when no maps exist.
        /// </summary>
        public static int MinPlayers()
        {
            return BgDefs.Maps.Select(m => 2 * MinPerSide(m)).DefaultIfEmpty(2).Min();
        }

        /// <summary>
        /// Queues a player coming from another realm. It returns a refusal message, or null on
        /// success. It also returns null when the player is already queued or in a match, in which
        /// case nothing changes.
        /// </summary>
        public static string EnqueueVisitor(string name, string map)
        {
            if (!Enabled) return "Battlegrounds are closed on this realm.";
            if (!Online.ContainsKey(name)) return "You are not in the world yet.";
            if (DeserterLeft(name) > 0) return "You are a deserter.";
            if (MatchOf(name) != null) return null;
            if (EntryOf(name) != null) return null;
            // The level comes from the server's character record, or 1 without one, and picks the
            // bracket. Having no bracket means the level is below the minimum.
            int level = CharacterServer.ByName(name)?.Level ?? 1;
            var b = BgDefs.BracketFor(level);
            if (b == null) return $"Battlegrounds open at level {BgDefs.Db.minLevel}.";
            string id = string.IsNullOrEmpty(map) || BgDefs.Get(map) == null ? "any" : map;
            // Back-dating by an hour puts the entry ahead of local entries in matchmaking order.
            // It also lets the entry clear the fill wait at once.
            var e = new Entry { Id = $"q{++_ids}", Leader = name, Map = id, QueuedAt = Now - 3600, Bracket = b };
            e.Members.Add(name);
            e.Levels[name] = level;
            e.Classes[name] = CharacterServer.ByName(name)?.ClassId ?? "";
            Queue.Add(e);
            Notice(name, "You are in the battleground queue with the players from other realms.");
            SendStatus(name);
            Log(name + " (a visitor) queued at the front, bracket " + b.Label);
            return null;
        }

        /// <summary>
        /// Checks the requester and each member, then builds one entry. Any failing check sends a
        /// notice and returns before the entry is added, so a refused request leaves the queue
        /// unchanged.
        /// </summary>
        static void QueueUp(long sender, string name, BgRequest req)
        {
            if (!Enabled) { Notice(name, "Battlegrounds are closed on this realm."); return; }
            var mine = MatchOf(name);
            // An accepted player cannot queue again. A player who is only invited is told to
            // answer the invitation first by the check that follows.
            if (mine != null && mine.Players.TryGetValue(name, out var mp) && mp.Accepted)
            {
                Notice(name, "You are already in a battleground."); return;
            }
            if (MatchOf(name) != null) { Notice(name, "A battle is waiting for you: enter it, or leave the queue first."); return; }
            // Map ids are compared in lower case. Any named map must exist and be enabled.
            var mapId = string.IsNullOrEmpty(req.map) ? "any" : req.map.ToLowerInvariant();
            if (mapId != "any")
            {
                if (BgDefs.Get(mapId) == null || !BgDefs.Get(mapId).enabled) { Notice(name, "No such battleground."); return; }
            }
            var names = new List<string> { name };
            if (req.party)
            {
                // The request must name the requester as the party leader, and a requester with
                // party members on the server's roster must lead that party.
                if (!string.Equals(req.leader, name, StringComparison.OrdinalIgnoreCase) || PartyRegistry.RosterOf(name).Count() > 1 && !PartyRegistry.LeadsGroup(name))
                {
                    Notice(name, "Only your party leader can queue the party."); return;
                }
                foreach (var m in req.roster)
                {
                    if (string.Equals(m, name, StringComparison.OrdinalIgnoreCase) ||
                        names.Contains(m, StringComparer.OrdinalIgnoreCase)) continue;
                    // When the server holds the requester's character, roster names not in the
                    // requester's party are skipped quietly. Otherwise the roster is taken as
                    // sent.
                    if (ServerCharacters(sender) && !PartyRegistry.SameParty(name, m)) continue;
                    names.Add(m);
                }
            }
            // Built before the member checks. The id counter advances even when the request is
            // refused later.
            var entry = new Entry { Id = $"q{++_ids}", Leader = name, Map = mapId, QueuedAt = Now };
            foreach (var m in names)
            {
                // Every member must be in the snapshot right now. One offline member rejects the
                // whole party.
                if (!Online.TryGetValue(m, out _)) { Notice(name, $"{m} is not online."); return; }
                var left = DeserterLeft(m);
                if (left > 0) { Notice(name, (m == name ? "You are" : m + " is") + " a deserter: no battlegrounds for " + Clock(left) + "."); return; }
                var already = MatchOf(m);
                if (already != null && already.Players.TryGetValue(m, out var amp) && amp.Accepted)
                {
                    Notice(name, m + " is already in a battleground."); return;
                }
                int level;
                // Server-held characters use their recorded level. Otherwise the requester's
                // reported level is used for the requester, and the other members take that same
                // reported level, at least 1.
                if (ServerCharacters(Online[m].Uid))
                {
                    var rec = CharacterServer.ByName(m);
                    level = rec == null ? 1 : rec.Level;
                }
                else level = m == name ? req.level : Mathf.Max(1, req.level);
                var cls = CharacterServer.ByName(m)?.ClassId;
                if (string.IsNullOrEmpty(cls)) cls = m == name ? req.cls : "";
                entry.Levels[m] = level;
                entry.Classes[m] = cls ?? "";
                entry.Members.Add(m);
            }
            // The bracket of the highest level must also contain the lowest. For example, with
            // brackets 10–19 and 20–29, levels 18 and 22 pick 20–29, which lacks 18, so the party
            // is refused.
            var min = entry.Levels.Values.Min();
            var max = entry.Levels.Values.Max();
            if (min < BgDefs.Db.minLevel) { Notice(name, $"Battlegrounds open at level {BgDefs.Db.minLevel}" + (names.Count > 1 ? " (for everyone in the party)." : ".")); return; }
            var br = BgDefs.BracketFor(max);
            if (br == null || !br.Has(min)) { Notice(name, "Your party spans more than one level bracket."); return; }
            entry.Bracket = br;
            // The party must fit the smallest team among the maps it accepts. With no map left to
            // match, the size is 0 and any party is refused.
            var size = (mapId == "any" ? BgDefs.Maps : BgDefs.Maps.Where(m => m.id == mapId)).Select(m => m.teamSize).DefaultIfEmpty(0).Min();
            if (entry.Members.Count > size) { Notice(name, $"Your party is larger than a team ({size})."); return; }
            // Taking members out of any older entry keeps each player in at most one entry.
            foreach (var m in entry.Members) RemoveFromQueue(m);
            Queue.Add(entry);
            var which = mapId == "any" ? "any battleground" : BgDefs.Get(mapId).name;
            foreach (var m in entry.Members)
            {
                Notice(m, m == name ? $"You joined the queue for {which} (bracket {br.Label})." : $"{name} queued your party for {which} (bracket {br.Label}).");
                SendStatus(m);
            }
            Log($"{name} queued for {mapId} ({entry.Members.Count} players, bracket {br.Label})");
        }

        /// <summary>
        /// Removes the name from every entry and deletes entries left empty. It does not touch any
        /// match the entry was invited to.
        /// </summary>
        static void RemoveFromQueue(string name)
        {
            foreach (var e in Queue.ToList())
            {
                e.Members.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (e.Members.Count == 0) Queue.Remove(e);
            }
        }

        /// <summary>
        /// Leaving while an invitation is pending counts as declining it, which also removes the
        /// player from the forming match.
        /// </summary>
        static void LeaveQueue(string name, string why)
        {
            var e = EntryOf(name);
            if (e == null) { SendStatus(name); return; }
            var m = e.MatchId != null ? Matches.FirstOrDefault(x => x.Id == e.MatchId) : null;
            if (m != null && m.Players.TryGetValue(name, out var mp) && !mp.Accepted) { Answer(name, false); return; }
            RemoveFromQueue(name);
            Notice(name, why);
            SendStatus(name);
        }

        /// <summary>
        /// Finds the first entry containing the name, ignoring case.
        /// </summary>
        public static Entry EntryOf(string name) =>
            Queue.FirstOrDefault(e => e.Members.Contains(name, StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Includes players who are invited but have not accepted yet.
        /// </summary>
        public static Match MatchOf(string name) =>
            Matches.FirstOrDefault(m => m.Players.ContainsKey(name));

        static void Matchmake(double now)
        {
            // Pruning runs even while battlegrounds are disabled. A waiting member missing from
            // the snapshot for more than 30 seconds is removed from the queue.
            foreach (var e in Queue.Where(x => x.MatchId == null).ToList())
            {
                foreach (var n in e.Members.ToList())
                {
                    if (Online.ContainsKey(n)) { MissingSince.Remove(n); continue; }
                    if (!MissingSince.TryGetValue(n, out var since)) MissingSince[n] = since = now;
                    if (now - since > 30) { RemoveFromQueue(n); MissingSince.Remove(n); Log(n + " left the queue (offline)"); }
                }
            }
            if (!Enabled) return;

            // Only entries with every member online and nobody away elsewhere are considered,
            // oldest first.
            foreach (var br in BgDefs.Db.brackets)
            {
                var waiting = Queue.Where(e => e.MatchId == null && ReferenceEquals(e.Bracket, br)
                    && e.Members.All(Online.ContainsKey)
                    && !e.Members.Any(n => ExternalBusy != null && ExternalBusy(n)))  // some of the squad is away: it waits
                    .OrderBy(e => e.QueuedAt).ToList();
                if (waiting.Count == 0) continue;
                // An incomplete match of the same bracket takes people first.
                foreach (var m in Matches.Where(x => ReferenceEquals(x.Bracket, br) && x.Running
                    && x.Winner == -2 && (x.Phase == "prep" || x.ActiveEnds - now > 180)))
                {
                    // First fills running matches of this bracket that are in prep or have more
                    // than 180 seconds left. The smaller side is tried first, and the other side
                    // if the entry overflows it. The invitation happens only if the entry fits and
                    // the sides then differ by at most max(1, entry size). For example, at 4 v 3
                    // with a team size of 5, an entry of 2 joins side 1: 3+2 = 5 fits, and |5−4| =
                    // 1 ≤ 2.
                    foreach (var e in waiting.Where(x => x.MatchId == null && x.Wants(m.Map)).ToList())
                    {
                        int team = m.Count(0) > m.Count(1) ? 1 : 0;
                        if (m.Count(team) + e.Members.Count > m.Map.teamSize) team = 1 - team;
                        if (m.Count(team) + e.Members.Count <= m.Map.teamSize &&
                            Math.Abs(m.Count(team) + e.Members.Count - m.Count(1 - team)) <=
                            Math.Max(1, e.Members.Count))
                            Invite(m, e, team);
                    }
                }
                // Maps are tried in order of how many waiting players accept them, so the most
                // wanted map forms first.
                foreach (var map in BgDefs.Maps.OrderByDescending(mp =>
                    waiting.Where(e => e.MatchId == null && e.Wants(mp)).Sum(e => e.Members.Count)))
                {
                    var pick = waiting.Where(e => e.MatchId == null && e.Wants(map)).ToList();
                    var total = pick.Sum(e => e.Members.Count);
                    var min = MinPerSide(map);
                    var max = map.teamSize;
                    // With a minimum of 3 and a team size of 5, 7 waiting players are enough (at
                    // least 6). Since 7 is under 10, the match still waits until the oldest entry
                    // has queued for the fill wait, 30 seconds by default.
                    if (total < 2 * min) continue;
                    if (total < 2 * max && now - pick[0].QueuedAt < Or(Overrides.FillWait, (_fillWait?.Value ?? 30f)))
                        continue; // give it a moment so a full match can form

                    // Every copy of this map is busy, ended matches included until they close, so
                    // this map is skipped this round.
                    int copy = FreeCopy(map);
                    if (copy < 0) continue;
                    var chosen = new List<Entry>();
                    int size = 0;
                    // Oldest first. An entry that would push the total past two full teams is
                    // skipped, and later, smaller entries may still fit.
                    foreach (var e in pick)
                    {
                        if (size + e.Members.Count > 2 * max) continue;
                        chosen.Add(e);
                        size += e.Members.Count;
                    }
                    // When the sides can't both reach the minimum, the entries keep a null MatchId
                    // and are tried again on the next pass.
                    if (!Balance(chosen, max, min, out var teams)) continue;

                    // While forming, PhaseEnds is the answer deadline, set to the same moment as
                    // each invitee's deadline.
                    var match = new Match
                    {
                        Id = $"bg{++_ids}",
                        Map = map,
                        Copy = copy,
                        Bracket = br,
                        CreatedAt = now,
                        PhaseEnds = now + ReadySeconds,
                        Flags = map.Ctf ? new[] { new FlagState { Team = 0 }, new FlagState { Team = 1 } } : new FlagState[0],
                        Points = map.Control ? map.points.Select(a => new PointState()).ToArray() : new PointState[0],
                    };
                    // Each flag starts at its own team's stand on this copy.
                    for (int t = 0; t < 2 && t < map.flags.Count; t++)
                    {
                        match.Flags[t].Pos = BgDefs.ToWorld(map, copy,
                            map.flags[t].x, map.flags[t].z, map.flags[t].y);
                    }
                    Matches.Add(match);
                    for (int t = 0; t < 2; t++)
                        foreach (var e in teams[t])
                            Invite(match, e, t);
                    Log($"match {match.Id}: {map.name} copy {copy + 1}, bracket {br.Label}, {match.Count(0)} v {match.Count(1)}");
                }
            }
        }

        /// <summary>
        /// Returns the lowest copy index not used by any match of this map, or -1 when all copies
        /// are taken. A match holds its copy until it is closed or cancelled.
        /// </summary>
        static int FreeCopy(BgMapDef map)
        {
            for (int c = 0; c < map.copies; c++)
                if (!Matches.Any(m => ReferenceEquals(m.Map, map) && m.Copy == c)) return c;
            return -1;
        }

        /// <summary>
        /// A class counts as a healer when its roles text contains "Healer" in any case. An unknown
        /// class does not count.
        /// </summary>
        static bool IsHealer(string cls)
        {
            return (ClassRegistry.Get(cls)?.Roles ?? "").IndexOf("Healer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Splits the picked entries into two sides of at most <paramref name="max"/>, evening out head
        /// count, healers and level sums; false when a side ends up below <paramref name="min"/>.</summary>
        public static bool Balance(List<Entry> pick, int max, int min, out List<Entry>[] teams)
        {
            teams = new[] { new List<Entry>(), new List<Entry>() };
            var count = new int[2];
            var hk = new int[2];
            var healers = new int[2];
            // Larger entries are placed first, then higher level sums, then older entries. An
            // entry goes to the side with fewer heads. On a tie it goes to the side with fewer
            // healers when it brings healers, otherwise to the side with the lower level sum. If
            // that side would pass max it tries the other side, and it is left out when neither
            // fits.
            foreach (var e in pick.OrderByDescending(e => e.Members.Count).ThenByDescending(e =>
                e.Levels.Values.Sum()).ThenBy(e => e.QueuedAt))
            {
                var h = e.Members.Count(n => IsHealer(e.Classes.TryGetValue(n, out var c2) ? c2 : ""));
                int side;
                if (count[0] != count[1]) side = count[0] < count[1] ? 0 : 1;
                else if (h > 0 && healers[0] != healers[1]) side = healers[0] < healers[1] ? 0 : 1;
                else side = hk[0] <= hk[1] ? 0 : 1;
                if (count[side] + e.Members.Count > max) side = 1 - side;
                if (count[side] + e.Members.Count > max) continue;
                teams[side].Add(e);
                count[side] += e.Members.Count;
                hk[side] += e.Levels.Values.Sum();
                healers[side] += h;
            }
            // Entries are taken off the larger side, not moved across, and they simply stay
            // queued. For example, at 5 v 2 the newest entry of at most 3 is dropped. Without one,
            // the smallest and newest entry is dropped.
            while (Math.Abs(count[0] - count[1]) > 1)
            {
                var big = count[0] > count[1] ? 0 : 1;
                var mv = teams[big].Where(e => e.Members.Count <= count[big] - count[1 - big])
                    .OrderByDescending(e => e.QueuedAt).FirstOrDefault()
                    ?? teams[big].OrderBy(e => e.Members.Count).ThenByDescending(e => e.QueuedAt).First();
                teams[big].Remove(mv);
                count[big] -= mv.Members.Count;
                if (mv.Members.Count == 0) break; // defensive: nothing more to move
            }
            // Both sides must reach the minimum, so a pick trimmed too far fails and waits for the
            // next pass.
            return count[0] >= min && count[1] >= min;
        }

        /// <summary>
        /// Marks the entry as invited and adds each member with one shared deadline. A player
        /// already listed under the same name is replaced. Each member's status update carries the
        /// invitation.
        /// </summary>
        static void Invite(Match m, Entry e, int team)
        {
            e.MatchId = m.Id;
            var until = Now + ReadySeconds;
            foreach (var n in e.Members)
            {
                m.Players[n] = new MPlayer
                {
                    Name = n, Team = team, EntryId = e.Id, InvitedUntil = until,
                    JoinedAt = Now, LastMoved = Now, LastSeen = Now,
                    Level = e.Levels.TryGetValue(n, out var l) ? l : 1,
                    Cls = e.Classes.TryGetValue(n, out var c) ? c : "",
                    QueueMap = e.Map,
                };
                SendStatus(n);
            }
            m.Dirty = true;
        }

        /// <summary>
        /// Does nothing but resend the status when the player has no match or has already accepted.
        /// Accepting a match that has ended drops the player from it and clears their entry's
        /// MatchId, so they wait in the queue again.
        /// </summary>
        static void Answer(string name, bool accept)
        {
            var m = MatchOf(name);
            if (m == null || !m.Players.TryGetValue(name, out var p) || p.Accepted) { SendStatus(name); return; }
            if (accept && m.Phase == "ended")
            {
                // The match finished while they were reading the invitation:
                // back to the queue rather than into a fight that's over.
                Notice(name, m.Map.name + " is already over. You stay in the queue.");
                m.Players.Remove(name);
                var again = EntryOf(name);
                if (again != null) again.MatchId = null;
                SendStatus(name);
                return;
            }
            // Declining removes the player from the match and from the queue entirely.
            if (!accept)
            {
                m.Players.Remove(name);
                RemoveFromQueue(name);
                Notice(name, "You left the queue.");
                SendStatus(name);
                m.Dirty = true;
                return;
            }
            // Without a known position the acceptance is ignored. The player stays invited and can
            // answer again before the deadline.
            if (!PosOf(name, out var pos)) return;
            p.Accepted = true;
            p.LastMoved = p.LastSeen = p.JoinedAt = Now;
            // The return spot is saved only when the player stands outside every arena footprint
            // (with a 20-unit margin), so re-accepting from inside an arena keeps the earlier
            // spot.
            if (!BgDefs.FindXZ(pos, out _, out _, 20f))
            {
                _state.returns[name] = new[] { pos.x, pos.y, pos.z }; _dirty = true;
            }
            // The accepted player leaves their entry. Other members who have not answered keep it,
            // and an entry left empty is removed.
            var entry = Queue.FirstOrDefault(e => e.Id == p.EntryId);
            if (entry != null)
            {
                entry.Members.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (entry.Members.Count == 0) Queue.Remove(entry);
            }
            SendIn(m, p);
            SendStatus(name);
            m.Dirty = true;
        }

        /// <summary>
        /// Picks a spawn by hashing the name, so a player gets the same spot each time within a
        /// running process. Spawn uses the same formula, so prep resets send players back to that
        /// same spot.
        /// </summary>
        static void SendIn(Match m, MPlayer p)
        {
            var b = m.Map.bases[p.Team];
            var spot = b.spawns[Mathf.Abs(p.Name.GetHashCode()) % b.spawns.Count];
            var enter = new BgEnter { match = m.Id, map = m.Map.id, copy = m.Copy, team = p.Team, yaw = spot.yaw };
            // Somebody entering a battle already under way comes in at their graveyard,
            // not at the pre-match spawn.
            var at = m.Phase == "active" ? Graveyard(m, p.Team, null) : BgDefs.ToWorld(m.Map, m.Copy, spot.x, spot.z, spot.y + 0.6f);
            enter.x = at.x; enter.y = at.y; enter.z = at.z;
            if (Online.TryGetValue(p.Name, out var peer)) Send(peer.Uid, "enter", enter);
            // Marked inside even when the player is offline and no enter message could be sent.
            p.Inside = true;
            Log(p.Name + " enters " + m.Map.name + " (" + m.Id + ") for the " + BgDefs.TeamName(p.Team));
        }

        // Phases and flow

        static void TickMatch(Match m, double now)
        {
            // Players are handled before the phase logic, so removals here already count in the
            // checks below.
            foreach (var p in m.Players.Values.ToList())
            {
                if (Online.ContainsKey(p.Name)) p.LastSeen = now;
                if (!p.Accepted)
                {
                    // A pending invitation lapses once its deadline passes or when the invitee is
                    // offline at a one-second tick. The player then leaves the queue entirely.
                    if (now > p.InvitedUntil || !Online.ContainsKey(p.Name))
                    {
                        m.Players.Remove(p.Name);
                        RemoveFromQueue(p.Name);
                        Notice(p.Name, $"You didn't enter {m.Map.name} in time and left the queue.");
                        SendStatus(p.Name);
                        m.Dirty = true;
                    }
                    continue;
                }
                // Applies to accepted players only, and not after the match has ended. Going
                // unseen for longer than the grace period counts as deserting.
                if (now - p.LastSeen > (_grace?.Value ?? 60f) && m.Phase != "ended")
                {
                    Remove(m, p, true, "disconnected");
                    continue;
                }
                if (p.Fallen && now >= p.RespawnAt) Respawn(m, p);
            }

            switch (m.Phase)
            {
                // Declines and lapsed invitations have already been removed above. So "all
                // accepted" means everyone left has answered, and then the match starts without
                // waiting for the deadline.
                case "forming":
                    // Once everyone has answered or the deadline passed, the match starts
                    // if both sides reach the per-map minimum, otherwise it is cancelled.
                    if (m.Players.Values.All(p => p.Accepted) || now >= m.PhaseEnds)
                    {
                        var min = MinPerSide(m.Map);
                        if (m.Count(0) >= min && m.Count(1) >= min)
                        {
                            m.Phase = "prep";
                            m.PhaseEnds = now + Or(Overrides.Prep, m.Map.prepSeconds);
                            Tell(m, $"{m.Map.name}: the battle begins in {Mathf.RoundToInt((float)(m.PhaseEnds - now))} seconds.", "#ffd75e", true);
                            Log($"{m.Id} prep ({m.Count(0)} v {m.Count(1)})");
                        }
                        else Cancel(m, "not enough players entered");
                    }
                    break;

                // The 8-second delay after joining lets an arriving player land before being
                // pulled back. The 4- and 3-unit margins keep players near an edge from being
                // teleported repeatedly.
                case "prep":
                    // Everyone stays at their start until the battle begins.
                    foreach (var p in m.Players.Values.Where(x => x.Inside && Online.ContainsKey(x.Name)))
                    {
                        var local = BgDefs.ToLocal(m.Map, m.Copy, Online[p.Name].Pos);
                        if (BgDefs.Inside(m.Map, m.Copy, Online[p.Name].Pos, 4f)
                            && !m.Map.bases[p.Team].start.Contains(local.x, local.z, 3f) && now - p.JoinedAt > 8)
                            Send(Online[p.Name].Uid, "goto", BgSpot.At(Spawn(m, p), 0, 0));
                    }
                    if (now >= m.PhaseEnds)
                    {
                        m.Phase = "active";
                        m.ActiveStart = now;
                        m.ActiveEnds = now + Or(Overrides.TimeLimit, m.Map.timeLimit);
                        // Flags start the fight at home, whatever happened to them during prep.
                        foreach (var f in m.Flags) { f.State = "home"; f.Carrier = null; }
                        Tell(m, "The battle has begun!", "#ffd75e", true);
                        Log(m.Id + " active");
                    }
                    break;

                case "active":
                    Afk(m, now);
                    if (m.Winner == -2 && now >= m.ActiveEnds)
                    {
                        // CTF compares captures and Control compares floored resources. Equal
                        // values give -1, a draw.
                        var a = m.Map.Ctf ? m.Score[0] : Mathf.FloorToInt(m.Resources[0]);
                        var b = m.Map.Ctf ? m.Score[1] : Mathf.FloorToInt(m.Resources[1]);
                        End(m, a > b ? 0 : b > a ? 1 : -1, "time is up");
                    }
                    // For example, with the default 90 seconds, a side empty since second 100
                    // loses at the first one-second tick after second 190. The timer resets as
                    // soon as anyone is on that side again.
                    if (m.Winner == -2)
                    {
                        // A side that has had nobody for too long loses.
                        for (int t = 0; t < 2; t++)
                        {
                            var since = t == 0 ? m.EmptySince0 : m.EmptySince1;
                            if (m.Count(t) == 0) { if (since < 0) since = now; }
                            else since = -1;
                            if (t == 0) m.EmptySince0 = since; else m.EmptySince1 = since;
                            if (since >= 0 && now - since > Or(Overrides.EmptyTeam, (_emptyTeam?.Value ?? 90f)) && m.Winner == -2)
                                End(m, 1 - t, "the " + BgDefs.TeamName(t) + " have left the field");
                        }
                    }
                    break;

                case "ended":
                    // Closing removes the match and frees its copy. Players who never entered get
                    // their entry's MatchId cleared, so they are matched again.
                    if (now >= m.PhaseEnds)
                    {
                        Matches.Remove(m);
                        foreach (var p in m.Players.Values.ToList())
                        {
                            if (p.Inside) SendHome(p.Name, "The battle is over.");
                            else
                            {
                                var e = Queue.FirstOrDefault(x => x.Id == p.EntryId);
                                if (e != null) e.MatchId = null;
                            }
                            SendStatus(p.Name);
                        }
                        Log(m.Id + " closed");
                    }
                    break;
            }
        }

        /// <summary>
        /// Each accepted player is queued again as a one-person entry with their original map
        /// choice and the match's bracket, back-dated ten minutes to go ahead of newer entries.
        /// Invitees who never accepted keep their original entries, which are released by clearing
        /// MatchId below.
        /// </summary>
        static void Cancel(Match m, string why)
        {
            foreach (var p in m.Players.Values.ToList())
            {
                if (p.Inside) SendHome(p.Name, $"{m.Map.name} could not start ({why}). You are back in the queue.");
                var e = new Entry { Id = $"q{++_ids}", Leader = p.Name, Map = p.QueueMap, Bracket = m.Bracket, QueuedAt = Now - 600 };
                e.Members.Add(p.Name);
                e.Levels[p.Name] = p.Level;
                e.Classes[p.Name] = p.Cls;
                if (p.Accepted) Queue.Add(e);
            }
            foreach (var e in Queue.Where(x => x.MatchId == m.Id)) e.MatchId = null;
            Matches.Remove(m);
            // Runs after the match is removed, so each status shows the player as queued rather
            // than in a match.
            foreach (var p in m.Players.Values) SendStatus(p.Name);
            Log($"{m.Id} cancelled ({why})");
        }

        /// <summary>
        /// A second call does nothing once a winner is set. Honor goes to accepted players only:
        /// draw, win or loss amounts from the honor table.
        /// </summary>
        static void End(Match m, int winner, string why)
        {
            if (m.Winner != -2) return;
            m.Winner = winner;
            m.Phase = "ended";
            m.PhaseEnds = Now + Or(Overrides.End, m.Map.endSeconds);
            var honor = BgDefs.Db.honor;
            foreach (var p in m.Players.Values.Where(x => x.Accepted))
            {
                int award = winner == -1 ? honor.draw : (p.Team == winner ? honor.win : honor.loss);
                string word = winner == -1 ? "draw" : (p.Team == winner ? "victory" : "defeat");
                Honor(m, p, award, m.Map.name + ": " + word);
            }
            foreach (var f in m.Flags) { f.State = "home"; f.Carrier = null; }
            // The share of the active time used is handed over. With a 600-second limit and an end
            // 150 seconds in, this is 0.25. It is 1 when no active span exists, for example when
            // an admin ends a match still in prep.
            var dur = m.ActiveEnds - m.ActiveStart;
            WinTrading.OnMatchEnd(m.Map.name, winner, m.Players.Values.Where(x => x.Accepted).Select(x =>
                new WinTrading.Entry { Name = x.Name, Team = x.Team, Kills = x.Kills, Objectives = x.Obj1 + x.Obj2 }).ToList(),
                dur > 0 ? (float)((Now - m.ActiveStart) / dur) : 1f);
            var text = winner == -1 ? m.Map.name + " ends in a draw (" + why + ")."
                : "The " + BgDefs.TeamName(winner) + " win " + m.Map.name + "! (" + why + ")";
            Tell(m, text, winner >= 0 ? BgDefs.Team(winner).color : "#ffd75e", true);
            Log($"{m.Id} ended: {text} score {m.Score[0]}-{m.Score[1]} resources {m.Resources[0]:0}-{m.Resources[1]:0}");
            m.Dirty = true;
        }

        /// <summary>
        /// Any carried flag is dropped first. The deserter lockout applies only while the match
        /// runs undecided and the player had accepted. A negative configured duration locks them
        /// out for zero minutes.
        /// </summary>
        static void Remove(Match m, MPlayer p, bool deserter, string why)
        {
            DropFlag(m, p.Name);
            m.Players.Remove(p.Name);
            m.Dirty = true;
            bool running = m.Running && m.Winner == -2;
            if (deserter && running && p.Accepted)
            {
                _state.deserters[p.Name] = Unix + Math.Max(0, _deserterMinutes?.Value ?? 15) * 60L;
                _dirty = true;
            }
            if (p.Inside) SendHome(p.Name, deserter && running
                ? $"You left {m.Map.name}: deserter, no battlegrounds for {_deserterMinutes?.Value ?? 15} minutes."
                : $"You left {m.Map.name}.");
            if (running) Tell(m, p.Name + " has left the battle (" + why + ").", "#ada18c", false);
            SendStatus(p.Name);
            Log(p.Name + " removed from " + m.Id + " (" + why + (deserter && running ? ", deserter" : "") + ")");
        }

        /// <summary>
        /// With no match the player is resynchronised through Where. With a pending invitation,
        /// leaving counts as declining. Otherwise leaving marks them as a deserter.
        /// </summary>
        static void LeaveMatch(string name, string why)
        {
            var m = MatchOf(name);
            if (m == null || !m.Players.TryGetValue(name, out var p)) { Where(name); return; }
            if (!p.Accepted) { Answer(name, false); return; }
            Remove(m, p, true, "left early");
        }

        // AFK

        static void Afk(Match m, double now)
        {
            // Only players inside the arena with a known position are checked. Standing outside
            // the arena footprint (2-unit margin), being fallen, or moving more than 1.5 units
            // from the last anchor resets the idle timer. Moving also clears the reports.
            float timeout = Or(Overrides.Afk, (_afkSeconds?.Value ?? 180f));
            float reported = Or(Overrides.ReportIdle, (_reportIdle?.Value ?? 45f));
            foreach (var p in m.Players.Values.Where(x => x.Inside).ToList())
            {
                if (!Online.TryGetValue(p.Name, out var peer)) continue;
                if (!BgDefs.Inside(m.Map, m.Copy, peer.Pos, 2f)) { p.MovedFrom = peer.Pos; p.LastMoved = now; continue; }
                if (p.Fallen || Vector3.Distance(peer.Pos, p.MovedFrom) > 1.5f) { p.MovedFrom = peer.Pos; p.LastMoved = now; p.ReportedBy.Clear(); }
                var idle = now - p.LastMoved;
                // A timeout of 0 or less turns the inactivity removal off. Reported players are
                // still handled below.
                if (timeout > 0 && idle > timeout) { Remove(m, p, true, "inactive"); continue; }
                // Enough of the team says you are afk: the fight shouldn't wait for them.
                int need = Mathf.Clamp((m.Count(p.Team) - 1) / 3, 1, 3);
                if (p.ReportedBy.Count >= need && idle > reported) Remove(m, p, true, "reported AFK");
            }
        }

        /// <summary>
        /// Only during the active phase, and only against a teammate other than oneself.
        /// </summary>
        static void Report(string reporter, string target)
        {
            var m = MatchOf(reporter);
            if (m == null || m.Phase != "active" || !m.Players.TryGetValue(reporter, out var rp))
            { Notice(reporter, "You can only report a teammate in a running battleground."); return; }
            var reported = m.Players.Values.FirstOrDefault(x => string.Equals(x.Name, target, StringComparison.OrdinalIgnoreCase));
            if (reported == null || reported.Team != rp.Team || ReferenceEquals(reported, rp))
            { Notice(reporter, "Report a teammate of yours."); return; }
            reported.ReportedBy.Add(reporter);
            Notice(reporter, $"You reported {reported.Name} as AFK. If they stay idle they will be removed.");
            Notice(reported.Name, "You were reported AFK. Move, or you will be removed from the battle (deserter).", true, "#ffd75e");
            Log(reporter + " reported " + reported.Name + " AFK in " + m.Id);
        }

        // Deaths, respawn, kills

        static void Fell(string name, string killerName, Vector3 reported)
        {
            // The client reports its own death. A second report while still fallen is ignored, so
            // a death is counted and rewarded once.
            var m = MatchOf(name);
            if (m == null || !m.Players.TryGetValue(name, out var p) || !p.Inside) { Where(name); return; }
            if (p.Fallen) return;
            // The tracked position is trusted when it lies within the arena (10-unit margin).
            // Otherwise the client's reported spot is used.
            var at = PosOf(name, out var tracked) && BgDefs.Inside(m.Map, m.Copy, tracked, 10f) ? tracked : reported;
            p.Fallen = true;
            // Deaths in prep don't count. The player respawns at their own spawn after 3 seconds
            // instead of at a graveyard.
            p.Deaths += m.Phase == "active" ? 1 : 0;
            p.Graveyard = m.Phase == "active" ? Graveyard(m, p.Team, at) : Spawn(m, p);
            float seconds = m.Phase == "active" ? Or(Overrides.Respawn, m.Map.respawnSeconds) : 3;
            p.RespawnAt = Now + seconds;
            DropFlag(m, name, at);
            if (Online.TryGetValue(name, out var peer)) Send(peer.Uid, "fallen", BgSpot.At(p.Graveyard, 0, seconds));

            // Kill credit needs an enemy killer found in this match, and only during the active
            // phase.
            MPlayer killer = string.IsNullOrEmpty(killerName) ? null
                : m.Players.Values.FirstOrDefault(x => string.Equals(x.Name, killerName, StringComparison.OrdinalIgnoreCase));
            if (killer != null && killer.Team != p.Team && m.Phase == "active")
            {
                killer.Kills++;
                var honor = BgDefs.Db.honor;
                var pair = killer.Name + ">" + name;
                m.KillPairs.TryGetValue(pair, out var repeats);
                m.KillPairs[pair] = repeats + 1;
                // Killing the same player again and again is worth less each time.
                float cut = Mathf.Max(0f, 1f - honor.killRepeatCut * repeats);
                // Teammates within range share the honour.
                var squad = m.Team(killer.Team).Where(x => ReferenceEquals(x, killer) ||
                    (!x.Fallen && PosOf(x.Name, out var xp) && Vector3.Distance(xp, at) <= honor.killRange)).ToList();
                int share = cut <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(honor.kill * cut / squad.Count));
                foreach (var t in squad)
                {
                    t.Hk++;
                    if (share > 0) Honor(m, t, share, "honorable kill: " + name);
                }
                Notice(killer.Name, "Honorable kill: " + name + (share > 0 ? $" (+{share} honor)" : " (no honor: killed too often)"));
                Notice(name, killer.Name + " has slain you.");
            }
            m.Dirty = true;
            Log(name + " fell in " + m.Id + (killer != null ? " (killed by " + killer.Name + ")" : ""));
        }

        /// <summary>
        /// Clearing the anchor makes the next AFK check count the respawn as movement, so the idle
        /// timer starts fresh where the player reappears.
        /// </summary>
        static void Respawn(Match m, MPlayer p)
        {
            p.Fallen = false;
            p.MovedFrom = Vector3.zero;
            if (Online.TryGetValue(p.Name, out var peer)) Send(peer.Uid, "respawn", BgSpot.At(p.Graveyard, 0, 0));
            m.Dirty = true;
        }

        static Vector3 Spawn(Match m, MPlayer p)
        {
            var b = m.Map.bases[p.Team];
            var spot = b.spawns[Mathf.Abs(p.Name.GetHashCode()) % b.spawns.Count];
            return BgDefs.ToWorld(m.Map, m.Copy, spot.x, spot.z, spot.y + 0.6f);
        }

        /// <summary>
        /// Defaults to the team's base graveyard. On Control maps with a given position, any point
        /// the team owns replaces it, because the base is never measured. Among owned points, the
        /// graveyard closest by local X plus Z distance wins.
        /// </summary>
        public static Vector3 Graveyard(Match m, int team, Vector3? near)
        {
            var best = m.Map.bases[team].graveyard;
            if (m.Map.Control && near.HasValue)
            {
                var local = BgDefs.ToLocal(m.Map, m.Copy, near.Value);
                float bestDist = float.MaxValue;
                for (int i = 0; i < m.Points.Length; i++)
                {
                    if (m.Points[i].Owner != team) continue;
                    var g = m.Map.points[i].graveyard;
                    float d = Mathf.Abs(g.x - local.x) + Mathf.Abs(g.z - local.z);
                    if (d < bestDist) { bestDist = d; best = g; }
                }
            }
            return BgDefs.ToWorld(m.Map, m.Copy, best.x, best.z, best.y + 0.6f);
        }

        // Objectives

        static IEnumerable<MPlayer> Able(Match m) =>
            m.Players.Values.Where(p => p.Inside && !p.Fallen && Online.ContainsKey(p.Name)
                && BgDefs.Inside(m.Map, m.Copy, Online[p.Name].Pos, 2f));

        /// <summary>
        /// Runs only while active and undecided. The step is the real time since the last run
        /// clamped to 0.05–1 seconds, or 0.25 on the first run. Only capture points use the step.
        /// </summary>
        static void TickObjectives(Match m, double now)
        {
            if (m.Phase != "active" || m.Winner != -2) return;
            float dt = m.LastObjectives > 0 ? Mathf.Clamp((float)(now - m.LastObjectives), 0.05f, 1f) : 0.25f;
            m.LastObjectives = now;
            if (m.Map.Ctf) { TickFlags(m, now); return; }
            TickPoints(m, now, dt);
        }

        /// <summary>
        /// Flag t stands at map.flags[t] and can only be taken by the other team. The carrier
        /// scores by bringing it to their own stand.
        /// </summary>
        static void TickFlags(Match m, double now)
        {
            var map = m.Map;
            var able = Able(m).ToList();
            for (int t = 0; t < m.Flags.Length; t++)
            {
                var f = m.Flags[t];
                // The flag of team t sits on team t's side and can be taken by the other team.
                var stand = BgDefs.ToWorld(map, m.Copy, map.flags[t].x, map.flags[t].z, map.flags[t].y);
                switch (f.State)
                {
                    case "home":
                    {
                        // Of several enemies at the stand, the first found in the player table
                        // takes the flag.
                        var taker = able.FirstOrDefault(p => p.Team != t && Near(p, stand, map.touchRadius));
                        if (taker == null) break;
                        f.State = "carried";
                        f.Carrier = taker.Name;
                        f.LeftHomeAt = now;
                        f.Pos = Online[taker.Name].Pos;
                        Tell(m, BgDefs.Tinted(taker.Team, taker.Name) + " has taken the " + BgDefs.TeamName(t) + "' flag!", BgDefs.Team(taker.Team).color, true);
                        m.Dirty = true;
                        break;
                    }
                    case "carried":
                    {
                        // A carried flag without a carrier is set home.
                        if (f.Carrier == null)
                        {
                            f.State = "home";
                            m.Dirty = true;
                            break;
                        }
                        var carrier = m.Players.TryGetValue(f.Carrier, out var cp) ? cp : null;
                        // A carrier who left the match, fell or went offline drops the flag at
                        // their last tracked position.
                        if (carrier == null || carrier.Fallen || !Online.ContainsKey(carrier.Name))
                        {
                            DropFlag(m, f.Carrier);
                            break;
                        }
                        var cpos = Online[carrier.Name].Pos;
                        // More than 40 units from the last quarter-second's position, or outside
                        // the arena, counts as a jump.
                        if (Vector3.Distance(cpos, f.Pos) > 40 || !BgDefs.Inside(map, m.Copy, cpos, 2f))
                        {
                            // Carried off by a sudden jump or out of the arena: the flag stays where it was.
                            DropFlag(m, carrier.Name, f.Pos);
                            break;
                        }
                        f.Pos = cpos;
                        var ownFlag = m.Flags[1 - t];
                        var ownBasePos = BgDefs.ToWorld(map, m.Copy, map.flags[1 - t].x, map.flags[1 - t].z, map.flags[1 - t].y);
                        // A capture needs the carrier's own flag at home, within captureRadius
                        // measured in 3D from their stand.
                        if (ownFlag.State == "home" && Vector3.Distance(cpos, ownBasePos) <= map.captureRadius)
                        {
                            m.Score[carrier.Team]++;
                            carrier.Obj1++;
                            f.State = "home";
                            f.Carrier = null;
                            var hh = BgDefs.Db.honor;
                            Honor(m, carrier, hh.ctfCapture, "captured the " + BgDefs.TeamName(t) + "' flag");
                            foreach (var ally in m.Team(carrier.Team).Where(x => !ReferenceEquals(x, carrier) && x.Accepted))
                                Honor(m, ally, hh.ctfCaptureTeam, "your team captured a flag");
                            Tell(m, $"{BgDefs.Tinted(carrier.Team, carrier.Name)} captured the {BgDefs.TeamName(t)}' flag! ({m.Score[0]} - {m.Score[1]})", BgDefs.Team(carrier.Team).color, true);
                            m.Dirty = true;
                            if (m.Score[carrier.Team] >= ScoreToWin(map))
                                End(m, carrier.Team, $"{m.Score[carrier.Team]} captures");
                        }
                        break;
                    }
                    case "dropped":
                    {
                        var returner = able.FirstOrDefault(p => p.Team == t && Near(p, f.Pos, map.touchRadius));
                        var runner = able.FirstOrDefault(p => p.Team != t && Near(p, f.Pos, map.touchRadius));
                        // When a defender and an enemy both stand at a dropped flag, the return
                        // wins.
                        if (returner != null)
                        {
                            f.State = "home";
                            returner.Obj2++;
                            Honor(m, returner, BgDefs.Db.honor.ctfReturn, "returned your flag");
                            Tell(m, BgDefs.Tinted(t, returner.Name) + " returned the " + BgDefs.TeamName(t) + "' flag.", BgDefs.Team(t).color, true);
                            m.Dirty = true;
                        }
                        else if (runner != null)
                        {
                            f.State = "carried";
                            f.Carrier = runner.Name;
                            f.Pos = Online[runner.Name].Pos;
                            Tell(m, BgDefs.Tinted(runner.Team, runner.Name) + " picked up the " + BgDefs.TeamName(t) + "' flag!", BgDefs.Team(runner.Team).color, true);
                            m.Dirty = true;
                        }
                        else if (now - f.DroppedAt > Or(Overrides.DropReturn, map.dropReturnSeconds))
                        {
                            f.State = "home";
                            Tell(m, "The " + BgDefs.TeamName(t) + "' flag was returned to its base.", BgDefs.Team(t).color, true);
                            m.Dirty = true;
                        }
                        break;
                    }
                }
                // A flag at home always snaps back to its stand with no carrier, whatever branch
                // set it home.
                if (f.State == "home") { f.Carrier = null; f.Pos = stand; }
            }
        }

        /// <summary>
        /// Horizontal distance within the radius and less than 3 units of height difference, using
        /// the snapshot position.
        /// </summary>
        static bool Near(MPlayer p, Vector3 at, float radius)
        {
            if (!Online.TryGetValue(p.Name, out var peer)) return false;
            return Utils.DistanceXZ(peer.Pos, at) <= radius && Mathf.Abs(peer.Pos.y - at.y) < 3f;
        }

        /// <summary>
        /// The drop spot is the given position, else the carrier's tracked position, else the
        /// flag's last position. A spot outside the arena falls back to the last position. Every
        /// flag this carrier holds is dropped.
        /// </summary>
        static void DropFlag(Match m, string carrier, Vector3? at = null)
        {
            if (carrier == null) return;
            foreach (var f in m.Flags)
            {
                if (f.State != "carried" || !string.Equals(f.Carrier, carrier, StringComparison.OrdinalIgnoreCase)) continue;
                var pos = at.HasValue ? at.Value : (PosOf(carrier, out var cp) ? cp : f.Pos);
                if (!BgDefs.Inside(m.Map, m.Copy, pos, 2f)) pos = f.Pos;
                // A flag dropped below the arena ground is lifted back onto it.
                var local = BgDefs.ToLocal(m.Map, m.Copy, pos);
                float ground = BgDefs.GroundAt(m.Map, local.x, local.z);
                if (local.y < ground) pos.y = BgDefs.Origin(m.Map, m.Copy).y + ground;
                f.State = "dropped";
                f.Carrier = null;
                f.Pos = pos;
                f.DroppedAt = Now;
                Tell(m, "The " + BgDefs.TeamName(f.Team) + "' flag was dropped by " + carrier + "!", BgDefs.Team(f.Team).color, true);
                m.Dirty = true;
            }
        }

        /// <summary>Debuff stacks of a flag away from home: none during the grace period, then one more
        /// every interval up to the map's maximum.</summary>
        public static int Stacks(Match m, FlagState f)
        {
            // For example, with debuffAfter 60, debuffEvery 30 and debuffMax 5, a flag away for
            // 100 seconds gives held = 40 and 1 + 1 = 2 stacks. The interval is never shorter than
            // 5 seconds.
            if (f.State == "home" || f.LeftHomeAt <= 0) return 0;
            float after = Or(Overrides.DebuffAfter, m.Map.debuffAfter);
            float every = Mathf.Max(5, m.Map.debuffEvery);
            var held = Now - f.LeftHomeAt - after;
            if (held < 0) return 0;
            return Mathf.Min(m.Map.debuffMax, 1 + (int)(held / every));
        }

        /// <summary>
        /// Moves capture progress and pays resource ticks. The capture time is at least half a
        /// second.
        /// </summary>
        static void TickPoints(Match m, double now, float dt)
        {
            var map = m.Map;
            var able = Able(m).ToList();
            var capTime = Mathf.Max(0.5f, Or(Overrides.Capture, map.captureSeconds));
            for (int i = 0; i < m.Points.Length; i++)
            {
                var def = map.points[i];
                var st = m.Points[i];
                var at = BgDefs.ToWorld(map, m.Copy, def.x, def.z, def.y);
                // A player counts as standing on the point within its radius horizontally and less
                // than 4 units of height difference.
                var here = able.Where(p => Online.TryGetValue(p.Name, out var peer)
                    && Utils.DistanceXZ(peer.Pos, at) <= def.radius && Mathf.Abs(peer.Pos.y - at.y) < 4f).ToList();
                int red = here.Count(p => p.Team == 0), blue = here.Count(p => p.Team == 1);
                bool contested = red > 0 && blue > 0;
                if (st.Contested != contested) { st.Contested = contested; m.Dirty = true; }
                if (contested) continue; // progress freezes while two sides fight over it

                int team = red > 0 ? 0 : blue > 0 ? 1 : -1;
                // With nobody there, or only the owner present, progress decays at half the
                // capture rate. With a capture time of 10 seconds, full progress drains in 20
                // seconds.
                if (team < 0 || team == st.Owner)
                {
                    if (st.Progress > 0)
                    {
                        st.Progress = Mathf.Max(0f, st.Progress - dt / (capTime * 2f));
                        if (st.Progress <= 0) st.CapTeam = -1;
                        m.Dirty = true;
                    }
                    continue;
                }
                int capturers = team == 0 ? red : blue;
                // A different side's progress is undone at double rate before this side starts.
                // For example, 0.5 progress with a 10-second capture time is gone in 2.5 seconds.
                if (st.CapTeam != team)
                {
                    // Another side's progress: undo it first (at double speed), then switch.
                    st.Progress -= dt / capTime * 2f;
                    if (st.Progress <= 0) { st.Progress = 0; st.CapTeam = team; }
                    m.Dirty = true;
                    continue;
                }
                // Each extra capturer adds a quarter speed, up to double. Three capturers give
                // 1.5×, so a 10-second capture takes about 6.7 seconds.
                st.Progress += dt / capTime * Mathf.Min(2f, 1f + 0.25f * (capturers - 1));
                m.Dirty = true;
                // Ownership moves straight to the capturing side, with no neutral step. Every
                // capturer standing on the point gets credit and honor.
                if (st.Progress >= 1f)
                {
                    st.Owner = team;
                    st.Progress = 0f;
                    st.CapTeam = -1;
                    foreach (var p in here.Where(x => x.Team == team)) { p.Obj1++; Honor(m, p, BgDefs.Db.honor.controlAssault, "took the " + def.name); }
                    Tell(m, "The " + BgDefs.Tinted(team, BgDefs.TeamName(team)) + " have taken the " + def.name + "!", BgDefs.Team(team).color, true);
                }
            }

            // Ticks count from the start of the fight, so ticks missed between runs are paid
            // together through dticks.
            var tick = Mathf.Max(0.5f, map.tickSeconds);
            int ticks = Mathf.FloorToInt((float)(now - m.ActiveStart) / tick);
            if (ticks <= m.ResourceTicks) return;
            int dticks = ticks - m.ResourceTicks;
            m.ResourceTicks = ticks;
            var hh = BgDefs.Db.honor;
            for (int t = 0; t < 2; t++)
            {
                int held = m.Points.Count(p => p.Owner == t);
                // The rate is chosen by how many points a side holds, and the last entry covers
                // larger counts. With [0, 1, 3, 10], holding 2 gives 3 per tick.
                int rate = held < map.resourcesPerTick.Count ? map.resourcesPerTick[held] : map.resourcesPerTick.Last();
                if (rate <= 0) continue;
                // Resources stop at the winning score.
                m.Resources[t] = Mathf.Min(ScoreToWin(map), m.Resources[t] + rate * dticks);
                m.Score[t] = Mathf.FloorToInt(m.Resources[t]);
                // Milestones fall every controlResourceEvery resources, and each pays every
                // accepted teammate once. Going from 180 to 310 with a step of 100 pays milestones
                // 200 and 300 in one pass.
                int every = Mathf.Max(1, hh.controlResourceEvery);
                int steps = Mathf.FloorToInt(m.Resources[t] / every);
                while (m.ResourceHonorPaid[t] < steps)
                {
                    foreach (var p in m.Team(t).Where(x => x.Accepted))
                        Honor(m, p, hh.controlResource, $"{(m.ResourceHonorPaid[t] + 1) * every} resources");
                    m.ResourceHonorPaid[t]++;
                }
                m.Dirty = true;
            }
            int win = ScoreToWin(map);
            // Both sides reaching the target on the same tick is a draw.
            if (m.Resources[0] >= win || m.Resources[1] >= win)
                End(m, m.Resources[0] >= win && m.Resources[1] >= win ? -1 : (m.Resources[0] >= win ? 0 : 1), $"{win} resources");
        }

        /// <summary>
        /// Amounts of 0 or less are ignored. The rest adds to the match tally and is handed to
        /// BgRewards with the map name in the reason.
        /// </summary>
        static void Honor(Match m, MPlayer p, int amount, string reason)
        {
            if (amount <= 0) return;
            p.Honor += amount;
            BgRewards.Award(p.Name, amount, m.Map.name + ": " + reason);
        }

        // Enter/exit enforcement

        /// <summary>Sends a player back out of the arena, to where they stood before entering when that is known.</summary>
        static void SendHome(string name, string why)
        {
            // Without a saved spot, the message is sent with has left false. Offline players get
            // nothing.
            var spot = new BgSpot { why = why ?? "" };
            if (_state.returns.TryGetValue(name, out var r) && r.Length == 3)
            {
                spot.has = true; spot.x = r[0]; spot.y = r[1]; spot.z = r[2];
            }
            if (Online.TryGetValue(name, out var peer)) Send(peer.Uid, "return", spot);
        }

        static void Where(string name)
        {
            // Still in a running match: send them back in, where they stand if inside the arena,
            // otherwise at their team's graveyard.
            var m = MatchOf(name);
            // Inside is only set when an enter message could be sent. The match is marked dirty in
            // either case so the player's view refreshes.
            if (m != null && m.Players.TryGetValue(name, out var p) && p.Accepted && m.Phase != "ended")
            {
                if (Online.TryGetValue(name, out var peer2))
                {
                    var rebuilt = new BgEnter { match = m.Id, map = m.Map.id, copy = m.Copy, team = p.Team };
                    var re = BgDefs.Inside(m.Map, m.Copy, peer2.Pos, 2f) ? peer2.Pos : Graveyard(m, p.Team, null);
                    rebuilt.x = re.x; rebuilt.y = re.y; rebuilt.z = re.z;
                    Send(peer2.Uid, "enter", rebuilt);
                    p.Inside = true;
                }
                m.Dirty = true;
                return;
            }
            // A player high above the world (y above 1000) within an arena footprint with a
            // 20-unit margin, but in no running match, is sent home.
            if (Online.TryGetValue(name, out var peer)
                && BgDefs.FindXZ(peer.Pos, out var map, out var copy, 20f) && peer.Pos.y > 1000f)
            {
                SendHome(name, "");
            }
            SendStatus(name);
        }

        /// <summary>Everyone on a battleground floor that doesn't belong there goes back to the world.</summary>
        static void Intruders()
        {
            // Players below height 1000 are skipped. Their saved return spot is discarded once
            // they are in no match, so spots last only while a player is away in an arena or
            // matched.
            foreach (var peer in Online.Values)
            {
                if (peer.Pos.y < 1000f)
                {
                    if (_state.returns.ContainsKey(peer.Name) && MatchOf(peer.Name) == null)
                    { _state.returns.Remove(peer.Name); _dirty = true; }
                    continue;
                }
                if (!BgDefs.Find(peer.Pos, out var map, out var copy)) continue;
                var m = Matches.FirstOrDefault(x => ReferenceEquals(x.Map, map) && x.Copy == copy);
                // Only an accepted player of the match on that exact map copy may stand there.
                bool theirs = m != null && m.Players.TryGetValue(peer.Name, out var p) && p.Accepted;
                if (theirs) continue;
                // At most one send home every six seconds.
                if (LastStatus.TryGetValue("home:" + peer.Name, out var last) && Time.time - last < 6f) continue;
                LastStatus["home:" + peer.Name] = Time.time;
                SendHome(peer.Name, m == null ? "No battle is being fought here." : "This battle is not yours.");
            }
        }

        // Network

        static void Send(long uid, string kind, object payload)
        {
            // Strings are sent as they are, which lets Broadcast serialise each view once. Other
            // payloads are turned into JSON. An id of 0 is dropped.
            if (ZRoutedRpc.instance == null || uid == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ValheimMMO_BgMsg", kind, payload is string ? (string)payload : BgNet.Json(payload));
        }

        /// <summary>
        /// Offline players get no notice.
        /// </summary>
        static void Notice(string name, string text, bool center = false, string color = "#ffd75e")
        {
            if (!Online.TryGetValue(name, out var peer)) return;
            Send(peer.Uid, "notice", new BgNotice { text = text, color = color, center = center });
        }

        /// <summary>
        /// Reaches accepted players only, and the line also goes to the event log.
        /// </summary>
        static void Tell(Match m, string text, string color, bool center)
        {
            foreach (var p in m.Players.Values.Where(x => x.Accepted)) Notice(p.Name, text, center, color);
            EventLog.Add($"{Now:0} {m.Id} {text}");
            if (EventLog.Count > 200) EventLog.RemoveAt(0);
        }

        static void Log(string text)
        {
            Plugin.Log.LogInfo("Battlegrounds: " + text);
            EventLog.Add($"{Now:0} {text}");
            if (EventLog.Count > 200) EventLog.RemoveAt(0);
        }

        /// <summary>
        /// Seconds left on the lockout, or 0 when there is none or it has expired.
        /// </summary>
        public static long DeserterLeft(string name)
        {
            return _state.deserters.TryGetValue(name, out var t) ? Math.Max(0, t - Unix) : 0;
        }

        /// <summary>
        /// For example, 125 seconds reads "2:05".
        /// </summary>
        static string Clock(long seconds) => $"{seconds / 60}:{seconds % 60:00}";

        /// <summary>
        /// Records the send time that PushQueueStatus uses to skip recently updated players.
        /// </summary>
        static void SendStatus(string name)
        {
            if (!Online.TryGetValue(name, out var peer)) return;
            LastStatus[name] = Time.time;
            var s = new BgStatus { deserter = DeserterLeft(name) };
            var entry = EntryOf(name);
            if (entry != null)
            {
                // An unknown map id is shown as the id itself.
                s.queued = true; s.map = entry.Map; s.mapName = entry.Map == "any" ? "Any battleground" : BgDefs.Get(entry.Map)?.name ?? entry.Map;
                s.since = (float)(Now - entry.QueuedAt);
                s.bracket = entry.Bracket?.Label ?? "";
            }
            var m = MatchOf(name);
            // An accepted player gets the match id. An invitee gets the invitation with its
            // remaining seconds.
            if (m != null && m.Players.TryGetValue(name, out var p))
            {
                if (p.Accepted) s.inMatch = m.Id;
                else s.invite = new BgInvite
                {
                    match = m.Id, map = m.Map.id, mapName = m.Map.name, kind = m.Map.KindName,
                    size = m.Map.teamSize, left = Mathf.Max(0, (float)(p.InvitedUntil - Now)),
                };
            }
            Send(peer.Uid, "status", s);
        }

        /// <summary>
        /// Runs every two seconds. It only sends to queued players who haven't had a status in the
        /// last 5 seconds.
        /// </summary>
        static void PushQueueStatus()
        {
            foreach (var e in Queue)
                foreach (var n in e.Members)
                    if (!LastStatus.TryGetValue(n, out var t) || Time.time - t > 5) SendStatus(n);
        }

        static BgInfo Info(long sender, string name, BgRequest req)
        {
            // The level comes from the server record when the server holds the character,
            // otherwise from the request. The queued counts are for that level's bracket.
            int level = ServerCharacters(sender) ? (CharacterServer.ByName(name)?.Level ?? 1) : req.level;
            var b = BgDefs.BracketFor(level);
            var info = new BgInfo { level = level, bracket = b?.Label ?? "", minLevel = BgDefs.Db.minLevel };
            foreach (var map in BgDefs.Maps)
            {
                info.maps.Add(new BgMapInfo
                {
                    id = map.id, name = map.name, kind = map.KindName, description = map.description,
                    teamSize = map.teamSize, minPerSide = MinPerSide(map),
                    queued = Queue.Where(e => ReferenceEquals(e.Bracket, b) && e.MatchId == null && e.Wants(map)).Sum(e => e.Members.Count),
                    running = Matches.Count(x => ReferenceEquals(x.Map, map) && x.Running),
                    timeLimit = Or(Overrides.TimeLimit, map.timeLimit),
                    scoreToWin = ScoreToWin(map),
                });
            }
            return info;
        }

        /// <summary>
        /// Serialises once and sends the same JSON to each accepted player who is online.
        /// </summary>
        static void Broadcast(Match m)
        {
            var json = BgNet.Json(View(m));
            foreach (var p in m.Players.Values.Where(x => x.Accepted))
                if (Online.TryGetValue(p.Name, out var peer)) Send(peer.Uid, "state", json);
        }

        /// <summary>
        /// phaseLeft counts down to the end of the fight while active, otherwise to the phase
        /// deadline. timeLeft shows the full time limit before the fight and 0 once it has ended.
        /// bracketTop falls back to 60 without a bracket.
        /// </summary>
        public static BgMatchView View(Match m)
        {
            var now = Now;
            var v = new BgMatchView
            {
                id = m.Id, map = m.Map.id, copy = m.Copy, phase = m.Phase, bracketTop = m.Bracket?.max ?? 60,
                winner = m.Winner,
                phaseLeft = Mathf.Max(0, (float)((m.Phase == "active" ? m.ActiveEnds : m.PhaseEnds) - now)),
                timeLeft = m.Phase == "active" ? Mathf.Max(0, (float)(m.ActiveEnds - now)) : (m.Phase == "ended" ? 0 : Or(Overrides.TimeLimit, m.Map.timeLimit)),
                score = new[] { m.Score[0], m.Score[1] },
            };
            foreach (var p in m.Players.Values.Where(x => x.Accepted))
                v.players.Add(new BgPlayerView
                {
                    name = p.Name, cls = p.Cls, team = p.Team, level = p.Level,
                    kills = p.Kills, deaths = p.Deaths, hk = p.Hk, obj1 = p.Obj1, obj2 = p.Obj2, honor = p.Honor,
                    fallen = p.Fallen, away = !Online.ContainsKey(p.Name),
                });
            foreach (var f in m.Flags)
                v.flags.Add(new BgFlagView
                {
                    team = f.Team, state = f.State, carrier = f.Carrier ?? "",
                    x = f.Pos.x, y = f.Pos.y, z = f.Pos.z, stacks = Stacks(m, f),
                    left = f.State == "dropped" ? Mathf.Max(0, (float)(Or(Overrides.DropReturn, m.Map.dropReturnSeconds) - (now - f.DroppedAt))) : 0,
                });
            for (int i = 0; i < m.Points.Length; i++)
                v.points.Add(new BgPointView
                {
                    id = m.Map.points[i].id, name = m.Map.points[i].name, owner = m.Points[i].Owner,
                    capTeam = m.Points[i].CapTeam, progress = m.Points[i].Progress, contested = m.Points[i].Contested,
                });
            return v;
        }

        // Admin

        public static object Describe() => new
        {
            enabled = Enabled,
            queue = Queue.Select(e => new { e.Id, e.Leader, e.Map, bracket = e.Bracket?.Label,
                Members = e.Members.ToArray(), waited = Math.Round(Now - e.QueuedAt), match = e.MatchId }).ToArray(),
            matches = Matches.Select(m => new
            {
                m.Id, m.Map.id, m.Copy, m.Phase, bracket = m.Bracket?.Label, winner = m.Winner,
                m.Score, m.Resources,
                players = m.Players.Values.Select(p => new { p.Name, p.Team, p.Accepted, p.Inside, p.Fallen,
                    p.Kills, p.Deaths, p.Honor, reported = p.ReportedBy.Count, idle = Math.Round(Now - p.LastMoved) }).ToArray(),
                flags = m.Flags.Select(f => new { f.Team, f.State, f.Carrier, pos = new[] { f.Pos.x, f.Pos.y, f.Pos.z }, stacks = Stacks(m, f) }).ToArray(),
                points = m.Points.Select((p, i) => new { id = m.Map.points[i].id, owner = p.Owner, cap = p.CapTeam, progress = Math.Round(p.Progress, 2), contested = p.Contested }).ToArray(),
            }).ToArray(),
            deserters = _state.deserters.Where(kv => kv.Value > Unix)
                .ToDictionary(kv => kv.Key, kv => kv.Value - Unix),
            returns = _state.returns.ToDictionary(kv => kv.Key, kv => kv.Value),
            recent = BgRewards.Recent.Skip(Math.Max(0, BgRewards.Recent.Count - 60)).ToArray(),
            log = EventLog.Skip(Math.Max(0, EventLog.Count - 40)).ToArray(),
        };

        /// <summary>Abandons every match (players inside are sent home) and clears the queue, the
        /// overrides and the recent rewards.</summary>
        public static void ResetAll()
        {
            // Players are sent home without a deserter mark or honor. Persisted deserter deadlines
            // and return spots are kept.
            foreach (var m in Matches.ToList())
                foreach (var p in m.Players.Values.Where(x => x.Inside))
                    SendHome(p.Name, "The battlegrounds were reset.");
            Matches.Clear();
            Queue.Clear();
            Overrides.Reset();
            BgRewards.Recent.Clear();
        }

        public static void ClearDeserter(string name)
        {
            // A null name clears every deserter.
            if (name == null) _state.deserters.Clear(); else _state.deserters.Remove(name);
            _dirty = true;
        }

        public static void SetDeserter(string name, float minutes)
        {
            // A negative duration sets a deadline already past, which means no lockout.
            _state.deserters[name] = Unix + (long)(minutes * 60);
            _dirty = true;
        }

        /// <summary>
        /// Throws when the player is in no match. Any team number is clamped to 0 or 1, and no
        /// rebalancing or flag change follows.
        /// </summary>
        public static string SetTeam(string name, int team)
        {
            var m = MatchOf(name) ?? throw new ArgumentException("not in a match");
            m.Players[name].Team = Mathf.Clamp(team, 0, 1);
            m.Dirty = true;
            return m.Id;
        }

        public static void ForceEnd(int winner)
        {
            // The winner is passed through as given, so -1 makes a draw.
            foreach (var m in Matches.Where(x => x.Winner == -2).ToList()) End(m, winner, "ended by an admin");
        }

        // Persistence

        static void Load(string world)
        {
            // A new world starts with an empty queue and no matches.
            _world = world;
            Queue.Clear();
            Matches.Clear();
            _state = JsonStore.Load<StateFile>(JsonStore.PathFor("battlegrounds", world), "Battlegrounds");
            // The loaded dictionaries are rebuilt with case-insensitive keys, whatever comparer
            // they were loaded with. Missing ones become empty.
            _state.deserters = new Dictionary<string, long>(_state.deserters ?? new Dictionary<string, long>(), StringComparer.OrdinalIgnoreCase);
            _state.returns = new Dictionary<string, float[]>(_state.returns ?? new Dictionary<string, float[]>(), StringComparer.OrdinalIgnoreCase);
        }

        static void Save()
        {
            // The flag is cleared before writing. A failed write is only logged and is retried
            // after the next change marks the state dirty again.
            _dirty = false;
            _nextSave = Time.time + 5f;
            try
            {
                // Expired deserter deadlines are pruned before writing, so the file keeps only
                // active lockouts.
                foreach (var kv in _state.deserters.Where(kv => kv.Value <= Unix).Select(kv => kv.Key).ToList())
                    _state.deserters.Remove(kv);
                JsonStore.Save(JsonStore.PathFor("battlegrounds", _world), _state);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Battlegrounds: could not save: " + e.Message); }
        }
    }
}
