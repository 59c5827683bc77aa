using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using ValheimMMO.Battlegrounds;
using ValheimMMO.Core;
using ValheimMMO.Guilds;
using ValheimMMO.Server;
using ValheimMMO.Territory;

namespace ValheimMMO.Map
{
    /// <summary>The overlays on the map: the wanderer's PARTY and GUILD, and the wanderer's own
    /// WARDS, PORTALS, SHIPS and CARTS.
    ///
    /// PARTY / GUILD — party and guild membership is known on the server, so the server sends
    /// exactly those members who are online as map pins, to each recipient on their own.
    ///
    /// OWN WARDS / PORTALS / SHIPS / CARTS — each player is sent only their own, so nobody
    /// learns where somebody else's land, portals or vehicles are.</summary>
    public static class MapOverlayServer
    {
        /// <summary>
        /// Clients register handlers under these exact names, so renaming either one breaks the
        /// protocol.
        /// </summary>
        public const string AlliesRpc = "ValheimMMO_MapAllies";
        public const string OwnedRpc = "ValheimMMO_MapOwned";

        /// <summary>Ally pins in one message at most; past the cap the guild's closest members
        /// are kept.</summary>
        public const int MaxAllies = 40;

        /// <summary>Seconds between ally pin updates.</summary>
        public const float AllyEvery = 2f;

        /// <summary>Seconds between own-pin updates; an unchanged set is not sent at all.</summary>
        public const float OwnedEvery = 5f;

        /// <summary>Bucketing the allies' positions so a pure change of position (one metre
        /// walked) is recognised as "unchanged".</summary>
        private const float MoveCell = 4f;

        /// <summary>
        /// Party and Guild are bit flags that get ORed together, so a member of both carries 3.
        /// </summary>
        public const byte Party = 1;
        public const byte Guild = 2;
        /// <summary>
        /// Kind values go over the wire as bytes and must match what clients expect.
        /// </summary>
        public const byte KindWard = 0;
        public const byte KindPortal = 1;
        public const byte KindShip = 2;
        public const byte KindCart = 3;

        /// <summary>Server settings, bound in Bind.</summary>
        public static ConfigEntry<bool> GuildMembers;
        public static ConfigEntry<bool> AlliesOn;
        public static ConfigEntry<bool> OwnedOn;

        /// <summary>
        /// Last owned-pin signature sent to each peer. An empty string means a packet with zero
        /// pins was sent.
        /// </summary>
        private static readonly Dictionary<long, string> LastOwned = new Dictionary<long, string>();

        /// <summary>Peers online right now; the same list every tick's passes read instead
        /// of rebuilding its own (the pool keeps the records between ticks).</summary>
        private static readonly List<Online> OnlineBuf = new List<Online>();
        /// <summary>
        /// Records are reused across calls to OnlineNow, so an Online kept from an earlier call
        /// gets overwritten.
        /// </summary>
        private static readonly List<Online> OnlinePool = new List<Online>();
        /// <summary>
        /// Refilled by OnlineNow and read by Forget, so Forget is only correct after OnlineNow has
        /// run.
        /// </summary>
        private static readonly HashSet<long> OnlinePeers = new HashSet<long>();

        /// <summary>Reused by Forget to find dead peers.</summary>
        private static readonly List<long> GoneBuf = new List<long>();

        /// <summary>FillCore's working memory, reused between calls (it runs per recipient per tick).
        /// Names are compared case-insensitively.</summary>
        private static readonly Dictionary<string, Ally> FillMap = new Dictionary<string, Ally>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> FillGuild = new List<string>();
        /// <summary>
        /// Pins are sorted by name so that Same can compare the new list with the last one index by
        /// index.
        /// </summary>
        private static readonly Comparison<Ally> ByName = (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);

        /// <summary>SendAllies' per-tick inputs, reused.</summary>
        private static readonly Dictionary<string, Online> ByNameBuf = new Dictionary<string, Online>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> PartyBuf = new List<string>();
        private static readonly List<string> GuildBuf = new List<string>();
        private static readonly List<Ally> AllyBuf = new List<Ally>();
        /// <summary>
        /// Ally objects are reused for every recipient, so AllyBuf is valid only until the next
        /// FillCore. AllySig copies the values, which keeps the comparison correct.
        /// </summary>
        private static readonly List<Ally> AllyPool = new List<Ally>();
        private static readonly Dictionary<long, AllySig> AllySigs = new Dictionary<long, AllySig>();

        /// <summary>Cached once, so no delegate is allocated per recipient per tick.</summary>
        private static readonly Func<string, Vector3?> PositionOfName = n => !ByNameBuf.TryGetValue(n, out Online o) || o.Gm ? (Vector3?)null : o.Pos;
        private static readonly Func<string, string, bool> SameBattleFn = SameBattle;
        private static readonly Dictionary<string, List<ZDO>> VehiclesByOwner =
            new Dictionary<string, List<ZDO>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared empty list that OwnedOf only reads; it must never be added to.
        /// </summary>
        private static readonly List<ZDO> NoVehicles = new List<ZDO>();

        /// <summary>
        /// Keyed by account with the default comparer, unlike VehiclesByOwner, which ignores case.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<ZDOID, bool>>> BuiltBuf = new Dictionary<string, List<KeyValuePair<ZDOID, bool>>>();

        /// <summary>The last ally list sent to each PEER.</summary>
        private sealed class AllySig { public int N; public string[] Names = new string[0]; public byte[] Flags = new byte[0]; public int[] Cx = new int[0], Cz = new int[0]; }

        /// <summary>One listed player on the map: party or guild, and where.</summary>
        public class Ally
        {
            public string Name;
            /// <summary>Party and Guild as bits: a player in both lists carries both.</summary>
            public byte Flags;
            public int X, Z;
            /// <summary>Which lists carry it: "party", "guild" or "party+guild".</summary>
            public string Mode => (Flags & Party) != 0 ? ((Flags & Guild) != 0 ? "party+guild" : "party") : (Flags & Guild) != 0 ? "guild" : "";
            /// <summary>The 4 m row its pin is plotted in: a move within it sends nothing new.</summary>
            public int PlotZ => Mathf.FloorToInt(Z / MoveCell);
            /// <summary>Where it stands, z in whole metres, as sent.</summary>
            public int HomeZ => Z;
        }

        /// <summary>One of the wanderer's own pins on the maps.</summary>
        public class Owned
        {
            public byte Kind;
            public string Label;
            public int X, Z;
        }

        /// <summary>The allies of one player as a fresh list.</summary>
        public static List<Ally> AlliesOf(string me, IList<string> partyNames, IList<string> guildNames, Func<string, Vector3?> positionOf, Func<string, string, bool> sameBattle)
        {
            var list = new List<Ally>();
            FillCore(me, partyNames, guildNames, positionOf, sameBattle, list, null);
            return list;
        }

        /// <summary>Clears and refills `into` — the send path reuses and pools its lists;
        /// AlliesOf is the allocating wrapper.</summary>
        private static void FillCore(string me, IList<string> partyNames, IList<string> guildNames,
            Func<string, Vector3?> positionOf, Func<string, string, bool> sameBattle, List<Ally> into, List<Ally> pool)
        {
            // FillMap and FillGuild are static, so FillCore must not run reentrantly.
            into.Clear();
            FillMap.Clear();
            Vector3? mine = positionOf(me);
            // Counts the pooled Ally objects handed out in this call. The pool only grows.
            int _poolUsed = 0;
            void Add(string n, byte flag)
            {
                if (string.Equals(n, me, StringComparison.OrdinalIgnoreCase)) return;
                // A name that appears in both lists keeps its first position and gains the second
                // flag. A name rejected earlier is not in the map, so it is checked again.
                if (FillMap.TryGetValue(n, out Ally existing)) { existing.Flags |= flag; return; }
                Vector3? p = positionOf(n);
                if (!p.HasValue || !sameBattle(me, n)) return;
                Ally a;
                if (pool != null)
                {
                    if (_poolUsed < pool.Count) a = pool[_poolUsed]; else pool.Add(a = new Ally());
                    _poolUsed++;
                }
                else a = new Ally();
                a.Name = n; a.Flags = flag; a.X = Mathf.RoundToInt(p.Value.x); a.Z = Mathf.RoundToInt(p.Value.z);
                FillMap[n] = a;
            }
            foreach (string m in partyNames) Add(m, Party);
            // The guild is sorted by distance only when it would overflow the cap
            if (guildNames.Count > 0)
            {
                FillGuild.Clear();
                for (int i = 0; i < guildNames.Count; i++) FillGuild.Add(guildNames[i]);
                // After the party pass, FillMap.Count is the number of accepted party members. For
                // example, 10 party plus 35 guild is 45, which exceeds 40, so the guild is sorted
                // nearest first.
                if (FillMap.Count + FillGuild.Count > MaxAllies)
                {
                    // Without the recipient's own position, distances are measured from the world
                    // origin.
                    Vector3 m = mine ?? Vector3.zero;
                    FillGuild.Sort((x, y) => Dist2(x, m, positionOf).CompareTo(Dist2(y, m, positionOf)));
                }
                for (int i = 0; i < FillGuild.Count; i++)
                {
                    string n = FillGuild[i];
                    // Once the cap is reached, only names already present (party members who are
                    // also in the guild) still get the Guild flag.
                    if (FillMap.Count >= MaxAllies && !FillMap.ContainsKey(n)) continue;
                    Add(n, Guild);
                }
            }
            foreach (Ally a in FillMap.Values) into.Add(a);
            into.Sort(ByName);
            // Only the party pass can push the count past the cap. The trim then keeps the first
            // 40 by name.
            if (into.Count > MaxAllies) into.RemoveRange(MaxAllies, into.Count - MaxAllies);
        }

        private static float Dist2(string n, Vector3 mine, Func<string, Vector3?> positionOf)
        {
            // A member with no position measures 0 and sorts first, but Add then skips it, so it
            // takes no slot.
            Vector3 p = positionOf(n) ?? mine; float dx = p.x - mine.x, dz = p.z - mine.z;
            return dx * dx + dz * dz;
        }

        /// <summary>True when neither player is in a battle, or both are on the same team of
        /// the same battle.</summary>
        internal static bool SameBattle(string a, string b)
        {
            BgServer.Match ma = BgServer.MatchOf(a);
            BgServer.Match mb = BgServer.MatchOf(b);
            if (ma == null && mb == null) return true;
            // Both players must sit in the very same match object and have equal team values.
            return ma != null && ReferenceEquals(ma, mb) &&
                   ma.Players[a].Team == ma.Players[b].Team;
        }

        private static bool Same(AllySig sig, List<Ally> allies)
        {
            // Positions are compared in 4 m cells. For example, X = 3 falls in cell 0, X = 4 in
            // cell 1 and X = -1 in cell -1, so 3 m of walking may resend or not depending on where
            // a cell edge falls.
            if (sig.N != allies.Count) return false;
            for (int i = 0; i < allies.Count; i++)
            {
                Ally a = allies[i];
                if (sig.Names[i] != a.Name || sig.Flags[i] != a.Flags ||
                    sig.Cx[i] != Mathf.FloorToInt(a.X / MoveCell) || sig.Cz[i] != Mathf.FloorToInt(a.Z / MoveCell))
                    return false;
            }
            return true;
        }

        private static void Remember(AllySig sig, List<Ally> allies)
        {
            int n = allies.Count;
            // The arrays only grow. Entries past N are stale and only N is compared.
            if (sig.Names.Length < n) { sig.Names = new string[n]; sig.Flags = new byte[n]; sig.Cx = new int[n]; sig.Cz = new int[n]; }
            for (int i = 0; i < n; i++)
            {
                Ally a = allies[i];
                sig.Names[i] = a.Name; sig.Flags[i] = a.Flags;
                sig.Cx[i] = Mathf.FloorToInt(a.X / MoveCell); sig.Cz[i] = Mathf.FloorToInt(a.Z / MoveCell);
            }
            sig.N = n;
        }

        /// <summary>Party/guild pins to everyone online now, if changed since the last time they
        /// were sent: Gm players get none, nobody gets their own.</summary>
        private static void SendAllies()
        {
            List<Online> online = OnlineNow();
            // drop the signatures of peers that went offline
            Forget(AllySigs);
            // Forget runs before this return, so signatures are dropped even when nobody is
            // online.
            if (online.Count == 0) return;
            ByNameBuf.Clear();
            // If two peers share a name, the later one wins.
            foreach (Online o in online) ByNameBuf[o.Name] = o;
            for (int i = 0; i < online.Count; i++)
            {
                Online recipient = online[i];
                AllyBuf.Clear();
                // Gm recipients and a disabled toggle leave AllyBuf empty. The signature check
                // still runs, so one empty packet clears the pins a client already has.
                if (!recipient.Gm)
                {
                    // A null entry (before Bind) counts as on.
                    if (AlliesOn == null || AlliesOn.Value)
                    {
                        PartyBuf.Clear();
                        // the roster, filtered to those still in the same party
                        foreach (string m in PartyRegistry.RosterOf(recipient.Name))
                            if (PartyRegistry.SameParty(recipient.Name, m)) PartyBuf.Add(m);
                        GuildBuf.Clear();
                        ValheimMMO.Guilds.Guild g = GuildServer.GuildOf(recipient.Name);
                        if (g != null && (GuildMembers == null || GuildMembers.Value))
                        {
                            for (int m = 0; m < g.Members.Count; m++)
                                // inside dungeons and similar, guild members are not shown
                                if (ByNameBuf.TryGetValue(g.Members[m].Name, out Online o) && !InInterior(o.Pos)) GuildBuf.Add(g.Members[m].Name);
                        }
                        if (PartyBuf.Count > 0 || GuildBuf.Count > 0)
                            FillCore(recipient.Name, PartyBuf, GuildBuf, PositionOfName, SameBattleFn, AllyBuf, AllyPool);
                    }
                }
                // A peer with no signature yet always gets a packet, even an empty one.
                bool had = AllySigs.TryGetValue(recipient.Peer, out AllySig sig);
                if (had && Same(sig, AllyBuf)) continue;
                if (!had) AllySigs[recipient.Peer] = sig = new AllySig();
                Remember(sig, AllyBuf);
                var pkg = new ZPackage();
                pkg.Write(AllyBuf.Count);
                // Wire order is the count, then name, flags, X and Z for each ally. The client
                // must read the same order.
                for (int a = 0; a < AllyBuf.Count; a++) { pkg.Write(AllyBuf[a].Name); pkg.Write(AllyBuf[a].Flags); pkg.Write(AllyBuf[a].X); pkg.Write(AllyBuf[a].Z); }
                ZRoutedRpc.instance.InvokeRoutedRPC(recipient.Peer, AlliesRpc, pkg);
                AlliesSent++;
            }
        }

        /// <summary>The wanderer's own owned things as map pins — wards, portals, ships and carts.
        /// `built` maps an account to its ward (true) and portal (false) ids.</summary>
        public static List<Owned> OwnedOf(string me, string account,
            Dictionary<string, List<KeyValuePair<ZDOID, bool>>> built, List<ZDO> vehicles)
        {
            var list = new List<Owned>();
            // A null account skips wards and portals; vehicles are still listed.
            if (account != null && built.TryGetValue(account, out List<KeyValuePair<ZDOID, bool>> b))
                foreach (KeyValuePair<ZDOID, bool> w in b)
                {
                    ZDO z = ZDOMan.instance.GetZDO(w.Key);
                    if (z == null) continue; // just picked up or torn down
                    Vector3 pos = z.GetPosition();
                    string label = w.Value
                        ? (z.GetBool(ZDOVars.s_enabled, false) ? "Ward" : "Ward (off)")
                        : (z.GetString(ZDOVars.s_tag, "").Length > 0 ? "Portal: " + z.GetString(ZDOVars.s_tag, "") : "Portal");
                    list.Add(new Owned { Kind = w.Value ? KindWard : KindPortal, Label = label, X = Mathf.RoundToInt(pos.x), Z = Mathf.RoundToInt(pos.z) });
                }
            foreach (ZDO v in vehicles)
            {
                if (VehicleAccess.IsRaceBoat(v)) continue; // the race boat is nobody's to map
                VehicleAccessServer.Rec rec = VehicleAccessServer.Know(v);
                // The owner is compared with the character name ignoring case, matching the
                // VehiclesByOwner grouping.
                if (!string.Equals(rec.Owner, me, StringComparison.OrdinalIgnoreCase)) continue;
                Vector3 pos = v.GetPosition();
                VehicleKind kind = VehicleAccess.KindOf(v);
                list.Add(new Owned
                {
                    Kind = kind == VehicleKind.Ship ? KindShip : KindCart,
                    X = Mathf.RoundToInt(pos.x), Z = Mathf.RoundToInt(pos.z),
                    Label = VehicleAccess.NameOf(v) + " - " + VehicleAccess.Label(rec.Mode)
                });
            }
            return list;
        }

        /// <summary>A peer's owned-pin packet — sent only when the set (or a pin) changed.</summary>
        private static void SendOwned()
        {
            List<Online> online = OnlineNow();
            // drop the signatures of peers that went offline
            Forget(LastOwned);
            if (online.Count == 0) return;

            // Built wards and portals by account: one pass instead of one per peer.
            // The lists are reused (cleared, never reallocated).
            foreach (List<KeyValuePair<ZDOID, bool>> l in BuiltBuf.Values) l.Clear();
            // Wards come first, then portals. The bool in each entry records which kind the id is.
            foreach (bool ward in new[] { true, false })
                foreach (KeyValuePair<ZDOID, string> row in TerritoryServer.BuiltAccounts(ward))
                    if (!string.IsNullOrEmpty(row.Value))
                    {
                        if (!BuiltBuf.TryGetValue(row.Value, out List<KeyValuePair<ZDOID, bool>> l))
                            BuiltBuf[row.Value] = l = new List<KeyValuePair<ZDOID, bool>>();
                        l.Add(new KeyValuePair<ZDOID, bool>(row.Key, ward));
                    }
            // Vehicles by owner: one pass over all vehicles instead of one per peer
            foreach (List<ZDO> l in VehiclesByOwner.Values) l.Clear();
            foreach (ZDO v in VehicleAccessServer.All())
            {
                if (VehicleAccess.IsRaceBoat(v)) continue;
                string owner = VehicleAccessServer.Know(v).Owner;
                if (owner == null) continue;
                if (!VehiclesByOwner.TryGetValue(owner, out List<ZDO> l))
                    VehiclesByOwner[owner] = l = new List<ZDO>();
                l.Add(v);
            }

            for (int i = 0; i < online.Count; i++)
            {
                Online recipient = online[i];
                if (recipient.Gm) continue; // not in their world — no map, no privacy-leaking pins
                // A character without a record has no account, so it gets no wards or portals.
                string account = CharacterServer.ByName(recipient.Name)?.Account;
                bool hasBuilt = account != null && BuiltBuf.TryGetValue(account,
                    out List<KeyValuePair<ZDOID, bool>> bb) && bb.Count > 0;
                bool hasVehicles = VehiclesByOwner.TryGetValue(recipient.Name, out List<ZDO> vv) && vv.Count > 0;
                string sig;
                List<Owned> pins = null;
                // && binds before ||: either the toggle is explicitly off, or there is nothing to
                // show. Both cases produce the empty signature.
                if (OwnedOn != null && !OwnedOn.Value || !hasBuilt && !hasVehicles)
                    sig = ""; // clears any earlier pins
                else
                {
                    pins = OwnedOf(recipient.Name, account, BuiltBuf, hasVehicles ? vv : NoVehicles); // halved coordinates: small motion doesn't change the signature
                    // Integer division truncates toward zero, so X = 100 and X = 101 both give 50.
                    // X = -1 and X = 1 both give 0. Labels are part of the signature, so switching
                    // a ward on or off or renaming something resends.
                    sig = string.Join("|", pins.Select(o => $"{o.Kind}:{o.Label}:{o.X / 2}:{o.Z / 2}"));
                }
                // A peer not yet in LastOwned always gets a packet, even with zero pins.
                if (LastOwned.TryGetValue(recipient.Peer, out string last) && last == sig) continue;
                LastOwned[recipient.Peer] = sig;
                var pkg = new ZPackage();
                pkg.Write(pins != null ? pins.Count : 0);
                if (pins != null)
                    foreach (Owned o in pins) { pkg.Write(o.Kind); pkg.Write(o.Label); pkg.Write(o.X); pkg.Write(o.Z); }
                ZRoutedRpc.instance.InvokeRoutedRPC(recipient.Peer, OwnedRpc, pkg);
                OwnedSent++;
            }
        }

        /// <summary>A player online right now: peer, character name, position and GM state.</summary>
        internal class Online { public long Peer; public string Name; public Vector3 Pos; public bool Gm; }

        /// <summary>The ready peers with a character, gathered into a reused list that is only
        /// valid until the next call.</summary>
        internal static List<Online> OnlineNow()
        {
            OnlineBuf.Clear();
            OnlinePeers.Clear();
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
            {
                // Peers still connecting or without a spawned character are left out.
                if (!p.IsReady() || p.m_characterID.IsNone()) continue;
                string name = CharacterServer.CharacterOf(p.m_uid);
                ZDO z = ZDOMan.instance.GetZDO(p.m_characterID);
                if (name == null || z == null) continue;
                Online o;
                // Reuses the pool slot at the current count and appends only past the pool's end.
                if (OnlineBuf.Count < OnlinePool.Count) o = OnlinePool[OnlineBuf.Count];
                else OnlinePool.Add(o = new Online());
                o.Peer = p.m_uid; o.Name = name; o.Pos = z.GetPosition();
                o.Gm = CharacterServer.IsGmPeer(p.m_uid);
                OnlineBuf.Add(o);
                OnlinePeers.Add(p.m_uid);
            }
            return OnlineBuf;
        }

        /// <summary>Drops signatures of peers who are no longer online. Works on any map.</summary>
        private static void Forget<T>(Dictionary<long, T> last)
        {
            if (last.Count == 0) return;
            GoneBuf.Clear();
            // Dead peers are collected first because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (long peer in last.Keys)
                if (!OnlinePeers.Contains(peer)) GoneBuf.Add(peer);
            for (int i = 0; i < GoneBuf.Count; i++) last.Remove(GoneBuf[i]);
        }

        /// <summary>
        /// Runs only on a dedicated server with routed RPC and CharacterServer up.
        /// </summary>
        public static bool Active => ZNet.instance != null && ZNet.instance.IsDedicated() &&
                                     ZRoutedRpc.instance != null && CharacterServer.Active;

        /// <summary>Binds the server's "Party on map", "Owned on map" and guild map toggles.</summary>
        public static void Bind(ConfigFile config)
        {
            AlliesOn = ServerConfig.Bind(config, "Map", "PartyOnMapEnabled", true,
                "Party and guild members show on the minimap and the big map (off: the map shows none)");
            OwnedOn = ServerConfig.Bind(config, "Map", "OwnedOnMapEnabled", true,
                "A player's own wards, portals, ships and carts show on the maps (off: none)");
            GuildMembers = ServerConfig.Bind(config, "Guilds", "MapMembers", true,
                "Guild members always see each other on the map (not inside dungeons, caves and crypts), whatever they chose for Valheim's 'visible to others'");
        }

        /// <summary>Interior capture: cave/dungeon area always high y.</summary>
        private static bool InInterior(Vector3 p) => p.y > 1000f || Character.InInterior(p);

        /// <summary>
        /// Both start at 0, so the first active tick sends both kinds.
        /// </summary>
        private static float _nextAllies, _nextOwned;

        /// <summary>Sends ally pins every AllyEvery and own pins every OwnedEvery seconds; once
        /// the net is gone, the remembered signatures are cleared.</summary>
        public static void Tick()
        {
            if (!Active)
            {
                // While the net exists but is inactive, signatures are kept. They are cleared only
                // once ZNet is gone.
                if (ZNet.instance == null) { AllySigs.Clear(); LastOwned.Clear(); }
                return;
            }
            // The next deadline is counted from now, so a late tick shifts the whole schedule
            // rather than catching up.
            if (Time.time >= _nextAllies) { _nextAllies = Time.time + AllyEvery; SendAllies(); }
            if (Time.time >= _nextOwned) { _nextOwned = Time.time + OwnedEvery; SendOwned(); }
        }

        /// <summary>Current counters.</summary>
        public static object State() => new { Active, AlliesSent, OwnedSent };
        public static int AlliesSent, OwnedSent;
    }
}
