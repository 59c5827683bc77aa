/*
 * Holds the server's copy of every character and answers one routed request RPC whose first string
 * names the request: list, create, delete, select or save. Tick drives it all: it re-registers the
 * handler whenever the routed RPC object changes, loads the index the first time, reports store
 * problems and runs Police every two seconds. Select opens a Session keyed by peer uid, holding
 * the last accepted save summary, credits and a save bucket. Each later save is checked against
 * that Session, stored, and then handed to the other game servers. Writes go through one
 * SaveQueue; character files and the index are written at once, or queued for a background writer
 * while AsyncSaves is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server.Transfer;
using Vector3 = UnityEngine.Vector3;

namespace ValheimMMO.Server
{
    // Characters live on the server: the realm keeps every character's data and one index
    // of all characters (account, name, class, level, played time, anti-cheat strikes).
    // Clients list, create, delete and select characters over a routed RPC. Every save a
    // client sends is checked before it is stored; a refused save counts as a strike, and
    // three strikes get the player kicked.
    //
    // On-disk layout, all under BepInEx/config/ValheimMMO/characters:
    //   index.json                              every character of this realm
    //   <name>.bin                              the server's copy of that character
    //   <name>.bin.deleted-<stamp>-<account>    a deleted character's data, kept out of the way
    public static class CharacterServer
    {
        /// <summary>
        /// Counted only against records that use a slot: not GM, not Legacy and not visiting. GM
        /// characters have their own limit, GmServer.MaxPerAccount, and ImportFromTransfer applies
        /// this limit only to non-Legacy arrivals.
        /// </summary>
        public const int MaxCharacters = 5;

        /// <summary>
        /// The client sends requests on this name; the first string of the package is the request
        /// kind. Any "save" request skips the realm access check in RPC_Request.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Chars";
        /// <summary>
        /// Every reply starts with its kind string ("list", "selected", "saved" or "error"),
        /// followed by a body written by Reply's caller.
        /// </summary>
        public const string ReplyRpc = "ValheimMMO_CharsReply";
        /// <summary>
        /// Sent with no payload. RequestSaves sends it to target 0, which in ZRoutedRpc addresses
        /// every peer; RequestSaveFrom sends it to one peer.
        /// </summary>
        public const string SaveNowRpc = "ValheimMMO_SaveNow";

        // Realm history: characters created before this moment are Legacy (no character
        // slot, no achievements/collection). UTC ISO 8601. Read once, when a character is first indexed.
        public static ConfigEntry<string> LegacyCreatedBefore;
        /// <summary>
        /// Also the fallback LegacyCutoff uses when the configured text does not parse as a date.
        /// </summary>
        public const string LegacyCutoffDefault = "2026-11-09T08:40:00Z";

        /// <summary>
        /// Null until Load runs and again after the world closes; Active reports this, and nearly
        /// every entry point returns early on null. It holds realm records and, in memory only,
        /// visiting characters (VisitId set).
        /// </summary>
        static List<Record> _index;
        /// <summary>
        /// Set only in Load, so IndexPath and DataPath need Load to have run first.
        /// </summary>
        static string _dir;
        // The routed RPC object the request handler is registered on; registered again
        // whenever ZRoutedRpc.instance changes.
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time at which Police may run again; Tick moves it 2 seconds ahead each time Police
        /// runs.
        /// </summary>
        static float _nextCheck;
        /// <summary>
        /// Case-insensitive name lookup, built lazily by Find. Every method that adds or removes an
        /// index record sets it back to null so the next Find rebuilds it from _index.
        /// </summary>
        static Dictionary<string, Record> _byName;

        // Escrow incidents in one session before the player is kicked.
        public const int EscrowKickAt = 5;

        /// <summary>
        /// Read through AsyncOn on every use, so switching it while the server runs takes effect
        /// with the next save or index mark.
        /// </summary>
        public static ConfigEntry<bool> AsyncSaves;
        // The index is written at most this often (seconds) while saves are asynchronous.
        public const float IndexEvery = 10f;
        /// <summary>
        /// Set by MarkIndexDirty in async mode and cleared by SaveIndex and QueueIndex. _indexDue
        /// is measured in realtimeSinceStartup, not game time.
        /// </summary>
        static bool _indexDirty;
        static float _indexDue;
        /// <summary>
        /// Keeps Bind from adding a second Application.quitting handler if it is called again.
        /// </summary>
        static bool _quitHooked;

        // How long (seconds) credited gold and items stay available to a session.
        public static float CreditKeep =>
            300f + Mathf.Max(0f, Plugin.RollTimeout?.Value ?? 60f) + 300f + 60f;

        /// <summary>
        /// Must run before the first Tick for the configured cutoff to count; until it does,
        /// LegacyCutoff falls back to the default because LegacyCreatedBefore is still null.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            LegacyCreatedBefore = ServerConfig.Bind(config, "Characters", "LegacyCreatedBefore",
                LegacyCutoffDefault,
                "Characters created before this time (UTC, ISO 8601) are Legacy: they use no " +
                "character slot and earn no achievements or collection unlocks. Decided once per " +
                "character at the first start with this setting; changing it later changes nobody");
            BindStore(config);
        }

        /// <summary>
        /// True from the first successful Tick on a server until the world closes.
        /// </summary>
        public static bool Active => _index != null;

        // Every record of this realm except visiting characters.
        public static IEnumerable<Record> All =>
            (_index ?? new List<Record>()).Where(r => r.VisitId == null);

        /// <summary>
        /// When there is no ZNet (the world closed), waiting saves are flushed while the index
        /// still exists, and then every piece of in-memory state is dropped so the next world
        /// starts fresh. When ZNet exists but this is not a server, or there is no routed RPC yet,
        /// the method returns and state is kept. Otherwise it registers, loads and ticks the
        /// helpers each call, and runs Police at most every 2 seconds.
        /// </summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // World closing: get every waiting save on disk before the index is dropped.
                if (ZNet.instance == null && _index != null)
                    FlushSaves("the world closed");
                if (ZNet.instance == null)
                {
                    AntiCheatTimeline.FlushAll(true);
                    _index = null;
                    _byName = null;
                    _registeredOn = null;
                    Sessions.Clear();
                }
                return;
            }

            // Compared by reference: a new ZRoutedRpc object, such as after a new world starts,
            // gets the request handler and the starter kit handlers registered on it once.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                Loot.StarterKitNet.RegisterServer(_registeredOn);
            }
            // Load runs right after registration in the same call, so a request never finds a
            // registered handler with an unloaded index for long; RPC_Request ignores requests
            // while _index is null.
            if (_index == null) Load();
            // KickNotice receives a callback that calls ZNet's InternalKick through reflection; if
            // InternalKick was not found, the ?. makes the callback do nothing.
            KickNotice.Tick(p => InternalKick?.Invoke(ZNet.instance, new object[] { p }));
            TickStore();
            EscrowLedger.Tick();

            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 2f;
            Police();
        }

        static string IndexPath => Path.Combine(_dir, "index.json");

        // A visiting character's data lives with its visit; everyone else's under _dir.
        static string DataPath(string name)
        {
            Record r = _index != null ? Find(name) : null;
            if (r != null && r.VisitId != null)
                return ValheimMMO.Server.Visit.VisitHost.DataPathOf(r.VisitId);
            return Path.Combine(_dir, name.ToLowerInvariant() + ".bin");
        }

        /// <summary>
        /// Reads index.json through AtomicFile. Missing content gives an empty list. A read that
        /// throws keeps a copy as index.json.bad, overwriting an older one, and starts with an
        /// empty index.
        /// </summary>
        static void Load()
        {
            _dir = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "characters");
            Directory.CreateDirectory(_dir);
            try
            {
                // AtomicFile.Load may return null; the ?? turns that into an empty index.
                _index = AtomicFile.Load(IndexPath, "CharacterServer",
                    s => JsonConvert.DeserializeObject<List<Record>>(s)) ?? new List<Record>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Characters: could not read " + IndexPath + ": " + e.Message);
                File.Copy(IndexPath, IndexPath + ".bad", true);
                _index = new List<Record>();
            }
            // The old lookup belongs to the replaced list, so it is dropped.
            _byName = null;

            // Records from before player ids were indexed take theirs from the character data.
            bool changed = false;
            // LoadData works here because _index is already set. The index is rewritten only when
            // at least one record took an id from its data file; records without a data file keep
            // 0.
            foreach (Record r in _index.Where(r => r.PlayerId == 0))
            {
                CharacterData data = LoadData(r.Name);
                if (data != null)
                {
                    r.PlayerId = data.PlayerId;
                    changed = true;
                }
            }
            if (changed) SaveIndex();
            // Runs after the backfill so the index written by DecideLegacy already holds the
            // filled player ids.
            DecideLegacy();
            Plugin.Log.LogInfo(string.Format("Characters: {0} stored for {1} accounts",
                _index.Count, _index.Select(r => r.Account).Distinct().Count()));
        }

        // -----------------------------------------------------------------------
        // The realm history cutoff: "is this character Legacy?"
        //
        // Legacy status is decided once, the first time the character is indexed, and then kept.
        // -----------------------------------------------------------------------
        public static long LegacyCutoff()
        {
            // AssumeUniversal reads a value without an offset as UTC. The result is unix seconds,
            // the same unit as Record.Created.
            string text = LegacyCreatedBefore?.Value ?? LegacyCutoffDefault;
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset at))
            {
                Plugin.Log.LogWarning("Characters: [Characters] LegacyCreatedBefore '" + text +
                    "' is not a date; using " + LegacyCutoffDefault);
                at = DateTimeOffset.Parse(LegacyCutoffDefault, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            }
            return at.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Only records with LegacyChecked false are decided, so changing the setting later leaves
        /// every decided record alone. When every record is decided, neither the backup nor a write
        /// happens.
        /// </summary>
        static void DecideLegacy()
        {
            List<Record> fresh = _index.Where(r => !r.LegacyChecked).ToList();
            if (fresh.Count == 0) return;

            // The index as it was before the first decision is kept once, beside it.
            string backup = IndexPath + ".pre-legacy";
            try
            {
                // The backup is written only when no .pre-legacy file exists yet, so it always
                // holds the index from before the first decision ever made. A copy that fails is
                // logged and the decision goes on.
                if (File.Exists(IndexPath) && !File.Exists(backup))
                    File.Copy(IndexPath, backup);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Characters: could not copy the index to " + backup + ": " + e.Message); }

            // For example, a non-GM record created one second before the cutoff becomes Legacy;
            // one created at the cutoff second or later does not.
            long cutoff = LegacyCutoff();
            foreach (Record r in fresh)
            {
                // GM test characters are never Legacy.
                r.Legacy = !r.Gm && r.Created < cutoff;
                r.LegacyChecked = true;
            }
            SaveIndex();
            Plugin.Log.LogInfo("Characters: " +
                fresh.Count(r => r.Legacy) + " of " + fresh.Count + " characters are Legacy (created before " +
                DateTimeOffset.FromUnixTimeSeconds(cutoff).ToString("u") + ")");
        }

        /// <summary>
        /// Unknown names and an unloaded index both answer false.
        /// </summary>
        public static bool IsLegacyName(string name) => ByName(name)?.Legacy ?? false;
        /// <summary>
        /// False for a peer without a session, such as one still at character selection.
        /// </summary>
        public static bool IsLegacyPeer(long peerUid) { Session s; return Sessions.TryGetValue(peerUid, out s) && IsLegacyName(s.Name); }

        // Whether a record costs a character slot and is shown in achievement/collection lists.
        static bool UsesSlot(Record r) => !r.Gm && !r.Legacy && r.VisitId == null;

        /// <summary>
        /// Admin override: returns null on success or a message for the admin. LegacyChecked keeps
        /// DecideLegacy from ever changing the choice again, and clearing LegacyTold makes the next
        /// Select tell a Legacy character again.
        /// </summary>
        public static string SetLegacy(string name, bool legacy)
        {
            Record r = _index == null ? null : Find(name ?? "");
            if (r == null) return "No such character.";
            if (r.Gm && legacy) return "A GM character is never Legacy.";
            r.Legacy = legacy;
            r.LegacyChecked = true;
            r.LegacyTold = false;
            SaveIndex();
            Plugin.Log.LogInfo("Characters: " + r.Name + " is " + (legacy ? "now" : "no longer") + " Legacy");
            return null;
        }

        // The account a deleted character's data was filed under.
        public static string DeletedAccountOf(long playerId, string name)
        {
            // NameRule allows letters only, so the name cannot add wildcards or path parts to the
            // GetFiles pattern. The returned account is the sanitized form written into the file
            // name, not necessarily the raw account.
            if (_dir == null || playerId == 0 || string.IsNullOrEmpty(name) || !NameRule.IsMatch(name)) return null;
            try
            {
                foreach (string file in Directory.GetFiles(_dir, name.ToLowerInvariant() + ".bin.deleted-*"))
                {
                    // The file name holds a 14-digit UTC stamp, then "-" and the sanitized
                    // account, which is what the group captures.
                    Match m = Regex.Match(Path.GetFileName(file), @"\.bin\.deleted-\d{14}-(.+)$");
                    if (!m.Success) continue;
                    CharacterData data = CharacterData.FromBytes(File.ReadAllBytes(file));
                    // Matching on PlayerId keeps a deleted file of another character that once had
                    // the same name from answering.
                    if (data != null && data.PlayerId == playerId) return m.Groups[1].Value;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Characters: could not read the deleted files of " + name + ": " + e.Message); }
            return null;
        }

        /// <summary>
        /// Id 0 never matches. If two records share an id, the first in index order answers.
        /// </summary>
        public static Record ByPlayerId(long playerId) =>
            playerId == 0 || _index == null ? null : _index.FirstOrDefault(r => r.PlayerId == playerId);

        public static Record ByName(string name) => _index == null || name == null ? null : Find(name);

        // The starter kit was handed out to this character.
        internal static void KitHandedOut(string name)
        {
            // The flag is set once. A visitor's record is never written to index.json, so for a
            // visitor there is nothing to save.
            Record r = ByName(name);
            if (r == null || r.StarterKit) return;
            r.StarterKit = true;
            if (!r.Visitor) SaveIndex();
        }

        /// <summary>
        /// LoadData flushes any waiting save first, so the bytes are the newest the server holds.
        /// </summary>
        internal static byte[] SaveOf(string name) => LoadData(name)?.PlayerData;

        // Name and data file of every character of this realm, after all waiting saves are written.
        internal static List<KeyValuePair<string, string>> SaveFiles()
        {
            // Flushing first makes the listed files hold every accepted save. All leaves visitors
            // out, so their visit files are not listed.
            FlushAllSaves();
            List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
            foreach (Record r in All)
                files.Add(new KeyValuePair<string, string>(r.Name, DataPath(r.Name)));
            return files;
        }

        /// <summary>
        /// A waiting save for this path is written first. If that write fails, the job still in
        /// memory is returned instead of the older file, with the map merged in by PrepareJob or,
        /// if that throws, the raw bytes. Null means no data file and no waiting job.
        /// </summary>
        static CharacterData LoadData(string name)
        {
            string path = DataPath(name);
            if (!Store.Flush(path))
            {
                // The newest save is still waiting to be written: read it from memory.
                SaveQueue.Job job = Store.Peek(path);
                if (job != null)
                {
                    Plugin.Log.LogError("Characters: the newest save of " + name + " could not be written yet (kept, tried again); read from memory");
                    byte[] bytes;
                    try { bytes = PrepareJob(job); }
                    catch (Exception) { bytes = job.Bytes; }
                    return CharacterData.FromBytes(bytes);
                }
            }
            if (!File.Exists(path)) return null;
            return CharacterData.FromBytes(File.ReadAllBytes(path));
        }

        static Record Find(string name)
        {
            // Lookups ignore case, so "astrid" finds the record named "Astrid".
            if (name == null) return null;
            if (_byName == null)
            {
                // Index order decides which record answers for a name if two ever share one
                // (files copied by hand): the first one.
                _byName = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                foreach (Record r in _index)
                    if (r.Name != null && !_byName.ContainsKey(r.Name)) _byName[r.Name] = r;
            }
            return _byName.TryGetValue(name, out Record rec) ? rec : null;
        }

        // The account behind a peer.
        public static string AccountOf(long peerUid)
        {
            // The host name of the peer's socket serves as the account id. Null for an unknown
            // peer; ZNet.instance must exist.
            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            return peer == null ? null : peer.m_socket?.GetHostName();
        }

        /// <summary>
        /// GM sessions answer null here, while BaselineOf answers for GM sessions too.
        /// </summary>
        public static SaveSummary LastGoodOf(long peerUid)
        {
            Session s;
            return Sessions.TryGetValue(peerUid, out s) && !s.Gm ? s.LastGood : null;
        }

        /// <summary>
        /// Null when the peer has not selected a character.
        /// </summary>
        public static string CharacterOf(long peerUid)
        {
            Session s;
            return Sessions.TryGetValue(peerUid, out s) ? s.Name : null;
        }

        // ---------------------------------------------------------------------
        // Client requests
        // ---------------------------------------------------------------------

        static void RPC_Request(long sender, ZPackage pkg)
        {
            // Requests before the index is loaded, and requests from peers without an account, get
            // no reply at all.
            if (_index == null) return;
            string account = AccountOf(sender);
            if (string.IsNullOrEmpty(account)) return;
            string kind = pkg.ReadString();
            // Saves skip the realm access check, so a player already in the world keeps saving
            // after losing access.
            if (kind != "save")
            {
                string denied = RealmAccess.Refuse(account);
                if (denied != null)
                {
                    Plugin.Log.LogInfo("Characters: " + account + " has no access (" + kind + " refused)");
                    // The refusal uses the list reply layout: format 5, the reason, zero
                    // characters and no GM permission. It ends there, without the two name lists
                    // SendList adds.
                    Reply(sender, "list", w =>
                    {
                        w.Write(5);
                        w.Write(denied);
                        w.Write(0);
                        w.Write(false);
                    });
                    return;
                }
            }
            try
            {
                switch (kind)
                {
                    case "list":
                        string listAs;
                        // Only the list request follows TestListAs; create, delete and select
                        // always act on the caller's own account.
                        SendList(sender, TestListAs.TryGetValue(account, out listAs) ? listAs : account, null);
                        break;
                    case "create":
                        Create(sender, account, pkg);
                        break;
                    case "delete":
                        Delete(sender, account, pkg.ReadString());
                        break;
                    case "select":
                        Select(sender, account, pkg.ReadString());
                        break;
                    case "save":
                        // Only the time of Save itself is recorded; reading the package happens
                        // before the stopwatch starts.
                        Stopwatch watch = Stopwatch.StartNew();
                        Save(sender, account, CharacterData.Read(pkg));
                        ServerPerf.Add("Characters.Save", watch);
                        break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(string.Format("Characters: {0} from {1} failed: {2}", kind, account, e));
                Reply(sender, "error", w => w.Write("The server could not do that."));
            }
        }

        /// <summary>
        /// The kind string is written before the body, so clients read it first.
        /// </summary>
        static void Reply(long peer, string kind, Action<ZPackage> body)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(kind);
            body(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        /// <summary>
        /// Visiting characters are included so their owner sees them. Reply layout: format 5, the
        /// message ("" when null), the count and each summary, the GM permission, then the Legacy
        /// names and the names already told they are Legacy, each list preceded by its count.
        /// </summary>
        static void SendList(long peer, string account, string message)
        {
            List<CharacterSummary> mine = ListFor(account, true);
            Reply(peer, "list", w =>
            {
                w.Write(5);                       // reply format
                w.Write(message ?? "");
                w.Write(mine.Count);
                foreach (CharacterSummary c in mine) c.Write(w);
                w.Write(GmAllowed(account));
                List<string> legacy = mine.Where(c => c.Legacy).Select(c => c.Name).ToList();
                w.Write(legacy.Count);
                foreach (string n in legacy) w.Write(n);
                List<string> told = mine.Where(c => c.LegacyTold).Select(c => c.Name).ToList();
                w.Write(told.Count);
                foreach (string n in told) w.Write(n);
            });
        }

        /// <summary>
        /// The GM flag comes from the client's data and is checked by CreateProblem against
        /// GmAllowed. The list may be sent later, once the hub has answered the name reservation.
        /// </summary>
        static void Create(long peer, string account, ZPackage pkg)
        {
            CharacterData data = CharacterData.Read(pkg);
            CreateThroughHub(account, data, data.Gm, (problem, created) => SendList(peer, account, problem ?? created + " was created."));
        }

        /// <summary>
        /// The reply is always a fresh list: on success the message names the deleted character,
        /// otherwise it gives the reason.
        /// </summary>
        static void Delete(long peer, string account, string name)
        {
            string problem = TryDelete(account, name, out string deleted);
            SendList(peer, account, problem ?? deleted + " was deleted.");
        }

        // Character list, most recently played first.
        public static List<CharacterSummary> ListFor(string account, bool visitors = false) =>
            (_index ?? new List<Record>()).Where(r => r.Account == account && (visitors || r.VisitId == null))
            .OrderByDescending(r => r.LastPlayed)
            .Select(r => new CharacterSummary
            {
                Name = r.Name,
                ClassId = r.ClassId,
                Level = r.Level,
                LastPlayed = r.LastPlayed,
                Gm = r.Gm,
                Legacy = r.Legacy,
                LegacyTold = r.LegacyTold,
            }).ToList();

        // GM characters are only playable by admin accounts.
        public static bool GmAllowed(string account) =>
            GmServer.Enabled && !string.IsNullOrEmpty(account) && RealmRules.IsAdmin(account);

        /// <summary>
        /// False for peers without a session.
        /// </summary>
        public static bool IsGmPeer(long peerUid) { Session s; return Sessions.TryGetValue(peerUid, out s) && s.Gm; }
        /// <summary>
        /// A linear scan over live sessions; 0 means nobody plays that name.
        /// </summary>
        public static long PeerOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            foreach (KeyValuePair<long, Session> kv in Sessions)
                if (string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase)) return kv.Key;
            return 0;
        }

        /// <summary>
        /// Unknown names answer false.
        /// </summary>
        public static bool IsGmName(string name) => ByName(name)?.Gm ?? false;

        /// <summary>
        /// GM characters are left out and visitors are not; unix is compared with LastPlayed in
        /// unix seconds.
        /// </summary>
        public static List<string> PlayedSince(long unix) =>
            (_index ?? new List<Record>())
                .Where(r => !r.Gm && r.LastPlayed >= unix)
                .Select(r => r.Name).ToList();

        /// <summary>
        /// A live session's last accepted save wins. Otherwise the stored file is read, waiting
        /// saves included, and any exception while reading or inspecting gives null.
        /// </summary>
        public static SaveSummary SummaryOf(string name)
        {
            Session live = Sessions.Values.FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (live != null) return live.LastGood;
            try
            {
                CharacterData data = _index != null && Find(name) != null ? LoadData(Find(name).Name) : null;
                return data?.PlayerData != null ? SaveSummary.Inspect(data.PlayerData) : null;
            }
            catch (Exception) { return null; }
        }

        // Live peers that are GM characters.
        public static List<long> GmPeers() =>
            Sessions.Where(kv => kv.Value.Gm).Select(kv => kv.Key).ToList();

        /// <summary>
        /// Null unless the record belongs to the given account, so one account cannot read
        /// another's character.
        /// </summary>
        public static CharacterData DataFor(string account, string name)
        {
            Record r = _index == null ? null : Find(name);
            return r != null && r.Account == account ? LoadData(r.Name) : null;
        }

        /// <summary>
        /// Only asks; each client's save then arrives as an ordinary "save" request and goes
        /// through every check.
        /// </summary>
        public static void RequestSaves()
        {
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(0, SaveNowRpc);
            Plugin.Log.LogInfo("Characters: asked " + Sessions.Count + " players to save now");
        }

        /// <summary>
        /// Matches the account of any live session, spawned or not.
        /// </summary>
        public static bool InWorld(string account) => Sessions.Values.Any(s => s.Account == account);
        /// <summary>
        /// Spawned is set by Police, so this stays false for up to two seconds after a player
        /// appears in the world.
        /// </summary>
        public static bool Spawned(string name) =>
            Sessions.Values.Any(s => s.Spawned && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        // ---------------------------------------------------------------------
        // Creating and deleting
        // ---------------------------------------------------------------------

        public static string TryCreate(string account, CharacterData data,
            out string created, bool gm = false)
        {
            // No hub reservation happens here; CreateThroughHub does that. The name is trimmed and
            // normalized, so " aSTRID " becomes "Astrid".
            created = null;
            string problem = CreateProblem(account, data, gm);
            if (problem != null) return problem;
            string name = Proper((data.Name ?? "").Trim());

            // Built from scratch: only the class and appearance come from the client, so a client
            // cannot send in items or progress. The PlayerId is always fresh, Model is clamped to
            // 0 or 1, and any model other than 0 gets "BeardNone".
            CharacterData stored = new CharacterData
            {
                Name = name,
                PlayerId = Utils.GenerateUID(),
                FirstSpawn = true,
                ClassId = data.ClassId,
                Model = Mathf.Clamp(data.Model, 0, 1),
                Hair = data.Hair,
                Beard = data.Model == 0 ? data.Beard : "BeardNone",
                SkinColor = data.SkinColor,
                HairColor = data.HairColor,
            };
            return Created(account, stored, name, gm, data, out created);
        }

        // Creation with the name reserved at the hub first; done gets the problem (or null)
        // and the created name.
        public static void CreateThroughHub(string account, CharacterData data, bool gm,
            Action<string, string> done)
        {
            // Checking before reserving keeps an invalid request from holding a name at the hub.
            // TryCreate checks again inside the callback because the index may have changed while
            // the hub answered, and a failed creation releases the reservation.
            string problem = CreateProblem(account, data, gm);
            if (problem != null) { done(problem, null); return; }
            string wanted = Proper((data.Name ?? "").Trim());
            Hub.HubNames.Reserve(wanted, account, why =>
            {
                if (why != null) { done(why, null); return; }
                string result = TryCreate(account, data, out string made, gm);
                if (result != null) Hub.HubNames.Release(wanted);
                done(result, made);
            });
        }

        // Everything that would make a created character invalid, except the name's
        // answer from the hub.
        static string CreateProblem(string account, CharacterData data, bool gm)
        {
            // The checks run in a fixed order and the first problem is the one reported. Name
            // checks use the trimmed name before Proper, but Find ignores case, so "astrid"
            // collides with an existing "Astrid".
            if (_index == null) return "The server is starting, try again in a moment.";

            string resident = Instances.Instances.RefuseResident;
            if (resident != null) return resident;

            string name = (data.Name ?? "").Trim();
            if (gm)
            {
                if (!GmAllowed(account))
                    return "Only an admin can create a GM character.";
                // GM characters are counted separately and never against the normal slot limit.
                if (_index.Count(r => r.Account == account && r.Gm) >= GmServer.MaxPerAccount)
                    return "This account already has " + GmServer.MaxPerAccount + " GM character(s).";
            }
            else
            {
                // For example, an account with five normal characters and two Legacy ones counts 5
                // and is refused; Legacy, GM and visiting records do not count.
                if (_index.Count(r => r.Account == account && UsesSlot(r)) >= MaxCharacters)
                    return "You already have " + MaxCharacters + " characters on this server (Legacy characters don't count).";
            }
            if (!NameRule.IsMatch(name)) return "Names are 3-16 letters, no spaces or digits.";
            if (Reserved.Contains(name)) return "That name is reserved.";
            if (Find(name) != null) return "That name is taken on this server.";
            if (Classes.ClassRegistry.Get(data.ClassId) == null) return "Choose a class.";
            return null;
        }

        /// <summary>
        /// The data file is written before the record joins the index. If the write throws, the
        /// exception reaches RPC_Request's catch and the index stays unchanged.
        /// </summary>
        static string Created(string account, CharacterData stored, string name,
            bool gm, CharacterData data, out string created)
        {
            WriteAtomic(DataPath(name), stored.ToBytes());
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            _byName = null;
            // StarterKit starts true, the same flag KitHandedOut sets, and Police passes it to
            // StarterKitNet.Due.
            _index.Add(new Record
            {
                Account = account, Name = name, ClassId = data.ClassId,
                Created = now, LastPlayed = now, PlayerId = stored.PlayerId,
                Gm = gm,
                // A brand-new character is never Legacy, so it never re-decides.
                LegacyChecked = true,
                StarterKit = true,
            });
            SaveIndex();
            Plugin.Log.LogInfo("Characters: " + account + " created " + (gm ? "GM character " : "") + name + " (" + data.ClassId + ")");
            if (gm) GmServer.Audit(account, name, "gm_create", name, "", data.ClassId, true);
            created = name;
            return null;
        }

        /// <summary>
        /// Refusal checks all run before anything is changed. A visitor record gives the same
        /// answer as a missing one, but only after the transfer and visit checks.
        /// </summary>
        public static string TryDelete(string account, string name, out string deleted)
        {
            deleted = null;
            if (_index == null) return "The server is starting, try again in a moment.";
            Record r = Find(name);
            if (r == null || r.Account != account) return "No such character.";
            // Plain == is enough here because session names are copied from r.Name in Select.
            if (Sessions.Values.Any(s => s.Name == r.Name)) return "That character is in the world.";
            string held = ValheimMMO.Server.Transfer.TransferServer.RefuseDelete(r.Name)
                ?? ValheimMMO.Server.Visit.VisitHome.RefuseDelete(r.Name);
            if (held != null) return held;
            if (r.VisitId != null) return "No such character.";

            string file = DataPath(r.Name);
            // The deleted copy is the character as the server knows it to be: make sure
            // nothing of it is still waiting to be written.
            if (!Store.Flush(file)) return "The server could not save that character just now. Try again in a moment.";
            _index.Remove(r);
            _byName = null;
            SaveIndex();
            // The job was flushed above; Drop keeps the queue from writing to this path again
            // after the file is moved.
            Store.Drop(file);
            // For example, account "a.b@c" gives a suffix of "-a_b_c": every character outside
            // 0-9, A-Z, a-z and _ becomes "_". DeletedAccountOf and EraseAccount read this suffix
            // back.
            if (File.Exists(file))
                File.Move(file, file + ".deleted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") +
                    "-" + Regex.Replace(account, @"[^0-9A-Za-z_]", "_"));
            Plugin.Log.LogInfo("Characters: " + account + " deleted " + r.Name);
            ValheimMMO.Social.FriendsServer.Forget(r.Name);
            ValheimMMO.Pets.PetServer.ForgetCharacter(r.Name);
            ValheimMMO.Mounts.MountServer.ForgetCharacter(r.Name);
            Sailing.SailingServer.ForgetCharacter(r.Name);
            ReputationServer.Forget(r.Name);
            ValheimMMO.Mentor.MentorServer.Forget(r.Name);
            ValheimMMO.Social.ChatServer.Forget(r.Name);
            Hub.HubNames.Release(r.Name);
            ValheimMMO.Cosmetics.TransmogServer.ForgetCharacter(r.Account, r.Name);
            DeliveryJournal.ToMail(r.Name);
            deleted = r.Name;
            return null;
        }

        // All of an account's characters at once, including GM test characters. Nothing is
        // moved aside the way deleting one character moves its data file.
        public static string EraseAccount(string account, out List<string> erased)
        {
            // Unlike TryDelete, files are removed outright along with their AtomicFile backups.
            // The index is written once, after the loop. erased lists the names removed even when
            // a later step throws.
            erased = new List<string>();
            if (_index == null) return "The server is starting, try again in a moment.";
            if (InWorld(account)) return "That account is in the world.";
            string held = ValheimMMO.Server.Transfer.TransferServer.RefuseErase(account)
                ?? ValheimMMO.Server.Visit.VisitHome.RefuseErase(account);
            if (held != null) return held;
            // GM characters do not occupy slots, but they share the account and clean out too.
            foreach (Record r in _index.Where(r => r.Account == account && r.VisitId == null).ToList())
            {
                string file = DataPath(r.Name);
                _index.Remove(r);
                _byName = null;
                Store.Drop(file);          // no file to write anymore
                if (File.Exists(file)) File.Delete(file);
                // The backups go too: a later character under this name must not come back from them.
                AtomicFile.DeleteBackups(file);
                erased.Add(r.Name);
                ValheimMMO.Social.FriendsServer.Forget(r.Name);
                ReputationServer.Forget(r.Name);
                ValheimMMO.Mentor.MentorServer.Forget(r.Name);
                ValheimMMO.Social.ChatServer.Forget(r.Name);
                Hub.HubNames.Release(r.Name);
                DeliveryJournal.Erase(r.Name);
            }
            ValheimMMO.Progression.AccountProgress.ForgetAccount(account);
            ValheimMMO.Server.Transfer.TransferServer.ForgetAccount(account);
            ValheimMMO.Social.DiscordLinkServer.ForgetAccount(account);
            SaveIndex();

            // Deleted copies filed under this account can't be matched to a character anymore.
            string suffix = "-" + Regex.Replace(account, @"[^0-9A-Za-z_]", "_");
            // Deleted copies are matched only by the sanitized account suffix used when they were
            // moved aside.
            foreach (string file in Directory.GetFiles(_dir, "*.bin.deleted-*").Where(f => f.EndsWith(suffix, StringComparison.Ordinal)))
                File.Delete(file);
            Plugin.Log.LogInfo("Characters: erased account " + account + " (" + erased.Count + " characters)");
            return null;
        }

        // ---------------------------------------------------------------------
        // Selecting a character and playing
        // ---------------------------------------------------------------------

        static void Select(long peer, string account, string name, bool consentChecked = false)
        {
            Record r = Find(name);
            if (r == null || r.Account != account)
            {
                SendList(peer, account, "No such character.");
                return;
            }
            if (!consentChecked && !ConsentGate.CheckedRecently(account))
            {
                // The select goes on by itself once the consent check has answered.
                ConsentGate.Check(account, _ =>
                {
                    if (ZNet.instance != null && ZNet.instance.GetPeer(peer) != null)
                        Select(peer, account, name, true);
                });
                return;
            }
            // The first non-null refusal wins. The resident refusal applies only to characters of
            // this realm, not visitors.
            string refused = RealmRules.RefuseEntry(account)
                ?? ConsentGate.RefuseEntry(account)
                ?? ValheimMMO.Server.Transfer.TransferServer.RefuseEntry(r.Name, account)
                ?? ValheimMMO.Server.Visit.VisitHome.RefuseEntry(r.Name, account)
                ?? ValheimMMO.Server.Visit.VisitHost.RefuseSelect(r)
                ?? (r.VisitId == null ? Instances.Instances.RefuseResident : null);
            if (refused != null)
            {
                SendList(peer, account, refused);
                return;
            }
            if (r.Gm && !GmAllowed(account))
            {
                GmServer.Audit(account, r.Name, "gm_refused_entry", r.Name, "", "account is not an admin", true);
                SendList(peer, account, "This is a GM character. Only an admin account can play it.");
                return;
            }
            // Other connections are compared by character name and by account, so one account can
            // have one character in the world. The peer's own entry is skipped, so choosing again
            // on the same connection replaces its session.
            if (Sessions.Any(kv => kv.Key != peer && (kv.Value.Name == r.Name || kv.Value.Account == account)))
            {
                SendList(peer, account, "This account is already in the world.");
                return;
            }
            CharacterData data = LoadData(r.Name);
            if (data == null)
            {
                SendList(peer, account, "That character's data is missing. Ask an admin.");
                return;
            }
            // Each migration rewrites the file only when it reports a change; they run in this
            // order before the session takes its baseline, so LastGood reflects the migrated data.
            if (ValheimMMO.InventoryExt.BagMigration.OnSelect(data))
                WriteAtomic(DataPath(r.Name), data.ToBytes());
            if (ValheimMMO.Loot.StaffMigration.OnSelect(data))
                WriteAtomic(DataPath(r.Name), data.ToBytes());
            if (ValheimMMO.Classes.ArmorMigration.OnSelect(data))
                WriteAtomic(DataPath(r.Name), data.ToBytes());
            if (ValheimMMO.Loot.SlotRebalance.OnSelect(data, r.StarterKit))
                WriteAtomic(DataPath(r.Name), data.ToBytes());

            // State tied to any earlier session on this connection is cleared first; the
            // shared-chest server gets that session's last good save.
            EscrowLedger.Forget(peer);
            Session previous;
            ValheimMMO.InventoryExt.SharedChestServer.Forget(peer, Sessions.TryGetValue(peer, out previous) ? previous.LastGood : null);
            Sessions[peer] = new Session
            {
                Account = account,
                Name = r.Name,
                LastSave = Time.time,
                LastGood = SaveSummary.Inspect(data.PlayerData),
                Gm = r.Gm,
                Bucket = SaveBucket.For(r.Name),
            };
            ZNetPeer znetPeer = ZNet.instance.GetPeer(peer);
            if (znetPeer != null) znetPeer.m_playerName = r.Name;

            // The old values are kept for AwayServer before they are overwritten below.
            long lastPlayed = r.LastPlayed;
            string lastVersion = r.LastVersion;
            r.LastVersion = "0.39.9";
            r.LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            MarkIndexDirty();
            Plugin.Log.LogInfo("Characters: " + account + " entered the world as " + r.Name);

            // The GM flag sent to the client always comes from the record, never from the client.
            data.Gm = r.Gm;
            // A Legacy character is told so once.
            bool tell = r.Legacy && !r.LegacyTold;
            if (tell)
            {
                r.LegacyTold = true;
                MarkIndexDirty();
            }
            // Reply layout: the full character data, then whether it is Legacy, then whether to
            // tell the player so now.
            Reply(peer, "selected", w =>
            {
                data.Write(w);
                w.Write(r.Legacy);
                w.Write(tell);
            });
            if (r.Gm) GmServer.OnEnter(peer, account, r.Name);
            RestedServer.OnSelect(peer, r.Name, Sessions[peer].LastGood);
            AwayServer.OnSelect(peer, r, lastPlayed, lastVersion);
            ValheimMMO.Cosmetics.TransmogServer.Learn(peer, account, Sessions[peer].LastGood, true);
            ValheimMMO.Loot.DiscoveryServer.Learn(peer, r.Name, Sessions[peer].LastGood, true);
            ValheimMMO.Progression.AccountProgress.OnSelect(account, r.Name);
            ReputationServer.OnSelect(peer, r.Name, Sessions[peer].LastGood);
            ValheimMMO.Mentor.MentorServer.OnSelect(peer, r.Name);
        }

        /// <summary>
        /// A save from a connection without a session, or naming another character than the one it
        /// plays, is dropped without a strike or a reply. After that the order is: inspect the
        /// save, run the checks, keep lost progress from overwriting the good save, strip Legacy
        /// achievements, store, notify the other servers, then advance the session and the index
        /// record.
        /// </summary>
        static void Save(long peer, string account, CharacterData data)
        {
            Session session;
            if (!Sessions.TryGetValue(peer, out session) || session.Account != account
                || !string.Equals(session.Name, data.Name, StringComparison.OrdinalIgnoreCase))
            {
                Plugin.Log.LogWarning("Characters: refused a save of '" + data.Name + "' from " + account + ": not the character this connection plays");
                return;
            }
            Record r = Find(session.Name);
            SaveSummary now;
            try { now = SaveSummary.Inspect(data.PlayerData); }
            catch (Exception e)
            {
                // A save that cannot be inspected counts as a strike like any other refused save.
                Refuse(peer, session, r, "unreadable save: " + e.Message, null);
                return;
            }
            // The bucket is refilled before the checks and committed only after a save is
            // accepted.
            session.Bucket.Refill(Time.time);
            float elapsed = Time.time - session.LastSave;
            string journalProblem = DeliveryJournal.Credits(session.Name, session.LastGood, now,
                out long journalGold, out int journalRare, out int journalEpic);
            // Trusted and GM sessions skip every check. Otherwise a delivery-journal problem is
            // reported first, and the journal's own credits are added to the session credits the
            // checks allow.
            string problem = !session.Trusted && !session.Gm
                ? journalProblem ?? CheckSave(account, session.Name, r.ClassId, session.LastGood, now, elapsed,
                    session.CreditGold + journalGold, session.CreditRare + journalRare, session.CreditEpic + journalEpic, session.Bucket)
                : null;
            // The checks still run for a GM so their verdict reaches the timeline, but the save is
            // stored whatever they say.
            if (session.Gm)
            {
                // GM characters are not checked; what the checks would have said goes on the timeline.
                string skipped = AntiCheat.CheckSave(session.LastGood, now, elapsed, r.ClassId,
                        session.CreditGold, session.CreditRare, session.CreditEpic, RestedServer.Allowance(session.Name), null, session.Name)
                    ?? ValheimMMO.Progression.ProgressionGuard.CheckSave(session.LastGood, now);
                if (skipped != null)
                    AntiCheatTimeline.Note("gm", account, session.Name, "save check skipped: " + skipped, now, null);
            }
            if (problem != null)
            {
                Refuse(peer, session, r, problem, now);
                return;
            }
            // Only for checked sessions with a baseline: a lower level, or a class that vanished,
            // means the client's progress did not load. This is not a strike; the good file stays
            // and the player is told.
            if (!session.Trusted && !session.Gm && session.LastGood != null)
            {
                // Progress that didn't load on the client is not stored over the good save.
                if (now.Level < session.LastGood.Level || session.LastGood.ClassId.Length > 0 && now.ClassId.Length == 0)
                {
                    Plugin.Log.LogWarning(string.Format("Characters: {0} sent a save with level {1} class '{2}' after level {3} '{4}': not stored (progress didn't load)",
                        session.Name, now.Level, now.ClassId, session.LastGood.Level, session.LastGood.ClassId));
                    AntiCheatTimeline.Note("lost_progress", account, session.Name,
                        string.Format("save not stored: level {0} -> {1}, class '{2}' -> '{3}'",
                            session.LastGood.Level, now.Level, session.LastGood.ClassId, now.ClassId), now, null);
                    Reply(peer, "saved", w => w.Write("Your level didn't load correctly, so the server kept your last good save. Log out and back in to get it back."));
                    return;
                }
            }
            // After stripping, the save is inspected again so the stored summary and everything
            // after it match the bytes on disk.
            if (r.Legacy && !session.Gm && LegacyStrip(data, session.LastGood, now))
                now = SaveSummary.Inspect(data.PlayerData);

            SaveSummary before = session.LastGood;
            // In async mode the name and id always come from the record. A save without map data
            // is queued with keepMap, so PrepareJob copies the map when the job is written. A
            // record with PlayerId 0 takes the synchronous branch.
            if (AsyncOn && r.PlayerId != 0)
            {
                data.Name = r.Name;
                data.PlayerId = r.PlayerId;
                string path = DataPath(session.Name);
                QueueSave(path, data.ToBytes(), data.MapData == null);
                // A save that settles hand-overs must be on disk before they are confirmed.
                if (Settles(peer, session, before, now))
                    FlushSettling(path, session.Name);
            }
            else
            {
                // The stored file provides the name, the player id and, when the client sent none,
                // the map.
                CharacterData stored = LoadData(session.Name);
                data.Name = stored?.Name ?? session.Name;
                data.PlayerId = stored != null ? stored.PlayerId : data.PlayerId;
                if (data.MapData == null) data.MapData = stored?.MapData;
                WriteAtomic(DataPath(session.Name), data.ToBytes());
            }

            // The allowance is read before and after OnGoodSave; the difference is the rested
            // allowance this save used up, which goes on the timeline.
            long allowance = RestedServer.Allowance(session.Name);
            RestedServer.OnGoodSave(session.Name, session.LastGood, now);
            // For example, with CreditGold 100, before.Gold 500, now.Gold 580 and journalGold 0,
            // usedGold is min(100, max(0, 80)) = 80, leaving 20 credit. A drop in gold uses
            // nothing.
            long usedGold = Math.Min(session.CreditGold, Math.Max(0L, now.Gold - (before != null ? before.Gold : 0L) - journalGold));
            int usedRare = Math.Min(session.CreditRare, Math.Max(0, now.RareItems - (before != null ? before.RareItems : 0) - journalRare));
            int usedEpic = Math.Min(session.CreditEpic, Math.Max(0, now.EpicItems - (before != null ? before.EpicItems : 0) - journalEpic));
            AntiCheatTimeline.OnGoodSave(account, session.Name, session.LastGood, now, elapsed,
                usedGold, usedRare, usedEpic, allowance - RestedServer.Allowance(session.Name), session.Trusted, null);
            if (!session.Trusted && !session.Gm)
                AntiCheat.CheckSkills(peer, account, session.Name, before, now, elapsed);
            ReputationServer.OnGoodSave(session.Name, session.LastGood, now);
            ValheimMMO.Mentor.MentorServer.OnGoodSave(session.Name, session.LastGood, now);
            ValheimMMO.Events.EventRewards.OnGoodSave(peer, account, session.Name, session.LastGood, now);
            Balance.OnSave(peer, before, now);

            // Played time per save is capped at 600 seconds, so a long gap between saves adds at
            // most ten minutes.
            long played = (long)Mathf.Clamp(elapsed, 0f, 600f);
            session.Bucket.Commit();
            session.LastGood = now;
            session.LastSave = Time.time;
            // A trusted save is single-use: the next save is checked again.
            session.Trusted = false;
            session.CreditGold -= usedGold;
            session.CreditRare -= usedRare;
            session.CreditEpic -= usedEpic;
            // Expired credits are cleared all at once, but only after this save has used what it
            // could.
            if (Time.time > session.CreditUntil)
            {
                session.CreditGold = 0;
                session.CreditRare = session.CreditEpic = 0;
            }

            // The index copy follows the accepted save. The class changes only when the save names
            // one, so an empty class never clears it.
            r.Level = now.Level;
            r.AchievementPoints = now.AchievementPoints;
            r.Kills = now.Kills;
            r.Deaths = now.Deaths;
            r.BossKills = now.BossKills;
            r.DungeonClears = now.DungeonClears;
            r.PlayedSeconds += played;
            r.Gold = now.Gold;
            ValheimMMO.Currency.EconomyTelemetry.OnGoodSave(session.Name, now.Level, played);
            if (!string.IsNullOrEmpty(now.ClassId)) r.ClassId = now.ClassId;
            r.LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            MarkIndexDirty();
            Saved(session.Name);
            Reply(peer, "saved", w => w.Write(""));

            // Visitors also report each accepted save to the visit host, with the credits used.
            if (r.Visitor)
                ValheimMMO.Server.Visit.VisitHost.OnGoodSave(peer, r, data, now, usedGold, usedRare, usedEpic);
            ValheimMMO.Cosmetics.TransmogServer.Learn(peer, account, now, false);
            ValheimMMO.Progression.AccountProgress.OnGoodSave(peer, account, session.Name, now);
            ValheimMMO.Loot.DiscoveryServer.Learn(peer, session.Name, now, false);
            ValheimMMO.Loot.LootGrants.OnGoodSave(session.Name, before, now);
            DeliveryJournal.OnGoodSave(session.Name, before, now);
            EscrowLedger.OnGoodSave(peer, before, now);
            ValheimMMO.InventoryExt.SharedChestServer.OnGoodSave(peer);
        }

        // Whether this save confirms escrow, shared-chest, delivery, credit or loot hand-overs.
        static bool Settles(long peer, Session session, SaveSummary before, SaveSummary now)
        {
            // Pending escrow or an acknowledged shared chest settles by itself. A first save (no
            // baseline) settles only if it carries loot grants.
            if (EscrowLedger.PendingCount(peer) > 0 || ValheimMMO.InventoryExt.SharedChestServer.HasAcked(peer))
                return true;
            if (DeliveryJournal.Settles(session.Name, before, now)) return true;
            if (before == null) return now.Grants.Count > 0;
            // Credits count only when the matching amount went up.
            if (session.CreditGold > 0 && now.Gold > before.Gold
                || session.CreditRare > 0 && now.RareItems > before.RareItems
                || session.CreditEpic > 0 && now.EpicItems > before.EpicItems)
                return true;
            // A grant count that changes, or any new grant key, counts as a loot hand-over.
            if (now.Grants.Count != before.Grants.Count) return true;
            foreach (string key in now.Grants.Keys)
                if (!before.Grants.ContainsKey(key)) return true;
            return false;
        }

        // Every check a save goes through; the first problem found, or null.
        internal static string CheckSave(string account, string name, string classId, SaveSummary last, SaveSummary now,
            float elapsed, long creditGold, int creditRare, int creditEpic, SaveBucket bucket = null)
        {
            // The checks run in this order and the first non-null message is returned. The two
            // profession checks are skipped while the test bridge is enabled. A null last means
            // there is no baseline, and the profession payment check then assumes 0 gold before.
            return AntiCheat.CheckSave(last, now, elapsed, classId, creditGold, creditRare, creditEpic, RestedServer.Allowance(name), bucket, name)
                ?? ValheimMMO.Progression.ProgressionGuard.CheckSave(last, now)
                ?? ValheimMMO.Progression.ProgressionGates.CheckSave(name, now)
                ?? ValheimMMO.Cosmetics.TransmogServer.CheckSave(account, name, last, now)
                ?? ValheimMMO.Loot.DiscoveryServer.CheckSave(name, last, now)
                ?? ValheimMMO.Loot.LootGrants.CheckSave(name, last, now)
                ?? ValheimMMO.Pvp.PvpGear.CheckSave(name, last, now)
                ?? ValheimMMO.Building.BlueprintServer.CheckSave(name, last, now)
                ?? (ValheimMMO.Automation.TestBridge.Enabled ? null
                    : ValheimMMO.Professions.FreeTrade.CheckSave(last?.Custom, now.Custom))
                ?? (ValheimMMO.Automation.TestBridge.Enabled ? null
                    : ValheimMMO.Professions.Specializations.PaymentProblem(last?.Custom, now.Custom, last != null ? last.Gold : 0L, now.Gold));
        }

        // A Legacy character earns no character achievements: newly earned ones are taken
        // out of the save before it is stored.
        static bool LegacyStrip(CharacterData data, SaveSummary before, SaveSummary now)
        {
            // Returns true only when the save bytes were changed; then the caller must inspect
            // them again.
            if (data?.PlayerData == null || now == null) return false;
            Dictionary<string, long> had = before?.AchEarned ?? new Dictionary<string, long>();
            // Only achievements earned since the baseline whose definition says account == false
            // are taken out. Unknown ids, where Get returns null, fail the == false test and stay.
            List<string> fresh = now.AchEarned.Keys
                .Where(id => !had.ContainsKey(id) && ValheimMMO.Progression.Achievements.Get(id)?.account == false)
                .ToList();
            string json;
            if (fresh.Count == 0 || !now.Custom.TryGetValue("ValheimMMO.Achievements", out json)) return false;
            ValheimMMO.Progression.Achievements.State state;
            try { state = JsonConvert.DeserializeObject<ValheimMMO.Progression.Achievements.State>(json); }
            catch (Exception) { return false; }
            if (state == null) return false;
            foreach (string id in fresh) state.Earned.Remove(id);
            string edited = JsonConvert.SerializeObject(state);
            data.PlayerData = SaveSummary.EditCustom(data.PlayerData, custom => custom["ValheimMMO.Achievements"] = edited);
            Plugin.Log.LogInfo("Characters: " + data.Name + " is Legacy: not stored " + string.Join(", ", fresh.ToArray()));
            return true;
        }

        /// <summary>
        /// Strikes are kept in the index, so they survive logouts. TrustNextSave, RestoreProgress,
        /// Correct and ImportFromTransfer clear them. The third strike kicks the player after the
        /// refusal reply is sent.
        /// </summary>
        static void Refuse(long peer, Session session, Record r, string problem, SaveSummary claimed)
        {
            r.Strikes++;
            SaveIndex();
            EscrowLedger.OnRefusedSave(peer);
            AntiCheat.Report(session.Account, session.Name, "save refused: " + problem, false);
            AntiCheatTimeline.Note("refused", session.Account, session.Name, problem + " (strike " + r.Strikes + ")", claimed, session.LastGood);
            Reply(peer, "saved", w => w.Write("The server refused this save: " + problem));
            if (r.Strikes >= 3) Kick(peer, "repeated suspicious saves");
        }

        /// <summary>
        /// Unlike LastGoodOf, this answers for GM sessions too.
        /// </summary>
        internal static SaveSummary BaselineOf(long peerUid)
        {
            Session s;
            return Sessions.TryGetValue(peerUid, out s) ? s.LastGood : null;
        }

        /// <summary>
        /// Counted per session: a new Select starts a fresh Session at 0, and TrustNextSave clears
        /// it. The fifth incident kicks the player.
        /// </summary>
        internal static void EscrowIncident(long peerUid, string what)
        {
            Session s;
            if (!Sessions.TryGetValue(peerUid, out s)) return;
            s.EscrowIncidents++;
            AntiCheat.Report(s.Account, s.Name, "escrow: " + what, false);
            AntiCheatTimeline.Note("escrow", s.Account, s.Name,
                what + string.Format(" (escrow incident {0} of {1} this session)", s.EscrowIncidents, EscrowKickAt), null, null);
            if (s.EscrowIncidents >= EscrowKickAt) Kick(peerUid, "repeated suspicious transfers");
        }

        // Gold and items the server handed to a character: its next saves may show them.
        public static void Credit(string name, long gold, int rare, int epic)
        {
            // Every live session under the name is credited; negative amounts add nothing.
            foreach (Session s in Sessions.Values.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                s.CreditGold += Math.Max(0L, gold);
                s.CreditRare += Math.Max(0, rare);
                s.CreditEpic += Math.Max(0, epic);
                // Each credit restarts the window from now. With RollTimeout at 60 the window is
                // 300 + 60 + 300 + 60 = 720 seconds.
                s.CreditUntil = Time.time + CreditKeep;
            }
        }

        /// <summary>
        /// 0 when the character is not in the world.
        /// </summary>
        public static long CreditedGold(string name) =>
            Sessions.Values.Where(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(s => s.CreditGold).DefaultIfEmpty(0L).Max();

        // The character's next save is stored unchecked, and its strikes are cleared.
        public static bool TrustNextSave(string name)
        {
            // Only a character in the world can be trusted; otherwise the method returns false and
            // nothing changes. The strikes in the index are cleared as well.
            Session live = Sessions.Values.FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (live == null) return false;
            live.Trusted = true;
            live.EscrowIncidents = 0;
            Record r = Find(name);
            if (r != null)
            {
                r.Strikes = 0;
                SaveIndex();
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Admin edits of a stored character
        // ---------------------------------------------------------------------

        public static string RestoreProgress(string name, int level, long xp, string classId, string by)
        {
            // The character must be offline so no live session can overwrite the edit. Level must
            // be 1 to 60 and XP not negative, and the class, if given, must be registered.
            if (_index == null) return "The server is starting, try again in a moment.";
            Record r = Find(name ?? "");
            if (r == null) return "No such character.";
            if (Sessions.Values.Any(s => s.Name == r.Name)) return r.Name + " is in the world: ask them to log out first.";
            if (level < 1 || level > 60 || xp < 0) return "Level or XP out of range.";
            if (!string.IsNullOrEmpty(classId) && Classes.ClassRegistry.Get(classId) == null) return "Unknown class.";
            CharacterData data = LoadData(r.Name);
            if (data?.PlayerData == null) return "That character has no save yet.";

            SaveSummary before = SaveSummary.Inspect(data.PlayerData);
            // With no class given, the save's own class is kept, or the record's if the save has
            // none.
            string cls = string.IsNullOrEmpty(classId) ? (before.ClassId.Length > 0 ? before.ClassId : r.ClassId) : classId;
            data.PlayerData = SaveSummary.EditCustom(data.PlayerData, custom =>
            {
                custom["ValheimMMO.Level"] = level.ToString();
                custom["ValheimMMO.Xp"] = xp.ToString();
                custom["ValheimMMO.Class"] = cls;
            });
            SaveSummary after = SaveSummary.Inspect(data.PlayerData);
            // The edit is read back; if the level differs or the gold or item count moved, nothing
            // is written.
            if (after.Level != level || after.Gold != before.Gold || after.Items != before.Items)
                return "The edited save didn't read back the same: nothing was changed.";

            WriteAtomic(DataPath(r.Name), data.ToBytes());
            r.Level = level;
            r.ClassId = cls;
            r.Strikes = 0;
            SaveIndex();
            AntiCheatTimeline.Note("admin", r.Account, r.Name,
                string.Format("progress restored by {0}: level {1} -> {2}, xp {3} -> {4}, class '{5}' -> '{6}'",
                    by, before.Level, level, before.Xp, xp, before.ClassId, cls), after, null);
            Plugin.Log.LogInfo(string.Format("Characters: {0} restored {1}'s progress: level {2} -> {3}, XP {4}, class {5}",
                by, r.Name, before.Level, level, xp, cls));
            return null;
        }

        // Sets gold, takes items and lowers the earned-copper counter of a stored character.
        // dry only reports what would change.
        public static string Correct(string name, long? gold, Dictionary<string, int> remove, long? earned,
            bool dry, string by, out object report)
        {
            // The character must be offline. dry still builds the full report, but returns before
            // anything is written.
            report = null;
            if (_index == null) return "The server is starting, try again in a moment.";
            Record r = Find(name ?? "");
            if (r == null) return "No such character.";
            if (Sessions.Values.Any(s => s.Name == r.Name)) return r.Name + " is in the world: ask them to log out first.";
            // A null gold or earned compares as false here, so an omitted value passes.
            if (gold < 0 || earned < 0) return "Gold and earned can't be negative.";
            CharacterData data = LoadData(r.Name);
            if (data?.PlayerData == null) return "That character has no save yet.";

            SaveSummary before = SaveSummary.Inspect(data.PlayerData);
            SortedDictionary<string, int> bags = new SortedDictionary<string, int>();
            SortedDictionary<string, int> taken = new SortedDictionary<string, int>();
            List<string> dropped = new List<string>();
            string error;
            byte[] edited = SaveSummary.EditInventory(data.PlayerData, (inv, custom) =>
            {
                // bags counts every stack before removal, by prefab name or, without a prefab, by
                // the shared item name.
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    string key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                    int had;
                    bags[key] = (bags.TryGetValue(key, out had) ? had : 0) + item.m_stack;
                }
                foreach (KeyValuePair<string, int> kv in remove ?? new Dictionary<string, int>())
                {
                    int left = kv.Value;
                    // Removal matches only items with a drop prefab of that name and takes from
                    // stacks in inventory order. For example, removing 30 from stacks of 20 and 25
                    // takes 20, then 10. A request for more than exists takes what there is.
                    foreach (ItemDrop.ItemData item in inv.GetAllItems()
                        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == kv.Key).ToList())
                    {
                        if (left <= 0) break;
                        int take = Math.Min(left, item.m_stack);
                        inv.RemoveItem(item, take);
                        left -= take;
                        int already;
                        taken[kv.Key] = (taken.TryGetValue(kv.Key, out already) ? already : 0) + take;
                    }
                }
                // Gold is written as the copper value, and the "ValheimMMO.Gold" key is removed
                // either way.
                if (gold.HasValue) custom["ValheimMMO.Copper"] = gold.Value.ToString();
                custom.Remove("ValheimMMO.Gold");
                string json;
                if (earned.HasValue && custom.TryGetValue("ValheimMMO.Achievements", out json))
                {
                    ValheimMMO.Progression.Achievements.State state =
                        JsonConvert.DeserializeObject<ValheimMMO.Progression.Achievements.State>(json)
                        ?? new ValheimMMO.Progression.Achievements.State();
                    state.Counters["copper"] = earned.Value;
                    // Lowering the copper counter also takes back every copper achievement whose
                    // count is above the new value; dropped lists them for the report.
                    foreach (ValheimMMO.Progression.Achievements.Def def in ValheimMMO.Progression.Achievements.All
                        .Where(d => d.key == "copper" && d.count > earned.Value))
                        if (state.Earned.Remove(def.id)) dropped.Add(def.id);
                    custom["ValheimMMO.Achievements"] = JsonConvert.SerializeObject(state);
                }
                return true;
            }, out error);
            // A null result means the edit did not happen; the error from EditInventory is
            // returned when there is one.
            if (edited == null) return error ?? "Nothing to change.";

            SaveSummary after = SaveSummary.Inspect(edited);
            report = new
            {
                bags,
                taken,
                dropped,
                goldBefore = before.Gold,
                goldAfter = after.Gold,
                itemsBefore = before.Items,
                itemsAfter = after.Items,
                dry,
            };
            // The gold read-back runs before the dry return, so a dry run also reports a gold
            // value that would not stick.
            if (gold.HasValue && after.Gold != gold.Value)
                return "The edited save didn't read back the gold: nothing was changed.";
            if (dry) return null;

            data.PlayerData = edited;
            WriteAtomic(DataPath(r.Name), data.ToBytes());
            r.Strikes = 0;
            SaveIndex();
            string what = string.Format("corrected by {0}: gold {1} -> {2}, took {3}",
                    by, before.Gold, after.Gold, string.Join(", ", taken.Select(kv => string.Format("{0} {1}", kv.Value, kv.Key))))
                + (dropped.Count > 0 ? ", achievements dropped " + string.Join(", ", dropped) : "");
            AntiCheatTimeline.Note("admin", r.Account, r.Name, what, after, null);
            Plugin.Log.LogInfo("Characters: " + r.Name + " " + what);
            return null;
        }

        // ---------------------------------------------------------------------
        // Kicking and policing
        // ---------------------------------------------------------------------

        public static void Kick(long peerUid, string reason, bool timeline = true, string playerText = null)
        {
            // Kicking a peer that is already gone does nothing. timeline false leaves the timeline
            // entry to the caller, as Police does for GM revocations.
            ZNetPeer peer = ZNet.instance.GetPeer(peerUid);
            if (peer == null) return;
            Plugin.Log.LogWarning("Kicking " + peer.m_playerName + " (" + peer.m_socket?.GetHostName() + "): " + reason);
            if (timeline)
                AntiCheatTimeline.Note("kick", peer.m_socket?.GetHostName(), CharacterOf(peerUid) ?? peer.m_playerName, reason, null, null);
            ValheimMMO.World.LogoutBody.Kicked(peerUid);
            bool announced = false;
            // When KickNotice takes the kick, sending the text to the player comes first, and the
            // disconnect is left to KickNotice's Tick, which is handed the same InternalKick call.
            // If it declines or throws, the peer is kicked at once.
            try { announced = KickNotice.Announce(peer, playerText ?? KickText.For(reason)); }
            catch (Exception e) { Plugin.Log.LogWarning("Kick text failed: " + e.Message); }
            if (!announced) InternalKick?.Invoke(ZNet.instance, new object[] { peer });
        }

        static void Police()
        {
            // Runs in three passes over the current peers: clean up sessions of gone peers, send
            // out GM characters of accounts that are no longer admins, and check every spawned
            // peer.
            List<ZNetPeer> peers = ZNet.instance.GetPeers();

            // Sessions of peers that are gone.
            foreach (long uid in Sessions.Keys.Where(id => peers.All(p => p.m_uid != id)).ToList())
            {
                AntiCheatTimeline.SessionEnded(Sessions[uid].Name);
                EscrowLedger.Forget(uid);
                ValheimMMO.InventoryExt.SharedChestServer.Forget(uid, Sessions[uid].LastGood);
                Loot.StarterKitNet.Forget(uid);
                if (Sessions[uid].Gm) GmServer.OnLeave(uid, Sessions[uid].Name);
                DeliveryJournal.Unload(Sessions[uid].Name);
                Loot.ServerLoot.LeaderGone(Sessions[uid].Name);
                Sessions.Remove(uid);
            }

            // GM characters of accounts that are no longer admins.
            foreach (KeyValuePair<long, Session> gm in Sessions.Where(kv => kv.Value.Gm && !GmAllowed(kv.Value.Account)).ToList())
            {
                GmServer.Audit(gm.Value.Account, gm.Value.Name, "gm_locked", gm.Value.Name, "", "account is no longer an admin: sent out", true);
                Kick(gm.Key, "gm character: account is no longer an admin", false);
            }

            // Spawned players must play a character of this server.
            foreach (ZNetPeer peer in peers)
            {
                // Peers not yet ready, or without a character object, are at character selection
                // and are not checked.
                if (!peer.IsReady() || peer.m_characterID.IsNone()) continue;
                Session s;
                if (!Sessions.TryGetValue(peer.m_uid, out s))
                {
                    AntiCheat.Report(peer.m_socket?.GetHostName(), peer.m_playerName, "spawned without a server character", true);
                    Kick(peer.m_uid, "not a character of this server");
                    continue;
                }
                // DeliveryJournal learns of the first spawn of a session only; Spawned stays true
                // until the session ends.
                if (!s.Spawned) DeliveryJournal.OnSpawn(peer.m_uid, s.Name);
                s.Spawned = true;
                Record r = Find(s.Name);
                // Visitors never get the starter kit here; Due decides from the kit flag, the
                // class and the last good save.
                if (r != null && !r.Visitor && Loot.StarterKitNet.Due(r.StarterKit, r.ClassId, s.LastGood))
                    Loot.StarterKitNet.Send(peer.m_uid, s.Name, r.PlayerId, r.ClassId, s.LastGood?.Level ?? 1, s.LastGood?.Equipped);
            }
        }

        // ---------------------------------------------------------------------
        // The character store: saves written on a background thread when AsyncSaves is on
        // ---------------------------------------------------------------------

        static bool AsyncOn => AsyncSaves != null && AsyncSaves.Value;

        /// <summary>
        /// Called from Bind, so the store setting is registered along with the character settings.
        /// </summary>
        static void BindStore(ConfigFile config)
        {
            AsyncSaves = ServerConfig.Bind(config, "Performance", "AsyncCharacterSaves", false,
                "Character saves are written to disk on a background thread (the newest per character; " +
                "the index at most every 10 s), so the server never waits for the disk; a save that confirms " +
                "escrow, shared-chest or loot hand-overs is still on disk before they are confirmed. Off " +
                "(default until tested on a realm): written on the main thread as before. Can be switched " +
                "while the server runs");
            if (!_quitHooked)
            {
                _quitHooked = true;
                // final stops the writer after the last flush, so nothing is left in the queue
                // when the process exits.
                Application.quitting += () => FlushSaves("the process quits", true);
            }
        }

        /// <summary>
        /// Goes through Store.Write rather than the queue. Creations, migrations, admin edits,
        /// imports and visit data all use it.
        /// </summary>
        static void WriteAtomic(string path, byte[] bytes)
        {
            Store.Write(path, bytes, false, false, false);
        }

        /// <summary>
        /// The dirty flag is cleared first, so a batched write already due is no longer needed.
        /// </summary>
        static void SaveIndex()
        {
            _indexDirty = false;
            Store.Write(IndexPath, IndexBytes(), true, true, false);
        }

        // Visiting characters are not written to the index.
        static byte[] IndexBytes() =>
            Utf8.GetBytes(JsonConvert.SerializeObject(_index.Where(r => r.VisitId == null).ToList(), Formatting.Indented));

        /// <summary>
        /// Without async saves the index is written at once. In async mode only the first mark sets
        /// the due time, so later marks do not delay it: changes at 0 s and 8 s are both written at
        /// about 10 s.
        /// </summary>
        static void MarkIndexDirty()
        {
            if (!AsyncOn)
            {
                SaveIndex();
                return;
            }
            if (_indexDirty) return;
            _indexDirty = true;
            _indexDue = Time.realtimeSinceStartup + IndexEvery;
        }

        /// <summary>
        /// When the queue refuses the job, the save is written at once instead, still keeping the
        /// old map if asked.
        /// </summary>
        static void QueueSave(string path, byte[] bytes, bool keepMap)
        {
            if (!Store.Enqueue(path, bytes, keepMap, false, false))
                Store.Write(path, bytes, false, false, keepMap);
        }

        /// <summary>
        /// Called every server Tick: it passes on the writer's messages and broken saves, and
        /// queues the index once it is due.
        /// </summary>
        static void TickStore()
        {
            foreach (string message in Store.TakeMessages())
                Plugin.Log.LogWarning("Characters: " + message);
            foreach (string broken in Store.TakeBroken())
                ReportBroken(broken);
            if (_indexDirty && Time.realtimeSinceStartup >= _indexDue)
                QueueIndex();
        }

        // Logged as an exception so it shows up with the errors.
        static void ReportBroken(string what)
        {
            try { throw new IOException("Character save could not be written: " + what); }
            catch (IOException e) { UnityEngine.Debug.LogException(e); }
        }

        /// <summary>
        /// A save that settles hand-overs and cannot be written is dropped, so the file keeps the
        /// previous save. The exception stops Save before any hand-over is confirmed.
        /// </summary>
        static void FlushSettling(string path, string name)
        {
            if (Store.Flush(path)) return;
            Store.Drop(path);
            throw new IOException("the save of " + name + " could not be written (it settles hand-overs, so it is not kept)");
        }

        /// <summary>
        /// The flag is cleared before the bytes are taken, so a change marked after this starts a
        /// new batch. When the queue refuses, the index is written at once.
        /// </summary>
        static void QueueIndex()
        {
            _indexDirty = false;
            byte[] bytes = IndexBytes();
            if (!Store.Enqueue(IndexPath, bytes, false, true, true))
                Store.Write(IndexPath, bytes, true, true, false);
        }

        // Writes the index and every waiting save; final also stops the writer. True when
        // nothing was left unwritten.
        internal static bool FlushSaves(string why, bool final = false)
        {
            // A failed index write is logged and the character saves are still flushed.
            try
            {
                if (_index != null && _indexDirty) SaveIndex();
            }
            catch (Exception e) { Plugin.Log.LogError("Characters: could not write the index before " + why + ": " + e.Message); }

            // pending is counted before flushing, so the log line reports pending minus failed as
            // written. With final, Stop waits with 3 as its argument and returns the names it
            // could not write.
            int pending = Store.PendingCount;
            List<string> unwritten = final ? Store.Stop(3) : null;
            int failed = final ? unwritten.Count : Store.FlushAll();
            foreach (string message in Store.TakeMessages())
                Plugin.Log.LogWarning("Characters: " + message);
            if (pending > 0 || failed > 0)
                Plugin.Log.LogInfo(string.Format("Characters: {0} waiting saves written before {1}", pending - failed, why) +
                    (failed > 0 ? string.Format(", {0} could not be written", failed) : ""));
            if (unwritten != null)
                foreach (string name in unwritten)
                    Plugin.Log.LogError("Characters: the newest save of " + name + " could NOT be written before " + why + "; the file holds the one before it");
            return failed == 0;
        }

        /// <summary>
        /// Unknown names count as nothing to flush, so the answer is true.
        /// </summary>
        internal static bool FlushFileOf(string name)
        {
            if (_index == null || string.IsNullOrEmpty(name) || Find(name) == null) return true;
            return Store.Flush(DataPath(name));
        }

        /// <summary>
        /// The job is dropped even when the flush fails, so the queue does not later write to a
        /// path whose file has been moved.
        /// </summary>
        internal static void SettleFile(string path)
        {
            if (!Store.Flush(path))
                Plugin.Log.LogError("Characters: the newest save of " + path + " could not be written before it was moved");
            Store.Drop(path);
        }

        /// <summary>
        /// True when every waiting save was written.
        /// </summary>
        internal static bool FlushAllSaves() => Store.FlushAll() == 0;

        /// <summary>
        /// A dirty index is queued now instead of waiting for its due time, then the writer is told
        /// to hurry.
        /// </summary>
        internal static void HurrySaves()
        {
            if (_index != null && _indexDirty) QueueIndex();
            Store.Hurry();
        }

        // A save without map data keeps the map of the file it replaces.
        static byte[] PrepareJob(SaveQueue.Job job)
        {
            // Used both as the queue's prepare step and by LoadData. A job without KeepMap is
            // passed through as is. The map comes from job.MapFrom, or else from the file it
            // replaces; if that cannot be read or has no map, the job's bytes are used unchanged.
            if (!job.KeepMap) return job.Bytes;
            byte[] old = job.MapFrom ?? (File.Exists(job.Path) ? File.ReadAllBytes(job.Path) : null);
            if (old == null) return job.Bytes;
            byte[] map;
            try { map = CharacterData.FromBytes(old).MapData; }
            catch (Exception) { return job.Bytes; }
            if (map == null) return job.Bytes;
            // The job's bytes are decoded, given the old map and encoded again; only the map
            // changes.
            CharacterData data = CharacterData.FromBytes(job.Bytes);
            data.MapData = map;
            return data.ToBytes();
        }

        static void WriteFile(string path, byte[] bytes, bool keepBackup, bool fsync)
        {
            // The queue's writer callback: every file write it does goes through AtomicFile and is
            // timed.
            Stopwatch watch = Stopwatch.StartNew();
            AtomicFile.WriteAllBytes(path, bytes, keepBackup, fsync);
            ServerPerf.Add("charStore.write", watch);
        }

        public static object StoreState()
        {
            // A diagnostic snapshot. Byte counts are shifted right by 10 to get KB, so 5000 bytes
            // shows as 4.
            SaveQueue.Stats stats = Store.Snapshot();
            return new
            {
                async = AsyncOn,
                indexDirty = _indexDirty,
                indexDueIn = _indexDirty ? Math.Max(0f, _indexDue - Time.realtimeSinceStartup) : 0f,
                queued = stats.Queued,
                written = stats.Written,
                coalesced = stats.Coalesced,
                failed = stats.Failed,
                retried = stats.Retried,
                superseded = stats.Superseded,
                dropped = stats.Dropped,
                syncWrites = stats.SyncWrites,
                refused = stats.Refused,
                pending = stats.Pending,
                maxPending = stats.MaxPending,
                pendingKb = stats.PendingBytes >> 10,
                maxPendingKb = stats.MaxPendingBytes >> 10,
                maxWriteMs = Math.Round(stats.MaxWriteMs, 2),
                lastWriteMs = Math.Round(stats.LastWriteMs, 2),
                lastError = stats.LastError,
                broken = stats.Broken,
                hold = stats.Hold,
                delayMs = Store.DelayMs,
                failNext = Store.FailNext,
                running = stats.Running,
                stopped = stats.Stopped,
            };
        }

        /// <summary>
        /// Test knobs for the store: each is set only when given, and negative delays or failure
        /// counts become 0. Releasing the hold (false) also hurries the queued writes.
        /// </summary>
        internal static void StoreTest(bool? hold, int? delayMs, int? failNext)
        {
            if (hold.HasValue) Store.Hold = hold.Value;
            if (delayMs.HasValue) Store.DelayMs = Math.Max(0, delayMs.Value);
            if (failNext.HasValue) Store.FailNext = Math.Max(0, failNext.Value);
            if (hold == false) Store.Hurry();
        }

        internal static object PeekStored(string name)
        {
            // Reads the disk only and never flushes, so pending shows whether the file is behind a
            // waiting save.
            Record r = _index != null ? Find(name ?? "") : null;
            if (r == null) return new { known = false };
            string path = DataPath(r.Name);
            bool pending = Store.IsPending(path);
            if (!File.Exists(path)) return new { known = true, pending, onDisk = false };
            byte[] bytes = File.ReadAllBytes(path);
            CharacterData data = CharacterData.FromBytes(bytes);
            // A file without player data reports gold -1 and level 0.
            SaveSummary summary = data.PlayerData != null ? SaveSummary.Inspect(data.PlayerData) : null;
            return new
            {
                known = true,
                pending,
                onDisk = true,
                bytes = bytes.Length,
                name = data.Name,
                playerId = data.PlayerId,
                indexPlayerId = r.PlayerId,
                gold = summary != null ? summary.Gold : -1L,
                level = summary != null ? summary.Level : 0,
                mapBytes = data.MapData?.Length ?? 0,
                written = File.GetLastWriteTimeUtc(path).ToString("o"),
            };
        }

        // ---------------------------------------------------------------------
        // Names
        // ---------------------------------------------------------------------

        public static string NameProblem(string name)
        {
            // The same name rules as creation, without checking whether the name is taken.
            if (string.IsNullOrEmpty(name) || !NameRule.IsMatch(name))
                return "Names are 3-16 letters, no spaces or digits.";
            if (Reserved.Contains(name)) return "That name is reserved.";
            return null;
        }

        // First letter up, the rest down.
        public static string Proper(string name) =>
            string.IsNullOrEmpty(name) ? name : char.ToUpperInvariant(name[0]) + name.Substring(1).ToLowerInvariant();

        // Somebody logged in under this name right now.
        public static bool Playing(string name) =>
            Sessions.Values.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Counts as CreateProblem does; 0 before the index is loaded.
        /// </summary>
        public static int SlotsUsed(string account)
        {
            if (_index == null) return 0;
            return _index.Count(r => r.Account == account && UsesSlot(r));
        }

        // ---------------------------------------------------------------------
        // Transfers and visits between realms
        // ---------------------------------------------------------------------

        internal static CharacterData ExportForTransfer(string name, out TransferRecord record)
        {
            // record carries the index facts the other realm needs; GM status, strikes, gold and
            // the starter kit flag are not exported. Both are null when the character or its data
            // is missing.
            record = null;
            Record r = _index != null ? Find(name) : null;
            if (r == null) return null;
            CharacterData data = LoadData(r.Name);
            if (data == null) return null;
            record = new TransferRecord
            {
                ClassId = r.ClassId, Level = r.Level, Created = r.Created, LastPlayed = r.LastPlayed,
                PlayedSeconds = r.PlayedSeconds, PlayerId = r.PlayerId, AchievementPoints = r.AchievementPoints,
                Kills = r.Kills, Deaths = r.Deaths, BossKills = r.BossKills, DungeonClears = r.DungeonClears,
                Legacy = r.Legacy, LegacyTold = r.LegacyTold,
            };
            return data;
        }

        internal static string ImportFromTransfer(string account, string name, TransferRecord rec, CharacterData data,
            out string stored, out long playerId)
        {
            stored = null;
            playerId = 0;
            // "starting" is a short code for callers, not a player message.
            if (_index == null) return "starting";
            string problem = NameProblem(name);
            if (problem != null) return problem;
            name = Proper(name);
            Record existing = Find(name);
            // The same character arriving again (a repeated move) takes its record back.
            bool same = existing != null && existing.Account == account && existing.PlayerId != 0
                && (existing.PlayerId == rec.PlayerId || existing.Created == rec.Created && existing.ClassId == rec.ClassId);
            if (existing != null && !same) return "That name is taken on this realm.";
            if (!same)
            {
                // A returning character is not counted again, and Legacy arrivals never use a
                // slot.
                if (!rec.Legacy && SlotsUsed(account) >= MaxCharacters)
                    return "This account already has " + MaxCharacters + " characters on this realm (Legacy characters don't count).";
                // The incoming id is kept unless another record here already uses it or it is 0;
                // then a fresh one is made.
                playerId = rec.PlayerId != 0 && ByPlayerId(rec.PlayerId) == null ? rec.PlayerId : Utils.GenerateUID();
            }
            else
                playerId = existing.PlayerId;

            data.Name = name;
            data.PlayerId = playerId;
            // Arriving characters are never GM, whatever the data says.
            data.Gm = false;
            WriteAtomic(DataPath(name), data.ToBytes());

            Record target = existing ?? new Record { Account = account, Name = name };
            target.ClassId = rec.ClassId ?? "";
            target.Level = Math.Max(1, rec.Level);
            target.Created = rec.Created;
            target.LastPlayed = rec.LastPlayed;
            target.PlayedSeconds = rec.PlayedSeconds;
            target.PlayerId = playerId;
            target.AchievementPoints = rec.AchievementPoints;
            target.Kills = rec.Kills;
            target.Deaths = rec.Deaths;
            target.BossKills = rec.BossKills;
            target.DungeonClears = rec.DungeonClears;
            target.Legacy = rec.Legacy;
            target.LegacyChecked = true;
            target.LegacyTold = rec.LegacyTold;
            target.Gm = false;
            // An import starts with no strikes.
            target.Strikes = 0;
            if (existing == null)
            {
                _index.Add(target);
                _byName = null;
            }
            SaveIndex();
            stored = name;
            Plugin.Log.LogInfo(string.Format("Characters: {0} brought {1} (level {2} {3}{4}) from another realm{5}",
                account, name, target.Level, target.ClassId, target.Legacy ? ", Legacy" : "", same ? " (again: same move)" : ""));
            return null;
        }

        internal static bool RemoveTransferred(string name, string account)
        {
            if (_index == null) return false;
            Record r = Find(name);
            if (r == null || r.Account != account) return false;
            string file = DataPath(r.Name);
            // SettleFile drops any waiting save even when writing it fails, so the file moved
            // aside is whatever was last on disk.
            SettleFile(file);
            _index.Remove(r);
            _byName = null;
            SaveIndex();
            if (File.Exists(file))
                File.Move(file, file + ".deleted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") +
                    "-" + Regex.Replace(account, @"[^0-9A-Za-z_]", "_"));
            ValheimMMO.Social.FriendsServer.Forget(r.Name);
            ValheimMMO.Pets.PetServer.ForgetCharacter(r.Name);
            ValheimMMO.Mounts.MountServer.ForgetCharacter(r.Name);
            Sailing.SailingServer.ForgetCharacter(r.Name);
            ReputationServer.Forget(r.Name);
            ValheimMMO.Social.ChatServer.Forget(r.Name);
            Plugin.Log.LogInfo("Characters: " + r.Name + " (" + account + ") moved to another realm and left this one");
            return true;
        }

        // A visiting character is indexed in memory only; it is never written to index.json.
        internal static string AddVisitor(string account, string name, string visitId, TransferRecord rec, long playerId)
        {
            // Adding the same visitor again with the same visit id is a no-op that returns null.
            // Nothing is written, since visitors never reach index.json.
            if (_index == null) return "starting";
            Record existing = Find(name);
            if (existing != null && existing.VisitId != visitId) return "That name is taken on this realm.";
            if (existing != null) return null;
            _index.Add(new Record
            {
                Account = account, Name = name, ClassId = rec.ClassId ?? "", Level = Math.Max(1, rec.Level),
                Created = rec.Created, LastPlayed = rec.LastPlayed, PlayedSeconds = rec.PlayedSeconds,
                PlayerId = playerId, AchievementPoints = rec.AchievementPoints, Kills = rec.Kills,
                Deaths = rec.Deaths, BossKills = rec.BossKills, DungeonClears = rec.DungeonClears,
                Legacy = rec.Legacy, LegacyChecked = true, LegacyTold = true, VisitId = visitId,
            });
            _byName = null;
            return null;
        }

        internal static void RemoveVisitor(string name, string visitId)
        {
            if (_index == null) return;
            // Only the record with this visit id and name goes, so a realm character of the same
            // name is never removed.
            if (_index.RemoveAll(r => r.VisitId == visitId && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)) > 0)
                _byName = null;
        }

        /// <summary>
        /// 0, the default long, when nobody plays the name.
        /// </summary>
        public static long PeerOfCharacter(string name) =>
            Sessions.Where(kv => string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).FirstOrDefault();

        public static bool IsVisitorPeer(long peerUid)
        {
            Session s;
            // False for peers without a session.
            return Sessions.TryGetValue(peerUid, out s) && ByName(s.Name)?.VisitId != null;
        }

        public static bool IsVisitorName(string name) => ByName(name)?.VisitId != null;

        internal static CharacterData StoredData(string name)
        {
            // Goes through LoadData, so a waiting save is flushed or read from memory.
            if (_index == null || Find(name) == null) return null;
            return LoadData(Find(name).Name);
        }

        // When the character's last good save was stored (unix seconds), 0 if not this run.
        internal static long GoodSaveAt(string name)
        {
            long at;
            return name != null && SavedAt.TryGetValue(name, out at) ? at : 0;
        }

        /// <summary>
        /// Kept in memory only, so GoodSaveAt answers 0 for saves from before this run.
        /// </summary>
        static void Saved(string name)
        {
            if (name != null) SavedAt[name] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// DataPath puts a visitor's data with its visit and everyone else's under the characters
        /// folder.
        /// </summary>
        internal static void WriteVisitorData(string name, CharacterData data)
        {
            WriteAtomic(DataPath(name), data.ToBytes());
        }

        /// <summary>
        /// Unlike Save, this writes the file at once and the index through SaveIndex at once. The
        /// map is taken from the stored file when the checkpoint has none or keepMap is set, and
        /// played time is clamped to 0 to 3600 seconds.
        /// </summary>
        internal static void StoreVisitCheckpoint(string name, CharacterData data, SaveSummary now, long playedSeconds, bool keepMap)
        {
            Record r = Find(name);
            if (r == null) return;
            CharacterData stored = LoadData(r.Name);
            data.Name = r.Name;
            data.PlayerId = stored != null ? stored.PlayerId : r.PlayerId;
            data.Gm = r.Gm;
            if (data.MapData == null || keepMap) data.MapData = stored?.MapData;
            WriteAtomic(DataPath(r.Name), data.ToBytes());
            Saved(r.Name);
            r.Level = now.Level;
            r.AchievementPoints = now.AchievementPoints;
            r.Kills = now.Kills;
            r.Deaths = now.Deaths;
            r.BossKills = now.BossKills;
            r.DungeonClears = now.DungeonClears;
            r.PlayedSeconds += Math.Max(0L, Math.Min(playedSeconds, 3600L));
            if (!string.IsNullOrEmpty(now.ClassId)) r.ClassId = now.ClassId;
            r.LastPlayed = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            SaveIndex();
        }

        /// <summary>
        /// Does nothing for an unknown character or one without data; otherwise rewrites the whole
        /// file with the logout point set.
        /// </summary>
        internal static void SetLogoutPoint(string name, Vector3 at)
        {
            Record r = Find(name);
            CharacterData data = r != null ? LoadData(r.Name) : null;
            if (data == null) return;
            data.HaveLogout = true;
            data.Logout = at;
            WriteAtomic(DataPath(r.Name), data.ToBytes());
        }

        /// <summary>
        /// Adds a strike without the kick Refuse applies at three.
        /// </summary>
        internal static void Strike(string name)
        {
            Record r = Find(name);
            if (r == null) return;
            r.Strikes++;
            SaveIndex();
        }

        /// <summary>
        /// Peer 0 is refused here, so this never becomes a broadcast.
        /// </summary>
        internal static void RequestSaveFrom(long peer)
        {
            if (ZRoutedRpc.instance != null && peer != 0)
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, SaveNowRpc);
        }

        /// <summary>
        /// Empty before the index is loaded.
        /// </summary>
        internal static List<Record> Visitors() =>
            _index?.Where(r => r.VisitId != null).ToList() ?? new List<Record>();

        /// <summary>
        /// ASCII letters only, 3 to 16 of them.
        /// </summary>
        static readonly Regex NameRule = new Regex("^[A-Za-z]{3,16}$");

        // Names nobody may use.
        static readonly HashSet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "admin", "administrator", "server", "system", "moderator", "gamemaster", "valheim", "odin" };

        // Players in the world, by peer uid: anti-cheat state.
        static readonly Dictionary<long, Session> Sessions = new Dictionary<long, Session>();

        /// <summary>
        /// Found by name through HarmonyLib; if it is null, every InternalKick?.Invoke in this
        /// class does nothing.
        /// </summary>
        static readonly MethodInfo InternalKick =
            AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) });

        // Accounts whose list request is answered with another account's characters.
        public static readonly Dictionary<string, string> TestListAs = new Dictionary<string, string>();

        /// <summary>
        /// UTF-8 without a byte order mark, used for index.json.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// Given PrepareJob to merge maps and WriteFile to write, so queued and direct writes share
        /// the same code.
        /// </summary>
        static readonly SaveQueue Store = new SaveQueue("CharacterStore", PrepareJob, WriteFile);

        /// <summary>
        /// Case-insensitive, like Find.
        /// </summary>
        static readonly Dictionary<string, long> SavedAt =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serialized to index.json by Newtonsoft; fields marked JsonIgnore never reach the file.
        /// </summary>
        public class Record
        {
            public string Account;
            public string Name;
            public string ClassId = "";
            public int Level = 1;
            /// <summary>
            /// Unix seconds, compared against LegacyCutoff.
            /// </summary>
            public long Created;
            public long LastPlayed;
            /// <summary>
            /// Refused saves and Strike add to it; it is persisted, so it survives logouts.
            /// </summary>
            public int Strikes;
            /// <summary>
            /// 0 means not yet known; Load fills it from the data file.
            /// </summary>
            public long PlayerId;
            public int AchievementPoints;
            public int Kills;
            public int Deaths;
            public int BossKills;
            public int DungeonClears;
            /// <summary>
            /// Grows by at most 600 seconds per accepted save and 3600 per visit checkpoint.
            /// </summary>
            public long PlayedSeconds;
            /// <summary>
            /// A copy of the last accepted save's gold, kept for listing without reading the file.
            /// </summary>
            public long Gold;
            public bool Gm;
            public bool Legacy;
            /// <summary>
            /// Once true, DecideLegacy leaves the record alone.
            /// </summary>
            public bool LegacyChecked;
            public bool LegacyTold;
            /// <summary>
            /// Set at creation and by KitHandedOut; Police passes it to StarterKitNet.Due.
            /// </summary>
            public bool StarterKit;
            public string LastVersion = "";

            // Set for a character visiting from another realm.
            [JsonIgnore]
            public string VisitId;

            [JsonIgnore]
            public bool Visitor => VisitId != null;
        }

        /// <summary>
        /// One per connection that has selected a character; it holds the check state of its saves.
        /// </summary>
        class Session
        {
            public string Account;
            public string Name;
            /// <summary>
            /// Time.time of the last accepted save; Save measures elapsed time from it.
            /// </summary>
            public float LastSave;
            /// <summary>
            /// The summary of the last save the server accepted: the baseline each new save is
            /// checked and compared against.
            /// </summary>
            public SaveSummary LastGood;
            /// <summary>
            /// Set by Police once the peer has a character object in the world.
            /// </summary>
            public bool Spawned;
            public bool Gm;
            /// <summary>
            /// Set by TrustNextSave and cleared by the next accepted save.
            /// </summary>
            public bool Trusted;
            /// <summary>
            /// Gold and item counts the server handed out, which later saves may show without
            /// counting as cheating; used up by accepted saves and zeroed when CreditUntil passes.
            /// </summary>
            public long CreditGold;
            public int CreditRare;
            public int CreditEpic;
            public float CreditUntil;
            /// <summary>
            /// Set by SaveBucket.For at Select; refilled before each check and committed only on
            /// accepted saves.
            /// </summary>
            public SaveBucket Bucket;
            public int EscrowIncidents;
        }

        /// <summary>
        /// The record facts that travel with a character between realms, filled by
        /// ExportForTransfer and read by ImportFromTransfer and AddVisitor.
        /// </summary>
        public class TransferRecord
        {
            public string ClassId = "";
            public int Level = 1;
            public long Created;
            public long LastPlayed;
            public long PlayedSeconds;
            public long PlayerId;
            public int AchievementPoints;
            public int Kills;
            public int Deaths;
            public int BossKills;
            public int DungeonClears;
            public bool Legacy;
            public bool LegacyTold;
        }
    }
}
