using System;
using System.Collections.Generic;
using System.Linq;
using ValheimMMO.Party;
using ValheimMMO.Server;
using UnityEngine;

namespace ValheimMMO.Territory
{
    /// <summary>Server-side memory of who is together, keyed by character name: rosters, roles, raid
    /// membership, leadership, loot rules and soft reserves, as each member reports them.</summary>
    public static class PartyRegistry
    {
        public const string RosterRpc = "ValheimMMO_PartyRoster";
        private static ZRoutedRpc _registeredOn;
        private static float _nextSend;
        private static string _lastSent = "";
        private static readonly Dictionary<string, HashSet<string>> Rosters = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, PartyRole> Roles = new Dictionary<string, PartyRole>(StringComparer.OrdinalIgnoreCase);
        // Raid membership and leadership per member, sent in the same roster package — no extra RPC.
        private static readonly Dictionary<string, bool> Raids = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> Leaders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Each member's stated loot rule and chosen leader.
        private static readonly Dictionary<string, KeyValuePair<LootMode, string>> LootRules = new Dictionary<string, KeyValuePair<LootMode, string>>(StringComparer.OrdinalIgnoreCase);
        // Who has soft reserve switched on, as each member reported it.
        private static readonly HashSet<string> SoftReservesOn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The reserves a leader reported for each member, already resolved to prefab names on the sender's
        // side, where the item catalog is loaded.
        private static readonly Dictionary<string, Dictionary<string, HashSet<string>>> Reserves = new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);
        private const int MaxReservedPrefabs = 80;

        /// <summary>Keep the roster current for everyone sharing this shard. Called from the status
        /// loop; the key tells when there is nothing new to say, and the timeout re-announces it anyway.</summary>
        public static void Tick()
        {
            // New ZNet lives in a fresh server on every load, so the registration cannot be once-per-type.
            if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; _lastSent = ""; return; }
            // Compared by reference, so a new RPC instance after a reload gets the handlers again.
            if (_registeredOn != ZRoutedRpc.instance)
            {
                _registeredOn = ZRoutedRpc.instance;
                if (ZNet.instance.IsServer())
                {
                    _registeredOn.Register<ZPackage>(RosterRpc, RPC_Roster);
                    Quests.SharedQuestDrops.RegisterServer(_registeredOn);
                }
            }
            // Only clients with a spawned player report; the server just receives.
            if (ZNet.instance.IsServer() || Player.m_localPlayer == null) return;

            // Names are sorted so that a change in member order alone does not alter the key.
            // Simulated members are never sent.
            var names = string.Join("|", PartyManager.Members.Where(m => !m.Simulated).Select(m => m.Name).OrderBy(n => n).ToArray());
            int role = (int)PartyManager.MyRole;
            bool raid = PartyManager.IsRaid && PartyManager.InParty;
            bool leader = PartyManager.InParty && PartyManager.IsLeader;
            int mode = (int)PartyManager.Mode;
            // The name of the member whose peer is the leader, or empty when none matches.
            string chosen = PartyManager.Members.FirstOrDefault(m => !m.Simulated && m.PeerId == PartyManager.LeaderPeer)?.Name ?? "";
            bool softw = Loot.SoftReserve.Active;
            int ver = Loot.SoftReserve.Version;
            // The key bundles every sent field, so any change re-sends at once. The reserve
            // version is part of it so that editing reserves also triggers a send. Example:
            // "Ann|Bo#2#TrueFalse#1#Ann#True#4".
            var key = names + "#" + role + "#" + raid + leader + "#" + mode + "#" + chosen + "#" + softw + "#" + ver;
            // A roster is sent when the key changed or once 30 seconds have passed since the last
            // send, so an unchanged roster is still re-announced.
            if (key == _lastSent && Time.time < _nextSend) return;
            _lastSent = key;
            _nextSend = Time.time + 30f;
            var pkg = new ZPackage();
            pkg.Write(names);
            pkg.Write(role); pkg.Write(raid); pkg.Write(leader); pkg.Write(mode); pkg.Write(chosen); pkg.Write(softw);
            // Anyone who is not an active soft-reserving leader writes a count of 0, which makes
            // the server drop their stored reserves.
            WriteReserves(pkg, leader && softw);
            ZRoutedRpc.instance.InvokeRoutedRPC(RosterRpc, pkg);
        }

        private static void RPC_Roster(long sender, ZPackage pkg)
        {
            // Trust the account THIS shard knows that peer to be on, not a name the peer self-reported —
            // a crafted roster under another name would otherwise let you drag a rival into your own party.
            var me = CharacterServer.CharacterOf(sender);
            if (me == null) return;
            // GM peers are refused before anything is stored.
            if (CharacterServer.IsGmPeer(sender)) { GmServer.Refused("party", me, "roster"); return; }
            var raw = pkg.ReadString();
            // An oversize roster is rejected before any state changes.
            if (raw.Length > 2000) return;
            // Replaces the sender's roster wholesale. Empty segments are dropped.
            Rosters[me] = new HashSet<string>(raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
            // A package that ends after the roster records role 0, which Report turns into None.
            int role = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
            Report(me, role, CharacterServer.ByName(me)?.ClassId);
            // Raid and leader are read only as a pair; a package too short for both clears both.
            if (pkg.GetPos() + 2 <= pkg.Size()) { Raids[me] = pkg.ReadBool(); Leaders[me] = pkg.ReadBool(); }
            else { Raids.Remove(me); Leaders.Remove(me); }
            // Optional trailing fields — a peer on an older build leaves them unread, and every reader has to
            // keep working for it, so each is guarded by the package's own remaining length.
            if (pkg.GetPos() < pkg.Size())
            {
                int lootMode = pkg.ReadInt();
                string chosen = pkg.ReadString();
                // An out-of-range mode or an overlong name keeps the previous rule. The string is
                // still read, so the fields after it stay aligned.
                if (lootMode >= 0 && lootMode <= 3 && chosen.Length <= 64) LootRules[me] = new KeyValuePair<LootMode, string>((LootMode)lootMode, chosen);
                if (pkg.GetPos() < pkg.Size()) { if (pkg.ReadBool()) SoftReservesOn.Add(me); else SoftReservesOn.Remove(me); }
                if (pkg.GetPos() < pkg.Size()) ReadReserves(me, pkg);
            }
        }

        /// <summary>Only the leader wants resolving; everyone else just says their own preference.</summary>
        private static void WriteReserves(ZPackage pkg, bool send)
        {
            var reserves = send ? PartyManager.Members.Where(m => !m.Simulated
                && Loot.SoftReserve.Reserves.TryGetValue(m.Key, out var r) && r.Count > 0).ToList() : new List<Party.PartyMember>();
            pkg.Write(reserves.Count);
            foreach (var member in reserves)
            {
                // The cap matches MaxReservedPrefabs. The reader rejects any count above it, so
                // exceeding it here would lose the whole reserve block.
                var prefabs = Loot.SoftReserve.Reserves[member.Key].SelectMany(Resolve).Distinct().Take(MaxReservedPrefabs).ToList();
                pkg.Write(member.Name ?? ""); pkg.Write(prefabs.Count);
                foreach (var p in prefabs) pkg.Write(p);
            }
        }

        /// <summary>Resolved where the reserve names do, cached: it walks the whole item catalog.</summary>
        private static readonly Dictionary<string, List<string>> ResolvedCache = new Dictionary<string, List<string>>();
        private static List<string> Resolve(string reserve)
        {
            if (ResolvedCache.TryGetValue(reserve ?? "", out var cached)) return cached;
            var list = new List<string>();
            if (ObjectDB.instance != null)
            {
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null) continue;
                    if (Loot.SoftReserve.MatchesPrefab(reserve, prefab.name) || Loot.SoftReserve.Matches(reserve, drop.m_itemData)) list.Add(prefab.name);
                    // At most 40 prefabs per reserve name. The list is cached and shared, so
                    // callers must not change it.
                    if (list.Count >= 40) break;
                }
            }
            ResolvedCache[reserve ?? ""] = list;
            return list;
        }

        private static void ReadReserves(string me, ZPackage pkg)
        {
            int members = pkg.ReadInt();
            if (members < 0 || members > 30) return;
            var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < members; i++)
            {
                var name = pkg.ReadString(); int n = pkg.ReadInt();
                // A bad count stops reading without touching Reserves, so the previously stored
                // map for this sender stays in place.
                if (n < 0 || n > MaxReservedPrefabs) return;
                var set = new HashSet<string>(System.StringComparer.Ordinal);
                for (int k = 0; k < n; k++) set.Add(pkg.ReadString());
                // An invalid name is skipped only after its prefabs are read, so the next entry
                // starts at the right position.
                if (name.Length > 0 && name.Length <= 64) map[name] = set;
            }
            // A zero count clears this sender's reserves rather than storing an empty map.
            if (members == 0) Reserves.Remove(me); else Reserves[me] = map;
        }
        /// <summary>The reserves a leader reported, limited to the leader and their mutual party members;
        /// null unless the leader reported some and has soft reserve on.</summary>
        public static Dictionary<string, HashSet<string>> ReservesOf(string leader)
        {
            // Null both when no reserves were stored and when the leader's switch is off, even if
            // a map exists.
            if (string.IsNullOrEmpty(leader) || !Reserves.TryGetValue(leader, out var all) || !SoftReservesOn.Contains(leader)) return null;
            // Names the leader listed who are not mutual members are dropped from the answer.
            return all.Where(kv => string.Equals(kv.Key, leader, StringComparison.OrdinalIgnoreCase) || SameParty(kv.Key, leader)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>In-process seam for tests: a reserve map under a leader, as if that leader had reported.</summary>
        public static void SetReservesForTest(string leader, Dictionary<string, HashSet<string>> map)
        {
            // Removing a map leaves the soft-reserve switch as it was.
            if (map == null) Reserves.Remove(leader);
            else { Reserves[leader] = new Dictionary<string, HashSet<string>>(map, System.StringComparer.OrdinalIgnoreCase); SoftReservesOn.Add(leader); }
        }

        /// <summary>The party's loot rule by majority of the members' reports (ties go to the lower mode), and
        /// the leader most of those members named; NeedGreed when nobody reported a rule.</summary>
        public static LootMode ModeOf(string name, out string leader)
        {
            leader = null; var group = new List<string> { name };
            // The group is the asker plus everyone in their roster who also lists them back.
            group.AddRange(RosterOf(name).Where(m => !string.Equals(m, name, StringComparison.OrdinalIgnoreCase) && SameParty(name, m)));
            var rules = group.Where(m => m != null && LootRules.ContainsKey(m)).Select(m => LootRules[m]).ToList();
            if (rules.Count == 0) return LootMode.NeedGreed;
            // Most reports wins and ties go to the lower mode. Example: modes 2,2,1 give 2; modes
            // 1,2 give 1.
            var mode = rules.GroupBy(r => r.Key).OrderByDescending(g => g.Count()).ThenBy(g => (int)g.Key).First().Key;
            // Only votes from members reporting the winning mode count, and the named leader must
            // belong to the group.
            var chosen = rules.Where(r => r.Key == mode && r.Value.Length > 0 && group.Contains(r.Value, System.StringComparer.OrdinalIgnoreCase))
                .GroupBy(r => r.Value, System.StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase).Select(g => g.Key).FirstOrDefault();
            leader = chosen;
            return mode;
        }
        /// <summary>Whether the party's RESERVE policy is on — the leader's alone, never per member.</summary>
        public static bool SoftReservesActive(string name, string leader) =>
            !string.IsNullOrEmpty(leader) && SoftReservesOn.Contains(leader) && (string.Equals(name, leader, StringComparison.OrdinalIgnoreCase) || SameParty(name, leader));

        /// <summary>In-process seams for tests: a member's soft reserve switch, loot rule and chosen leader.</summary>
        public static void SetSoftReservesForTest(string name, bool on) { if (on) SoftReservesOn.Add(name); else SoftReservesOn.Remove(name); }
        public static void SetLootRulesForTest(string name, LootMode? mode, string leader)
        {
            if (mode == null) LootRules.Remove(name);
            else LootRules[name] = new KeyValuePair<LootMode, string>(mode.Value, leader ?? "");
        }

        /// <summary>Whether two accounts are in a raid together — both on the same raid.</summary>
        public static bool SameRaid(string a, string b) => SameParty(a, b) && Raids.TryGetValue(a, out var ra) && ra && Raids.TryGetValue(b, out var rb) && rb;

        /// <summary>Whether this account currently leads its party.</summary>
        public static bool LeadsGroup(string name) => name != null && Leaders.TryGetValue(name, out var l) && l;

        /// <summary>Record a roster member's class-role as they reported it, validated against what their own
        /// class is allowed — a peer cannot vote itself a role the class cannot have.</summary>
        public static PartyRole Report(string name, int role, string cls)
        {
            // Only roles 1 to 3 are accepted and anything else becomes None. A null class skips
            // the class check.
            var r = role > 0 && role <= 3 && (cls == null || PartyRoles.Can(cls, (PartyRole)role)) ? (PartyRole)role : PartyRole.None;
            Roles[name] = r;
            return r;
        }

        public static PartyRole RoleOf(string name) => name != null && Roles.TryGetValue(name, out var r) ? r : PartyRole.None;

        /// <summary>In-process seam for tests: a roster under a name, as if that member had reported it.</summary>
        public static void SetRosterForTest(string name, IEnumerable<string> members)
        {
            if (members == null) Rosters.Remove(name);
            else Rosters[name] = new HashSet<string>(members, StringComparer.OrdinalIgnoreCase);
        }

        public static void SetRoleForTest(string name, PartyRole role) => Roles[name] = role;

        /// <summary>Mutual membership — each must list the other in its roster.</summary>
        public static bool SameParty(string a, string b) =>
            a != null && b != null && Rosters.TryGetValue(a, out var ra) && ra.Contains(b) && Rosters.TryGetValue(b, out var rb) && rb.Contains(a);

        public static IEnumerable<string> RosterOf(string name) =>
            name != null && Rosters.TryGetValue(name, out var r) ? r : Enumerable.Empty<string>();
    }
}
