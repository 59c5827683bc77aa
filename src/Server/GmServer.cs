/*
 * Runs game-master staff tools on the server, with their audit trail and the limits on how fast
 * they can be used. Tick registers the request handler on each new routed-RPC instance. Each
 * request then goes through RPC_Request, Authorize, Run and RunTool, and the outcome returns to
 * the sender through Reply. Gms holds one State per connected GM peer: OnEnter adds it and OnLeave
 * removes it, and the rate limits, toggles and road list all read it. The audit list is loaded
 * lazily on first use, each tool appends to it, and Tick writes it to disk on a timer. Tick also
 * removes items GMs drop and rebroadcasts the staff roster. Bind should run before any of this, or
 * every limit falls back to its built-in default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Server {
    /// <summary>
    /// Staff tools for GM characters, held server-side like every other system.
    ///
    /// Requests arrive as routed RPCs and are checked against the sender's own GM character. Every request is
    /// counted and rate-limited; destructive calls are rate-limited harder and carry a confirmation, some also
    /// need a reason, and strings are bounded. What the tools do is written to gm_audit.json.
    /// </summary>
    public static class GmServer {
        /// <summary>
        /// Routed-RPC names. ReqRpc is the only one this server listens on. ReplyRpc and StateRpc
        /// go back to a single peer. NamesRpc is broadcast to every peer.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Gm";
        public const string ReplyRpc = "ValheimMMO_GmReply";
        public const string StateRpc = "ValheimMMO_GmState";
        public const string NamesRpc = "ValheimMMO_GmNames";
        /// <summary>One-way instruction TO one client, routed to exactly the peer the server named.</summary>
        public const string DoRpc = "ValheimMMO_GmDo";

        /// <summary>
        /// These stay null until Bind runs, and every property below then falls back to the same
        /// default that Bind would have used.
        /// </summary>
        static ConfigEntry<bool> _enabled, _playtestGuide;
        static ConfigEntry<int> _perMinute, _destructivePerMinute, _maxStack, _maxPerAccount, _maxRadius;
        static ConfigEntry<long> _maxCopper;

        /// <summary>
        /// The routed-RPC instance the request handler was registered on. When the instance
        /// changes, for example in a new session, Tick registers the handler again.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Null until LoadAudit first runs. After that it is the whole in-memory audit log, oldest
        /// entry first.
        /// </summary>
        static List<AuditEntry> _audit;
        /// <summary>
        /// Set by Audit and cleared by FlushAudit. Tick writes the file only when this is set and
        /// _nextAuditSave has passed.
        /// </summary>
        static bool _auditDirty;
        static float _nextAuditSave;
        /// <summary>
        /// The cap on the audit list. Audit trims the oldest entries once the list grows past it.
        /// </summary>
        const int MaxAudit = 20000;
        /// <summary>
        /// Tick does its throttled work at most once every two seconds, gated by this time.
        /// </summary>
        static float _nextTick;
        /// <summary>
        /// SweepDrops runs at most once a second. It is only called from the two-second Tick, so in
        /// practice it runs every two seconds.
        /// </summary>
        static float _nextSweep;
        /// <summary>When a refusal from a sender with no GM state was last written to the audit.</summary>
        static float _strangerRefusalLogged = float.NegativeInfinity;

        /// <summary>
        /// Counts as on when Bind has not run yet, so the tools are not switched off just because
        /// config is missing.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;
        /// <summary>The admin playtest guide in the GM panel, default on. GM characters and admin accounts only.</summary>
        public static bool PlaytestGuideOn => _playtestGuide == null || _playtestGuide.Value;
        /// <summary>GM characters one admin account may have.</summary>
        public static int MaxPerAccount => Mathf.Max(1, _maxPerAccount?.Value ?? 1);
        /// <summary>
        /// Each cap has a floor. A configured 0 stack or 0 copper becomes 1, and a configured
        /// radius of 2 becomes 5.
        /// </summary>
        public static int MaxGiveStack => Mathf.Max(1, _maxStack?.Value ?? 200);
        public static long MaxGiveCopper => Math.Max(1, _maxCopper?.Value ?? 1000000L);
        public static float MaxRadius => Mathf.Max(5f, _maxRadius?.Value ?? 100);

        /// <summary>
        /// Registers every entry in the Gm section, then lets GmBypass bind its own entries into
        /// the same config file.
        /// </summary>
        public static void Bind(ConfigFile config) {
            _enabled = ServerConfig.Bind(config, "Gm", "Enabled", true, "Staff tools: GM characters for admin accounts and the GM panel (DESIGN.md 63). Off: GM characters can't enter the world.");
            _maxPerAccount = ServerConfig.Bind(config, "Gm", "MaxPerAccount", 1, "GM characters one admin account may have.");
            _perMinute = ServerConfig.Bind(config, "Gm", "RequestsPerMinute", 120, "Tool requests one GM may send a minute (the server drops the rest).");
            _destructivePerMinute = ServerConfig.Bind(config, "Gm", "DestructivePerMinute", 12, "Destructive tool requests a minute (remove piece, kill radius, give items or copper, kick, mute...).");
            _maxStack = ServerConfig.Bind(config, "Gm", "MaxGiveStack", 200, "The most of one item a GM can give a player in one request.");
            _maxCopper = ServerConfig.Bind(config, "Gm", "MaxGiveCopper", 1000000L, "The most copper a GM can give a player in one request.");
            _playtestGuide = ServerConfig.Bind(config, "Gm", "PlaytestGuide", true, "The admin playtest guide in the GM panel (DESIGN.md, \"Admin playtest guide\"): a step-by-step solo leveling guide for testing quests and trainers. GM characters only either way.");
            _maxRadius = ServerConfig.Bind(config, "Gm", "MaxRadius", 100, "The widest radius (metres) of a kill-all or remove-items request.");
            GmBypass.Bind(config);
        }

        // --- audit -----------------------------------------------------------------------------------------

        public class AuditEntry {
            /// <summary>
            /// Each new entry takes the last entry's Id plus one, starting at 1. Trimming from the
            /// front therefore never makes a later entry reuse an Id.
            /// </summary>
            public int Id;
            /// <summary>
            /// Unix seconds in UTC, taken when Audit runs.
            /// </summary>
            public long T;
            public string Account = "";
            public string Gm = "";                // GM characters, not accounts: several run at once
            public string Action = "";
            public string Target = "";
            public string Reason = "";
            public string Detail = "";
            public bool Ok = true;
        }
        /// <summary>
        /// The file sits in a ValheimMMO folder under the BepInEx config path.
        /// </summary>
        static string AuditPath => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "gm_audit.json");

        /// <summary>
        /// Loads the log once; later calls return at once. A null result from the loader becomes an
        /// empty list.
        /// </summary>
        static void LoadAudit() {
            if (_audit != null) return;
            try {
                _audit = AtomicFile.Load(AuditPath, "GmServer", text => JsonConvert.DeserializeObject<List<AuditEntry>>(text)) ?? new List<AuditEntry>();
            }
            catch (Exception e) {
                // When the file can't be read, a copy is kept beside it with a .bad suffix and the
                // log starts empty. The next flush then overwrites the original path with the new
                // list.
                Plugin.Log.LogError("GM audit: could not read gm_audit.json: " + e.Message);
                try { File.Copy(AuditPath, AuditPath + ".bad", true); } catch (IOException) {}
                _audit = new List<AuditEntry>();
            }
        }

        /// <summary>
        /// Appends one entry and marks the log dirty; nothing is written to disk here. Null names
        /// become empty strings, and target, reason and detail are cut to 80, 200 and 300
        /// characters.
        /// </summary>
        public static void Audit(string account, string gm, string action, string target, string reason, string detail, bool ok = true) {
            LoadAudit();
            // Reads the Id of the last entry instead of using Count, so the Ids keep rising after
            // old entries are trimmed.
            int id = _audit.Count == 0 ? 1 : _audit[_audit.Count - 1].Id + 1;
            _audit.Add(new AuditEntry { Id = id, T = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Account = account ?? "", Gm = gm ?? "", Action = action ?? "",
                Target = Clip(target, 80), Reason = Clip(reason, 200), Detail = Clip(detail, 300), Ok = ok });
            // With MaxAudit at 20000, adding entry 20001 removes exactly one entry, the oldest.
            if (_audit.Count > MaxAudit) _audit.RemoveRange(0, _audit.Count - MaxAudit);
            _auditDirty = true;
            Plugin.Log.LogInfo("GM: " + gm + " " + action + " " + target + (ok ? "" : " (refused)") + " " + Clip(reason, 80));
        }

        /// <summary>
        /// Returns "" for null and the first max characters of a longer string. A 250-character
        /// reason clipped to 200 keeps characters 0 to 199.
        /// </summary>
        static string Clip(string s, int max) => s == null ? "" : s.Length <= max ? s : s.Substring(0, max);

        /// <summary>
        /// Filters the log for the panel. The gm and target filters ignore case; the action filter
        /// must match exactly. An empty filter is skipped.
        /// </summary>
        public static object AuditTail(int limit, string gm = null, string action = null, string target = null) {
            LoadAudit();
            IEnumerable<AuditEntry> es = _audit;
            if (!string.IsNullOrEmpty(gm)) es = es.Where(e => string.Equals(e.Gm, gm, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(action)) es = es.Where(e => e.Action == action);
            if (!string.IsNullOrEmpty(target)) es = es.Where(e => string.Equals(e.Target, target, StringComparison.OrdinalIgnoreCase));
            // Reverse puts the newest entries first, and the limit is clamped. A limit of 0
            // returns one row, and a limit of 5000 returns 2000.
            var rows = es.Reverse().Take(Mathf.Clamp(limit, 1, 2000)).ToArray();
            // total is the size of the whole log, not the number of entries that passed the
            // filters.
            return new { total = _audit.Count, rows };
        }

        /// <summary>
        /// Writes the whole list as indented JSON through AtomicFile, and only when something
        /// changed since the last write.
        /// </summary>
        public static void FlushAudit() {
            if (!_auditDirty || _audit == null) return;
            // The flag is cleared before the write, so an Audit call made during the save is not
            // lost. The catch below sets the flag again if the save fails.
            _auditDirty = false;
            try {
                Directory.CreateDirectory(Path.GetDirectoryName(AuditPath));
                AtomicFile.WriteAllText(AuditPath, JsonConvert.SerializeObject(_audit, Formatting.Indented));
            }
            catch (Exception e) {
                Plugin.Log.LogWarning("GM audit: could not save: " + e.Message);
                // Setting the flag again makes a later Tick retry the save.
                _auditDirty = true;
            }
        }

        // --- state -----------------------------------------------------------------------------------------

        /// <summary>One GM's server-held facts. Keyed by connection, not by account: several characters of
        /// one staff account may be GMs at once.</summary>
        class State {
            public string Account;
            public string Name;
            public bool God;
            public bool Vanish;
            public bool Fly;
            /// <summary>
            /// The run-speed multiplier sent to the GM's client. The speed tool keeps it between 1
            /// and 5.
            /// </summary>
            public float Speed = 1f;
            /// <summary>When find-roads may next run for this GM (the scan reads every route file).</summary>
            public float NextRoadsReport;
            /// <summary>The find-roads list, numbered, for /roads tp to read by number.</summary>
            public List<ValheimMMO.World.Roads.RoadChecks.Spot> RoadSpots;
            /// <summary>
            /// Sliding one-minute windows of request times. Authorize drops entries older than 60
            /// seconds before it counts them.
            /// </summary>
            public readonly List<float> Recent = new List<float>();
            public readonly List<float> RecentDestructive = new List<float>();
            /// <summary>When a refusal was last written to the audit, per op: one line per op per minute,
            /// whatever arrives.</summary>
            public readonly Dictionary<string, float> RefusalLogged = new Dictionary<string, float>();
        }
        /// <summary>
        /// Keyed by the routed-RPC peer id. OnEnter adds an entry, OnLeave removes it, and Tick
        /// clears them all when the network goes away.
        /// </summary>
        static readonly Dictionary<long, State> Gms = new Dictionary<long, State>();
        /// <summary>
        /// The roster string last broadcast. Setting it to null forces a resend, because the joined
        /// roster is never null.
        /// </summary>
        static string _lastNames = "";
        /// <summary>
        /// Compared with GmBypass.Enabled on each Tick. When they differ, every GM is sent fresh
        /// state.
        /// </summary>
        static bool _bypassSent = true;       // what the GMs were last told about test mode

        /// <summary>Per-channel refusal counters.</summary>
        public static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// Holds the ZDO ids SweepDrops has already looked at, so each dropped item is examined
        /// once. It is cleared when it passes 5000 entries.
        /// </summary>
        static readonly HashSet<ZDOID> SeenDrops = new HashSet<ZDOID>();

        /// <summary>Requests that must carry a reason, because the audit file is the only record they leave.</summary>
        static readonly HashSet<string> NeedsReason = new HashSet<string> { "give_item", "give_copper", "piece_remove", "boss_key", "capital_set", "blueprint_delete" };

        /// <summary>Calls that change the world or someone's session.</summary>
        static readonly HashSet<string> Destructive = new HashSet<string> {
            "give_item", "give_copper", "piece_remove", "kill_radius", "remove_items", "despawn_boss",
            "creature_remove", "creature_kill", "kick", "mute", "event", "location_reset", "lockout_reset",
            "quest", "spawn", "boss_key", "capital_set", "blueprint_delete",
        };

        // --- entry / exit ----------------------------------------------------------------------------------

        public static bool IsVanished(string name) => Gms.Values.Any(s => s.Vanish && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        public static bool IsGm(string name) => CharacterServer.IsGmName(name);   // CharacterServer.Record.Gm: admin-chosen, server-set
        public static void OnEnter(long peer, string account, string name) {
            // Replaces any earlier state for this peer, so god, vanish, fly and speed always start
            // off or at 1 when a GM enters.
            Gms[peer] = new State { Account = account, Name = name };
            // GMs get every mount, sailing tier and pet, so each of those systems can be tested from a GM character.
            try { ValheimMMO.Mounts.MountServer.GrantAll(name); } catch (Exception e) { Plugin.Log.LogWarning("GM: riding and mounts grant failed: " + e.Message); }
            // Each grant has its own try, so one failing system doesn't stop the other grants or
            // the GM's entry.
            try { ValheimMMO.Sailing.SailingServer.AdminGrant(name, ValheimMMO.Sailing.SailingCatalog.Tiers.Count); } catch (Exception e) { Plugin.Log.LogWarning("GM: sailing grant failed: " + e.Message); }
            try { ValheimMMO.Pets.PetServer.GrantAll(name); } catch (Exception e) { Plugin.Log.LogWarning("GM: pets grant failed: " + e.Message); }
            // The audit entry and the state push come before the roster reset. The GM's client
            // learns it is a GM at once, and the next Tick broadcasts the new roster.
            Audit(account, name, "gm_enter", name, "", "entered the world");
            PushState(peer);
            _lastNames = null;     // force a rebroadcast so every panel sees who is staff now
        }
        /// <summary>
        /// Audits only when the peer had GM state; removing an absent key does nothing. The roster
        /// is resent on the next Tick either way.
        /// </summary>
        public static void OnLeave(long peer, string name) {
            State st;
            if (Gms.TryGetValue(peer, out st)) Audit(st.Account, name, "gm_leave", name, "", "left the world");
            Gms.Remove(peer);
            _lastNames = null;
        }

        /// <summary>
        /// Sends the GM flags to that one peer. It does nothing when the peer has no GM state or no
        /// RPC instance exists.
        /// </summary>
        static void PushState(long peer) {
            State st;
            if (!Gms.TryGetValue(peer, out st) || ZRoutedRpc.instance == null) return;
            // The account field carries the character name, and bypass mirrors the current
            // test-mode setting.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StateRpc, JsonConvert.SerializeObject(new {
                gm = true, god = st.God, vanish = st.Vanish, fly = st.Fly, speed = st.Speed, account = st.Name, bypass = GmBypass.Enabled,
            }));
        }

        // --- per-frame server work (limits only; the requests themselves wait for RPCs) --------------------

        public static void Tick() {
            // The server work runs only on the server with RPC available. Clients and the moment
            // between sessions return here.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) {
                // When the network object is gone entirely, the GM table and the registration are
                // dropped and any pending audit is written.
                if (ZNet.instance == null) { Gms.Clear(); _registeredOn = null; FlushAudit(); }
                return;
            }
            // This check runs every frame, before the two-second throttle, so requests can be
            // received as soon as a new RPC instance exists.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>(ReqRpc, RPC_Request);
            }
            // Everything below runs at most every two seconds.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 2f;
            // A save sets the next one five seconds later, but Tick only checks every two seconds.
            // A save at time 0 is followed by the next one at time 6.
            if (_auditDirty && Time.time >= _nextAuditSave) { _nextAuditSave = Time.time + 5f; FlushAudit(); }
            SweepDrops();
            // When test mode is switched, every GM is sent fresh state. The key list is copied so
            // the loop does not run over the dictionary itself.
            if (_bypassSent != GmBypass.Enabled) {
                _bypassSent = GmBypass.Enabled;
                foreach (long pid in Gms.Keys.ToList()) PushState(pid);   // the GM panel's toggle lights up live
            }
            // Staff roster for every panel, sent when it or the connection count changes.
            int peerCount = ZNet.instance.GetPeerConnections();
            // Names are sorted before joining, so the same set of GMs always yields the same
            // string whatever the connection order.
            string names = string.Join(",", Gms.Values.Select(s => s.Name).OrderBy(n => n).ToArray());
            // The roster is also resent when the connection count changes, so a client that just
            // connected receives it without any GM change.
            if (names != _lastNames || peerCount != _peerCount) {
                _lastNames = names;
                _peerCount = peerCount;
                // Peer 0 sends the roster to every peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, NamesRpc, names);
            }
        }

        /// <summary>
        /// The connection count at the last roster broadcast.
        /// </summary>
        static int _peerCount = 0;

        /// <summary>
        /// Counts one refusal on the channel and audits it as a failed "refused_&lt;channel&gt;"
        /// action. The account comes from the character record and becomes empty when there is
        /// none.
        /// </summary>
        public static void Refused(string channel, string name, string detail) {
            int n;
            Counts[channel] = (Counts.TryGetValue(channel, out n) ? n : 0) + 1;
            Audit(CharacterServer.ByName(name)?.Account, name, "refused_" + channel, "", "", detail, false);
        }

        /// <summary>Items a GM drops near itself are removed and counted: test items stay with the GM character.</summary>
        static void SweepDrops() {
            // Nothing happens when no GM is online or before the one-second gate opens.
            if (Gms.Count == 0 || ZNet.instance == null || Time.time < _nextSweep) return;
            _nextSweep = Time.time + 1f;
            foreach (var kv in Gms.ToList()) {
                var peer = ZNet.instance.GetPeer(kv.Key);
                if (peer == null || peer.m_characterID.IsNone()) continue;
                // Looks at dropped items (kind 2) within 8 m of each GM who has a character in the
                // world.
                foreach (var z in ZdosNear(PositionOf(peer), 8f, 2)) {
                    // A ZDO is marked seen before the owner check. An item that isn't owned by
                    // this GM's peer when first seen is not looked at again until the set is
                    // cleared.
                    if (!SeenDrops.Add(z.m_uid) || z.GetOwner() != kv.Key) continue;
                    string name = PrefabName(z);
                    DestroyZdo(z);
                    // Each removed item increments both the "drop" and the "drop_removed"
                    // counters, and Refused also writes an audit line.
                    Refused("drop", kv.Value.Name, name);
                    int n;
                    Counts["drop_removed"] = (Counts.TryGetValue("drop_removed", out n) ? n : 0) + 1;
                }
            }
            // Clearing lets already-seen items be looked at again. Items already destroyed are
            // gone and no longer show up.
            if (SeenDrops.Count > 5000) SeenDrops.Clear();
        }

        /// <summary>Every request is counted and rate-limited: a stuck client loop or a modified one must not
        /// scan the world in a Tick or write the audit log forty times a second. Destructive calls are
        /// limited harder and need a confirmation.</summary>
        static void RPC_Request(long sender, string op, string json) {
            // Account and character are looked up from the sender's connection, never from the
            // request text.
            var account = CharacterServer.AccountOf(sender);
            var me = CharacterServer.CharacterOf(sender);
            // Clipping the op to 32 characters bounds what the refusal table and the audit store.
            op = Clip(op, 32);
            // The playtest guide bypasses Authorize; PlaytestGuideRequest makes its own account
            // checks.
            if (op == "playtest_guide") { PlaytestGuideRequest(sender, account, me); return; }   // any admin character, not only GMs
            // On success, args holds the parsed request object and st the sender's GM state.
            string refusal = Authorize(sender, account, me, op, json, out JObject args, out State st);
            if (refusal != null) {
                // Refusals are written once per op per minute for a GM, and once per minute for everyone else,
                // so the audit keeps the fact and drops the flood.
                if (st == null ? Time.time - _strangerRefusalLogged > 60f : (!st.RefusalLogged.TryGetValue(op, out float last) || Time.time - last > 60f)) {
                    if (st != null) st.RefusalLogged[op] = Time.time; else _strangerRefusalLogged = Time.time;
                    Audit(account, me, op, "", "", refusal, false);
                }
                Reply(sender, op, false, refusal);
                return;
            }
            // Run writes the audit for both success and failure. This code only turns the outcome
            // into a reply.
            try {
                string message;
                object data = Run(sender, st, op, args, out message);
                Reply(sender, op, true, message, data);
            }
            catch (ArgumentException e) { Reply(sender, op, false, e.Message); }
            catch (InvalidOperationException e) { Reply(sender, op, false, e.Message); }
            catch (Exception e) {
                Plugin.Log.LogError("GM: " + op + " from " + st.Name + " failed: " + e);
                Reply(sender, op, false, "The server could not do that.");
            }
        }

        /// <summary>Admins-only view of the guide config, for the panel's checkbox.</summary>
        static void PlaytestGuideRequest(long sender, string account, string me) {
            // Needs an account and a character in the world, and the account must be an admin; a
            // GM character is not required.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(me)) { Reply(sender, "playtest_guide", false, "You are not in the world."); return; }
            if (!RealmRules.IsAdmin(account)) { Reply(sender, "playtest_guide", false, "The playtest guide is for admin accounts."); return; }
            // The reply succeeds even when the guide is off, with a message saying so. The data
            // carries the on flag, the level cap and the zone count.
            Reply(sender, "playtest_guide", true, PlaytestGuideOn ? "" : "The playtest guide is switched off ([Gm] PlaytestGuide).", new { on = PlaytestGuideOn, cap = ValheimMMO.Progression.OpenZones.LevelCap, zones = ValheimMMO.Progression.OpenZones.Count });
        }

        /// <summary>
        /// Returns null when the request may run, or the refusal text. The checks run in order:
        /// switched on, in the world, a GM connection with state, still an admin, size, general
        /// rate, parse, destructive rate and confirmation, then reason.
        /// </summary>
        static string Authorize(long sender, string account, string me, string op, string json, out JObject a, out State st) {
            a = null;
            Gms.TryGetValue(sender, out st);    // keep it for the refusal counter even when the request is rejected
            if (!Enabled) return "Staff tools are off on this realm.";
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(me)) return "You are not in the world.";
            if (!CharacterServer.IsGmPeer(sender) || st == null) return "Only a GM character can use staff tools.";
            if (!CharacterServer.GmAllowed(account)) return "This account is no longer an admin.";
            // The limit counts characters of the raw JSON text, checked before any parsing work.
            if ((json ?? "").Length > 4096) return "That request is too large.";
            float now = Time.time;
            // Old times are dropped first. With the default of 120, the 121st request within any
            // 60 seconds is refused.
            st.Recent.RemoveAll(t => now - t > 60f);
            if (st.Recent.Count >= (_perMinute?.Value ?? 120)) return "Slow down: too many staff requests this minute.";
            // The request is counted before parsing, so text that fails to parse still uses up the
            // general budget.
            st.Recent.Add(now);
            try { a = string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json); }
            catch (JsonException) { return "Bad request."; }
            // Destructive ops get a second window. With the default of 12, a 13th confirmed call
            // is refused until the oldest one is more than 60 seconds old.
            if (Destructive.Contains(op)) {
                st.RecentDestructive.RemoveAll(t => now - t > 60f);
                if (st.RecentDestructive.Count >= (_destructivePerMinute?.Value ?? 12)) return "Slow down: too many destructive staff requests this minute.";
                // The confirm flag must be the JSON value true. A missing or false flag is
                // refused.
                if ((bool?)a["confirm"] != true) return "This needs confirmation (are you sure?).";
                // The time is added only after confirmation, so unconfirmed attempts cost the
                // general budget but not the destructive one.
                st.RecentDestructive.Add(now);
            }
            // The reason is checked after the destructive slot has been taken. A confirmed call
            // with a two-character reason still uses up one destructive slot.
            if (NeedsReason.Contains(op) && Clip((string)a["reason"], 200).Trim().Length < 3)
                return "A reason is required (at least 3 characters).";
            return null;
        }

        /// <summary>
        /// Every reply has the same shape: the op, an ok flag, a message that is never null, and
        /// optional data.
        /// </summary>
        static void Reply(long peer, string op, bool ok, string message, object data = null) {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, JsonConvert.SerializeObject(new { op, ok, msg = message ?? "", data }));
        }

        /// <summary>
        /// Sends a one-way instruction to a single peer's client, with the arguments as compact
        /// JSON text. Unlike Reply, it does not check whether an RPC instance exists.
        /// </summary>
        static void Tell(long peer, string op, JObject args) =>
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, DoRpc, op, args.ToString(Formatting.None));

        /// <summary>
        /// A missing key gives "". The value is trimmed first, then cut to max characters.
        /// </summary>
        static string Str(JObject a, string key, int max = 200) => Clip(((string)a[key] ?? "").Trim(), max);

        /// <summary>
        /// A missing key gives the fallback as it is; a present value is clamped. A speed of 9 with
        /// limits 1 to 5 becomes 5.
        /// </summary>
        static float Num(JObject a, string key, float min, float max, float fallback) =>
            a[key] == null ? fallback : Mathf.Clamp((float)a[key], min, max);

        /// <summary>
        /// Three to sixteen ASCII letters; digits, spaces and accents are refused.
        /// </summary>
        static readonly Regex NameRule = new Regex(@"^[A-Za-z]{3,16}$");
        static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();   // 0 none, 1 creature, 2 item, 3 build piece

        /// <summary>A player of the world, by character name.</summary>
        static ZNetPeer PeerOfPlayer(JObject a, string key = "name") {
            // Checks the name, then looks for a ready peer whose character matches it, ignoring
            // case. It fails when that peer has no character object.
            var name = Str(a, key, 32);
            if (!NameRule.IsMatch(name)) throw new ArgumentException("Give a character name (3-16 letters).");
            var peer = ZNet.instance.GetPeers().FirstOrDefault(x => x.IsReady() && string.Equals(CharacterServer.CharacterOf(x.m_uid), name, StringComparison.OrdinalIgnoreCase));
            if (peer == null || peer.m_characterID.IsNone()) throw new ArgumentException("No player named " + name + " is in the world.");
            return peer;
        }

        /// <summary>
        /// Uses the character ZDO's position when there is one, and otherwise the peer's reference
        /// position.
        /// </summary>
        static Vector3 PositionOf(ZNetPeer peer) {
            var zdo = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo != null ? zdo.GetPosition() : peer.m_refPos;
        }

        /// <summary>Puts a destination on the ground: from the terrain model when its zone is not loaded,
        /// from the loaded ground otherwise.</summary>
        static Vector3 Ground(Vector3 p) {
            // An unloaded zone takes the generated terrain height plus 1.5 m. A loaded zone takes
            // the measured ground plus 0.5 m. If neither gives a height, the y passed in is kept.
            if (WorldGenerator.instance != null && !ZoneSystem.instance.IsZoneLoaded(p))
                p.y = WorldGenerator.instance.GetHeight(p.x, p.z) + 1.5f;
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float h))
                p.y = h + 0.5f;
            return p;
        }

        /// <summary>
        /// The anti-cheat check is told first, so the jump the RPC then causes is expected. The RPC
        /// goes to the moved peer and targets its own character object, turned by the yaw around
        /// the vertical axis.
        /// </summary>
        static void Teleport(ZNetPeer peer, Vector3 pos, float yaw = 0f) {
            AntiCheat.ExpectJump(peer.m_uid);       // a move the GM asked for
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, peer.m_characterID, "RPC_TeleportTo", pos, Quaternion.Euler(0f, yaw, 0f), true);
        }

        // --- find roads ---------------------------------------------------------------------------------

        /// <summary>Runs the route-file checks and keeps the numbered list of flagged spots for /roads tp.
        /// At most once every five seconds per GM.</summary>
        static object RoadsReport(State st, out string message) {
            // Starts the five-second cooldown before the scan runs, so a failed scan still has to
            // wait out the cooldown.
            float now = Time.time;
            if (now < st.NextRoadsReport)
                throw new InvalidOperationException("Wait a few seconds between road reports.");
            st.NextRoadsReport = now + 5f;
            var result = ValheimMMO.World.Roads.RoadChecks.Run();
            if (result.Error != null) throw new InvalidOperationException(result.Error);
            // Keeps the numbered spots on this GM's state; roads_tp later looks up a spot by its
            // N.
            st.RoadSpots = result.Spots;
            // The summary lists roads, kilometres with one decimal and the flagged total. When
            // anything is flagged it adds one "count name" pair per check in parentheses.
            message = string.Format("{0} roads, {1:0.0} km: {2} flagged spot(s)", result.Roads, result.Km, result.Total)
                + (result.Total > 0 ? " (" + string.Join(", ", result.ByCheck.Select(kv => kv.Value + " " + kv.Key).ToArray()) + ")" : "");
            return new {
                roads = result.Roads, km = Math.Round(result.Km, 1), total = result.Total,
                byCheck = result.ByCheck, spots = result.Spots.Select(ValheimMMO.World.Roads.RoadChecks.Row).ToArray(),
            };
        }

        /// <summary>A ZDOID rendered for the panel and parsed back.</summary>
        static ZDOID ParseZdo(string text) {
            // Expects exactly two parts, "user:id". "123:45" becomes user 123 and id 45; "1:2:3"
            // or a negative id is refused.
            var parts = (text ?? "").Split(':');
            if (parts.Length != 2 || !long.TryParse(parts[0], out long user) || !uint.TryParse(parts[1], out uint id))
                throw new ArgumentException("Bad object id.");
            return new ZDOID(user, id);
        }
        /// <summary>
        /// The inverse of ParseZdo: user id, a colon, then the id.
        /// </summary>
        public static string ZdoText(ZDOID id) => id.UserID + ":" + id.ID;

        /// <summary>
        /// A missing key parses as "" and fails as a bad id. An id that parses but names no ZDO
        /// fails as gone.
        /// </summary>
        static ZDO ZdoOf(JObject a, string key = "zdo") {
            var z = ZDOMan.instance.GetZDO(ParseZdo((string)a[key]));
            if (z == null) throw new ArgumentException("That object is gone.");
            return z;
        }

        /// <summary>
        /// The kind is cached by prefab hash, so each prefab is inspected once per server run. A
        /// prefab that can't be found is cached as 0.
        /// </summary>
        static int KindOf(ZDO z) {
            int prefab = z.GetPrefab();
            if (Kinds.TryGetValue(prefab, out int kind)) return kind;
            var prefabObject = ZNetScene.instance.GetPrefab(prefab);
            // Player is tested before Character, so player characters count as kind 0 and never as
            // creatures. Creature is then tested before item, and item before piece.
            kind = prefabObject == null ? 0 : prefabObject.GetComponent<Player>() != null ? 0 : prefabObject.GetComponent<Character>() != null ? 1 : prefabObject.GetComponent<ItemDrop>() != null ? 2 : prefabObject.GetComponent<Piece>() != null ? 3 : 0;
            Kinds[prefab] = kind;
            return kind;
        }

        /// <summary>
        /// Collects objects from the sectors around the point, then keeps those within the
        /// horizontal radius and of the given kind.
        /// </summary>
        static List<ZDO> ZdosNear(Vector3 at, float radius, int kind) {
            var results = new List<ZDO>();
            // The sector reach is the radius divided by 64, rounded up, plus one. A radius of 8
            // reaches 2, and a radius of 100 reaches 3.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(at), new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), results, null);
            return results.Where(z => Utils.DistanceXZ(z.GetPosition(), at) <= radius && KindOf(z) == kind).ToList();
        }

        /// <summary>Removes a ZDO through the object that owns it when one is loaded, so no live object keeps
        /// a dead reference.</summary>
        static void DestroyZdo(ZDO z) {
            // For a loaded object, this server claims ownership before destroying it through the
            // scene.
            var view = ZNetScene.instance.FindInstance(z);
            if (view != null && view.IsValid()) {
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                return;
            }
            // With no loaded object, the ZDO is claimed for this session before it is destroyed
            // directly.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Falls back to the prefab hash as text when the prefab can't be found.
        /// </summary>
        static string PrefabName(ZDO z) {
            var p = ZNetScene.instance.GetPrefab(z.GetPrefab());
            return p == null ? z.GetPrefab().ToString() : p.name;
        }

        /// <summary>
        /// A shorthand that turns an anonymous object into a JSON object for Tell and for reply
        /// data.
        /// </summary>
        static JObject J(object o) => JObject.FromObject(o);

        // --- the calls ---------------------------------------------------------------------------------------

        /// <summary>True when a character is a GM or belongs to an admin account. Used to refuse giving to,
        /// kicking or muting staff from the panel.</summary>
        static bool IsStaff(string characterName) {
            // A character with no record is not staff, so the give, kick and mute checks let it
            // through.
            var rec = CharacterServer.ByName(characterName);
            return rec != null && (rec.Gm || RealmRules.IsAdmin(rec.Account));
        }

        /// <summary>Test introspection: the GM state the server holds. Never part of gameplay.</summary>
        public static object DescribeForTest() => new {
            enabled = Enabled,
            gms = Gms.Select(kv => new { peer = kv.Key, name = kv.Value.Name, account = kv.Value.Account, god = kv.Value.God, vanish = kv.Value.Vanish, fly = kv.Value.Fly, speed = kv.Value.Speed, mount = ValheimMMO.Mounts.MountServer.TierOf(kv.Value.Name), sail = ValheimMMO.Sailing.SailingServer.TierOf(kv.Value.Name) }).ToArray(),
            vanished = Gms.Values.Where(s => s.Vanish).Select(s => s.Name).ToArray(),
            counts = Counts,
            visible = Metrics.Players.Where(p => !string.IsNullOrEmpty(p.character) && !IsVanished(p.character)).Select(p => p.character).ToArray(),
            audit = _audit?.Count ?? 0,
        };

        /// <summary>Objects near a point, by kind, as ZDOID texts (test introspection; never used by gameplay).</summary>
        public static string[] FindForTest(string kind, string prefab, Vector3 at, float radius) {
            // "creature" and "item" map to their kinds; any other string searches building pieces.
            // The results come back nearest first.
            int k = kind == "creature" ? 1 : kind == "item" ? 2 : 3;
            return ZdosNear(at, radius, k).Where(z => string.IsNullOrEmpty(prefab) || PrefabName(z) == prefab).OrderBy(z => Utils.DistanceXZ(z.GetPosition(), at)).Select(z => ZdoText(z.m_uid)).ToArray();
        }

        /// <summary>Test introspection: makes the runaway limit trippable inside one test run.</summary>
        public static object SetLimitsForTest(int destructive, int perMinute) {
            // A value of zero or less leaves that limit unchanged. This assumes Bind has run,
            // because it writes straight to the config entries.
            if (destructive > 0) _destructivePerMinute.Value = destructive;
            if (perMinute > 0) _perMinute.Value = perMinute;
            // Clears every GM's windows and refusal log, so the new limits count from zero.
            foreach (var s in Gms.Values) { s.Recent.Clear(); s.RecentDestructive.Clear(); s.RefusalLogged.Clear(); }
            return new { destructive = _destructivePerMinute.Value, perMinute = _perMinute.Value };
        }

        /// <summary>Test introspection: whether a ZDOID still names a live ZDO.</summary>
        public static bool ExistsForTest(string zdo) => ZDOMan.instance.GetZDO(ParseZdo(zdo)) != null;

        /// <summary>Test introspection: a throwaway dropped item, instantiated from its prefab.</summary>
        public static string SpawnDropForTest(string prefab, Vector3 at) => ZdoText(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no such prefab"), at, Quaternion.identity).GetComponent<ZNetView>().GetZDO().m_uid);

        /// <summary>Test introspection: a building piece instantiated from its prefab, credited to a character
        /// when one is named.</summary>
        public static string SpawnPieceForTest(string prefab, Vector3 at, string creatorName) {
            // Throws when the prefab doesn't exist. The creator is set only when a record matches
            // the given name.
            var z = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab) ?? throw new ArgumentException("no such prefab"), at, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            var rec = CharacterServer.ByName(creatorName); if (rec != null) z.Set(ZDOVars.s_creator, rec.PlayerId);
            return ZdoText(z.m_uid);
        }

        /// <summary>
        /// Wraps RunTool with auditing. The tool may rewrite target and extend reason through the
        /// ref parameters before the entry is written.
        /// </summary>
        static object Run(long sender, State st, string op, JObject a, out string message) {
            // The reason is read before the tool runs. Tools append their details to it, and Audit
            // later clips it to 200 characters.
            string target = "", reason = Str(a, "reason", 200);
            message = "";
            object data;
            try {
                data = RunTool(sender, st, op, a, ref target, ref reason, out message);
            }
            catch (Exception e) {
                // A refused or failed tool is on the record as a refusal instead of as nothing at all.
                Audit(st.Account, st.Name, op, target.Length > 0 ? target : Str(a, "name", 80), reason, e.Message, false);
                throw;
            }
            // Read-only listing ops are not audited when they succeed. Every other successful op
            // writes one entry, and the target falls back to the "name" argument.
            if (op != "state" && op != "players" && op != "lists" && op != "audit" && op != "tickets" && op != "roads_report")
                Audit(st.Account, st.Name, op, target.Length > 0 ? target : Str(a, "name", 80), reason, message);
            return data;
        }

        /// <summary>
        /// Dispatches on the op. me is the GM's own connection, and here is the GM's position, or
        /// the origin when that connection can't be found.
        /// </summary>
        static object RunTool(long sender, State st, string op, JObject a, ref string target, ref string reason, out string message) {
            message = "";
            // Tools that move or act around the GM read here and me from this lookup.
            var me = ZNet.instance.GetPeer(sender);
            var here = me != null ? PositionOf(me) : Vector3.zero;
            switch (op) {
                case "state":               // the panel asking "am I a GM?" after a restart
                    PushState(sender);
                    return null;
                case "speed": {
                    // Missing defaults to 1. 2.5 gives "Run speed x2.5" and 7 is clamped to 5.
                    st.Speed = Num(a, "value", 1f, 5f, 1f);
                    PushState(sender);
                    message = string.Format("Run speed x{0:0.#}", st.Speed);
                    return null;
                }
                case "spawn": {
                    return Spawn(sender, a, here, ref target, out message);
                }
                case "tp": {
                    // Returns the final grounded coordinates, so the panel shows where the GM
                    // actually landed.
                    var dest = TeleportSpot(a, here, out var where);
                    target = where;
                    Teleport(me, dest, 0f);
                    message = "Teleported to " + where;
                    return J(new { x = dest.x, y = dest.y, z = dest.z });
                }
                case "tp_to": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    // Lands 2 m along x and half a metre above the player, so the GM doesn't
                    // appear inside them.
                    Teleport(me, PositionOf(p) + new Vector3(2f, 0.5f, 0f), 0f);
                    message = "Teleported to " + target;
                    return null;
                }
                case "roads_report": {
                    return RoadsReport(st, out message);
                }
                case "roads_tp": {
                    // By flagged-spot number from the last report, or by road and distance along it.
                    int road; float along;
                    // With "n", the spot comes from the last road report. Without it, "road" and
                    // "along" are used directly, each defaulting to 0.
                    if (a["n"] != null) {
                        int n = (int)Num(a, "n", 1f, 100000f, 1f);
                        var spot = st.RoadSpots?.FirstOrDefault(s => s.N == n);
                        if (spot == null) throw new ArgumentException(st.RoadSpots == null ? "Run /roads report first." : "No flagged spot " + n + " (there are " + st.RoadSpots.Count + ").");
                        road = spot.Road; along = spot.Along;
                        // A flagged spot with a negative road index has no road position to travel
                        // to.
                        if (road < 0) throw new ArgumentException("That spot is not on a road.");
                        target = string.Format("spot {0}: {1}", n, spot.Check);
                    } else {
                        road = (int)Num(a, "road", 0f, 100000f, 0f);
                        along = Num(a, "along", 0f, 100000f, 0f);
                        target = string.Format("road {0} at {1:0} m", road, along);
                    }
                    // Locate fails for a road index that doesn't exist. It also gives the road's
                    // heading and length.
                    if (!ValheimMMO.World.Roads.RoadChecks.Locate(road, along, out var pos, out float yaw, out float rlen))
                        throw new ArgumentException("No such road: " + road);
                    pos = Ground(pos);
                    Teleport(me, pos, yaw);
                    // The distance reported is capped at the road's length. A request for 900 m on
                    // a 600 m road reports 600 of 600.
                    message = string.Format("Teleported to road {0}, {1:0} of {2:0} m ({3:0}, {4:0})", road, Mathf.Min(along, rlen), rlen, pos.x, pos.z);
                    return J(new { road, along = Mathf.Min(along, rlen), roadLength = rlen, x = pos.x, z = pos.z });
                }
                case "summon": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    // The player lands 2 m along x from the GM, with the same half-metre lift as
                    // tp_to.
                    Teleport(p, here + new Vector3(2f, 0.5f, 0f), 0f);
                    message = "Summoned " + target;
                    return null;
                }
                case "unstuck": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    // Takes the nearest camp at any distance. The player lands 4 m off the camp on
                    // x and z, put on the ground.
                    var camp = ValheimMMO.World.Camps.NearestCamp(PositionOf(p), float.MaxValue);
                    if (camp == null) throw new InvalidOperationException("No camp to send them to.");
                    Teleport(p, Ground(camp.Position + new Vector3(4f, 0f, 4f)), 0f);
                    message = "Sent " + target + " to " + camp.Name;
                    return null;
                }
                case "quest": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    var quest = Str(a, "quest", 80);
                    var action = Str(a, "action", 10);
                    // Both the action and the quest id are checked on the server; the client does
                    // the completing or resetting.
                    if (action != "complete" && action != "reset") throw new ArgumentException("Action is complete or reset.");
                    if (ValheimMMO.Quests.QuestManager.Get(quest) == null) throw new ArgumentException("No such quest: " + quest);
                    Tell(p.m_uid, "quest", J(new { quest, action, step = (int?)a["step"] ?? -1 }));
                    // A missing step was sent to the client as -1, and the message names the step
                    // only when it is 0 or more.
                    int? step = (int?)a["step"];
                    message = action + " " + quest + (step.HasValue && step.Value >= 0 ? " step " + step.Value : "") + " for " + target;
                    // The quest and action are added to the audit reason, because quest is not in
                    // NeedsReason and the reason may be empty.
                    reason = reason + " | " + quest + " " + action;
                    return null;
                }
                case "event": {
                    return EventTool(a, ref target, out message);
                }
                case "lists": {
                    return Lists(here);
                }
                case "despawn_boss": {
                    var id = Str(a, "id", 40);
                    int cleared = 0;
                    // First pass, over the world-boss manager's bosses. With an id, only the
                    // matching definition is put to sleep. Without one, only bosses with an
                    // instance within 400 m are.
                    foreach (var b in ValheimMMO.WorldEvents.WorldEventServer.Bosses.Values.ToList()) {
                        var inst = ValheimMMO.WorldEvents.WorldEventServer.BossInstance(b);
                        // Without an id, a boss the manager holds but that has no loaded instance
                        // is skipped.
                        if (id.Length > 0 ? !string.Equals(b.Def.id, id, StringComparison.OrdinalIgnoreCase) : inst == null || Utils.DistanceXZ(inst.transform.position, here) > 400f) continue;
                        ValheimMMO.WorldEvents.WorldEventServer.Slumber(b);    // through the boss's own rule
                        cleared++;
                    }
                    // Live bosses outside the world-boss manager too.
                    foreach (var ch in Character.GetAllCharacters().ToList()) {
                        if (ch == null || !ch.IsBoss() || ch.IsPlayer()) continue;
                        // Second pass, over loaded boss characters. With an id, a match is any
                        // object name containing it, ignoring case; otherwise a boss must be
                        // within 400 m of the GM.
                        bool named = id.Length > 0 && ch.gameObject.name.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0;
                        bool near = Utils.DistanceXZ(ch.transform.position, here) <= 400f;
                        if (!(id.Length > 0 ? named : near)) continue;
                        var view = ch.GetComponent<ZNetView>();
                        if (view == null || !view.IsValid()) continue;
                        target = (target.Length > 0 ? target + ", " : "") + Utils.GetPrefabName(ch.gameObject);
                        DestroyZdo(view.GetZDO());
                        cleared++;
                    }
                    // Third pass, over saved creature ZDOs that have no loaded object. With an id
                    // it searches 1200 m around the GM; without one, 400 m.
                    foreach (var z in ZdosNear(here, id.Length > 0 ? 1200f : 400f, 1)) {
                        // Bosses stored in the ZDO database with no loaded instance.
                        var chPrefab = ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Character>();
                        if (chPrefab == null || !chPrefab.IsBoss() || ZNetScene.instance.FindInstance(z) != null) continue;
                        var name = PrefabName(z);
                        if (id.Length > 0 && name.IndexOf(id, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        target = (target.Length > 0 ? target + ", " : "") + name;
                        DestroyZdo(z);
                        cleared++;
                    }
                    // Fails only when all three passes found nothing. With no id and no boss
                    // nearby, the message is "No boss found within 400 m."
                    if (cleared == 0) throw new InvalidOperationException("No boss found" + (id.Length > 0 ? " named " + id : " within 400 m") + ".");
                    // The first pass adds no names to the target, so a despawn done only through
                    // the manager is audited under the id.
                    if (target.Length == 0) target = id;
                    message = "Despawned " + cleared + " boss(es)";
                    return J(new { cleared });
                }
                case "revive":
                case "heal_player": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    // The server only tells the player's client to revive or heal; the change
                    // happens on that client.
                    Tell(p.m_uid, op == "revive" ? "revive" : "heal", new JObject());
                    message = (op == "revive" ? "Revived " : "Healed ") + target;
                    return null;
                }
                case "heal": {
                    Tell(sender, "heal", new JObject());
                    message = "Healed and refilled.";
                    return null;
                }
                case "god":
                case "fly":
                case "vanish": {
                    // With "on" given, the flag is set to it; without it, the flag flips. A GM who
                    // is visible and sends vanish with no "on" becomes vanished.
                    bool? on = (bool?)a["on"];
                    if (op == "god") st.God = on ?? !st.God;
                    else if (op == "fly") st.Fly = on ?? !st.Fly;
                    else st.Vanish = on ?? !st.Vanish;
                    PushState(sender);
                    message = op == "god" ? "God mode " + (st.God ? "on" : "off")
                        : op == "fly" ? "Fly " + (st.Fly ? "on" : "off")
                        : st.Vanish ? "Vanished: players and creatures can't see you." : "You are visible again.";
                    return null;
                }
                case "kick": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    // Staff are checked before anything is sent, so a refused kick leaves the
                    // target untouched.
                    if (IsStaff(target)) throw new InvalidOperationException("Staff can't be kicked from here.");
                    // Say WHY before the connection drops: a kick with no reason reads as a bug to everyone who gets one.
                    ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", 2, "You were removed by a game master" + (reason.Length > 0 ? ": " + reason : "."));
                    // The kick carries the bare reason, or "kicked" when there is none. Kick is
                    // destructive but doesn't need a reason.
                    CharacterServer.Kick(p.m_uid, "gm " + st.Name + ": " + (reason.Length > 0 ? reason : "kicked"), true);
                    message = "Kicked " + target;
                    return null;
                }
                case "mute": {
                    // Mute works by name alone, so the character doesn't have to be online, unlike
                    // the other player tools.
                    target = Str(a, "name", 32);
                    if (!NameRule.IsMatch(target)) throw new ArgumentException("Give a character name (3-16 letters).");
                    if (IsStaff(target)) throw new InvalidOperationException("Staff can't be muted from here.");
                    // The range is -1 to 525600 minutes with a default of 30. What each value
                    // means is left to ChatServer.Mute, which also writes the reply text.
                    int minutes = (int)Num(a, "minutes", -1f, 525600f, 30f);
                    message = ValheimMMO.Social.ChatServer.Mute(target, minutes, reason, "GM " + st.Name);
                    return null;
                }
                case "give_item": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    if (IsStaff(target)) throw new InvalidOperationException("Give items to players, not staff.");
                    // The prefab name must be plain letters, digits and underscores and must name
                    // an item prefab with an ItemDrop.
                    var prefab = Str(a, "prefab", 64);
                    if (!Regex.IsMatch(prefab, @"^[A-Za-z0-9_]{1,64}$") || ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() == null)
                        throw new ArgumentException("No such item: " + prefab);
                    int count = (int)Num(a, "count", 1f, MaxGiveStack, 1f);
                    var rarity = Str(a, "rarity", 12);
                    // Only "Rare" or "Epic" (ignoring case) sets its slot to 1. Any other rarity
                    // passes zero in both.
                    int r = rarity.Equals("Rare", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    int e = rarity.Equals("Epic", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    // The server record is credited with zero copper and the rare or epic counts
                    // before the client is told to add the item.
                    CharacterServer.Credit(target, 0, r, e);
                    Tell(p.m_uid, "give_item", J(new { prefab, count, rarity }));
                    message = string.Format("Gave {0} {1} x {2}", target, count, prefab);
                    // The audit reason ends up like "reason | 5 x Wood (Rare)". The rarity is
                    // shown only when one was given.
                    reason = reason + " | " + count + " x " + prefab + (rarity.Length > 0 ? " (" + rarity + ")" : "");
                    return null;
                }
                case "give_copper": {
                    var p = PeerOfPlayer(a, "name");
                    target = CharacterServer.CharacterOf(p.m_uid);
                    if (IsStaff(target)) throw new InvalidOperationException("Give copper to players, not staff.");
                    // A missing or non-positive amount becomes 1, and the cap applies above. With
                    // the default cap, 5,000,000 becomes 1,000,000.
                    long copper = Math.Max(1, Math.Min(MaxGiveCopper, (long?)a["copper"] ?? 0));
                    // The credit goes to the server record and to economy telemetry before the
                    // client is told, so both keep the grant.
                    CharacterServer.Credit(target, copper, 0, 0);
                    ValheimMMO.Currency.EconomyTelemetry.Count("gm", copper, target);
                    Tell(p.m_uid, "give_copper", J(new { copper }));
                    message = string.Format("Gave {0} {1} copper", target, copper);
                    reason = reason + " | " + copper + " copper";
                    return null;
                }
                case "boss_key": {
                    // Boss-defeat keys: give or take a boss key on the character's server-held record.
                    var rec = ValheimMMO.Server.CharacterServer.ByName(Str(a, "name", 32)) ?? throw new ArgumentException("No such character.");
                    target = rec.Name;
                    var key = Str(a, "key", 60); var action = Str(a, "action", 10);
                    if (action != "give" && action != "take") throw new ArgumentException("Action is give or take.");
                    if (!ValheimMMO.Progression.ProgressionKeys.IsBossKey(key)) throw new ArgumentException("Not a boss key: " + key);
                    // Works on the saved record, whether or not the character is online. Grant
                    // reports whether anything changed, so a repeated give gets a "Nothing to do"
                    // message.
                    bool changed = ValheimMMO.Progression.ProgressionKeys.Grant(rec.Name, key, action == "take");
                    message = changed ? (action == "give" ? rec.Name + " now has " + key : rec.Name + " no longer has " + key)
                        : "Nothing to do: " + rec.Name + " " + (action == "give" ? "already has" : "doesn't have") + " " + key;
                    reason = reason + " | " + key + " " + action;
                    return null;
                }
                case "capital_set": {
                    // The capital project: reset, advance or set progress.
                    var action = Str(a, "action", 10); var id = Str(a, "id", 40);
                    // The action is checked here; the rest is up to CapitalProjectServer.Gm,
                    // including its reply text. "stages" defaults to 0.
                    if (action != "advance" && action != "reset" && action != "set") throw new ArgumentException("Action is advance, reset or set.");
                    target = "capital " + (id.Length > 0 ? id : action == "reset" ? "all" : "current");
                    // An empty id is passed as null. The target names "all" for a reset and
                    // "current" for the other actions.
                    message = ValheimMMO.Quests.CapitalProjectServer.Gm(action, id.Length > 0 ? id : null, (int?)a["stages"] ?? 0);
                    reason = reason + " | capital " + action + (id.Length > 0 ? " " + id : "") + (action == "set" ? " " + ((int?)a["stages"] ?? 0) : "");
                    return null;
                }
                case "lockout_reset": {
                    // Bring a dungeon, raid or boss back as if the character had never been through it.
                    target = Str(a, "name", 32);
                    var rec = ValheimMMO.Server.CharacterServer.ByName(target) ?? throw new ArgumentException("No such character.");
                    target = rec.Name;
                    var kind = Str(a, "kind", 10); var arg = Str(a, "id", 40);
                    // "boss" clears every boss lockout for the character and ignores the id.
                    // "dungeon" and "raid" need the id to clear.
                    if (kind == "boss") ValheimMMO.WorldEvents.WorldEventServer.ClearLockouts(rec.Name);
                    else if (kind == "dungeon" || kind == "raid") {
                        if (arg.Length == 0) throw new ArgumentException("Give the dungeon or raid id.");
                        ValheimMMO.Dungeons.DungeonServer.Lockouts.Clear(rec.Name, arg);
                    }
                    else throw new ArgumentException("Kind is dungeon, raid or boss.");
                    message = "Reset " + kind + " lockout " + arg + " for " + rec.Name;
                    reason = reason + " | " + kind + " " + arg;
                    return null;
                }
                case "remove_items": {
                    // The radius is clamped from 1 to MaxRadius with a default of 20. Only dropped
                    // items around the GM are removed.
                    float radius = Num(a, "radius", 1f, MaxRadius, 20f);
                    target = "radius " + radius;
                    var found = ZdosNear(here, radius, 2);
                    foreach (var z in found) DestroyZdo(z);
                    message = string.Format("Removed {0} dropped item(s) within {1:0} m", found.Count, radius);
                    reason = reason + " | " + found.Count + " removed";
                    return J(new { removed = found.Count });
                }
                case "piece_inspect": {
                    var z = ZdoOf(a); if (KindOf(z) != 3) throw new InvalidOperationException("That is not a building piece.");
                    target = PrefabName(z);
                    return PieceInfo(z);
                }
                case "piece_remove": {
                    var z = ZdoOf(a); if (KindOf(z) != 3) throw new InvalidOperationException("That is not a building piece.");
                    target = PrefabName(z);
                    // The piece's details are taken before it is destroyed, so the audit can still
                    // name its creator and the ward owners.
                    var info = PieceInfo(z);
                    DestroyZdo(z);
                    message = "Removed " + target;
                    // The details go into the reason as compact JSON. Audit clips reasons at 200
                    // characters, so long details are cut off.
                    reason = reason + " | " + JObject.FromObject(info).ToString(Formatting.None);
                    return null;
                }
                case "kill_radius": {
                    // Only loaded, live characters are counted. Players, dead, tamed and
                    // player-faction creatures and bosses are skipped, and distance is measured on
                    // the ground plane.
                    float radius = Num(a, "radius", 1f, MaxRadius, 20f);
                    target = "radius " + radius;
                    int killed = 0;
                    foreach (var ch in Character.GetAllCharacters().ToList()) {
                        if (ch == null || ch.IsPlayer() || ch.IsDead()) continue;
                        if (ch.IsTamed() || ch.IsBoss() || ch.GetFaction() == Character.Faction.Players) continue;   // companions and bosses are not "radius monsters"
                        if (Utils.DistanceXZ(ch.transform.position, here) > radius) continue;
                        // Kill deals real damage, so each creature dies, and drops what it would
                        // drop, as in any other kill.
                        Kill(ch);
                        killed++;
                    }
                    message = string.Format("Killed {0} hostile creature(s) within {1:0} m", killed, radius);
                    reason = reason + " | " + killed + " killed";
                    return J(new { killed });
                }
                case "creature_remove":
                case "creature_kill": {
                    // Both ops check that the object is a creature. Only creature_kill refuses
                    // tamed creatures and bosses; creature_remove destroys whatever it is given.
                    var z = ZdoOf(a, "zdo"); if (KindOf(z) != 1) throw new InvalidOperationException("That is not a creature.");
                    target = PrefabName(z);
                    var view = ZNetScene.instance.FindInstance(z);
                    if (op == "creature_kill") {
                        var ch = view != null ? view.GetComponent<Character>() : null;
                        // With no loaded object there is nothing to kill. The ZDO is deleted
                        // instead, after the tamed and boss checks, and no loot is dropped.
                        if (ch == null) {
                            if (z.GetBool(ZDOVars.s_tamed)) throw new InvalidOperationException("That creature is tamed: use remove creature if you're sure.");
                            var prefabChar = ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Character>();
                            if (prefabChar != null && prefabChar.IsBoss()) throw new InvalidOperationException("Use despawn boss for bosses.");
                            DestroyZdo(z);
                            message = "Removed " + target + " (it wasn't running on the server, so no loot)";
                            return null;
                        }
                        if (ch.IsBoss()) throw new InvalidOperationException("Use despawn boss for bosses (a kill would pay out their rewards).");
                        Kill(ch);
                        message = "Killed " + target;
                    } else {
                        // Removal skips the damage path entirely, so nothing drops.
                        DestroyZdo(z);
                        message = "Removed " + target;
                    }
                    return null;
                }
                case "inspect": {
                    target = Str(a, "name", 32);
                    return Inspect(target);
                }
                case "players": {
                    // Lists ready peers that have a character, sorted by name, with rounded
                    // coordinates. A peer with no record shows level 0 and an empty class.
                    return ZNet.instance.GetPeers().Where(p => p.IsReady() && CharacterServer.CharacterOf(p.m_uid) != null)
                        .Select(p => {
                            string name = CharacterServer.CharacterOf(p.m_uid);
                            CharacterServer.Record rec = CharacterServer.ByName(name);
                            Vector3 pos = PositionOf(p);
                            return new { name, level = rec != null ? rec.Level : 0, classId = rec?.ClassId ?? "", gm = rec != null && rec.Gm, x = Mathf.Round(pos.x), y = Mathf.Round(pos.y), z = Mathf.Round(pos.z) };
                        })
                        .OrderBy(x => x.name).ToArray();
                }
                case "capital": {
                    target = "capital";
                    message = ValheimMMO.Quests.CapitalProjectServer.Gm("show", null, 0);
                    return null;
                }
                case "audit": {
                    // The limit defaults to 100 and AuditTail clamps it. Empty filters are
                    // ignored.
                    return AuditTail((int?)a["limit"] ?? 100, Str(a, "gm", 32), Str(a, "action", 32), Str(a, "target", 80));
                }
                case "tickets": {
                    // Any status other than "all" passes true to BugReports.List, and at most 40
                    // reports are returned. Each text is cut to 400 characters.
                    var open = Str(a, "status", 8) != "all";
                    return BugReports.List(open, 40).Select(b => new { id = b.Id, time = b.Time, reporter = b.Reporter, category = b.Category,
                        title = b.Title, text = Clip(b.Text, 400), biome = b.Biome, x = Mathf.Round(b.X), y = Mathf.Round(b.Y), z = Mathf.Round(b.Z), resolved = b.Resolved }).ToArray();
                }
                case "tp_report": {
                    int id = (int?)a["id"] ?? 0;
                    // Searches up to 5000 reports, passing false. A missing id defaults to 0; when
                    // no report has that id the request fails.
                    var rep = BugReports.List(false, 5000).FirstOrDefault(x => x.Id == id) ?? throw new ArgumentException("No such report.");
                    target = "report " + id;
                    var dest = new Vector3(rep.X, rep.Y + 1f, rep.Z);
                    Teleport(me, dest, 0f);
                    message = "Teleported to report " + id + " (" + rep.Reporter + ")";
                    return null;
                }
                case "location_reset": {
                    // Only the nearest location within 120 m of the GM is reset. The reply gives
                    // the object count from Reset.
                    var proxy = ValheimMMO.World.LocationReset.NearestProxy(here, 120f);
                    if (proxy == null) throw new InvalidOperationException("No location within 120 m.");
                    target = ValheimMMO.World.LocationReset.LocationOf(proxy)?.m_prefab.name ?? "location";
                    var err = ValheimMMO.World.LocationReset.Reset(proxy, true, out int objects);
                    if (err != null) throw new InvalidOperationException(err);
                    message = "Reset " + target + " (" + objects + " objects)";
                    return J(new { objects });
                }
                case "blueprint_list": {
                    target = Str(a, "name", 40);
                    // The blueprint tools hand off to BlueprintServer, which also writes the reply
                    // message. Only delete is destructive and needs a reason.
                    return ValheimMMO.Building.BlueprintServer.GmList(target, out message);
                }
                case "blueprint_inspect": {
                    target = Str(a, "id", 40);
                    return ValheimMMO.Building.BlueprintServer.GmInspect(target, out message);
                }
                case "blueprint_delete": {
                    target = Str(a, "id", 40);
                    // The GM's name and reason are passed on, so the blueprint side can keep its
                    // own record of the deletion.
                    message = ValheimMMO.Building.BlueprintServer.GmDelete(target, st.Name, reason);
                    return null;
                }
                default:
                    // An unknown op is still authorized and rate-counted first. Run then audits it
                    // as a failed call.
                    throw new ArgumentException("Unknown staff tool: " + op);
            }
        }

        /// <summary>Kills for real with a 1e7 hit, so the creature dies the way any kill does.</summary>
        static void Kill(Character c) {
            // The hit goes through Damage and not a direct removal, so the creature's own death
            // handling, such as drops, runs as usual.
            var hit = new HitData();
            hit.m_damage.m_damage = 1e7f;
            hit.m_point = c.GetCenterPoint();
            hit.m_dir = Vector3.up;
            c.Damage(hit);
        }

        /// <summary>Where to send the GM: a player, a camp, a dungeon, an altar or coordinates.</summary>
        static Vector3 TeleportSpot(JObject a, Vector3 here, out string dest) {
            // Checked in order: player, camp, dungeon or altar, then coordinates. The first key
            // that is present decides, and the others are ignored.
            if (a["player"] != null) {
                var p = PeerOfPlayer(a, "player");
                dest = "player " + CharacterServer.CharacterOf(p.m_uid);
                return PositionOf(p) + new Vector3(2f, 0.5f, 0f);
            }
            if (a["camp"] != null) {
                var camp = ValheimMMO.World.Camps.Get(Str(a, "camp", 32)) ?? throw new ArgumentException("No such camp.");
                dest = camp.Name;
                return Ground(camp.Position + new Vector3(4f, 0f, 4f));
            }
            var kind = a["dungeon"] != null ? "dungeon" : a["altar"] != null ? "altar" : null;
            if (kind != null) {
                var name = Str(a, kind, 48);
                // Names must match exactly, ignoring case, and matches are sorted nearest to the
                // GM first.
                var spots = Locations(kind, here).Where(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).OrderBy(l => l.Distance).ToList();
                if (spots.Count == 0) throw new ArgumentException("No " + kind + " named " + name + " in this world.");
                // The index is clamped to the matches found. An index of 5 with three matches
                // picks the farthest, index 2.
                var pick = Mathf.Clamp((int?)a["index"] ?? 0, 0, spots.Count - 1);
                dest = kind + " " + name;
                return Ground(spots[pick].Position + new Vector3(8f, 0f, 0f));
            }
            if (a["x"] == null || a["z"] == null) throw new ArgumentException("Give x and z, a player, a camp, a dungeon or an altar.");
            // x and z are clamped to plus or minus 25000. A missing x or z has already been
            // refused above.
            float x = Num(a, "x", -25000f, 25000f, 0f), z = Num(a, "z", -25000f, 25000f, 0f);
            dest = string.Format("{0:0}, {1:0}", x, z);
            // Ground replaces y whenever it finds a height, so the given y, clamped to -1000 to
            // 5000, stays only when neither height source answers.
            return Ground(new Vector3(x, a["y"] != null ? Num(a, "y", -1000f, 5000f, 0f) : 0f, z));
        }

        /// <summary>
        /// One placed location: its prefab name, position, and horizontal distance from the point
        /// searched from.
        /// </summary>
        class Loc { public string Name; public Vector3 Position; public float Distance; }

        /// <summary>
        /// Altar names must match exactly, as written.
        /// </summary>
        static readonly HashSet<string> AltarNames = new HashSet<string> { "Eikthyr", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntry1", "FaderLocation" };
        /// <summary>
        /// Dungeon names only need to start with one of these prefixes, compared by exact character
        /// code.
        /// </summary>
        static readonly string[] DungeonPrefixes = { "Crypt", "SunkenCrypt", "MountainCave", "TrollCave", "FrostCave", "Mistlands_DvergrTownEntrance", "MorgenHole", "InfestedMine" };

        /// <summary>
        /// Harmony's AccessTools reaches the protected-area list and the inside test by reflection,
        /// because WardsAt needs both.
        /// </summary>
        static readonly FieldInfo AllAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        static readonly MethodInfo AreaInside = AccessTools.Method(typeof(PrivateArea), "IsInside");

        static List<Loc> Locations(string kind, Vector3 from) {
            // Scans every placed location in the zone system and keeps the altar or dungeon
            // matches. Without a zone system the list is empty.
            var list = new List<Loc>();
            if (ZoneSystem.instance == null) return list;
            foreach (var l in ZoneSystem.instance.GetLocationList()) {
                var name = l.m_location?.m_prefab.name;
                if (name == null) continue;
                // Anything other than "altar" is matched against the dungeon prefixes.
                bool match = kind == "altar" ? AltarNames.Contains(name) : DungeonPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
                if (!match) continue;
                list.Add(new Loc { Name = name, Position = l.m_position, Distance = Utils.DistanceXZ(l.m_position, from) });
            }
            return list;
        }

        /// <summary>The panel's pick lists. Altars and dungeons as the world placed them, position only.</summary>
        static object Lists(Vector3 here) {
            // With no camp list, the panel gets an empty camp array rather than a failure.
            var camps = (ValheimMMO.World.Camps.All ?? new List<ValheimMMO.World.Camps.Camp>()).Select(c => new { id = c.Id, name = c.Name, x = Mathf.Round(c.Position.x), z = Mathf.Round(c.Position.z) }).ToArray();
            // Altars and dungeons are grouped by name, with how many the world has and the rounded
            // distance to the nearest one.
            var altars = Locations("altar", here).GroupBy(l => l.Name).Select(g => new { name = g.Key, count = g.Count(), nearest = Mathf.Round(g.Min(l => l.Distance)) }).ToArray();
            var dungeons = Locations("dungeon", here).GroupBy(l => l.Name).Select(g => new { name = g.Key, count = g.Count(), nearest = Mathf.Round(g.Min(l => l.Distance)) }).ToArray();
            return new { camps, altars, dungeons,
                events = ValheimMMO.WorldEvents.WorldEventDefs.Data.events.Select(e => e.id).ToArray(),
                bosses = ValheimMMO.WorldEvents.WorldEventDefs.Data.bosses.Select(b => b.id).ToArray(),
                running = ValheimMMO.WorldEvents.WorldEventServer.Runs.Select(r => r.Key).ToArray(),
                woken = ValheimMMO.WorldEvents.WorldEventServer.Bosses.Keys.ToArray(),
            };
        }

        static object EventTool(JObject a, ref string target, out string message) {
            // The target is audited as "action id" whether or not the action succeeds.
            var act = Str(a, "action", 16); var id = Str(a, "id", 48);
            target = act + " " + id;
            if (act == "start") {
                var def = ValheimMMO.WorldEvents.WorldEventDefs.Event(id) ?? throw new ArgumentException("No such event: " + id);
                // Starts the event with a zero delay; an error text from Start becomes a refusal.
                string err = ValheimMMO.WorldEvents.WorldEventServer.Start(def, 0f, null, out var run);
                if (err != null) throw new InvalidOperationException(err);
                message = "Started " + def.name;
                return J(new { key = run?.Key });
            }
            if (act == "stop") {
                // With an id, it stops runs whose key equals the id or whose definition id
                // matches, ignoring case; without one, every run stops. The list is copied before
                // stopping.
                var targetRuns = id.Length > 0
                    ? ValheimMMO.WorldEvents.WorldEventServer.Runs.Where(r => r.Key == id || string.Equals(r.Def.id, id, StringComparison.OrdinalIgnoreCase)).ToList()
                    : ValheimMMO.WorldEvents.WorldEventServer.Runs.ToList();
                if (targetRuns.Count == 0) throw new InvalidOperationException("No such event is running.");
                foreach (var run in targetRuns) ValheimMMO.WorldEvents.WorldEventServer.Stop(run, false);
                message = "Stopped " + targetRuns.Count + " event(s)";
                return null;
            }
            if (act == "boss_wake") {
                var def = ValheimMMO.WorldEvents.WorldEventDefs.Boss(id) ?? throw new ArgumentException("No such world boss: " + id);
                // Every other woken world boss is put to sleep first, so only the requested one is
                // awake afterwards.
                foreach (var other in ValheimMMO.WorldEvents.WorldEventServer.Bosses.Values.Where(x => x.Def != def).ToList()) ValheimMMO.WorldEvents.WorldEventServer.Slumber(other);   // one wakening in the world at a time
                var err = ValheimMMO.WorldEvents.WorldEventServer.Awaken(def);
                if (err != null) throw new InvalidOperationException(err);
                message = "Woke " + def.id;
                return null;
            }
            if (act == "boss_sleep") {
                var def = ValheimMMO.WorldEvents.WorldEventDefs.Boss(id) ?? throw new ArgumentException("No such world boss: " + id);
                // Only a boss the manager currently holds can be put to sleep.
                if (!ValheimMMO.WorldEvents.WorldEventServer.Bosses.TryGetValue(def.id, out var instance)) throw new InvalidOperationException("That boss is asleep.");
                ValheimMMO.WorldEvents.WorldEventServer.Slumber(instance);
                message = "Put " + def.id + " to sleep";
                return null;
            }
            // Any other action, including an empty one, is refused.
            throw new ArgumentException("Action is start, stop, boss_wake or boss_sleep.");
        }

        static object Spawn(long sender, JObject a, Vector3 here, ref string target, out string message) {
            // The prefab name is checked before either path uses it, and the audit target is "kind
            // prefab".
            var kind = Str(a, "kind", 10);
            var prefab = Str(a, "prefab", 64);
            if (!Regex.IsMatch(prefab, @"^[A-Za-z0-9_]{1,64}$")) throw new ArgumentException("Bad prefab name.");
            target = kind + " " + prefab;
            // Only "item" takes this path; any other kind, empty included, spawns creatures.
            if (kind == "item") {
                // Items are not spawned into the world: the GM's client puts them in the GM's own bags.
                if (ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() == null) throw new ArgumentException("No such item: " + prefab);
                int amount = (int)Num(a, "count", 1f, MaxGiveStack, 1f);
                Tell(sender, "give_item_self", J(new { prefab, count = amount }));
                message = string.Format("{0} x {1} in your bags (test items stay with the GM character)", amount, prefab);
                return null;
            }
            var proto = ZNetScene.instance.GetPrefab(prefab);
            // The prefab must carry a Character and must not be a Player.
            if (proto == null || proto.GetComponent<Character>() == null || proto.GetComponent<Player>() != null) throw new ArgumentException("No such creature: " + prefab);
            int count = (int)Num(a, "count", 1f, 10f, 1f);
            int level = (int)Num(a, "level", 1f, 5f, 1f);
            for (int i = 0; i < count; i++) {
                // Between 1 and 10 creatures, each level 1 to 5, are placed in a row along x. For
                // three, they land at 6, 8 and 10 m from the GM, each put on the ground.
                var pos = Ground(here + new Vector3(6f + i * 2f, 0f, 0f));
                var ch = UnityEngine.Object.Instantiate(proto, pos, Quaternion.identity).GetComponent<Character>();
                ch.SetLevel(level);
            }
            message = string.Format("Spawned {0} x {1} (level {2})", count, prefab, level);
            return null;
        }

        /// <summary>Everything the panel shows about one character, read on the server.</summary>
        static object Inspect(string name) {
            // Reads the saved record and summary. Position, zone and wards are filled only when
            // the character is online.
            var rec = CharacterServer.ByName(name) ?? throw new ArgumentException("No such character.");
            var summary = CharacterServer.SummaryOf(rec.Name);
            // The peer is matched by character name, ignoring case, as in PeerOfPlayer.
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.IsReady() && string.Equals(CharacterServer.CharacterOf(p.m_uid), rec.Name, StringComparison.OrdinalIgnoreCase));
            Vector3? pos = peer != null ? PositionOf(peer) : (Vector3?)null;
            var quests = new List<object>();
            int questsDone = 0;
            if (summary != null) {
                if (summary.Custom.TryGetValue("ValheimMMO.QuestsActive", out var qa)) {
                    // Active quests are stored as "id=p,p;id=p". For example, "q1=2,0;q2=5" gives
                    // q1 the progress [2,0] and q2 [5].
                    foreach (var entry in qa.Split(';')) {                       // quest_id=progress,progress
                        int e = entry.IndexOf('=');
                        // An entry with no '=' or with nothing before it is skipped.
                        if (e <= 0) continue;
                        var id = entry.Substring(0, e);
                        // Progress values that don't parse become 0.
                        var progress = entry.Substring(e + 1).Split(',').Select(x => { int n; return int.TryParse(x, out n) ? n : 0; }).ToArray();
                        var def = ValheimMMO.Quests.QuestManager.Get(id);
                        var objectives = new List<object>();
                        // Objectives come from the quest definition. A missing progress slot reads
                        // 0, and an unknown quest keeps its id as title with no objectives.
                        if (def != null) for (int i = 0; i < def.objectives.Count; i++)
                            objectives.Add(new { i, label = def.objectives[i].label, have = i < progress.Length ? progress[i] : 0, need = def.objectives[i].count });
                        quests.Add(new { id, title = def?.title ?? id, objectives });
                    }
                }
                questsDone = summary.QuestsDone.Count;
            }
            var wards = new List<object>();
            // Wards are listed only for an online character, because they need a current position.
            if (pos.HasValue) foreach (var w in WardsAt(pos.Value)) wards.Add(new { owner = w });
            return new {
                name = rec.Name, account = rec.Account, online = peer != null, gm = rec.Gm, level = rec.Level, classId = rec.ClassId,
                gold = summary != null ? summary.Gold : 0L, strikes = rec.Strikes,
                position = pos.HasValue ? new float[] { Mathf.Round(pos.Value.x), Mathf.Round(pos.Value.y), Mathf.Round(pos.Value.z) } : null,
                zone = pos.HasValue ? ValheimMMO.Social.ChatServer.ZoneOf(rec.Name) : "",
                equipped = (summary?.Equipped ?? new List<ItemDrop.ItemData>()).Select(it => {
                    // Rarity defaults to "0" and tier to "" when the item has no such custom data.
                    it.m_customData.TryGetValue("ValheimMMO.Rarity", out var rv);
                    it.m_customData.TryGetValue("ValheimMMO.Tier", out var tv);
                    return new { prefab = it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name, rarity = rv ?? "0", tier = tv ?? "" };
                }).ToArray(),
                quests, questsDone, territory = new {
                    strong = ValheimMMO.Territory.TerritoryServer.Owned(rec.Account, true), strongLimit = ValheimMMO.Territory.TerritoryServer.LimitFor(rec.Account, true),
                    weak = ValheimMMO.Territory.TerritoryServer.Owned(rec.Account, false), weakLimit = ValheimMMO.Territory.TerritoryServer.LimitFor(rec.Account, false), wardsHere = wards,
                },
                // The character's anti-cheat timeline.
                timeline = AntiCheatTimeline.AdminTimeline(rec.Name, null),
            };
        }

        /// <summary>Who owns the protected areas covering a point (the same areas build protection uses).</summary>
        static List<string> WardsAt(Vector3 at) {
            // Copies the static area list before looping over it, and tests each area at the point
            // with a zero radius.
            var owners = new List<string>();
            foreach (var area in ((List<PrivateArea>)AllAreasField.GetValue(null)).ToList()) {
                // Null entries in the list are skipped.
                if (area == null || !(bool)AreaInside.Invoke(area, new object[] { at, 0f })) continue;
                var view = area.GetComponent<ZNetView>();
                // An area with a valid view but no recorded owner shows as "unowned"; one without
                // a valid view shows as "unknown".
                owners.Add(view != null && view.IsValid() ? ValheimMMO.Territory.TerritoryServer.OwnerOf(view.GetZDO()) ?? "unowned" : "unknown");
            }
            return owners;
        }

        static object PieceInfo(ZDO z) {
            // The creator id defaults to 0. It becomes a character name when a record matches,
            // "unknown (id)" when none does, and "none" for 0.
            long creator = z.GetLong(ZDOVars.s_creator, 0);
            var rec = CharacterServer.ByPlayerId(creator);
            var pos = z.GetPosition();
            var owners = WardsAt(pos);   // the audit names who owned the area it touched
            return new { piece = PrefabName(z), zdo = ZdoText(z.m_uid),
                x = Mathf.Round(pos.x), y = Mathf.Round(pos.y), z = Mathf.Round(pos.z), creator = rec?.Name ?? (creator != 0 ? "unknown (" + creator + ")" : "none"), account = rec?.Account ?? "", wardOwners = owners };
        }
    }
}
