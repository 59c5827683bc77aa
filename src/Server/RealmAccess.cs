using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Who may play on a realm. Tokens, roles and banning say:
    /// who is this player.
    /// A closed beta says something else: not EVERYBODY may play on the beta
    /// realm, only the accounts that signed up.
    ///
    /// The list is kept per world in config/ValheimMMO/access_&lt;world&gt;.json,
    /// and every change to it is written to an audit log beside it.
    /// </summary>
    public static class RealmAccess
    {
        // Stops a buggy caller from writing an arbitrarily large change in
        // one request.
        private const int MaxPerRequest = 1000;
        // Who gets how long before they lose their connection. A player gets
        // longer than a connection: a character can take a while to save.
        private const float KickConnectedAfter = 20f;
        /// <summary>
        /// Both are seconds of Time.realtimeSinceStartup, counted from the first refusal Police()
        /// sees. Ticks run every 2 s, so a cut lands up to about 2 s after the grace ends: a
        /// playing account first refused at 100 goes at the first tick at or after 160.
        /// </summary>
        private const float KickPlayingAfter = 60f;

        /// <summary>
        /// Who may play: everyone, or only the accounts on the allowlist (and
        /// the admins).
        /// </summary>
        public enum AccessMode
        {
            Open,
            Allowlist
        }

        /// <summary>
        /// Null until Bind runs. Restricted treats a null Mode as not restricted.
        /// </summary>
        public static ConfigEntry<AccessMode> Mode;
        // What everybody who is turned away is told, unless they were let go
        // with a message of their own.
        public static ConfigEntry<string> RefusalMessage;

        // SteamID64 -> entry. null means this process has not yet read this
        // world's list (Valheim can start a second world without restarting
        // the process, and the list is per world) - read lazily, when the
        // process first asks.
        private static Dictionary<string, Entry> _list;
        private static string _world;
        /// <summary>
        /// Starts at 0, so the first Tick with a world running polices at once.
        /// </summary>
        private static float _nextCheck; // Time.realtimeSinceStartup

        public static void Bind(ConfigFile config)
        {
            Mode = config.Bind("Access", "Mode", AccessMode.Open,
                "Who may play on this realm. Open: everyone. Allowlist (closed " +
                "beta): only accounts on the realm's allowlist " +
                "(config/ValheimMMO/access_<world>.json, managed by the portal " +
                "and the admin web UI) and admins (adminlist.txt)");

            RefusalMessage = config.Bind("Access", "Message",
                "You're not in the beta yet. Register at https://beta.portal.example",
                "What a player who isn't on the allowlist is told (realm screen, " +
                "character select)");
        }

        /// <summary>
        /// The access check runs only on a dedicated server; a world booted
        /// locally (single player) is never restricted.
        /// </summary>
        public static bool Active
        {
            get { return ZNet.instance != null && ZNet.instance.IsDedicated(); }
        }

        /// <summary>Is this realm a closed beta right now.</summary>
        public static bool Restricted
        {
            // Open mode still refuses banned and flagged accounts through Refuse. This only
            // decides whether the allowlist is consulted.
            get { return Active && Mode != null && Mode.Value == AccessMode.Allowlist; }
        }

        // What everybody who is not in is told: the configured words, or a
        // default when none are set.
        public static string Message
        {
            get
            {
                // A blank or whitespace-only setting falls back to the built-in sentence. An admin
                // clearing the message never leaves refused players with an empty screen.
                if (!string.IsNullOrWhiteSpace(RefusalMessage?.Value))
                {
                    return RefusalMessage.Value.Trim();
                }
                return "This realm is in a closed beta and your account isn't on its list.";
            }
        }

        /// <summary>
        /// The reason to refuse this account, or null if it may play.
        /// </summary>
        public static string Refuse(string account)
        {
            if (!Active)
            {
                return null;
            }

            // Banned first and always, whatever the mode: a beta realm that has
            // banned somebody has not opened up to them.
            if (!String.IsNullOrEmpty(account) &&
                ZNet.instance.Banned != null &&
                ZNet.instance.Banned.Contains(account))
            {
                // Checked before the admin test, so a banned admin is refused too.
                return "This account is banned from the realm.";
            }

            // Anti-cheat incidents refuse too, except for admins.
            string incident = AntiCheatIncidents.Refuse(account);
            // An admin with an open incident is let through here, but a ban still applies.
            if (incident != null && !RealmRules.IsAdmin(account))
            {
                return incident;
            }

            if (!Restricted)
            {
                return null;
            }
            if (!String.IsNullOrEmpty(account) && RealmRules.IsAdmin(account))
            {
                return null;
            }

            EnsureLoaded();
            // A null account is always refused. So is every account when the world name is empty,
            // because EnsureLoaded then leaves _list null before any world was loaded.
            if (account == null || _list == null || !_list.ContainsKey(account))
            {
                // The personal message from Ended wins over the general one, if that account was
                // removed with one.
                return RealmAccessText.Refusal(Ended, account, Message);
            }

            return null;
        }

        /// <summary>
        /// Is this account on the allowlist.
        /// </summary>
        public static bool Listed(string account)
        {
            // Unlike Refuse, this does not look at Active or the mode. It answers for whatever
            // list is loaded.
            EnsureLoaded();
            return account != null && _list != null && _list.ContainsKey(account);
        }

        /// <summary>
        /// Keep who is connected matching the rules while a realm is running:
        /// every two seconds, the connected peers are checked again.
        /// </summary>
        public static void Tick()
        {
            // Only a missing ZNet resets the per-world state. A running non-dedicated world keeps
            // whatever was loaded.
            if (!Active || ZRoutedRpc.instance == null)
            {
                // No world running any more (single player stopped without
                // the process dying): the next one may be a different world.
                if (ZNet.instance == null)
                {
                    _list = null;
                    _world = null;
                    RefusedPeers.Clear();
                }
                return;
            }

            // Runs before the 2 s throttle, so a switch to another world reloads its list on the
            // very next tick.
            EnsureLoaded();

            if (Time.realtimeSinceStartup < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.realtimeSinceStartup + 2f;

            Police();
        }

        // Check who is actually connected now. A refused account is warned,
        // asked to save and given a grace period before its connection is cut.
        private static void Police()
        {
            var peers = ZNet.instance.GetPeers();

            // Somebody who is gone no longer owes us anything.
            foreach (long gone in RefusedPeers.Keys.Where(id =>
                         peers.All(p => p.m_uid != id)).ToList())
            {
                // A peer that reconnects under a new uid starts a fresh grace period, because
                // entries are keyed by uid.
                RefusedPeers.Remove(gone);
            }

            float now = Time.realtimeSinceStartup;
            // Loops over a copy, so the loop walks a fixed snapshot even if cutting a connection
            // changes the live list.
            foreach (var peer in peers.ToList())
            {
                // The account is the connection's host name.
                string account = peer.m_socket?.GetHostName();
                string refusal = Refuse(account);
                if (refusal == null)
                {
                    // An account that becomes allowed again drops its pending cut. A later refusal
                    // then starts a new grace period rather than resuming the old one.
                    RefusedPeers.Remove(peer.m_uid);
                    continue;
                }

                // The grace length is fixed at the first refusal. A peer that starts playing
                // afterwards keeps the 20 s it was given.
                if (!RefusedPeers.TryGetValue(peer.m_uid, out Refused kicking))
                {
                    // First refusal: schedule the cut once, and tell a player
                    // (after asking their client to save) only this one time.
                    bool playing = CharacterServer.CharacterOf(peer.m_uid) != null;
                    RefusedPeers[peer.m_uid] = new Refused
                    {
                        Since = now,
                        After = playing ? KickPlayingAfter : KickConnectedAfter
                    };
                    // A peer that is connected but not playing, or not yet ready, gets no save
                    // request and no notice. It is still cut when its grace ends.
                    if (playing && peer.IsReady())
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(
                            peer.m_uid, "ValheimMMO_SaveNow");
                        RealmRules.Notice(peer.m_uid, RealmAccessText.Notice(refusal));
                    }
                    continue;
                }
                if (now - kicking.Since < kicking.After)
                {
                    continue; // still in the grace period
                }
                // Removed before the kick, so if the connection lingers, the next pass treats it
                // as a first refusal with a new grace period.
                RefusedPeers.Remove(peer.m_uid);

                Plugin.Log.LogInfo("Access: " + account +
                    " may not play on this realm (" + refusal + ")");
                CharacterServer.Kick(peer.m_uid, "no access to this realm");
            }
        }

        // ----- Where the allowlist lives -----

        private static readonly Regex SourceRule = new Regex("^[a-z]{1,16}$");

        // Only SteamID64s are accounts.
        public static readonly Regex SteamId = new Regex(@"^7656119\d{10}$");

        // Accounts that were removed with a message, and that message: the
        // list itself only says who is in.
        private static readonly Dictionary<string, string> Ended = new Dictionary<string, string>();
        private static readonly List<string> EndedOrder = new List<string>();

        // Who the process has already told to leave, and how long they were
        // given: see Police().
        private static readonly Dictionary<long, Refused> RefusedPeers =
            new Dictionary<long, Refused>();
        private class Refused
        {
            public float Since;
            public float After;
        }

        private class FileData
        {
            public List<Entry> Entries = new List<Entry>();

            // Account -> refusal message, for the accounts which were removed
            // with one: what they are told when they come back.
            public Dictionary<string, string> Ended = new Dictionary<string, string>();
        }

        public class Entry
        {
            public string Account = "";
            public string Note = "";
            public string Source = "admin"; // portal, admin
            public long Added;
            public string By = "";
        }

        private static string Dir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"); } }
        /// <summary>
        /// Any character outside letters, digits, '_' and '-' becomes '_' in the file name: "My
        /// World!" maps to "My_World_".
        /// </summary>
        private static string Safe(string world) { return Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_"); }
        private static string ListPath { get { return Path.Combine(Dir, "access_" + Safe(_world) + ".json"); } }
        private static string AuditPath { get { return Path.Combine(Dir, "access_audit_" + Safe(_world) + ".log"); } }

        // The audit log is rolled over to .1 beyond this size.
        private const long AuditMaxBytes = 5 * 1024 * 1024;

        // One world, one list - but Valheim can LOAD a second world without
        // restarting the process, and the lists are per world.
        private static void EnsureLoaded()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : null;
            // No world name means nothing is loaded or cleared, and the previous world's state
            // stays as it was.
            if (string.IsNullOrEmpty(world))
            {
                return;
            }
            if (_list != null && world == _world)
            {
                return;
            }
            // The world and an empty list are set before reading. If the read fails, this world
            // keeps the empty list and the file is not read again until the world changes.
            _world = world;
            _list = new Dictionary<string, Entry>();
            Ended.Clear();
            EndedOrder.Clear();

            try
            {
                var d = AtomicFile.Load(ListPath, "RealmAccess",
                    s => JsonConvert.DeserializeObject<FileData>(s), out bool unreadable);
                if (unreadable)
                {
                    throw new IOException("no copy of the list could be read");
                }
                if (d == null)
                {
                    return; // no list yet
                }
                foreach (var e in d.Entries ?? new List<Entry>())
                {
                    // Entries without a SteamID64 are dropped here, and so leave the file at the
                    // next Save. On a duplicated account, the later entry wins.
                    if (e != null && SteamId.IsMatch(e.Account ?? ""))
                    {
                        _list[e.Account] = e;
                    }
                }
                foreach (var er in d.Ended ?? new Dictionary<string, string>())
                {
                    // An account both listed and remembered counts as in, and its old message is
                    // discarded.
                    if (SteamId.IsMatch(er.Key ?? "") && !_list.ContainsKey(er.Key))
                    {
                        // Remember cleans the message, and an entry whose message cleans to
                        // nothing is not kept.
                        RealmAccessText.Remember(Ended, EndedOrder, new[] { er.Key }, er.Value);
                    }
                }
                Plugin.Log.LogInfo(string.Format(
                    "Access: {0} accounts on the allowlist of {1} (mode {2})",
                    _list.Count, _world, Mode?.Value));
            }
            catch (Exception e)
            {
                // Unreadable: set it aside rather than guessing an allowlist,
                // and start empty.
                Plugin.Log.LogError("Access: could not read " + ListPath + ": " + e.Message +
                    " (kept as .bad; the list starts empty)");
                try
                {
                    // Overwrites any earlier .bad copy, so only the latest unreadable file is
                    // kept.
                    File.Copy(ListPath, ListPath + ".bad", true);
                }
                catch (IOException)
                {
                    // Nothing more can be done from here.
                }
            }
        }

        private static void Save()
        {
            Directory.CreateDirectory(Dir);
            // Entries are written oldest first. Ended is written in EndedOrder, so the drop-oldest
            // order of RealmAccessText survives a restart.
            var d = new FileData
            {
                Entries = _list.Values.OrderBy(e => e.Added).ToList()
            };
            foreach (string who in EndedOrder)
            {
                if (Ended.TryGetValue(who, out string message))
                {
                    d.Ended[who] = message;
                }
            }
            AtomicFile.WriteAllText(ListPath, JsonConvert.SerializeObject(d, Formatting.Indented));
        }

        // ----- Audit: who changed who may play, and when -----

        public static void Audit(string by, string op, object detail)
        {
            // _world is set only by EnsureLoaded. Before any world has loaded, changes are not
            // logged.
            if (_world == null)
            {
                return; // no list, no world: nothing to write in
            }
            try
            {
                Directory.CreateDirectory(Dir);
                // Checked before appending, so the live file can pass 5 MiB (5,242,880 bytes) by
                // one line. At most one older file, .1, is kept; the previous .1 is deleted.
                if (File.Exists(AuditPath) && new FileInfo(AuditPath).Length > AuditMaxBytes)
                {
                    string rolled = AuditPath + ".1";
                    if (File.Exists(rolled))
                    {
                        File.Delete(rolled);
                    }
                    File.Move(AuditPath, rolled);
                }
                var line = new JObject
                {
                    ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["by"] = by,
                    ["op"] = op,
                    ["detail"] = detail == null ? null : JToken.FromObject(detail)
                };
                // One JSON object per line. AuditTail depends on this to read the log backwards
                // line by line.
                File.AppendAllText(AuditPath, line.ToString(Formatting.None) + "\n",
                    System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                // Breaking a list change over the log would be backwards: the
                // list is what players are judged by, the log is what admins
                // are accountable for.
                Plugin.Log.LogWarning("Access: could not write the audit log: " + e.Message);
            }
        }

        // ----- The admin's view -----

        private static void RequireWorld()
        {
            EnsureLoaded();
            if (_list == null)
            {
                throw new InvalidOperationException("no world running");
            }
        }

        // An empty or runaway `by` is refused at the door: it is the one field
        // on every audit line anyone will look at.
        private static string By(string by)
        {
            by = (by ?? "").Trim();
            if (by.Length == 0)
            {
                throw new ArgumentException("by is required (who makes this change)");
            }
            // The name is cut to 64 characters, not refused.
            return by.Length > 64 ? by.Substring(0, 64) : by;
        }

        // A request's accounts: the singular form stays accepted (one admin
        // fixing one account must not have to build a list).
        public static List<string> Accounts(JObject body)
        {
            var accounts = new List<string>();
            if (body["accounts"] is JArray many)
            {
                // Non-string array items become null here so the check below refuses them by name.
                accounts.AddRange(many.Select(t => t.Type == JTokenType.String
                    ? ((string)t).Trim() : null));
            }
            // The singular and plural forms are combined when both are given.
            if (body["account"] != null && body["account"].Type == JTokenType.String)
            {
                accounts.Add(((string)body["account"]).Trim());
            }
            if (accounts.Count == 0)
            {
                throw new ArgumentException("give account or accounts");
            }
            // Counted before duplicates are removed: 1000 array items plus "account" is 1001 and
            // is refused, even if they repeat.
            if (accounts.Count > MaxPerRequest)
            {
                throw new ArgumentException("at most " + MaxPerRequest + " accounts per request");
            }
            foreach (string a in accounts)
            {
                if (a == null || !SteamId.IsMatch(a))
                {
                    throw new ArgumentException("accounts must be SteamID64s (7656119...): "
                        + (a ?? "null"));
                }
            }
            return accounts.Distinct().ToList();
        }

        // Who may play here now, plus the list, filtered, newest first, with
        // the characters those accounts play under - because the question an
        // admin usually has about one of them is who that is.
        public static object State(string q, int offset, int limit, string source)
        {
            RequireWorld();
            IEnumerable<Entry> rows = _list.Values;
            if (!string.IsNullOrEmpty(source))
            {
                rows = rows.Where(e => e.Source == source);
            }
            if (!string.IsNullOrEmpty(q))
            {
                var byName = new HashSet<string>(
                    CharacterServer.All.Where(r => r.Name.IndexOf(q,
                        StringComparison.OrdinalIgnoreCase) >= 0).Select(r => r.Account));
                // The account is matched case-sensitively, while names, notes and the author are
                // matched case-insensitively.
                rows = rows.Where(e => e.Account.Contains(q) || byName.Contains(e.Account) ||
                    (e.Note ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (e.By ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // total counts the filtered rows and of counts the whole list. A negative offset skips
            // nothing, and a negative limit returns no rows.
            var all = rows.OrderByDescending(e => e.Added).ToList();
            var chars = CharacterServer.All.GroupBy(r => r.Account)
                .ToDictionary(g => g.Key, g => g.Select(r => r.Name).ToArray());
            return new
            {
                mode = Mode.Value.ToString(),
                message = Message,
                world = _world,
                total = all.Count,
                of = _list.Count,
                offset,
                accounts = all.Skip(offset).Take(limit).Select(e => new {
                    account = e.Account,
                    note = e.Note,
                    source = e.Source,
                    added = e.Added,
                    by = e.By,
                    characters = chars.TryGetValue(e.Account, out string[] cs) ? cs : new string[0]
                }).ToArray()
            };
        }

        // Letting somebody in is idempotent: an account already on the list
        // is left alone, including when it was added.
        public static object Add(List<string> accounts, string note, string source, string by)
        {
            RequireWorld();
            by = By(by);
            // Any 1-16 lowercase letters are accepted as a source, not only portal and admin.
            source = String.IsNullOrEmpty(source) ? "admin" : source;
            if (!SourceRule.IsMatch(source))
            {
                throw new ArgumentException("source must be a-z (portal, admin)");
            }
            note = (note ?? "").Trim();
            if (note.Length > 120)
            {
                note = note.Substring(0, 120);
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var added = new List<string>();
            int already = 0;
            foreach (string who in accounts)
            {
                if (_list.TryGetValue(who, out Entry e))
                {
                    // An upgraded entry counts both as already and as added. For example, one new
                    // account, one portal account and one admin account added by an admin give
                    // added 2, already 1.
                    already++;
                    // A manual add upgrades an automatic one, keeping when it
                    // was added.
                    if (source == "admin" && e.Source != "admin")
                    {
                        e.Source = "admin";
                        e.By = by;
                        if (note.Length > 0)
                        {
                            e.Note = note;
                        }
                        added.Add(who);
                    }
                    continue;
                }
                _list[who] = new Entry { Account = who, Note = note, Source = source,
                    Added = now, By = by };
                added.Add(who);
            }
            // Back in: the old reason and its words are no longer true.
            foreach (string who in added)
            {
                // Only accounts actually added or upgraded lose their remembered message.
                RealmAccessText.Forget(Ended, EndedOrder, who);
            }
            if (added.Count > 0)
            {
                // A bulk add is one change, not two hundred.
                Save();
                Audit(by, "add", new { source, note, accounts = added });
                Plugin.Log.LogInfo(string.Format("Access: {0} added {1} account(s) to the allowlist ({2})",
                    by, added.Count, source));
            }
            return new { added = added.Count, already, of = _list.Count };
        }

        // onlySource: a removal limited to one source only touches that
        // source's entries; the others are kept.
        //
        // message: why they are being let go, kept and told to them the next
        // time they are refused (see RealmAccessText).
        public static object Remove(List<string> accounts, string onlySource, string by,
            string message = null)
        {
            RequireWorld();
            by = By(by);
            var removed = new List<string>();
            int kept = 0, absent = 0;
            foreach (string who in accounts)
            {
                if (!_list.TryGetValue(who, out Entry e))
                {
                    absent++;
                    continue;
                }
                // An account kept because of another source is not removed and gets no message
                // remembered.
                if (!String.IsNullOrEmpty(onlySource) && e.Source != onlySource)
                {
                    kept++;
                    continue;
                }
                _list.Remove(who);
                removed.Add(who);
            }
            if (removed.Count > 0)
            {
                // With no usable message, any earlier remembered message for these accounts stays
                // in place.
                RealmAccessText.Remember(Ended, EndedOrder, removed, message);
                Save();
                Audit(by, "remove", new { source = onlySource, message = RealmAccessText.Clean(message),
                    accounts = removed });
                Plugin.Log.LogInfo(
                    string.Format("Access: {0} removed {1} account(s) from the allowlist", by,
                        removed.Count));
            }
            return new { removed = removed.Count, kept, absent, of = _list.Count };
        }

        // An unknown mode is refused before the message is looked at.
        public static object SetMode(string mode, string message, string by)
        {
            RequireWorld();
            // A call that changes nothing needs no author and only reports the current state.
            if (mode != null || message != null)
            {
                by = By(by);
            }
            if (mode != null)
            {
                AccessMode parsed;
                try
                {
                    // Enum.Parse also accepts numbers, so "1" means Allowlist. "7" parses without
                    // error, and IsDefined refuses it.
                    parsed = (AccessMode)Enum.Parse(typeof(AccessMode), mode.Trim(), true);
                }
                catch (ArgumentException)
                {
                    throw new ArgumentException("mode must be Open or Allowlist");
                }
                if (!Enum.IsDefined(typeof(AccessMode), parsed))
                {
                    throw new ArgumentException("mode must be Open or Allowlist");
                }
                if (parsed != Mode.Value)
                {
                    Audit(by, "mode", new { from = Mode.Value.ToString(), to = parsed.ToString() });
                    Plugin.Log.LogWarning(string.Format("Access: {0} set the realm to {1}", by, parsed));
                    Mode.Value = parsed;
                }
            }
            // An empty string is stored as an empty message, which Message then answers with the
            // built-in default.
            if (message != null && message.Trim() != RefusalMessage.Value)
            {
                Audit(by, "message", new { message = message.Trim() });
                RefusalMessage.Value = message.Trim();
            }
            return new { mode = Mode.Value.ToString(), message = Message, of = _list.Count };
        }

        // Newest first. A corrupt line is skipped rather than failing the
        // whole request.
        public static object AuditTail(int lines)
        {
            RequireWorld();
            var entries = new List<JToken>();
            try
            {
                if (File.Exists(AuditPath))
                {
                    // Reads only the current file, not the rolled .1. A negative count returns no
                    // entries.
                    foreach (string line in File.ReadAllLines(AuditPath).Reverse().Take(lines))
                    {
                        try
                        {
                            entries.Add(JToken.Parse(line));
                        }
                        catch (JsonException)
                        {
                            // Partial line (process died mid-write): skip it.
                        }
                    }
                }
            }
            catch (IOException e)
            {
                throw new InvalidOperationException("could not read the audit log: " + e.Message);
            }
            return new { entries };
        }

        // Called when an account is deleted: it no longer plays here, so the
        // list no longer says it does.
        public static bool Forget(string account, string by)
        {
            EnsureLoaded();
            if (_list == null)
            {
                return false;
            }
            bool gone = RealmAccessText.Forget(Ended, EndedOrder, account);
            // When only a remembered message was dropped, the file is rewritten but nothing is
            // audited, and false is returned.
            if (!_list.Remove(account))
            {
                if (gone)
                {
                    Save(); // the old reason must not outlive it
                }
                return false;
            }
            Save();
            Audit(by, "remove", new { source = "account deleted", accounts = new[] { account } });
            return true;
        }
    }

    /// <summary>
    /// What gets said about somebody's refusal, and what gets forgotten about
    /// it. None of this touches the game.
    /// </summary>
    public static class RealmAccessText
    {
        // A message becomes part of somebody's screen and of every answer they
        // get until they play again: long enough to say what happened, short
        // enough that nobody wonders what it is doing there.
        public const int MaxLength = 240;

        // Remembered accounts are bounded; the oldest are dropped first, and
        // an account added back clears its own entry.
        public const int MaxRemembered = 50_000;

        /// <summary>
        /// The message as it is kept and said back: what was written, minus
        /// the characters a screen or an answer would misread as markup or as
        /// part of somebody else's text. Null when nothing usable is left.
        /// </summary>
        public static string Clean(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return null;
            }

            var sb = new System.Text.StringBuilder(message.Length);
            foreach (char c in message)
            {
                // Control characters become spaces, so a line break between two words does not
                // glue them together.
                if (char.IsControl(c))
                {
                    sb.Append(' ');
                }
                else if (c == '<' || c == '>')
                {
                    // Valheim's UI renders text as it is written (colour
                    // markup and all); a message that begins applying to what
                    // follows it is not what an admin's sentence means.
                    continue;
                }
                else
                {
                    sb.Append(c);
                }
            }

            string cleaned = sb.ToString().Trim();
            // Collapses runs left by the replacements above: "Left\tthe <b>guild</b>" becomes
            // "Left the bguild/b".
            while (cleaned.Contains("  "))
            {
                cleaned = cleaned.Replace("  ", " ");
            }
            // Truncation happens after collapsing, so the 240-character limit counts what is
            // actually shown.
            return cleaned.Length == 0
                ? null
                : (cleaned.Length <= MaxLength ? cleaned : cleaned.Substring(0, MaxLength).TrimEnd());
        }

        /// <summary>
        /// What somebody who is not in is told: the personal reason they were
        /// let go with, or else the general one.
        /// </summary>
        public static string Refusal(IDictionary<string, string> ended, string account, string general)
        {
            // An empty remembered message falls back to the general one.
            return ended != null && account != null &&
                   ended.TryGetValue(account, out string why) && !string.IsNullOrEmpty(why)
                ? why
                : general;
        }

        public static void Remember(Dictionary<string, string> ended, List<string> order,
            IEnumerable<string> accounts, string message)
        {
            string clean = Clean(message);
            if (clean == null)
            {
                return;
            }
            foreach (string who in accounts)
            {
                // Only an account's first remembering sets its place in order. A newer message
                // replaces the words but not the place, so it is still dropped by first arrival.
                if (!ended.ContainsKey(who))
                {
                    order.Add(who);
                }
                ended[who] = clean;
            }
            // Drops oldest first, keeping at most 50,000 remembered accounts across all calls.
            while (order.Count > MaxRemembered)
            {
                ended.Remove(order[0]);
                order.RemoveAt(0);
            }
        }

        public static bool Forget(Dictionary<string, string> ended, List<string> order, string account)
        {
            if (!ended.Remove(account))
            {
                return false;
            }
            // Order is touched only when the dictionary held the account, keeping the two in step.
            order.Remove(account);
            return true;
        }

        /// <summary>
        /// What a player is told along with being logged out, so that nobody
        /// watches their character vanish wondering what just happened.
        /// </summary>
        public static string Notice(string why)
        {
            // Null gives just the fixed sentence, with a leading space.
            return (why ?? "").TrimEnd() + " You'll be logged out in a minute. Your characters are kept.";
        }
    }
}
