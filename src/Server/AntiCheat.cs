/*
 * Runs the realm's anti-cheat on both sides of the connection: the server challenges each ready
 * peer with a random nonce, and the client builds a signed answer listing its file hashes, hook
 * owners, debugger and tool findings and config hashes. Whitelist state loads lazily on the first
 * server tick; the admin methods refuse to work until it exists, and ServerTick drops all
 * per-session state once the network object is gone. ServerTick runs once a second and drives
 * challenges, timeouts, rechecks, movement sampling and the detector housekeeping. Harmony patches
 * on routed RPCs, ZDO data, character damage and death, teleports and piece creation feed the
 * damage, ability, ownership, boss, farming and build checks. Every detector keeps per-peer
 * dictionaries keyed by the network uid, and ServerTick clears them when the peer leaves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Automation;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using ValheimMMO.Currency;
using ValheimMMO.Loot;
using ValheimMMO.Mounts;
using ValheimMMO.Core;
using ValheimMMO.QuickWins;
using ValheimMMO.Map;
using ValheimMMO.Progression;
using ValheimMMO.Quests;
using ValheimMMO.Sailing;
using ValheimMMO.World;

namespace ValheimMMO.Server
{
    /// <summary>
    /// Anti-cheat: the server asks every connected player's game to list the files it runs and the owners of code hooks that
    /// have no file. The allowlist is kept in config/ValheimMMO/anticheat_whitelist.json on the realm host. An unknown file,
    /// an attached debugger, a running cheat tool or an answer that does not match its own contents gets the player kicked.
    /// Each client answers again on a random 4-8 minute timer for the whole session.
    ///
    /// Besides that the server watches movement (speed, teleports, hovering, running on foot), damage, ability pace, the
    /// ownership of chests, wards and bosses, boss health, farming patterns, skill growth, server-set config, the wand
    /// shot rate and how far from the builder pieces are placed.
    /// </summary>
    [HarmonyPatch]
    public static class AntiCheat
    {
        /// <summary>
        /// RPC names are registered and invoked by string on both client and server, so the two
        /// sides must use the same constants or challenges and answers never reach their handlers.
        /// </summary>
        public const string ChallengeRpc = "ValheimMMO_ACChallenge";
        public const string ReportRpc = "ValheimMMO_ACReport";
        public const string TeleportRpc = "ValheimMMO_ACTeleport";
        /// <summary>
        /// Seconds a client has to answer a challenge before ServerTick reports and kicks it; the
        /// recheck bounds give a random 240 to 480 second gap between verifications.
        /// </summary>
        private const float AnswerTimeout = 30f;
        private const float RecheckMin = 240f;
        private const float RecheckMax = 480f;
        /// <summary>
        /// Used as a prefix and matched with StartsWith when the report is summarised, so a failure
        /// whose problems all start with it is graded as a game update rather than tampering; keep
        /// it a fixed prefix.
        /// </summary>
        private const string GameUpdateProblem = "this Valheim version isn't approved on the realm yet (a new Valheim update?): ";

        /// <summary>
        /// Null until LoadWhitelist runs on the first server tick; ServerTick sets it back to null
        /// when the network object disappears, so the next world reloads the file from disk.
        /// </summary>
        private static Whitelist _list;
        private static string _dir;
        /// <summary>
        /// The routed-RPC instance the server handlers were registered on, compared by reference so
        /// a new session's instance gets them registered again exactly once.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static ZRoutedRpc _clientRegisteredOn;
        /// <summary>
        /// Time.time before which ServerTick returns early; it throttles the per-peer work to one
        /// pass a second.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Real time of the previous tick and the end of the current hitch window; while real time
        /// is before _hitchUntil, movement steps are judged with the hitch allowance.
        /// </summary>
        private static double _lastTickReal;
        private static double _hitchUntil;
        /// <summary>
        /// Cap on unapproved entries kept for the admin console; NotePending evicts the least
        /// recently seen entry once it is reached.
        /// </summary>
        private const int MaxPending = 200;
        // Files or owners reported by clients and not approved yet. Kept in memory only, so the admin console can read and
        // approve them; the oldest is dropped once MaxPending are waiting.
        private static readonly Dictionary<string, PendingFile> PendingFiles = new Dictionary<string, PendingFile>();

        /// <summary>
        /// Only lowercase hex matches, which is why AdminApprove lowercases the key before testing
        /// it; Hash produces lowercase output to match.
        /// </summary>
        private static readonly Regex Sha256Hex = new Regex("^[0-9a-f]{64}$");
        /// <summary>
        /// Patch owner ids: one to 128 letters, digits, underscores, dots or hyphens.
        /// </summary>
        private static readonly Regex OwnerId = new Regex("^[A-Za-z0-9_.\\-]{1,128}$");
        /// <summary>
        /// Lowercase fragments tested as substrings of each lowercased process name, so a fragment
        /// matches anywhere in the name, not only a whole name.
        /// </summary>
        private static readonly string[] CheatTools = { "cheatengine", "cheat engine", "artmoney", "x64dbg", "x32dbg", "ollydbg", "dnspy", "megadumper", "extremeinjector", "wemod", "gameguardian", "scanmem", "gameconqueror", "cheat-engine" };
        /// <summary>
        /// Outstanding challenge per peer uid; an entry exists only between sending a nonce and
        /// receiving or timing out its answer, and RPC_Report ignores answers from peers without
        /// one.
        /// </summary>
        private static readonly Dictionary<long, Pending> Challenges = new Dictionary<long, Pending>();
        /// <summary>
        /// Presence means the peer passed its last check and gets movement checks; the value is the
        /// Time.time at which ServerTick removes it and issues a fresh challenge.
        /// </summary>
        private static readonly Dictionary<long, float> Verified = new Dictionary<long, float>();
        /// <summary>
        /// Last sampled body position, written at the end of CheckMovement and also used by
        /// JudgeHit as a second point for the melee reach distance.
        /// </summary>
        private static readonly Dictionary<long, Vector3> LastPos = new Dictionary<long, Vector3>();
        /// <summary>
        /// Time.time of the first movement sample for a peer; AcJoin.Joining uses it to treat steps
        /// made while a player is still arriving as a new body.
        /// </summary>
        private static readonly Dictionary<long, float> FirstLook = new Dictionary<long, float>();
        /// <summary>
        /// Ghost flag from the previous sample, so the step that leaves ghost form is exempt as
        /// well as the steps during it.
        /// </summary>
        private static readonly Dictionary<long, bool> LastGhost = new Dictionary<long, bool>();

        // Test hooks (driven through the test bridge).
        public static bool? TestLearn;
        /// <summary>
        /// When set, these override the whitelist's AllowTestBridge in RPC_Report; null falls back
        /// to the stored rule.
        /// </summary>
        public static bool? TestAllowBridge;
        public static string TestFakeTool;
        /// <summary>
        /// Hashes listed here are treated as unapproved even when on the whitelist, and learn mode
        /// will not add them.
        /// </summary>
        public static readonly HashSet<string> TestRevoked = new HashSet<string>();

        /// <summary>
        /// Inserts or refreshes an unapproved entry. A new key first evicts the entry with the
        /// smallest LastSeen when MaxPending are held, so with 200 waiting the 201st distinct
        /// report replaces the stalest one. Count starts at zero and the increment below makes a
        /// new entry one.
        /// </summary>
        private static void NotePending(string key, string what, string player, string account)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (!PendingFiles.TryGetValue(key, out var p))
            {
                if (PendingFiles.Count >= MaxPending)
                {
                    // Sorting the whole map is linear-log in at most MaxPending entries and only
                    // happens on inserting a new key at capacity.
                    string oldest = PendingFiles.OrderBy(kv => kv.Value.LastSeen).First().Key;
                    PendingFiles.Remove(oldest);
                }
                PendingFiles[key] = p = new PendingFile { Hash = key, What = what, FirstSeen = now };
            }
            // Player and account are overwritten by the most recent reporter, so the console shows
            // who sent it last, while FirstSeen keeps the first report's time.
            p.Player = player; p.Account = account; p.LastSeen = now; p.Count++;
        }

        // Whether the server has loaded its whitelist (it does at the first tick).
        public static bool AdminLoaded => _list != null;

        // Everything the AntiCheat admin tab shows, in one packet: the rules and the approved files and owners.
        public static object AdminState()
        {
            // Built as an anonymous object so the admin channel can serialise it as one packet;
            // approved files are ordered by their description and pending entries by most recent
            // first.
            return new
            {
                loaded = _list != null,
                learn = _list?.Learn,
                allowTestBridge = _list?.AllowTestBridge,
                test = new { learn = TestLearn, allowBridge = TestAllowBridge, revoked = TestRevoked.Count },
                approvedFiles = _list == null ? new object[0] : _list.Files.OrderBy(kv => kv.Value).Select(kv => new { key = kv.Key, what = kv.Value } as object).ToArray(),
                approvedOwners = _list == null ? new string[0] : _list.PatchOwners.OrderBy(o => o).ToArray(),
                pending = PendingFiles.Values.OrderByDescending(p => p.LastSeen)
                    .Select(p => new { key = p.Hash, what = p.What, player = p.Player, account = p.Account,
                                       first = p.FirstSeen, last = p.LastSeen, count = p.Count }).ToArray(),
            };
        }

        /// <summary>
        /// Guard for the admin methods that change _list; without it they would fail with a null
        /// reference before any world has ticked.
        /// </summary>
        private static void RequireLoaded()
        {
            if (_list == null) throw new InvalidOperationException("the anti-cheat has not loaded its whitelist yet (no world running)");
        }

        /// <summary>Change the rules behind the whitelist: "learn" approves what clients report in their answers (with
        /// LearnFromAdminsOnly, only what admins' clients report), "allowTestBridge" lets a client with the test bridge on verify.</summary>
        public static object AdminSetRules(bool? learn, bool? allowTestBridge)
        {
            RequireLoaded();
            // Snapshot taken before any change so the caller sees the old and new rules side by
            // side.
            var was = new { learn = _list.Learn, allowTestBridge = _list.AllowTestBridge };
            if (learn.HasValue) _list.Learn = learn.Value;
            if (allowTestBridge.HasValue) _list.AllowTestBridge = allowTestBridge.Value;
            // Saved even when both arguments are null, which rewrites the file unchanged.
            SaveWhitelist();
            Plugin.Log.LogInfo("Anti-cheat (admin): learn " + _list.Learn + ", allow test bridge " + _list.AllowTestBridge);
            if (was.allowTestBridge && !_list.AllowTestBridge) Recheck(); // tightening: everyone answers again
            return new { was, now = new { learn = _list.Learn, allowTestBridge = _list.AllowTestBridge } };
        }

        /// <summary>Approve a file (by SHA-256) or a patch owner. It counts from each player's next verification.</summary>
        public static object AdminApprove(string key, string what)
        {
            // Keys prefixed with "owner:" name a patch owner; anything else must be a SHA-256 hex
            // string.
            RequireLoaded();
            key = (key ?? "").Trim();
            what = Clean(what, 200);
            if (key.StartsWith("owner:"))
            {
                // Six is the length of the "owner:" prefix, so the owner id is everything after
                // it.
                string owner = key.Substring(6);
                if (!OwnerId.IsMatch(owner)) throw new ArgumentException("bad patch owner id");
                _list.PatchOwners.Add(owner);
            }
            else
            {
                key = key.ToLowerInvariant();
                if (!Sha256Hex.IsMatch(key)) throw new ArgumentException("hash must be 64 hex characters (SHA-256)");
                // With no description given, the one the client reported in its answer is reused,
                // so approving straight from the pending list keeps a readable name.
                if (what.Length == 0 && PendingFiles.TryGetValue(key, out var pf)) what = pf.What;
                // An empty description becomes "file"; every admin approval carries the suffix so
                // learned, admin and server entries can be told apart in the JSON.
                _list.Files[key] = (what.Length > 0 ? what : "file") + " (approved by admin)";
            }
            // Owner keys keep their "owner:" prefix here, which matches how RPC_Report names owner
            // entries in the pending list.
            PendingFiles.Remove(key);
            SaveWhitelist();
            Plugin.Log.LogInfo("Anti-cheat (admin): approved " + key);
            return new { approved = key };
        }

        /// <summary>Revoke an approved file or owner. Applies to everyone at their next verification; kicked players can rejoin
        /// and will be refused (the whitelist is checked at every connect).</summary>
        public static object AdminRevoke(string key)
        {
            // Revocation saves the list and forces every player to answer again, so a file that is
            // still in use shows up in pending and gets its player kicked.
            RequireLoaded();
            key = (key ?? "").Trim();
            bool removed;
            if (key.StartsWith("owner:"))
            {
                string owner = key.Substring(6);
                // This mod's own patch owner is re-added by LoadWhitelist at every load, and the
                // answers of all players carry it.
                if (owner == "com.dalromex.valheimmmo") throw new ArgumentException("this mod's own patches can't be revoked");
                removed = _list.PatchOwners.Remove(owner);
            }
            else
            {
                key = key.ToLowerInvariant();
                // Entries tagged as the server's copy are written by LoadWhitelist from the
                // server's own plugin files and would return at the next load.
                if (_list.Files.TryGetValue(key, out var f) && f.Contains("(server's copy)"))
                    throw new ArgumentException("the server's own ValheimMMO / Jotunn build is always approved");
                removed = _list.Files.Remove(key);
            }
            // Nothing is saved or rechecked when the key was not on the list.
            if (!removed) throw new ArgumentException("not on the whitelist");
            SaveWhitelist();
            Recheck(); // everyone re-answers; offending files are reported again and so land back in pending
            Plugin.Log.LogInfo("Anti-cheat (admin): revoked " + key);
            return new { revoked = key };
        }

        /// <summary>Drop a pending entry without approving it (it can be reported again later).</summary>
        public static object AdminDismissPending(string key)
        {
            // Tries the lowercased key first, which matches file hashes, then the key as typed,
            // which finds owner entries whose id has capitals.
            return new { dismissed = PendingFiles.Remove((key ?? "").Trim().ToLowerInvariant()) || PendingFiles.Remove((key ?? "").Trim()) };
        }

        /// <summary>The last lines of config/ValheimMMO/anticheat.log (every anti-cheat decision the server makes).</summary>
        public static string[] AdminLogTail(int lines)
        {
            // Returns at most the requested number of lines, read from the log that Report appends
            // to.
            string path = Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "anticheat.log");
            if (!File.Exists(path)) return new string[0];
            // Clamps the request to 1 through 2000 lines; zero or a negative count still returns
            // one line.
            lines = Math.Max(1, Math.Min(lines, 2000));
            // Shared read: the server keeps the file open to append, so FileShare.Read on our side would fail with "being used by
            // another process". The shares must be declared, and .NET's default FileShare.Read does not allow writers.
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                             FileShare.ReadWrite | FileShare.Delete))
            {
                // Only the end is read: the log keeps growing for as long as the server runs and this runs on the game thread.
                long from = Math.Min(file.Length, 512 * 1024);
                // Seeks back from the end by at most 512 KiB, so a log smaller than that is read
                // whole and a larger one only from its tail.
                file.Seek(-from, SeekOrigin.End);
                byte[] bytes = new byte[from];
                int got = 0;
                // Read may return fewer bytes than asked for, so it loops until the buffer is full
                // or the stream reports no more data.
                while (got < from) { int r = file.Read(bytes, got, (int)from - got); if (r <= 0) break; got += r; }
                // Splitting on newline and trimming carriage returns handles both line endings,
                // since Report writes Environment.NewLine; empty lines are dropped.
                var all = Encoding.UTF8.GetString(bytes, 0, got)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.TrimEnd('\r')).ToArray();
                if (from < file.Length && all.Length > 0) all = all.Skip(1).ToArray(); // the first line is probably cut in the middle
                // Keeps the last lines; for example with 10 lines read and 3 requested it skips
                // the first 7.
                return all.Skip(Math.Max(0, all.Length - lines)).ToArray();
            }
        }

        /// <summary>
        /// Strips control characters, trims, then cuts to max characters; for example a
        /// 250-character name with a tab becomes its first 200 non-control characters.
        /// </summary>
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder();
            foreach (char c in s) if (!char.IsControl(c)) b.Append(c);
            string clean = b.ToString().Trim();
            return clean.Length <= max ? clean : clean.Substring(0, max);
        }

        /// <summary>Moves the server makes itself (a respawn, the end of a flight) would read as a jump to the speed check.
        /// ExpectJump lets this player's steps through for the next 20 seconds.</summary>
        private static readonly Dictionary<long, float> JumpUntil = new Dictionary<long, float>();

        // Flights: the player is carried along a route the server knows. While the flight lasts, the player must stay within
        // FlightCorridor of one of its legs; leaving it is reported once and ends the flight.
        private static readonly Dictionary<long, Flight> Flights = new Dictionary<long, Flight>();
        /// <summary>How far off a leg the player may read, in metres.</summary>
        public const float FlightCorridor = 250f;

        /// <summary>Teleport announcements: a step that lands within AnnounceRadius of an announced place during the next
        /// AnnounceSeconds is not counted as a jump.</summary>
        public const float AnnounceSeconds = 30f;
        /// <summary>
        /// AnnounceRadius is how close the landing step must be to the announced place, in metres.
        /// </summary>
        public const float AnnounceRadius  = 80f;
        public const float AnnounceWindow  = 300f;      // unannounced steps this long or longer are not reported as jumps
        public const int   AnnounceMax     = 16;        // announcements allowed per five minutes (AcAnnounceLog)
        /// <summary>
        /// One announcement per peer; a new accepted announcement replaces the previous one.
        /// </summary>
        private static readonly Dictionary<long, Announced> Announcements = new Dictionary<long, Announced>();
        /// <summary>
        /// Per-peer rate log behind TeleportAnnounce; AcAnnounceLog decides whether a new
        /// destination fits in the five-minute budget.
        /// </summary>
        private static readonly Dictionary<long, AcAnnounceLog> AnnounceLogs = new Dictionary<long, AcAnnounceLog>();
        // Last character seen for each peer. A step onto a new body (a respawn) is not gameplay speed and is not reported.
        private static readonly Dictionary<long, ZDOID> LastChar = new Dictionary<long, ZDOID>();
        /// <summary>
        /// Per-peer clock that turns successive positions into a distance and elapsed real time for
        /// the jump check.
        /// </summary>
        private static readonly Dictionary<long, AcMoveClock> MoveClocks = new Dictionary<long, AcMoveClock>();

        /// <summary>
        /// Counters for the admin view: announcements that excused a jump, and announcements
        /// refused by the rate limit.
        /// </summary>
        public static int AnnouncedJumps;
        public static int AnnounceRefused;

        /// <summary>
        /// Overwrites any earlier grant, so the window always ends 20 seconds after the latest
        /// call.
        /// </summary>
        public static void ExpectJump(long peerUid)
        {
            JumpUntil[peerUid] = Time.time + 20f;
        }

        /// <summary>
        /// Records an announced teleport destination if the peer's rate log accepts it. A refused
        /// announcement leaves the previous one in place and returns false; the log's report flag
        /// decides whether that refusal is also written to the anti-cheat log.
        /// </summary>
        public static bool TeleportAnnounce(long peerUid, Vector3 dest, string peerName = null, string account = null)
        {
            if (!AnnounceLogs.TryGetValue(peerUid, out var log)) AnnounceLogs[peerUid] = log = new AcAnnounceLog();
            if (!log.TryAdd(Time.time, dest.x, dest.z, out bool report))
            {
                AnnounceRefused++;
                if (report)
                    Report(account, peerName ?? "?", string.Format("announced more than {0} teleports in {1:0} minutes (repeats of one place count a quarter)", AnnounceMax, 5f), true);
                return false;
            }
            // Accepted announcements are valid for AnnounceSeconds; TakeAnnounced consumes them.
            Announcements[peerUid] = new Announced { Dest = dest, Until = Time.time + AnnounceSeconds };
            return true;
        }

        /// <summary>
        /// Handler for the client's teleport notice; senders that are not connected peers and
        /// positions with NaN on the ground plane are ignored.
        /// </summary>
        private static void RPC_Teleport(long sender, Vector3 dest)
        {
            ZNetPeer peer = ZNet.instance?.GetPeer(sender);
            if (peer == null || float.IsNaN(dest.x) || float.IsNaN(dest.z)) return;
            // The socket's host name serves as the account label in reports.
            TeleportAnnounce(sender, dest, peer.m_playerName, peer.m_socket?.GetHostName());
        }

        /// <summary>
        /// Consumes the peer's announcement when a jump lands near it. An expired announcement is
        /// removed; one that does not match the landing spot is kept for a later step.
        /// </summary>
        private static bool TakeAnnounced(long peerUid, Vector3 pos)
        {
            if (!Announcements.TryGetValue(peerUid, out var announced)) return false;
            if (Time.time > announced.Until)
            {
                Announcements.Remove(peerUid);
                return false;
            }
            if (Utils.DistanceXZ(pos, announced.Dest) > AnnounceRadius) return false;
            // After a match the window is set to three seconds from now, so the samples right
            // after landing still pass while the same announcement can't excuse a jump much later.
            announced.Until = Time.time + 3f;
            AnnouncedJumps++;
            return true;
        }

        /// <summary>
        /// Runs after a successful teleport of the local player: a host announces for its own uid
        /// directly, while a client sends the destination to the server peer.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TeleportTo")]
        [HarmonyPostfix]
        private static void Player_TeleportTo(Player __instance, Vector3 pos, bool __result)
        {
            // Failed teleports, other characters and teleports before the network is up send
            // nothing.
            if (!__result || __instance != Player.m_localPlayer || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (ZNet.instance.IsServer())
            {
                TeleportAnnounce(ZNet.GetUID(), pos, null, null);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer()?.m_uid ?? 0L, TeleportRpc, pos);
        }

        /// <summary>
        /// Starts or replaces the peer's flight. The path list is stored as passed in; ferry
        /// flights are the ones OnFerryRoute accepts.
        /// </summary>
        public static void ExpectFlight(long peerUid, List<Vector3> path, float seconds, bool ferry = false)
        {
            Flights[peerUid] = new Flight { Path = path, Until = Time.time + seconds, Ferry = ferry };
        }

        /// <summary>
        /// True while an unexpired ferry flight has any leg within corridor metres of pos on the
        /// ground plane.
        /// </summary>
        public static bool OnFerryRoute(long peerUid, Vector3 pos, float corridor)
        {
            if (!Flights.TryGetValue(peerUid, out var flight) || !flight.Ferry || Time.time > flight.Until) return false;
            for (int i = 0; i < flight.Path.Count; i++)
            {
                // The last index pairs with itself, so the final point is tested as a zero-length
                // leg and a one-point path still works.
                if (DistanceToSegmentXZ(pos, flight.Path[i], flight.Path[Mathf.Min(i + 1, flight.Path.Count - 1)]) <= corridor) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Flying, this leaves an expired flight in place and only reports it as over.
        /// </summary>
        public static bool OnFlight(long peerUid)
        {
            return Flights.TryGetValue(peerUid, out var flight) && Time.time <= flight.Until;
        }

        /// <summary>
        /// Grants the 20-second jump window only when a flight was actually removed, covering the
        /// drop at the end of the route.
        /// </summary>
        public static void EndFlight(long peerUid)
        {
            if (Flights.Remove(peerUid)) ExpectJump(peerUid);
        }

        /// <summary>
        /// The seconds left may be negative for flights that expired but have not been removed by
        /// Flying yet.
        /// </summary>
        public static object FlightsState()
        {
            return Flights.Select(kv => new { peer = kv.Key, left = kv.Value.Until - Time.time, legs = kv.Value.Path.Count, reported = kv.Value.Reported }).ToArray();
        }

        /// <summary>
        /// True while the peer is within FlightCorridor of the nearest leg of an unexpired flight.
        /// An expired flight is removed and gives false; leaving the corridor writes one report
        /// with the distance and ends the flight, so later steps are judged normally.
        /// </summary>
        private static bool Flying(ZNetPeer peer, Vector3 pos)
        {
            if (!Flights.TryGetValue(peer.m_uid, out var flight)) return false;
            if (Time.time > flight.Until)
            {
                Flights.Remove(peer.m_uid);
                return false;
            }
            float off = float.MaxValue;
            for (int i = 0; i < flight.Path.Count; i++)
            {
                Vector3 from = flight.Path[i];
                Vector3 to = flight.Path[Mathf.Min(i + 1, flight.Path.Count - 1)];
                off = Mathf.Min(off, DistanceToSegmentXZ(pos, from, to));
            }
            if (off <= FlightCorridor) return true;
            if (!flight.Reported)
                Report(peer.m_socket?.GetHostName(), peer.m_playerName, string.Format("left the Valkyrie's route by {0:0} m", off), true);
            flight.Reported = true;
            Flights.Remove(peer.m_uid);
            return false;
        }

        /// <summary>
        /// Distance on the ground plane from p to segment ab. The projection parameter is clamped
        /// to 0..1; for a = (0, 0), b = (10, 0), p = (5, 3) it gives t = 0.5 and 3 m, and for p =
        /// (15, 4) t clamps to 1 and gives sqrt(25 + 16) = 6.4 m. Segments shorter than 0.1 m are
        /// treated as the point a.
        /// </summary>
        private static float DistanceToSegmentXZ(Vector3 p, Vector3 a, Vector3 b)
        {
            var seg = new Vector2(b.x - a.x, b.z - a.z);
            var rel = new Vector2(p.x - a.x, p.z - a.z);
            float t = seg.sqrMagnitude < 0.01f ? 0f : Mathf.Clamp01(Vector2.Dot(rel, seg) / seg.sqrMagnitude);
            return (rel - seg * t).magnitude;
        }

        /// <summary>
        /// Server loop, called every frame: registers the handlers, loads the whitelist, then once
        /// a second cleans up departed peers, runs movement checks for verified peers, issues or
        /// times out challenges and runs the detector housekeeping.
        /// </summary>
        public static void ServerTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                // Only when the network object is gone entirely is the per-session state dropped;
                // on a client or before routed RPCs exist the tick just returns.
                if (ZNet.instance == null)
                {
                    _list = null;
                    _registeredOn = null;
                    Challenges.Clear();
                    Verified.Clear();
                    LastPos.Clear();
                    FirstLook.Clear();
                    LastGhost.Clear();
                    Announcements.Clear();
                    AnnounceLogs.Clear();
                    LastChar.Clear();
                    MoveClocks.Clear();
                }
                return;
            }
            // Registration follows the routed-RPC instance by reference, so a new session's
            // instance gets both handlers once.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReportRpc, RPC_Report);
                _registeredOn.Register<Vector3>(TeleportRpc, RPC_Teleport);
            }
            // If the file is unreadable LoadWhitelist throws; _list stays null, so the load is
            // retried and throws again on every call until the file is fixed.
            if (_list == null) LoadWhitelist();
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            // A real-time gap between ticks that AcMove judges a hitch opens a window of
            // AcMove.HitchAfter seconds in which movement steps get the hitch allowance.
            double real = Time.realtimeSinceStartupAsDouble;
            if (_lastTickReal > 0d && AcMove.Hitched(real, _lastTickReal)) _hitchUntil = real + AcMove.HitchAfter;
            _lastTickReal = real;

            // Only peers that finished connecting are challenged or checked.
            List<ZNetPeer> peers = ZNet.instance.GetPeers().Where(p => p.IsReady()).ToList();
            // Finds uids that are verified or challenged but no longer among the ready peers and
            // drops them from every per-peer map, including the detectors' maps via ForgetDetect.
            foreach (long gone in Verified.Keys.Concat(Challenges.Keys).Where(uid => peers.All(p => p.m_uid != uid)).ToList())
            {
                Verified.Remove(gone);
                Challenges.Remove(gone);
                LastPos.Remove(gone);
                FirstLook.Remove(gone);
                LastGhost.Remove(gone);
                Announcements.Remove(gone);
                AnnounceLogs.Remove(gone);
                LastChar.Remove(gone);
                MoveClocks.Remove(gone);
                Flights.Remove(gone);
                ForgetDetect(gone);
            }
            foreach (ZNetPeer peer in peers)
            {
                // Verified peers get their movement checked each pass; once their recheck time
                // arrives they drop out of Verified and fall through to a new challenge below.
                if (Verified.TryGetValue(peer.m_uid, out float recheckAt))
                {
                    CheckMovement(peer);
                    if (Time.time < recheckAt) continue;
                    Verified.Remove(peer.m_uid);
                }
                if (!Challenges.TryGetValue(peer.m_uid, out var challenge))
                {
                    // A fresh random nonce per challenge, so a recorded answer can't be replayed;
                    // the deadline starts when it is sent.
                    challenge = new Pending { Nonce = Guid.NewGuid().ToString("N"), Deadline = Time.time + AnswerTimeout };
                    Challenges[peer.m_uid] = challenge;
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, ChallengeRpc, challenge.Nonce);
                }
                else if (Time.time > challenge.Deadline)
                {
                    Report(peer.m_socket?.GetHostName(), peer.m_playerName, "no anti-cheat answer", true);
                    CharacterServer.Kick(peer.m_uid, "no anti-cheat answer", true, null);
                    Challenges.Remove(peer.m_uid);
                }
            }
            DetectTick(peers);
        }

        /// <summary>
        /// Depends on _dir, which LoadWhitelist sets before first use.
        /// </summary>
        private static string WhitelistPath => Path.Combine(_dir, "anticheat_whitelist.json");

        /// <summary>
        /// Loads the allowlist, refusing to continue on a corrupt file, then adds the server's own
        /// plugin hashes and this mod's patch owner and saves the result so the file on disk always
        /// includes them.
        /// </summary>
        private static void LoadWhitelist()
        {
            _dir = Path.Combine(Paths.ConfigPath, "ValheimMMO");
            Directory.CreateDirectory(_dir);
            // Replace makes the JSON's collections replace the default-initialised ones instead of
            // being merged into them; fields missing from the JSON keep their defaults, such as
            // Learn being on.
            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            Whitelist list = AtomicFile.Load<Whitelist>(WhitelistPath, "AntiCheat", s => JsonConvert.DeserializeObject<Whitelist>(s, settings), out bool corrupt);
            if (corrupt)
                throw new IOException("the approved-files list " + WhitelistPath + " could not be read (a fresh list would approve anything)");
            // A missing file gives a fresh list with learn mode on.
            _list = list ?? new Whitelist();
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                // Plugins without a loaded instance or a file on disk are skipped.
                if (plugin.Instance == null || !File.Exists(plugin.Location)) continue;
                // Only the two listed plugin GUIDs get the server's-copy tag, which AdminRevoke
                // refuses to remove; any hash change of those files on the server is picked up at
                // each load.
                if (plugin.Metadata.GUID == "com.dalromex.valheimmmo" || plugin.Metadata.GUID == "com.jotunn.jotunn")
                    _list.Files[Hash(plugin.Location)] = string.Format("{0} {1} (server's copy)", plugin.Metadata.Name, plugin.Metadata.Version);
            }
            // The mod's own patch owner is always approved, because its hooks are present on every
            // client.
            _list.PatchOwners.Add("com.dalromex.valheimmmo");
            SaveWhitelist();
            Plugin.Log.LogInfo(string.Format("Anti-cheat: {0} approved files, learn mode {1}", _list.Files.Count,
                _list.Learn ? "ON (approves what clients report; turn it off in anticheat_whitelist.json)" : "off"));
        }

        /// <summary>
        /// Writes the whole list as indented JSON through AtomicFile, used by every path that
        /// changes _list.
        /// </summary>
        private static void SaveWhitelist()
        {
            AtomicFile.WriteAllText(WhitelistPath, JsonConvert.SerializeObject(_list, Formatting.Indented));
        }

        /// <summary>
        /// Reads a client's answer in exactly the order BuildAnswer writes it and gathers every
        /// problem before deciding. Answers from peers without an outstanding challenge are
        /// ignored.
        /// </summary>
        private static void RPC_Report(long sender, ZPackage pkg)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null || !Challenges.TryGetValue(sender, out var challenge)) return;
            string account = peer.m_socket?.GetHostName();
            var problems = new List<string>();

            string nonce = pkg.ReadString();
            // A wrong nonce is recorded as a problem but the rest of the answer is still read and
            // judged.
            if (nonce != challenge.Nonce) problems.Add("stale answer");
            int fileCount = pkg.ReadInt();
            var files = new List<KeyValuePair<string, string>>();
            // Each file is a hash followed by its description, as BuildAnswer writes them.
            for (int i = 0; i < fileCount; i++) files.Add(new KeyValuePair<string, string>(pkg.ReadString(), pkg.ReadString()));
            int ownerCount = pkg.ReadInt();
            var owners = new List<string>();
            for (int i = 0; i < ownerCount; i++) owners.Add(pkg.ReadString());
            bool debugger = pkg.ReadBool();
            string tools = pkg.ReadString();
            bool bridge = pkg.ReadBool();
            // The signature is recomputed from the nonce and the hashes in their sent order; it
            // covers neither descriptions nor owners.
            bool forged = pkg.ReadString() != Sign(nonce, files.Select(f => f.Key));
            if (forged) problems.Add("answer does not match its own contents");
            Dictionary<string, string> config = null;
            // The config section is optional: it is read only if bytes remain and the tag matches,
            // and its count is clamped to 0..5000; a repeated key keeps the last value.
            if (pkg.GetPos() < pkg.Size() && pkg.ReadString() == ConfigTag)
            {
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 5000);
                config = new Dictionary<string, string>();
                for (int i = 0; i < count; i++) config[pkg.ReadString()] = pkg.ReadString();
            }

            // Tracks which peers last reported the test bridge on, for BridgePeer and DetectState.
            if (bridge) Bridges.Add(sender); else Bridges.Remove(sender);
            if (debugger) problems.Add("a debugger is attached");
            if (!string.IsNullOrEmpty(tools)) problems.Add("cheat tools running: " + tools);
            // The test override, when set, wins over the whitelist rule.
            if (bridge && !(TestAllowBridge ?? _list.AllowTestBridge)) problems.Add("test bridge enabled");

            // Learning needs learn mode and, when LearnFromAdminsOnly is on or unbound, an admin
            // account or an allowed test bridge. For example with learn on and admins-only on, a
            // non-admin without the bridge learns nothing and each unknown file becomes a problem.
            bool learn = TestLearn ?? (_list.Learn
                && (!(LearnFromAdminsOnly?.Value ?? true) || RealmRules.IsAdmin(account) || bridge && (TestAllowBridge ?? _list.AllowTestBridge)));
            bool learned = false;
            foreach (var file in files)
            {
                // Approved hashes pass unless the test revocation set names them.
                if (_list.Files.ContainsKey(file.Key) && !TestRevoked.Contains(file.Key)) continue;
                if (learn && !TestRevoked.Contains(file.Key))
                {
                    _list.Files[file.Key] = file.Value + " (learned from " + peer.m_playerName + ")";
                    learned = true;
                }
                else
                {
                    // Descriptions starting with "game assembly_" or "loaded assembly_" come from
                    // the game's own assemblies in BuildAnswer; they get the game-update wording
                    // so the failure is graded as an update.
                    bool game = file.Value.StartsWith("game assembly_") || file.Value.StartsWith("loaded assembly_");
                    problems.Add(game ? GameUpdateProblem + file.Value : "not approved: " + file.Value);
                    // Each unapproved file also lands in the pending list for the admin console.
                    NotePending(file.Key, file.Value, peer.m_playerName, account);
                }
            }
            foreach (string owner in owners)
            {
                if (_list.PatchOwners.Contains(owner)) continue;
                if (learn)
                {
                    _list.PatchOwners.Add(owner);
                    learned = true;
                }
                else
                {
                    problems.Add("unknown code hooks from " + owner);
                    // Owner entries are keyed with the "owner:" prefix, the same form AdminApprove
                    // and AdminRevoke accept.
                    NotePending("owner:" + owner, "code hooks from " + owner, peer.m_playerName, account);
                }
            }
            // One save covers everything learned from this answer.
            if (learned) SaveWhitelist();
            // The challenge is consumed whatever the outcome, so a second answer for the same
            // nonce is ignored.
            Challenges.Remove(sender);

            // Config is compared only for answers that are otherwise clean.
            if (config != null && problems.Count == 0) CheckConfig(peer, config);
            if (problems.Count == 0)
            {
                // A clean answer verifies the peer until a random time four to eight minutes away.
                Verified[sender] = Time.time + UnityEngine.Random.Range(RecheckMin, RecheckMax);
                Plugin.Log.LogInfo(string.Format("Anti-cheat: {0} ({1}) verified, {2} files", peer.m_playerName, account, files.Count));
                return;
            }
            // Up to six problems go into the report; the kick message uses only the first.
            string summary = string.Join("; ", problems.Take(6).ToArray());
            Report(account, peer.m_playerName, summary, true);
            // Forgery, a debugger or any tool finding counts as tampering, which together with the
            // game-update flag picks the incident severity.
            bool tampering = forged || debugger || !string.IsNullOrEmpty(tools);
            bool onlyGameUpdate = problems.All(p => p.StartsWith(GameUpdateProblem));
            AntiCheatIncidents.Record("attestation", AcAttestation.Severity(tampering, onlyGameUpdate), sender, "join check failed: " + summary, null, null, true);
            CharacterServer.Kick(sender, problems[0], true, null);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy; it is empty before the whitelist loads.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ApprovedFiles
        {
            get
            {
                if (_list == null) return Enumerable.Empty<KeyValuePair<string, string>>();
                return _list.Files;
            }
        }

        public static bool IsVerified(long peerUid) => Verified.ContainsKey(peerUid);

        /// <summary>Makes a player (or everyone, with 0) answer the challenge again.</summary>
        public static void Recheck(long peerUid = 0L)
        {
            if (peerUid == 0L)
            {
                Verified.Clear();
                return;
            }
            Verified.Remove(peerUid);
        }

        /// <summary>
        /// The faster of the catalog's top mount speed and the fastest ship.
        /// </summary>
        public static float ExpectedMaxSpeed => Mathf.Max(MountCatalog.Speed(MountCatalog.Tiers.Count), SailingCatalog.MaxShipSpeed);

        /// <summary>
        /// Never below 45; for example a fastest vehicle of 40 gives max(45, 60) = 60.
        /// </summary>
        public static float MoveLimit => Mathf.Max(45f, ExpectedMaxSpeed * 1.5f);

        /// <summary>
        /// Exemptions are tested first, then AcMove.IsJump against MoveLimit. An announcement is
        /// consumed only when the step really is a jump candidate, and steps of AnnounceWindow or
        /// more are not reported: with a limit of 45, 120 m in one second unannounced is a jump,
        /// while 400 m is not.
        /// </summary>
        public static bool StepIsJump(long uid, float dist, Vector3 pos, float elapsed, bool granted, bool newBody, bool ghost, bool hitch = false)
        {
            if (granted || newBody || ghost || !AcMove.IsJump(dist, elapsed, MoveLimit, hitch)) return false;
            if (TakeAnnounced(uid, pos)) return false;
            return dist < AnnounceWindow;
        }

        /// <summary>
        /// True inside the window ExpectJump opened.
        /// </summary>
        public static bool JumpExpected(long uid)
        {
            return JumpUntil.TryGetValue(uid, out float until) && Time.time < until;
        }

        /// <summary>
        /// Drops the peer's jump grant, announcement and announcement log.
        /// </summary>
        public static void ForgetMover(long uid)
        {
            JumpUntil.Remove(uid);
            Announcements.Remove(uid);
            AnnounceLogs.Remove(uid);
        }

        /// <summary>
        /// Samples the peer's body from its ZDO once a tick and runs the jump, on-foot speed and
        /// hover checks with the exemptions worked out here. Peers without a character or whose
        /// body ZDO is not known are skipped.
        /// </summary>
        private static void CheckMovement(ZNetPeer peer)
        {
            if (peer.m_characterID.IsNone()) return;
            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (body == null) return;
            Vector3 pos = body.GetPosition();
            bool ghost = DeathSystem.GhostOn(body);
            bool wasGhost = LastGhost.TryGetValue(peer.m_uid, out bool lastGhost) && lastGhost;
            // && binds tighter than ||, so Flying is evaluated, with its report and flight
            // removal, only when no jump window is open.
            bool granted = JumpUntil.TryGetValue(peer.m_uid, out float jumpUntil) && Time.time < jumpUntil || Flying(peer, pos);
            // A changed character ZDOID since the last sample means a new body, such as a respawn.
            bool newBody = LastChar.TryGetValue(peer.m_uid, out ZDOID lastChar) && lastChar != peer.m_characterID;
            LastChar[peer.m_uid] = peer.m_characterID;
            if (!FirstLook.TryGetValue(peer.m_uid, out float firstLook)) FirstLook[peer.m_uid] = firstLook = Time.time;
            // Steps while AcJoin still considers the player joining are treated like a new body.
            newBody |= AcJoin.Joining(firstLook, Time.time);
            if (!MoveClocks.TryGetValue(peer.m_uid, out var clock)) MoveClocks[peer.m_uid] = clock = new AcMoveClock();
            double now = Time.realtimeSinceStartupAsDouble;
            // The clock works on real time, so a slow game frame does not inflate the measured
            // speed.
            AcMoveClock.Step step = clock.Sample(now, pos.x, pos.z);
            bool hitch = now < _hitchUntil;
            // At least one second, so a 120 m step measured over 0.4 s is judged as 120 m in one
            // second.
            float seconds = Mathf.Max(1f, step.Seconds);
            // The first sample and an unchanged position skip the jump test, but the foot and
            // hover checks below still run.
            if (!step.First && !step.Unchanged)
            {
                float dist = step.Dist;
                if (StepIsJump(peer.m_uid, dist, pos, seconds, granted, newBody, ghost || wasGhost, hitch))
                {
                    // Game masters are noted in the timeline instead of reported or recorded as
                    // incidents.
                    if (CharacterServer.IsGmPeer(peer.m_uid))
                    {
                        AntiCheatTimeline.Note("gm", peer.m_socket?.GetHostName(), CharacterServer.CharacterOf(peer.m_uid),
                            string.Format("movement check skipped: moved {0:0} m in one second", dist), null, null);
                    }
                    else
                    {
                        Report(peer.m_socket?.GetHostName(), peer.m_playerName, string.Format("moved {0:0} m in {1:0.#} s", dist, seconds), true);
                        AntiCheatIncidents.Record("movement", AcSeverity.Medium, peer.m_uid,
                            string.Format("moved {0:0} m in {1:0.#} s (limit {2:0} m)", dist, seconds, AcMove.Allowed(MoveLimit, seconds, hitch)),
                            new Dictionary<string, double>
                            {
                                ["distance"] = Math.Round((double)dist, 1),
                                ["seconds"] = Math.Round((double)seconds, 2),
                                ["limit"] = Math.Round((double)MoveLimit, 1),
                            }, pos, true);
                    }
                }
            }
            // The foot check does not take the new-body flag, so respawns are left to its own
            // clock and exemptions.
            CheckFootSpeed(peer, pos, ghost, granted, hitch);
            CheckHover(peer, pos, ghost || wasGhost || granted || newBody);
            // Updated last, so the checks above compare against the previous sample's state.
            LastPos[peer.m_uid] = pos;
            LastGhost[peer.m_uid] = ghost;
        }

        /// <summary>
        /// Crafted rare and epic items allowed between two saves: a burst of 30 plus 12 a minute;
        /// over ten minutes that is 150.
        /// </summary>
        private const int CraftedBurst = 30;
        private const int CraftedPerMinute = 12;

        /// <summary>Compares two saves of one character: returns what is impossible in the time between them, or null.</summary>
        public static string CheckSave(SaveSummary before, SaveSummary now, float seconds, string recordedClass, long creditGold = 0L, int creditRare = 0, int creditEpic = 0, long creditXp = 0L, SaveBucket bucket = null, string character = null)
        {
            float minutes = bucket != null ? Mathf.Max(0f, seconds / 60f) : Mathf.Max(0.5f, seconds / 60f);
            // A class change is flagged only when both the recorded and saved class are known.
            if (!string.IsNullOrEmpty(recordedClass) && !string.IsNullOrEmpty(now.ClassId) && now.ClassId != recordedClass)
                return "class changed from " + recordedClass + " to " + now.ClassId;
            if (now.Level > 60 || now.Level < 1)
                return string.Format("impossible level {0}", now.Level);
            // The realm cap is enforced only when the level rose, so a character already above a
            // lowered cap is not flagged for staying there.
            if (now.Level > before.Level && now.Level > OpenZones.LevelCap)
                return string.Format("level {0} above the realm's cap of {1}", now.Level, OpenZones.LevelCap);

            QuestCredit(before, now, out int questLevels, out long questGold, out long questXp, creditXp, character);
            // Base gold allowance: 20000 plus the level's average kill gold times 6, 4 and 20.
            long goldBase = 20000L + (long)(Economy.KillAverage(now.Level) * 6f * 4f * 20f);
            // One level of credit for every three minutes plus the levels quests account for; with
            // no bucket, 30 minutes allows 2 + 10 levels plus quest levels.
            int levelCredit = questLevels + (int)(minutes / 3f);
            long goldCredit = (long)(minutes * Economy.Hour(now.Level) * 5f / 60f) + creditGold + questGold;
            // One epic per five minutes and one rare per two minutes on top of the external
            // credits.
            int epicCredit = creditEpic + (int)(minutes / 5f);
            int rareCredit = creditRare + (int)(minutes / 2f);
            // A bucket supplies its own allowances; without one the defaults are 2 levels, 2
            // epics, 4 rares and the base gold.
            int allowedLevels = bucket?.AllowedLevels ?? 2;
            int allowedEpics = bucket?.AllowedEpics ?? 2;
            int allowedRares = bucket?.AllowedRares ?? 4;
            long allowedGold = bucket?.AllowedGold(goldBase) ?? goldBase;

            if (now.Level > before.Level + allowedLevels + levelCredit)
                return string.Format("level {0} -> {1} in {2:0} min", before.Level, now.Level, minutes);
            if (now.Gold - before.Gold > allowedGold + goldCredit)
                return string.Format("gold +{0} in {1:0} min", now.Gold - before.Gold, minutes);
            if (now.EpicItems - before.EpicItems > allowedEpics + epicCredit)
                return string.Format("{0} new epic items in {1:0} min", now.EpicItems - before.EpicItems, minutes);
            if (now.RareItems - before.RareItems > allowedRares + rareCredit)
                return string.Format("{0} new rare items in {1:0} min", now.RareItems - before.RareItems, minutes);
            int crafted = now.CraftedRare + now.CraftedEpic - before.CraftedRare - before.CraftedEpic;
            if (crafted > CraftedBurst + (int)(minutes * CraftedPerMinute))
                return string.Format("{0} new crafted rare and epic items in {1:0} min", crafted, minutes);
            if (Reforge.SaveCheckStats)
            {
                foreach (KeyValuePair<string, string> bad in now.BadItems)
                {
                    if (!before.BadItems.ContainsKey(bad.Key))
                        return "an item with impossible stats (" + bad.Key.Split('|')[0] + ": " + bad.Value + ")";
                }
            }
            // Legendary serials are checked against the server's drop records except when the test
            // bridge is on.
            if (!TestBridge.Enabled)
            {
                foreach (string serial in now.LegendarySerials)
                {
                    if (!before.LegendarySerials.Contains(serial) && !LegendaryDrops.KnownSerial(serial))
                        return "a legendary the server never dropped (serial '" + serial + "')";
                }
            }
            // The bucket gets what exceeded the time and quest credit; values may be negative when
            // the character gained less than the credit.
            bucket?.Note(now.Level - before.Level - levelCredit, now.Gold - before.Gold - goldCredit, goldBase,
                         now.EpicItems - before.EpicItems - epicCredit, now.RareItems - before.RareItems - rareCredit);
            return null;
        }

        /// <summary>
        /// Convenience overload that discards the quest experience and passes no extra experience.
        /// </summary>
        public static void QuestCredit(SaveSummary before, SaveSummary now, out int levels, out long gold, string character = null)
        {
            QuestCredit(before, now, out levels, out gold, out long _, 0L, character);
        }

        /// <summary>Levels, gold and experience the quests finished between two saves account for.</summary>
        public static void QuestCredit(SaveSummary before, SaveSummary now, out int levels, out long gold, out long questXp, long extraXp = 0L, string character = null)
        {
            // Credits only quests newly finished between the saves, known to QuestManager and
            // accepted by both Bounties and Freight. Experience is worked out at the earlier
            // level; at level 60 and above quests also credit gold through EconomyLevers.
            levels = 0;
            gold = 0L;
            questXp = 0L;
            long xp = 0L;
            foreach (string id in now.QuestsDone)
            {
                if (before.QuestsDone.Contains(id)) continue;
                QuestDef quest = QuestManager.Get(id);
                if (quest == null || !Bounties.Credits(id, now.QuestsDone) || !Freight.Credits(id, now.QuestsDone, character)) continue;
                long reward = QuestManager.RewardXp(quest, before.Level);
                xp += reward;
                gold += quest.rewardGold;
                if (before.Level >= 60) gold += EconomyLevers.QuestXpGold((long)(reward * 1.25), before.Level);
            }
            // questXp holds quest experience only; the extra experience is added afterwards and
            // affects only the level count.
            questXp = xp;
            xp += Math.Max(0L, extraXp);
            if (xp <= 0L) return;
            int level = before.Level;
            // Simulates level-ups from the earlier level and experience, capped at 60. For example
            // at level 10 with 50 experience, 500 gained, 300 to reach 11 and 400 to reach 12: 550
            // pays for level 11, 250 remains, so one level is credited.
            for (long left = before.Xp + xp; level < 60 && left >= XpSystem.XpToNext(level); level++)
                left -= XpSystem.XpToNext(level);
            levels = level - before.Level;
        }

        /// <summary>Logs a finding and appends it to config/ValheimMMO/anticheat.log.</summary>
        public static void Report(string account, string character, string what, bool timeline = true)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} UTC  {1} ({2}): {3}", DateTime.UtcNow, character, account, what);
            Plugin.Log.LogWarning("Anti-cheat: " + line);
            try
            {
                File.AppendAllText(Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimMMO"), "anticheat.log"), line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            if (timeline) AntiCheatTimeline.Note("flag", account, character, what, null, null);
        }

        // Client side: answers built off the game thread, sent from the next tick.
        private static readonly ConcurrentQueue<ZPackage> Answers = new ConcurrentQueue<ZPackage>();
        /// <summary>
        /// Paths compare case-insensitively; the lock in Hash guards it because hashing runs off
        /// the game thread on clients and on the game thread on the server.
        /// </summary>
        private static readonly Dictionary<string, CachedHash> HashCache = new Dictionary<string, CachedHash>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Client loop: sends any finished answers, then registers the challenge handler once per
        /// routed-RPC instance. On the server or before networking, the registration marker is
        /// cleared so the next session registers again.
        /// </summary>
        public static void ClientTick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                _clientRegisteredOn = null;
                return;
            }
            while (Answers.TryDequeue(out var answer))
                ZRoutedRpc.instance.InvokeRoutedRPC(ReportRpc, answer);
            if (_clientRegisteredOn == ZRoutedRpc.instance) return;
            _clientRegisteredOn = ZRoutedRpc.instance;
            // The handler answers any challenge regardless of sender, using only the nonce.
            _clientRegisteredOn.Register<string>(ChallengeRpc, (sender, nonce) => Answer(nonce));
        }

        /// <summary>
        /// Builds the answer on the thread pool so hashing files does not stall the game. A failure
        /// is only logged; no answer is then sent and the server kicks after its timeout.
        /// </summary>
        private static void Answer(string nonce)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    Answers.Enqueue(BuildAnswer(nonce));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Anti-cheat: could not build the answer: " + e.Message);
                }
                finally
                {
                    ServerPerf.Add("anticheatAnswer", watch);
                }
            });
        }

        /// <summary>
        /// Collects hashes of plugins, BepInEx core and patcher assemblies, the game's assemblies,
        /// other loaded assemblies and the assemblies of every Harmony patch, then writes them with
        /// the other findings in the order RPC_Report reads.
        /// </summary>
        private static ZPackage BuildAnswer(string nonce)
        {
            var files = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string path, string what)
            {
                // Missing files are skipped and each full path is hashed once, so a plugin also
                // found among loaded assemblies keeps its first description.
                if (string.IsNullOrEmpty(path) || !File.Exists(path) || !seen.Add(Path.GetFullPath(path))) return;
                files.Add(new KeyValuePair<string, string>(Hash(path), what));
            }

            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
                Add(plugin.Location, string.Format("plugin {0} {1}", plugin.Metadata.Name, plugin.Metadata.Version));
            foreach (string dir in new[] { Paths.BepInExAssemblyDirectory, Paths.PatcherPluginPath })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string dll in Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories))
                    Add(dll, "BepInEx " + Path.GetFileName(dll));
            }
            string managed = Paths.ManagedPath;
            // These get the "game assembly_" description that the server grades as a game update
            // when unapproved.
            foreach (string game in new[] { "assembly_valheim.dll", "assembly_utils.dll", "assembly_guiutils.dll", "assembly_postprocessing.dll", "assembly_sunshafts.dll", "assembly_steamworks.dll" })
                Add(Path.Combine(managed, game), "game " + game);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                string location;
                try
                {
                    location = assembly.Location;
                }
                catch (NotSupportedException)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(location)) continue;
                // Assemblies outside the Managed folder are listed, and so are Managed files named
                // assembly_; the rest of Managed is left out.
                if (!location.StartsWith(managed, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(location).StartsWith("assembly_"))
                    Add(location, "loaded " + Path.GetFileName(location));
            }

            // Patches whose code has a file are reported by that file; the rest by their Harmony owner.
            var owners = new List<string>();
            foreach (MethodBase method in Harmony.GetAllPatchedMethods())
            {
                Patches info = Harmony.GetPatchInfo(method);
                if (info == null) continue;
                // All four patch kinds are covered; a patch whose method comes from a file is
                // reported by that file's hash.
                foreach (Patch patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                {
                    Assembly assembly = patch.PatchMethod?.DeclaringType?.Assembly;
                    string location = null;
                    try
                    {
                        if (assembly != null && !assembly.IsDynamic) location = assembly.Location;
                    }
                    catch (NotSupportedException)
                    {
                    }
                    // Owners are listed once each, and only for patches whose code has no file
                    // location.
                    if (!string.IsNullOrEmpty(location)) Add(location, "patches from " + Path.GetFileName(location));
                    else if (!owners.Contains(patch.owner)) owners.Add(patch.owner);
                }
            }

            var pkg = new ZPackage();
            pkg.Write(nonce);
            pkg.Write(files.Count);
            foreach (var file in files)
            {
                pkg.Write(file.Key);
                pkg.Write(file.Value);
            }
            pkg.Write(owners.Count);
            foreach (string owner in owners) pkg.Write(owner);
            // Order matters: debugger flag, tool findings, bridge flag, signature, then the
            // optional config section.
            pkg.Write(Debugger.IsAttached);
            // Tool findings combine running processes and injected modules, comma-separated; the
            // fake test tool is added only with the test bridge on.
            string tools = RunningCheatTools();
            string modules = LoadedCheatModules(nonce);
            if (modules.Length > 0) tools = tools.Length > 0 ? tools + ", " + modules : modules;
            if (TestBridge.Enabled && !string.IsNullOrEmpty(TestFakeTool))
                tools = tools.Length > 0 ? tools + ", " + TestFakeTool : TestFakeTool;
            pkg.Write(tools);
            pkg.Write(TestBridge.Enabled);
            pkg.Write(Sign(nonce, files.Select(f => f.Key)));
            // The tagged config section lets the server compare its own setting hashes with the
            // client's.
            Dictionary<string, string> config = ConfigHashes();
            pkg.Write(ConfigTag);
            pkg.Write(config.Count);
            foreach (var entry in config)
            {
                pkg.Write(entry.Key);
                pkg.Write(entry.Value);
            }
            return pkg;
        }

        /// <summary>
        /// Lowercases each process name and keeps those containing any CheatTools fragment.
        /// Processes whose name can't be read are skipped, and if listing processes fails the
        /// result is whatever was found, usually empty. Names are de-duplicated.
        /// </summary>
        private static string RunningCheatTools()
        {
            var found = new List<string>();
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    string name;
                    try
                    {
                        name = process.ProcessName.ToLowerInvariant();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (CheatTools.Any(t => name.Contains(t))) found.Add(process.ProcessName);
                }
            }
            catch (Exception)
            {
            }
            return string.Join(", ", found.Distinct().ToArray());
        }

        /// <summary>SHA-256 of a file, lowercase hex; cached while the file's length and write time stay the same.</summary>
        public static string Hash(string path)
        {
            var info = new FileInfo(path);
            lock (HashCache)
            {
                if (HashCache.TryGetValue(path, out var cached) && cached.Length == info.Length && cached.Written == info.LastWriteTimeUtc)
                    return cached.Hash;
            }
            string hash;
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            lock (HashCache)
                HashCache[path] = new CachedHash { Length = info.Length, Written = info.LastWriteTimeUtc, Hash = hash };
            return hash;
        }

        /// <summary>
        /// Uppercase hex SHA-256 of the nonce, a '|', and the hashes joined with '|': nonce "ab"
        /// with hashes h1 and h2 signs "ab|h1|h2". Both sides use this method, so the case matches.
        /// </summary>
        private static string Sign(string nonce, IEnumerable<string> hashes)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(nonce + "|" + string.Join("|", hashes.ToArray())))).Replace("-", "");
        }

        // Detection settings and counters.
        public static ConfigEntry<float> DamageHitFactor;
        /// <summary>
        /// Null until BindDetect runs; every reader falls back to the matching default, so
        /// detection works before config binding.
        /// </summary>
        public static ConfigEntry<float> DamageDpsFactor;
        public static ConfigEntry<float> DamageWindow;
        public static ConfigEntry<float> MeleeReach;
        public static ConfigEntry<float> FlyHeight;
        public static ConfigEntry<float> FlySeconds;
        public static ConfigEntry<float> AbilityTolerance;
        public static ConfigEntry<float> FarmHours;
        public static ConfigEntry<float> FarmCv;
        public static ConfigEntry<string> AbilityExempt;
        public static ConfigEntry<string> AbilityDouble;
        public static ConfigEntry<bool> LearnFromAdminsOnly;
        /// <summary>
        /// Counters shown by DetectState; updated on the game thread by the detectors.
        /// </summary>
        public static long HitsJudged;
        public static long HitsOver;
        public static long HitsClamped;
        public static long HitsDropped;
        public static long AbilityUses;
        public static long HoverReports;
        public static long OwnershipGrabs;
        public static long OwnershipRestored;
        public static long BossHpReports;
        public static long KillsSeen;
        /// <summary>
        /// Marks the config section in an answer; a server that sees a different tag skips the
        /// section.
        /// </summary>
        public const string ConfigTag = "cfg1";

        /// <summary>
        /// Called from BindQol after its own settings; binds the incident settings first.
        /// </summary>
        public static void BindDetect(ConfigFile config)
        {
            AntiCheatIncidents.Bind(config);
            DamageHitFactor = ServerConfig.Bind<float>(config, "AntiCheat", "DamageHitFactor", AcDamage.DefaultHitFactor, "One hit may be at most the level's reference weapon (x1.6 for rarity, quality and gems) times this. Covers stats, crits, buffs, mastery and ability coefficients with room to spare; 5x over it counts as beyond any tolerance");
            DamageDpsFactor = ServerConfig.Bind<float>(config, "AntiCheat", "DamageDpsFactor", AcDamage.DefaultDpsFactor, "Damage per second on one target, sustained over DamageWindow, at most the reference weapon (x1.6) times this, plus one opening burst (the balance matrix's best is about 2x the reference weapon a second, all targets together)");
            DamageWindow = ServerConfig.Bind<float>(config, "AntiCheat", "DamageWindow", AcDamage.DefaultWindow, "Seconds the damage on one target is summed over");
            MeleeReach = ServerConfig.Bind<float>(config, "AntiCheat", "MeleeReach", AcDamage.DefaultMeleeReach, "Farthest (m) a melee hit may land from where the server sees the attacker (+20 after a lunge, leap, rush or blink)");
            FlyHeight = ServerConfig.Bind<float>(config, "AntiCheat", "FlyHeight", AcHover.DefaultHeight, "Height (m) above the ground, a build or the water under a player that counts as hovering");
            FlySeconds = ServerConfig.Bind<float>(config, "AntiCheat", "FlySeconds", AcHover.DefaultSeconds, "Seconds in a row hovering without coming down before it is an incident");
            AbilityTolerance = ServerConfig.Bind<float>(config, "AntiCheat", "AbilityTolerance", AcAbilityPace.DefaultTolerance, "Extra share of uses allowed over the fastest an ability's cooldown and the global cooldown allow (0.5: 50% more)");
            AbilityExempt = ServerConfig.Bind<string>(config, "AntiCheat", "AbilityExempt", "Cleave,Deathblow,Thunderclap,Second Wind,Dash", "Abilities never judged by their cooldown (talents, set bonuses or uniques reset or cheapen them)");
            AbilityDouble = ServerConfig.Bind<string>(config, "AntiCheat", "AbilityDouble", "Bloodrage", "Abilities whose one use sends two release messages (a second swing)");
            FarmHours = ServerConfig.Bind<float>(config, "AntiCheat", "FarmHours", 4f, "Hours of kills without a 15-minute break before a farming pattern is judged");
            FarmCv = ServerConfig.Bind<float>(config, "AntiCheat", "FarmRegularity", 0.2f, "Variation of the kill rhythm below which it looks automated (people: 0.5 and more)");
            LearnFromAdminsOnly = ServerConfig.Bind<bool>(config, "AntiCheat", "LearnFromAdminsOnly", true, "With the allowlist's learn mode on, approve new files only from admin accounts (an open realm would otherwise approve the first cheat that joins)");
        }

        /// <summary>
        /// Effective thresholds for the admin view: bound values where present, otherwise the
        /// defaults the detectors fall back to.
        /// </summary>
        public static object Tolerances()
        {
            return new
            {
                damageHitFactor = DamageHitFactor?.Value ?? AcDamage.DefaultHitFactor,
                damageDpsFactor = DamageDpsFactor?.Value ?? AcDamage.DefaultDpsFactor,
                damageWindow = DamageWindow?.Value ?? AcDamage.DefaultWindow,
                referenceBonus = AcDamage.RarityHeadroom,
                burstHits = 3,
                absurdFactor = AcDamage.AbsurdFactor,
                meleeReach = MeleeReach?.Value ?? AcDamage.DefaultMeleeReach,
                backstabMax = BackstabMax,
                flyHeight = FlyHeight?.Value ?? AcHover.DefaultHeight,
                flySeconds = FlySeconds?.Value ?? AcHover.DefaultSeconds,
                abilityTolerance = AbilityTolerance?.Value ?? AcAbilityPace.DefaultTolerance,
                abilityExempt = AbilityExempt?.Value,
                abilityDouble = AbilityDouble?.Value,
                farmHours = FarmHours != null ? FarmHours.Value : AcFarm.DefaultHours,
                farmRegularity = FarmCv != null ? FarmCv.Value : AcFarm.DefaultCv,
                learnFromAdminsOnly = LearnFromAdminsOnly?.Value ?? true,
                moveLimit = MoveLimit,
                footSpeedLimit = FootSpeedLimit,
            };
        }

        /// <summary>
        /// Turns alternating key and value arguments into a map rounded to two decimals;
        /// Nums("damage", 123.456f) gives damage 123.46. A trailing key without a value is ignored,
        /// and keys must be strings.
        /// </summary>
        private static Dictionary<string, double> Nums(params object[] kv)
        {
            var nums = new Dictionary<string, double>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
                nums[(string)kv[i]] = Math.Round(Convert.ToDouble(kv[i + 1], CultureInfo.InvariantCulture), 2);
            return nums;
        }

        private static readonly HashSet<long> Bridges = new HashSet<long>();
        /// <summary>
        /// Maps a connection to its peer uid. The map is rebuilt when older than a second or when
        /// the connection is not in it, so a connection of no peer rebuilds it on every lookup and
        /// resolves to 0.
        /// </summary>
        private static readonly Dictionary<ZRpc, long> PeerByRpc = new Dictionary<ZRpc, long>();
        private static float _peersAt = -1f;

        public static bool BridgePeer(long uid) => Bridges.Contains(uid);

        private static long PeerOf(ZRpc rpc)
        {
            if (rpc == null || ZNet.instance == null) return 0L;
            if (Time.time - _peersAt > 1f || !PeerByRpc.ContainsKey(rpc))
            {
                _peersAt = Time.time;
                PeerByRpc.Clear();
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (peer.m_rpc != null) PeerByRpc[peer.m_rpc] = peer.m_uid;
            }
            return PeerByRpc.TryGetValue(rpc, out long uid) ? uid : 0L;
        }

        /// <summary>
        /// Level of the peer's character, at least 1; an unknown character counts as level 1.
        /// </summary>
        private static int LevelOfPeer(long uid)
        {
            return Mathf.Max(1, CharacterServer.ByName(CharacterServer.CharacterOf(uid))?.Level ?? 1);
        }

        /// <summary>
        /// Reference weapon for the tier of the peer's level plus three, capped at 60, so a level
        /// 58 player is judged against the level 60 tier. Gives 0 before the item database exists
        /// or if the lookup fails.
        /// </summary>
        private static float TierWeapon(int level)
        {
            try
            {
                return ObjectDB.instance != null ? LevelSync.RefWeaponTop(Zones.TierForLevel(Mathf.Min(60, level + 3))) : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Negative until computed; BackstabMax fills it once the item database exists.
        /// </summary>
        private static float _backstabMax = -1f;

        // The largest backstab bonus of any item in the game (at least x10).
        private static float BackstabMax
        {
            get
            {
                // Before the item database loads, 10 is returned without caching, so the real
                // maximum is computed on the first call after loading.
                if (_backstabMax > 0f || ObjectDB.instance == null) return _backstabMax > 0f ? _backstabMax : 10f;
                float max = 10f;
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (item != null) max = Mathf.Max(max, item.m_itemData.m_shared.m_backstabBonus);
                }
                return _backstabMax = max;
            }
        }

        /// <summary>
        /// Cache of each prefab's unscaled horizontal body radius.
        /// </summary>
        private static readonly Dictionary<int, float> PrefabRadius = new Dictionary<int, float>();

        /// <summary>
        /// Estimates how far a victim's body reaches from its centre, for the melee reach check.
        /// Non-trigger colliders give their horizontal extent times their scale; an upright capsule
        /// uses its radius, other capsules also half their height. The prefab value is capped at 15
        /// m and then scaled by the instance's ZDO scale clamped to 0.1..10: an upright capsule of
        /// radius 0.5 at scale 2 gives 1 m, or 1.5 m on a ZDO scaled 1.5.
        /// </summary>
        private static float BodyRadius(ZDO victim)
        {
            int prefab = victim.GetPrefab();
            if (!PrefabRadius.TryGetValue(prefab, out float radius))
            {
                radius = 0f;
                GameObject go = ZNetScene.instance?.GetPrefab(prefab);
                if (go != null)
                {
                    foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                    {
                        if (collider.isTrigger) continue;
                        float scale = MaxXZ(collider.transform.lossyScale);
                        if (collider is CapsuleCollider capsule)
                            radius = Mathf.Max(radius, (capsule.direction == 1 ? capsule.radius : Mathf.Max(capsule.radius, capsule.height * 0.5f)) * scale);
                        else if (collider is SphereCollider sphere)
                            radius = Mathf.Max(radius, sphere.radius * scale);
                        else if (collider is BoxCollider box)
                            radius = Mathf.Max(radius, MaxXZ(box.size) * 0.5f * scale);
                    }
                }
                PrefabRadius[prefab] = radius = Mathf.Min(radius, 15f);
            }
            Vector3 zdoScale = victim.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
            return radius * Mathf.Clamp(MaxXZ(zdoScale), 0.1f, 10f);
        }

        private static float MaxXZ(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.z));

        private static readonly Dictionary<int, bool> CharacterPrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Prefabs not found in the scene are not cached and read as non-characters.
        /// </summary>
        private static bool IsCharacter(int prefab)
        {
            if (CharacterPrefab.TryGetValue(prefab, out bool known)) return known;
            GameObject go = ZNetScene.instance?.GetPrefab(prefab);
            if (go == null) return false;
            return CharacterPrefab[prefab] = go.GetComponent<Character>() != null;
        }

        /// <summary>
        /// Skills whose hits are measured against melee reach.
        /// </summary>
        private static bool MeleeSkill(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Unarmed:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sums the nine damage fields listed, which JudgeHit compares against the ceiling.
        /// </summary>
        private static float CombatTotal(HitData hit)
        {
            HitData.DamageTypes d = hit.m_damage;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// Damage meters per attacking peer and then per victim, pruned by DetectTick after 60
        /// quiet seconds.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<ZDOID, AcDpsMeter>> Meters = new Dictionary<long, Dictionary<ZDOID, AcDpsMeter>>();
        /// <summary>
        /// Time.time of the peer's last movement ability, which excuses melee reach for three
        /// seconds and hovering for four.
        /// </summary>
        private static readonly Dictionary<long, float> LastMoveAbility = new Dictionary<long, float>();
        // The hit the next Character.RPC_Damage on this victim scales down (set while the routed RPC is judged).
        private static ZDOID _clampVictim = ZDOID.None;
        /// <summary>
        /// Set by JudgeHit while the routed-RPC prefix runs; cleared at the start of each routed
        /// RPC and by the finalizer, so it only ever applies to the damage call that RPC delivers.
        /// </summary>
        private static float _clampFactor = 1f;

        /// <summary>Judges a hit a player's game sends. True drops it; a hit over the ceiling may instead be scaled down.</summary>
        internal static bool JudgeHit(ZNetPeer peer, ZDO victim, HitData hit)
        {
            _clampVictim = ZDOID.None;
            if (!Dedicated || !AntiCheatIncidents.On("damage") || peer == null || victim == null || !IsCharacter(victim.GetPrefab())) return false;
            bool enforce = AntiCheatIncidents.Enforced("damage");
            // A hit attributed to anyone else is only judged when the attacker is a player
            // character owned by a different peer; creature or absent attackers pass.
            if (hit.m_attacker != peer.m_characterID)
            {
                ZDO attacker = hit.m_attacker.IsNone() ? null : ZDOMan.instance.GetZDO(hit.m_attacker);
                if (attacker != null && attacker.GetPrefab() == PlayerHash && attacker.GetOwner() != peer.m_uid)
                {
                    AntiCheatIncidents.Record("damage", AcSeverity.High, peer.m_uid, "sent a hit as another player's character", Nums("damage", CombatTotal(hit)), null, false);
                    if (enforce)
                    {
                        HitsDropped++;
                        return true;
                    }
                }
                return false;
            }

            HitsJudged++;
            int level = LevelOfPeer(peer.m_uid);
            float tierWeapon = TierWeapon(level);
            float damage = CombatTotal(hit);
            // The ceiling depends on the attacker's level, the configured factor and the tier's
            // reference weapon.
            float ceiling = AcDamage.HitCeiling(level, DamageHitFactor?.Value ?? AcDamage.DefaultHitFactor, tierWeapon);
            // Scaling is only possible when the server owns the victim, because only then does the
            // damage call run here.
            bool serverRuns = victim.GetOwner() == ZDOMan.GetSessionID();
            string victimName = ZNetScene.instance?.GetPrefab(victim.GetPrefab())?.name ?? "?";
            Vector3 at = victim.GetPosition();

            if (AcDamage.BackstabImpossible(hit.m_backstabBonus, BackstabMax))
            {
                AntiCheatIncidents.Record("damage", AcSeverity.Unambiguous, peer.m_uid,
                    string.Format("hit with a backstab bonus of x{0:0.#} (no weapon has more than x{1:0.#})", hit.m_backstabBonus, BackstabMax),
                    Nums("backstab", hit.m_backstabBonus, "max", BackstabMax), at, false);
                if (enforce)
                {
                    HitsDropped++;
                    return true;
                }
            }

            // Over-ceiling hits are recorded; absurd ones are dropped when enforced, others scaled
            // down so 900 damage against a ceiling of 300 is multiplied by 300/900, about 0.33.
            AcDamage.Verdict verdict = AcDamage.JudgeHit(damage, ceiling);
            if (verdict != AcDamage.Verdict.Ok)
            {
                HitsOver++;
                bool absurd = verdict == AcDamage.Verdict.Absurd;
                float ratio = damage / Mathf.Max(1f, ceiling);
                AntiCheatIncidents.Record("damage", absurd ? AcSeverity.High : AcSeverity.Medium, peer.m_uid,
                    string.Format("hit {0} for {1:0} ({2}), {3:0.0}x the level-{4} ceiling of {5:0}", victimName, damage, hit.m_skill, ratio, level, ceiling) + (absurd ? ": beyond any tolerance" : ""),
                    Nums("damage", damage, "ceiling", ceiling, "level", level, "ratio", ratio), at, false);
                if (enforce && absurd)
                {
                    HitsDropped++;
                    return true;
                }
                if (enforce && serverRuns && damage > 0f)
                {
                    _clampVictim = victim.m_uid;
                    _clampFactor = ceiling / damage;
                }
            }

            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (body != null && MeleeSkill(hit.m_skill))
            {
                // The shorter of the distances from the current and the last sampled position is
                // used, which is kinder to a player who moved between samples.
                float distance = Vector3.Distance(body.GetPosition(), at);
                if (LastPos.TryGetValue(peer.m_uid, out Vector3 last)) distance = Mathf.Min(distance, Vector3.Distance(last, at));
                // A movement ability in the last three seconds or an open jump window counts as a
                // lunge, which widens the allowed reach.
                bool lunged = LastMoveAbility.TryGetValue(peer.m_uid, out float movedAt) && Time.time - movedAt < 3f || JumpExpected(peer.m_uid);
                if (AcDamage.OutOfReach(distance, true, lunged, MeleeReach?.Value ?? AcDamage.DefaultMeleeReach, BodyRadius(victim)))
                {
                    AntiCheatIncidents.Record("damage", AcSeverity.Medium, peer.m_uid,
                        string.Format("melee hit ({0}) on {1} from {2:0} m away", hit.m_skill, victimName, distance),
                        Nums("distance", distance, "reach", MeleeReach?.Value ?? AcDamage.DefaultMeleeReach), at, false);
                    if (enforce)
                    {
                        HitsDropped++;
                        return true;
                    }
                }
            }

            // Meters are created lazily per attacker and victim.
            if (!Meters.TryGetValue(peer.m_uid, out var meters)) Meters[peer.m_uid] = meters = new Dictionary<ZDOID, AcDpsMeter>();
            if (!meters.TryGetValue(victim.m_uid, out var meter)) meters[victim.m_uid] = meter = new AcDpsMeter();
            float window = Mathf.Clamp(DamageWindow?.Value ?? AcDamage.DefaultWindow, 5f, 120f);
            // Each hit adds at most the ceiling, so one huge hit already judged above does not
            // also trip the window check on its own; the window is clamped to 5..120 seconds.
            double dealt = meter.Add(Time.time, Mathf.Min(damage, ceiling), window);
            float allowed = AcDamage.WindowCeiling(level, window, DamageDpsFactor?.Value ?? AcDamage.DefaultDpsFactor, DamageHitFactor?.Value ?? AcDamage.DefaultHitFactor, tierWeapon);
            if (dealt > allowed)
            {
                AntiCheatIncidents.Record("damage", AcSeverity.High, peer.m_uid,
                    string.Format("dealt {0:0} damage to {1} within {2:0} s, {3:0.0}x the level-{4} most of {5:0}", dealt, victimName, window, dealt / allowed, level, allowed),
                    Nums("damage", dealt, "allowed", allowed, "window", window, "level", level), at, false);
                // The meter restarts after a report, so the next report needs a fresh window of
                // excess damage.
                meters.Remove(victim.m_uid);
                // Cuts the hit to a quarter unless the single-hit check above already set a clamp.
                if (enforce && serverRuns && _clampVictim.IsNone())
                {
                    _clampVictim = victim.m_uid;
                    _clampFactor = 0.25f;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the clamp chosen by JudgeHit to the matching victim's damage call. It runs first
        /// among prefixes so others see the scaled hit, and it clears the clamp so only one call is
        /// scaled.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Character_RPC_Damage_Clamp(Character __instance, HitData hit)
        {
            if (_clampVictim.IsNone() || hit == null || __instance == null) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO().m_uid != _clampVictim) return;
            hit.m_damage.Modify(Mathf.Clamp01(_clampFactor));
            HitsClamped++;
            _clampVictim = ZDOID.None;
        }

        /// <summary>
        /// Fallback lookup by ability name across all classes, built on first use; when two classes
        /// share a name, the first class listed wins.
        /// </summary>
        private static Dictionary<string, AbilityDef> _abilityByName;
        /// <summary>
        /// Stable hash of the spell-effect RPC name, compared with the method hash of each routed
        /// RPC.
        /// </summary>
        private static readonly int SpellFxHash = "ValheimMMO_SpellFx".GetStableHashCode();
        private static readonly Dictionary<long, AcAbilityPace> Paces = new Dictionary<long, AcAbilityPace>();
        private static readonly Dictionary<long, AcEnergyBudget> Energies = new Dictionary<long, AcEnergyBudget>();

        /// <summary>
        /// Looks the ability up in the character's class first, then by name across classes; null
        /// when neither finds it.
        /// </summary>
        private static AbilityDef AbilityOf(string classId, string name)
        {
            AbilityDef ability = ClassRegistry.Get(classId)?.Abilities.FirstOrDefault(x => x.Name == name);
            if (ability != null) return ability;
            if (_abilityByName == null)
            {
                _abilityByName = new Dictionary<string, AbilityDef>();
                foreach (ClassDef cls in ClassRegistry.Classes.Values)
                {
                    foreach (AbilityDef a in cls.Abilities)
                    {
                        if (a != null && a.Name != null && !_abilityByName.ContainsKey(a.Name)) _abilityByName[a.Name] = a;
                    }
                }
            }
            return _abilityByName.TryGetValue(name ?? "", out ability) ? ability : null;
        }

        /// <summary>
        /// Case-insensitive match against a comma list with spaces trimmed: "Cleave, Dash" matches
        /// "dash". An unbound entry matches nothing.
        /// </summary>
        private static bool Listed(ConfigEntry<string> list, string name)
        {
            return list != null && list.Value.Split(',').Any(s => string.Equals(s.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the spell-effect arguments from a copy of the package so the original is
        /// untouched. Only format version 1 is read; phase 10 marks a movement ability and phase 2
        /// a release, and elemental effects are ignored.
        /// </summary>
        internal static void OnSpellFx(ZNetPeer peer, ZPackage args)
        {
            if (!Dedicated || peer == null || args == null || !AntiCheatIncidents.On("abilities")) return;
            var pkg = new ZPackage(args.GetArray());
            if (pkg.ReadInt() != 1) return;
            string name = pkg.ReadString();
            int phase = pkg.ReadInt();
            ZDOID caster = pkg.ReadZDOID();
            if (phase == 10) // a movement ability (lunge, leap, rush or blink)
            {
                LastMoveAbility[peer.m_uid] = Time.time;
                return;
            }
            if (phase != 2 || string.IsNullOrEmpty(name) || name.StartsWith("element:")) return; // 2: the release
            // Releases claimed for a different character are recorded as low severity and not
            // judged further.
            if (caster != peer.m_characterID)
            {
                AntiCheatIncidents.Record("abilities", AcSeverity.Low, peer.m_uid, "sent " + name + "'s release for another character", null, null, false);
                return;
            }
            string classId = CharacterServer.ByName(CharacterServer.CharacterOf(peer.m_uid))?.ClassId;
            AbilityDef ability = AbilityOf(classId, name);
            // Unknown and utility abilities are not judged.
            if (ability == null || ability.Utility) return;
            AbilityUses++;
            if (!Paces.TryGetValue(peer.m_uid, out var pace)) Paces[peer.m_uid] = pace = new AcAbilityPace();
            bool exempt = Listed(AbilityExempt, name);
            int releases = Listed(AbilityDouble, name) ? 2 : 1;
            // Abilities with haste charges may bank four uses, others two.
            int charges = ability.HasteCharges ? 4 : 2;
            // Exempt abilities are judged with a zero cooldown, leaving only the global cooldown,
            // and AcAbilityPace returns a problem text when uses come too fast.
            string problem = pace.Note(name, Time.time, exempt ? 0f : ability.Cooldown, AbilityRunner.OnGlobalCooldown(ability), charges, AbilityTolerance?.Value ?? AcAbilityPace.DefaultTolerance, AcAbilityPace.DefaultMinCooldownFactor, releases);
            if (problem != null)
                AntiCheatIncidents.Record("abilities", AcSeverity.Medium, peer.m_uid, problem, Nums("cooldown", ability.Cooldown), null, false);
            // Energy classes are also charged half each ability's listed cost against an energy
            // budget, with the ability's gain credited; exempt abilities are not charged.
            if (ClassRegistry.Get(classId)?.Resource == ResourceType.Energy && !exempt)
            {
                if (!Energies.TryGetValue(peer.m_uid, out var energy)) Energies[peer.m_uid] = energy = new AcEnergyBudget();
                string overspent = energy.Spend(Time.time, ability.ResourceCost * 0.5f, ability.ResourceGain);
                if (overspent != null)
                    AntiCheatIncidents.Record("abilities", AcSeverity.Medium, peer.m_uid, overspent, Nums("cost", ability.ResourceCost), null, false);
            }
        }

        /// <summary>
        /// Per-peer hover trackers and the time of their last sample, which gives the elapsed time
        /// passed to AcHover.
        /// </summary>
        private static readonly Dictionary<long, AcHover> Hovers = new Dictionary<long, AcHover>();
        private static readonly Dictionary<long, float> HoverAt = new Dictionary<long, float>();
        /// <summary>
        /// Resolved by reflection once; when it is missing BuildBelow reports a build under every
        /// player, which keeps hover reports from being raised.
        /// </summary>
        private static readonly MethodInfo FindObjectsMethod = AccessTools.Method(typeof(ZDOMan), "FindObjects");
        private static readonly Dictionary<int, bool> PiecePrefab = new Dictionary<int, bool>();

        /// <summary>
        /// Feeds the peer's height over the ground to its hover tracker and records an incident
        /// when the tracker says one is due and no build piece stands below.
        /// </summary>
        private static void CheckHover(ZNetPeer peer, Vector3 pos, bool exempt)
        {
            if (!Dedicated || !AntiCheatIncidents.On("movement") || !ServerSimulation.Enabled || ZoneSystem.instance == null) return;
            long uid = peer.m_uid;
            if (!Hovers.TryGetValue(uid, out var hover)) Hovers[uid] = hover = new AcHover();
            // The first sample has no elapsed time.
            float elapsed = HoverAt.TryGetValue(uid, out float lastAt) ? Time.time - lastAt : 0f;
            HoverAt[uid] = Time.time;
            bool moveAbility = LastMoveAbility.TryGetValue(uid, out float movedAt) && Time.time - movedAt < 4f;
            bool announced = Announcements.TryGetValue(uid, out var announcement) && Time.time <= announcement.Until;
            // Movement abilities, a live teleport announcement, game masters, flights, mounts or
            // nearby vehicles and unloaded zones all exempt the sample.
            exempt |= moveAbility || announced || CharacterServer.IsGmPeer(uid) || OnFlight(uid) || Carried(peer, pos) || !ZoneSystem.instance.IsZoneLoaded(pos);
            float ground = float.NaN;
            // Ground is the higher of the solid surface and the water level; it stays NaN when the
            // height can't be read or the sample is exempt.
            if (!exempt && ZoneSystem.instance.GetSolidHeight(pos, out float solid, 1))
                ground = Mathf.Max(solid, ZoneSystem.instance.m_waterLevel);
            if (!hover.Step(elapsed, pos.y, ground, exempt, FlyHeight?.Value ?? AcHover.DefaultHeight, FlySeconds?.Value ?? AcHover.DefaultSeconds)) return;
            // A piece under the player resets the hover streak and its reported flag instead of
            // reporting.
            if (BuildBelow(pos))
            {
                hover.Seconds = 0f;
                hover.Reported = false;
                return;
            }
            HoverReports++;
            AntiCheatIncidents.Record("movement", AcSeverity.High, uid,
                string.Format("hovered {0:0} m above the ground for {1:0} s without coming down", pos.y - ground, hover.Seconds),
                Nums("height", pos.y - ground, "seconds", hover.Seconds), pos, false);
        }

        // Whether a build piece stands under the player (or that can't be told).
        private static bool BuildBelow(Vector3 pos)
        {
            if (FindObjectsMethod == null || ZDOMan.instance == null || ZNetScene.instance == null) return true;
            var near = new List<ZDO>();
            Vector2s zone = ZoneSystem.GetZone(pos);
            try
            {
                // Searches the player's zone and the eight around it through the reflected ZDOMan
                // method.
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        FindObjectsMethod.Invoke(ZDOMan.instance, new object[] { new Vector2s(zone.x + dx, zone.y + dy), near, new HashSet<ZoneSystem.SectorIndex>() });
            }
            catch (Exception)
            {
                return true;
            }
            foreach (ZDO zdo in near)
            {
                Vector3 p = zdo.GetPosition();
                // Pieces count when at most one metre above and 60 m below the player and within 8
                // m on the ground plane.
                if (p.y > pos.y + 1f || pos.y - p.y > 60f || Utils.DistanceXZ(p, pos) > 8f) continue;
                int prefab = zdo.GetPrefab();
                if (!PiecePrefab.TryGetValue(prefab, out bool piece))
                    PiecePrefab[prefab] = piece = ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Piece>() != null;
                if (piece) return true;
            }
            return false;
        }

        /// <summary>
        /// Cache of how each prefab is guarded by the ownership check.
        /// </summary>
        private static readonly Dictionary<int, Guard> GuardOf = new Dictionary<int, Guard>();

        /// <summary>
        /// Carts, ships and tombstones are never guarded, even though they may hold containers;
        /// then wards, containers and boss characters in that order. Prefabs not found are not
        /// cached.
        /// </summary>
        private static Guard GuardKind(int prefab)
        {
            if (GuardOf.TryGetValue(prefab, out Guard kind)) return kind;
            GameObject go = ZNetScene.instance?.GetPrefab(prefab);
            if (go == null) return Guard.None;
            kind = Guard.None;
            if (go.GetComponent<Vagon>() != null || go.GetComponent<Ship>() != null || go.GetComponent<TombStone>() != null)
                kind = Guard.None;
            else if (go.GetComponent<PrivateArea>() != null)
                kind = Guard.Ward;
            else if (go.GetComponent<Container>() != null)
                kind = Guard.Chest;
            else
            {
                Character character = go.GetComponent<Character>();
                if (character != null && character.m_boss) kind = Guard.Boss;
            }
            return GuardOf[prefab] = kind;
        }

        // Notes chests, wards and bosses a player's game claims without a hand-over, before the data is applied.
        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPrefix]
        private static void ZDOMan_RPC_ZDOData_Guard(ZRpc rpc, ZPackage pkg, out List<Grab> __state)
        {
            __state = null;
            if (pkg == null || !Dedicated || !ServerSimulation.Enabled || !AntiCheatIncidents.On("ownership")) return;
            long sender = PeerOf(rpc);
            if (sender == 0L) return;
            int start = pkg.GetPos();
            try
            {
                int invalid = pkg.ReadInt();
                for (int i = 0; i < invalid; i++) pkg.ReadZDOID();
                long server = ZDOMan.GetSessionID();
                while (pkg.GetPos() < pkg.Size())
                {
                    ZDOID id = pkg.ReadZDOID();
                    if (id.IsNone()) break;
                    ushort ownerRevision = pkg.ReadUShort();
                    pkg.ReadUInt();
                    long owner = pkg.ReadLong();
                    pkg.ReadVector3();
                    int size = pkg.ReadInt();
                    pkg.SetPos(pkg.GetPos() + size);
                    // Only entries that name the sender as their new owner are of interest.
                    if (owner != sender) continue;
                    ZDO zdo = ZDOMan.instance.GetZDO(id);
                    if (zdo == null) continue;
                    long prevOwner = zdo.GetOwner();
                    if (prevOwner == sender) continue;
                    Guard kind = GuardKind(zdo.GetPrefab());
                    if (kind == Guard.None) continue;
                    // Bosses are not guarded while the hybrid simulation mode is on.
                    if (kind == Guard.Boss && ServerSimulation.HybridNow) continue;
                    // A previous owner counts as another player only if it is neither nobody nor
                    // the server and is still connected.
                    bool otherPlayer = prevOwner != 0L && prevOwner != server && ZNet.instance.GetPeer(prevOwner) != null;
                    // AcOwnership.Grab decides from the owners and revisions whether this change
                    // is a takeover without a hand-over.
                    if (!AcOwnership.Grab(sender, prevOwner, owner, ownerRevision, zdo.OwnerRevision, server, id.UserID == sender, otherPlayer)) continue;
                    // The snapshot holds the values the game is about to overwrite, so the postfix
                    // can put them back.
                    var grab = new Grab { Id = id, Kind = kind, Sender = sender, PrevOwner = prevOwner, Creator = zdo.GetLong(ZDOVars.s_creator, 0L) };
                    if (kind == Guard.Chest) grab.Items = zdo.GetString(ZDOVars.s_items, "");
                    if (kind == Guard.Boss) grab.Health = zdo.GetFloat(ZDOVars.s_health, -1f);
                    if (kind == Guard.Ward)
                    {
                        grab.Enabled = zdo.GetBool(ZDOVars.s_enabled, false);
                        grab.Permitted = zdo.GetInt(ZDOVars.s_permitted, 0);
                        // At most 64 permitted users are copied.
                        for (int i = 0; i < grab.Permitted && i < 64; i++)
                            grab.Users.Add(new KeyValuePair<long, string>(zdo.GetLong("pu_id" + i, 0L), zdo.GetString("pu_name" + i, "")));
                    }
                    (__state ?? (__state = new List<Grab>())).Add(grab);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
        [HarmonyPostfix]
        private static void ZDOMan_RPC_ZDOData_Restore(List<Grab> __state)
        {
            if (__state == null) return;
            bool enforce = AntiCheatIncidents.Enforced("ownership");
            foreach (Grab grab in __state)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(grab.Id);
                if (zdo == null) continue;
                OwnershipGrabs++;
                string name = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name ?? "?";
                bool fromServer = grab.PrevOwner == ZDOMan.GetSessionID();
                string ranBy = fromServer ? "the server" : "another player's game";
                AntiCheatIncidents.Record("ownership", AcSeverity.High, grab.Sender,
                    "took over " + name + " (" + grab.Kind.ToString().ToLowerInvariant() + ") that " + ranBy + " ran, without a hand-over" + (enforce ? "; given back" : ""),
                    Nums("ownerBefore", fromServer ? 0 : 1), zdo.GetPosition(), false);
                if (!enforce) continue;
                if (grab.Kind == Guard.Chest) zdo.Set(ZDOVars.s_items, grab.Items ?? "");
                if (grab.Kind == Guard.Boss && grab.Health >= 0f) zdo.Set(ZDOVars.s_health, grab.Health);
                if (grab.Kind == Guard.Ward)
                {
                    zdo.Set(ZDOVars.s_enabled, grab.Enabled);
                    zdo.Set(ZDOVars.s_permitted, grab.Users.Count, false);
                    for (int i = 0; i < grab.Users.Count; i++)
                    {
                        zdo.Set("pu_id" + i, grab.Users[i].Key);
                        zdo.Set("pu_name" + i, grab.Users[i].Value);
                    }
                }
                if (grab.Creator != 0L) zdo.Set(ZDOVars.s_creator, grab.Creator);
                // Returning ownership to the server after restoring the values keeps the client
                // from overwriting them again.
                ZdoTake.ToServer(zdo);
                OwnershipRestored++;
            }
        }

        /// <summary>
        /// Bosses seen awake on the dedicated server, and each one's last health and drop meter.
        /// </summary>
        private static readonly HashSet<ZDOID> Bosses = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, BossHp> BossHps = new Dictionary<ZDOID, BossHp>();

        [HarmonyPatch(typeof(Character), "Awake")]
        [HarmonyPostfix]
        private static void Character_Awake_Boss(Character __instance)
        {
            // Only bosses with a valid network view are tracked; entries are dropped by
            // CheckBosses when their ZDO is gone.
            if (__instance == null || !__instance.m_boss || !Dedicated) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid()) Bosses.Add(view.GetZDO().m_uid);
        }

        // A boss a player's game runs may lose health no faster than everyone near could deal; more is put back.
        private static void CheckBosses(List<ZNetPeer> peers)
        {
            // Compares each boss's health loss over the damage window with what the players within
            // 100 m could deal. Only bosses run by a player's game are judged, and a loss over
            // twice that sum is reported and, when enforced, undone.
            if (Bosses.Count == 0 || !AntiCheatIncidents.On("damage")) return;
            long server = ZDOMan.GetSessionID();
            float window = Mathf.Clamp(DamageWindow?.Value ?? AcDamage.DefaultWindow, 5f, 120f);
            foreach (ZDOID id in Bosses.ToList())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    Bosses.Remove(id);
                    BossHps.Remove(id);
                    continue;
                }
                if (!BossHps.TryGetValue(id, out var hp)) BossHps[id] = hp = new BossHp();
                float health = zdo.GetFloat(ZDOVars.s_health, -1f);
                float last = hp.Last;
                hp.Last = health;
                long owner = zdo.GetOwner();
                // Last is updated before the skip, so the next tick compares with the current
                // health; server-run, unowned, unknown or unchanged health is skipped.
                if (health < 0f || last < 0f || owner == server || owner == 0L || health >= last) continue;
                double lost = hp.Drop.Add(Time.time, last - health, window);
                Vector3 at = zdo.GetPosition();
                float allowed = 0f;
                foreach (ZNetPeer peer in peers)
                {
                    ZDO body = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (body == null || Vector3.Distance(body.GetPosition(), at) > 100f) continue;
                    int level = LevelOfPeer(peer.m_uid);
                    allowed += AcDamage.WindowCeiling(level, window, DamageDpsFactor?.Value ?? AcDamage.DefaultDpsFactor, DamageHitFactor?.Value ?? AcDamage.DefaultHitFactor, TierWeapon(level));
                }
                // With two nearby players allowed 5000 each, a loss of 25000 in the window is over
                // 20000 and is reported; with no players near, nothing is judged.
                if (allowed <= 0f || lost <= allowed * 2f) continue;
                BossHpReports++;
                string name = ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.name ?? "boss";
                AntiCheatIncidents.Record("damage", AcSeverity.High, owner,
                    string.Format("{0}, run by this player's game, lost {1:0} health in {2:0} s ({3:0.0}x what everyone near could deal)", name, lost, window, lost / allowed),
                    Nums("lost", lost, "allowed", allowed, "health", health), at, false);
                hp.Drop.Sum(Time.time + window * 2f, window);
                if (AntiCheatIncidents.Enforced("damage"))
                {
                    // Restores the health from the previous tick and hands the boss to the server
                    // so the client can't apply the loss again.
                    zdo.Set(ZDOVars.s_health, last);
                    hp.Last = last;
                    ZdoTake.ToServer(zdo);
                }
            }
        }

        /// <summary>
        /// Kill history per character name, and a field accessor for the game's last hit on a
        /// character.
        /// </summary>
        private static readonly Dictionary<string, Kills> KillsOf = new Dictionary<string, Kills>();
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit = AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        private static void Character_OnDeath_Farm(Character __instance)
        {
            // Notes each non-player death whose last hit came from a connected player's character,
            // timestamped in Unix seconds.
            if (__instance == null || __instance.IsPlayer() || !Dedicated || !AntiCheatIncidents.On("farming")) return;
            HitData last;
            try
            {
                last = LastHit(__instance);
            }
            catch (Exception)
            {
                return;
            }
            if (last == null || last.m_attacker.IsNone()) return;
            ZNetPeer killer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_characterID == last.m_attacker);
            if (killer == null) return;
            string character = CharacterServer.CharacterOf(killer.m_uid);
            if (character == null) return;
            KillsSeen++;
            NoteKill(killer.m_uid, character, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d, __instance.transform.position, false);
        }

        /// <summary>
        /// Appends the kill time and place, trimming the oldest 1000 once more than 4000 are held.
        /// Judges at most every 300 seconds unless forced and records an incident at most every
        /// 7200 seconds, but returns the pattern found whenever it judges.
        /// </summary>
        internal static string NoteKill(long peerUid, string name, double now, Vector3 at, bool force = false)
        {
            if (!KillsOf.TryGetValue(name, out var kills)) KillsOf[name] = kills = new Kills();
            kills.T.Add(now);
            kills.P.Add(new KeyValuePair<float, float>(at.x, at.z));
            if (kills.T.Count > 4000)
            {
                kills.T.RemoveRange(0, 1000);
                kills.P.RemoveRange(0, 1000);
            }
            if (now - kills.Judged < 300d && !force) return null;
            kills.Judged = now;
            double hours = FarmHours != null ? FarmHours.Value : AcFarm.DefaultHours;
            double regularity = FarmCv != null ? FarmCv.Value : AcFarm.DefaultCv;
            string pattern = AcFarm.Judge(kills.T, kills.P, now, hours, regularity);
            if (pattern == null || now - kills.Reported < 7200d) return pattern;
            kills.Reported = now;
            AntiCheatIncidents.Record("farming", AcSeverity.Low, peerUid, "farming pattern: " + pattern, null, at, false);
            return pattern;
        }

        /// <summary>
        /// Compares skill growth between two saves through AcSkills, ignoring skills whose growth
        /// is capped; failures are only logged. Nothing is judged when the earlier save has no
        /// skills.
        /// </summary>
        public static void CheckSkills(long peerUid, string account, string name, SaveSummary before, SaveSummary now, float seconds)
        {
            if (before == null || now == null || !Dedicated || !AntiCheatIncidents.On("skills") || before.Skills.Count == 0) return;
            try
            {
                var capped = new HashSet<int>(now.Skills.Keys.Where(k => LevelSync.GrowthCapped((Skills.SkillType)k)));
                string problem = AcSkills.Problem(now.Level, LevelSync.SkillPerLevelCfg?.Value ?? 2f, before.Skills, now.Skills, capped,
                    now.Level - before.Level, seconds / 60f, k => ((Skills.SkillType)k).ToString());
                if (problem != null)
                    AntiCheatIncidents.Record("skills", AcSeverity.Medium, peerUid, problem, Nums("level", now.Level), null, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Anti-cheat skill check: " + e.Message);
            }
        }

        /// <summary>
        /// Settings each peer's previous answer differed on, used to report only repeated
        /// differences.
        /// </summary>
        private static readonly Dictionary<long, HashSet<string>> ConfigSuspects = new Dictionary<long, HashSet<string>>();

        /// <summary>
        /// Hash of each server-set setting's invariant string, keyed "Section.Key"; client and
        /// server both build it this way so equal values give equal hashes.
        /// </summary>
        internal static Dictionary<string, string> ConfigHashes()
        {
            var hashes = new Dictionary<string, string>();
            foreach (ConfigEntryBase entry in ServerConfig.Entries)
            {
                if (entry?.Definition == null) continue;
                hashes[entry.Definition.Section + "." + entry.Definition.Key] = AcConfig.ValueHash(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            }
            return hashes;
        }

        // Only settings that differ in two answers in a row are reported.
        private static void CheckConfig(ZNetPeer peer, Dictionary<string, string> client)
        {
            if (!Dedicated || !AntiCheatIncidents.On("config")) return;
            List<string> differences = AcConfig.Differences(ConfigHashes(), client);
            ConfigSuspects.TryGetValue(peer.m_uid, out var before);
            ConfigSuspects[peer.m_uid] = new HashSet<string>(differences);
            List<string> repeated = before == null ? new List<string>() : differences.Where(before.Contains).ToList();
            if (repeated.Count == 0) return;
            AntiCheatIncidents.Record("config", AcSeverity.Medium, peer.m_uid,
                string.Format("{0} server-set setting(s) differ on the player's game: {1}", repeated.Count, string.Join(", ", repeated.Take(8).ToArray())),
                Nums("count", repeated.Count), null, false);
        }

        /// <summary>
        /// Runs the boss check, whose errors are only logged, then prunes damage meters idle for
        /// more than 60 seconds and per-peer maps left empty.
        /// </summary>
        private static void DetectTick(List<ZNetPeer> peers)
        {
            if (!Dedicated) return;
            try
            {
                CheckBosses(peers);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Anti-cheat boss check: " + e.Message);
            }
            foreach (long uid in Meters.Keys.ToList())
            {
                Dictionary<ZDOID, AcDpsMeter> meters = Meters[uid];
                foreach (ZDOID stale in meters.Where(kv => Time.time - kv.Value.LastAt > 60d).Select(kv => kv.Key).ToList())
                    meters.Remove(stale);
                if (meters.Count == 0) Meters.Remove(uid);
            }
        }

        /// <summary>
        /// Drops a departed peer from the detectors' maps; called by ServerTick's cleanup.
        /// </summary>
        private static void ForgetDetect(long uid)
        {
            Meters.Remove(uid);
            LastMoveAbility.Remove(uid);
            Paces.Remove(uid);
            Energies.Remove(uid);
            Hovers.Remove(uid);
            HoverAt.Remove(uid);
            Bridges.Remove(uid);
            ConfigSuspects.Remove(uid);
        }

        /// <summary>
        /// These entry points do nothing unless the test bridge is on.
        /// </summary>
        public static bool TestJudgeHit(ZNetPeer peer, ZDO victim, HitData hit)
        {
            return TestBridge.Enabled && JudgeHit(peer, victim, hit);
        }

        public static string TestKill(long peerUid, string name, double at, Vector3 where, bool judge)
        {
            if (!TestBridge.Enabled) return null;
            return NoteKill(peerUid, name, at, where, judge);
        }

        public static void TestForgetKills(string name)
        {
            if (TestBridge.Enabled && name != null) KillsOf.Remove(name);
        }

        /// <summary>
        /// Counters and flags for the admin view.
        /// </summary>
        public static object DetectState()
        {
            return new
            {
                hitsJudged = HitsJudged,
                hitsOver = HitsOver,
                hitsClamped = HitsClamped,
                hitsDropped = HitsDropped,
                abilityUses = AbilityUses,
                hoverReports = HoverReports,
                ownershipGrabs = OwnershipGrabs,
                ownershipRestored = OwnershipRestored,
                bossHpReports = BossHpReports,
                bosses = Bosses.Count,
                killsSeen = KillsSeen,
                bridges = Bridges.ToArray(),
                incidents = AntiCheatIncidents.Recorded,
                flooded = AntiCheatIncidents.Flooded,
            };
        }

        /// <summary>
        /// Settings bound in BindQol; null until then, and On treats an unbound switch as on.
        /// </summary>
        public static ConfigEntry<bool> WandRateCheck;
        public static ConfigEntry<bool> ModuleScan;
        public static ConfigEntry<bool> FootSpeedCheck;
        public static ConfigEntry<bool> BuildDistanceCheck;
        public static ConfigEntry<float> WandRateTolerance;
        public static ConfigEntry<float> WandRateWindow;
        public static ConfigEntry<float> FootSpeedTolerance;
        public static ConfigEntry<float> FootSpeedBase;
        public static ConfigEntry<float> FootSpeedSeconds;
        public static ConfigEntry<float> MaxBuildDistance;
        public static long WandDropped;
        public static long FootReports;
        public static long BuildRemoved;

        /// <summary>
        /// Binds these settings and then the detection settings.
        /// </summary>
        public static void BindQol(ConfigFile config)
        {
            WandRateCheck = ServerConfig.Bind<bool>(config, "AntiCheat", "WandRateCheck", true, "The server drops wand shots that arrive faster than the fastest possible wand (minimum interval less the tolerance) over a short window, and reports the player once a minute");
            WandRateTolerance = ServerConfig.Bind<float>(config, "AntiCheat", "WandRateTolerance", 0.25f, "Fraction of the minimum wand shot interval allowed as network jitter (0.25: shots 25% faster than the limit still pass)");
            WandRateWindow = ServerConfig.Bind<float>(config, "AntiCheat", "WandRateWindow", 5f, "Seconds the wand shot rate is measured over");
            ModuleScan = ServerConfig.Bind<bool>(config, "AntiCheat", "ModuleScan", true, "The client's answer lists the game's loaded native modules and flags Cheat Engine's injected DLLs (speedhack, vehdebug, luaclient, winhook, allochook, dbk), kicked as for a running cheat tool");
            FootSpeedCheck = ServerConfig.Bind<bool>(config, "AntiCheat", "FootSpeedCheck", true, "Report (no kick) a player who keeps moving on foot faster than the fastest run with every known buff");
            FootSpeedBase = ServerConfig.Bind<float>(config, "AntiCheat", "FootSpeedBase", 9.1f, "Fastest unbuffed run (m/s): Valheim's 7 with the Run skill at 100");
            FootSpeedTolerance = ServerConfig.Bind<float>(config, "AntiCheat", "FootSpeedTolerance", 1.35f, "Allowed multiple of the fastest run (known buffs included) before a move counts as too fast");
            FootSpeedSeconds = ServerConfig.Bind<float>(config, "AntiCheat", "FootSpeedSeconds", 8f, "Seconds in a row above the limit before it is reported (at most once every 3 minutes)");
            BuildDistanceCheck = ServerConfig.Bind<bool>(config, "AntiCheat", "BuildDistanceCheck", true, "The server removes a player-placed piece farther from its builder than MaxBuildDistance and reports it (dedicated server only; no refund)");
            MaxBuildDistance = ServerConfig.Bind<float>(config, "AntiCheat", "MaxBuildDistance", 40f, "Farthest a piece may be placed from its builder (m): the build camera's radius 25 + Valheim's place distance 8 + a margin. Never below the camera radius + 15");
            BindDetect(config);
        }

        /// <summary>
        /// True only on a dedicated server; most detectors run only then.
        /// </summary>
        private static bool Dedicated => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

        private static bool On(ConfigEntry<bool> e) => e == null || e.Value;

        /// <summary>
        /// Stable hashes of the damage RPC and the player prefab, compared with incoming method and
        /// prefab hashes.
        /// </summary>
        private static readonly int DamageHash = "RPC_Damage".GetStableHashCode();
        private static readonly int PlayerHash = "Player".GetStableHashCode();
        /// <summary>
        /// Recent wand shot times per peer and when each was last reported.
        /// </summary>
        private static readonly Dictionary<long, Queue<float>> WandShots = new Dictionary<long, Queue<float>>();
        private static readonly Dictionary<long, float> WandReported = new Dictionary<long, float>();

        // A wand fires every 0.55 s at the fastest.
        public static int WandShotsAllowed =>
            (int)Mathf.Floor(Mathf.Max(1f, WandRateWindow?.Value ?? 5f) / (0.55f * (1f - Mathf.Clamp(WandRateTolerance?.Value ?? 0.25f, 0f, 0.6f)))) + 2;

        /// <summary>
        /// Keeps the shot times inside the window and refuses a shot once the allowed count is
        /// reached; refused shots are not queued. With the defaults, 5 / (0.55 × 0.75) is about
        /// 12.1, floored to 12, plus 2 gives 14 shots per five seconds.
        /// </summary>
        public static bool WandTooFast(long peer, float now)
        {
            if (!WandShots.TryGetValue(peer, out var shots)) WandShots[peer] = shots = new Queue<float>();
            float window = Mathf.Max(1f, WandRateWindow?.Value ?? 5f);
            while (shots.Count > 0 && now - shots.Peek() > window) shots.Dequeue();
            if (shots.Count >= WandShotsAllowed) return true;
            shots.Enqueue(now);
            return false;
        }

        // Routed RPCs from players: ability releases, hits (judged and, when too fast from a wand, dropped).
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyPrefix]
        private static bool ZRoutedRpc_RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
        {
            _clampVictim = ZDOID.None;
            if (pkg == null || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
            bool wands = On(WandRateCheck);
            bool damage = Dedicated && AntiCheatIncidents.On("damage");
            bool abilities = Dedicated && AntiCheatIncidents.On("abilities");
            if (!wands && !damage && !abilities) return true;
            int start = pkg.GetPos();
            try
            {
                // Three header longs are skipped to reach the target and method hash.
                pkg.ReadLong();
                pkg.ReadLong();
                pkg.ReadLong();
                ZDOID target = pkg.ReadZDOID();
                int method = pkg.ReadInt();
                if (method == SpellFxHash)
                {
                    // Spell effects are only observed and always passed on.
                    if (abilities) OnSpellFx(ZNet.instance.GetPeer(PeerOf(rpc)), pkg.ReadPackage());
                    return true;
                }
                if (method != DamageHash || target.IsNone()) return true;
                ZNetPeer peer = ZNet.instance.GetPeer(PeerOf(rpc));
                if (peer == null) return true;
                ZDO victim = ZDOMan.instance?.GetZDO(target);
                if (victim == null) return true;
                // The hit is read from a copy of its bytes so the original package is not
                // consumed.
                var hitPkg = new ZPackage(pkg.ReadPackage().GetArray());
                var hit = new HitData();
                hit.Deserialize(ref hitPkg);
                if (damage && JudgeHit(peer, victim, hit)) return false;
                // Wand shots at players are not rate-limited.
                if (!wands || victim.GetPrefab() == PlayerHash) return true;
                if (!Wands.IsShot(hit) || !WandTooFast(peer.m_uid, Time.time)) return true;
                WandDropped++;
                // A dropping peer is reported at most once a minute.
                if (!WandReported.TryGetValue(peer.m_uid, out float reportedAt) || Time.time - reportedAt >= 60f)
                {
                    WandReported[peer.m_uid] = Time.time;
                    Report(peer.m_socket?.GetHostName(), peer.m_playerName,
                        string.Format("wand shots faster than possible: over {0} hits in {1:0.#} s (a wand fires every {2:0.##} s at the fastest); the extra hits were dropped", WandShotsAllowed, WandRateWindow.Value, 0.55f), true);
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                pkg.SetPos(start);
            }
        }

        /// <summary>
        /// Runs even when the game's handler throws, so a clamp can't leak into a later damage
        /// call.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        [HarmonyFinalizer]
        private static void ZRoutedRpc_RPC_RoutedRPC_Done()
        {
            _clampVictim = ZDOID.None;
        }

        /// <summary>
        /// Module file names and prefixes compared with the lowercased names of modules loaded in
        /// the game process.
        /// </summary>
        private static readonly string[] CheatModules = { "speedhack-i386.dll", "speedhack-x86_64.dll", "vehdebug-i386.dll", "vehdebug-x86_64.dll", "luaclient-i386.dll", "luaclient-x86_64.dll" };
        private static readonly string[] CheatModulePrefixes = { "winhook", "allochook", "dbk64", "dbk32", "cheatengine" };
        /// <summary>
        /// Result cached per nonce, with the CheatModules array serving as the lock object.
        /// </summary>
        private static string _moduleNonce;
        private static string _moduleResult;

        /// <summary>
        /// Lists flagged modules of the current process, as "module name" entries joined by commas.
        /// Returns empty when the scan is switched off; a failed scan gives what was found before
        /// it failed.
        /// </summary>
        private static string LoadedCheatModules(string nonce)
        {
            if (!On(ModuleScan)) return "";
            lock (CheatModules)
            {
                if (_moduleNonce == nonce && _moduleResult != null) return _moduleResult;
                var found = new List<string>();
                try
                {
                    foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                    {
                        string name;
                        try
                        {
                            name = module.ModuleName.ToLowerInvariant();
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (CheatModules.Contains(name) || CheatModulePrefixes.Any(p => name.StartsWith(p))) found.Add("module " + name);
                    }
                }
                catch (Exception)
                {
                }
                _moduleNonce = nonce;
                return _moduleResult = string.Join(", ", found.Distinct().ToArray());
            }
        }

        /// <summary>
        /// Per-peer on-foot tracker with its own movement clock.
        /// </summary>
        private static readonly Dictionary<long, Foot> Feet = new Dictionary<long, Foot>();

        /// <summary>
        /// With the defaults and no road bonus: 9.1 × 1.27 × 1.35, about 15.6 m/s; the tolerance
        /// never lowers it.
        /// </summary>
        public static float FootSpeedLimit =>
            (FootSpeedBase?.Value ?? 9.1f) * (1.27f + RoadSpeed.BonusValue) * Mathf.Max(1f, FootSpeedTolerance?.Value ?? 1.35f);

        /// <summary>
        /// A mount out or any vehicle within 15 m means the player may be carried.
        /// </summary>
        private static bool Carried(ZNetPeer peer, Vector3 pos)
        {
            return MountServer.HasMountOut(peer.m_playerName) || VehicleAccessServer.AnyVehicleNear(pos, 15f);
        }

        /// <summary>
        /// Counts consecutive samples faster than FootSpeedLimit and reports when the streak lasts
        /// long enough. Steps over under half a second or over three seconds, stalled clocks and
        /// hitches reset the streak.
        /// </summary>
        private static void CheckFootSpeed(ZNetPeer peer, Vector3 pos, bool ghost, bool granted, bool hitch = false)
        {
            if (!On(FootSpeedCheck) || !Dedicated) return;
            long uid = peer.m_uid;
            if (!Feet.TryGetValue(uid, out var foot)) Feet[uid] = foot = new Foot();
            AcMoveClock.Step step = foot.Clock.Sample(Time.realtimeSinceStartupAsDouble, pos.x, pos.z);
            float lastY = foot.LastY;
            foot.LastY = pos.y;
            if (step.First) return;
            if (step.Unchanged)
            {
                foot.Streak = 0;
                return;
            }
            float seconds = step.Seconds;
            if (seconds < 0.5f || seconds > 3f || step.Stalled || hitch)
            {
                foot.Streak = 0;
                return;
            }
            float speed = step.Dist / seconds;
            float climb = Mathf.Abs(pos.y - lastY) / seconds;
            // Steps that look like being carried, teleported or flying, or that climb over 5 m/s
            // or exceed 60 m/s, reset the streak and start six quiet seconds.
            if (ghost || granted || climb > 5f || speed > 60f || CharacterServer.IsGmPeer(uid) || Carried(peer, pos))
            {
                foot.Streak = 0;
                foot.Quiet = Time.time + 6f;
                return;
            }
            if (Time.time < foot.Quiet || speed <= FootSpeedLimit)
            {
                foot.Streak = 0;
                return;
            }
            foot.Streak++;
            // ServerTick samples once a second, so the streak roughly counts seconds; at least two
            // are needed and reports are 180 seconds apart.
            if (foot.Streak < Mathf.Max(2f, FootSpeedSeconds?.Value ?? 8f) || Time.time - foot.Reported < 180f) return;
            foot.Reported = Time.time;
            FootReports++;
            Report(peer.m_socket?.GetHostName(), peer.m_playerName,
                string.Format("ran {0:0.0} m/s on foot for {1} s in a row (the limit is {2:0.0} m/s with every buff and the tolerance)", speed, foot.Streak, FootSpeedLimit), true);
            AntiCheatIncidents.Record("movement", AcSeverity.Medium, uid,
                string.Format("ran {0:0.0} m/s on foot for {1} s in a row (limit {2:0.0} m/s)", speed, foot.Streak, FootSpeedLimit),
                new Dictionary<string, double>
                {
                    ["speed"] = Math.Round((double)speed, 1),
                    ["limit"] = Math.Round((double)FootSpeedLimit, 1),
                    ["seconds"] = foot.Streak,
                }, pos, true);
        }

        /// <summary>
        /// ZDO ids of pieces clients created, with the time, so Piece.Awake can tell a fresh
        /// placement from a piece loaded from the world.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> FreshPieces = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Never below the build camera radius plus 15; with a radius of 25 and the default 40 it
        /// is 40.
        /// </summary>
        public static float BuildDistanceLimit => Mathf.Max(MaxBuildDistance?.Value ?? 40f, BuildCamera.Radius + 15f);

        // Pieces a player's game creates, noted so Piece.Awake can tell them from pieces loaded from the world.
        [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) })]
        [HarmonyPostfix]
        private static void ZDOMan_CreateNewZDO(ZDOID uid, ZDO __result)
        {
            if (__result == null || uid.IsNone() || uid.UserID == ZDOMan.GetSessionID() || !On(BuildDistanceCheck) || !Dedicated) return;
            int prefab = __result.GetPrefab();
            if (prefab != 0 && ZNetScene.instance?.GetPrefab(prefab)?.GetComponent<Piece>() == null) return;
            if (FreshPieces.Count > 500)
            {
                foreach (ZDOID stale in FreshPieces.Where(kv => Time.time - kv.Value > 60f).Select(kv => kv.Key).ToList())
                    FreshPieces.Remove(stale);
            }
            FreshPieces[uid] = Time.time;
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void Piece_Awake(Piece __instance)
        {
            if (!On(BuildDistanceCheck) || !Dedicated || TestBridge.Enabled) return;
            try
            {
                CheckBuilt(__instance);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Anti-cheat build check: " + e.Message);
            }
        }

        /// <summary>
        /// Removes a piece that a client placed within the last 30 seconds, created by that owner's
        /// own character, too far from where the character stands. The limit gets 3 m of slack, 15
        /// more near a vehicle and 60 more inside a jump window.
        /// </summary>
        private static void CheckBuilt(Piece piece)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            long owner = zdo.GetOwner();
            if (owner == 0L || owner == ZDOMan.GetSessionID()) return;
            if (!FreshPieces.TryGetValue(zdo.m_uid, out float createdAt) || Time.time - createdAt > 30f) return;
            FreshPieces.Remove(zdo.m_uid);
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator == 0L || creator != (CharacterServer.ByName(CharacterServer.CharacterOf(owner))?.PlayerId ?? -1L)) return;
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            if (peer == null || peer.m_characterID.IsNone() || CharacterServer.IsGmPeer(owner)) return;
            ZDO body = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (body == null) return;
            Vector3 stood = body.GetPosition();
            float limit = BuildDistanceLimit + 3f;
            if (VehicleAccessServer.AnyVehicleNear(stood, 15f)) limit += 15f;
            if (JumpUntil.TryGetValue(owner, out float jumpUntil) && Time.time < jumpUntil) limit += 60f;
            float distance = Vector3.Distance(stood, piece.transform.position);
            if (distance <= limit) return;
            Report(peer.m_socket?.GetHostName(), peer.m_playerName,
                string.Format("placed {0} {1:0} m from where they stood (limit {2:0} m); the piece was removed", piece.name.Replace("(Clone)", ""), distance, limit), true);
            BuildRemoved++;
            // The server takes ownership before destroying the piece so the destroy is carried out
            // by the owner.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetScene.instance.Destroy(piece.gameObject);
        }

        /// <summary>
        /// One unapproved file or owner as the admin console sees it, with first and last report
        /// times in Unix seconds.
        /// </summary>
        public class PendingFile
        {
            public string Hash;
            public string What;
            public string Player;
            public string Account;
            public long FirstSeen;
            public long LastSeen;
            public int Count;
        }

        /// <summary>
        /// Shape of anticheat_whitelist.json: hash to description, approved patch owners, and the
        /// two rules; learn mode is on for a new list.
        /// </summary>
        public class Whitelist
        {
            public bool AllowTestBridge;
            public bool Learn = true;
            public Dictionary<string, string> Files = new Dictionary<string, string>();
            public HashSet<string> PatchOwners = new HashSet<string>();
        }

        /// <summary>
        /// An outstanding challenge: its nonce and the Time.time deadline.
        /// </summary>
        private class Pending
        {
            public string Nonce;
            public float Deadline;
        }

        /// <summary>
        /// An announced destination and the Time.time until which it excuses a jump.
        /// </summary>
        private class Announced
        {
            public Vector3 Dest;
            public float Until;
        }

        /// <summary>
        /// A flight's route, end time, whether leaving it was reported, and whether it counts as a
        /// ferry route.
        /// </summary>
        private class Flight
        {
            public List<Vector3> Path;
            public float Until;
            public bool Reported;
            public bool Ferry;
        }

        /// <summary>
        /// Length and write time the cached hash was computed for.
        /// </summary>
        private class CachedHash
        {
            public long Length;
            public DateTime Written;
            public string Hash;
        }

        /// <summary>
        /// Snapshot of a guarded object before a client's takeover, holding only the fields of its
        /// kind that the postfix restores.
        /// </summary>
        private sealed class Grab
        {
            public ZDOID Id;
            public Guard Kind;
            public long Sender;
            public long PrevOwner;
            public string Items;
            public float Health;
            public long Creator;
            public bool Enabled;
            public int Permitted;
            public readonly List<KeyValuePair<long, string>> Users = new List<KeyValuePair<long, string>>();
        }

        private sealed class BossHp
        {
            /// <summary>
            /// -1 means no health has been sampled yet.
            /// </summary>
            public float Last = -1f;
            public readonly AcDpsMeter Drop = new AcDpsMeter();
        }

        /// <summary>
        /// Kill times in Unix seconds and places on the ground plane, kept as parallel lists;
        /// Reported starts far in the past so the first pattern is reported.
        /// </summary>
        private sealed class Kills
        {
            public double Judged;
            public readonly List<double> T = new List<double>();
            public readonly List<KeyValuePair<float, float>> P = new List<KeyValuePair<float, float>>();
            public double Reported = -1e12;
        }

        /// <summary>
        /// On-foot state: last height, quiet-until time, current streak and last report time, which
        /// starts far enough back that the first report is never held back.
        /// </summary>
        private class Foot
        {
            public float LastY;
            public float Quiet;
            public int Streak;
            public AcMoveClock Clock = new AcMoveClock();
            public float Reported = -999f;
        }

        /// <summary>
        /// How an object's ownership is guarded; None means it is not watched.
        /// </summary>
        private enum Guard : byte
        {
            None = 0,
            Chest = 1,
            Ward = 2,
            Boss = 3,
        }
    }
}
