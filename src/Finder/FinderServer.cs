/*
 * Runs the server side of a matchmaking queue for dungeons and raids. Players send join, leave,
 * accept, decline, summon, info and status requests over one routed RPC. Those that pass the
 * content rules become entries in the Entries list. Tick rebuilds the online list, drops
 * long-offline players, advances ready checks and then matches each queue bucket, in that order,
 * so entries returned by a broken check can match again in the same pass. A match becomes a local
 * Check or, through the hub calls, a cross-realm one; once accepted it moves to a summon phase and
 * closes when everyone has gone or the window runs out. All state sits in static collections that
 * these paths share, and replies go back as JSON messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimMMO.Finder
{
    // The group finder and the raid finder, server side.
    //
    // A player (or a party leader for the whole party) queues at a dungeon or
    // raid entrance with the roles they can fill; the queue then persists
    // wherever they go. When the queues for the same content, size and tier
    // can fill a group's roles, everyone gets a ready check. When all accept,
    // the group is formed and its members may be summoned to the entrance
    // for a while; they walk in together.
    //
    // A decline, a silent member or a disconnect breaks the check: the others
    // keep their place in the queue, whoever declined or stayed silent can't
    // queue again for a while. Groups spanning several realms are checked
    // here for this realm's members and tallied through the hub.
    public static class FinderServer
    {
        /// <summary>
        /// These entries are null until Bind runs. Each getter below then falls back to a literal
        /// that equals the default given in Bind, so the finder also behaves sensibly before the
        /// config is loaded.
        /// </summary>
        static ConfigEntry<bool> _enabled;
        static ConfigEntry<float> _queueRange;
        static ConfigEntry<float> _readySeconds;
        static ConfigEntry<float> _castSeconds;
        static ConfigEntry<float> _summonWindow;
        static ConfigEntry<float> _penaltySeconds;
        static ConfigEntry<int> _dungeonTanks;
        static ConfigEntry<int> _dungeonHealers;
        static ConfigEntry<int> _raidTanks;
        static ConfigEntry<int> _raidHealers;
        static ConfigEntry<int> _levelSlack;
        static ConfigEntry<int> _levelSpread;
        static ConfigEntry<string> _raidSizes;

        /// <summary>
        /// The routed-RPC instance the request handler was registered on. It is compared by
        /// reference, so a new instance gets a fresh registration of the request handler.
        /// </summary>
        static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The earliest Time.time at which the next tick body may run.
        /// </summary>
        static float _next;

        public static bool Enabled
        {
            // An unbound config counts as enabled.
            get { return _enabled == null || _enabled.Value; }
        }

        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "Finder", "Enabled", true,
                "Group finder and raid finder at the dungeon and raid entrances");
            _queueRange = ServerConfig.Bind(config, "Finder", "QueueRange", 80f,
                "A player must stand this close (meters) to an entrance to join its queue; a queue then persists wherever they go");
            _readySeconds = ServerConfig.Bind(config, "Finder", "ReadySeconds", 40f,
                "Seconds everyone has to accept a found group");
            _castSeconds = ServerConfig.Bind(config, "Finder", "SummonCastSeconds", 8f,
                "Seconds the summon to the entrance takes (damage taken breaks it)");
            _summonWindow = ServerConfig.Bind(config, "Finder", "SummonWindowSeconds", 180f,
                "Seconds after a group forms that its members can be summoned to the entrance (and the entrance's copy is kept for them)");
            _penaltySeconds = ServerConfig.Bind(config, "Finder", "DeclinePenaltySeconds", 120f,
                "Seconds a player who declines or misses a ready check can't join the finder (0 = none)");
            _dungeonTanks = ServerConfig.Bind(config, "Finder", "DungeonTanks", 1,
                "Tanks in a finder group for a five-player dungeon");
            _dungeonHealers = ServerConfig.Bind(config, "Finder", "DungeonHealers", 1,
                "Healers in a finder group for a dungeon (the rest are damage)");
            _raidTanks = ServerConfig.Bind(config, "Finder", "RaidTanksPerGroup", 1,
                "Tanks per raid group of five in a finder raid (a raid group holds one tank and one healer: 0 or 1)");
            _raidHealers = ServerConfig.Bind(config, "Finder", "RaidHealersPerGroup", 1,
                "Healers per raid group of five in a finder raid (0 or 1)");
            _raidSizes = ServerConfig.Bind(config, "Finder", "RaidSizes", "",
                "Smaller raid groups the finder may also form for a raid, besides its fixed size (multiples of five below it, e.g. '10' for a 20-player raid; empty: only each raid's own size). The raid's numbers stay those of its size");
            _levelSlack = ServerConfig.Bind(config, "Finder", "DungeonLevelSlack", 5,
                "A dungeon's finder takes players up to this many levels above its top level (they can still walk in)");
            _levelSpread = ServerConfig.Bind(config, "Finder", "MaxLevelSpread", 10,
                "Highest level gap inside one finder dungeon group (0 = no limit)");

            // Lets the battlegrounds server see a player as busy while they are in a ready check
            // or a summon window here.
            Battlegrounds.BgServer.ExternalBusy = n => CheckOf(n) != null;
        }

        // --- settings overridden at runtime (<0: the config) -----------------

        public static class Overrides
        {
            /// <summary>
            /// A negative value means "use the config". Setting any of these to zero or more
            /// replaces the config value at runtime until Reset.
            /// </summary>
            public static float Ready = -1, Cast = -1, Window = -1, Penalty = -1, Range = -1;
            public static int Spread = -1;

            public static void Reset()
            {
                Ready = Cast = Window = Penalty = Range = -1;
                Spread = -1;
            }
        }

        /// <summary>
        /// Picks the override whenever it is zero or more. For example, Or(-1, 40) gives 40 and
        /// Or(0, 40) gives 0, so an override of zero is a real value.
        /// </summary>
        static float Or(float over, float value)
        {
            return over >= 0 ? over : value;
        }

        public static float ReadySeconds { get { return Or(Overrides.Ready, _readySeconds?.Value ?? 40f); } }
        public static float CastSeconds { get { return Or(Overrides.Cast, _castSeconds?.Value ?? 8f); } }
        public static float SummonWindow { get { return Or(Overrides.Window, _summonWindow?.Value ?? 180f); } }
        public static float PenaltySeconds { get { return Or(Overrides.Penalty, _penaltySeconds?.Value ?? 120f); } }
        public static float QueueRange { get { return Or(Overrides.Range, _queueRange?.Value ?? 80f); } }

        static int DungeonSpread
        {
            // With Heroic on, the tighter of the two limits applies, and a spread of 0 defers to
            // the Heroic gap. For example, MaxSpread 10 with maxGap 6 gives 6, and MaxSpread 0
            // with maxGap 6 gives 6. With Heroic off, MaxSpread is used as is.
            get { return Heroic.Enabled ? (MaxSpread > 0 ? Mathf.Min(MaxSpread, Heroic.Def.maxGap) : Heroic.Def.maxGap) : MaxSpread; }
        }

        /// <summary>
        /// The override wins when it is zero or more; otherwise the config value is used, with 10
        /// if it is unbound.
        /// </summary>
        static int MaxSpread { get { return Overrides.Spread >= 0 ? Overrides.Spread : (_levelSpread?.Value ?? 10); } }

        // --- content ---------------------------------------------------------

        public class Content
        {
            /// <summary>
            /// The prefix keeps dungeon and raid ids apart even when a dungeon and a raid share a
            /// base id.
            /// </summary>
            public string Id;              // "d:atrium" / "r:altar"
            public string Name;
            public string Kind;            // "dungeon" / "raid"
            public int MinLevel;
            public int MaxLevel;
            public VaultLayout Layout;
            public DungeonDef Dungeon;
            public RaidDef Raid;

            public bool IsRaid { get { return Raid != null; } }
            /// <summary>
            /// Both kinds resolve their entrance through the raid definitions' helper. For a raid,
            /// Layout is the RaidDef itself.
            /// </summary>
            public Vector3 Entrance { get { return RaidDefs.Entrance(Layout); } }
        }

        /// <summary>
        /// The list and its Content objects are rebuilt on every call. Code that holds a Content
        /// compares Ids, not references. An empty list comes back when the finder, or both content
        /// servers, are off.
        /// </summary>
        public static List<Content> Contents()
        {
            List<Content> list = new List<Content>();
            if (!Enabled) return list;
            if (DungeonServer.Enabled)
            {
                foreach (DungeonDef d in DungeonBuilt.All)
                    list.Add(new Content { Id = "d:" + d.id, Name = d.name, Kind = "dungeon", MinLevel = d.minLevel, MaxLevel = d.maxLevel, Layout = d.layout, Dungeon = d });
            }
            if (RaidServer.Enabled)
            {
                foreach (RaidDef r in RaidDefs.All)
                    list.Add(new Content { Id = "r:" + r.id, Name = r.name, Kind = "raid", MinLevel = r.minLevel, MaxLevel = 60, Layout = r, Raid = r });
            }
            return list;
        }

        public static Content ContentById(string id)
        {
            // Case-insensitive. Returns null for an unknown id or one whose kind is disabled.
            return Contents().FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        // The sizes the finder offers for a content: fixed for a dungeon,
        // and for a raid its size and the configured smaller ones.
        public static List<int> Sizes(Content c)
        {
            // A dungeon offers exactly one size, its player cap.
            if (!c.IsRaid)
                return new List<int> { c.Dungeon.maxPlayers };
            List<int> sizes = new List<int> { c.Raid.size };
            // The config string may be separated by commas, semicolons or spaces. Each part must
            // parse, be a multiple of five, be at least the larger of 5 and the raid's minimum
            // size, and be below the raid's own size. For example, a 20-player raid with "10, 15,
            // 25, 7" gives 10, 15 and 20, provided its minimum is at most 10.
            foreach (string part in (_raidSizes?.Value ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (int.TryParse(part, out n) && n % 5 == 0 && n >= Mathf.Max(5, RaidServer.MinSizeFor(c.Raid)) && n < c.Raid.size && !sizes.Contains(n))
                    sizes.Add(n);
            }
            // Sorted ascending, so sizes[0] is the smallest size on offer. Callers fall back to it
            // when no valid size is given.
            return sizes.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Works out the role counts for one group size. For a dungeon, the configured tank and
        /// healer counts are clamped between 0 and the size.
        /// </summary>
        public static FinderSetup Setup(Content c, int size)
        {
            if (!c.IsRaid)
                return new FinderSetup
                {
                    Size = size,
                    Tanks = Mathf.Clamp(_dungeonTanks?.Value ?? 1, 0, size),
                    Healers = Mathf.Clamp(_dungeonHealers?.Value ?? 1, 0, size)
                };
            // A raid counts groups of five and gives each group at most one tank and one healer.
            // For example, size 20 gives 4 groups and so 4 tanks and 4 healers with the defaults.
            // Size 3 still counts as 1 group.
            int groups = Math.Max(1, size / 5); // the fixed size is a multiple of five
            return new FinderSetup
            {
                Size = size,
                Tanks = Mathf.Clamp(groups * Mathf.Clamp(_raidTanks?.Value ?? 1, 0, 1), 0, size),
                Healers = Mathf.Clamp(groups * Mathf.Clamp(_raidHealers?.Value ?? 1, 0, 1), 0, size)
            };
        }

        /// <summary>
        /// Builds the human-readable setup line, such as "5 players: 1 tank, 1 healer, 3 damage",
        /// with plural forms chosen by count.
        /// </summary>
        static string SetupText(FinderSetup s)
        {
            return s.Size + " players: " +
                s.Tanks + " tank" + (s.Tanks == 1 ? "" : "s") + ", " +
                s.Healers + " healer" + (s.Healers == 1 ? "" : "s") + ", " +
                s.Dps + " damage";
        }

        // --- the book --------------------------------------------------------

        public static readonly List<FinderEntry> Entries = new List<FinderEntry>();
        /// <summary>
        /// Groups that have been matched and are in the ready or summon phase. Their entries are
        /// taken out of Entries while they are here.
        /// </summary>
        public static readonly List<Check> Checks = new List<Check>();
        /// <summary>
        /// Player name mapped to the Unix second when their finder ban ends. It uses wall-clock
        /// time, so it does not depend on Time.time.
        /// </summary>
        static readonly Dictionary<string, long> Penalties = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by queue bucket; the value is the smoothed seconds real players waited before a
        /// match. It feeds the estimate shown in StatusOf.
        /// </summary>
        static readonly Dictionary<string, double> AverageWait = new Dictionary<string, double>();
        /// <summary>
        /// A rolling text log capped at 200 lines by Log.
        /// </summary>
        public static readonly List<string> EventLog = new List<string>();
        /// <summary>
        /// The last Time.time a status was pushed to each player. Tick uses it to resend at least
        /// every two seconds.
        /// </summary>
        static readonly Dictionary<string, float> LastStatus = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One counter shared by entry ids ("f"), local check ids ("g") and cross-realm check ids
        /// ("x"), so ids never repeat within a run.
        /// </summary>
        static int _ids;

        // Who's online right now: name, server-side position, peer id. The
        // book refreshes this every tick.
        class Peer
        {
            public long Uid;
            public string Name;
            public Vector3 Pos;
        }
        static readonly Dictionary<string, Peer> Online = new Dictionary<string, Peer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When each queued player was first seen offline. It is cleared as soon as they are online
        /// again and drives the 30-second drop.
        /// </summary>
        static readonly Dictionary<string, double> MissingSince = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seconds from Unity's clock. Queue times and check deadlines use this; penalties use Unix
        /// instead.
        /// </summary>
        public static double Now { get { return Time.time; } }
        static long Unix { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static long PenaltyLeft(string name)
        {
            long until;
            // A null name is looked up as the empty string. A missing entry or an expired ban both
            // give 0.
            if (!Penalties.TryGetValue(name ?? "", out until)) return 0;
            return Math.Max(0, until - Unix);
        }

        public static void Tick()
        {
            // Only a running server with a routed-RPC instance does any work. With no network at
            // all, the queues, checks, online list and penalties are wiped and registration is
            // forgotten, so the next session starts empty.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null)
            {
                if (ZNet.instance == null)
                {
                    Entries.Clear(); Checks.Clear(); Online.Clear(); Penalties.Clear();
                    _registeredOn = null;
                }
                return;
            }
            // Registers the request handler again whenever the RPC instance changes, because
            // handlers live on that instance.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<string, string>("ValheimMMO_FinderReq", RPC_Request);
            }
            // Throttles the body to once every half second at most.
            if (Time.time < _next) return;
            _next = Time.time + 0.5f;

            // The online list must be fresh first: dropping offline players, checking for
            // disconnects, skipping entries and sending replies all read it.
            RefreshOnline();
            double now = Now;
            DropOffline(now);
            TickChecks(now);
            // Matching runs after the checks, so entries that a broken check put back can be
            // matched again in the same pass.
            Matchmake(now);

            // Everyone queued or in a check gets their status at least every
            // two seconds.
            foreach (string name in Online.Keys.ToList())
            {
                // A player counts as waiting if any entry holds them or any check, ready or
                // summon, includes them.
                bool waiting = Entries.Any(e => e.Members.Any(m => Same(m.Name, name))) || CheckOf(name) != null;
                float since;
                if (waiting && (!LastStatus.TryGetValue(name, out since) || Time.time - since > 2f))
                    SendStatus(name);
            }
        }

        static void RefreshOnline()
        {
            // Rebuilt from scratch each tick, so a player who logged out disappears at once. Names
            // that are empty are skipped. A repeated name, compared case-insensitively, keeps the
            // last peer seen.
            Online.Clear();
            foreach (var m in DungeonServer.OnlinePlayers())
            {
                if (string.IsNullOrEmpty(m.Name)) continue;
                Online[m.Name] = new Peer { Uid = m.Peer, Name = m.Name, Pos = m.Pos };
            }
        }

        // A player who doesn't come back within 30 seconds leaves the queue:
        // logging out must not keep them in a group or a queue.
        static void DropOffline(double now)
        {
            // Copies are iterated because RemoveMember changes Entries and the member lists.
            foreach (FinderEntry e in Entries.ToList())
            {
                // Ghost members have no peer and are never dropped here.
                foreach (FinderMember m in e.Members.Where(x => !x.Fake).ToList())
                {
                    if (Online.ContainsKey(m.Name))
                    {
                        MissingSince.Remove(m.Name);
                        continue;
                    }
                    double since;
                    if (!MissingSince.TryGetValue(m.Name, out since))
                        MissingSince[m.Name] = since = now;
                    if (now - since > 30)
                    {
                        // Removes them from every entry; the others in their entry keep their
                        // place.
                        RemoveMember(m.Name);
                        MissingSince.Remove(m.Name);
                        Log(m.Name + " left the finder queue (offline)");
                    }
                }
            }
        }

        // An entry with a real member who is offline or held by a battle is
        // not offered for matching until they are free.
        static bool Skip(FinderEntry e)
        {
            // The entry stays in Entries; only the matching pool leaves it out, so it gets its
            // turn back once every real member is online and out of battle.
            return e.Members.Any(m => !m.Fake && (!Online.ContainsKey(m.Name) || Battlegrounds.BgServer.MatchOf(m.Name) != null));
        }

        // --- requests --------------------------------------------------------

        static void RPC_Request(long sender, string op, string json)
        {
            try
            {
                // Requests from a peer with no known player name are ignored.
                string name = DungeonServer.NameOf(sender);
                if (name == null) return;
                // Every operation parses the JSON first, so a malformed body fails before the
                // switch and is logged below.
                FinderRequest r = FinderNet.Read<FinderRequest>(json);
                switch (op)
                {
                    case "queue": QueueUp(sender, name, r); break;
                    case "leave": Leave(name); break;
                    case "accept": Answer(name, true); break;
                    case "decline": Answer(name, false); break;
                    case "summon_go": SummonGo(sender, name); break;
                    case "summon_cancel": SummonCancel(name); break;
                    // The info reply goes only to the peer that asked.
                    case "info": Send(sender, "info", Info(sender, name, r)); break;
                    case "status": SendStatus(name); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Finder: bad request '" + op + "' from " + sender + ": " + e.Message);
            }
        }

        // The class and level the server knows for a player. The request's
        // own values are the fallback when the server has no record (the
        // class only for the requester).
        static void Describe(string name, FinderRequest req, bool self, out int level, out string cls)
        {
            CharacterServer.Record rec = CharacterServer.ByName(name);
            // With no record, the level comes from the request but is raised to at least 1.
            level = rec != null ? rec.Level : Mathf.Max(1, req.level);
            // For someone else, an unknown class stays empty; the party path treats that as "any
            // role".
            cls = rec != null && !string.IsNullOrEmpty(rec.ClassId) ? rec.ClassId : (self ? req.cls ?? "" : "");
        }

        // Whether `name` may queue for `c`, and why not.
        public static string Refusal(Content c, string name, int level, int tier)
        {
            // The rules run in order and the first failure is returned; null means the player may
            // queue. The tier rule applies to dungeons only.
            if (!Enabled) return "The finder is closed on this realm.";
            string mine = name;
            // Already inside means holding a lock on this raid, or being in the run of any host of
            // this dungeon.
            bool inside = c.IsRaid
                ? RaidServer.LockOfMember(c.Raid.id, name) != null
                : DungeonServer.Hosts.Any(h => h.Def == c.Dungeon && h.Run?.Find(name) != null);
            if (inside) return mine + ": already in a run of " + c.Name + ".";
            if (OpenZones.Closed(c.MinLevel)) return OpenZones.ClosedText(c.Name, c.MinLevel);
            if (level < c.MinLevel)
                return c.Name + " is for level " + c.MinLevel + " and up (" + mine + " is " + level + ").";
            // The level cap holds only for dungeons with Heroic off. For example, a dungeon
            // topping at 20 with slack 5 refuses level 26 and takes 25.
            if (!c.IsRaid && !Heroic.Enabled && level > c.MaxLevel + (_levelSlack?.Value ?? 5))
                return c.Name + " is for levels " + c.MinLevel + "-" + c.MaxLevel + "; " + mine + " is too far above it for the finder (you can still walk in).";
            if (c.IsRaid ? !RaidServer.HasKey(name, c.Raid) : !ProgressionGates.ServerHasKey(name, ProgressionGates.DungeonKey(c.Dungeon)))
                return mine + ": " + c.Name + " is sealed: the boss before it hasn't been defeated.";
            // A player already saved to every boss is refused. Content with no bosses never hits
            // this rule.
            int total = c.IsRaid ? c.Raid.bosses.Count : c.Dungeon.bosses.Count;
            int seen = c.IsRaid ? RaidServer.Saved(name, c.Raid).Count : DungeonServer.Lockouts.SavedBosses(name, c.Dungeon.id).Count;
            if (total > 0 && seen >= total)
                return mine + " is saved to every boss of " + c.Name + " until the reset.";
            // With instance lockouts on, a player bound to a partly cleared instance is refused,
            // because the finder only forms new runs.
            if (c.IsRaid && RaidServer.InstanceLockouts)
            {
                RaidServer.InstanceRec pin = RaidServer.BoundTo(name, c.Raid);
                if (pin != null && pin.killed.Count > 0)
                    return mine + " is saved to a partly cleared instance of " + c.Name + " (#" + pin.Short + ") until the weekly reset: the finder forms fresh runs. Enter that instance with your raid instead.";
            }
            // A raid's attunement rules.
            if (c.IsRaid)
            {
                string gate = RaidEntryRules.AttunementRefusal(name, c.Raid, false);
                if (gate != null) return mine + ": " + gate;
            }
            // The tier asked for must be no higher than the tier this player has unlocked in this
            // dungeon.
            if (!c.IsRaid && tier > Mythic.Unlocked(name, c.Dungeon))
                return mine + " hasn't unlocked " + Mythic.TierName(tier) + " in " + c.Name + ".";
            if (Battlegrounds.BgServer.MatchOf(name) != null)
                return mine + ": a battle is waiting; finish or leave it first.";
            return null;
        }

        static string EntryRefusal(string name)
        {
            // A player may be in one queue entry or one check at a time, never both.
            if (Entries.Any(e => e.Members.Any(m => Same(m.Name, name))))
                return name + " is already in a finder queue (one at a time).";
            return CheckOf(name) != null ? name + " has a group waiting." : null;
        }

        static void QueueUp(long sender, string name, FinderRequest req)
        {
            if (!Enabled) { Notice(name, "The finder is closed on this realm."); return; }
            Content c = ContentById(req.content);
            // Checks run from cheapest to dearest. Each failure sends a notice and queues nobody.
            if (c == null) { Notice(name, "No such dungeon or raid."); return; }
            Peer peer;
            // A requester not in the online list gets no answer at all.
            if (!Online.TryGetValue(name, out peer)) return;
            string why = EntryRefusal(name);
            if (why != null) { Notice(name, why); return; }
            long left = PenaltyLeft(name);
            if (left > 0)
            { Notice(name, "You can't join the finder for " + Clock(left) + ": you left a group that was ready."); return; }

            // Queueing happens at the entrance; the queue then persists
            // wherever you go.
            if (peer.Pos.y > 1000f || Utils.DistanceXZ(peer.Pos, c.Entrance) > QueueRange)
            { Notice(name, "Stand at the entrance of " + c.Name + " to join its queue."); return; }
            List<int> sizes = Sizes(c);
            // A size of 0 or less means the smallest size on offer. Any other size must be one of
            // Sizes.
            int size = req.size > 0 ? req.size : sizes[0];
            if (!sizes.Contains(size))
            { Notice(name, c.Name + ": the finder offers groups of " + string.Join(", ", sizes.Select(s => s.ToString()).ToArray()) + "."); return; }
            // Raids always use tier 0. A dungeon's tier is clamped between 0 and the highest tier.
            int tier = c.IsRaid ? 0 : Mathf.Clamp(req.tier, 0, Mythic.MaxTier);

            int level;
            string cls;
            Describe(name, req, true, out level, out cls);
            // The class's role mask: 1 is tank, 2 is healer and 4 is damage.
            int can = FinderRoles.OfClass(cls);
            if (string.IsNullOrEmpty(cls) || can == 0)
            { Notice(name, "The server doesn't know your class yet."); return; }

            // Only the three role bits are kept. For example, a request for 5 (tank and damage)
            // from a class that can fill 3 (tank and healer) leaves 4, so the reply says damage
            // can't be filled.
            int roles = req.roles & 7;
            if (roles == 0) { Notice(name, "Pick at least one role."); return; }
            if ((roles & ~can) != 0)
            { Notice(name, "Your class can't fill " + FinderRoles.Names(roles & ~can).ToLowerInvariant() + ". It can be: " + FinderRoles.Names(can) + "."); return; }

            // The id is taken now, so a request that fails a later check still uses up a number.
            FinderEntry add = new FinderEntry { Id = "f" + (++_ids), Leader = name, ContentId = c.Id, Size = size, Tier = tier, QueuedAt = Now };
            add.Members.Add(new FinderMember { Name = name, ClassId = cls, Level = level, Roles = roles, Uid = peer.Uid });

            // The party leader may queue the whole party.
            if (req.party)
            {
                // The request must name the requester as the party leader, and a requester with
                // party members on the server's roster must lead that party.
                if (!Same(req.leader, name) || Territory.PartyRegistry.RosterOf(name).Count() > 1 && !Territory.PartyRegistry.LeadsGroup(name))
                { Notice(name, "Only your party leader can queue the party."); return; }
                // Roster names come from the client, so each is checked against the server's party
                // records. Duplicates and the requester are skipped.
                foreach (string other in req.roster)
                {
                    if (Same(other, name) || add.Members.Any(m => Same(m.Name, other))) continue;
                    // Only players really in the requester's party are taken
                    // along.
                    if (!Territory.PartyRegistry.SameParty(name, other)) continue;
                    Peer p;
                    // One offline, already queued or banned party member stops the whole party
                    // from queueing.
                    if (!Online.TryGetValue(other, out p)) { Notice(name, other + " is not online."); return; }
                    string wait = EntryRefusal(other);
                    if (wait != null) { Notice(name, wait); return; }
                    long penaltyLeft = PenaltyLeft(other);
                    if (penaltyLeft > 0) { Notice(name, other + " can't join the finder for " + Clock(penaltyLeft) + "."); return; }
                    int lvl;
                    string cl;
                    Describe(other, req, false, out lvl, out cl);
                    int ocan = FinderRoles.OfClass(cl);
                    if (ocan == 0) ocan = 7; // class unknown: any role
                    // The party role picks the roles when it fits the class. Otherwise the member
                    // may fill anything their class can.
                    int mine = FinderRoles.Mask(Territory.PartyRegistry.RoleOf(other)) & ocan;
                    add.Members.Add(new FinderMember { Name = other, ClassId = cl, Level = lvl, Roles = mine != 0 ? mine : ocan, Uid = p.Uid });
                }
            }
            // Checked after the party is assembled, because only verified party members count
            // toward the size.
            if (add.Members.Count > size)
            { Notice(name, "Your party is larger than the group (" + size + ")."); return; }
            // Every member must pass the content rules at the same tier; the first refusal is sent
            // to the requester alone.
            foreach (FinderMember m in add.Members)
            {
                string got = Refusal(c, m.Name, m.Level, tier);
                if (got != null) { Notice(name, got); return; }
            }

            Entries.Add(add);
            string how = tier > 0 ? " (" + Mythic.TierName(tier) + ")" : "";
            foreach (FinderMember m in add.Members)
            {
                Notice(m.Name, Same(m.Name, name)
                    ? "You joined the finder for " + c.Name + how + ", as " + FinderRoles.Names(m.Roles).ToLowerInvariant() + ". Leave the entrance if you like: you are told when a group is ready."
                    : name + " queued your party for " + c.Name + how + ", as " + FinderRoles.Names(m.Roles).ToLowerInvariant() + ".");
                SendStatus(m.Name);
            }
            Log(name + " queued for " + c.Id + " size " + size + " tier " + tier + " (" + add.Members.Count + " players, roles " + string.Join("/", add.Members.Select(m => m.Roles.ToString()).ToArray()) + ")");
        }

        // A player who arrived from another realm: queue them straight in.
        // Same matching rules as QueueUp, minus the "stand at the entrance"
        // (they're on the way).
        public static string EnqueueVisitor(long peer, string name, string contentId, int size,
            int tier, int roles, double acceptedSeconds = 0)
        {
            // Returns null on success or the reason for refusing. Unlike QueueUp, there are no
            // position, penalty or online checks, and the caller supplies the peer id.
            Content c = ContentById(contentId);
            if (c == null) return "That dungeon or raid isn't open on this realm.";
            string wait = EntryRefusal(name);
            if (wait != null) return wait;
            int level;
            string cls;
            // An empty request means the server's record is the only source of class. Without one,
            // the class stays empty.
            Describe(name, new FinderRequest(), true, out level, out cls);
            string why = Refusal(c, name, level, tier);
            if (why != null) return why;
            int can = FinderRoles.OfClass(cls);
            roles &= can;
            // The asked roles are narrowed to what the class can fill. For example, asking for 4
            // with a class that can fill 3 gives 0, so the roles become 3.
            if (roles == 0) roles = can; // none of the asked roles fit: any the class can fill
            if (roles == 0) return "The server doesn't know your class yet.";
            List<int> sizes = Sizes(c);
            // An invalid size falls back to the smallest on offer instead of refusing.
            if (!sizes.Contains(size)) size = sizes[0];
            FinderEntry add = new FinderEntry
            {
                Id = "f" + (++_ids), Leader = name, ContentId = c.Id, Size = size,
                Tier = c.IsRaid ? 0 : tier, QueuedAt = Now - 3600 // arrivals go first
            };
            // A positive acceptedSeconds marks the visitor as having already accepted. Found then
            // counts them as a yes until that time runs out.
            add.Members.Add(new FinderMember { Name = name, ClassId = cls, Level = level, Roles = roles, Uid = peer, AcceptedUntil = acceptedSeconds > 0 ? Now + acceptedSeconds : 0 });
            Entries.Add(add);
            Notice(name, "You are in the queue for " + c.Name + " with the group from other realms, as " + FinderRoles.Names(roles).ToLowerInvariant() + ".");
            SendStatus(name);
            Log(name + " (a visitor) queued for " + c.Id + " at the front");
            return null;
        }

        static void RemoveMember(string name)
        {
            // Removes the name from every entry. An emptied entry is dropped, and a departing
            // leader passes the lead to the first member left.
            foreach (FinderEntry e in Entries.ToList())
            {
                e.Members.RemoveAll(m => Same(m.Name, name));
                if (e.Members.Count == 0)
                    Entries.Remove(e);
                else if (Same(e.Leader, name))
                    e.Leader = e.Members[0].Name;
            }
        }

        static void Leave(string name)
        {
            Check ck = CheckOf(name);
            // Leaving during a ready check is a decline, so the penalty applies.
            if (ck != null && ck.Phase == "ready") { Answer(name, false); return; }
            FinderEntry e = Entries.FirstOrDefault(x => x.Members.Any(m => Same(m.Name, name)));
            if (e == null) { SendStatus(name); return; }
            // A leader takes the whole entry out of the queue; anyone else leaves alone.
            List<string> leaving = Same(e.Leader, name) ? e.Members.Select(m => m.Name).ToList() : new List<string> { name };
            foreach (string n in leaving)
            {
                RemoveMember(n);
                string str = n;
                Notice(str, Same(str, name) ? "You left the finder queue." : name + " took your party out of the finder queue.");
                SendStatus(n);
            }
        }

        public static FinderEntry EntryOf(string name)
        {
            return Entries.FirstOrDefault(e => e.Members.Any(m => Same(m.Name, name)));
        }

        // The board: every queue grouped by what it's waiting for, and the
        // groups being checked.
        public static object Board()
        {
            List<object> rows = new List<object>();
            // Entries are bucketed by their Key. Each bucket is described by its first entry and
            // the members of all its entries together.
            foreach (var g in Entries.GroupBy(e => e.Key))
            {
                FinderEntry sample = g.First();
                Content c = ContentById(sample.ContentId);
                if (c == null) continue;
                List<FinderMember> all = g.SelectMany(e => e.Members).ToList();
                FinderSetup setup = Setup(c, sample.Size);
                int mt, mh, md;
                // Shows the roles this bucket still lacks for one full group, counting every
                // member, including those in skipped entries.
                Lacking(all, setup, out mt, out mh, out md);
                rows.Add(new
                {
                    name = c.Name,
                    kind = c.Kind,
                    size = sample.Size,
                    tier = sample.Tier,
                    tier_name = sample.Tier > 0 ? Mythic.TierName(sample.Tier) : "",
                    min_level = c.MinLevel,
                    max_level = c.MaxLevel,
                    waiting = all.Count,
                    parties = g.Count(e => e.Members.Count > 1),
                    missing = new { tanks = mt, healers = mh, dps = md },
                    setup = new { tanks = setup.Tanks, healers = setup.Healers, dps = setup.Dps },
                    classes = all.GroupBy(m => Classes.ClassRegistry.Get(m.ClassId)?.Name ?? m.ClassId)
                        .OrderByDescending(x => x.Count()).ToDictionary(x => x.Key, x => x.Count()),
                    // A unix time: now minus the longest wait.
                    queued = (long)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Math.Max(0, Now - g.Min(e => e.QueuedAt)))
                });
            }
            // Checks in both phases are listed, with how many members they hold.
            var ready = Checks.Where(ck => ck.Content != null).Select(ck => new
            {
                name = ck.Content.Name,
                kind = ck.Content.Kind,
                phase = ck.Phase,
                members = ck.Match != null ? ck.Match.Members.Count() : 0,
            }).ToArray();
            return new { enabled = Enabled, queues = rows.ToArray(), checks = ready, contents = Contents().Count };
        }

        // The roles a set of queued players still lacks for a setup: each role
        // is taken from the players who can fill the fewest roles first.
        public static void Lacking(IEnumerable<FinderMember> members, FinderSetup setup, out int tanks, out int healers, out int dps)
        {
            // Players with the fewest role bits come first, so flexible players are saved for
            // roles the others can't fill. OrderBy is stable, so ties keep their original order.
            List<FinderMember> left = members.OrderBy(m => Bits(m.Roles)).ToList();
            // Takes players for one role bit from the front of the remaining list; each player can
            // be taken once.
            int Take(int role, int want)
            {
                int got = 0;
                for (int i = 0; i < left.Count && got < want; i++)
                {
                    if ((left[i].Roles & role) != 0)
                    {
                        // Decrementing i after the removal keeps the scan on the element that has
                        // just moved into this slot.
                        left.RemoveAt(i--);
                        got++;
                    }
                }
                return Math.Max(0, want - got);
            }
            // Tanks are filled before healers and healers before damage. For example, with a 1/1/3
            // setup and players A=tank, B=tank|healer, C=damage and D=damage, the order is A, C,
            // D, B. A becomes the tank, B the healer, and C and D leave one damage missing.
            tanks = Take(1, setup.Tanks);
            healers = Take(2, setup.Healers);
            dps = Take(4, setup.Dps);
        }

        /// <summary>
        /// Counts the set bits by clearing the lowest one each loop. For example, 5 (101) becomes
        /// 100 and then 0, giving 2.
        /// </summary>
        static int Bits(int mask)
        {
            int count = 0;
            for (; mask != 0; mask &= mask - 1)
                count++;
            return count;
        }

        public static Check CheckOf(string name)
        {
            // Finds the check of either phase that holds the name; null if there is none.
            return Checks.FirstOrDefault(c => c.Match.Members.Any(m => Same(m.Name, name)));
        }

        /// <summary>
        /// The matching pool and the handling of a match go through this field, so another backend
        /// can replace the local one.
        /// </summary>
        public static IFinderBackend Backend = new LocalBackend();

        // The pools are this server's entries and a match is handled right
        // here.
        class LocalBackend : IFinderBackend
        {
            public IList<FinderEntry> Pool(string contentId, int size, int tier)
            {
                // One bucket is the same content, size and tier. Entries with a real member who is
                // offline or in a battle are left out.
                return Entries.Where(e => e.ContentId == contentId && e.Size == size && e.Tier == tier
                    && !Skip(e)).ToList();
            }
            public void OnMatch(FinderMatch match) { Found(match); }
        }

        // A matched group being asked (ready) and then summoned (summon).
        public class Check
        {
            public string Id;
            public Content Content;
            public FinderMatch Match;
            /// <summary>
            /// "ready" while answers are collected, "summon" after Form.
            /// </summary>
            public string Phase = "ready"; // or summon
            public double Created;
            public double Expires;          // when the ready decisions run out
            /// <summary>
            /// Ghosts answer 1.5 seconds after the check starts.
            /// </summary>
            public double FakeAt;            // when ghost players answer
            public string Leader = "";
            public double SummonEnds;
            /// <summary>
            /// Each member's answer: 0 means none yet, 1 accepted, 2 declined.
            /// </summary>
            public readonly Dictionary<string, int> Answer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Per-check record of when a member went offline. The ready phase breaks after 8
            /// seconds, much sooner than the 30-second queue drop.
            /// </summary>
            public readonly Dictionary<string, double> Missing = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Members already sent to the entrance. The summon phase ends once every real member
            /// is here.
            /// </summary>
            public readonly HashSet<string> Went = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Cross;            // cross-realm check id (null if local)
            public bool HostHere;           // the dungeon is hosted on this server
            public bool Reported;           // acceptance sent to the hub
            public bool FromHub;            // the hub closed it: don't report back
            public string Coordinator = "";
            /// <summary>
            /// Starts at -1 so the first tick always reports a tally to the hub.
            /// </summary>
            public int LastTally = -1;      // acceptances reported so far
            public int GroupAccepted;
            public int GroupTotal;
        }

        static void Matchmake(double now)
        {
            // Each bucket may produce at most one match per pass.
            foreach (var g in Entries.GroupBy(e => e.Key).ToList())
            {
                FinderEntry sample = g.First();
                Content c = ContentById(sample.ContentId);
                if (c == null) continue;
                // Free copies: a raid's copies minus its live locks, or a dungeon's hosts with no
                // run.
                int copies = c.IsRaid
                    ? c.Raid.copies - RaidServer.Locks.Count(l => l.Raid == c.Raid.id)
                    : DungeonServer.HostsOf(c.Dungeon).Count(h => h.Run == null);
                // Local checks and cross-realm checks hosted here already claim a copy. For
                // example, 3 copies, 1 lock and 2 such checks leave 0, so the bucket waits.
                if (copies - Checks.Count(k => k.Content.Id == c.Id && (k.Cross == null || k.HostHere)) <= 0) continue;
                FinderMatch m;
                // Raids are matched with a spread of 0; dungeons use DungeonSpread.
                if (FinderMatcher.TryMatch(Backend.Pool(sample.ContentId, sample.Size, sample.Tier),
                    Setup(c, sample.Size), c.IsRaid ? 0 : DungeonSpread, out m))
                {
                    // A member who can no longer enter leaves the queue, and
                    // the match waits for the next round.
                    bool moved = false;
                    foreach (FinderMember cur in m.Members.Where(x => !x.Fake).ToList())
                    {
                        // Members are checked again, because keys, lockouts or levels may have
                        // changed while they waited.
                        string why = Refusal(c, cur.Name, cur.Level, m.Tier);
                        if (why == null) continue;
                        RemoveMember(cur.Name);
                        Notice(cur.Name, "You left the finder queue: " + why);
                        SendStatus(cur.Name);
                        moved = true;
                    }
                    // If anyone was removed, the match is dropped. Its entries stay in the queue
                    // and are matched again next pass without the removed player.
                    if (!moved) Backend.OnMatch(m);
                }
            }
        }

        // A match found in this process: the ready check.
        static void Found(FinderMatch match)
        {
            Content c = ContentById(match.ContentId);
            // Matched entries leave the queue now. A broken check later puts the survivors back.
            foreach (FinderEntry e in match.Entries) Entries.Remove(e);
            // FakeAt is 1.5 seconds away, so ghost answers land a moment after real players are
            // asked.
            Check ck = new Check { Id = "g" + (++_ids), Content = c, Match = match, Created = Now, Expires = Now + ReadySeconds, FakeAt = Now + 1.5 };
            foreach (FinderMember m in match.Members)
                // A member who already accepted elsewhere counts as a yes.
                ck.Answer[m.Name] = m.AcceptedUntil > Now ? 1 : 0;
            Checks.Add(ck);
            // How long the real players waited: it moves the estimate shown
            // to the next queuer (exponentially weighted).
            foreach (FinderEntry e in match.Entries)
            {
                string key = match.ContentId + "|" + match.Size + "|" + match.Tier;
                foreach (FinderMember m in e.Members.Where(x => !x.Fake))
                {
                    double wait = Now - e.QueuedAt;
                    double cur;
                    // The update runs once per real member, so a bigger entry pulls the average
                    // harder. For example, an average of 60 with a wait of 120 becomes 78, and
                    // 90.6 for a second member of that entry.
                    AverageWait[key] = AverageWait.TryGetValue(key, out cur) ? cur * 0.7 + wait * 0.3 : wait;
                }
            }
            // Only real members who haven't already accepted are asked.
            foreach (FinderMember m in match.Members.Where(x => !x.Fake && ck.Answer[x.Name] == 0))
            {
                Notice(m.Name, "Group found for " + c.Name + ": accept within " + ReadySeconds.ToString("0") + " seconds.", true, "#8fe388", true);
                SendStatus(m.Name);
            }
            Log("group " + ck.Id + ": " + c.Id + " size " + match.Size + " tier " + match.Tier + ": "
                + string.Join(", ", match.Members.Select(m => m.Name + "=" + match.Roles[m.Name]).ToArray()));
            // Everyone has accepted already: form it right away.
            if (ck.Answer.Values.All(v => v == 1)) Form(ck, Now);
        }

        // The ready check for this realm's members of a cross-realm match.
        public static void StartCross(string id, string coordinator, FinderMatch match, bool hostHere, string hostName, int groupTotal)
        {
            Content c = ContentById(match.ContentId);
            foreach (FinderEntry e in match.Entries) Entries.Remove(e);
            Check ck = new Check {
                Id = "x" + (++_ids), Content = c, Match = match, Created = Now, Expires = Now + ReadySeconds,
                FakeAt = Now + 1.5, Cross = id, Coordinator = coordinator,
                HostHere = hostHere, GroupTotal = groupTotal
            };
            // Earlier acceptances are not carried over here: every member starts unanswered.
            foreach (FinderMember m in match.Members) ck.Answer[m.Name] = 0;
            Checks.Add(ck);
            foreach (FinderMember m in match.Members.Where(x => !x.Fake))
            {
                // Members on a realm that isn't the host are told that accepting moves them to the
                // host realm.
                Notice(m.Name, hostHere
                        ? "Group found for " + c.Name + ": accept within " + ReadySeconds.ToString("0") + " seconds."
                        : "Group found for " + c.Name + " on " + hostName + ": accept within " + ReadySeconds.ToString("0") + " seconds. Accepting takes you there.",
                    true, "#8fe388", true);
                SendStatus(m.Name);
            }
            Log("cross-realm group " + id + " (here " + ck.Id + "): " + c.Id + ", " + match.Members.Count() + " of " + groupTotal + " asked here, host " + (hostHere ? "here" : hostName));
        }

        public static Check ByCross(string id)
        {
            return Checks.FirstOrDefault(c => c.Cross == id);
        }

        public static void CrossTally(string id, int accepted)
        {
            Check ck = ByCross(id);
            if (ck == null) return;
            // Stores the hub's count for the whole group. StatusOf shows the larger of this and
            // the local count.
            ck.GroupAccepted = accepted;
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
                SendStatus(m.Name);
        }

        public static void EndCross(string id, string why)
        {
            Check ck = ByCross(id);
            if (ck == null) return;
            // Marks the check as closed by the hub, so Break doesn't report a "no" back to it. No
            // one is named as out, so everyone returns to the queue without penalty.
            ck.FromHub = true;
            Break(ck, new Dictionary<string, bool>(), why);
        }

        // The check ends here and its entries are handed over.
        public static List<FinderEntry> TakeCross(string id)
        {
            Check ck = ByCross(id);
            if (ck == null) return new List<FinderEntry>();
            // The check is removed without putting its entries back; the caller now owns them. The
            // status sent afterwards shows the players no check.
            Checks.Remove(ck);
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake)) SendStatus(m.Name);
            return ck.Match.Entries;
        }

        public static void AcceptedHere(string id, double seconds)
        {
            Check ck = ByCross(id);
            if (ck == null) return;
            Checks.Remove(ck);
            // The entries come back to the queue with their acceptance
            // valid for `seconds`, waiting for the visitors.
            foreach (FinderEntry e in ck.Match.Entries)
            {
                foreach (FinderMember m in e.Members)
                    m.AcceptedUntil = Now + seconds;
                Entries.Add(e);
            }
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
            {
                Notice(m.Name, "Everyone accepted. The rest of your group for " + ck.Content.Name + " is on the way.", true, "#8fe388");
                SendStatus(m.Name);
            }
            Log("cross-realm group " + id + ": accepted, waits here for the visitors");
        }

        // A fresh entry for `m` alone, at the old queueing time, so it sorts
        // before anything queued later.
        public static void Requeue(FinderEntry from, FinderMember m)
        {
            // Keeps the old QueuedAt, so the player keeps their place while leaving their former
            // entry's other members behind.
            FinderEntry e = new FinderEntry { Id = "f" + (++_ids), Leader = m.Name, ContentId = from.ContentId, Size = from.Size, Tier = from.Tier, QueuedAt = from.QueuedAt };
            e.Members.Add(m);
            Entries.Add(e);
            SendStatus(m.Name);
        }

        // --- ready check -----------------------------------------------------

        static void Answer(string name, bool accept)
        {
            Check ck = CheckOf(name);
            // Answers outside a ready check only refresh the sender's status.
            if (ck == null || ck.Phase != "ready") { SendStatus(name); return; }
            if (!accept)
            {
                // A decline breaks the group at once.
                Break(ck, new Dictionary<string, bool> { { name, true } }, name + " declined.");
                return;
            }
            // The group is formed on the next TickChecks, not here, once every answer is 1.
            ck.Answer[name] = 1;
            // Everyone in the group sees the new acceptance.
            SendStatus(name);
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
                SendStatus(m.Name);
        }

        static void TickChecks(double now)
        {
            foreach (Check ck in Checks.ToList())
            {
                if (ck.Phase == "summon")
                {
                    // Everyone went, or the window ran out: the group is
                    // closed now.
                    if (now >= ck.SummonEnds || ck.Match.Members.Where(m => !m.Fake).All(m => ck.Went.Contains(m.Name)))
                    {
                        Checks.Remove(ck);
                        Log("group " + ck.Id + " closed");
                        foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake)) SendStatus(m.Name);
                    }
                    continue;
                }
                if (now >= ck.FakeAt)
                {
                    // Only unanswered ghosts answer. A FakeAnswer other than "accept" or "decline"
                    // stays at 0 and counts as silence when time runs out.
                    foreach (FinderMember m in ck.Match.Members.Where(x => x.Fake && ck.Answer[x.Name] == 0))
                    {
                        if (m.FakeAnswer == "accept") ck.Answer[m.Name] = 1;
                        else if (m.FakeAnswer == "decline") ck.Answer[m.Name] = 2;
                    }
                }
                // A member offline for more than 8 seconds breaks the group.
                Dictionary<string, bool> gone = new Dictionary<string, bool>();
                foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
                {
                    if (Online.ContainsKey(m.Name)) { ck.Missing.Remove(m.Name); continue; }
                    double since;
                    if (!ck.Missing.TryGetValue(m.Name, out since)) ck.Missing[m.Name] = since = now;
                    // A false value takes them out of the queue without a penalty.
                    if (now - since > 8) gone[m.Name] = false; // stayed away: out of queue
                }
                if (gone.Count > 0)
                {
                    Break(ck, gone, "Someone disconnected.");
                    continue;
                }
                // A decline breaks the group; only real players pay for it.
                Dictionary<string, bool> declines = ck.Answer.Where(kv => kv.Value == 2)
                    .ToDictionary(kv => kv.Key, kv => !ck.Match.Members.First(m => Same(m.Name, kv.Key)).Fake);
                if (declines.Count > 0) { Break(ck, declines, "Someone declined."); continue; }

                if (ck.Cross != null)
                {
                    // A cross-realm group: every change in acceptances is
                    // reported to the hub, and a full acceptance once.
                    int acceptedNow = ck.Answer.Values.Count(v => v == 1);
                    if (acceptedNow != ck.LastTally)
                    {
                        ck.LastTally = acceptedNow;
                        FinderHub.Report(ck, "tally", acceptedNow, null);
                    }
                    if (acceptedNow == ck.Answer.Count)
                    {
                        // Everyone here is in: wait for the other realms.
                        if (!ck.Reported) { ck.Reported = true; FinderHub.Report(ck, "yes", acceptedNow, null); }
                        // After the ready time plus 30 seconds with no word from the hub, the
                        // check is broken with no one out and no penalty.
                        if (now >= ck.Expires + 30) // the group never came back: give up
                            Break(ck, new Dictionary<string, bool>(), "The other realms didn't answer.");
                        // A cross-realm check never forms here; the hub's calls end it.
                        continue;
                    }
                }
                if (ck.Answer.Values.All(v => v == 1)) { Form(ck, now); continue; }
                // Past the deadline, every member still at 0 is out. Real ones pay the penalty,
                // ghosts don't.
                if (now >= ck.Expires)
                {
                    // Silent members count as declines.
                    Dictionary<string, bool> out_ = ck.Answer.Where(kv => kv.Value == 0)
                        .ToDictionary(kv => kv.Key, kv => !ck.Match.Members.First(m => Same(m.Name, kv.Key)).Fake);
                    Break(ck, out_, "Someone didn't answer in time.");
                }
            }
        }

        static void Break(Check ck, Dictionary<string, bool> out_, string why)
        {
            Checks.Remove(ck);
            // Cross-realm checks tell the hub the group failed, unless the hub itself closed it.
            if (ck.Cross != null && !ck.FromHub) FinderHub.Report(ck, "no", 0, why);
            // Truncated to whole seconds: 120.9 becomes 120. A value of 0 or less means no
            // penalty.
            long penalty = (long)PenaltySeconds;
            // Everyone else goes back to the queue at their old place; whoever
            // declined or stayed silent pays the penalty.
            foreach (FinderEntry e in ck.Match.Entries)
            {
                // The same entry objects go back into Entries, so their QueuedAt, and with it
                // their place, is kept. A departing leader passes the lead to the first member
                // left.
                e.Members.RemoveAll(m => out_.ContainsKey(m.Name));
                if (e.Members.Count == 0) continue;
                if (out_.ContainsKey(e.Leader)) e.Leader = e.Members[0].Name;
                Entries.Add(e);
            }
            foreach (var kv in out_)
            {
                if (ck.Match.Members.Any(m => Same(m.Name, kv.Key) && m.Fake)) continue; // ghosts don't pay
                if (kv.Value && penalty > 0)
                {
                    // The ban ends at an absolute wall-clock time, so it runs out even across
                    // server restarts.
                    Penalties[kv.Key] = Unix + penalty;
                    // Only penalized players get this notice. Those removed without a penalty,
                    // such as after a disconnect, just get a status update.
                    Notice(kv.Key, "You left the group and the finder queue. You can't join the finder for " + Clock(penalty) + ".", true, "#ff7a5c");
                }
                SendStatus(kv.Key);
            }
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake && !out_.ContainsKey(x.Name)))
            {
                Notice(m.Name, why + " You keep your place at the front of the queue.", true, "#ffd75e");
                SendStatus(m.Name);
            }
            Log("group " + ck.Id + " broken: " + why + " (" + string.Join(", ", out_.Keys.ToArray()) + ")");
        }

        // --- forming the group -----------------------------------------------

        static void Form(Check ck, double now)
        {
            // Anyone who can no longer enter breaks the group.
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
            {
                // The rules are checked once more at the last moment. The first refusal breaks the
                // group, and the refused player leaves the queue without a penalty.
                string why = Refusal(ck.Content, m.Name, m.Level, ck.Match.Tier);
                if (why != null)
                {
                    Break(ck, new Dictionary<string, bool> { { m.Name, false } }, m.Name + " can no longer enter (" + why + ")");
                    return;
                }
            }
            // The leader: from the entry with the most real players (the
            // earliest first), its own leader if real.
            FinderEntry lead = ck.Match.Entries.Where(e => e.Members.Any(m => !m.Fake)).OrderByDescending(e => e.Members.Count(m => !m.Fake)).ThenBy(e => e.QueuedAt).FirstOrDefault();
            // That entry's own leader is kept if they are real; otherwise its first real member
            // leads. With no real player the leader is empty.
            string leader = lead?.Members.FirstOrDefault(m => Same(m.Name, lead.Leader) && !m.Fake)?.Name
                ?? lead?.Members.First(m => !m.Fake).Name ?? "";
            ck.Phase = "summon";
            ck.Leader = leader;
            ck.SummonEnds = now + SummonWindow;
            // Maps each member to a group number, which is sent to clients with their role.
            Dictionary<string, int> groups = FinderMatcher.Groups(ck.Match);
            FinderForm form = new FinderForm
            {
                id = ck.Id,
                content = ck.Content.Id,
                leader = leader,
                raid = ck.Content.IsRaid,
                tier = ck.Match.Tier
            };
            Peer lp;
            // An offline leader is sent as 0.
            form.leaderUid = Online.TryGetValue(leader, out lp) ? lp.Uid : 0;
            // The leader is listed first.
            foreach (FinderMember m in ck.Match.Members.OrderBy(m => Same(m.Name, leader) ? 0 : 1))
            {
                Peer p;
                form.members.Add(new FinderFormMember
                {
                    name = m.Name,
                    cls = m.ClassId,
                    // Ghosts have no peer.
                    uid = m.Fake ? 0 : (Online.TryGetValue(m.Name, out p) ? p.Uid : 0),
                    role = (int)ck.Match.Roles[m.Name],
                    group = groups[m.Name],
                    fake = m.Fake
                });
            }
            // The group's tier becomes the leader's tier pick.
            if (!string.IsNullOrEmpty(leader))
                Mythic.SetPick(leader, ck.Match.Tier, true);
            foreach (FinderMember m in ck.Match.Members.Where(x => !x.Fake))
            {
                Notice(m.Name, "Group ready for " + ck.Content.Name + ": you are the " + PartyRoles.Name(ck.Match.Roles[m.Name]).ToLowerInvariant() + ". You will be taken to the entrance; walk in together.", true, "#8fe388");
                Peer p;
                if (Online.TryGetValue(m.Name, out p))
                    Send(p.Uid, "form", form);
                SendStatus(m.Name);
            }
            Log("group " + ck.Id + " formed, leader " + leader);
        }

        // Go to the entrance now.
        static void SummonGo(long sender, string name)
        {
            Check ck = CheckOf(name);
            // The request is refused outside the summon phase, after the window ends, or when the
            // player has already been summoned.
            if (ck == null || ck.Phase != "summon" || Now >= ck.SummonEnds || ck.Went.Contains(name))
            { Notice(name, "The summon has ended."); SendStatus(name); return; }
            Peer p;
            if (!Online.TryGetValue(name, out p)) return;
            // Still inside a dungeon somewhere (not on the surface)?
            if (p.Pos.y > 1000f)
            { Notice(name, "You are inside a dungeon or battle: leave it first."); return; }
            // A waiting battle comes first.
            if (Battlegrounds.BgServer.MatchOf(name) != null)
            { Notice(name, "A battle is waiting for you: finish or leave it first."); return; }
            // The player is recorded as gone as soon as the summon is approved. The cast itself
            // runs on the client for CastSeconds, and the server doesn't wait for it.
            ck.Went.Add(name);
            Send(sender, "summon_ok", new FinderSummonView { id = ck.Id, content = ck.Content.Id, name = ck.Content.Name });
            Log(name + " is summoned to " + ck.Content.Id);
            SendStatus(name);
        }

        static void SummonCancel(string name)
        {
            // Nothing to undo server-side: the window runs out on its own.
            SendStatus(name);
        }

        // --- wire ------------------------------------------------------------

        static void Send(long uid, string kind, object payload)
        {
            // A peer id of 0, meaning a ghost or an offline player, sends nothing.
            if (ZRoutedRpc.instance == null || uid == 0) return;
            // A string payload goes out as is; anything else is serialized to JSON.
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, "ValheimMMO_FinderMsg", new object[] { kind, payload is string s ? s : FinderNet.Json(payload) });
        }

        static void Notice(string name, string text, bool center = false, string color = "#ffd75e", bool sound = false)
        {
            Peer p;
            // Players not in the online list get nothing.
            if (Online.TryGetValue(name, out p))
                Send(p.Uid, "notice", new FinderNotice { text = text, color = color, center = center, sound = sound });
        }

        static void Log(string text)
        {
            Plugin.Log.LogInfo("Finder: " + text);
            // Each line starts with Now rounded to whole seconds. Past 200 lines the oldest is
            // dropped.
            EventLog.Add(string.Format("{0:0} {1}", Now, text));
            if (EventLog.Count > 200) EventLog.RemoveAt(0);
        }

        static string Clock(long seconds)
        {
            // Minutes and zero-padded seconds. For example, 125 gives "2:05".
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        // --- status and info -------------------------------------------------

        public static FinderStatus StatusOf(string name)
        {
            FinderStatus st = new FinderStatus { penalty = PenaltyLeft(name) };
            FinderEntry mine = EntryOf(name);
            if (mine != null)
            {
                Content c = ContentById(mine.ContentId);
                // The counts come from the matching pool, so they leave out skipped entries and
                // include the player's own entry only if it is eligible.
                var pool = Backend.Pool(mine.ContentId, mine.Size, mine.Tier);
                FinderMember me = mine.Members.First(m => Same(m.Name, name));
                float since = (float)(Now - mine.QueuedAt);
                st.queues.Add(new FinderQueueView
                {
                    id = mine.Id,
                    content = mine.ContentId,
                    name = c?.Name ?? mine.ContentId,
                    kind = c?.Kind ?? "",
                    size = mine.Size,
                    tier = mine.Tier,
                    roles = me.Roles,
                    waiting = pool.Sum(x => x.Members.Count),
                    waitingTank = pool.Sum(x => x.Members.Count(m => (m.Roles & 1) != 0)),
                    waitingHealer = pool.Sum(x => x.Members.Count(m => (m.Roles & 2) != 0)),
                    waitingDps = pool.Sum(x => x.Members.Count(m => (m.Roles & 4) != 0)),
                    since = since,
                    estimate = AverageWait.TryGetValue(mine.Key, out double avg) ? Mathf.Max(0f, (float)avg - since) : -1f,
                    members = mine.Members.Select(m => m.Name).ToList()
                });
            }
            Check ck = CheckOf(name);
            if (ck != null && ck.Phase == "ready")
            {
                st.ready = new FinderReadyView
                {
                    id = ck.Id,
                    content = ck.Content.Id,
                    name = ck.Content.Name,
                    size = ck.Match.Size,
                    tier = ck.Match.Tier,
                    role = PartyRoles.Name(ck.Match.Roles[name]),
                    // The whole group's tally for a cross-realm check, never
                    // fewer than the acceptances here.
                    accepted = Math.Max(ck.GroupAccepted, ck.Answer.Values.Count(v => v == 1)),
                    total = Math.Max(ck.GroupTotal, ck.Answer.Count),
                    left = Mathf.Max(0f, (float)(ck.Expires - Now)),
                    answered = ck.Answer[name] != 0
                };
            }
            else if (ck != null && ck.Phase == "summon" && !ck.Went.Contains(name) && Now < ck.SummonEnds)
            {
                Peer p;
                Vector3 at = Online.TryGetValue(name, out p) ? p.Pos : Vector3.zero;
                st.summon = new FinderSummonView
                {
                    id = ck.Id,
                    content = ck.Content.Id,
                    name = ck.Content.Name,
                    left = Mathf.Max(0f, (float)(ck.SummonEnds - Now)),
                    cast = CastSeconds,
                    near = at.y < 1000f && Utils.DistanceXZ(at, ck.Content.Entrance) < QueueRange
                };
            }
            return st;
        }

        static void SendStatus(string name)
        {
            Peer p;
            if (!Online.TryGetValue(name, out p)) return;
            // Recorded before sending, so Tick's two-second resend counts from now.
            LastStatus[name] = Time.time;
            Send(p.Uid, "status", StatusOf(name));
        }

        static FinderInfo Info(long sender, string name, FinderRequest req)
        {
            int level;
            string cls;
            Describe(name, req, true, out level, out cls);
            FinderInfo info = new FinderInfo
            {
                level = level,
                classId = cls,
                classRoles = FinderRoles.OfClass(cls),
                penalty = PenaltyLeft(name)
            };
            Peer here;
            Online.TryGetValue(name, out here);
            foreach (Content c in Contents().OrderBy(x => x.MinLevel))
            {
                // Content in a zone that's still closed is not listed.
                if (OpenZones.Closed(c.MinLevel)) continue;
                // A player underground, or not in the online list, has no distance.
                float d = here != null && here.Pos.y < 1000f
                    ? Utils.DistanceXZ(here.Pos, c.Entrance)
                    : float.MaxValue;
                FinderListing l = new FinderListing
                {
                    id = c.Id,
                    name = c.Name,
                    kind = c.Kind,
                    minLevel = c.MinLevel,
                    maxLevel = c.IsRaid ? 0 : c.MaxLevel,
                    maxTier = c.IsRaid ? 0 : Mythic.MaxTier,
                    unlocked = c.IsRaid ? 0 : Mythic.Unlocked(name, c.Dungeon),
                    near = d <= QueueRange,
                    distance = d == float.MaxValue ? -1 : d,
                    queued = Entries.Where(e => e.ContentId == c.Id).Sum(e => e.Members.Count)
                };
                foreach (int s in Sizes(c))
                {
                    l.sizes.Add(s);
                    l.setups.Add(SetupText(Setup(c, s)));
                }
                // The reason is the first refusal at tier 0. If there is none, the reason is empty
                // when the player is near and a hint to stand at the entrance when they are not.
                l.why = Refusal(c, name, level, 0) ?? (l.near ? "" : "Stand at its entrance to queue.");
                l.canQueue = l.near && Refusal(c, name, level, 0) == null;
                info.listings.Add(l);
            }
            return info;
        }

        // --- actions used by debug and tests ---------------------------------

        // Puts a ghost into a queue entry (debug/tests): they auto-answer.
        public static string AddFake(string contentId, int size, int tier, string name,
            string cls, int level, int roles, string answer, bool ghost = false)
        {
            Content c = ContentById(contentId);
            if (c == null) return "no such content";
            string why = EntryRefusal(name);
            if (why != null) return why;
            // The roles must be a non-empty subset of what the class can fill.
            if ((roles & ~FinderRoles.OfClass(cls)) != 0 || roles == 0) return "class can't fill those roles";
            FinderEntry e = new FinderEntry { Id = "f" + (++_ids), Leader = name, ContentId = c.Id,
                Size = size > 0 ? size : Sizes(c)[0], Tier = tier, QueuedAt = Now };
            e.Members.Add(new FinderMember { Name = name, ClassId = cls, Level = level, Roles = roles,
                Fake = !ghost, FakeAnswer = answer ?? "accept" });
            Entries.Add(e);
            return "ok";
        }

        public static void ResetAll()
        {
            // Clears queues, checks, penalties, wait averages, the log and the overrides.
            Entries.Clear(); Checks.Clear(); Penalties.Clear(); AverageWait.Clear(); EventLog.Clear();
            Overrides.Reset();
        }

        public static void ClearPenalty(string name)
        {
            // A null name clears every penalty.
            if (name == null) Penalties.Clear();
            else Penalties.Remove(name);
        }

        public static void SetPenalty(string name, long seconds)
        {
            // Sets the ban to end a given number of seconds from now, replacing any ban already
            // there.
            Penalties[name] = Unix + seconds;
        }

        public static object Describe()
        {
            return new
            {
                on = Enabled,
                ready_seconds = ReadySeconds,
                cast_seconds = CastSeconds,
                window_seconds = SummonWindow,
                penalty_seconds = PenaltySeconds,
                range = QueueRange,
                contents = Contents().Select(c => new { id = c.Id, name = c.Name, kind = c.Kind, min_level = c.MinLevel, max_level = c.MaxLevel, sizes = Sizes(c),
                    setups = Sizes(c).Select(s => SetupText(Setup(c, s))).ToArray() }).ToArray(),
                queues = Entries.Select(e => new { id = e.Id, leader = e.Leader, content = e.ContentId, size = e.Size, tier = e.Tier, since = Math.Round(Now - e.QueuedAt, 1),
                    members = e.Members.Select(m => new { name = m.Name, cls = m.ClassId, level = m.Level, roles = m.Roles, fake = m.Fake }).ToArray() }).ToArray(),
                checks = Checks.Select(k => new { id = k.Id, phase = k.Phase, content = k.Content.Id, leader = k.Leader, left = Math.Round(k.Expires - Now, 1), left_summon = Math.Round(k.SummonEnds - Now, 1),
                    members = k.Match.Members.Select(m => new { name = m.Name, fake = m.Fake, role = k.Match.Roles[m.Name].ToString(), answer = k.Answer[m.Name], went = k.Went.Contains(m.Name) }).ToArray() }).ToArray(),
                penalties = Penalties.ToDictionary(kv => kv.Key, kv => PenaltyLeft(kv.Key)),
                events = EventLog.Skip(Math.Max(0, EventLog.Count - 25)).ToArray()
            };
        }
    }
}
