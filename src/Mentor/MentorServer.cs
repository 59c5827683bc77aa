/*
 * Tracks mentors' Mentor's Marks for one world on the server and stores them in a per-world JSON
 * file that is loaded when the world name appears and flushed on changes. Tick drives
 * housekeeping: it registers the request RPC, loads the store, saves it on a timer, broadcasts the
 * roster of mentors and expires stale pending hand-ins. Client requests come through RPC_Request,
 * which rate-limits and dispatches to start/stop mentoring, hand-ins, purchases and state pushes.
 * A hand-in is checked against every mentor of the friend; passing mentors are credited at once,
 * or parked in Pending until OnGoodSave sees the quest done in a character save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;

namespace ValheimMMO.Mentor
{
    // Mentor levels on the server: a high-level player syncs down to a lower-level friend and earns
    // Mentor's Marks, capped per day and per pair, when that friend hands in quests nearby. The marks
    // buy wares from the quartermaster, sent by mail.
    public static class MentorServer
    {
        /// <summary>
        /// Names of the routed RPCs: only ReqRpc is registered here (client to server); the others
        /// are sent to clients.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_MentorReq";
        public const string StateRpc = "ValheimMMO_MentorState";
        public const string ListRpc = "ValheimMMO_MentorList";
        public const string GainRpc = "ValheimMMO_MentorGain";
        public const string MsgRpc = "ValheimMMO_MentorMsg";

        // The friend must stand this close (metres) to the quest's hand-in NPC.
        public const float GiverRange = 40f;
        // How long a hand-in with no save evidence waits for the next save before it is dropped.
        public const float PendingFor = 900f;

        /// <summary>
        /// Config entries stay null until Bind runs; the properties below fall back to their
        /// defaults in that case.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _minGap, _dailyCap, _pairFull, _pairEvery;
        private static ConfigEntry<float> _activeSeconds, _range, _hitWindow, _xpShare;

        /// <summary>
        /// The loaded store and the world it belongs to; both are reset when the network goes away
        /// and swapped when the world name changes.
        /// </summary>
        static MentorStore _store;
        static string _world;
        /// <summary>
        /// The RPC instance the request handler was registered on, so a new ZRoutedRpc (a new
        /// session) gets its own registration.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// _dirty marks unsaved changes; _nextSave throttles timed saves; _nextList and _listAt
        /// pace the roster broadcast.
        /// </summary>
        static bool _dirty;
        static float _nextSave, _nextList, _listAt;

        public static bool On => _enabled != null && _enabled.Value;
        /// <summary>
        /// Each setting is floored or clamped so a bad config value can't break the rules, e.g.
        /// PairEvery 1 becomes 2 and Range 2 becomes 5.
        /// </summary>
        public static int MinGap => Mathf.Max(1, _minGap?.Value ?? 5);
        static int DailyCap => Mathf.Max(0, _dailyCap?.Value ?? 10);
        static int PairFull => Mathf.Max(1, _pairFull?.Value ?? 5);
        static int PairEvery => Mathf.Max(2, _pairEvery?.Value ?? 3);
        static float ActiveSeconds => Mathf.Max(0f, _activeSeconds?.Value ?? 300f);
        static float Range => Mathf.Max(5f, _range?.Value ?? 60f);
        static float HitWindow => Mathf.Max(30f, _hitWindow?.Value ?? 600f);
        /// <summary>
        /// XpShare is clamped to 0..1, so a config value of 1.5 gives the mentor the full share and
        /// no more.
        /// </summary>
        static float XpShare => Mathf.Clamp(_xpShare?.Value ?? 0.5f, 0, 1);

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Mentor", "Enabled", false,
                "Mentor levels: a high-level player can sync down to a lower-level party friend's band and " +
                "earn Mentor's Marks (comfort items at the camp quartermaster) when that friend hands in " +
                "quests nearby. Off: no mentoring, no marks, no menu entry, no quartermaster");
            _minGap = ServerConfig.Bind(config, "Mentor", "MinGap", 5, "The friend must be at least this many levels below the mentor");
            _dailyCap = ServerConfig.Bind(config, "Mentor", "DailyCap", 10, "Most Mentor's Marks one mentor can earn a day (UTC)");
            _pairFull = ServerConfig.Bind(config, "Mentor", "PairFull", 5,
                "Quests of the same mentor and friend that give a mark each, per day; after them one in every PairEvery");
            _pairEvery = ServerConfig.Bind(config, "Mentor", "PairEvery", 3,
                "After PairFull quests a day with the same friend, only every this many quests gives a mark");
            _activeSeconds = ServerConfig.Bind(config, "Mentor", "ActiveSeconds", 300f,
                "The mentor reason must have been active this long before a hand-in counts");
            _range = ServerConfig.Bind(config, "Mentor", "Range", 60f,
                "Mentor and friend must be this close (metres) when the friend hands in");
            _hitWindow = ServerConfig.Bind(config, "Mentor", "HitWindow", 600f,
                "The mentor must have hit a creature within this many seconds before the hand-in (took part)");
            _xpShare = ServerConfig.Bind(config, "Mentor", "XpShare", 0.5f,
                "The mentor's XP for a mark: this share of what the quest gave in levels, worked out at the mentor's own level");
        }

        // ------------------------------------------------------------------------------------ state

        // Hand-ins waiting for a save that shows the quest done.
        class Pend { public string Mentor, Mentee, QuestId; public float At, XpLevels; }
        /// <summary>
        /// Pending hand-ins expire PendingFor seconds after they were made; Tick removes them.
        /// </summary>
        static readonly List<Pend> Pending = new List<Pend>();
        // When the friend's level last grew - the stamp their next hand-in is checked against.
        static readonly Dictionary<string, float> Grew = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// In-memory log of recent decisions, capped at 100 lines by Note; Describe exposes its
        /// tail.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        /// <summary>
        /// True only on the server after Tick has loaded a store for the world.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && _store != null;
        public static IEnumerable<MentorRec> All => _store?.Records ?? Enumerable.Empty<MentorRec>();

        public static void Tick()
        {
            // Off the server, or before the RPC layer exists, nothing runs; a fully torn-down
            // network also clears all per-session state so the next session starts clean.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    // Flush runs before the store is dropped so the last changes reach disk.
                    Flush(); _store = null; _world = null; _registeredOn = null;
                    Pending.Clear(); Requests.Clear(); Grew.Clear(); _listSig = "";
                }
                return;
            }
            // Registration happens once per RPC instance; re-registering on every Tick would add
            // duplicate handlers.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
            }
            var world = ZNet.instance.GetWorldName();
            // No world name yet means there is nothing to load, so every later step waits.
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world)
            {
                // The old world's changes are saved before the store is replaced by the new
                // world's file.
                Flush();
                _world = world;
                _store = JsonStore.Load<MentorStore>(JsonStore.PathFor("mentor", world), "Mentor");
                Plugin.Log.LogInfo($"Mentor: {_store.Records.Count} characters loaded for world {world}");
            }
            // Deferred changes (Changed(false)) are written here, no sooner than ten seconds after
            // the previous save.
            if (_dirty && Time.time >= _nextSave) Flush();
            // The roster is considered once a second; SendList itself decides whether anything is
            // broadcast.
            if (Time.time >= _nextList)
            {
                _nextList = Time.time + 1f;
                SendList();
            }
            if (Pending.Count > 0) Pending.RemoveAll(p => Time.time - p.At > PendingFor);
        }

        /// <summary>
        /// Writes the store only when something changed; a failed write is logged and the dirty
        /// flag stays cleared, so it waits for the next change.
        /// </summary>
        static void Flush()
        {
            if (!_dirty || _store == null || _world == null) return;
            _dirty = false;
            // Sets the earliest time Tick may write again; Changed(true) bypasses this because it
            // calls Flush directly.
            _nextSave = Time.time + 10f;
            try { JsonStore.Save(JsonStore.PathFor("mentor", _world), _store); }
            catch (Exception e) { Plugin.Log.LogWarning("Mentor: could not save: " + e.Message); }
        }

        /// <summary>
        /// Marks the store dirty; now=true saves immediately (marks and purchases), false leaves
        /// the save to Tick's timer.
        /// </summary>
        static void Changed(bool now)
        {
            _dirty = true;
            if (now) Flush();
        }

        /// <summary>
        /// Looks a record up by name using ServerPlayers.Same, creating it when asked, and rolls
        /// the daily counters over when the stored day is not today.
        /// </summary>
        public static MentorRec Find(string name, bool create = false)
        {
            if (_store == null || string.IsNullOrEmpty(name)) return null;
            var r = _store.Records.FirstOrDefault(x => ServerPlayers.Same(x.Name, name));
            if (r == null && create) _store.Records.Add(r = new MentorRec { Name = name, Day = Today });
            // The rollover happens on any lookup, including reads, so a record last touched
            // yesterday shows EarnedToday 0 here; Marks, Lifetime and Sales carry across days.
            if (r != null && r.Day != Today)
            {
                r.Day = Today;
                r.EarnedToday = 0;
                r.Pairs.Clear();
                r.Credited.Clear();
            }
            return r;
        }

        /// <summary>
        /// Today is a day number from MentorRules.DayOf, compared against each record's Day.
        /// </summary>
        static int Today => MentorRules.DayOf(ServerPlayers.Now);

        // The server is the only wiper of characters: it tells us when it does. Without this, a
        // replacement inheriting a name would start a mentor's record already over the daily cap.
        public static void Forget(string name)
        {
            // Drops the record, any pending hand-ins where the name is mentor or friend, and the
            // growth stamp, so nothing of the old character carries over.
            if (_store == null || string.IsNullOrEmpty(name)) return;
            if (_store.Records.RemoveAll(r => ServerPlayers.Same(r.Name, name)) > 0) Changed(true);
            Pending.RemoveAll(p => ServerPlayers.Same(p.Mentor, name) || ServerPlayers.Same(p.Mentee, name));
            Grew.Remove(name);
        }

        /// <summary>
        /// Adds a line to the log, dropping the oldest beyond 100, and also writes it to the plugin
        /// log.
        /// </summary>
        static void Note(string line)
        {
            Log.Add(line);
            if (Log.Count > 100) Log.RemoveAt(0);
            Plugin.Log.LogInfo("Mentor: " + line);
        }

        // ------------------------------------------------------------- pushes to the characters

        // What the Journal shows about one character: is mentoring on at all, are they mentoring,
        // and their balance. Missing or wiped shows a zero balance.
        public class View
        {
            public bool Enabled;
            public bool Mentoring;
            public int Marks;
            public int EarnedToday;
            public int DailyCap;
            public int MinGap;
            public string For = "";
        }

        /// <summary>
        /// Builds the Journal view; DailyCap and MinGap come from the current settings, Marks and
        /// EarnedToday from the record when one exists, and Mentoring from LevelSync.
        /// </summary>
        public static View ViewOf(string name)
        {
            // Find without create never adds a record, so a character who never mentored shows
            // zero marks.
            var r = Find(name, false);
            var v = new View
            {
                Enabled = On,
                DailyCap = DailyCap,
                MinGap = MinGap,
            };
            if (r != null) { v.Marks = r.Marks; v.EarnedToday = r.EarnedToday; }
            v.Mentoring = LevelSync.IsMentoring(name);
            return v;
        }

        // Pushed on every change. Skipped while offline.
        public static void Push(string name)
        {
            // A peer of 0 means the character is not connected, so no message is sent.
            if (ServerPlayers.PeerOf(name) == 0) return;
            ServerPlayers.Send(name, StateRpc, JsonConvert.SerializeObject(ViewOf(name)));
        }

        static void Say(string name, string text)
        {
            // Empty text is not sent, so callers can pass through a result that has nothing to
            // say.
            if (!string.IsNullOrEmpty(text)) ServerPlayers.Send(name, MsgRpc, text);
        }

        // The roster the client greets arrivals from: just who is mentoring, so an ordinary login
        // costs one small message to every client and nothing else.
        static string _listSig = "";
        /// <summary>
        /// Broadcasts the sorted, comma-joined names of mentoring characters, skipping fake
        /// entries; with mentoring off the list is empty.
        /// </summary>
        static void SendList()
        {
            var names = new List<string>();
            if (On)
                foreach (var m in LevelSync.MentorsOf(null)) if (!m.Fake) names.Add(m.Name);
            names.Sort(StringComparer.OrdinalIgnoreCase);
            var sig = string.Join(",", names.ToArray());
            // An unchanged roster is re-sent only every 30 seconds, so clients that joined late
            // still receive it.
            if (sig == _listSig && Time.time - _listAt < 30f) return;
            if (sig.Length == 0 && _listSig.Length == 0 && Time.time - _listAt < 30f) return;
            _listSig = sig;
            _listAt = Time.time;
            // Target 0 sends the routed RPC to every peer.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0, ListRpc, sig);
        }

        // --------------------------------------------------------------------------------- client asks

        // Recent request times per character, for the rate limit.
        static readonly Dictionary<string, List<float>> Requests = new Dictionary<string, List<float>>(StringComparer.OrdinalIgnoreCase);
        // Accounts set by the test hooks in place of the network; consulted before CharacterServer.AccountOf.
        public static readonly Dictionary<string, string> TestAccounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sliding window per character: at most 20 requests in any 10 seconds of real time; the
        /// 21st within the window is dropped.
        /// </summary>
        static bool Allow(string who)
        {
            var now = Time.realtimeSinceStartup;
            List<float> r;
            if (!Requests.TryGetValue(who, out r)) Requests[who] = r = new List<float>();
            // Timestamps older than ten seconds are discarded before counting.
            r.RemoveAll(t => now - t > 10f);
            if (r.Count >= 20) return false;
            r.Add(now);
            // Past 2000 tracked characters the whole table is cleared to keep it bounded, which
            // resets every window.
            if (Requests.Count > 2000) Requests.Clear();
            return true;
        }

        /// <summary>
        /// Handles every client request; the sender's character name is resolved from the peer, and
        /// unknown operations are ignored.
        /// </summary>
        static void RPC_Request(long sender, string op, string arg)
        {
            // Requests are ignored until Tick has loaded the store.
            if (_store == null) return;
            var who = ServerPlayers.NameOf(sender);
            if (string.IsNullOrEmpty(who) || !Allow(who)) return;
            try
            {
                switch (op)
                {
                    // Each state-changing operation answers with a message and then pushes fresh
                    // state; "quest" sends no reply and pushes only through Grant.
                    case "state": Push(who); break;
                    case "on": Say(who, StartMentoring(who, arg)); Push(who); break;
                    case "off": Say(who, StopMentoring(who)); Push(who); break;
                    // The friend's position is taken from the server's view of the peer, not from
                    // the request.
                    case "quest": QuestHandedIn(who, ReputationServer.PositionOf(sender), arg); break;
                    case "buy": Say(who, Buy(who, arg)); Push(who); break;
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        // ------------------------------------------------------------ mentoring request on/off

        public static string StartMentoring(string name, string with)
        {
            // Refusals are returned as text for Say to show; GM characters never mentor.
            if (!On) return "Mentoring is closed on this realm.";
            if (CharacterServer.IsGmName(name)) return "GM characters don't mentor.";
            bool changed;
            // LevelSync decides and returns the reply; changed reports whether the mentoring state
            // actually moved, so repeated requests aren't logged.
            var script = LevelSync.MentorRequest(name, true, with, out changed);
            if (changed) Note(name + " started mentoring" + (string.IsNullOrEmpty(with) ? "" : " " + with));
            return script;
        }

        public static string StopMentoring(string name)
        {
            bool changed;
            // Stopping passes no partner; the log line is written only when a mentoring state was
            // actually ended.
            var script = LevelSync.MentorRequest(name, false, null, out changed);
            if (changed) Note(name + " stopped mentoring");
            return script;
        }

        // ------------------------------------------------------------------- a friend's hand-in

        // Every mentor of the friend is weighed for the quest. With a character record on the server
        // the mark waits for a save that shows the quest done; without one it is given at once.
        public static string QuestHandedIn(string mentee, Vector3? at, string questId)
        {
            // Returns the last refusal reason for logging, or null when there are no mentors or
            // every mentor was accepted.
            if (!On) return "off";
            var q = QuestManager.Get(questId);
            if (q == null) return Refuse(mentee, questId, "no such quest");
            var mentors = LevelSync.MentorsOf(mentee);
            // A friend with no mentors is not a refusal, so nothing is logged.
            if (mentors.Count == 0) return null;

            Vector3 mpos;
            int mlevel;
            long mpeer;
            // Level, position and peer of the friend; without them the hand-in can't be checked.
            if (!LevelSync.Facts(mentee, out mlevel, out mpos, out mpeer))
                return Refuse(mentee, questId, "not online");
            // The friend must be standing where the hand-in NPC is.
            Vector3? giverPos = QuestManager.NpcPosition(QuestManager.Npc(QuestManager.HandInNpc(q)));
            // A missing position on either side refuses rather than assuming the friend was
            // nearby.
            if (at == null || giverPos == null) return Refuse(mentee, questId, "position unknown");
            // Distance is measured on the ground plane, so height differences don't count toward
            // GiverRange.
            var gap = Utils.DistanceXZ(at.Value, giverPos.Value);
            if (gap > GiverRange) return Refuse(mentee, questId, $"{gap:0} m from {QuestManager.HandInNpc(q)}");
            var mrec = CharacterServer.ByName(mentee);
            // One level of slack: with minLevel 10, a server-recorded level of 9 passes (10 < 10
            // is false) but 8 is refused (9 < 10).
            if (mrec != null && mrec.Level + 1 < q.minLevel)
                return Refuse(mentee, questId, $"needs level {q.minLevel}, the server has {mrec.Level}");

            // The friend's account, compared with each mentor's to detect one person on both
            // sides.
            var acct = AccountOf(mentee, mpeer);

            string last = null;
            foreach (var m in mentors)
            {
                // Each mentor's record is created if needed so the rules can read its counters.
                var rec = Find(m.Name, true);
                var verdict = MentorRules.Decide(Input(m, mentee, mlevel, mpos, acct, q, rec));
                // A refusal for one mentor does not stop the loop; the others are still weighed.
                if (!verdict.Ok)
                    last = Refuse(m.Name, questId, "for " + mentee + ": " + verdict.Why);
                else if (CharacterServer.Active && CharacterServer.ByName(mentee) != null)
                {
                    // With save evidence available, any earlier pending entry for the same mentor,
                    // friend and quest is replaced, so a repeated hand-in restarts its wait.
                    Pending.RemoveAll(p => p.Mentor == m.Name && p.Mentee == mentee && p.QuestId == q.id);
                    Pending.Add(new Pend { Mentor = m.Name, Mentee = mentee, QuestId = q.id, At = Time.time, XpLevels = q.xpLevels });
                    Note(m.Name + ": " + mentee + "'s " + q.id + " is pending until a save shows it");
                }
                else Grant(m.Name, mentee, q.id, q.xpLevels);
            }
            // Only the last mentor's refusal is returned; earlier ones are in the log.
            return last;
        }

        /// <summary>
        /// Gathers everything MentorRules.Decide needs; the thresholds are copied from the settings
        /// so the rules see the current configuration.
        /// </summary>
        static MentorRules.Input Input(LevelSync.MentorFacts m, string mentee, int menteeLevel, Vector3 menteePos,
            string menteeAccount, QuestDef q, MentorRec r)
        {
            // Captured once so the credit check uses the same day as the key Grant will write.
            var day = Today;
            // A mentor with no start time counts as active for 0 seconds, and one who never hit
            // anything gets float.MaxValue, which falls outside any hit window.
            return new MentorRules.Input
            {
                MentorLevel = m.Level,
                MenteeLevel = menteeLevel,
                SyncedLevel = m.SyncedLevel,
                ActiveSeconds = m.Since > 0f ? Time.time - m.Since : 0f,
                Distance = Vector3.Distance(m.Pos, menteePos),
                SecondsSinceMentorHit = m.LastHitAt > 0f ? Time.time - m.LastHitAt : float.MaxValue,
                PartyTogether = PartyRegistry.SameParty(m.Name, mentee),
                SameAccount = menteeAccount != null && menteeAccount == AccountOf(m.Name, m.Peer),
                SameDiscord =
                    SameDiscord(menteeAccount, AccountOf(m.Name, m.Peer)),
                MenteeXpGrew = !CharacterServer.Active || CharacterServer.ByName(mentee) == null
                               || (Grew.TryGetValue(mentee, out var g) && g >= m.Since),
                AlreadyCredited = r.Credited.Contains(CreditKey(day, mentee, q.id)),
                EarnedToday = r.EarnedToday,
                PairQuestsToday = r.Pairs.TryGetValue(mentee, out var n) ? n : 0,
                MinGap = MinGap,
                DailyCap = DailyCap,
                PairFull = PairFull,
                PairEvery = PairEvery,
                ActiveNeeded = ActiveSeconds,
                Range = Range,
                HitWindow = HitWindow,
            };
        }

        /// <summary>
        /// One credit per day, friend (case-insensitive) and quest: a second hand-in of the same
        /// quest by the same friend that day is already credited.
        /// </summary>
        static string CreditKey(int day, string mentee, string questId)
        {
            return day + "|" + mentee.ToLowerInvariant() + "|" + questId;
        }

        /// <summary>
        /// Test accounts win over the network lookup; a peer of 0 or less, or no network, yields
        /// null, which never matches another account.
        /// </summary>
        static string AccountOf(string name, long peer)
        {
            string test;
            if (TestAccounts.TryGetValue(name, out test)) return test;
            if (peer <= 0 || ZNet.instance == null) return null;
            return CharacterServer.AccountOf(peer);
        }

        /// <summary>
        /// Requires two known, different accounts; identical accounts are already covered by
        /// SameAccount.
        /// </summary>
        static bool SameDiscord(string a, string b)
        {
            return a != null && b != null && a != b && DiscordLinkServer.SameDiscord(a, b);
        }

        /// <summary>
        /// Logs the refusal under who and returns the reason so callers can pass it on.
        /// </summary>
        static string Refuse(string who, string questId, string why)
        {
            Note(who + ": quest " + questId + " no credit (" + why + ")");
            return why;
        }

        /// <summary>
        /// Credits one mentor for one hand-in, returning true only when at least one mark was
        /// given; a key already credited today returns false without touching counters.
        /// </summary>
        static bool Grant(string mentor, string mentee, string questId, float xpLevels)
        {
            var rec = Find(mentor, true);
            var key = CreditKey(Today, mentee, questId);
            if (rec.Credited.Contains(key)) return false;
            int done;
            rec.Pairs.TryGetValue(mentee, out done);
            // The pair count includes this hand-in: the first quest of the day with a friend is
            // counted as 1.
            var marks = MentorRules.PairMarks(done + 1, PairFull, PairEvery);
            // The daily cap trims the award: with DailyCap 10 and 9 earned today, at most 1 mark
            // is given; with 10 earned, none.
            marks = Math.Min(marks, DailyCap - rec.EarnedToday);
            // The hand-in is recorded even when it earns nothing, so it still advances the pair
            // count and can't be credited again today.
            rec.Credited.Add(key);
            rec.Pairs[mentee] = done + 1;
            // Only the newest 200 credit keys are kept; the oldest are dropped first.
            if (rec.Credited.Count > 200) rec.Credited.RemoveRange(0, rec.Credited.Count - 200);
            if (marks <= 0)
            {
                // Nothing of value changed, so the save is left to Tick's timer.
                Changed(false);
                Note(mentor + ": " + mentee + "'s " + questId + " counted for the pair but gave no mark (cap or pair rule)");
                return false;
            }
            rec.Marks += marks;
            rec.EarnedToday += marks;
            rec.Lifetime += marks;
            // Marks are saved at once because they are spendable currency.
            Changed(true);
            Note($"{mentor} earned {marks} mark(s) for {mentee}'s {questId} ({rec.Marks} held, {rec.EarnedToday}/{DailyCap} today)");
            // The mentor's XP is the quest's level gain times XpShare, capped at one level: 0.8
            // levels at share 0.5 gives 0.4, and 3 levels gives 1.
            ServerPlayers.Send(mentor, GainRpc, JsonConvert.SerializeObject(new MentorClient.Gain
            {
                Marks = marks,
                Total = rec.Marks,
                For = mentee,
                XpLevels = Mathf.Clamp(xpLevels * XpShare, 0f, 1f),
            }));
            Push(mentor);
            return true;
        }

        // ----------------------------------------------------------------- saves give evidence

        // A character was picked: their growth stamp starts over and they get their state.
        public static void OnSelect(long peer, string name)
        {
            // Clearing the stamp means the freshly picked character needs a new save showing
            // growth before a hand-in passes the XP check.
            if (_store == null) return;
            Grew.Remove(name);
            Push(name);
        }

        // A save of the character: pending hand-ins it shows done are credited, and growth in XP or
        // level is stamped for the next hand-in's check.
        public static void OnGoodSave(string name, SaveSummary before, SaveSummary now)
        {
            // Nothing is credited while mentoring is switched off, and pending entries stay until
            // they expire.
            if (_store == null || now == null || !On) return;
            // The matching entries are copied to a list first because the loop removes from
            // Pending.
            if (Pending.Count > 0)
                foreach (var p in Pending.Where(x => ServerPlayers.Same(x.Mentee, name)).ToList())
                {
                    // Entries whose quest the save doesn't show done stay pending for a later
                    // save.
                    if (!now.QuestsDone.Contains(p.QuestId)) continue;
                    Pending.Remove(p);
                    // A quest already done in the previous save was not completed by this hand-in,
                    // so it earns nothing.
                    if (before != null && before.QuestsDone.Contains(p.QuestId))
                        Note(p.Mentor + ": " + name + "'s " + p.QuestId + " was done before this hand-in");
                    else Grant(p.Mentor, p.Mentee, p.QuestId, p.XpLevels);
                }
            // Only a rise in XP or level sets the stamp, which Input compares against each
            // mentor's start time.
            if (before != null && (now.Xp > before.Xp || now.Level > before.Level)) Grew[name] = Time.time;
        }

        // ------------------------------------------------------------------------------- the sell

        // Mentor's Marks spent at the quartermaster; the ware comes by mail.
        public static string Buy(string name, string wareId)
        {
            // Every check that can fail runs before marks are taken, so a refused purchase costs
            // nothing.
            if (!On) return "The quartermaster has nothing to offer on this realm.";
            var w = MentorRules.Find(wareId);
            if (w == null) return "The quartermaster doesn't sell that.";

            // With the post closed the ware could not be delivered, so the purchase is refused.
            if (!MailServer.Active) return "The post is closed. Try again in a moment.";
            var rec = Find(name, false);
            if (rec == null || rec.Marks < w.Price)
                return $"{w.Label} costs {w.Price} Mentor's Marks.";

            // The item is built and packed before payment; if either step returns null the buyer
            // keeps their marks.
            var item = ItemCodec.NewItem(w.Prefab, w.Count, 1);
            if (item == null) return "The quartermaster is out of that.";
            var stored = StoredItem.Describe(StoredItem.Pack(item), out var why, false);
            if (stored == null) return "The quartermaster is out of that.";

            // Sales is incremented after the price is taken so it numbers this purchase.
            rec.Marks -= w.Price;
            rec.Sales++;
            Changed(true);
            // Keyed so a redelivery of this sale doesn't fill two mailboxes.
            var id = $"mentor|{name.ToLowerInvariant()}|{rec.Sales}";
            MailServer.Deliver(name, "Mentor's Quartermaster", w.Label,
                "Your Mentor's Marks bought this. Thank you for helping the new arrivals.", 0, new List<StoredItem> { stored }, 0,
                true, id);
            Note($"{name} bought {w.Id} for {w.Price} ({rec.Marks} left)");
            return $"{w.Label} is in your mailbox ({w.Price} marks spent).";
        }

        // ------------------------------------------------------------------------ test hooks

        public static object Describe()
        {
            // A snapshot of the settings, pending hand-ins, current mentors, stored records and
            // the last 30 log lines.
            return new
            {
                On,
                MinGap,
                DailyCap,
                PairFull,
                PairEvery,
                ActiveSeconds,
                Range,
                HitWindow,
                XpShare,
                Active,
                Pending = Pending.Select(p => new { p.Mentor, p.Mentee, p.QuestId }).ToArray(),
                Mentors = LevelSync.MentorsOf(null).Select(m => new
                {
                    m.Name,
                    m.For,
                    m.Level,
                    m.SyncedLevel,
                    ActiveFor = m.Since > 0f ? Math.Round((double)(Time.time - m.Since), 1) : 0d,
                }).ToArray(),
                Records = All.Select(r => new
                {
                    r.Name,
                    r.Marks,
                    r.Lifetime,
                    r.Day,
                    r.EarnedToday,
                    r.Pairs,
                    Credited = r.Credited.Count,
                    r.Sales,
                }).ToArray(),
                Log = Log.Skip(Math.Max(0, Log.Count - 30)).ToArray(),
            };
        }

        /// <summary>
        /// Sets a character's marks (never below zero) and, when asked, clears today's counters; it
        /// throws if no store is loaded because Find then returns null.
        /// </summary>
        public static object TestSet(string name, int marks, bool resetDay)
        {
            // Find with create=true returns null only when the store is missing or the name is
            // empty.
            var r = Find(name, true) ?? throw new InvalidOperationException("the mentor store is not loaded");
            r.Marks = Math.Max(0, marks);
            if (resetDay)
            {
                r.EarnedToday = 0;
                r.Pairs.Clear();
                r.Credited.Clear();
            }
            Changed(true);
            return new { r.Name, r.Marks, r.EarnedToday };
        }

        /// <summary>
        /// Runs the rules for every mentor of the friend without the hand-in NPC distance or level
        /// checks and without pending, granting at once and reporting each verdict.
        /// </summary>
        public static object TestHandIn(string mentee, string questId)
        {
            if (!On) return new { Ok = false, Why = "off" };
            var q = QuestManager.Get(questId);
            if (q == null) return new { Ok = false, Why = "no such quest" };
            var mentors = LevelSync.MentorsOf(mentee);
            int mlevel;
            Vector3 mpos;
            long mpeer;
            if (!LevelSync.Facts(mentee, out mlevel, out mpos, out mpeer))
                return new { Ok = false, Why = "not online" };
            var acct = AccountOf(mentee, mpeer);
            var results = new List<object>();
            foreach (var m in mentors)
            {
                var rec = Find(m.Name, true);
                var verdict = MentorRules.Decide(Input(m, mentee, mlevel, mpos, acct, q, rec));
                // Grant is reached only for an accepted verdict; its result shows whether a mark
                // was actually given.
                var granted = verdict.Ok && Grant(m.Name, mentee, q.id, q.xpLevels);
                results.Add(new { Mentor = m.Name, verdict.Marks, verdict.Why, Granted = granted, Held = rec.Marks, rec.EarnedToday });
            }
            return new { Ok = true, Results = results.ToArray() };
        }

        /// <summary>
        /// Sets or clears the friend's growth stamp directly, as OnGoodSave and OnSelect would.
        /// </summary>
        public static object TestGrew(string name, bool grew)
        {
            if (grew) Grew[name] = Time.time;
            else Grew.Remove(name);
            return new { Name = name, Grew = grew };
        }
    }
}
