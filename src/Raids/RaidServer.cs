/*
 * Runs the server half of the raid vaults: a one-second tick tracks which group holds each copy of
 * a raid, spawns and releases copies, warns and evicts holders while another group waits, and
 * expels anyone standing in a copy that is not theirs. Clients reach it through two routed RPCs.
 * Entry requests go through the key, level, group-size, queue and lockout checks in Enter. Boss
 * engage, reset and kill reports go through OnEvent, which checks ownership and deaths before a
 * kill counts, then saves players, binds them to a weekly raid instance and hands out loot.
 * Lockouts, instances and bindings live in one StateFile per world, loaded when the world name
 * changes, migrated and pruned on load, and written when marked dirty; locks, the queue and claims
 * are kept in memory only.
 */
using System;
using System.Collections.Generic;
using System.Globalization; using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Raids
{
    /// <summary>
    /// The server side of the raid vaults: which group holds which copy of a raid, who was inside when, the waiting line,
    /// boss kills and engages reported by clients, the loot, and the weekly lockouts (kept per world on disk).
    ///
    /// The same group comes back to the same copy until it is let go after an idle timeout; while another raid waits for a copy,
    /// the holder is warned and then evicted after a maximum hold time.
    /// </summary>
    public static class RaidServer
    {
        /// <summary>
        /// Payload, in order: mode, raid id, is-raid flag, leader, level, class id, roster count
        /// and names, then an optional attunement flag; RPC_Request reads it in exactly this order.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_RaidReq";           // client -> server
        /// <summary>
        /// Payload, in order: raid id, copy, creature id, event kind and the creature's ZDOID, as
        /// Report writes it and RPC_Event reads it.
        /// </summary>
        public const string EventRpc = "ValheimMMO_RaidEvent";       // client -> server, boss kill / engage / reset

        /// <summary>
        /// Settings bound in Bind; the public properties below return defaults while these are
        /// still null.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _attunement;
        private static ConfigEntry<int> _minRaidSize, _idleMinutes, _maxHoldMinutes;
        private static ConfigEntry<int> _resetHour;
        private static ConfigEntry<string> _resetDay, _lockoutMode;
        private static ConfigEntry<float> _healthScale;
        /// <summary>Schema of the lockouts file (see Migrate).</summary>
        public const int StateVersion = 2;

        /// <summary>
        /// Name of the world whose lockouts are in _state; a different name from ZNet makes Tick
        /// load that world's file, and null forces a load on the next tick.
        /// </summary>
        private static string _world;
        /// <summary>
        /// Set when _state changes; Tick saves at most once per 10 seconds while it is set, and
        /// OnEvent saves right after a boss kill.
        /// </summary>
        private static bool _dirty;
        private static bool _unread;   // the lockouts file could not be read: it is left as it is on disk
        /// <summary>
        /// The ZRoutedRpc object the two handlers were registered on; a different object gets them
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Time.time deadlines: the one-second tick, the two-second state broadcast, the earliest
        /// next save and the one-minute prune.
        /// </summary>
        private static float _next, _nextBroadcast, _nextSave, _nextPrune;
        /// <summary>Shifts the lockout clock (tests).</summary>
        public static double TimeOffsetDays;

        /// <summary>
        /// True while unbound, so raids are open before Bind runs.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;

        /// <summary>Global tuning dial applied on top of each raid creature's own health. 1 = defined value.</summary>
        public static float HealthScale => _healthScale == null ? 1f : Mathf.Max(0.001f, _healthScale.Value);

        /// <summary>
        /// False until Bind has run and the setting is turned on.
        /// </summary>
        public static bool AttunementOn => _attunement != null && _attunement.Value;

        /// <summary>The MinRaidSize and IdleMinutes settings as they stand (0 when unbound), as Describe reports them.</summary>
        public static int MinRaidSize => _minRaidSize?.Value ?? 0;
        public static int IdleMinutes => _idleMinutes?.Value ?? 0;

        /// <summary>
        /// Has no effect before Bind.
        /// </summary>
        public static void TestSetAttunement(bool on)
        {
            if (_attunement != null) _attunement.Value = on;
        }

        /// <summary>Lockouts by raid instance (the default), unless LockoutMode is "boss".</summary>
        public static bool InstanceLockouts => _lockoutMode == null || !string.Equals(_lockoutMode.Value?.Trim(), "boss", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Registers the raid settings through ServerConfig.Bind under the Raids section; it must
        /// run before Tick, which reads IdleMinutes and MaxHoldMinutes directly.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Raids", "Enabled", true, "Raid vaults can be entered");
            // 0 = each raid's own minRaidSize. A server.cfg value overrides every raid.
            _minRaidSize = ServerConfig.Bind(config, "Raids", "MinRaidSize", 0, "Confirmed raid members needed to open a new run (0 = each raid's own minRaidSize; by default any raid group: a raid's numbers are fixed for its size, a smaller raid may still enter)");
            _idleMinutes = ServerConfig.Bind(config, "Raids", "IdleMinutes", 15,
                "A copy is let go when none of its group has been inside this long (the run ends and resets)");
            _maxHoldMinutes = ServerConfig.Bind(config, "Raids", "MaxHoldMinutes", 180,
                "While another group waits, a group may hold a copy this long (then 5 minutes' warning)");
            // Weekly reset, the same fixed moment for everyone.
            _resetDay = ServerConfig.Bind(config, "Raids", "ResetDay", "Wednesday",
                "Weekly raid lockouts end on this day (server time). A fixed weekly reset for everyone, not a rolling 7 days from each kill");
            // Clamped to 0-23 where it is read; ResetDay is parsed case-insensitively as a
            // DayOfWeek name and falls back to Wednesday when it does not parse.
            _resetHour = ServerConfig.Bind(config, "Raids", "ResetHour", 4, "... at this hour (0-23)");
            // instance: a run's first boss kill creates a raid instance id. Everyone present is saved to that id and, until the
            //           weekly reset, may only enter that one instance again. Somebody who joins a partly cleared instance is asked first.
            // boss: the old rule of saving to the individual boss only.
            _lockoutMode = ServerConfig.Bind(config, "Raids", "LockoutMode", "instance",
                "instance: the first boss kill of a run creates a raid instance id; everyone there is bound to it (and its kills) until the weekly reset, " +
                "may only enter that instance again, and is asked to confirm before entering someone else's partly cleared one. " +
                "boss: the old rule, saves per boss only (any run, no loot from bosses already killed this week)");
            _attunement = ServerConfig.Bind(config, "Raids", "Attunement", false,
                "Raids that name an attunementItem need it in the bags to enter (the server reads the last accepted save). Off until the attunement quests hand the keys out");
            // 1 = each raid's defined health. Raid numbers are fixed for each raid's declared size.
            _healthScale = ServerConfig.Bind(config, "Raids", "HealthScale", 1f, "Global multiplier on every raid creature's health (tuning only). Raid numbers are fixed for each raid's declared size (10, 20 or 30): nothing scales with the players inside");
        }

        // ---- Per-tick -----------------------------------------------------------

        public static void Tick()
        {
            // Only a running server with routed RPCs does raid work. When ZNet is gone entirely,
            // in-memory runs, claims and the queue are dropped, and _world and _registeredOn are
            // cleared so the next session registers again and loads its world's file.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null) { Locks.Clear(); Claims.Clear(); Queue.Clear(); _world = null; _registeredOn = null; }
                return;
            }
            // Registration is tied to the ZRoutedRpc object, so a new object gets both handlers
            // registered on it.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
                _registeredOn.Register<ZPackage>(EventRpc, RPC_Event);
            }
            // An empty world name means the world is not up yet: nothing more runs this frame.
            string world = ZNet.instance.GetWorldName();
            if (string.IsNullOrEmpty(world)) return;
            if (_world != world) Load(world);
            // Pruning each minute drops instances from before a weekly reset while the server
            // keeps running.
            if (Time.time >= _nextPrune) { _nextPrune = Time.time + 60f; Prune(); }
            // A failed background write of this world's file marks the state dirty again, so the
            // next save retries it.
            if (BackgroundWrite.TakeFailed(PathFor(_world))) _dirty = true;
            if (_dirty && Time.time >= _nextSave) Save();

            List<PeerView> peers = null;
            // RaidGeometry gets the players' positions every frame only when it asks for them;
            // otherwise it gets a shared empty list.
            if (RaidGeometry.WantsPositions) { peers = Peers(); RaidGeometry.Tick(peers.Select(p => p.Pos).ToList()); }
            else RaidGeometry.Tick(NoPositions);

            // Everything below runs at most once per second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            if (peers == null) peers = Peers();
            double now = Now;

            // Iterates a copy because Release removes from Locks inside the loop.
            foreach (Lock l in Locks.ToList())
            {
                RaidDef r = RaidDefs.Get(l.Raid);
                // A lock whose raid definition no longer exists is dropped without despawning
                // anything.
                if (r == null) { Locks.Remove(l); continue; }
                // A member standing in the copy, with the margin 2f passed to Inside, refreshes
                // both their own seen time and the run's LastInside; non-members inside refresh
                // nothing.
                foreach (var p in peers)
                    if (l.Members.Contains(p.Name) && RaidDefs.Inside(r, l.Copy, p.Pos, 2f)) { l.SeenInside[p.Name] = now; l.LastInside = now; }
                // Spawning waits until the copy's geometry exists and either someone of the group
                // has been seen inside or pre-warm is on; Populate itself ignores a second call
                // while the copy is still warming.
                if (!l.Populated && (l.SeenInside.Count > 0 || Server.ServerLean.PrewarmOn) && RaidGeometry.HasCopy(r.id, l.Copy)) Populate(r, l);

                // Idle release: with IdleMinutes 15 the limit is 900 s since anyone of the group
                // was inside; values under 1 count as 1 minute. The branches run in this order, so
                // an idle run ends before an expiry or warning is considered.
                if (now - l.LastInside > Mathf.Max(1, _idleMinutes.Value) * 60d) Release(l, "nobody of the group has been inside for a while");
                else if (l.ExpireAt > 0d && now >= l.ExpireAt) Release(l, "another group's turn");
                else if (Queue.Any(q => q.Raid == l.Raid) && !l.Warned && now - l.Created > _maxHoldMinutes.Value * 60d)
                {
                    // The warning is given once: only when a raid of this id waits in line and the
                    // run is older than MaxHoldMinutes (180 gives 10800 s). ExpireAt is then set
                    // 300 s ahead, and the branch above releases the run once that passes.
                    l.Warned = true;
                    l.ExpireAt = now + 300d;
                    TellMembers(l, "Another raid is waiting for " + r.name + ": the vault closes for your group in 5 minutes.");
                }
            }
            // Queue entries older than 30 minutes (1800 s) are dropped, whether or not the group
            // is still asking.
            Queue.RemoveAll(q => now - q.At > 1800d);

            // Anyone standing in a copy that is not their group's (or without the key) is sent out, at most every 5 seconds.
            foreach (var p in peers)
            {
                // Only players standing inside some copy of some raid are checked.
                if (!RaidDefs.Find(p.Pos, out RaidDef r, out int copy)) continue;
                Lock l = LockOf(r.id, copy);
                // A GM bypass counts as holding the key.
                bool hasKey = HasKey(p.Name, r) || Server.GmBypass.ForPeer(p.Uid, false);
                // Members of the copy's run who hold the key stay; a member without the key is
                // expelled like anyone else.
                if (l != null && l.Members.Contains(p.Name) && hasKey) continue;
                // Throttles expulsions per peer: another one within 5 s is skipped, so the client
                // is not sent one every second while it moves out.
                if (ExpelledAt.TryGetValue(p.Uid, out float at) && Time.time - at < 5f) continue;
                ExpelledAt[p.Uid] = Time.time;
                // The message checks the key first, then whether the copy is free, then reports
                // that another group holds it.
                Reply(p.Uid, "expel", r.id, !hasKey ? r.name + " is sealed to you: defeat " + KeyName(r) + " first." : l == null ? "The vault is closed." : "This vault is held by another raid.");
            }

            // Copy states go out every 2 s to the players near each entrance, using this tick's
            // peer list.
            if (Time.time >= _nextBroadcast) { _nextBroadcast = Time.time + 2f; Broadcast(peers); }
        }

        /// <summary>
        /// Run times (Created, LastInside, SeenInside, EngagedAt, queue times) are seconds of
        /// Time.time, so they do not survive a restart and are not shifted by TimeOffsetDays.
        /// </summary>
        public static double Now => Time.time;

        /// <summary>
        /// A positive MinRaidSize setting overrides every raid; 0 or less falls back to the raid's
        /// own minRaidSize. With the setting at 0 and a raid minRaidSize of 10 the result is 10;
        /// with the setting at 5 it is 5.
        /// </summary>
        public static int MinSizeFor(RaidDef r) => _minRaidSize == null || _minRaidSize.Value <= 0 ? r.minRaidSize : _minRaidSize.Value;

        /// <summary>
        /// Open and Hold create a lock only for a copy without one, so at most one lock matches a
        /// raid and copy.
        /// </summary>
        public static Lock LockOf(string raid, int copy) => Locks.FirstOrDefault(l => l.Raid == raid && l.Copy == copy);

        /// <summary>
        /// Finds the run a player already belongs to for this raid; names compare
        /// case-insensitively through the Members set.
        /// </summary>
        public static Lock LockOfMember(string raid, string name) => Locks.FirstOrDefault(l => l.Raid == raid && l.Members.Contains(name));

        /// <summary>
        /// Lists the ready peers that resolve to a name, with their reference positions, plus the
        /// server's own player when one exists.
        /// </summary>
        public static List<PeerView> Peers()
        {
            var list = new List<PeerView>();
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady()) continue;
                string name = NameOf(peer.m_uid);
                if (name != null) list.Add(new PeerView { Uid = peer.m_uid, Name = name, Pos = peer.GetRefPos() });
            }
            Player local = Player.m_localPlayer;
            // A local player is listed under the server's own uid, which NameOf resolves to that
            // player and OnEvent treats as the server itself.
            if (local != null) list.Add(new PeerView { Uid = ZNet.GetUID(), Name = local.GetPlayerName(), Pos = local.transform.position });
            return list;
        }

        /// <summary>
        /// Resolves a uid to a name: the local player's name for the server's own uid, then the
        /// server-side character, then the peer's player name; null when none is known, which Enter
        /// refuses and Peers skips.
        /// </summary>
        public static string NameOf(long uid)
        {
            if (uid == ZNet.GetUID() && Player.m_localPlayer != null) return Player.m_localPlayer.GetPlayerName();
            string character = Server.CharacterServer.CharacterOf(uid);
            if (character != null) return character;
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) return null;
            return peer.m_playerName;
        }

        /// <summary>
        /// All held copies; each lock is one group's run in one copy.
        /// </summary>
        public static readonly List<Lock> Locks = new List<Lock>();
        private static readonly Dictionary<long, Claim> Claims = new Dictionary<long, Claim>();   // what the liaison last sent
        private static readonly List<Waiting> Queue = new List<Waiting>();                        // raids waiting for a free copy
        /// <summary>
        /// Time.time of the last expulsion per peer uid, for the 5 s throttle in Tick.
        /// </summary>
        private static readonly Dictionary<long, float> ExpelledAt = new Dictionary<long, float>();
        /// <summary>
        /// The persisted lockouts of the current world; replaced wholesale by Load, and for the
        /// length of the checks by SelfTest.
        /// </summary>
        private static StateFile _state = new StateFile();
        /// <summary>
        /// Shared empty list handed to RaidGeometry when it does not want positions.
        /// </summary>
        private static readonly List<Vector3> NoPositions = new List<Vector3>();
        /// <summary>
        /// Recent event lines, capped at 100 entries by OnEvent; Describe shows the last 20.
        /// </summary>
        public static readonly List<string> EventLog = new List<string>();

        /// <summary>
        /// One group's run in one copy: who belongs to it, when they were last inside, which bosses
        /// are down, what is engaged and which lockout instance it saves to.
        /// </summary>
        public class Lock
        {
            public string Raid;
            public int Copy;
            public string Leader;            // group leader
            /// <summary>
            /// Names compare case-insensitively; a name stays a member until the lock is released,
            /// online or not.
            /// </summary>
            public readonly HashSet<string> Members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Per member, the Now of the last tick they were seen inside; kills and clears count
            /// only those seen within the last 60 s.
            /// </summary>
            public readonly Dictionary<string, double> SeenInside = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            public double Created;
            public double LastInside;
            /// <summary>
            /// Also filled by Open and BindingRefusal with bosses already saved or killed in the
            /// instance, so PopulateSteps does not spawn them; it uses the default, case-sensitive
            /// comparer.
            /// </summary>
            public readonly HashSet<string> Killed = new HashSet<string>();   // boss ids down in this run
            /// <summary>
            /// Boss id being fought, or null; set by an engage report and cleared by that boss's
            /// reset or kill.
            /// </summary>
            public string Engaged;
            public double EngagedAt;
            /// <summary>
            /// Set at the end of PopulateSteps; cleared by Repopulate so a later tick spawns the
            /// copy again.
            /// </summary>
            public bool Populated;
            public string InstanceId;   // the lockout instance this run is saving to
            /// <summary>
            /// Set once the holder has been warned; with ExpireAt (0 means no deadline) it drives
            /// the eviction in Tick.
            /// </summary>
            public bool Warned;
            public double ExpireAt;
        }

        /// <summary>
        /// The last entry request from a sender as the liaison sent it: group type, attunement,
        /// leader, class, level and roster.
        /// </summary>
        private class Claim
        {
            public bool IsRaid;
            public bool Attuned;
            public string Leader;
            public string ClassId;
            public int Level;
            /// <summary>
            /// At most 40 names, unchecked as received; ConfirmedGroup filters them.
            /// </summary>
            public List<string> Roster = new List<string>();
        }

        /// <summary>
        /// A raid waiting for a free copy, matched by raid id and leader name; At is the Now when
        /// it joined the line.
        /// </summary>
        private class Waiting
        {
            public string Raid;
            public string Leader;
            public double At;
        }

        /// <summary>
        /// A raid instance as stored: the bosses killed in it with their DateTime ticks and the
        /// names bound to it. created and week are DateTime ticks; week is the WeekStart it belongs
        /// to and must equal the current one for the instance to count.
        /// </summary>
        public class InstanceRec
        {
            public long created;
            public long week;
            /// <summary>
            /// Marks an instance that Migrate built from older per-boss saves.
            /// </summary>
            public bool legacy;
            /// <summary>
            /// The id's last six characters, for messages; ids of six characters or fewer are shown
            /// whole.
            /// </summary>
            public string Short => id.Length <= 6 ? id : id.Substring(id.Length - 6);
            public string id = "";
            public string raid = "";
            public Dictionary<string, long> killed = new Dictionary<string, long>();
            public List<string> bound = new List<string>();
        }

        /// <summary>
        /// The JSON shape of the lockouts file: lockouts is name, raid, boss to kill ticks;
        /// instances is id to record; bindings is name, raid to instance id. Deserialized
        /// dictionaries lose the case-insensitive comparers, so Load and SelfTest wrap them again.
        /// </summary>
        private class StateFile
        {
            /// <summary>
            /// File schema; Migrate runs while this is below StateVersion.
            /// </summary>
            public int version;
            public Dictionary<string, Dictionary<string, Dictionary<string, long>>> lockouts = new Dictionary<string, Dictionary<string, Dictionary<string, long>>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, InstanceRec> instances = new Dictionary<string, InstanceRec>();
            public Dictionary<string, Dictionary<string, string>> bindings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A snapshot of one online player: uid, resolved name and position at the moment Peers
        /// ran.
        /// </summary>
        public class PeerView
        {
            public long Uid;
            public string Name;
            public Vector3 Pos;
        }

        /// <summary>
        /// True when the server runs this uid's character itself.
        /// </summary>
        private static bool ServerCharacters(long uid) => Server.CharacterServer.CharacterOf(uid) != null;

        /// <summary>
        /// For a server-run character the stored level is used (1 without a record) and the claimed
        /// level ignored; otherwise the claimed level, or 1 without a claim.
        /// </summary>
        private static int LevelOf(long uid, string name, Claim claim)
        {
            if (ServerCharacters(uid)) return Server.CharacterServer.ByName(name)?.Level ?? 1;
            if (claim == null) return 1;
            return claim.Level;
        }

        /// <summary>
        /// Class for loot and balance: the server's character record when it has a class id, else
        /// the class claimed by whichever sender currently resolves to this name, else an empty
        /// string.
        /// </summary>
        private static string ClassOf(string name)
        {
            var rec = Server.CharacterServer.ByName(name);
            if (!string.IsNullOrEmpty(rec?.ClassId)) return rec.ClassId;
            var c = Claims.Where(kv => NameOf(kv.Key) == name).Select(kv => kv.Value).FirstOrDefault();
            return c?.ClassId ?? "";
        }

        /// <summary>The player and the roster the liaison sent; from anyone but the server's own player only those in the same registered party.</summary>
        private static List<string> ConfirmedGroup(long uid, string name, Claim claim)
        {
            // The requesting player comes first; roster names repeating the player or an earlier
            // name, compared case-insensitively, are skipped.
            var list = new List<string> { name };
            foreach (string n in claim.Roster)
            {
                if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase) || list.Contains(n, StringComparer.OrdinalIgnoreCase)) continue;
                // From a client only roster names registered in the same party as the player
                // count; the server's own player's roster is taken as sent.
                if (uid != ZNet.GetUID() && !Territory.PartyRegistry.SameParty(name, n)) continue;
                list.Add(n);
            }
            return list;
        }

        /// <summary>Liaison asks: can this player's group take this copy?</summary>
        private static void RPC_Request(long sender, ZPackage pkg)
        {
            try
            {
                // Reads the fields in the order the liaison writes them. The roster count is
                // capped at 40 so a large count cannot make the server read on; a negative count
                // reads no names.
                string mode = pkg.ReadString();
                string raidId = pkg.ReadString();
                var claim = new Claim { IsRaid = pkg.ReadBool(), Leader = pkg.ReadString(), Level = pkg.ReadInt(), ClassId = pkg.ReadString() };
                int n = Mathf.Min(pkg.ReadInt(), 40);     // bounded
                for (int i = 0; i < n; i++) claim.Roster.Add(pkg.ReadString());
                if (pkg.GetPos() < pkg.Size()) claim.Attuned = pkg.ReadBool();   // packages from an older liaison end here
                // Stored before the request is handled, so Info and ClassOf see this sender's
                // newest claim.
                Claims[sender] = claim;
                // enter_confirm is an enter after the player agreed to join a partly cleared
                // instance; any mode other than these and info does nothing. A failing read above
                // is logged and the request dropped.
                if (mode == "enter" || mode == "enter_confirm") Enter(sender, raidId, claim, confirmed: mode == "enter_confirm");
                else if (mode == "info") Reply(sender, "info", raidId, Info(sender));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Raids: bad request from {sender}: {e.Message}"); }
        }

        /// <summary>
        /// Checks run in order: the raid exists and raids are enabled, the player stands at the
        /// entrance, then zone, level, key and attunement, which a GM skips. Then the player's run
        /// is found or opened, instance lockouts and the size cap are applied, and enter_ok goes
        /// back with the copy's entry point.
        /// </summary>
        private static void Enter(long sender, string raidId, Claim claim, bool confirmed = false)
        {
            string name = NameOf(sender);
            RaidDef r = RaidDefs.Get(raidId);
            if (name == null || r == null) { Reply(sender, "refused", raidId, "No such raid."); return; }
            if (!Enabled) { Reply(sender, "refused", raidId, "Raids are closed on this realm."); return; }
            // You must be at the entrance on the main world.
            Vector3 pos = Peers().FirstOrDefault(p => p.Uid == sender)?.Pos ?? Vector3.positiveInfinity;
            // Besides the XZ distance, any position higher than 3000 is refused the same way.
            if (Utils.DistanceXZ(pos, RaidDefs.Entrance(r)) > r.entranceRadius + 12f || pos.y > 3000f)   // 12 m of slack beyond the radius
            { Reply(sender, "far", raidId, "Stand at the entrance of " + r.name + " to enter."); return; }

            // Level from the server's own record when it runs the character, otherwise from the
            // claim.
            int level = LevelOf(sender, name, claim);
            bool gm = Server.GmBypass.ForPeer(sender, false);
            if (!gm && Progression.OpenZones.Closed(r.minLevel))
            { Reply(sender, "refused", raidId, Progression.OpenZones.ClosedText(r.name, r.minLevel)); return; }
            if (!gm && level < r.minLevel)
            { Reply(sender, "refused", raidId, $"{r.name} needs level {r.minLevel} (you are {level})."); return; }

            if (!gm && !HasKey(name, r))
            { Reply(sender, "refused", raidId, r.name + " is sealed to you: defeat " + KeyName(r) + " first."); return; }

            if (!gm)
            {
                string why = RaidEntryRules.AttunementRefusal(name, r, claim.Attuned);
                if (why != null) { Reply(sender, "refused", raidId, why); return; }
            }

            // Already in a run: same group, same copy.
            Lock l = LockOfMember(r.id, name);
            // Only a player not yet in a run of this raid goes through the group, lockout and size
            // checks below; a returning member goes straight to enter_ok.
            if (l == null)
            {
                // A new member: join a run of anyone in the confirmed group, or the run of the instance this player is saved to.
                List<string> group = ConfirmedGroup(sender, name, claim);
                // The instance this player is bound to this week; GMs and boss-mode lockouts
                // ignore bindings.
                InstanceRec mine = InstanceLockouts && !gm ? BoundTo(name, r) : null;
                // Join order: the run of anyone in the confirmed group first, then the run already
                // saving to the player's own instance.
                l = Locks.FirstOrDefault(x => x.Raid == r.id && x.Members.Overlaps(group))
                    ?? (mine != null ? Locks.FirstOrDefault(x => x.Raid == r.id && x.InstanceId == mine.id) : null);
                // Set when this call has just opened the lock, so it can be handed back if the
                // lockout check refuses.
                bool reused = false;
                if (l == null)
                {
                    // A raid's numbers are fixed for its size: any raid group may open a run, unless MinRaidSize (or the raid's own
                    // minRaidSize) asks for at least N confirmed members who have the key.
                    int required = Mathf.Max(1, MinSizeFor(r));
                    // Only a raid group opens a new run, unless the player is a GM.
                    if (!claim.IsRaid && !gm)
                    { Reply(sender, "refused", raidId, $"{r.name} is raid content for {r.size}: form a raid group (convertraid)" + (required > 1 ? $" of at least {required}." : ".")); return; }
                    // Counts group names that hold the key, online or not. Example: required 10
                    // and a group of 12 with 9 keyed gives the refusal with "your raid: 12, 9 of
                    // them have defeated" and the key's name.
                    int qualified = group.Count(m => HasKey(m, r));
                    if (qualified < required && !gm) { Reply(sender, "refused", raidId, $"{r.name} needs a raid of at least {required} (your raid: {group.Count}" + (qualified < group.Count ? $", {qualified} of them have defeated {KeyName(r)}" : "") + ")."); return; }
                    // Open either takes a free copy or puts the group in line and returns the
                    // reason.
                    l = Open(r, claim, name, out string full);
                    if (l == null) { Reply(sender, "refused", raidId, full); return; }
                    reused = true;
                }
                if (InstanceLockouts && !gm)
                {
                    // The lockouts go by run, not by boss.
                    bool ask;
                    // BindingRefusal may also adopt the player's instance into this run when the
                    // run is fresh and empty.
                    string refused = BindingRefusal(name, r, l, mine, out ask);
                    if (refused != null)
                    {
                        // A copy opened by this call and still without members is given back, so a
                        // refusal or a pending question holds no copy.
                        if (reused && l.Members.Count == 0) Locks.Remove(l);
                        if (ask && !confirmed) { Reply(sender, "confirm", raidId, refused); return; }   // nothing taken: the player can answer and come back
                        if (!ask) { Reply(sender, "refused", raidId, refused); return; }
                        // Confirmed: a lock removed just above is added back and the player joins
                        // the partly cleared instance.
                        if (reused && !Locks.Contains(l)) Locks.Add(l);
                    }
                }
                // A raid is its size: no more joiners once that many of the group are inside.
                if (l.Members.Count(m => Peers().Any(p => p.Name.Equals(m, StringComparison.OrdinalIgnoreCase) && RaidDefs.Inside(r, l.Copy, p.Pos, 2f))) >= r.size)
                { Reply(sender, "refused", raidId, $"{r.name} is for {r.size} players: your raid already has {r.size} inside."); return; }
                // A player without an instance joining a run that already has a current one is
                // bound to it now, before any further kill.
                if (InstanceLockouts && !gm && mine == null)
                {
                    // Joining a run that is already saving to an instance: they are saved to it too.
                    InstanceRec joined = Instance(l.InstanceId);
                    if (joined != null) { Bind(name, joined); TellMembers(l, $"{name} is now saved to this instance of {r.name} (#{joined.Short})."); }
                }
                l.Members.Add(name);
            }
            // Any entering player's claim may set the run's leader, when it names one.
            if (!string.IsNullOrEmpty(claim.Leader)) l.Leader = claim.Leader;
            // Entering resets the idle clock, so the run is not let go before the player gets
            // inside.
            l.LastInside = Now;

            // The target is the raid's entry point in this copy lifted by 1.5; this reply's layout
            // (kind, raid, copy, position, yaw, saved text) differs from Reply's but goes to the
            // same client RPC.
            Vector3 entry = RaidDefs.ToWorld(r, l.Copy, r.entry.x, r.entry.z, 1.5f);
            var ok = new ZPackage();
            ok.Write("enter_ok");
            ok.Write(r.id);
            ok.Write(l.Copy);
            ok.Write(entry);
            ok.Write(RaidDefs.Yaw(r) + r.entry.yaw);
            ok.Write(SavedText(name, r));   // what the player is saved to
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "ValheimMMO_RaidReply", ok);
            Plugin.Log.LogInfo($"Raids: {name} enters {r.name} copy {l.Copy + 1} ({l.Members.Count} in the group)");
        }
        public static bool HasKey(string name, RaidDef r)   // the raid's key: progression gates, per-character keys, or the world's global key
        {
            // Decides in order: a raid without a progression key lets everyone in; with
            // progression gates on, the server's gate record decides; then a raid without
            // requiresKey is open; then per-character keys when that mode is on and active; last
            // the world's global key, false when ZoneSystem is not up.
            string key = Progression.ProgressionGates.RaidKey(r);
            if (string.IsNullOrEmpty(key)) return true;
            if (Progression.ProgressionGates.Enabled) return Progression.ProgressionGates.ServerHasKey(name, key);
            if (string.IsNullOrEmpty(r.requiresKey)) return true;
            if (Progression.ProgressionKeys.PerCharacterKeys != null && Progression.ProgressionKeys.PerCharacterKeys.Value && Progression.ProgressionKeys.ServerActive)
                return Progression.ProgressionKeys.KeysOf(name).Contains(r.requiresKey, StringComparer.OrdinalIgnoreCase);
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(r.requiresKey);
        }

        /// <summary>
        /// Name shown for the key: the raid's own requiresKeyName, else the boss title for its
        /// progression key.
        /// </summary>
        private static string KeyName(RaidDef r) => !string.IsNullOrEmpty(r.requiresKeyName) ? r.requiresKeyName : Progression.ProgressionGates.BossTitle(Progression.ProgressionGates.RaidKey(r));

        /// <summary>A copy for a new raid: the first free one, unless raids ahead in line take them; otherwise the raid waits in line.</summary>
        private static Lock Open(RaidDef r, Claim claim, string name, out string why)
        {
            why = null;
            // A claim without a leader makes the asking player the leader.
            string leader = string.IsNullOrEmpty(claim.Leader) ? name : claim.Leader;
            List<Waiting> line = Queue.Where(q => q.Raid == r.id).ToList();
            // How many raids of this id are ahead of this leader: their index in line, or the
            // whole line when they are not in it.
            int ahead = line.FindIndex(q => q.Leader.Equals(leader, StringComparison.OrdinalIgnoreCase));
            if (ahead < 0) ahead = line.Count;

            // Goes on only when free copies outnumber the raids ahead. Example with 3 copies and
            // one held: 2 free; a leader second in line (1 ahead) takes one, while a new leader
            // behind two waiting raids (2 ahead) is queued.
            bool tryEvict = Enumerable.Range(0, r.copies).Count(c => LockOf(r.id, c) == null) > ahead;   // more free copies than raids ahead in line
            for (int c = 0; c < r.copies && tryEvict; c++)
            {
                if (LockOf(r.id, c) != null) continue;
                // Both clocks start now, so the idle limit counts from opening.
                var newLock = new Lock { Raid = r.id, Copy = c, Leader = leader, Created = Now, LastInside = Now };
                // The instance comes from the asking player, not from the leader.
                var inst = InstanceLockouts ? BoundTo(name, r) : null;   // their run is the instance they are saved to
                if (inst != null) newLock.InstanceId = inst.id;
                // Bosses the asking player is saved to count as killed in the run, so they are
                // neither spawned nor fought again.
                foreach (var boss in Saved(name, r)) newLock.Killed.Add(boss);   // bosses this player is already saved to
                Locks.Add(newLock);
                // Taking a copy removes this leader's place in line.
                Queue.RemoveAll(q => q.Raid == r.id && q.Leader.Equals(leader, StringComparison.OrdinalIgnoreCase));
                Plugin.Log.LogInfo($"Raids: {leader}'s raid takes {r.name} copy {c + 1}" + (newLock.Killed.Count > 0 ? " (saved: " + string.Join(", ", newLock.Killed.ToArray()) + ")" : ""));
                return newLock;
            }

            // A leader is queued once per raid; the entry keeps its first time, so the 30-minute
            // drop in Tick counts from then.
            if (!Queue.Any(q => q.Raid == r.id && q.Leader.Equals(leader, StringComparison.OrdinalIgnoreCase))) Queue.Add(new Waiting { Raid = r.id, Leader = leader, At = Now });
            // 1-based place among the raids waiting for this raid.
            int position = Queue.Where(q => q.Raid == r.id).ToList().FindIndex(q => q.Leader.Equals(leader, StringComparison.OrdinalIgnoreCase)) + 1;
            // Summary of each held copy: leader, bosses down and minutes held, rounded.
            string copies = string.Join("; ", Locks.Where(x => x.Raid == r.id).Select(x => $"copy {x.Copy + 1}: {x.Leader}'s raid, {x.Killed.Count}/{r.bosses.Count} bosses, {Mathf.RoundToInt((float)(Now - x.Created) / 60f)} min").ToArray());
            why = $"Every copy of {r.name} is held ({copies}). Your raid is #{position} in line.";
            return null;
        }

        /// <summary>Let a copy go: end the run (its creatures go and the gates reset) and let the next raid in.</summary>
        public static void Release(Lock l, string why)
        {
            // Removed from Locks and Warming first, so no populate or warm step runs for it again.
            Locks.Remove(l);
            Warming.Remove(l);   // stop warming a copy that is not populated yet
            var r = RaidDefs.Get(l.Raid);
            // Without a raid definition nothing is despawned or reset.
            if (r == null) return;
            // null despawns every creature of the copy, adds included.
            Despawn(r, l.Copy, null);
            // Whoever is still standing in it is expelled.
            foreach (var p in Peers().Where(p => RaidDefs.Inside(r, l.Copy, p.Pos, 2f))) Reply(p.Uid, "expel", r.id, "The vault closes: " + why + ".");
            TellMembers(l, r.name + ": your run has ended (" + why + ").");
            Plugin.Log.LogInfo($"Raids: {r.name} copy {l.Copy + 1} let go ({why})");
            // With no lock the gates are computed with nothing engaged and nothing killed, setting
            // them back for the next group.
            ApplyGates(r, l.Copy, null);
        }

        // ---- Spawning and despawning --------------------------------------------

        private static readonly Dictionary<Lock, System.Collections.Generic.IEnumerator<int>> Warming = new Dictionary<Lock, System.Collections.Generic.IEnumerator<int>>();

        /// <summary>Spawn the copy's creatures: all at once, or, when pre-warm is on, a step at a time through AdvanceWarm.</summary>
        private static void Populate(RaidDef r, Lock l)
        {
            // A copy already warming is not started again.
            if (Warming.ContainsKey(l)) return;
            var work = PopulateSteps(r, l);
            // Without pre-warm the steps run to the end right here, in one frame.
            if (!Server.ServerLean.PrewarmOn) { while (work.MoveNext()) { } }
            else Warming[l] = work;
        }

        /// <summary>Advance every copy that is still spawning its creatures by a few steps within the budget; returns how many copies were advanced.</summary>
        public static int AdvanceWarm(int maxSteps, double budgetMs)
        {
            if (Warming.Count == 0) return 0;
            int warms = 0;
            // Copies the keys because entries are removed while looping.
            foreach (var l in new List<Lock>(Warming.Keys))
            {
                if (!Locks.Contains(l)) { Warming.Remove(l); continue; }   // let go while it was warming
                // Slicer.Advance runs this copy's steps within maxSteps and budgetMs; a true
                // result removes the copy from Warming. Each copy still held counts toward the
                // returned number, finished or not.
                if (Server.Slicer.Advance(Warming[l], maxSteps, budgetMs)) Warming.Remove(l);
                warms++;
            }
            return warms;
        }

        private static System.Collections.Generic.IEnumerator<int> PopulateSteps(RaidDef r, Lock l)
        {
            // Clears creatures left from an earlier run of this copy first, so nothing is doubled.
            Despawn(r, l.Copy, null);   // strays of an earlier run
            int spawned = 0;
            // Bosses already down in the run are skipped; each boss is one step.
            foreach (var b in r.bosses.Where(b => !l.Killed.Contains(b.id)))
            {
                Vector3 p = RaidDefs.ToWorld(r, l.Copy, b.x, b.z, 0.5f);
                // Health is the boss's own value times HealthScale; spawned counts only spawns
                // that returned an object.
                if (RaidMob.Spawn(r, l.Copy, b.id, "boss", b.id, b.prefab, p, RaidDefs.Yaw(r) + b.yaw, b.level, World.MobRank.Normal, b.health * HealthScale, b.damage, b.xpHealth, false) != null) spawned++;
                yield return 0;
            }
            // Trash packs guarding a killed boss are skipped; a pack without a guard spawns in
            // every run. Each pack is one step.
            foreach (var pack in r.trash.Where(p => p.guards == null || !l.Killed.Contains(p.guards)))
            {
                int n = 0;
                foreach (var mob in pack.mobs)
                {
                    for (int i = 0; i < mob.count; i++, n++)
                    {
                        // small grid around the pack center, a few meters apart
                        float dx = (n % 3 - 1) * 2.5f, dz = (n / 3) * 2.5f;
                        Vector3 p = RaidDefs.ToWorld(r, l.Copy, pack.x + dx, pack.z + dz, 0.5f);
                        // Each trash creature's id is the pack id and its running number, such as
                        // pack:4; it carries the pack's guard boss and faces the raid's yaw plus
                        // 180.
                        if (RaidMob.Spawn(r, l.Copy, $"{pack.id}:{n}", "trash", pack.guards, mob.prefab, p, RaidDefs.Yaw(r) + 180f, mob.level, RaidMob.ParseRank(mob.rank), mob.health * HealthScale, mob.damage, mob.xpHealth, false) != null) spawned++;
                    }
                }
                yield return 0;
            }
            // Only after the last step is the copy marked populated and its gates set for the
            // run's kills.
            l.Populated = true;
            ApplyGates(r, l.Copy, l);
            Plugin.Log.LogInfo($"Raids: {r.name} copy {l.Copy + 1} populated ({spawned} creatures)");
        }

        /// <summary>All of a copy's creatures in the sectors around its bounds, found by their raid tag.</summary>
        public static List<ZDO> Mobs(RaidDef r, int copy)
        {
            // Empty when there is no ZDOMan.
            var found = new List<ZDO>();
            if (ZDOMan.instance == null) return found;
            RaidDefs.Bounds(r, copy, out Vector3 center, out float radius);
            // Searches from the zone at the copy's center over radius / 64 zones plus one; a
            // radius of 200 gives ceil(3.125) + 1 = 5.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), new SimulationDistance(Mathf.CeilToInt(radius / 64f) + 1, 0, false), found, null);
            // The prefix ends in a separator, so copy 1 does not match tags of copy 10.
            string prefix = r.id + "|" + copy.ToString(CultureInfo.InvariantCulture) + "|";
            return found.Where(z => z.GetString("ValheimMMO.RaidMob", "").StartsWith(prefix, StringComparison.Ordinal)).ToList();
        }

        /// <summary>Whether the copy is held and its creatures are spawned.</summary>
        public static bool CopyLive(string raid, int copy) => RaidDefs.Get(raid) != null && Locks.Any(l => l.Raid == raid && l.Copy == copy && l.Populated);

        /// <summary>
        /// Fields as this class reads them: raid, copy, creature id, then a field that is "add" for
        /// adds and the id of the boss that raised them.
        /// </summary>
        public static string[] TagOf(ZDO z) => z.GetString("ValheimMMO.RaidMob", "").Split('|');

        /// <summary>Destroys the copy's creatures; with addsOf set only the adds a boss has raised.</summary>
        private static int Despawn(RaidDef r, int copy, string addsOf)
        {
            int n = 0;
            foreach (ZDO z in Mobs(r, copy))
            {
                string[] t = TagOf(z);
                // With addsOf null everything goes; otherwise only tags of at least five fields
                // marking an add of that boss.
                if (addsOf == null || (t.Length >= 5 && t[3] == "add" && t[4] == addsOf)) { Destroy(z); n++; }
            }
            return n;
        }

        private static void Destroy(ZDO z)
        {
            // A loaded instance is claimed and destroyed through the scene; an unloaded ZDO is
            // taken over by this session and destroyed directly.
            var inst = ZNetScene.instance.FindInstance(z);
            if (inst != null && inst.IsValid()) { inst.ClaimOwnership(); ZNetScene.instance.Destroy(inst.gameObject); }
            else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
        }

        // ---- Reports from clients ---------------------------------------------------

        /// <summary>A hooked boss/add reports a kill, that it is engaging someone, or that its encounter resets. Server: here; a client: a routed rpc.</summary>
        public static void Report(string raid, int copy, string id, string what, ZDOID zdo)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            // On the server the event goes straight to OnEvent under the server's own uid, so the
            // ownership and death checks are skipped.
            if (ZNet.instance.IsServer()) { OnEvent(ZNet.GetUID(), raid, copy, id, what, zdo); return; }
            var pkg = new ZPackage();
            // Field order matches what RPC_Event reads.
            pkg.Write(raid); pkg.Write(copy); pkg.Write(id); pkg.Write(what); pkg.Write(zdo);
            ZRoutedRpc.instance.InvokeRoutedRPC(EventRpc, pkg);
        }

        private static void RPC_Event(long sender, ZPackage pkg)
        {
            // A failing read is logged and the event dropped.
            try { OnEvent(sender, pkg.ReadString(), pkg.ReadInt(), pkg.ReadString(), pkg.ReadString(), pkg.ReadZDOID()); }
            catch (Exception e) { Plugin.Log.LogWarning($"Raids: bad event from {sender}: {e.Message}"); }
        }

        // A boss kill is worth loot and a lockout, so a client's word for it is not enough: only the creature's owner may report,
        // and a boss kill from a client is checked for the creature really being dead before it counts.
        private static void OnEvent(long sender, string raid, int copy, string id, string what, ZDOID zdoId, bool verified = false)
        {
            RaidDef r = RaidDefs.Get(raid);
            if (r == null) return;
            ZDO z = ZDOMan.instance.GetZDO(zdoId);
            // Unless verified or sent by the server, the sender must own the creature's ZDO; a
            // missing ZDO is refused as well.
            if (!verified && sender != ZNet.GetUID() && (z == null || z.GetOwner() != sender)) { Plugin.Log.LogWarning($"Raids: {NameOf(sender)} reported '{what}' for a creature it doesn't run"); return; }
            // A creature whose tag is not this raid, copy and id is ignored, so one creature
            // cannot report for another.
            if (z != null && !z.GetString("ValheimMMO.RaidMob", "").StartsWith($"{raid}|{copy}|{id}|", StringComparison.Ordinal)) return;

            // A client's boss kill waits in KillVerify until the creature is dead, then comes back
            // here with verified set.
            if (what == "kill" && !verified && sender != ZNet.GetUID() && r.Boss(id) != null) { Server.KillVerify.WhenDead(zdoId, $"raid boss kill {raid}/{copy}/{id} reported by {NameOf(sender)}", () => OnEvent(sender, raid, copy, id, what, zdoId, verified: true)); return; }
            Lock l = LockOf(raid, copy);
            BossDef boss = r.Boss(id);
            // Each event that passed the checks is logged, adds and trash included; only boss
            // events with a held copy go further.
            EventLog.Add($"{Now:0} {raid}/{copy} {id} {what}");
            if (EventLog.Count > 100) EventLog.RemoveAt(0);
            if (boss == null) return;
            if (l == null) return;

            // Every boss death, wipe and enrage feeds the balance data.
            if (what == "kill" || what == "reset:wipe" || what == "enrage")
            {
                // hard: the kill is new and every other boss is already down. With 3 bosses and 2
                // down, killing the third gives true; a kill already counted gives false.
                bool hard = what == "kill" && !l.Killed.Contains(id) && r.bosses.Count(b => b.id != id && !l.Killed.Contains(b.id)) == 0;
                string clearRaid = raid, clearBoss = id;
                // Fight length only when this boss is the one engaged, otherwise 0.
                double engageSeconds = l.Engaged == id ? Now - l.EngagedAt : 0;
                // here counts those seen inside within the last 60 s.
                int here = l.SeenInside.Count(kv => Now - kv.Value < 60d);
                bool isClear = hard; double isClearSeconds = Now - l.Created;
                // Classes only for a full clear, from the same 60 s window.
                var memberClasses = isClear ? l.SeenInside.Where(kv => Now - kv.Value < 60d).Select(kv => ClassOf(kv.Key)) : new string[0];   // authoritative: the server's own list
                Server.Balance.OnRaidEvent(what, clearRaid, clearBoss, engageSeconds, here, isClear, isClearSeconds, memberClasses);
            }
            if (what == "engage")
            {
                l.Engaged = id; l.EngagedAt = Now;
                // Enrage time in minutes, rounded from the boss's enrageSeconds.
                TellMembers(l, $"{boss.name} engaged. Enrage in {Mathf.RoundToInt(boss.enrageSeconds / 60f)} min.");
            }
            else if (what.StartsWith("reset", StringComparison.Ordinal))
            {
                // Any reset kind ("reset", "reset:wipe" and other suffixes) clears this boss's
                // engage and removes its adds; only a wipe is announced.
                if (l.Engaged == id) l.Engaged = null;
                // The boss's adds go with the reset, so the encounter starts again clean.
                int removed = Despawn(r, copy, id);
                if (what == "reset:wipe") TellMembers(l, "Wipe on " + boss.name + ". The encounter resets.");
                Plugin.Log.LogInfo($"Raids: {boss.name} reset ({what}), {removed} adds removed");
            }
            else if (what == "kill")
            {
                // A repeated kill report changes nothing and goes no further.
                if (l.Killed.Contains(id)) return;
                l.Killed.Add(id);
                if (l.Engaged == id) l.Engaged = null;
                Despawn(r, copy, id);          // the adds he raised
                RecordKill(r, l, boss);
                // A kill is written at once instead of waiting for the tick's save.
                if (_dirty) Save();
                // A full clear credits account progress and pet rolls to everyone seen inside
                // within the last 60 s; a failing pet roll is logged and stops nothing else.
                if (r.bosses.All(x => l.Killed.Contains(x.id)))
                {
                    TellMembers(l, r.name + " is cleared!");
                    var clearedBy = l.SeenInside.Where(kv => Now - kv.Value < 60d).Select(kv => kv.Key).ToList();
                    foreach (var raider in clearedBy) Progression.AccountProgress.OnRaidClear(raider, r.id);

                    // Boss pet rolls for everyone present at the final boss.
                    try { Pets.PetRewards.OnRaidFinal(r.id, clearedBy); }
                    catch (Exception pre) { Plugin.Log.LogWarning("Raids: pet rolls failed: " + pre.Message); }
                }
            }
            // Gates and the copy state follow each boss event that reaches here.
            ApplyGates(r, copy, l);
            Broadcast(Peers());
        }

        // ---- Kill participation and loot ------------------------------

        /// <summary>A boss is down: save everyone present who was not saved to him yet, bind the run's instance, and hand out the loot.</summary>
        private static void RecordKill(RaidDef r, Lock l, BossDef b)
        {
            double now = Now;
            // Present: seen within the last 60 s, GMs excluded. Eligible: present and not yet
            // saved to this boss this week, by a per-boss save or their instance's kills.
            var present = l.SeenInside.Where(kv => now - kv.Value < 60d && !Server.CharacterServer.IsGmName(kv.Key)).Select(kv => kv.Key).ToList();
            var eligible = present.Where(n => !Saved(n, r).Contains(b.id)).ToList();
            var already = present.Except(eligible, StringComparer.OrdinalIgnoreCase).ToList();
            // Each eligible player gets a per-boss save stamped now.
            foreach (var name in eligible) AddSave(name, r.id, b.id);

            // the lockouts: the run binds to a raid instance (its first boss kill creates it)
            if (InstanceLockouts) BindKill(r, l, b, present);
            // The message names the new saves, or "nobody new", and lists the already saved as
            // getting no loot.
            string who = eligible.Count > 0 ? string.Join(", ", eligible.ToArray()) : "nobody new";
            string saveText = b.name + " defeated! Saved this week: " + who + "." + (already.Count > 0 ? " Already saved (no loot): " + string.Join(", ", already.ToArray()) + "." : "");
            TellMembers(l, saveText);
            Plugin.Log.LogInfo($"Raids: {r.name}: {saveText}");
            if (eligible.Count == 0) return;                          // nobody new: no loot

            // Weekly raid quest, credited once per eligible player.
            foreach (var clear in eligible) Quests.Weeklies.Credit(Social.ServerPlayers.PeerOf(clear), "raid", r.id);

            // Loot is generated for the eligible players and their classes.
            var loot = RaidLoot.Generate(r, b, eligible.Select(ClassOf).ToList(), eligible.Count, eligible);
            int rareCount = loot.Count(i => Loot.LootRoller.GetRarity(i) == Loot.Rarity.Rare);
            int legendaryCount = loot.Count(i => Loot.LootRoller.GetRarity(i) >= Loot.Rarity.Legendary);
            // When the server hands the loot out itself the call returns true and nothing else
            // happens here; otherwise each eligible player is credited with the rare and legendary
            // counts and one client rolls the shares.
            if (Loot.ServerLoot.HandOutGroup(loot, eligible, l.Leader, RaidDefs.ToWorld(r, l.Copy, b.x, b.z, 1f), r.name + ": " + b.name, false)) return;
            foreach (var name in eligible) Server.CharacterServer.Credit(name, 0L, rareCount, legendaryCount);

            // Otherwise the share roll runs on one client of the group (the leader when he is eligible): send it the loot.
            var peers = Peers();
            // Host: the leader when online and eligible, else the first eligible player online.
            var host = peers.FirstOrDefault(p => l.Leader != null && p.Name.Equals(l.Leader, StringComparison.OrdinalIgnoreCase) && eligible.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                       ?? peers.FirstOrDefault(p => eligible.Contains(p.Name, StringComparer.OrdinalIgnoreCase));
            if (host == null) { Plugin.Log.LogWarning($"Raids: nobody online to hand {b.name}'s loot to"); return; }
            // Layout: raid id, boss name, drop position, eligible count and names, item count and
            // each item packed by ItemCodec.
            var opened = new ZPackage();
            opened.Write(r.id); opened.Write(b.name);
            opened.Write(RaidDefs.ToWorld(r, l.Copy, b.x, b.z, 1f));
            opened.Write(eligible.Count);
            foreach (var n in eligible) opened.Write(n);
            opened.Write(loot.Count);
            foreach (var item in loot) opened.Write(Loot.ItemCodec.Pack(item));
            ZRoutedRpc.instance.InvokeRoutedRPC(host.Uid, "ValheimMMO_RaidLoot", opened);
        }

        #region "Lockouts -- the week and the saves"

        /// <summary>Start of the current lockout week: the last ResetDay at ResetHour, in server time.</summary>
        public static DateTime WeekStart()
        {
            // Local time, shifted by TimeOffsetDays.
            DateTime dn = DateTime.Now.AddDays(TimeOffsetDays);
            DayOfWeek day = Enum.TryParse(_resetDay?.Value ?? "Wednesday", true, out DayOfWeek d) ? d : DayOfWeek.Wednesday;
            // Starts at today's reset hour and steps back a day at a time until it falls on the
            // reset day and not in the future. With Wednesday 04:00: on Thursday 10:00 it steps
            // back once to Wednesday 04:00; on Wednesday 03:00 it steps back seven days to the
            // previous Wednesday.
            DateTime start = dn.Date.AddHours(Mathf.Clamp(_resetHour?.Value ?? 4, 0, 23));
            while (start.DayOfWeek != day || start > dn) start = start.AddDays(-1);      // at most a week back
            return start;
        }

        /// <summary>
        /// Exactly seven days after the week's start.
        /// </summary>
        public static DateTime NextReset() => WeekStart().AddDays(7);

        public static DayOfWeek ResetDayOfWeek => Enum.TryParse(_resetDay?.Value ?? "Wednesday", true, out DayOfWeek d) ? d : DayOfWeek.Wednesday;
        public static int ResetHourOfDay => Mathf.Clamp(_resetHour?.Value ?? 4, 0, 23);

        /// <summary>Bosses a player is saved to this week (saves before the week's reset no longer count).</summary>
        public static List<string> Saved(string name, RaidDef r)
        {
            // Per-boss saves count only when stamped at or after this week's start.
            long since = WeekStart().Ticks;
            var bosses = new List<string>();
            if (name != null && _state.lockouts.TryGetValue(name, out var byRaid) && byRaid.TryGetValue(r.id, out var bossTicks))
                bosses.AddRange(bossTicks.Where(kv => kv.Value >= since).Select(kv => kv.Key));
            var inst = InstanceLockouts ? BoundTo(name, r) : null;   // and so are its instance's kills
            // Under instance lockouts the bound instance's kills are added, without repeats.
            if (inst != null) bosses.AddRange(inst.killed.Keys.Where(k => !bosses.Contains(k)));
            return bosses;
        }

        #endregion

        #region "Raid instances -- one save for a party's run, live until the weekly reset"

        // A run's first boss kill creates a raid instance. Everyone present is bound to it: until the weekly reset they are let
        // into that one instance of the raid only, and anyone unbound who joins a partly cleared instance is asked first.

        private static bool Current(InstanceRec i) => i != null && i.week == WeekStart().Ticks;

        /// <summary>The current instance a character is bound to for this raid, or null.</summary>
        public static InstanceRec BoundTo(string name, RaidDef r)
        {
            // A null name or raid, no binding, or a binding to an instance of another week all
            // give null.
            if (name == null || r == null) return null;
            if (!_state.bindings.TryGetValue(name, out var byRaid) || !byRaid.TryGetValue(r.id, out string id)) return null;
            return _state.instances.TryGetValue(id, out var i) && Current(i) ? i : null;
        }
        /// <summary>A current raid instance by id, or null.</summary>
        public static InstanceRec Instance(string id) => id != null && _state.instances.TryGetValue(id, out var i) && Current(i) ? i : null;
        /// <summary>
        /// Boss ids unknown to the raid are shown as the raw id.
        /// </summary>
        private static string BossNames(RaidDef r, IEnumerable<string> ids) => string.Join(", ", ids.Select(id => r.Boss(id)?.name ?? id).ToArray());

        /// <summary>Why this player may not join the run under instance lockouts, or null when they may.
        /// `askConfirm` means the player is only asked to confirm (joining a partly cleared instance).</summary>
        private static string BindingRefusal(string name, RaidDef r, Lock l, InstanceRec mine, out bool askConfirm)
        {
            // A bound player may enter their own instance's run, or a fresh run with no instance,
            // kills or members, which then becomes theirs and takes its kills; any other run is
            // refused with no question.
            askConfirm = false;
            var inst = Instance(l.InstanceId);
            if (mine != null)
            {
                if (l.InstanceId == mine.id) return null;   // the run of their own instance
                // A fresh, empty run: it becomes their instance.
                if (inst == null && l.Killed.Count == 0 && l.Members.Count == 0)
                { l.InstanceId = mine.id; foreach (var k in mine.killed.Keys) l.Killed.Add(k); return null; }
                return $"You are saved to another instance of {r.name} (#{mine.Short}: {BossNames(r, mine.killed.Keys)} defeated). "
                       + $"Until the weekly reset ({NextReset():dddd HH:mm}) you can only enter that one: your raid's run is a different instance.";
            }
            // Unbound: a run without a current instance, or one with no kills yet, lets them in
            // without asking; otherwise they are asked to confirm.
            if (inst == null || inst.killed.Count == 0) return null;
            askConfirm = true;
            return $"You will be saved to this instance of {r.name} (#{inst.Short}): {BossNames(r, inst.killed.Keys)} already defeated. "
                   + $"Until the weekly reset ({NextReset():dddd HH:mm}) you can then only enter this instance. Enter?";
        }

        private static InstanceRec NewInstance(RaidDef r, bool legacy = false)
        {
            string id;
            // Ids are the raid id, a dash and an upper-cased RandomHex(3) value, drawn again while
            // taken.
            do { id = r.id + "-" + Server.Identity.RealmCrypto.RandomHex(3).ToUpperInvariant(); } while (_state.instances.ContainsKey(id));
            // created and week are DateTime ticks, week being this week's start so Current holds
            // until the reset.
            var i = new InstanceRec { id = id, raid = r.id, created = DateTime.Now.AddDays(TimeOffsetDays).Ticks, week = WeekStart().Ticks, legacy = legacy };
            _state.instances[id] = i; _dirty = true;
            return i;
        }
        private static void Bind(string name, InstanceRec i)
        {
            if (string.IsNullOrEmpty(name) || i == null) return;
            if (!_state.bindings.TryGetValue(name, out var byRaid)) _state.bindings[name] = byRaid = new Dictionary<string, string>();
            // One binding per name and raid: a new one replaces the old id. The bound list keeps
            // each name once, compared case-insensitively.
            byRaid[i.raid] = i.id;
            if (!i.bound.Contains(name, StringComparer.OrdinalIgnoreCase)) i.bound.Add(name);
            _dirty = true;
        }
        /// <summary>Record a boss kill on the run's instance (the first kill creates it) and bind everyone present who is not bound
        /// to another instance of the raid.</summary>
        private static void BindKill(RaidDef r, Lock l, BossDef b, List<string> present)
        {
            // The first kill of a run without a current instance creates one and ties the run to
            // it.
            var inst = Instance(l.InstanceId);
            bool created = inst == null;
            if (inst == null) { inst = NewInstance(r); l.InstanceId = inst.id; }
            long ticks = DateTime.Now.AddDays(TimeOffsetDays).Ticks;
            // Bosses the run already had down, including those taken from saves, enter the
            // instance stamped now; the new boss is stamped now too.
            foreach (var k in l.Killed) if (!inst.killed.ContainsKey(k)) inst.killed[k] = ticks;
            inst.killed[b.id] = ticks;
            var joined = new List<string>();
            foreach (var name in present)
            {
                var bound = BoundTo(name, r);   // the current week's
                // Present players who are unbound, or already bound to this instance, are bound to
                // it; those bound to another instance are left alone. joined lists only the newly
                // bound.
                if (bound == null || bound.id == inst.id) { if (bound == null) joined.Add(name); Bind(name, inst); }
            }
            _dirty = true;
            // The message goes out on creation or when someone new is bound; "Everyone" is used
            // when a new instance bound nobody new.
            if (created || joined.Count > 0)
                TellMembers(l, (created ? $"{r.name}: raid instance #{inst.Short} begins. " : "")
                               + $"{(joined.Count > 0 ? string.Join(", ", joined.ToArray()) : "Everyone")} {(joined.Count == 1 ? "is" : "are")} saved to it until the weekly reset ({NextReset():dddd HH:mm} server time).");
            Plugin.Log.LogInfo("Raids: instance " + inst.id + ": " + b.id + " down, bound " + string.Join(", ", inst.bound.ToArray()));
        }

        private static void Prune()
        {
            // Removes instances of other weeks, then bindings pointing at removed instances, then
            // names left with no bindings, and clears instance ids of held runs that lost theirs.
            // Per-boss saves stay; Saved filters them by time.
            long week = WeekStart().Ticks;
            var dead = _state.instances.Where(kv => kv.Value.week != week).Select(kv => kv.Key).ToList();
            foreach (var id in dead) _state.instances.Remove(id);
            foreach (var byRaid in _state.bindings.Values)
                foreach (var key in byRaid.Where(kv => !_state.instances.ContainsKey(kv.Value)).Select(kv => kv.Key).ToList()) byRaid.Remove(key);
            foreach (var id in _state.bindings.Where(kv => kv.Value.Count == 0).Select(kv => kv.Key).ToList()) _state.bindings.Remove(id);
            foreach (var l in Locks) if (l.InstanceId != null && !_state.instances.ContainsKey(l.InstanceId)) l.InstanceId = null;
            // Only a removal of instances marks the state dirty.
            if (dead.Count > 0) { _dirty = true; Plugin.Log.LogInfo($"Raids: weekly reset: {dead.Count} raid instances ended"); }
        }

        /// <summary>One-time walk over saves written before raid instances existed: players who saved to the same bosses this week
        /// within two minutes of each other become one instance. Runs once per file version.</summary>
        public static int Migrate()
        {
            // Nothing to do once the file is at StateVersion.
            if (_state.version >= StateVersion) return 0;
            long since = WeekStart().Ticks, slack = System.TimeSpan.FromMinutes(2).Ticks;   // kill times of one run lie close together
            int made = 0;
            foreach (var r in RaidDefs.All)
            {
                var runs = new List<InstanceRec>();
                // Players in name order; each with saves this week and no current binding joins
                // the first earlier group that killed the same set of bosses, each within two
                // minutes, or starts a new legacy instance.
                foreach (var kv in _state.lockouts.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
                {
                    if (!kv.Value.TryGetValue(r.id, out var saves)) continue;
                    var week = saves.Where(x => x.Value >= since).ToDictionary(x => x.Key, x => x.Value);
                    if (week.Count == 0 || BoundTo(kv.Key, r) != null) continue;   // nothing this week, or already in an instance
                    // Example: two players with kills at t and t+40 s each match; a third whose
                    // only kill is at t+30 min has a different count and gets its own instance.
                    var run = runs.FirstOrDefault(g => g.killed.Count == week.Count
                        && week.All(k => g.killed.TryGetValue(k.Key, out long t) && Math.Abs(t - k.Value) <= slack));
                    if (run == null)
                    {
                        run = NewInstance(r, legacy: true);
                        foreach (var k in week) run.killed[k.Key] = k.Value;
                        // The instance's creation time is its earliest kill.
                        run.created = week.Values.Min();
                        runs.Add(run); made++;
                    }
                    Bind(kv.Key, run);
                }
            }
            // The version is raised even when nothing was made, so the walk runs once per file.
            _state.version = StateVersion;
            _dirty = true;
            Plugin.Log.LogInfo($"Raids: lockouts migrated to raid instances ({made} made from this week's per-boss saves)");
            return made;
        }

        private static void AddSave(string name, string raid, string boss)
        {
            if (!_state.lockouts.TryGetValue(name, out var byRaid)) _state.lockouts[name] = byRaid = new Dictionary<string, Dictionary<string, long>>();
            if (!byRaid.TryGetValue(raid, out var bosses)) byRaid[raid] = bosses = new Dictionary<string, long>();
            // Replaces any earlier time for the boss with now.
            bosses[boss] = DateTime.Now.AddDays(TimeOffsetDays).Ticks;
            _dirty = true;
        }

        /// <summary>Save a player to every boss of a raid.</summary>
        public static void SaveAll(string name, RaidDef r)
        {
            // Each boss gets a save stamped now.
            foreach (var b in r.bosses) AddSave(name, r.id, b.id);
        }

        // ---- hand-off: the lockouts follow a character to another realm -------------

        public static Dictionary<string, Dictionary<string, long>> ExportSaves(string name)
        {
            // A copy of all of the name's per-boss saves, of any week; instance bindings are not
            // included.
            if (name == null || !_state.lockouts.TryGetValue(name, out var byRaid)) return new Dictionary<string, Dictionary<string, long>>();
            // Inner dictionaries are new copies, so changing the export leaves the state alone.
            return byRaid.ToDictionary(kv => kv.Key, kv => new Dictionary<string, long>(kv.Value));
        }

        /// <summary>Union the received saves into the name (keeping the newer kill time of a boss); merge=false replaces them instead.</summary>
        public static void ImportSaves(string name, Dictionary<string, Dictionary<string, long>> saves, bool merge)
        {
            if (string.IsNullOrEmpty(name) || saves == null) return;
            // merge false drops the name's existing saves first; either way a boss keeps the later
            // of the stored and received time. Bindings are not touched.
            if (!merge) _state.lockouts.Remove(name);
            if (!_state.lockouts.TryGetValue(name, out var byRaid)) _state.lockouts[name] = byRaid = new Dictionary<string, Dictionary<string, long>>();
            foreach (var kv in saves)
            {
                if (!byRaid.TryGetValue(kv.Key, out var bosses)) byRaid[kv.Key] = bosses = new Dictionary<string, long>();
                foreach (var boss in kv.Value) bosses[boss.Key] = Math.Max(bosses.TryGetValue(boss.Key, out long t) ? t : 0, boss.Value);
            }
            _dirty = true;
        }

        /// <summary>Clear one name's saves or all of them.</summary>
        public static void ClearSaves(string name)
        {
            // null wipes every save, binding and instance; a name loses its saves and bindings and
            // leaves the instances' bound lists, while the instances stay.
            if (name == null) { _state.lockouts.Clear(); _state.bindings.Clear(); _state.instances.Clear(); }
            else
            {
                _state.lockouts.Remove(name);
                _state.bindings.Remove(name);
                foreach (var i in _state.instances.Values) i.bound.RemoveAll(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }
            // Held runs whose instance no longer exists start a new one on their next kill.
            foreach (var l in Locks) if (l.InstanceId != null && !_state.instances.ContainsKey(l.InstanceId)) l.InstanceId = null;
            _dirty = true;
        }

        /// <summary>Test helper: drop all instance records and bindings, reset the file's version and migrate again.</summary>
        public static int TestRemigrate()
        {
            // Held runs lose their instance ids too, since the records they named are gone.
            _state.instances.Clear(); _state.bindings.Clear(); _state.version = 0;
            foreach (var l in Locks) l.InstanceId = null;
            return Migrate();
        }

        #endregion

        private static string SavedText(string name, RaidDef r)
        {
            var left = Saved(name, r);
            var inst = InstanceLockouts ? BoundTo(name, r) : null;
            // Under instance lockouts a binding takes precedence; otherwise the per-boss saves, or
            // an empty string when there are none.
            if (inst != null) return "You are saved to instance #" + inst.Short + " (" + BossNames(r, inst.killed.Keys) + " defeated) until the weekly reset.";
            return left.Count == 0 ? "" : "You are saved to " + BossNames(r, left) + " this week: no loot from them.";
        }

        private static void Reply(long uid, string kind, string raid, string text)
        {
            // Layout: kind, raid id, text, each written as an empty string when null.
            var pkg = new ZPackage();
            pkg.Write(kind);
            pkg.Write(raid ?? "");
            pkg.Write(text ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ValheimMMO_RaidReply", pkg);
        }

        private static void TellMembers(Lock l, string text)
        {
            // Only members online right now get the notice.
            foreach (var p in Peers().Where(p => l.Members.Contains(p.Name))) Reply(p.Uid, "notice", l.Raid, text);
        }

        /// <summary>Every raid with the player's saves, its copies and the player's place in line.</summary>
        private static string Info(long sender)
        {
            string name = NameOf(sender);
            var lines = new List<string>();
            foreach (RaidDef r in RaidDefs.All)
            {
                var saved = Saved(name, r);
                var inst = InstanceLockouts ? BoundTo(name, r) : null;
                // Raids with a progression key name it, marked "not yet" when the player lacks it.
                string after = string.IsNullOrEmpty(Progression.ProgressionGates.RaidKey(r)) ? "" : ", after " + KeyName(r) + (HasKey(name, r) ? "" : " (not yet)");
                lines.Add($"{r.name} (level {r.minLevel}+{after}, {r.size}-player raid, {r.bosses.Count} bosses): "
                          + (inst != null ? "you are saved to instance #" + inst.Short + " (" + BossNames(r, inst.killed.Keys) + ")" : saved.Count > 0 ? "you are saved to " + BossNames(r, saved) : "not saved") + ".");
                for (int c = 0; c < r.copies; c++)
                {
                    Lock l = LockOf(r.id, c);
                    lines.Add(l == null ? $"  Copy {c + 1}: free"
                        : $"  Copy {c + 1}: {l.Leader}'s raid, {l.Killed.Count}/{r.bosses.Count} bosses" + (l.InstanceId != null ? ", instance #" + (Instance(l.InstanceId)?.Short ?? "?") : "") + (l.Engaged != null ? ", fighting " + r.Boss(l.Engaged)?.name : ""));
                }
                // Place in line looked up by the leader of the sender's last claim, or by the
                // player's name without a claim; -1 adds no line.
                int position = Queue.Where(q => q.Raid == r.id).Select(q => q.Leader).ToList().IndexOf(Claims.TryGetValue(sender, out Claim claim) ? claim.Leader : name);
                if (position >= 0) lines.Add($"  Your raid is #{position + 1} in line.");
            }
            lines.Add($"Lockouts end at the weekly reset, {NextReset():dddd HH:mm} (server time).");
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>Sends each raid's copy states to the players near its entrance.</summary>
        private static void Broadcast(List<PeerView> peers)
        {
            foreach (RaidDef r in RaidDefs.All)
            {
                Vector3 entrance = RaidDefs.Entrance(r);
                // Range in XZ: copies times copySpacing plus 1500 m from the entrance; 3 copies
                // 400 apart give 2700 m.
                var near = peers.Where(p => Utils.DistanceXZ(p.Pos, entrance) < r.copies * r.copySpacing + 1500f).ToList();
                if (near.Count == 0) continue;
                var pkg = new ZPackage();
                pkg.Write(r.id);
                pkg.Write(r.copies);
                double now = Now;
                // Per copy: held flag, leader, killed ids and member names as comma lists, engaged
                // boss and seconds since the engage (0 when none).
                for (int c = 0; c < r.copies; c++)
                {
                    Lock l = LockOf(r.id, c);
                    pkg.Write(l != null);
                    pkg.Write(l?.Leader ?? "");
                    pkg.Write(l != null ? string.Join(",", l.Killed.ToArray()) : "");
                    pkg.Write(l?.Engaged ?? "");
                    pkg.Write(l != null && l.Engaged != null ? (float)(now - l.EngagedAt) : 0f);
                    pkg.Write(l != null ? string.Join(",", l.Members.ToArray()) : "");
                }
                // The same package goes to each player in range.
                foreach (var p in near) ZRoutedRpc.instance.InvokeRoutedRPC(p.Uid, "ValheimMMO_RaidState", pkg);
            }
        }

        private static void ApplyGates(RaidDef r, int copy, Lock l)
        {
            // RaidClient.GateClosed decides each gate from the engaged boss and the kills; without
            // a lock both are empty.
            foreach (GateDef g in r.gates)
                RaidGeometry.SetGate(r.id, copy, g.id, RaidClient.GateClosed(g, l?.Engaged, l != null ? l.Killed : new HashSet<string>()));
        }

        // ---- Admin and test helpers ---------------------------------------------------

        public static Lock Hold(string raid, int copy, string leader)
        {
            // Throws for an unknown raid or a held copy. The lock starts unpopulated, so Tick
            // spawns it once the leader is seen inside or pre-warm is on.
            if (RaidDefs.Get(raid) == null) throw new ArgumentException("no such raid");
            if (LockOf(raid, copy) != null) throw new ArgumentException("that copy is held");
            var l = new Lock { Raid = raid, Copy = copy, Leader = leader, Created = Now, LastInside = Now };
            l.Members.Add(leader);
            Locks.Add(l);
            return l;
        }

        public static void ClearQueue() => Queue.Clear();

        /// <summary>
        /// Snapshot for admin and tests: settings, the week, each lock with idle seconds, seconds
        /// to expiry (-1 when none) and who was inside within 5 s, the queue, saves, instances,
        /// bindings, the last 20 events and geometry piece counts.
        /// </summary>
        public static object Describe()
        {
            return new
            {
                enabled = Enabled,
                healthScale = HealthScale,
                minRaidSize = _minRaidSize?.Value ?? 0,
                idleMinutes = _idleMinutes?.Value ?? 0,
                weekStart = WeekStart().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                nextReset = NextReset().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                locks = Locks.Select(l => new
                {
                    raid = l.Raid,
                    copy = l.Copy,
                    leader = l.Leader,
                    members = l.Members.ToArray(),
                    killed = l.Killed.ToArray(),
                    engaged = l.Engaged,
                    instance = l.InstanceId,
                    populated = l.Populated,
                    idleSeconds = Math.Round(Now - l.LastInside),
                    expiresIn = l.ExpireAt > 0d ? Math.Round(l.ExpireAt - Now) : -1d,
                    inside = l.SeenInside.Where(kv => Now - kv.Value < 5d).Select(kv => kv.Key).ToArray(),
                }).ToArray(),
                queue = Queue.Select(q => new { raid = q.Raid, leader = q.Leader, waitedSeconds = Math.Round(Now - q.At) }).ToArray(),
                saves = _state.lockouts.Keys.Concat(_state.bindings.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(n => n, n => RaidDefs.All.ToDictionary(r => r.id, r => Saved(n, r).ToArray())),
                lockoutMode = InstanceLockouts ? "instance" : "boss",
                version = _state.version,
                instances = _state.instances.Values.Select(i => new { i.id, i.raid, shortId = i.Short, killed = i.killed.Keys.ToArray(), bound = i.bound.ToArray(), current = Current(i), i.legacy }).ToArray(),
                bindings = _state.bindings.ToDictionary(kv => kv.Key, kv => kv.Value.ToDictionary(x => x.Key, x => x.Value)),
                events = EventLog.Skip(Math.Max(0, EventLog.Count - 20)).ToArray(),
                pieces = RaidDefs.All.SelectMany(r => Enumerable.Range(0, r.copies).Select(c => new { raid = r.id, copy = c, pieces = RaidGeometry.PieceCount(r.id, c) })).ToArray(),
            };
        }

        /// <summary>
        /// Changes the bound setting; does nothing before Bind.
        /// </summary>
        public static void SetIdleMinutes(int minutes)
        {
            if (_idleMinutes != null) _idleMinutes.Value = minutes;
        }

        public static void SetMinRaidSize(int size)
        {
            if (_minRaidSize != null) _minRaidSize.Value = size;
        }

        /// <summary>Spawn the copy's creatures again on the next tick.</summary>
        public static void Repopulate(Lock l)
        {
            // Stops any warming; with SeenInside cleared Tick waits until a member is seen again,
            // or pre-warm is on, before spawning, and PopulateSteps clears the old creatures
            // first.
            Warming.Remove(l);
            l.Populated = false;
            l.SeenInside.Clear();
        }

        /// <summary>Checks the instance lockouts, the migration and the weekly reset on a scratch state; the real state is restored after.</summary>
        public static List<string> SelfTest()
        {
            var lines = new List<string>();
            void Check(string what, bool ok, string detail = "") =>
                lines.Add((ok ? "PASS " : "FAIL ") + what + (ok || detail.Length == 0 ? "" : " (" + detail + ")"));

            // Needs a raid with at least two bosses to test a later kill.
            RaidDef r = RaidDefs.All.FirstOrDefault(x => x.bosses.Count >= 2);
            if (r == null) { lines.Add("FAIL no raid with two bosses"); return lines; }
            // The live state is kept as JSON and restored in finally, with the dirty flag, time
            // offset and lockout mode.
            string savedState = JsonConvert.SerializeObject(_state);
            bool wasDirty = _dirty;
            double offset = TimeOffsetDays;
            var mode = _lockoutMode;
            string oldMode = mode?.Value;
            try
            {
                // Forces instance lockouts for the checks.
                if (mode != null) mode.Value = "instance";
                // A scratch state at the current version, so BindKill and BoundTo act on test
                // names only.
                _state = new StateFile { version = StateVersion };
                BossDef first = r.bosses[0], second = r.bosses[1];

                var run = new Lock { Raid = r.id, Copy = 0, Leader = "ST_A1", Created = Now, LastInside = Now };
                run.Members.Add("ST_A1"); run.Members.Add("ST_A2");
                run.Killed.Add(first.id);
                BindKill(r, run, first, new List<string> { "ST_A1", "ST_A2" });
                var inst = BoundTo("ST_A1", r);
                Check("a first kill makes an instance id and binds everyone present", inst != null && run.InstanceId == inst.id && BoundTo("ST_A2", r)?.id == inst.id, run.InstanceId ?? "none");
                Check("... the instance holds the kill", inst != null && inst.killed.ContainsKey(first.id));
                Check("saved to the instance's bosses", Saved("ST_A1", r).Contains(first.id));

                var other = new Lock { Raid = r.id, Copy = 1, Leader = "ST_B1" };
                other.Members.Add("ST_B1");
                // ST_A1 is bound to inst; a run in copy 1 with another member and no instance is
                // refused without a question.
                string why = BindingRefusal("ST_A1", r, other, inst, out bool ask);
                Check("saved to instance A: refused from another raid's run", why != null && !ask && why.Contains("another instance"), why ?? "allowed");
                why = BindingRefusal("ST_C", r, run, null, out ask);
                Check("unbound, into a partly cleared instance: asked first", why != null && ask && why.StartsWith("You will be saved to this instance"), why ?? "no question");
                // A lock with no members, kills or instance adopts ST_A1's instance and its kills.
                var fresh = new Lock { Raid = r.id, Copy = 1, Leader = "ST_A1" };
                why = BindingRefusal("ST_A1", r, fresh, inst, out ask);
                Check("saved, into an empty fresh copy: it becomes the saved instance", why == null && fresh.InstanceId == inst?.id && fresh.Killed.Contains(first.id), why ?? fresh.InstanceId);
                why = BindingRefusal("ST_D", r, other, null, out ask);
                Check("unbound, into a fresh run: no question", why == null && !ask);

                // ST_C is bound by hand before the second kill, as Enter does after a confirmed
                // join.
                Bind("ST_C", inst);
                run.Killed.Add(second.id);
                BindKill(r, run, second, new List<string> { "ST_A1", "ST_C" });
                Check("a later kill adds to the same instance", inst.killed.ContainsKey(second.id) && run.InstanceId == inst.id && BoundTo("ST_C", r)?.id == inst.id);
                Check("one who joined later is saved to the earlier kills too", Saved("ST_C", r).Contains(first.id));

                // Second scenario on a version-0 state: L1 and L2 killed both bosses 40 s apart,
                // L3 only the first boss 30 minutes later, OLD only in an earlier week.
                _state = new StateFile();
                long now = DateTime.Now.AddDays(TimeOffsetDays).Ticks;
                foreach (string n in new[] { "ST_L1", "ST_L2" })
                    _state.lockouts[n] = new Dictionary<string, Dictionary<string, long>>
                    {
                        [r.id] = new Dictionary<string, long> { [first.id] = now, [second.id] = now + TimeSpan.FromSeconds(40).Ticks }
                    };
                _state.lockouts["ST_L3"] = new Dictionary<string, Dictionary<string, long>>
                {
                    [r.id] = new Dictionary<string, long> { [first.id] = now + TimeSpan.FromMinutes(30).Ticks }
                };
                _state.lockouts["ST_OLD"] = new Dictionary<string, Dictionary<string, long>>
                {
                    [r.id] = new Dictionary<string, long> { [first.id] = WeekStart().AddDays(-3).Ticks }
                };
                // Expected: one instance for L1 and L2, one for L3, none for OLD, so made is 2.
                int made = Migrate();
                var l1 = BoundTo("ST_L1", r);
                var l2 = BoundTo("ST_L2", r);
                var l3 = BoundTo("ST_L3", r);
                Check("migration: who killed the same bosses together share one instance", l1 != null && l1 == l2, l1?.id + " " + l2?.id);
                Check("migration: another group gets its own", l3 != null && l3 != l1 && made == 2, $"made {made}");
                Check("migration: last week's saves make no instance", BoundTo("ST_OLD", r) == null);
                Check("migration: the per-boss saves stay and the file is version 2", _state.lockouts.ContainsKey("ST_L1") && _state.version == 2);
                Check("migration runs once", Migrate() == 0);

                // Moving the clock a week on puts every instance of the scratch state in another
                // week.
                TimeOffsetDays = offset + 7;
                Check("a week on, no instance binds anyone", BoundTo("ST_L1", r) == null && Saved("ST_L1", r).Count == 0);
                // Prune also clears instance ids on live locks, so they are saved and put back.
                var liveIds = Locks.ToDictionary(x => x, x => x.InstanceId);
                Prune();
                foreach (var kv in liveIds) kv.Key.InstanceId = kv.Value;
                Check("... and the reset removes the old instances", _state.instances.Count == 0 && _state.bindings.Count == 0, $"{_state.instances.Count} left");
                TimeOffsetDays = offset;
                DateTime start = WeekStart();
                Check("the week starts on the reset day and hour", start.DayOfWeek == ResetDayOfWeek && start.Hour == ResetHourOfDay && NextReset() == start.AddDays(7), start.ToString("ddd HH:mm"));
            }
            catch (Exception e) { lines.Add("FAIL exception: " + e.Message); }
            finally
            {
                TimeOffsetDays = offset;
                if (mode != null) mode.Value = oldMode;
                // Restores from JSON and wraps the name-keyed dictionaries with case-insensitive
                // comparers again.
                _state = JsonConvert.DeserializeObject<StateFile>(savedState) ?? new StateFile();
                _state.lockouts = new Dictionary<string, Dictionary<string, Dictionary<string, long>>>(_state.lockouts, StringComparer.OrdinalIgnoreCase);
                _state.bindings = new Dictionary<string, Dictionary<string, string>>(_state.bindings, StringComparer.OrdinalIgnoreCase);
                _dirty = wasDirty;
            }
            return lines;
        }

        public static void TestSetLockoutMode(string mode)
        {
            if (_lockoutMode != null) _lockoutMode.Value = mode;
        }

        // ---- The lockouts file ---------------------------------------------------

        private static string PathFor(string world) =>
            Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "ValheimMMO"), "raids_" + Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_") + ".json");

        private static void Load(string world)
        {
            // Switching worlds clears runs and the queue before the world's file is read.
            _world = world;
            _unread = false;
            _state = new StateFile();
            Locks.Clear();
            Queue.Clear();
            try
            {
                // AtomicFile.Load reports through _unread that the file could not be read; a null
                // result keeps the empty state.
                _state = AtomicFile.Load<StateFile>(PathFor(world), "RaidServer", s => JsonConvert.DeserializeObject<StateFile>(s), out _unread) ?? _state;
                // Dictionaries read from JSON get the case-insensitive name comparers back, and
                // missing ones are made empty.
                _state.lockouts = new Dictionary<string, Dictionary<string, Dictionary<string, long>>>(_state.lockouts ?? new Dictionary<string, Dictionary<string, Dictionary<string, long>>>(), StringComparer.OrdinalIgnoreCase);
                _state.instances = _state.instances ?? new Dictionary<string, InstanceRec>();
                _state.bindings = new Dictionary<string, Dictionary<string, string>>(_state.bindings ?? new Dictionary<string, Dictionary<string, string>>(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception e) { _unread = true; Plugin.Log.LogWarning("Raids: could not read the lockouts: " + e.Message); }
            try
            {
                // Migration and pruning run after each load; a failure there is logged and the
                // state kept as read.
                Migrate();
                Prune();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Raids: could not migrate the lockouts: " + e.Message); }
        }

        internal static void FlushIfDirty()
        {
            // Synchronous write of pending changes for the current world.
            if (_dirty && _world != null) Save(true);
        }

        private static void Save(bool sync = false)
        {
            // The flag is cleared and the next save pushed 10 s out even when writing is skipped
            // below.
            _dirty = false;
            _nextSave = Time.time + 10f;
            if (_unread) return;   // keep the unread file as it is
            try
            {
                string json = JsonConvert.SerializeObject(_state, Formatting.Indented);
                // sync writes atomically on this thread after creating the folder; otherwise
                // BackgroundWrite writes later, and a failure shows up in Tick through TakeFailed.
                if (sync)
                {
                    // The file is raids_ plus the world name in the ValheimMMO folder of the
                    // BepInEx config path; characters other than letters, digits, _ and - become
                    // _, so "My World" gives raids_My_World.json.
                    Directory.CreateDirectory(Path.GetDirectoryName(PathFor(_world)));
                    AtomicFile.WriteAllText(PathFor(_world), json);
                }
                else BackgroundWrite.Text(PathFor(_world), json, "Raids");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Raids: could not save the lockouts: " + e.Message); }
        }
    }
}
