/*
 * Enforces ward and portal rules on a dedicated server: Harmony patches judge piece placement,
 * container, door, pickable, removal and damage RPCs and ward toggles by the rules of the wards
 * over the point. A static registry of ward and portal ZDO ids, each with its creator, is filled
 * once by a scan of a tracked world index and kept current by placement, hand-over and removal;
 * owner, account, limit, portal travel and ward zone lookups all read it. Tick must run every
 * frame: it registers the request RPC, scans once characters are loaded, then once a second stamps
 * owner tokens, splits and syncs zones and flushes ward records. Clients send one request RPC
 * whose first string picks the handler, and get replies on a second RPC that also starts with a
 * kind string.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Server;

namespace ValheimMMO.Territory {
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony's attribute scan find the method-level
    /// patches below; none of them do anything unless Active holds, except the HaveRoof postfix.
    /// </summary>
    [HarmonyPatch]
    public static class TerritoryServer {
        /// <summary>
        /// Registered as the request handler in Tick; every client request starts with a kind
        /// string that RPC_Request switches on.
        /// </summary>
        public const string ReqRpc = "ValheimMMO_Territory";
        /// <summary>
        /// Every reply sent through Reply carries a kind string first and then that kind's fields,
        /// so client and server must agree on each kind's field order.
        /// </summary>
        public const string ReplyRpc = "ValheimMMO_TerritoryReply";
        /// <summary>
        /// Horizontal (XZ) distance within which a peer who may build counts as a keeper;
        /// KeeperNear decides from it whether a warded piece can take damage at all.
        /// </summary>
        public const float KeeperRange = 40f;
        /// <summary>
        /// Seconds between the passes in ZoneTick that queue every zone for a fresh split.
        /// </summary>
        public const float ZoneSplitEvery = 5f;
        /// <summary>
        /// Key prefix followed by an index 0..count-1, where the count is stored under
        /// ZDOVars.s_permitted; SettingsOf reads these keys and CopySettings writes them.
        /// </summary>
        private const string PermittedId = "pu_id";
        private const string PermittedName = "pu_name";

        /// <summary>
        /// Config entries stay null until Bind runs; Active reads Enabled.Value, so Bind must come
        /// before the first Tick.
        /// </summary>
        public static BepInEx.Configuration.ConfigEntry<int> MaxWards;
        public static BepInEx.Configuration.ConfigEntry<int> MaxPortals;
        public static BepInEx.Configuration.ConfigEntry<bool> Enabled;

        public static BepInEx.Configuration.ConfigEntry<float> WardDamageReduction;

        /// <summary>
        /// Binds this file's settings, then the VIP list, camp trips, ward price and portal ward
        /// settings, all into the same config file.
        /// </summary>
        public static void Bind(BepInEx.Configuration.ConfigFile config) {
            Enabled = ValheimMMO.Core.ServerConfig.Bind<bool>(config, "Territory", "Enabled", true, "Ward rules, ward and portal limits and the portal network");
            MaxWards = ValheimMMO.Core.ServerConfig.Bind<int>(config, "Territory", "MaxWards", 3,
                "Wards each account may own on this realm (VIP accounts get more, see vip.json)");
            MaxPortals = ValheimMMO.Core.ServerConfig.Bind<int>(config, "Territory", "MaxPortals", 3,
                "Portals each account may own on this realm (VIP accounts get more, see vip.json)");
            // WearNTear_Damage clamps this to 0..0.95 and multiplies damage by one minus it, so
            // 0.6 leaves 40 % of each hit and a value of 1.2 still leaves 5 %.
            WardDamageReduction = ValheimMMO.Core.ServerConfig.Bind<float>(config, "Territory", "WardDamageReduction", 0.6f,
                "Share of the damage a piece inside a ward is spared while a keeper is near (0.6 = 60 % less; 0 = vanilla, at most 0.95). With no keeper near it takes none.");
            VipList.Bind(config);
            CampTrips.Bind(config);
            WardPrice.Bind(config);
            PortalWard.Bind(config);
        }

        /// <summary>
        /// Only a dedicated server enforces anything; on any other host every patch and request
        /// handler returns early or passes through.
        /// </summary>
        private static bool Active => Enabled.Value && ZNet.instance != null && ZNet.instance.IsDedicated();

        // ---------------- what we know, and who made it ----------------

        private static readonly Dictionary<ZDOID, Built> Registry = new Dictionary<ZDOID, Built>();

        /// <summary>
        /// One registry entry: the builder's player id (0 when unknown) and whether the structure
        /// is a ward (true) or a portal (false). HandOver changes Creator in place.
        /// </summary>
        private class Built {
            public long Creator;
            public bool Ward;
        }

        /// <summary>
        /// True only after the first scan on an active server; the null check lets callers ask
        /// before Bind has run.
        /// </summary>
        public static bool Registered => Enabled != null && Active && _scanned;

        /// <summary>
        /// Lazily yields the portals among registered ids; ids whose ZDO ZDOMan can't resolve are
        /// skipped, and the registry must not change while a caller is still enumerating.
        /// </summary>
        public static IEnumerable<ZDO> RegisteredPortals() {
            foreach (var b in Registry)
                if (!b.Value.Ward) {
                    var z = ZDOMan.instance.GetZDO(b.Key);
                    if (z != null) yield return z;
                }
        }

        /// <summary>
        /// Same walk as RegisteredPortals, yielding the wards instead.
        /// </summary>
        public static IEnumerable<ZDO> RegisteredWards() {
            foreach (var b in Registry)
                if (b.Value.Ward) {
                    var z = ZDOMan.instance.GetZDO(b.Key);
                    if (z != null) yield return z;
                }
        }

        /// <summary>
        /// Ids Piece_Awake has already judged, so a piece that awakes again is neither judged again
        /// nor counted against a limit a second time.
        /// </summary>
        private static readonly HashSet<ZDOID> Checked = new HashSet<ZDOID>();
        /// <summary>
        /// Ids registered while a client still owned the ZDO; Tick writes their owner name and
        /// stamp once the server becomes the owner, or drops them when the ZDO is gone.
        /// </summary>
        private static readonly HashSet<ZDOID> PendingInit = new HashSet<ZDOID>();
        /// <summary>
        /// The one membership answerer handed to Access rule checks and exposed as Membership.
        /// </summary>
        private static readonly ServerMembership Members = new ServerMembership();

        public static IMembership Membership => Members;

        /// <summary>
        /// Answers party, guild and account questions by character name. Guilds are compared by
        /// reference, so two names with no guild are never in the same guild.
        /// </summary>
        private class ServerMembership : IMembership {
            public bool SameParty(string a, string b) => PartyRegistry.SameParty(a, b);

            public bool SameGuild(string a, string b) {
                var guild = ValheimMMO.Guilds.GuildServer.GuildOf(a);
                return guild != null && ReferenceEquals(guild, ValheimMMO.Guilds.GuildServer.GuildOf(b));
            }

            public bool SameAccount(string a, string b) => SameAccountNames(a, b);

            /// <summary>
            /// Same tri-state answer as OwnersAccountOf: null when the structure is missing or
            /// unclaimed.
            /// </summary>
            public bool? OwnersAccount(ZDO structure, string actorName) => OwnersAccountOf(structure, actorName);
        }

        // ---- every known account's wards and portals (the admin panel merges this) ----

        /// <summary>Every ward or portal this realm knows, and the account that built it - offline included. Null for a ward whose builder's account this server never saw.</summary>
        public static IEnumerable<KeyValuePair<ZDOID, string>> BuiltAccounts(bool ward) {
            // Lazy, so it reflects the registry at enumeration time; the account comes from
            // AccountOfBuilt and works without the ZDO being loaded.
            return Registry.Where(kv => kv.Value.Ward == ward)
                           .Select(kv => new KeyValuePair<ZDOID, string>(kv.Key, AccountOfBuilt(kv.Key, kv.Value)));
        }

        /// <summary>
        /// Round-robin queue over the registry for StampSome; refilled from Registry only when
        /// empty, and emptied on unload and after Backfill so the next pass covers every entry with
        /// the records just added.
        /// </summary>
        private static readonly Queue<ZDOID> _stampQueue = new Queue<ZDOID>();

        // Test handle: ward ids whose mmo_owner_mark this session must leave alone.
        public static readonly HashSet<ZDOID> TestHoldMarks = new HashSet<ZDOID>();

        /// <summary>
        /// Sends a plain text message to the peer as a "msg" reply.
        /// </summary>
        internal static void TellPeer(long peer, string text) { Tell(peer, text); }

        // ---------------- refunding a ward purchase ----------------

        /// <summary>Hand a refund to a peer's current client.</summary>
        internal static void SendRefund(long peer, long amount, string why, bool scroll = false) {
            // The client reads amount, reason and scroll flag in that order after the
            // "ward_refund" kind; a null reason goes out as an empty string.
            Reply(peer, "ward_refund", p => { p.Write(amount); p.Write(why ?? ""); p.Write(scroll); });
        }

        // ---------------- ward zones ----------------
        //
        // A ward zone is a set of wards of one side standing edge to edge that share one set of rules. It is rebuilt on every scan
        // and split again every few seconds.
        private static readonly Dictionary<ZDOID, string> ZoneOfWard = new Dictionary<ZDOID, string>();
        /// <summary>
        /// The last settings string (see SettingsOf) applied to each zone; SyncZone compares each
        /// ward against it to find the one that changed.
        /// </summary>
        private static readonly Dictionary<string, string> ZoneSettings = new Dictionary<string, string>();
        /// <summary>
        /// Zones waiting for Split on the next ZoneTick; AdoptZone adds a zone when a ward joins it
        /// and ForgetZone when one leaves.
        /// </summary>
        private static readonly HashSet<string> ZonesToSplit = new HashSet<string>();
        /// <summary>
        /// Time.time after which ZoneTick queues every zone again; zero means the first tick after
        /// a reset queues all of them at once.
        /// </summary>
        private static float _nextZoneSplit;

        /// <summary>May this peer teleport from this portal? A GM, whoever the portal is visible to, or whoever the ward over it lets use portals.</summary>
        private static bool MayTravelFrom(long peer, string me, ZDO from, out string refusedBy) {
            // Checked in order: a GM may always travel, then anyone the source portal is visible
            // to, then anyone the ward over the portal grants Portals. Only the last step can set
            // refusedBy to the refusing ward's owner.
            refusedBy = null;
            if (ValheimMMO.Server.GmBypass.ForPeer(peer)) return true;
            if (Access.PortalVisibleTo(from, me, Members, OwnerForRules)) return true;
            return Allowed(peer, from.GetPosition(), WardPerm.Portals, out refusedBy);
        }

        /// <summary>Tests: the travel decision for a peer.</summary>
        public static bool TestMayTravel(long peer, ZDO from) => MayTravelFrom(peer, NameOf(peer), from, out _);

        /// <summary>
        /// True when the feature is off, so waiting callers aren't held up, otherwise only once the
        /// scan has run.
        /// </summary>
        public static bool Ready => !Enabled.Value || _scanned;

        /// <summary>
        /// Runs every frame. State is dropped only when ZNet itself is gone, which ends the
        /// session; while merely inactive, such as when disabled or not dedicated, the registry and
        /// zones are kept.
        /// </summary>
        public static void Tick() {
            if (!Active || ZRoutedRpc.instance == null || ZDOMan.instance == null) {
                if (ZNet.instance == null) {
                    _registeredOn = null;
                    _scanned = false;
                    Registry.Clear();
                    Checked.Clear();
                    _stampQueue.Clear();
                    ClearZones();
                    WardOwners.Unload();
                }
                return;
            }

            // A new ZRoutedRpc instance means a new session, so the request handler is registered
            // once on each instance.
            if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance)) {
                _registeredOn = ZRoutedRpc.instance;
                _registeredOn.Register<ZPackage>(ReqRpc, RPC_Request);
            }
            // The index has to be tracked before the first scan.
            _ = WardsAndPortals;

            // Camp trip undos are checked every frame, before the once-a-second gate below.
            CampTrips.TickUndos();

            // Backfill resolves creators to characters, so the scan waits for the character
            // server. Scan itself returns without effect until the index is ready, and is simply
            // tried again next frame.
            if (!_scanned && ValheimMMO.Server.CharacterServer.Active) Scan();

            // Everything below runs at most once a second.
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + 1f;

            // A few wards at a time, and only ones this server owns.
            StampSome();
            WardPrice.Tick();

            // Zones only once the scan is done: a ward the scan is still registering would be handed a zone of its own.
            if (_scanned) ZoneTick();

            // Persist the ward records.
            WardOwners.Flush();
            // Pruning is handed the registry's size and only runs after the scan has filled it.
            if (_scanned) WardOwners.PruneIfSkipped(Registry.Count);

            // Iterates over a copy so entries can be removed inside the loop.
            foreach (var id in PendingInit.ToList()) {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null) { PendingInit.Remove(id); continue; }
                if (!zdo.IsOwner()) continue;      // the builder's client still owns it; it will hand over on the next frame
                var owner = OwnerOf(zdo);
                // The owner name comes from OwnerOf's fallbacks; with none found, the existing
                // field is left as it is.
                if (owner != null) zdo.Set("mmo_owner", owner);
                Stamp(zdo);
                // Each portal is marked initialised once; later passes see the flag and skip the
                // write.
                if (Access.IsPortal(zdo) && !zdo.GetBool("mmo_init", false)) zdo.Set("mmo_init", true);
                PendingInit.Remove(id);
            }
        }

        /// <summary>
        /// The RPC instance the request handler was last registered on; compared by reference in
        /// Tick.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static bool _scanned;
        private static float _nextTick;

        /// <summary>
        /// The wards and portals this server knows, as an indexed set. The set's removal handler takes a ward or portal out of the registry
        /// and forgets its zone.
        /// </summary>
        private static ValheimMMO.Server.ZdoSet _wardsAndPortals;

        /// <summary>
        /// Created on first read, and the removal handler is attached only then. Tick reads it
        /// before the first scan so removals are heard from the start. The ward's record is
        /// forgotten only when the id was still registered, so a ward TakeDownWard already removed
        /// is not forgotten twice.
        /// </summary>
        private static ValheimMMO.Server.ZdoSet WardsAndPortals {
            get {
                if (_wardsAndPortals != null) return _wardsAndPortals;
                _wardsAndPortals = ValheimMMO.Server.WorldIndex.Track("wardsAndPortals", Access.WardAndPortalHashes);
                _wardsAndPortals.Removed += z => {
                    if (Registry.Remove(z.m_uid)) WardOwners.Forget(z.m_uid);
                    Checked.Remove(z.m_uid);
                    ForgetZone(z.m_uid);
                };
                return _wardsAndPortals;
            }
        }

        /// <summary>
        /// Sets _scanned before registering, so Piece_Awake and RegisterPlaced start judging new
        /// pieces as soon as this returns. Entries read from the live index overwrite existing ones
        /// with the ZDO's own creator field.
        /// </summary>
        private static void Scan() {
            if (!WardsAndPortals.Ready) return;
            _scanned = true;
            var all = new Dictionary<ZDOID, ZDO>();

            foreach (var zdo in WardsAndPortals.LiveNow()) {
                bool ward = Access.IsWard(zdo);
                if (!ward && !Access.IsPortal(zdo)) continue;
                all[zdo.m_uid] = zdo;
                // Creator is 0 when the ZDO has no creator field; Backfill skips such entries.
                Registry[zdo.m_uid] = new Built { Creator = zdo.GetLong(ZDOVars.s_creator, 0), Ward = ward };
                Checked.Add(zdo.m_uid);
            }

            // Registered ids the live index didn't return are still looked up, so Reconcile,
            // Backfill and LoadZones see every registered structure that ZDOMan can resolve.
            foreach (var id in Registry.Keys) {
                if (all.ContainsKey(id)) continue;
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo != null) all[id] = zdo;
            }
            Plugin.Log.LogInfo($"Territory: {Registry.Values.Count(b => b.Ward)} wards and {Registry.Values.Count(b => !b.Ward)} portals in the world");
            // Only resolvable ZDOs reach Reconcile; ids with no ZDO are dropped by the null
            // filter.
            WardOwners.Reconcile(Registry.Keys.Select(id => all.TryGetValue(id, out var z) ? z : (ZDO)null).Where(z => z != null));
            Backfill(all);
            LoadZones(all);
        }

        /// <summary>
        /// Every ward with no record of its own gets one: the account its builder logs in under now, or, for a deleted builder, the account
        /// the server still remembers for them.
        /// </summary>
        private static void Backfill(Dictionary<ZDOID, ZDO> all) {
            // The three counters only feed the log line at the end.
            int credited = 0, recalled = 0, unknown = 0;

            foreach (var kv in Registry) {
                // Entries that already have a record, that have no creator, or whose ZDO wasn't
                // resolved in the scan are left untouched.
                if (WardOwners.Of(kv.Key) != null) continue;
                if (kv.Value.Creator == 0 || !all.TryGetValue(kv.Key, out var zdo)) continue;

                // A living character gives its current account; the count rises only when Remember
                // reports it stored a record.
                var current = CharacterServer.ByPlayerId(kv.Value.Creator);
                if (current != null) {
                    if (WardOwners.Remember(zdo, current.Account, current.Name, kv.Value.Creator)) credited++;
                    continue;
                }

                // The builder's character is gone, but the ward may still name them.
                var name = zdo.GetString("mmo_owner", "");
                // A deleted builder is looked up by creator id together with the name stamped on
                // the ZDO; when that finds no account, or Remember stores nothing, the entry
                // counts as unknown.
                var account = CharacterServer.DeletedAccountOf(kv.Value.Creator, name);
                if (account != null && WardOwners.Remember(zdo, account, name, kv.Value.Creator)) recalled++;
                else unknown++;
            }

            // A fresh queue makes the next StampSome rebuild it from the whole registry, so the
            // records just backfilled get stamped.
            _stampQueue.Clear();
            Plugin.Log.LogInfo($"Territory: ward owners {WardOwners.Count} on record ({credited} added from the index, {recalled} from deleted characters, {unknown} without a known account)");
        }

        /// <summary>
        /// Writes the owner token: the token for the owner account's key and this id when the
        /// account is known; "none" when there is a creator but no known account; empty when there
        /// is no creator at all. Each value is written only when it differs from the stored one,
        /// and the mark is left alone for ids in TestHoldMarks.
        /// </summary>
        private static void Stamp(ZDO zdo) {
            if (zdo == null || (!Access.IsWard(zdo) && !Access.IsPortal(zdo))) return;
            // Portals also get the portal ward stamp, before the token.
            if (Access.IsPortal(zdo)) PortalWard.Stamp(zdo);
            var account = AccountOfStructure(zdo);
            var token = account != null ? WardOwners.TokenFor(WardOwners.KeyOf(account), zdo.m_uid)
                      : (CreatorOf(zdo) != 0 ? "none" : "");
            if (zdo.GetString("mmo_owner_tok", "") != token) zdo.Set("mmo_owner_tok", token);
            var mark = WardOwners.MarkOf(zdo.m_uid);
            if (mark != null && zdo.GetString("mmo_owner_mark", "") != mark && !TestHoldMarks.Contains(zdo.m_uid)) zdo.Set("mmo_owner_mark", mark);
        }

        /// <summary>A ward or portal is known before the next scan finds it.</summary>
        public static void RegisterPlaced(ZDO zdo, long creator = 0) {
            // Before the scan nothing is registered here; the scan will find the structure itself.
            // Invalid ZDOs and pieces that are neither ward nor portal are ignored.
            if (!Active || !_scanned || zdo == null || !zdo.IsValid()) return;
            bool ward = Access.IsWard(zdo);
            if (!ward && !Access.IsPortal(zdo)) return;
            // With no creator passed, the ZDO's own creator field is used, which may also be 0.
            if (creator == 0) creator = zdo.GetLong(ZDOVars.s_creator, 0);

            Registry[zdo.m_uid] = new Built { Creator = creator, Ward = ward };
            Checked.Add(zdo.m_uid);
            // A ward already carrying a zone key rejoins that zone and queues it for a split.
            if (ward) AdoptZone(zdo);

            // No creator means nobody's; otherwise the creator's account, or a deleted creator's remembered one.
            var where = "its waiting record";
            // A waiting record that attaches wins. Otherwise a creator is looked up as a living
            // character, or as a deleted one by id and the stamped name; "where" only feeds the
            // log line.
            if (WardOwners.Attach(zdo) == null) {
                where = "nobody's (no creator)";
                if (creator != 0) {
                    var creatorRecord = CharacterServer.ByPlayerId(creator);
                    var owner = creatorRecord?.Name ?? zdo.GetString("mmo_owner", "");
                    var account = creatorRecord?.Account ?? CharacterServer.DeletedAccountOf(creator, owner);
                    where = account == null ? "nobody's (the creator's account is unknown)" : (WardOwners.Remember(zdo, account, owner, creator) ? (creatorRecord != null ? "its creator's account" : "its deleted creator's account") : "its record");
                }
            }

            // GetOwner() of 0 means no peer owns the ZDO, so the server may write it now;
            // otherwise the write waits in PendingInit until the server owns it.
            if (zdo.GetOwner() == 0 || zdo.IsOwner()) {
                var owner = OwnerOf(zdo);
                if (owner != null && zdo.GetString("mmo_owner", "") != owner) zdo.Set("mmo_owner", owner);
                Stamp(zdo);
            } else PendingInit.Add(zdo.m_uid);   // the builder still owns it; set the owner when it's ours
            Plugin.Log.LogInfo($"Territory: {(ward ? "ward" : "portal")} at {zdo.GetPosition().x:0},{zdo.GetPosition().z:0} registered as it was made ({where}, owner {OwnerOf(zdo) ?? "none"})");
        }

        /// <summary>Stamp a few wards and portals each second, round the whole registry.</summary>
        private static void StampSome() {
            // A new round starts only when the previous one is used up, so each id is visited once
            // per round.
            if (_stampQueue.Count == 0) {
                foreach (var id in Registry.Keys) _stampQueue.Enqueue(id);
            }

            // At most 25 ids per call, and since Tick calls this once a second a registry of 100
            // entries takes four seconds per round. Ids that are unresolvable or owned by a client
            // still use up a slot.
            for (int n = 0; n < 25 && _stampQueue.Count > 0; n++) {
                var zdo = ZDOMan.instance.GetZDO(_stampQueue.Dequeue());
                if (zdo == null) continue;
                if (zdo.GetOwner() != 0 && !zdo.IsOwner()) continue;   // we only write what we own
                Stamp(zdo);
            }
        }

        /// <summary>
        /// A record keeps the creator even where the ZDO's field differs, for example after
        /// HandOver on an unloaded ZDO.
        /// </summary>
        private static long CreatorOf(ZDO zdo) {
            // The ward record's creator comes first; the ZDO's own creator field only where the record has none.
            var record = WardOwners.Of(zdo.m_uid);
            // For example, a record with creator 0, or no record at all, falls back to the ZDO's
            // own creator field, which is 0 when absent.
            if (record == null || record.Creator == 0) return zdo.GetLong(ZDOVars.s_creator, 0);
            return record.Creator;
        }

        /// <summary>The ward or portal's owner: its creator's character name, else the ward's record of its name, else its owner field.</summary>
        public static string OwnerOf(ZDO zdo) {
            var record = CharacterServer.ByPlayerId(CreatorOf(zdo));
            if (record != null) return record.Name;
            var account = WardOwners.Of(zdo.m_uid);
            if (account != null && account.Name.Length > 0) return account.Name;
            var named = zdo.GetString("mmo_owner", "");
            return named.Length > 0 ? named : null;
        }

        /// <summary>
        /// OwnerOf minus a remembered name that another character now holds: a name taken up by someone else must not put that someone
        /// in charge of the ward or portal.
        /// </summary>
        private static string OwnerForRules(ZDO zdo) {
            var record = CharacterServer.ByPlayerId(CreatorOf(zdo));
            if (record != null) return record.Name;
            var owner = OwnerOf(zdo);
            return owner == null || CharacterServer.ByName(owner) != null ? null : owner;
        }

        /// <summary>The account that owns this ward or portal: its creator's account while the character exists, else the account the ward's record remembers. Null when neither is known.</summary>
        public static string AccountOfStructure(ZDO zdo) {
            if (zdo == null) return null;
            var creator = CharacterServer.ByPlayerId(CreatorOf(zdo));
            if (creator != null) return creator.Account;
            var record = WardOwners.Of(zdo.m_uid);
            return record != null && record.Account.Length > 0 ? record.Account : null;
        }

        /// <summary>AccountOfStructure for one registered ward or portal, without its ZDO.</summary>
        private static string AccountOfBuilt(ZDOID id, Built b) {
            var record = WardOwners.Of(id);
            var creator = CharacterServer.ByPlayerId(record != null && record.Creator != 0 ? record.Creator : b.Creator);
            return creator != null ? creator.Account
                 : record != null && record.Account.Length > 0 ? record.Account
                 : null;
        }

        /// <summary>Whether the character's account owns this ward or portal. Null when the structure is missing or has no creator at all.</summary>
        public static bool? OwnersAccountOf(ZDO zdo, string actorName) {
            if (zdo == null) return null;
            var account = AccountOfStructure(zdo);
            if (account == null) return CreatorOf(zdo) != 0 ? (bool?)false : null;
            var actor = CharacterServer.ByName(actorName)?.Account;
            return !string.IsNullOrEmpty(actor) && actor == account;
        }

        /// <summary>Every ward and portal this realm knows that the given account built, with whether it is a ward.</summary>
        public static List<KeyValuePair<ZDOID, bool>> OwnedStructures(string account) {
            if (string.IsNullOrEmpty(account)) return new List<KeyValuePair<ZDOID, bool>>();
            return Registry.Where(kv =>
                    AccountOfBuilt(kv.Key, kv.Value) == account)
                .Select(kv => new KeyValuePair<ZDOID, bool>(kv.Key, kv.Value.Ward))
                .ToList();
        }

        /// <summary>
        /// Remember this character's account on every ward and portal they built.
        /// </summary>
        public static void RecordOwnership(ValheimMMO.Server.CharacterServer.Record r) {
            // Entries match by the registry's creator or by their record's creator. GetZDO may
            // return null for a structure not currently loaded, and that null is passed on to
            // Remember as it is.
            if (r == null || r.PlayerId == 0) return;
            foreach (var kv in Registry.Where(kv => kv.Value.Creator == r.PlayerId
                     || WardOwners.Of(kv.Key)?.Creator == r.PlayerId)) {
                WardOwners.Remember(ZDOMan.instance.GetZDO(kv.Key), r.Account, r.Name, r.PlayerId);
            }
            WardOwners.Flush();
        }

        /// <summary>
        /// Take a ward down and forget it, dropping its materials. Null on success, else why not.
        /// </summary>
        public static string TakeDownWard(ZDOID id) {
            // Portals and unknown ids are refused with a reason. The entry is removed from the
            // registry and records before destruction, so the index's later removal event finds
            // nothing left to forget.
            if (!Registry.TryGetValue(id, out var b) || !b.Ward) return "not a ward any more";
            var zdo = ZDOMan.instance?.GetZDO(id);
            Registry.Remove(id);
            WardOwners.Forget(id);
            if (zdo == null) return null;             // already gone: nothing to destroy
            // Materials drop only when the piece is instantiated in the scene; an unloaded ward's
            // ZDO is destroyed without a drop.
            var zn = ZNetScene.instance?.FindInstance(zdo);
            var piece = zn != null ? zn.GetComponent<Piece>() : null;
            if (piece != null) piece.DropResources();
            // The server takes ownership so its destroy applies even to a ZDO a client held.
            zdo.SetOwner(ZDOMan.GetSessionID());
            if (zn != null) ZNetScene.instance.Destroy(zn.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
            return null;
        }

        /// <summary>Hand a ward or portal to another character; works while its owner is offline.</summary>
        public static string HandOver(ZDOID id, ValheimMMO.Server.CharacterServer.Record to) {
            // Only the record and the registry entry change when the ZDO isn't loaded; CreatorOf
            // prefers the record, so lookups already show the new owner.
            if (to == null || to.PlayerId == 0) return "no such character";
            if (!Registry.TryGetValue(id, out var b)) return "not a ward or portal any more";
            WardOwners.Reassign(id, to.Account, to.Name, to.PlayerId);
            b.Creator = to.PlayerId;
            var zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo != null) {
                // Ownership is taken first so the creator fields, owner name and stamp written
                // below belong to the server's revision.
                if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(ZDOVars.s_creator, to.PlayerId);
                zdo.Set(ZDOVars.s_creatorName, to.Name);
                zdo.Set("mmo_owner", to.Name);
                Stamp(zdo);
            }
            WardOwners.Flush();
            return null;
        }

        // ---------------- the ward's rule lists ----------------

        public static List<CharacterServer.Record> AllowedOn(ZDO ward) {
            var list = new List<CharacterServer.Record>();
            if (ward == null) return list;
            foreach (long id in Access.PermittedIds(ward)) {
                var r = CharacterServer.ByPlayerId(id);
                if (r != null && !list.Contains(r)) list.Add(r);
            }
            foreach (var name in WardRules.Of(ward).Players) {
                var r = CharacterServer.ByName(name);
                if (r != null && !list.Contains(r)) list.Add(r);
            }
            return list;
        }

        /// <summary>The characters of the account that owns this structure, GMs left out.</summary>
        public static List<string> AccountCharacters(ZDO zdo) {
            var account = AccountOfStructure(zdo);
            if (account != null)
                return CharacterServer.All.Where(r => r.Account == account && !r.Gm).Select(r => r.Name).ToList();
            return new List<string>();
        }

        /// <summary>
        /// False when a is unknown or has an empty account, and when b is unknown, because null
        /// never equals a real account.
        /// </summary>
        public static bool SameAccountNames(string a, string b) {
            var x = CharacterServer.ByName(a);
            return !string.IsNullOrEmpty(x?.Account) && x.Account == CharacterServer.ByName(b)?.Account;
        }

        // ---------------- permission checks ----------------

        private static string NameOf(long peer) => CharacterServer.CharacterOf(peer);

        /// <summary>
        /// 0 when the peer has no character or the name matches no record.
        /// </summary>
        private static long PlayerIdOf(long peer) => CharacterServer.ByName(NameOf(peer))?.PlayerId ?? 0;

        /// <summary>The requesting character's ID.</summary>
        public static long PlayerIdOfPeer(long peer) => PlayerIdOf(peer);

        /// <summary>May this peer act at this point? The server, GMs and wards that let them answer yes.</summary>
        public static bool AllowedFor(long peer, Vector3 point, WardPerm action) => Allowed(peer, point, action, out var _);

        /// <summary>AllowedFor without the GM bypass.</summary>
        public static bool AllowedForStrict(long peer, Vector3 point, WardPerm action) => Allowed(peer, point, action, out var _, bypass: false);

        /// <summary>
        /// The server's own session id marks requests the server made itself; they pass every
        /// check.
        /// </summary>
        private static bool IsServer(long peer) => peer == ZDOMan.GetSessionID();

        /// <summary>
        /// How many wards or portals an account may own: the realm's limit plus its VIP extra.
        /// </summary>
        public static int LimitFor(string account, bool ward) {
            var entry = account != null ? VipList.Recorded(account) : null;
            return (ward ? MaxWards.Value : MaxPortals.Value) + VipList.ExtraOf(VipList.IsNonCommercial, entry, ward);
        }

        /// <summary>How many wards or portals the account already owns on this realm (see AccountOfStructure).</summary>
        public static int Owned(string account, bool ward) {
            if (string.IsNullOrEmpty(account)) return 0;
            return Registry.Count(kv => kv.Value.Ward == ward
                && AccountOfBuilt(kv.Key, kv.Value) == account);
        }

        /// <summary>
        /// Tests: a real ward piece, made by this character and switched off.
        /// </summary>
        public static ZDO TestPlace(string creatorName, Vector3 pos) {
            var creator = CharacterServer.ByName(creatorName) ?? throw new ArgumentException("no such character");
            var prefab = ZNetScene.instance.GetPrefab(Access.WardPrefabs[0]);
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            var obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var zdo = obj.GetComponent<ZNetView>().GetZDO();
            obj.GetComponent<Piece>()?.SetCreator(creator.PlayerId, Splatform.PlatformUserID.None);
            zdo.Set(ZDOVars.s_enabled, false);
            zdo.Set("mmo_owner", creator.Name);
            Registry[zdo.m_uid] = new Built { Creator = creator.PlayerId, Ward = true };
            Checked.Add(zdo.m_uid);
            WardOwners.Remember(zdo, creator.Account, creator.Name, creator.PlayerId);
            Stamp(zdo);
            return zdo;
        }

        /// <summary>Whether the named character may do this at the point by the rules of every switched-on ward over it. `covered` reports whether any such ward stands over the point.</summary>
        public static bool WardRightsAt(string name, Vector3 point, WardPerm action, out bool covered) {
            covered = false;
            var character = CharacterServer.ByName(name);
            if (character == null) return false;
            point = ValheimMMO.Building.Basements.WardPoint(point);
            if (!Active) {
                covered = Access.WardAt(point);
                return Access.Allowed(point, action, character.PlayerId, character.Name, OwnerForRules, Members, out var ignored);
            }
            bool ok = true;
            foreach (var kv in Registry) {
                if (!kv.Value.Ward) continue;
                var ward = ZDOMan.instance.GetZDO(kv.Key);
                if (ward == null || !ward.GetBool(ZDOVars.s_enabled, false)) continue;
                if (!Access.InSquare(ward.GetPosition(), point)) continue;
                covered = true;
                var owner = OwnerForRules(ward);
                var role = Access.RoleAt(ward, character.PlayerId, character.Name, owner, Members);
                if (role == null) continue;
                var rights = WardRules.Of(ward).For(role.Value);
                // The hall's share applies only where the ward's own rules fall short.
                if ((rights & action) != action && Access.HallRights != null) rights |= Access.HallRights(ward, owner, point, character.Name);
                if ((rights & action) != action) ok = false;
            }
            return ok;
        }

        /// <summary>The mini wards' share of the judgment: every portal mini ward within reach of the point. `covered` reports whether any stands over it.</summary>
        public static bool MiniWardRightsAt(string name, Vector3 point, WardPerm action, out bool covered) {
            covered = false;
            if (PortalWard.Radius <= 0) return true;
            var character = string.IsNullOrEmpty(name) ? null : CharacterServer.ByName(name);
            point = ValheimMMO.Building.Basements.WardPoint(point);
            bool ok = true;
            foreach (var portal in PortalWard.Portals()) {
                if (!PortalWard.IsMini(portal)) continue;
                if (Utils.DistanceXZ(portal.GetPosition(), point) >= PortalWard.Radius) continue;
                covered = true;
                if (character == null) { ok = false; continue; }
                var owner = OwnerForRules(portal);
                var role = Access.RoleAt(portal, character.PlayerId, character.Name, owner, Members);
                // Portals and Doors are always added to a mini ward's rights, so only other
                // actions can be refused: rights 0 with action Doors passes, while action Build
                // fails.
                if (role != null && ((WardRules.Of(portal).For(role.Value) | WardPerm.Portals | WardPerm.Doors) & action) != action) ok = false;
            }
            return ok;
        }

        /// <summary>A ward made by somebody else, who shares with no-one - for the refusal tests.</summary>
        public static ZDO TestPlaceStranger(string ownerName, Vector3 pos) {
            var prefab = ZNetScene.instance.GetPrefab(Access.WardPrefabs[0]);
            pos.y = ZoneSystem.instance.GetGroundHeight(pos);
            var obj = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var zdo = obj.GetComponent<ZNetView>().GetZDO();
            obj.GetComponent<Piece>()?.SetCreator(7770001L, Splatform.PlatformUserID.None);
            zdo.Set(ZDOVars.s_enabled, true);
            zdo.Set("mmo_owner", ownerName);
            Registry[zdo.m_uid] = new Built { Creator = 7770001L, Ward = true };
            Checked.Add(zdo.m_uid);
            Stamp(zdo);
            return zdo;
        }

        /// <summary>Tests: destroy and forget every ward and portal the character's account owns.</summary>
        public static int ClearOwned(string name) {
            var account = CharacterServer.ByName(name)?.Account;
            if (string.IsNullOrEmpty(account) || ZDOMan.instance == null) return 0;
            int cleared = 0;
            foreach (var id in Registry.Where(kv => AccountOfBuilt(kv.Key, kv.Value) == account).Select(kv => kv.Key).ToList()) {
                var zdo = ZDOMan.instance.GetZDO(id);
                Registry.Remove(id);
                WardOwners.Forget(id);
                if (zdo == null) continue;
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                cleared++;
            }
            return cleared;
        }

        // ---------------- the back-stop ----------------

        private static bool Allowed(long peer, Vector3 point, WardPerm action, out string refusedBy, bool bypass = true) {
            refusedBy = null;
            if (IsServer(peer)) return true;
            var account = NameOf(peer);
            if (account == null) return false;
            bool ok = Access.Allowed(point, action, PlayerIdOf(peer), account, OwnerForRules, Members, out refusedBy);
            if (ok || !bypass || !ValheimMMO.Server.GmBypass.ForPeer(peer)) return ok;
            ValheimMMO.Server.GmBypass.Note(peer, "ward_" + action.ToString().ToLowerInvariant(), (refusedBy ?? "someone") + "'s ward", $"{Verb(action)} at {point.x:0},{point.z:0}");
            refusedBy = null;            // the GM walked in: no refusal to show
            return true;
        }

        /// <summary>Whether a peer may build or edit terrain at the point: both the wards and the portal mini wards over it must let them build.</summary>
        public static bool MayEditTerrain(long peer, Vector3 point) {
            if (IsServer(peer) || GmBypass.ForPeer(peer)) return true;
            var account = NameOf(peer);
            if (account == null) return false;
            if (!WardRightsAt(account, point, WardPerm.Build, out _)) return false;
            return MiniWardRightsAt(account, point, WardPerm.Build, out _);
        }

        /// <summary>May this peer pass a door here?</summary>
        public static bool MayEnter(long peer, Vector3 point) => Allowed(peer, point, WardPerm.Doors, out _);

        // ---------------- client feedback ----------------

        private static void Tell(long peer, string text) => Reply(peer, "msg", p => p.Write(text));

        /// <summary>
        /// The owner name is whatever the caller passes; Gate and the travel handlers pass "A" when
        /// the refusing ward named none.
        /// </summary>
        private static void Refused(long peer, WardPerm action, string owner) =>
            Tell(peer, $"{owner}'s ward doesn't let you {Verb(action)} here.");

        /// <summary>
        /// Sentence fragments for refusal messages; combined flags and any other value fall to the
        /// default.
        /// </summary>
        public static string Verb(WardPerm action) {
            switch (action) {
                case WardPerm.Build: return "build";
                case WardPerm.Destroy: return "remove or damage that";
                case WardPerm.Containers: return "open that";
                case WardPerm.Doors: return "use that door";
                case WardPerm.Stations: return "use that";
                case WardPerm.Harvest: return "pick that";
                case WardPerm.Portals: return "use portals";
                default: return "use that";
            }
        }

        /// <summary>
        /// Routed to a single peer; the body writes its fields after the kind, in the order the
        /// client reads them.
        /// </summary>
        private static void Reply(long peer, string kind, Action<ZPackage> body) {
            var pkg = new ZPackage();
            pkg.Write(kind);
            body(pkg);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, ReplyRpc, pkg);
        }

        /// <summary>
        /// Field order: owned wards, ward limit, owned portals, portal limit, the account's record
        /// key, the ward price level. Nothing is sent for a peer with no account.
        /// </summary>
        private static void SendCounts(long peer) {
            var account = CharacterServer.ByName(NameOf(peer))?.Account;
            if (account == null) return;
            Reply(peer, "counts", p => {
                p.Write(Owned(account, true));
                p.Write(LimitFor(account, true));
                p.Write(Owned(account, false));
                p.Write(LimitFor(account, false));
                p.Write(WardOwners.KeyOf(account));
                p.Write(WardPrice.LevelOfAccount(account));
            });
        }

        // ---------------- building ----------------

        // A ward or portal placed by a client is checked where the server can test it: here the zdo exists and its builder is known.
        // A piece that breaks a rule is taken down again, its materials dropped and the builder told why.
        [HarmonyPatch(typeof(Piece), "Awake")]
        [HarmonyPostfix]
        private static void Piece_Awake(Piece __instance) {
            // Runs for every piece, ward or not. Before the scan nothing is judged or marked as
            // checked; the scan registers whatever wards and portals exist by then.
            if (!Active || !_scanned) return;
            var nview = __instance.GetComponent<ZNetView>();
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (zdo == null || Checked.Contains(zdo.m_uid)) return;
            // The ZDO's current owner is taken as the placing client.
            var builder = zdo.GetOwner();
            // Pieces with no owner or owned by the server are only marked; any ward or portal
            // among them not yet registered is registered.
            if (builder == 0 || IsServer(builder)) { Checked.Add(zdo.m_uid); if (Access.IsWard(zdo) || Access.IsPortal(zdo)) { if (!Registry.ContainsKey(zdo.m_uid)) RegisterPlaced(zdo); } return; }   // server-owned: nobody is placing it
            Checked.Add(zdo.m_uid);

            var creatorId = zdo.GetLong(ZDOVars.s_creator, 0);
            var creator = CharacterServer.ByPlayerId(creatorId);
            bool isWard = Access.IsWard(zdo), isPortal = Access.IsPortal(zdo);
            // A ward or portal whose creator names no known character counts as the builder's own.
            if (creator == null && (isWard || isPortal)) {
                creator = CharacterServer.ByName(NameOf(builder));
                if (creator != null) creatorId = creator.PlayerId;
            }

            // Checks run in a fixed order and the first refusal wins: visit rules, a foreign
            // creator on a ward, portal or road stake, the account limit, PvP zones, ward overlap,
            // the build rules of wards over the point, the road corridor, road stake rules and
            // portal ward placement.
            string refusal = ValheimMMO.Server.Visit.VisitHost.Refuse(builder, "build");
            var myAccount = CharacterServer.ByName(NameOf(builder))?.Account;
            // A ward, portal or road stake stamped with another account's creator is refused and reported.
            if (refusal == null && (isWard || isPortal) && creator != null && myAccount != null && creator.Account != myAccount) {
                refusal = "That ward or portal isn't yours to build.";
                ValheimMMO.Server.AntiCheat.Report(myAccount, NameOf(builder), "placed a " + (isWard ? "ward" : "portal") + " with another account's creator (" + creator.Name + ")", true);
            }
            if (refusal == null && ValheimMMO.World.Roads.PlayerRoads.IsStake(__instance.gameObject) && creator != null && myAccount != null && creator.Account != myAccount) {
                refusal = "That road stake isn't yours to build.";
                ValheimMMO.Server.AntiCheat.Report(myAccount, NameOf(builder), "placed a road stake with another account's creator (" + creator.Name + ")", true);
            }
            bool gm = ValheimMMO.Server.GmBypass.ForPeer(builder);
            if (refusal == null && creator != null && (isWard || isPortal) && !gm) {
                int limit = LimitFor(creator.Account, isWard);
                // The new piece isn't registered yet, so owning the limit already refuses it: a
                // limit of 3 with 3 owned blocks a fourth.
                if (Owned(creator.Account, isWard) >= limit)
                    refusal = $"You already have {limit} {(isWard ? "wards" : "portals")} (the most your account may own).";
            }
            if (refusal == null && isWard && !gm) {
                var pvpZone = ValheimMMO.Pvp.PvpZones.At(__instance.transform.position);
                if (pvpZone != null) refusal = $"No wards in {pvpZone.Name}: it is a PvP zone.";
            }
            // Wards may not overlap: a point must lie in at most one ward's square.
            ZDO overlap;
            if (refusal == null && isWard && (overlap = OverlappingWard(__instance.transform.position, zdo.m_uid)) != null) {
                var neighbour = OwnerOf(overlap);
                refusal = $"Wards can't overlap: this one's square reaches into {(neighbour != null ? neighbour + "'s" : "another")} ward. Place it clear of it, or edge to edge.";
            }
            // A refusal without a named ward owner does not stop the build here.
            if (refusal == null && !Allowed(builder, __instance.transform.position, WardPerm.Build, out var wardOwner) && wardOwner != null)
                refusal = $"{wardOwner}'s ward doesn't let you build here.";
            // Terrain ops, vehicles and road stakes are exempt from the road corridor rule.
            if (refusal == null && !gm && __instance.GetComponent<TerrainOp>() == null && ValheimMMO.Map.VehicleAccess.KindOf(zdo) == ValheimMMO.Map.VehicleKind.None && !ValheimMMO.World.Roads.PlayerRoads.IsStake(__instance.gameObject) && ValheimMMO.World.Roads.RoadNet.CorridorAt(__instance.transform.position) != null)
                refusal = "You can't build on the road. Build beside it, or lay your own road to it.";
            if (refusal == null && !gm && ValheimMMO.World.Roads.PlayerRoads.IsStake(__instance.gameObject))
                refusal = ValheimMMO.World.Roads.PlayerRoads.ServerProblem(creator?.Account, zdo.m_uid);
            if (refusal == null && !gm && (isWard || isPortal)) refusal = PortalWard.PlacementProblem(__instance.transform.position, isWard, creator?.Account, zdo.m_uid);
            // The price expectation is recorded only once every check has passed, so a refused
            // piece leaves none behind.
            if (refusal == null && !gm && (isWard || isPortal)) WardPrice.Expect(builder, zdo, __instance.transform.position, isWard, creator?.Account);
            if (refusal != null) {
                Plugin.Log.LogInfo($"Territory: took down {__instance.name} by {creator?.Name ?? creatorId.ToString()}: {refusal}");
                Tell(builder, refusal);
                __instance.DropResources();     // nothing is lost to a refusal
                // The server takes the ZDO before destroying it so the destroy applies to a piece
                // the client still owns.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(__instance.gameObject);
                return;
            }

            if (isWard || isPortal) {
                // Registered under the creator found above, which may be the builder's own id from
                // the fallback.
                Registry[zdo.m_uid] = new Built { Creator = creatorId, Ward = isWard };
                if (creator != null) WardOwners.Remember(zdo, creator.Account, creator.Name, creatorId);
                // The client still owns the new ZDO, so the owner name and stamp wait in
                // PendingInit.
                PendingInit.Add(zdo.m_uid);
                // The builder's client gets its updated counts and limits right away.
                SendCounts(builder);
            }
        }

        // ---------------- using things inside a ward ----------------

        private static bool Gate(long peer, Component c, WardPerm action) {
            if (!Active || c == null) return true;
            if (VisitorRefused(peer, c, action)) return false;
            if (Allowed(peer, c.transform.position, action, out var refusedBy)) return true;
            Refused(peer, action, refusedBy ?? "A");
            return false;
        }

        /// <summary>Visitors from other realms may not take down buildings or open player-built chests.</summary>
        private static bool VisitorRefused(long peer, Component c, WardPerm action) {
            // Only visitor peers are checked. Destroy is always refused for them; containers only
            // when the container has a creator, meaning a player built it. Every other action
            // falls through to the ward rules.
            if (!CharacterServer.IsVisitorPeer(peer)) return false;
            string what = null;
            if (action == WardPerm.Destroy) what = "take down buildings";
            else if (action == WardPerm.Containers) {
                var nview = c.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) != 0L) what = "use player-built chests";
            }
            if (what == null) return false;
            Tell(peer, "Visitors from other realms can't " + what + " here.");
            return true;
        }

        /// <summary>
        /// A false return skips the original RPC; the requester gets a negative OpenRespons in its
        /// place.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        [HarmonyPrefix]
        private static bool Container_RequestOpen(Container __instance, long uid, ZNetView ___m_nview) {
            if (Gate(uid, __instance, WardPerm.Containers)) return true;
            ___m_nview.InvokeRPC(uid, "OpenRespons", false);
            return false;
        }

        /// <summary>
        /// Same gate as opening; refused stacking answers with a false stack response.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        [HarmonyPrefix]
        private static bool Container_RequestStack(Container __instance, long uid, ZNetView ___m_nview) {
            if (Gate(uid, __instance, WardPerm.Containers)) return true;
            ___m_nview.InvokeRPC(uid, "RPC_StackResponse", false);
            return false;
        }

        /// <summary>
        /// Same gate; a refused take-all answers with a false TakeAllRespons.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        [HarmonyPrefix]
        private static bool Container_RequestTakeAll(Container __instance, long uid, ZNetView ___m_nview) {
            if (Gate(uid, __instance, WardPerm.Containers)) return true;
            ___m_nview.InvokeRPC(uid, "TakeAllRespons", false);
            return false;
        }

        /// <summary>
        /// The prefix's result is the gate's answer, so a refused door RPC never runs.
        /// </summary>
        [HarmonyPatch(typeof(Door), "RPC_UseDoor")]
        [HarmonyPrefix]
        private static bool Door_UseDoor(Door __instance, long uid) => Gate(uid, __instance, WardPerm.Doors);

        /// <summary>
        /// The permission needed depends on the pickable, as Access.PickAction decides.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        [HarmonyPrefix]
        private static bool Pickable_Pick(Pickable __instance, long sender) => Gate(sender, __instance, Access.PickAction(__instance));

        /// <summary>
        /// Removing a piece needs Destroy rights at its position.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        [HarmonyPrefix]
        private static bool WearNTear_Remove(WearNTear __instance, long sender) => Gate(sender, __instance, WardPerm.Destroy);

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        [HarmonyPrefix]
        private static bool WearNTear_Damage(WearNTear __instance, long sender, HitData hit) {
            // Hits with no attacker pass untouched.
            if (hit == null || hit.m_attacker.IsNone()) return true;
            bool byPlayer = hit.GetAttacker() is Player;
            var at = __instance.transform.position;
            // With no keeper near, a piece inside a ward takes no damage at all.
            if (Active && Access.WardAt(at) && !KeeperNear(at)) {
                if (byPlayer) Gate(sender, __instance, WardPerm.Destroy);
                return false;
            }
            // With a keeper near, a player needs Destroy rights; creatures skip this check and
            // only get the reduction below.
            if (byPlayer && !Gate(sender, __instance, WardPerm.Destroy)) return false;
            if (Active && Access.WardAt(at))
                hit.m_damage.Modify(1f - Mathf.Clamp(WardDamageReduction?.Value ?? 0f, 0f, 0.95f));
            return true;
        }

        [HarmonyPatch(typeof(WearNTear), "HaveRoof")]
        [HarmonyPostfix]
        private static void WearNTear_HaveRoof(WearNTear __instance, ref bool __result) {
            // Any piece inside a ward counts as having a roof; this postfix doesn't check Active.
            if (!__result && Access.WardAt(__instance.transform.position)) __result = true;
        }

        /// <summary>Is anyone who may build here standing near?</summary>
        private static bool KeeperNear(Vector3 at) {
            // A keeper is a peer within KeeperRange on the ground plane who is not a visitor and
            // may build without a GM bypass.
            foreach (var peer in ZNet.instance.GetPeers()) {
                if (Utils.DistanceXZ(PositionOf(peer.m_uid), at) <= KeeperRange && !CharacterServer.IsVisitorPeer(peer.m_uid)
                    && Allowed(peer.m_uid, at, WardPerm.Build, out _, bypass: false))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Passes when inactive, for the server, or when the sender's own character id equals the
        /// player id in the request and the sender isn't a visitor, so nobody can toggle on behalf
        /// of another player id.
        /// </summary>
        [HarmonyPatch(typeof(PrivateArea), "RPC_ToggleEnabled")]
        [HarmonyPrefix]
        private static bool PrivateArea_ToggleEnabled(long uid, long playerID) =>
            !Active || IsServer(uid) || (PlayerIdOf(uid) == playerID && !CharacterServer.IsVisitorPeer(uid));

        /// <summary>
        /// Same condition as toggling the ward on or off.
        /// </summary>
        [HarmonyPatch(typeof(PrivateArea), "RPC_TogglePermitted")]
        [HarmonyPrefix]
        private static bool PrivateArea_TogglePermitted(long uid, long playerID) =>
            !Active || IsServer(uid) || (PlayerIdOf(uid) == playerID && !CharacterServer.IsVisitorPeer(uid));

        // ---------------- requests from clients ----------------

        private static ZDO ZdoArg(ZPackage pkg) => ZDOMan.instance.GetZDO(pkg.ReadZDOID());

        /// <summary>
        /// Uses the character's ZDO position when the peer has one, else the peer's reference
        /// position, and Vector3.zero for an unknown peer.
        /// </summary>
        private static Vector3 PositionOf(long peer) {
            var p = ZNet.instance.GetPeer(peer);
            var character = p != null && !p.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(p.m_characterID) : null;
            if (character == null) return p?.GetRefPos() ?? Vector3.zero;
            return character.GetPosition();
        }

        /// <summary>
        /// Unknown kinds are silently ignored. Ward and player portal changes and travel are
        /// refused for visitors before any handler runs. An exception in a handler is logged and
        /// answered with a generic message, not passed on.
        /// </summary>
        private static void RPC_Request(long sender, ZPackage pkg) {
            if (!Active) return;
            var me = NameOf(sender);
            if (me == null) return;
            var kind = pkg.ReadString();
            var visitRefusal = kind == "ward_set" || kind == "ward_join" ? ValheimMMO.Server.Visit.VisitHost.Refuse(sender, "change wards")
                             : kind == "portal_set" || kind == "portal_travel" ? ValheimMMO.Server.Visit.VisitHost.Refuse(sender, "use player portals")
                             : null;
            if (visitRefusal != null) { Tell(sender, visitRefusal); return; }
            try {
                switch (kind) {
                    case "counts": SendCounts(sender); break;
                    case "ward_set": WardSet(sender, me, pkg); break;
                    case "ward_join": WardJoin(sender, me, pkg); break;
                    case "portal_set": PortalSet(sender, me, pkg); break;
                    case "portal_list": PortalList(sender, me, pkg); break;
                    case "portal_travel": PortalTravel(sender, me, pkg); break;
                    case "camp_travel": CampTravel(sender, me, pkg); break;
                    case "camp_undo": CampTrips.Undo(me, sender); break;
                    case "ward_pay": WardPrice.Pay(sender, me, pkg); break;
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning($"Territory: {kind} from {me} failed: {e.Message}");
                Tell(sender, "The server could not do that.");
            }
        }

        /// <summary>
        /// An unclaimed structure counts as not owned.
        /// </summary>
        private static bool IsOwner(long peer, ZDO zdo) => OwnersAccountOf(zdo, NameOf(peer)) ?? false;

        /// <summary>
        /// Owners pass; a GM passes too, and the change is noted with the structure's owner and
        /// position.
        /// </summary>
        private static bool MayChange(long peer, ZDO zdo, string what) {
            if (IsOwner(peer, zdo)) return true;
            if (!ValheimMMO.Server.GmBypass.ForPeer(peer)) return false;
            ValheimMMO.Server.GmBypass.Note(peer, what, (OwnerOf(zdo) ?? "someone") + "'s " + what.Replace('_', ' '), $"changed at {zdo.GetPosition().x:0},{zdo.GetPosition().z:0}");
            return true;
        }

        /// <summary>
        /// The package holds the ward id and then the encoded rules; both are read before the owner
        /// check.
        /// </summary>
        private static void WardSet(long peer, string me, ZPackage pkg) {
            var ward = ZdoArg(pkg);
            var rules = WardRules.Decode(pkg.ReadString());
            if (!Access.IsWard(ward) || !MayChange(peer, ward, "ward_rules")) {
                Tell(peer, "Only the ward's owner can change its rules.");
                return;
            }
            // Names are checked against known characters only while the character server is
            // active; unknown names, the sender's own name in any case, and names on the sender's
            // account are removed.
            var unknown = rules.Players.Where(n => CharacterServer.Active && CharacterServer.ByName(n) == null).ToList();
            rules.Players.RemoveAll(n => unknown.Contains(n) || string.Equals(n, me, StringComparison.OrdinalIgnoreCase) || SameAccountNames(n, me));
            ward.Set("mmo_ward", rules.Encode());
            // Pushes this ward's new settings to every ward of its zone; a ward with no zone gives
            // a count of 1.
            int count = SyncZone(ZoneIdOf(ward.m_uid), ward);
            var saved = count > 1 ? $"Ward rules saved for the whole ward zone ({count} wards)." : "Ward rules saved.";
            // With unknown names, the reply lists them and returns before the log line.
            if (unknown.Count > 0) {
                Tell(peer, saved + " No character here is called " + string.Join(", ", unknown.ToArray()) + ".");
                return;
            }
            Plugin.Log.LogInfo($"Territory: {me} set ward rules {rules.Encode()}{(count > 1 ? $" (zone of {count})" : "")}");
            Tell(peer, saved);
        }

        /// <summary>
        /// The package holds the portal id, its name, then its visibility.
        /// </summary>
        private static void PortalSet(long peer, string me, ZPackage pkg) {
            var portal = ZdoArg(pkg);
            var name = (pkg.ReadString() ?? "").Trim();
            int vis = pkg.ReadInt();
            if (!Access.IsPortal(portal) || !MayChange(peer, portal, "portal_rules")) {
                Tell(peer, "Only the portal's builder can change it.");
                return;
            }
            // Cut to 24 characters first and then filtered to letters, digits, spaces, apostrophes
            // and hyphens, so "  My Portal!! " becomes "My Portal"; visibility outside 0..3
            // becomes 0.
            if (name.Length > 24) name = name.Substring(0, 24);
            name = new string(name.Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '\'' || ch == '-').ToArray());
            if (vis < 0 || vis > 3) vis = 0;
            portal.Set(ZDOVars.s_tag, name);
            portal.Set("mmo_vis", vis);
            Tell(peer, $"Portal saved: {(name.Length > 0 ? name : "unnamed")} ({(PortalVisibility)vis}).");
        }

        /// <summary>
        /// A full 3D distance of less than 12 units counts as standing at the portal.
        /// </summary>
        private static bool NearPortal(long peer, ZDO portal) =>
            portal != null && Vector3.Distance(PositionOf(peer), portal.GetPosition()) < 12f;

        /// <summary>
        /// Reply layout: source id, portal count, then per portal its id, tag, owner, visibility,
        /// position and a "mine" flag; then the camp cooldown, camp count, and per camp its id,
        /// name, position and price. GMs see every other portal.
        /// </summary>
        private static void PortalList(long peer, string me, ZPackage pkg) {
            var from = ZdoArg(pkg);
            if (!Access.IsPortal(from) || !NearPortal(peer, from)) {
                Tell(peer, "Stand at a portal to travel.");
                return;
            }
            if (!MayTravelFrom(peer, me, from, out var refusedBy)) {
                Refused(peer, WardPerm.Portals, refusedBy ?? "A");
                return;
            }
            bool gm = ValheimMMO.Server.GmBypass.ForPeer(peer);
            var list = ZDOMan.instance.GetPortalList()
                .Where(p => p != from && Access.IsPortal(p) && (gm || Access.PortalVisibleTo(p, me, Members, OwnerForRules)))
                .ToList();
            Reply(peer, "portal_list", p => {
                p.Write(from.m_uid);
                p.Write(list.Count);
                foreach (var portal in list) {
                    p.Write(portal.m_uid);
                    p.Write(portal.GetString(ZDOVars.s_tag, ""));
                    p.Write(OwnerOf(portal) ?? "");
                    p.Write(portal.GetInt("mmo_vis", 0));
                    p.Write(portal.GetPosition());
                    var mine = OwnersAccountOf(portal, me);
                    var owner = OwnerOf(portal);
                    // When the account question has no answer, the flag falls back to the owner
                    // name matching the sender, ignoring case, or sharing the sender's account.
                    p.Write(mine ?? (owner != null && (string.Equals(owner, me, StringComparison.OrdinalIgnoreCase) || SameAccountNames(owner, me))));
                }
                // A character with no record prices camp trips at level 1.
                int level = CharacterServer.ByName(me)?.Level ?? 1;
                var camps = CampTrips.Destinations();
                p.Write(CampTrips.CooldownLeft(me));
                p.Write(camps.Count);
                foreach (var camp in camps) {
                    p.Write(camp.Id);
                    p.Write(camp.Name);
                    p.Write(camp.Position);
                    p.Write(CampTrips.Price(level, from.GetPosition(), camp));
                }
            });
        }

        /// <summary>
        /// Checks as for portal travel, then CampTrips.Decide picks target, rotation, cost and
        /// name; the reply hands the client its destination and the cooldown length, and the server
        /// moves nobody itself.
        /// </summary>
        private static void CampTravel(long peer, string me, ZPackage pkg) {
            var from = ZdoArg(pkg);
            var campId = pkg.ReadString();
            if (!Access.IsPortal(from) || !NearPortal(peer, from)) {
                Tell(peer, "Stand at a portal to travel.");
                return;
            }
            if (!MayTravelFrom(peer, me, from, out var refusedBy)) {
                Refused(peer, WardPerm.Portals, refusedBy ?? "A");
                return;
            }
            var problem = CampTrips.Decide(peer, me, from.GetPosition(), campId, out var to, out var rot, out var cost, out var name);
            if (problem != null) {
                Tell(peer, problem);
                return;
            }
            Reply(peer, "camp_go", p => {
                p.Write(to);
                p.Write(rot);
                p.Write(name);
                p.Write(cost);
                p.Write(CampTrips.CooldownSeconds);
            });
        }

        /// <summary>
        /// Checked in order: the sender stands at the source, the target is a portal visible to the
        /// sender (any portal for a GM), and the source lets the sender travel.
        /// </summary>
        private static void PortalTravel(long peer, string me, ZPackage pkg) {
            var from = ZdoArg(pkg);
            var to = ZdoArg(pkg);
            if (!Access.IsPortal(from) || !NearPortal(peer, from)) {
                Tell(peer, "Stand at a portal to travel.");
                return;
            }
            if (!Access.IsPortal(to) || (!ValheimMMO.Server.GmBypass.ForPeer(peer) && !Access.PortalVisibleTo(to, me, Members, OwnerForRules))) {
                Tell(peer, "You can't travel to that portal.");
                return;
            }
            if (!MayTravelFrom(peer, me, from, out var refusedBy)) {
                Refused(peer, WardPerm.Portals, refusedBy ?? "A");
                return;
            }
            var rot = to.GetRotation();
            // The exit lies 1.5 units in front of the target along its rotation and one unit up: a
            // target at (10, 0, 10) facing +z gives (10, 1, 11.5).
            var exit = to.GetPosition() + rot * Vector3.forward * 1.5f + Vector3.up;
            Reply(peer, "travel", p => {
                p.Write(exit);
                p.Write(rot);
                p.Write(to.GetString(ZDOVars.s_tag, ""));
            });
        }

        // ---------------- ward zones ----------------

        private static void ClearZones() {
            ZoneOfWard.Clear();
            ZoneSettings.Clear();
            ZonesToSplit.Clear();
            _nextZoneSplit = 0f;
        }

        /// <summary>
        /// An empty string means the ward belongs to no zone.
        /// </summary>
        public static string ZoneIdOf(ZDOID ward) => ZoneOfWard.TryGetValue(ward, out var zone) ? zone : "";

        /// <summary>
        /// Resolves the zone's ward ids; ids whose ZDO is gone are skipped.
        /// </summary>
        public static List<ZDO> ZoneWards(string zone) {
            var list = new List<ZDO>();
            if (string.IsNullOrEmpty(zone) || ZDOMan.instance == null) return list;
            foreach (var kv in ZoneOfWard) {
                if (kv.Value != zone) continue;
                var zdo = ZDOMan.instance.GetZDO(kv.Key);
                if (zdo != null) list.Add(zdo);
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the zone map from each loaded ward's own zone key as Access.ZoneOf reads it,
        /// queueing every such zone for a split.
        /// </summary>
        private static void LoadZones(Dictionary<ZDOID, ZDO> all) {
            ClearZones();
            foreach (var kv in Registry)
                if (kv.Value.Ward && all.TryGetValue(kv.Key, out var zdo)) AdoptZone(zdo);
            Plugin.Log.LogInfo($"Territory: {ZoneOfWard.Values.Distinct().Count()} ward zones ({ZoneOfWard.Count} joined wards)");
        }

        /// <summary>
        /// An empty zone key leaves the ward out of every zone.
        /// </summary>
        private static void AdoptZone(ZDO ward) {
            var zone = Access.ZoneOf(ward);
            if (zone.Length == 0) return;
            ZoneOfWard[ward.m_uid] = zone;
            ZonesToSplit.Add(zone);
        }

        /// <summary>
        /// The ward's old zone is queued so its remaining wards are split again.
        /// </summary>
        private static void ForgetZone(ZDOID ward) {
            if (!ZoneOfWard.TryGetValue(ward, out var zone)) return;
            ZoneOfWard.Remove(ward);
            ZonesToSplit.Add(zone);
        }

        /// <summary>
        /// A fresh zone id: the first 12 hex digits of a new GUID.
        /// </summary>
        private static string NewZoneId() => Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Splitting waits until guilds are known because a ward's side is its owner's guild. Every
        /// ZoneSplitEvery seconds all zones are queued. Each zone is then synced from its loaded
        /// wards and the zone keys are written, even while splitting waits.
        /// </summary>
        private static void ZoneTick() {
            // Zones are split only once the guilds are known: a ward's side is its guild.
            if (ValheimMMO.Guilds.GuildServer.Active) {
                if (Time.time >= _nextZoneSplit) {
                    _nextZoneSplit = Time.time + ZoneSplitEvery;
                    foreach (var zone in ZoneOfWard.Values) ZonesToSplit.Add(zone);
                }
                foreach (var zone in ZonesToSplit.ToList()) Split(zone);
                ZonesToSplit.Clear();
            }

            var byZone = new Dictionary<string, List<ZDO>>();
            foreach (var kv in ZoneOfWard) {
                var zdo = ZDOMan.instance.GetZDO(kv.Key);
                if (zdo == null) continue;
                if (!byZone.TryGetValue(kv.Value, out var wards)) byZone[kv.Value] = wards = new List<ZDO>();
                wards.Add(zdo);
            }
            foreach (var kv in byZone) SyncZone(kv.Key, null, kv.Value);
            WriteZoneKeys();
        }

        /// <summary>
        /// Writes each registered ward's zone id to its ZDO only when it differs; unzoned wards get
        /// an empty string.
        /// </summary>
        private static void WriteZoneKeys() {
            foreach (var kv in Registry) {
                if (!kv.Value.Ward) continue;
                var zdo = ZDOMan.instance.GetZDO(kv.Key);
                if (zdo == null) continue;
                var zone = ZoneIdOf(kv.Key);
                if (zdo.GetString("mmo_zone", "") != zone) zdo.Set("mmo_zone", zone);
            }
        }

        /// <summary>Whose side a ward is on: its owner's guild, else its owner's account, else the ward alone.</summary>
        private static string SideOf(ZDO ward) {
            var owner = OwnerForRules(ward);
            var guild = owner != null ? ValheimMMO.Guilds.GuildServer.GuildOf(owner) : null;
            if (guild != null) return "guild:" + guild.Name;
            var account = AccountOfStructure(ward);
            if (account == null) return "ward:" + ward.m_uid.ToString();
            return "account:" + account;
        }

        /// <summary>
        /// Drops map entries whose ZDO is gone, groups the rest by side, and within each side
        /// collects chains of wards standing edge to edge. Looping j downwards lets RemoveAt take
        /// wards out without skipping the next one.
        /// </summary>
        private static void Split(string zone) {
            var wards = ZoneWards(zone);
            foreach (var gone in ZoneOfWard.Where(kv => kv.Value == zone && ZDOMan.instance.GetZDO(kv.Key) == null).Select(kv => kv.Key).ToList())
                ZoneOfWard.Remove(gone);

            // The wards of one side that stand edge to edge with each other stay together.
            var parts = new List<List<ZDO>>();
            foreach (var side in wards.GroupBy(SideOf)) {
                var left = side.ToList();
                while (left.Count > 0) {
                    var part = new List<ZDO> { left[0] };
                    left.RemoveAt(0);
                    for (int i = 0; i < part.Count; i++) {
                        for (int j = left.Count - 1; j >= 0; j--) {
                            if (Access.SquaresFlush(part[i].GetPosition(), left[j].GetPosition())) {
                                part.Add(left[j]);
                                left.RemoveAt(j);
                            }
                        }
                    }
                    parts.Add(part);
                }
            }
            // One chain of two or more wards means the zone is whole, and nothing changes.
            if (parts.Count == 1 && parts[0].Count > 1) return;

            // The largest part keeps the zone id; other parts of two or more get new ids and a
            // copy of its settings, and single wards drop out. A zone of 5 parted into sides of 3
            // and 2 keeps its id on the 3. When no part has two wards, the zone's settings are
            // forgotten.
            parts.Sort((x, y) => y.Count.CompareTo(x.Count));
            ZoneSettings.TryGetValue(zone, out var settings);
            if (parts.Count == 0 || parts[0].Count < 2) ZoneSettings.Remove(zone);
            for (int i = 0; i < parts.Count; i++) {
                var id = i == 0 ? zone : NewZoneId();
                foreach (var w in parts[i]) {
                    if (parts[i].Count > 1) ZoneOfWard[w.m_uid] = id;
                    else ZoneOfWard.Remove(w.m_uid);
                }
                if (i > 0 && parts[i].Count > 1 && settings != null) ZoneSettings[id] = settings;
            }
            Plugin.Log.LogInfo($"Territory: ward zone {zone} split into {parts.Count} ({string.Join(", ", parts.Select(p => p.Count.ToString()).ToArray())} wards)");
            WriteZoneKeys();
        }

        /// <summary>
        /// Enabled flag, rule string and every permitted id:name pair in one string; equal strings
        /// mean equal settings, and it is only ever compared, never parsed.
        /// </summary>
        private static string SettingsOf(ZDO w) {
            var sb = new StringBuilder();
            sb.Append(w.GetBool(ZDOVars.s_enabled, false) ? '1' : '0').Append('|').Append(w.GetString("mmo_ward", "")).Append('|');
            int count = w.GetInt(ZDOVars.s_permitted, 0);
            for (int i = 0; i < count; i++)
                sb.Append(w.GetLong(PermittedId + i, 0L)).Append(':').Append(w.GetString(PermittedName + i, "")).Append(',');
            return sb.ToString();
        }

        /// <summary>
        /// Enabled and rules are written only when they differ; the permitted count and each entry
        /// up to it are always written.
        /// </summary>
        private static void CopySettings(ZDO from, ZDO to) {
            bool enabled = from.GetBool(ZDOVars.s_enabled, false);
            if (to.GetBool(ZDOVars.s_enabled, false) != enabled) to.Set(ZDOVars.s_enabled, enabled);
            var rules = from.GetString("mmo_ward", "");
            if (to.GetString("mmo_ward", "") != rules) to.Set("mmo_ward", rules);
            int count = from.GetInt(ZDOVars.s_permitted, 0);
            to.Set(ZDOVars.s_permitted, count, false);
            for (int i = 0; i < count; i++) {
                to.Set(PermittedId + i, from.GetLong(PermittedId + i, 0L));
                to.Set(PermittedName + i, from.GetString(PermittedName + i, ""));
            }
        }

        /// <summary>Give every ward of the zone the settings of the changed ward (or of whichever ward differs from the zone's last settings). Returns the zone's ward count.</summary>
        private static int SyncZone(string zone, ZDO changed, List<ZDO> wards = null) {
            if (string.IsNullOrEmpty(zone)) return 1;
            wards = wards ?? ZoneWards(zone);
            if (wards.Count < 2) return wards.Count;
            ZoneSettings.TryGetValue(zone, out var had);
            var source = changed ?? wards.FirstOrDefault(w => SettingsOf(w) != had);
            if (source == null) return wards.Count;
            var settings = SettingsOf(source);
            int copied = 0;
            foreach (var w in wards) {
                if (w == source || SettingsOf(w) == settings) continue;
                CopySettings(source, w);
                copied++;
            }
            ZoneSettings[zone] = settings;
            if (copied > 0 && had != null)
                Plugin.Log.LogInfo($"Territory: ward zone {zone} took the settings of the ward at {source.GetPosition().x:0},{source.GetPosition().z:0} ({copied} wards changed)");
            return wards.Count;
        }

        /// <summary>
        /// The first registered ward other than self whose square overlaps one at the point;
        /// unloaded wards are skipped.
        /// </summary>
        public static ZDO OverlappingWard(Vector3 at, ZDOID self) {
            foreach (var kv in Registry) {
                if (!kv.Value.Ward || kv.Key == self) continue;
                var ward = ZDOMan.instance.GetZDO(kv.Key);
                if (ward != null && Access.SquaresOverlap(ward.GetPosition(), at)) return ward;
            }
            return null;
        }

        /// <summary>Does this ward stand edge to edge with a ward of the player's guild, or of their account?</summary>
        internal static bool ExtendsOwnWard(ZDO ward, string playerName, string account) {
            if (ward == null) return false;
            var guild = playerName != null ? ValheimMMO.Guilds.GuildServer.GuildOf(playerName) : null;
            var guildSide = guild != null ? "guild:" + guild.Name : null;
            var accountSide = account != null ? "account:" + account : null;
            foreach (var kv in Registry) {
                if (!kv.Value.Ward || kv.Key == ward.m_uid) continue;
                var other = ZDOMan.instance.GetZDO(kv.Key);
                if (other == null || !Access.SquaresFlush(other.GetPosition(), ward.GetPosition())) continue;
                var side = SideOf(other);
                if (side == guildSide || side == accountSide) return true;
            }
            return false;
        }

        /// <summary>
        /// The first failing check gives the message, and null means the join may go ahead. A
        /// target outside any zone is treated as a zone of one. The side check waits for guilds to
        /// load.
        /// </summary>
        private static string JoinProblem(long peer, ZDO ward, ZDO to) {
            if (!Access.IsWard(ward) || !Registry.ContainsKey(ward.m_uid)) return "That ward isn't ready yet: try again in a moment.";
            if (!Access.IsWard(to) || !Registry.ContainsKey(to.m_uid)) return "There is no ward zone there to join.";
            if (!IsOwner(peer, ward)) return "Only the ward's owner can join it to a ward zone.";
            var zone = ZoneIdOf(to.m_uid);
            if (ward == to || (zone.Length > 0 && ZoneIdOf(ward.m_uid) == zone)) return "That ward is already in this ward zone.";
            if (ZoneIdOf(ward.m_uid).Length > 0) return "That ward is already joined to a ward zone.";
            if (!ValheimMMO.Guilds.GuildServer.Active) return "The server is still starting: try again in a moment.";
            var members = zone.Length > 0 ? ZoneWards(zone) : new List<ZDO> { to };
            var side = SideOf(ward);
            if (members.Any(w => SideOf(w) != side)) return "Only wards of your own guild (without a guild: your own wards) can be joined.";
            if (!members.Any(w => Access.SquaresFlush(w.GetPosition(), ward.GetPosition()))) return "The ward must stand edge to edge with a ward of that zone.";
            if (OverlappingWard(ward.GetPosition(), ward.m_uid) != null) return "Wards can't overlap: this one's square reaches into another ward.";
            return null;
        }

        /// <summary>
        /// A target outside any zone gets a new one first. The target's settings are then pushed to
        /// the joining ward, so the joiner takes the zone's rules, and the keys are written at
        /// once.
        /// </summary>
        private static void WardJoin(long peer, string me, ZPackage pkg) {
            var ward = ZdoArg(pkg);
            var to = ZdoArg(pkg);
            var problem = JoinProblem(peer, ward, to);
            if (problem != null) {
                Plugin.Log.LogInfo($"Territory: {me} may not join a ward to a ward zone: {problem}");
                Tell(peer, problem);
                return;
            }
            var zone = ZoneIdOf(to.m_uid);
            if (zone.Length == 0) {
                zone = NewZoneId();
                ZoneOfWard[to.m_uid] = zone;
            }
            ZoneOfWard[ward.m_uid] = zone;
            int count = SyncZone(zone, to);
            WriteZoneKeys();
            // The reply names the zone as the sender's own when the sender's account owns the
            // target.
            var whose = IsOwner(peer, to) ? "your" : (OwnerOf(to) ?? "that") + "'s";
            Plugin.Log.LogInfo($"Territory: {me} joined the ward at {ward.GetPosition().x:0},{ward.GetPosition().z:0} to ward zone {zone} ({count} wards)");
            Tell(peer, "Your ward joined " + whose + " ward zone: it shares the zone's rules and switches on and off with it.");
        }

        /// <summary>A ward's zone, side and settings, for inspection.</summary>
        public static object ZoneState(ZDO ward) {
            var zone = ZoneIdOf(ward.m_uid);
            var wards = zone.Length > 0 ? ZoneWards(zone) : new List<ZDO> { ward };
            var rules = WardRules.Of(ward);
            return new {
                Zone = zone,
                Key = Access.ZoneOf(ward),
                Side = SideOf(ward),
                Wards = wards.Select(w => w.m_uid.ToString()).ToArray(),
                Enabled = ward.GetBool(ZDOVars.s_enabled, false),
                Everyone = Access.Describe(rules.Everyone),
                Guild = Access.Describe(rules.Guild),
                Party = Access.Describe(rules.Party),
                NoPvp = rules.NoPvp,
                Settings = SettingsOf(ward)
            };
        }

        /// <summary>Tests: TestPlace, switched on.</summary>
        public static ZDO TestPlaceOn(string creatorName, Vector3 pos) {
            var zdo = TestPlace(creatorName, pos);
            zdo.Set(ZDOVars.s_enabled, true);
            return zdo;
        }
    }
}
