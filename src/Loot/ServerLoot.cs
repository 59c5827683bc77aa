/*
 * Rolls creature-kill loot on the server and hands it to the players who fought. A client packs
 * its kill report and party claims into a routed RPC. The server rate-limits the report, checks it
 * against its own record of deaths, bounds the level, rolls the drops and signs them. Each drop
 * then goes out by the party's loot mode: straight to a loot window, a need/greed roll session
 * with a deadline, a master-looter hold that expires, or a round-robin turn. Tick must run every
 * frame; it registers the handlers and expires sessions and holds.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.World;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.Automation;

namespace ValheimMMO.Loot;

/// <summary>Creature kill loot rolled on the server. A kill report says
/// what happened; the server decides what it was worth - its own kill
/// log says whether the kill was real, the rarity and drop count are
/// rolled here, and the drops go to whoever fought, by the party's loot
/// rules. Off by default.</summary>
public static class ServerLoot
{
    /// <summary>
    /// Routed RPC names. Tick registers only the request, deliver and give handlers. The held and
    /// done names are only sent from here, to the master looter's peer.
    /// </summary>
    public const string RequestRpc = "ValheimMMO_LootKill";
    public const string DeliverRpc = "ValheimMMO_ServerLoot";
    public const string HeldRpc = "ValheimMMO_MlHeld";
    public const string GiveRpc = "ValheimMMO_MlGive";
    public const string DoneRpc = "ValheimMMO_MlDone";

    /// <summary>
    /// Delivery kinds, written first into every delivery package. RPC_Deliver branches on them:
    /// window items go to the loot window, master items to MasterLoot, and a distribute package
    /// hands the whole list to LootDistributor.
    /// </summary>
    private const int ToWindow = 0;
    private const int ToDistribute = 1;
    private const int ToMaster = 2;

    /// <summary>
    /// Stays null until Bind runs, which is why Enabled checks for null before reading Value.
    /// </summary>
    public static ConfigEntry<bool> ServerRolls = null!;

    public static ConfigEntry<string> GrantSecret = null!;

    /// <summary>
    /// Must run before loot can be server-rolled; until then Enabled reads false.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        ServerRolls = ServerConfig.Bind(config, "Loot", "ServerRolls", false,
            "The server rolls kill loot and hands it out by the party's loot rules; every item carries a grant the save check verifies. Off: the killer's game rolls (0.35 behaviour)");
        GrantSecret = ServerConfig.Bind(config, "Loot", "GrantSecret", "",
            "Secret that signs loot grants (16 or more characters). Give EVERY realm of one hub the same value: a character that visits or moves to another realm carries marks the other realm signed, and each realm checks them with this secret. Empty: a secret of its own is made per world (fine for a single realm; marks from other realms then fail the save check)");
    }

    public static bool Enabled => ServerRolls != null && ServerRolls.Value;

    /// <summary>
    /// Log holds the newest 60 server notes; Received holds the newest 60 item tags this client was
    /// sent. Both drop their oldest entry first.
    /// </summary>
    public static readonly List<string> Log = new();
    public static readonly List<string> Received = new();
    /// <summary>
    /// Requests counts reports that got past the Enabled and grants check. Rejected counts reports
    /// refused by flood limits, a missing name, an unseen kill or the boss limit. Rolled totals the
    /// drops that went on to HandOut.
    /// </summary>
    public static int Requests, Rejected, Rolled;

    private static void Note(string line)
    {
        // Lines carry only a UTC time of day, so entries from different days look alike.
        Log.Add($"{System.DateTime.UtcNow:HH:mm:ss} {line}");
        // Trims one entry per add: the 61st note removes the oldest, keeping the list at 60.
        if (Log.Count > 60) Log.RemoveAt(0);
    }

    /// <summary>Server-side anti-flood: a steady request floor, and a
    /// minute window.</summary>
    private static readonly Dictionary<long, float> LastRequest = new();
    /// <summary>
    /// Per-sender request counts for the current minute window. The window is global: _minuteStart
    /// marks when both this map and LastRequest were last cleared.
    /// </summary>
    private static readonly Dictionary<long, int> MinuteCount = new();
    private static float _minuteStart;
    /// <summary>
    /// The 91st request from one sender inside one window is refused, and so is every later one
    /// until the window resets.
    /// </summary>
    private const int MaxRequestsPerMinute = 90;

    /// <summary>Per-roster turns: the Nth award of a roster goes to the
    /// Nth eligible member.</summary>
    private static readonly Dictionary<string, int> Turns = new();

    /// <summary>
    /// Open need/greed rolls and master-looter holds. Both draw ids from the shared _counter, so an
    /// "srv:" id and an "ml:" id never share a number.
    /// </summary>
    private static readonly Dictionary<string, RollSession> Sessions = new();
    private static readonly Dictionary<string, Held> HeldItems = new();
    private static int _counter;
    /// <summary>
    /// The routed-RPC object the handlers were last registered on. Comparing it with the live
    /// instance tells whether a new session needs registration.
    /// </summary>
    private static ZRoutedRpc? _registeredOn;

    /// <summary>MainLoop calls this: registers the endpoints once per
    /// session (the routed-rpc object is recreated on world change) and
    /// runs the server's roll deadlines.</summary>
    public static void Tick()
    {
        // With no network objects, forget the old registration so the next instance gets handlers
        // again.
        if (ZRoutedRpc.instance == null || ZNet.instance == null) { _registeredOn = null; return; }

        // Registration runs once per routed-RPC instance. Registering again on the same instance
        // would add duplicate handlers.
        if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
        {
            _registeredOn = ZRoutedRpc.instance;
            // The request handler runs only on the server. The deliver handler is registered on
            // every peer and checks the sender itself, and RPC_Give checks for the server inside.
            _registeredOn.Register<ZPackage>(RequestRpc, (sender, pkg) => { if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Request(sender, pkg); });
            _registeredOn.Register<ZPackage>(DeliverRpc, RPC_Deliver);
            _registeredOn.Register<string, string>(GiveRpc, (sender, id, member) => RPC_Give(sender, id, member));
        }

        // Grant upkeep runs on every peer, but held-item expiry runs only on the server.
        LootGrants.Tick();
        if (ZNet.instance.IsServer()) TickHeld();
        // Roll sessions exist only on the server. With none open, the deadline scan is skipped.
        if (!ZNet.instance.IsServer() || Sessions.Count == 0) return;

        // Iterates over a copy because Resolve removes sessions from the dictionary.
        foreach (RollSession s in Sessions.Values.ToList())
            if (Time.time >= s.Deadline) Resolve(s);
    }

    /// <summary>True when the sender really is the server: the server's
    /// uid when we host, otherwise the uid of our server peer.</summary>
    private static bool FromServer(long sender)
    {
        // With no network there is no server to trust.
        if (ZNet.instance == null) return false;
        // When this peer hosts, only its own uid counts as the server.
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        var server = ZNet.instance.GetServerPeer();
        // As a client, the sender must match the connected server peer's uid. With no server peer,
        // nothing is accepted.
        return server != null && sender == server.m_uid;
    }

    /// <summary>Sends the kill to the server for rolling. Returns false
    /// when loot isn't server-rolled (off, or not connected) and the
    /// caller rolls locally.</summary>
    public static bool TryRequest(Player killer, KillInfo victim, bool ignoreDiscovery)
    {
        // True means the request was sent, not that loot will come back. The caller must not also
        // roll locally.
        if (!Enabled || killer == null || ZRoutedRpc.instance == null || ZNet.instance == null) return false;
        SendRequest(killer, victim, ignoreDiscovery, forceDrops: 0, forceRarity: -1);
        return true;
    }

    /// <summary>forceDrops/forceRarity are testing levers (the server
    /// honours them only with the test bridge on): 0/-1 roll normally.</summary>
    public static void SendRequest(Player killer, KillInfo victim, bool ignoreDiscovery, int forceDrops, int forceRarity)
    {
        // The write order here must match the read order in RPC_Request exactly: kill info,
        // discovery flag, reserve flag, mode, class, member count, then name, class and simulated
        // for each member, then the two levers.
        var pkg = new ZPackage();
        victim.Write(pkg);
        pkg.Write(ignoreDiscovery);
        pkg.Write(SoftReserve.Active);
        pkg.Write((int)PartyManager.Mode);
        pkg.Write(ProgressionData.Get(killer).ClassId ?? "");
        // The local player is left out of the member list because the server names the killer from
        // the sender, not from the package.
        List<PartyMember> members = PartyManager.Members.Where(m => !PartyManager.Self(m)).ToList();
        pkg.Write(members.Count);
        foreach (PartyMember m in members) { pkg.Write(m.Name ?? ""); pkg.Write(m.ClassId ?? ""); pkg.Write(m.Simulated); }
        pkg.Write(forceDrops);
        pkg.Write(forceRarity);
        ZRoutedRpc.instance!.InvokeRoutedRPC(RequestRpc, pkg);
    }

    private static string? NameOf(long sender)
    {
        // The character the server has on record for the sender comes first. The peer's reported
        // player name is used only when there is none.
        string? name = CharacterServer.CharacterOf(sender) ?? ZNet.instance!.GetPeer(sender)?.m_playerName;
        // The host has no peer entry for itself, so its own local player's name stands in.
        if (string.IsNullOrEmpty(name) && sender == ZNet.GetUID() && Player.m_localPlayer != null)
            name = Player.m_localPlayer.GetPlayerName();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>The class that travels with a name: a character on this
    /// server speaks for itself, otherwise the client's report is taken
    /// as is.</summary>
    private static string ClassOf(string name, string? fallback)
        => CharacterServer.ByName(name)?.ClassId is { Length: > 0 } signed ? signed : (fallback ?? "");

    /// <summary>
    /// Within 100 metres of the corpse. The host is measured from its local player, a remote peer
    /// from its reference position, and an unknown peer is out of range.
    /// </summary>
    private static bool InRange(long peer, Vector3 point)
    {
        if (peer == ZNet.GetUID() && Player.m_localPlayer != null)
            return Vector3.Distance(Player.m_localPlayer.transform.position, point) <= 100f;
        var m = ZNet.instance.GetPeer(peer);
        return m != null && Vector3.Distance(m.m_refPos, point) <= 100f;
    }

    private static bool OverMinuteCap(long sender)
    {
        // Uses real time, so a paused or slowed game clock does not stretch the window.
        float now = Time.realtimeSinceStartup;
        // Once 60 seconds have passed, every sender's count and last-request time are cleared
        // together, not one sender at a time.
        if (now - _minuteStart >= 60f) { _minuteStart = now; MinuteCount.Clear(); LastRequest.Clear(); }
        MinuteCount.TryGetValue(sender, out int n);
        // Counts the request before judging it, so refused requests still use up the minute's
        // allowance.
        MinuteCount[sender] = ++n;
        return n > MaxRequestsPerMinute;
    }

    /// <summary>A kill the server didn't see: a boss claim needs a known
    /// boss, and the level is capped to the area's own band when the
    /// position is knowable.</summary>
    private static void BoundUnverified(KillInfo info)
    {
        // A boss claim with no zone tied to that boss name is demoted to an ordinary kill.
        if (info.Boss && Zones.ForBoss(info.Name) == null) info.Boss = false;
        // Bosses, positions with y of 2000 or more, and a missing world generator all keep the
        // reported level.
        if (info.Boss || info.Position.y >= 2000f || WorldGenerator.instance == null) return;
        Zones.Zone? z = Zones.ForBiome(WorldGenerator.instance.GetBiome(info.Position));
        if (z == null) return;
        // The cap sits nine levels above the zone's top level. For a zone Max of 10, the cap is
        // 19: a report of 25 drops to 19, and 15 stays 15.
        int cap = z.Max + 4 + 3 + 2;
        if (info.Level > cap) info.Level = cap;
    }

    private static void RPC_Request(long sender, ZPackage pkg)
    {
        // With either switch off, the request is dropped without being counted.
        if (!Enabled || !LootGrants.Active) return;
        Requests++;
        // The 0.25 s floor is checked before the time is stored, so a request refused here does
        // not push the floor forward and does not count toward the minute cap.
        if (LastRequest.TryGetValue(sender, out float last) && Time.realtimeSinceStartup - last < 0.25f)
        { Rejected++; return; }
        LastRequest[sender] = Time.realtimeSinceStartup;
        if (OverMinuteCap(sender)) { Rejected++; return; }

        // The killer name never trusts the package.
        string? killerName = NameOf(sender);
        // A sender with no known name gets nothing.
        if (killerName == null) { Rejected++; return; }

        // Everything below comes from the client and is bounded or checked before use.
        var victim = KillInfo.Read(pkg);
        bool ignoreDiscovery = pkg.ReadBool();
        bool wantReserves = pkg.ReadBool();   // the killer believes a soft-reserve is active
        // Out-of-range mode values clamp into the four loot modes, 0 to 3.
        LootMode mode = (LootMode)Mathf.Clamp(pkg.ReadInt(), 0, 3);
        string killerClass = pkg.ReadString();

        // At most 30 claimed members are read.
        int count = Mathf.Clamp(pkg.ReadInt(), 0, 30);
        var members = new List<Part>();
        for (int i = 0; i < count; i++)
            members.Add(new Part { Name = pkg.ReadString(), ClassId = pkg.ReadString(), Simulated = pkg.ReadBool() });

        int forceDrops = pkg.ReadInt();
        int forceRarity = pkg.ReadInt();
        // A peer without the test bridge cannot name its drop count.
        bool testLevers = TestBridge.Enabled;
        // Without the test bridge, the levers fall back to the normal roll values, 0 and -1.
        if (!testLevers) { forceDrops = 0; forceRarity = -1; }

        // Summoned creatures yield nothing, and the request is not counted as rejected.
        if (victim.Summoned) return;
        int reported = victim.Level;
        // MatchDeath receives the victim before its level is read back below, so the lower bound
        // is whatever the level holds after that call.
        bool matched = LegendaryDrops.MatchDeath(sender, victim);
        // In pure server simulation, any real kill should be in the server's record, so an
        // unmatched report is treated as false.
        bool waveLike = ServerSimulation.Enabled && !ServerSimulation.HybridNow;

        if (matched)
        {
            // A real server death: the level was bound when the prefab
            // spawned; the report may only raise it within the killer's
            // own level.
            int killerLevel = CharacterServer.ByName(killerName)?.Level ?? 0;
            // The level can only rise by up to one less than the killer's level. With a base of 5
            // and a killer at level 3 the range is 5 to 7: a report of 9 becomes 7, and 2 becomes
            // 5. A killer with no server character gets exactly the base.
            victim.Level = Mathf.Clamp(reported, victim.Level, victim.Level + Mathf.Max(0, killerLevel - 1));
        }
        else
        {
            // A forced drop count, possible only with the test bridge, skips both the refusal and
            // the level bounds below.
            if (waveLike && forceDrops == 0) { Rejected++; Plugin.Log.LogWarning($"Loot: {killerName} reported a kill of {victim.Prefab} the server didn't see"); return; }
            if (forceDrops == 0)
            {
                BoundUnverified(victim);
                // UnseenBossAllowed decides how many unverified boss kills a killer may have. A
                // refusal is logged and counted.
                if (victim.Boss && !LegendaryDrops.UnseenBossAllowed("loot", killerName))
                { Rejected++; Plugin.Log.LogWarning($"Loot: {killerName} reported more than 4 boss kills in an hour the server didn't see ({victim.Prefab}); refused"); return; }
            }
        }

        // Recipients: the killer (signed name), and each claimed member
        // that is online, in the killer's party and in range of the
        // corpse. Simulated members are a testing lever.
        var parts = new List<Part> { new() { Name = killerName, Peer = sender, ClassId = ClassOf(killerName, killerClass) } };
        // parts[0] is always the killer. Roll and HandOut rely on that position. Each claimed
        // member is then filtered.
        foreach (Part m in members)
        {
            // Empty names and names already on the list are skipped, compared without case, so a
            // member cannot be added twice or stand in for the killer.
            if (string.IsNullOrEmpty(m.Name) || parts.Any(p => string.Equals(p.Name, m.Name, System.StringComparison.OrdinalIgnoreCase))) continue;
            if (m.Simulated)
            {
                // Simulated members are kept only while the test levers are on. They have no peer,
                // so they never receive packages.
                if (testLevers) parts.Add(new Part { Name = m.Name, ClassId = m.ClassId, Simulated = true });
                continue;
            }
            long peer = ServerPlayers.PeerOf(m.Name);
            // A peer of 0 means the member is not online. A member outside the killer's party in
            // the registry is dropped too.
            if (peer == 0 || !PartyRegistry.SameParty(killerName, m.Name)) continue;
            if (!InRange(peer, victim.Position)) continue;
            parts.Add(new Part
            {
                Name = m.Name, Peer = peer,
                ClassId = ClassOf(m.Name, m.ClassId),
            });
        }

        // A lone recipient is always free for all, with no leader.
        LootMode party = LootMode.FreeForAll;
        string? leader = null;
        if (parts.Count > 1)
        {
            // A test with simulated members names the mode directly (its
            // rosters are not in the server's memory).
            party = testLevers && parts.Any(p => p.Simulated)
                ? mode : PartyRegistry.ModeOf(killerName, out leader);
            // With no leader on record, the killer stands in as leader.
            leader ??= killerName;
        }
        // A reserve claim holds only with two or more recipients and when the registry confirms
        // reserves for this party.
        if (wantReserves && (parts.Count < 2 || !PartyRegistry.SoftReservesActive(killerName, leader)))
            wantReserves = false;

        List<Drop> drops = Roll(victim, parts, party, ignoreDiscovery, forceDrops, forceRarity, out long gold);

        Note($"{killerName}: {victim.Prefab} lv{victim.Level} -> {drops.Count} items ({party}{(matched ? "" : ", unverified")})");
        // Coins from refused world gear go to the killer alone, even when no items dropped.
        if (gold > 0) DeliverLoot(killerName, sender, victim.Position, new List<ItemDrop.ItemData>(), gold);
        // Returning here keeps empty kills out of the Rolled count and out of HandOut.
        if (drops.Count == 0) return;
        Rolled += drops.Count;

        // wantReserves becomes HandOut's clientHandout flag.
        HandOut(drops, parts, parts[0], party, leader,
            victim.Position, wantReserves, SourceName(victim));
    }

    /// <summary>
    /// A display source for grants and highlights: the creature's name, or its prefab when the name
    /// is empty.
    /// </summary>
    private static string SourceName(KillInfo info)
        => string.IsNullOrEmpty(info.Name) ? info.Prefab : info.Name;

    /// <summary>The shared roll: the named item and gems (unless the drop
    /// count is forced), then the drop count, each with its rarity.</summary>
    private static List<Drop> Roll(KillInfo victim, List<Part> parts, LootMode mode, bool ignoreDiscovery,
        int forceDrops, int forceRarity, out long gold)
    {
        // gold collects the coins paid for world gear that was replaced.
        gold = 0;
        var drops = new List<Drop>();

        // bonus feeds the rank roll and the set-piece chance later on.
        int count = LootRoller.DropCount(victim, out bool bonus);
        // A forced count replaces the rolled count but still uses the rolled bonus and rank.
        if (forceDrops > 0) count = forceDrops;
        MobRank rank = LootRoller.RollRank(victim, bonus);

        // The named item and gems are skipped whenever the count is forced. Both are issued to
        // every recipient's name.
        if (forceDrops == 0)
        {
            ItemDrop.ItemData? named = NamedItems.OnKill(victim,
                parts.Select(p => p.ClassId).Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList());
            if (named != null) drops.Add(new Drop { Item = named, Names = parts.Select(p => p.Name).ToList() });

            // Only bosses, champions and elites name a gem kind. Other kills pass null.
            string? kind = victim.Boss ? "boss" : rank == MobRank.Champion ? "champion" : rank == MobRank.Elite ? "elite" : null;
            foreach (ItemDrop.ItemData gem in Gems.KillDrops(kind, LootRoller.TierForKill(victim), false))
                drops.Add(new Drop { Item = gem, Names = parts.Select(p => p.Name).ToList() });
        }

        // With a count of 0, only the named item and gems come back.
        if (count == 0) return drops;

        bool boss = victim.Boss;
        Part killer = parts[0];
        // World gear obeys what was actually discovered: the members'
        // union or intersection, the lived land otherwise (Known == null).
        foreach (Part p in parts.Where(x => !x.Simulated)) p.Known = DiscoveryServer.SetOf(p.Name);
        // A lone killer or free-for-all counts only the killer's discoveries. Shared modes look at
        // every real member; simulated members and members with no set know everything.
        bool whole = parts.Count == 1 || mode == LootMode.FreeForAll;
        bool local = victim.Dungeon;
        // No discovery filter (null) when discovery is off, ignored, in a dungeon, or inside a
        // raid area. Otherwise a drop must be known to the killer, or in shared modes to at least
        // one member.
        System.Func<string, bool>? known = !Discovery.On || ignoreDiscovery || local || RaidDefs.Find(victim.Position, out _, out _)
            ? null
            : whole ? killer.Knows : prefab => parts.Any(p => p.Knows(prefab));
        // inAll needs every member to know the prefab. It is used only for a boss's uncollected
        // slots.
        System.Func<string, bool> inAll = whole ? killer.Knows : prefab => parts.All(p => p.Knows(prefab));
        // The class roles of the recipients bias which gear role each drop rolls for.
        List<ItemRole> wanted = parts.Select(p => ItemRoles.RoleOfClass(p.ClassId)).Where(r => r != ItemRole.None).ToList();

        // The first slots of a boss kill are uncollected gear. For example, with 2 uncollected
        // slots out of 5, drops 0 and 1 use them.
        int uncollected = boss ? LootRoller.UncollectedSlots(count) : 0;
        for (int d = 0; d < count; d++)
        {
            int tier = LootRoller.TierForKill(victim);
            // A forced rarity clamps to the four values, 0 to 3. Otherwise rarity follows level,
            // rank and boss status.
            Rarity rarity = forceRarity >= 0 ? (Rarity)Mathf.Clamp(forceRarity, 0, 3)
                                             : LootRoller.RollRarity(victim.Level, rank, boss);

            ItemDrop.ItemData? item;
            if (d < uncollected)
                item = LootRoller.CreateUncollectedGear(tier, rarity, LootRoller.BiasedRole(wanted), inAll);
            else if (known == null)
                item = LootRoller.CreateGear(tier, rarity, LootRoller.BiasedRole(wanted));
            else
            {
                item = LootRoller.CreateWorldGear(tier, rarity, LootRoller.BiasedRole(wanted), known, out string? prefab);
                // A null item with a prefab means world gear nobody qualified for.
                // Discovery.Replacement may give a substitute item and coins instead, and continue
                // skips the binding and set-piece steps.
                if (item == null && prefab != null)
                {
                    var off = Discovery.Replacement(null, prefab, rarity, tier, out long c);
                    gold += c;
                    if (off != null) drops.Add(new Drop { Item = off, Names = parts.Select(p => p.Name).ToList() });
                    continue;
                }
            }
            // A slot that produced no item drops nothing.
            if (item == null) continue;
            // Boss drops of Rare or better bind when picked up.
            if (boss && LootRoller.GetRarity(item) >= Rarity.Rare)
                Binding.Set(item, BindType.Pickup);
            // Bonus kills give each item a 35% chance to become a set piece.
            if (bonus && UnityEngine.Random.value < 0.35f) Specials.TryMakeSetPiece(item, tier);
            var drop = new Drop { Item = item };
            string? itemPrefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // In shared modes, unassigned world gear goes only to members who know its prefab. If
            // only B of A, B and C knows it, Names is just B.
            bool unassigned = Discovery.IsUnassignedWorldDrop(item) && Discovery.IsGear(itemPrefab);
            drop.Names = unassigned && !whole
                ? parts.Where(p => p.Knows(itemPrefab!)).Select(p => p.Name).ToList()
                : parts.Select(p => p.Name).ToList();
            // If nobody qualifies, the killer still gets it.
            if (drop.Names.Count == 0) drop.Names.Add(killer.Name);
            drops.Add(drop);
        }

        return drops;
    }

    /// <summary>Hand the finished set to its recipients by the loot mode:
    /// free for all, need/greed rolls, the master looter, or turns.</summary>
    private static void HandOut(List<Drop> drops, List<Part> parts, Part killer, LootMode mode,
        string? leader, Vector3 position, bool clientHandout, string source)
    {
        // Every drop is signed for its named recipients before any branch, including drops that
        // end up rolled or held.
        foreach (Drop d in drops) { d.Source = source; LootGrants.Issue(d.Item, d.Names, source); }

        // The roster key is the sorted, case-insensitive joined names, so the same group in any
        // order shares one turn counter. For example, Cy, ann and Bo give "ann|Bo|Cy".
        string roster = string.Join("|", parts.Select(p => p.Name).OrderBy(x => x, System.StringComparer.OrdinalIgnoreCase).ToArray());

        // One window package per player: group the awards per member.
        var toWindow = new Dictionary<Part, List<ItemDrop.ItemData>>();

        // Reservers are looked up only when the killer claimed reserves. If any are found, reserve
        // rolls replace the client handout.
        Dictionary<string, HashSet<string>>? reservers = clientHandout ? PartyRegistry.ReservesOf(leader) : null;
        if (reservers != null) clientHandout = false;

        // The client-distribute path credits every named recipient, then sends the whole batch to
        // the killer's game to share out.
        if (clientHandout && !killer.Simulated)
        {
            foreach (Drop d in drops) foreach (string name in d.Names) CreditFor(name, new[] { d.Item });
            Deliver(killer.Peer, ToDistribute, position, drops.Select(d => d.Item).ToList(), 0, "");
            return;
        }

        foreach (Drop drop in drops)
        {
            // A drop's candidates are the parts its Names list. If none match, the killer is the
            // only candidate.
            List<Part> targets = parts
                .Where(p => drop.Names.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase))
                .ToList();
            if (targets.Count == 0) targets.Add(killer);

            // Here "rare" means Uncommon or better. In need/greed and master-looter modes, lesser
            // items fall through to the round-robin turn at the end, just like round-robin mode.
            bool rare = LootRoller.GetRarity(drop.Item) >= Rarity.Uncommon;
            // Soft reserves apply only in a group, and never in free-for-all or master-looter
            // mode. LootHoldRules narrows the reservers to this drop's prefab and candidates.
            List<string>? reservedTo = reservers != null && parts.Count > 1
                    && mode != LootMode.FreeForAll && mode != LootMode.MasterLooter
                    ? LootHoldRules.Reservers((drop.Item.m_dropPrefab != null ? drop.Item.m_dropPrefab.name : null)!, reservers, targets.Select(p => p.Name))
                    : null;

            // A reserved drop is rolled for only by candidates who reserved it.
            if (reservedTo is { Count: > 0 })
            {
                Note($"{ItemCodec.DisplayName(drop.Item)}: soft-reserved by {string.Join(", ", reservedTo.ToArray())}");
                StartRoll(drop, targets.Where(p => reservedTo.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase)).ToList(), killer, parts, position);
            }
            else if (parts.Count == 1 || mode == LootMode.FreeForAll) Award(killer, drop.Item);
            else if (mode == LootMode.NeedGreed && rare) StartRoll(drop, targets, killer, parts, position);
            else if (mode == LootMode.MasterLooter && rare)
            {
                // The leader must be a real recipient of this kill. Otherwise the killer acts as
                // master looter.
                Part leaderPart = parts.FirstOrDefault(p => !p.Simulated && string.Equals(p.Name, leader, System.StringComparison.OrdinalIgnoreCase)) ?? killer;
                if (leaderPart.Simulated) Award(leaderPart, drop.Item);
                else if (DeliveryJournal.Applies(leaderPart.Name))
                {
                    // When the delivery journal applies to the leader, the server holds the item
                    // and waits for the leader's choice.
                    Hold(drop, leaderPart, targets, parts, position, source);
                }
                else
                {
                    // Otherwise every candidate is credited and the item goes to the leader's game
                    // as a master item.
                    foreach (Part t in targets) CreditFor(t.Name, new[] { drop.Item });
                    Announce(parts, $"{ItemCodec.DisplayName(drop.Item)} waits for the master looter");
                    Deliver(leaderPart.Peer, ToMaster, position, new List<ItemDrop.ItemData> { drop.Item }, 0, "");
                }
            }
            else Award(NextTurn(roster, targets), drop.Item);
        }

        // Each member gets one window package with all their awards, sent after every drop has
        // been placed.
        foreach (KeyValuePair<Part, List<ItemDrop.ItemData>> kv in toWindow)
            DeliverLoot(kv.Key.Name, kv.Key.Peer, position, kv.Value, 0);

        // Simulated members are only announced. Real members are highlighted, queued for their
        // window and assigned the grant.
        void Award(Part p, ItemDrop.ItemData item)
        {
            if (p.Simulated) { Announce(parts, $"{p.Name} receives {ItemCodec.DisplayName(item)}"); return; }
            Highlights.OnItem(p.Name, item, source);
            if (!toWindow.TryGetValue(p, out List<ItemDrop.ItemData>? items)) toWindow[p] = items = new List<ItemDrop.ItemData>();
            items.Add(item);
            LootGrants.Assign(item, p.Name);
        }
    }

    /// <summary>Round-robin over a roster's eligible members.</summary>
    private static Part NextTurn(string roster, List<Part> eligible)
    {
        // The counter advances on every award, whoever receives it. With the counter at 4 and 3
        // eligible members, member 1 gets it and the counter becomes 5. The eligible list can
        // differ from drop to drop under the same roster.
        int turn = Turns.TryGetValue(roster, out int t) ? t : 0;
        Turns[roster] = turn + 1;
        return eligible[turn % eligible.Count];
    }

    private static void CreditFor(string name, IEnumerable<ItemDrop.ItemData> items)
    {
        // Only Rare and Epic items are counted. With neither, nothing is credited.
        int rares = items.Count(i => LootRoller.GetRarity(i) == Rarity.Rare);
        int epics = items.Count(i => LootRoller.GetRarity(i) == Rarity.Epic);
        if (rares + epics > 0) CharacterServer.Credit(name, 0, rares, epics);
    }

    /// <summary>Boss loot is always rolled for, unless the master looter
    /// decides.</summary>
    public static LootMode BossMode(LootMode partyMode)
        => partyMode != LootMode.MasterLooter ? LootMode.NeedGreed : LootMode.MasterLooter;

    /// <summary>Hands server-made items to a group of named players by
    /// their party's loot rules. False when loot isn't server-rolled or
    /// nobody named is online.</summary>
    public static bool HandOutGroup(IEnumerable<ItemDrop.ItemData> items, IEnumerable<string> names, string killerName, Vector3 position, string source, bool bossRolls = false)
    {
        // Runs only on the server with server rolls and grants active.
        if (!Enabled || !LootGrants.Active || ZNet.instance == null || !ZNet.instance.IsServer()) return false;

        var parts = new List<Part>();
        foreach (string name in names)
        {
            long peer = ServerPlayers.PeerOf(name);
            // Offline names and repeated names (compared without case) are skipped.
            if (peer != 0 && parts.All(p => !string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase)))
                parts.Add(new Part { Name = name, Peer = peer, ClassId = ClassOf(name, "") });
        }
        if (parts.Count == 0) return false;

        // The killer is moved to the front because HandOut treats the first part as the killer. If
        // the killer is offline, the first online name takes that place.
        Part killer = parts.FirstOrDefault(p => string.Equals(p.Name, killerName, System.StringComparison.OrdinalIgnoreCase)) ?? parts[0];
        parts.Remove(killer);
        parts.Insert(0, killer);

        LootMode mode = LootMode.FreeForAll;
        string? leader = null;
        if (parts.Count > 1)
        {
            mode = PartyRegistry.ModeOf(killer.Name, out leader);
            leader ??= killer.Name;
            // With bossRolls, any mode except master looter becomes need/greed.
            if (bossRolls) mode = BossMode(mode);
        }

        // Null items are dropped. If every item was null, this still reports success.
        List<Drop> drops = items.Where(i => i != null)
            .Select(i => new Drop { Item = i, Names = parts.Select(p => p.Name).ToList() }).ToList();
        if (drops.Count == 0) return true;

        // The client-distribute path is never used for these items.
        HandOut(drops, parts, killer, mode, leader, position, false, source);
        return true;
    }

    /// <summary>
    /// Roll ids made here start with "srv:", which tells them apart from rolls opened elsewhere.
    /// </summary>
    public static bool OwnsSession(string id) => id != null && id.StartsWith("srv:", System.StringComparison.Ordinal);

    public static int OpenRolls => Sessions.Count;

    private static void StartRoll(Drop d, List<Part> eligible, Part killer, List<Part> all, Vector3 position)
    {
        // The deadline is the roll timeout (at least 5 s) plus 3 s of margin: a timeout of 20
        // gives 23 s, and 2 gives 8 s. Only candidates in range of the corpse, or simulated ones,
        // roll.
        var s = new RollSession
        {
            Id = "srv:" + (++_counter),
            Drop = d,
            Source = d.Source,
            Position = position,
            Killer = killer,
            All = all,
            Deadline = Time.time + Mathf.Max(5f, LootRolls.Timeout) + 3f,
            Members = eligible.Where(p => p.Simulated || InRange(p.Peer, position)).ToList(),
        };
        // If no candidate is in range, the killer gets the item.
        if (s.Members.Count == 0) s.Members.Add(killer);
        // A single roller wins at once without a session.
        if (s.Members.Count == 1)
        {
            Award(s, s.Members[0], $"{ItemCodec.DisplayName(d.Item)} goes to {s.Members[0].Name}");
            return;
        }

        // The session is stored before any choice can arrive, so early answers find it.
        Sessions[s.Id] = s;
        string[] rollers = s.Members.Select(m => m.Name).ToArray();
        // When the candidate list is shorter than the group, everyone is told who is rolling.
        if (s.Members.Count < all.Count)
            Announce(all, $"{ItemCodec.DisplayName(d.Item)}: only {string.Join(", ", rollers)} roll");

        foreach (Part m in s.Members)
        {
            // Simulated members choose at once. Real members are sent the session id and packed
            // item.
            if (m.Simulated) s.Choices[m.Name] = SimulatedChoice(m, d.Item);
            else ZRoutedRpc.instance!.InvokeRoutedRPC(m.Peer, "ValheimMMO_RollStart", s.Id, ItemCodec.Pack(d.Item));
        }
        // If every roller was simulated, the roll resolves now.
        TryResolve(s);
    }

    private static RollChoice SimulatedChoice(Part m, ItemDrop.ItemData item)
    {
        // A member who can need picks Need 70% of the time. Otherwise Greed is 60% and Pass 40%,
        // so a needing member ends up at about 70% Need, 18% Greed and 12% Pass.
        if (ItemRoles.CanNeed(item, m.ClassId) && UnityEngine.Random.value < 0.7f) return RollChoice.Need;
        return UnityEngine.Random.value < 0.6f ? RollChoice.Greed : RollChoice.Pass;
    }

    public static void OnChoice(long peer, string sessionId, RollChoice choice)
    {
        // Ignored off the server and for unknown or already resolved sessions.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !Sessions.TryGetValue(sessionId, out RollSession? s)) return;
        // Only a real roller in this session, matched by peer, may answer, and only the first
        // answer counts.
        Part? member = s.Members.FirstOrDefault(x => !x.Simulated && x.Peer == peer);
        if (member == null || s.Choices.ContainsKey(member.Name)) return;
        s.Choices[member.Name] = RollChoices.Counted(choice);
        TryResolve(s);
    }

    private static void TryResolve(RollSession s)
    {
        // Resolves as soon as every roller has answered.
        if (s.Members.All(m => s.Choices.ContainsKey(m.Name))) Resolve(s);
    }

    /// <summary>Need beats Greed; within the same choice the higher roll
    /// wins. Missing answers count as Pass.</summary>
    private static void Resolve(RollSession s)
    {
        // Removing the session first means only the first call acts, whether the deadline or the
        // last answer triggers it.
        if (!Sessions.Remove(s.Id)) return;

        var lines = new List<string>();
        Part? winner = null;
        RollChoice best = RollChoice.None;
        int bestRoll = -1;
        foreach (Part m in s.Members)
        {
            // A missing answer counts as Pass.
            if (!s.Choices.TryGetValue(m.Name, out RollChoice choice)) choice = RollChoice.Pass;
            choice = RollChoices.Counted(choice);
            // Need from a class that can't use the item counts as Greed. The class is taken from
            // the server's record where one exists.
            if (choice == RollChoice.Need && !ItemRoles.CanNeed(s.Drop.Item, ClassOf(m.Name, m.ClassId))) choice = RollChoice.Greed;
            if (choice == RollChoice.Pass || choice == RollChoice.None)
            {
                lines.Add(m.Name + ": Pass");
                continue;
            }
            // Unity's integer Range excludes the top value, so rolls run from 1 to 100.
            int roll = UnityEngine.Random.Range(1, 101);
            lines.Add($"{m.Name}: {choice} {roll}");
            // Need beats Greed. Within the same choice, only a strictly higher roll wins, so ties
            // stay with the earlier member. If A greeds 80 and B needs 10, B wins.
            bool wins = winner == null
                || (choice == RollChoice.Need && best != RollChoice.Need)
                || (choice == best && roll > bestRoll);
            if (wins) { winner = m; best = choice; bestRoll = roll; }
        }

        string itemName = ItemCodec.DisplayName(s.Drop.Item);
        string result = winner != null ? $"{winner.Name} wins {itemName} ({best} {bestRoll})" : "Everyone passed on " + itemName;
        Announce(s.All, string.Join(", ", lines.ToArray()) + "\n" + result);
        Note("roll " + s.Id + ": " + result);
        // If everyone passed, the killer gets the item.
        Award(s, winner ?? s.Killer, null);
    }

    /// <summary>
    /// Shared by rolls, gives and expiries. A simulated winner is only announced; a real one is
    /// assigned the grant, highlighted and sent the item.
    /// </summary>
    private static void Award(RollSession s, Part to, string? announce)
    {
        if (announce != null) Announce(s.All, announce);
        ItemDrop.ItemData item = s.Drop.Item;
        if (to.Simulated) return;
        LootGrants.Assign(item, to.Name);
        Highlights.OnItem(to.Name, item, s.Source);
        DeliverLoot(to.Name, to.Peer, s.Position, new List<ItemDrop.ItemData> { item }, 0);
    }

    /// <summary>
    /// Messages go only to real members who have a peer.
    /// </summary>
    private static void Announce(List<Part> to, string text)
    {
        foreach (Part p in to)
            if (!p.Simulated && p.Peer != 0)
                ZRoutedRpc.instance!.InvokeRoutedRPC(p.Peer, "ValheimMMO_RollResult", text);
    }

    /// <summary>Items and coins to a player: through the delivery journal
    /// when it applies (or the player is offline and it can hold them),
    /// otherwise straight to the player's loot window.</summary>
    private static void DeliverLoot(string name, long peer, Vector3 position, List<ItemDrop.ItemData> items, long gold)
    {
        // The journal takes the loot when it applies to the player, or when the player is offline
        // and the journal can hold it. Coins go to bags, and each item becomes its own window
        // entry.
        if (DeliveryJournal.Applies(name) || (peer == 0 && DeliveryJournal.CanHold(name)))
        {
            if (gold > 0) DeliveryJournal.Give(name, gold, null, "Loot", "loot", null, "bags", position, true);
            foreach (ItemDrop.ItemData item in items)
                DeliveryJournal.Give(name, 0, new List<string> { StoredItem.Pack(item) }, null, "loot", null, "window", position, true);
            return;
        }
        // Otherwise coins and rare counts are credited on the server, then the loot is sent to the
        // player's loot window.
        if (gold > 0) CharacterServer.Credit(name, gold, 0, 0);
        CreditFor(name, items);
        Deliver(peer, ToWindow, position, items, gold, "");
    }

    public static void DeliverCoins(string name, Vector3 position, long copper)
    {
        // Empty names and non-positive amounts are ignored. An offline player's peer is 0, which
        // routes the coins to the journal when it can hold them.
        if (string.IsNullOrEmpty(name) || copper <= 0) return;
        DeliverLoot(name, ServerPlayers.PeerOf(name), position, new List<ItemDrop.ItemData>(), copper);
    }

    public static int HeldCount => HeldItems.Count;

    /// <summary>
    /// A snapshot of each hold for inspection. Remaining is the number of seconds left.
    /// </summary>
    public static object HeldState()
        => HeldItems.Values.Select(h => new
        {
            h.Id,
            Leader = h.Leader.Name,
            Item = ItemCodec.DisplayName(h.Drop.Item),
            Eligible = h.Eligible.Select(p => p.Name).ToArray(),
            Remaining = h.Expires - Time.time,
        }).ToArray();

    /// <summary>Master looter: the drop waits for the leader's decision,
    /// five minutes at most.</summary>
    private static void Hold(Drop d, Part leader, List<Part> eligible, List<Part> all, Vector3 position, string source)
    {
        // A hold lasts 300 seconds. The leader is told the id, the packed item and that same time.
        var h = new Held
        {
            Id = "ml:" + (++_counter),
            Drop = d,
            Leader = leader,
            Eligible = eligible,
            All = all,
            Position = position,
            Expires = Time.time + 300f,
            Source = source,
        };
        // The hold's id is taken from _counter right here; TestHold reads the counter back to get
        // it.
        HeldItems[h.Id] = h;
        Announce(all, $"{ItemCodec.DisplayName(d.Item)} waits for the master looter");
        Note($"held {h.Id} for {leader.Name}: {ItemCodec.DisplayName(d.Item)}");
        ZRoutedRpc.instance!.InvokeRoutedRPC(leader.Peer, HeldRpc, h.Id, ItemCodec.Pack(d.Item), 300f);
    }

    public static string? TestHold(string leaderName, ItemDrop.ItemData item, IEnumerable<string> others)
    {
        // Returns null when the leader is offline or the item is null.
        long peer = ServerPlayers.PeerOf(leaderName);
        if (peer == 0 || item == null) return null;

        var leader = new Part { Name = CharacterServer.ByName(leaderName)?.Name ?? leaderName, Peer = peer, ClassId = ClassOf(leaderName, "") };
        var all = new List<Part> { leader };
        foreach (string other in others ?? Enumerable.Empty<string>())
        {
            long otherPeer = ServerPlayers.PeerOf(other);
            // Named players who are offline become simulated members.
            all.Add(new Part { Name = other, Peer = otherPeer, Simulated = otherPeer == 0, ClassId = ClassOf(other, "") });
        }
        var d = new Drop { Item = item, Names = all.Select(x => x.Name).ToList(), Source = "test" };
        // The test item is signed for the leader and every named member before it is held.
        LootGrants.Issue(item, d.Names, "test");
        Vector3 position = ZNet.instance.GetPeer(peer)?.m_refPos ?? Vector3.zero;
        Hold(d, leader, all, all, position, "test");
        // Returns the id just taken from _counter by Hold.
        return "ml:" + _counter;
    }

    public static string? TestGive(string leaderName, string id, string member)
    {
        long peer = ServerPlayers.PeerOf(leaderName);
        // Reports "not held" for an unknown id, and "still held (refused)" when the give was
        // turned down.
        if (!HeldItems.ContainsKey(id ?? "")) return "not held";
        RPC_Give(peer, id!, member);
        return HeldItems.ContainsKey(id!) ? "still held (refused)" : null;
    }

    private static void RPC_Give(long sender, string id, string member)
    {
        // Server only, and only for a known hold. Callers are named by the server, never by the
        // package.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || id == null || !HeldItems.TryGetValue(id, out Held? h)) return;
        string? caller = NameOf(sender);

        // An empty member name means "let everyone roll". LootHoldRules.GiveProblem checks the
        // caller with the leader standing in as both recipient and the only eligible name. Any
        // problem drops the request silently.
        if (string.IsNullOrEmpty(member))
        {
            if (LootHoldRules.GiveProblem(caller, h.Leader.Name, h.Leader.Name, new[] { h.Leader.Name }, null, null) != null) return;
            Release(h, "the master looter lets everyone roll");
            Announce(h.All, $"{ItemCodec.DisplayName(h.Drop.Item)}: the master looter lets everyone roll (Need / Greed / Pass)");
            // The hold is released before the roll opens, so the item can't be both held and
            // rolled. The leader is the roll's fallback winner.
            StartRoll(h.Drop, h.Eligible, h.Leader, h.All, h.Position);
            return;
        }

        Part? to = h.Eligible.FirstOrDefault(p => string.Equals(p.Name, member, System.StringComparison.OrdinalIgnoreCase));
        // The item's class, from a legendary or a named item, lets the rules refuse a recipient of
        // the wrong class.
        string? itemClass = Legendaries.ClassOf(h.Drop.Item) ?? NamedItems.ClassOf(h.Drop.Item);
        string? problem = LootHoldRules.GiveProblem(caller, h.Leader.Name, member, h.Eligible.Select(p => p.Name), itemClass,
            to != null ? ClassOf(to.Name, to.ClassId) : null);
        if (problem != null)
        {
            Note($"{caller}: give {id} to {member} refused: {problem}");
            // The refusal goes back to the caller when it is still connected.
            if (sender != 0 && ZNet.instance.GetPeer(sender) != null)
                ZRoutedRpc.instance!.InvokeRoutedRPC(sender, "ValheimMMO_RollResult", $"{ItemCodec.DisplayName(h.Drop.Item)} can't go to {member}: {problem}");
            return;
        }

        Release(h, "given to " + to!.Name);
        Announce(h.All, $"{h.Leader.Name} gives {ItemCodec.DisplayName(h.Drop.Item)} to {to.Name}");
        // A temporary session reuses the roll award path for a direct give. No killer or rollers
        // are needed.
        Award(new RollSession { Id = id, Drop = h.Drop, Position = h.Position, All = h.All, Source = h.Source }, to, null);
    }

    private static void Release(Held h, string? why)
    {
        // The leader's game is told the hold is over only while the leader is still connected.
        HeldItems.Remove(h.Id);
        if (h.Leader.Peer != 0 && ZNet.instance.GetPeer(h.Leader.Peer) != null)
            ZRoutedRpc.instance!.InvokeRoutedRPC(h.Leader.Peer, DoneRpc, h.Id);
        if (why != null) Note(h.Id + ": " + why);
    }

    private static void TickHeld()
    {
        if (HeldItems.Count == 0) return;
        // The expiry scan works on a copy because Release removes holds.
        foreach (Held h in HeldItems.Values.Where(x => Time.time >= x.Expires).ToList())
        {
            Release(h, "time ran out: the master looter keeps it");
            Announce(h.All, $"Nobody was given {ItemCodec.DisplayName(h.Drop.Item)}: the master looter keeps it");
            // When time runs out, the leader keeps the item.
            Award(new RollSession { Id = h.Id, Drop = h.Drop, Position = h.Position, All = h.All, Source = h.Source }, h.Leader, null);
        }
    }

    /// <summary>The master looter left: the remaining members roll for
    /// what was held, or it waits for the leader when nobody can.</summary>
    public static void LeaderGone(string name)
    {
        // Every hold led by the departed player is handled.
        if (string.IsNullOrEmpty(name) || HeldItems.Count == 0) return;
        foreach (Held h in HeldItems.Values.Where(x => string.Equals(x.Leader.Name, name, System.StringComparison.OrdinalIgnoreCase)).ToList())
        {
            HeldItems.Remove(h.Id);
            // Only online or simulated candidates can roll. LootHoldRules makes the final choice.
            List<string> rollers = LootHoldRules.RollersAfterLeaderLeft(name,
                h.Eligible.Where(p => p.Simulated || ServerPlayers.PeerOf(p.Name) != 0).Select(p => p.Name));
            List<Part> remaining = h.Eligible.Where(p => rollers.Contains(p.Name, System.StringComparer.OrdinalIgnoreCase)).ToList();
            if (remaining.Count == 0)
            {
                Note($"{h.Id}: {name} left and nobody else can roll: it waits for {name} (journal)");
                // A part with no peer means DeliverLoot treats the leader as offline, so the item
                // goes to the journal if it can hold it.
                Award(new RollSession { Id = h.Id, Drop = h.Drop, Position = h.Position, All = h.All, Source = h.Source }, new Part { Name = h.Leader.Name, ClassId = h.Leader.ClassId }, null);
            }
            else
            {
                Note($"{h.Id}: {name} left: {string.Join(", ", rollers.ToArray())} roll");
                Announce(remaining, "The master looter left: roll for " + ItemCodec.DisplayName(h.Drop.Item));
                // The first remaining member is the fallback winner if everyone passes.
                StartRoll(h.Drop, remaining, remaining[0], remaining, h.Position);
            }
        }
    }

    /// <summary>
    /// Nothing is sent to peer 0. The package layout is kind, position, gold, text, count and
    /// packed items, and RPC_Deliver reads it in that order.
    /// </summary>
    private static void Deliver(long peer, int kind, Vector3 position, List<ItemDrop.ItemData> items, long gold, string text)
    {
        if (peer == 0 || ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(kind);
        pkg.Write(position);
        pkg.Write(gold);
        pkg.Write(text ?? "");
        pkg.Write(items.Count);
        foreach (ItemDrop.ItemData item in items) pkg.Write(ItemCodec.Pack(item));
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, DeliverRpc, pkg);
    }

    private static void RPC_Deliver(long sender, ZPackage pkg)
    {
        // Deliveries from anyone but the server are ignored.
        if (!FromServer(sender)) return;
        Player player = Player.m_localPlayer;
        int kind = pkg.ReadInt();
        // Items appear half a unit above the delivery point.
        Vector3 position = pkg.ReadVector3() + Vector3.up * 0.5f;
        long gold = pkg.ReadLong();
        string text = pkg.ReadString();
        // At most 200 items are read. Items that fail to unpack are skipped.
        int count = Mathf.Clamp(pkg.ReadInt(), 0, 200);
        var items = new List<ItemDrop.ItemData>();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData? item = ItemCodec.Unpack(pkg.ReadPackage());
            if (item != null) items.Add(item);
        }
        // The package is read in full first. Without a local player, nothing is applied.
        if (player == null) return;

        if (gold > 0) Gold.Add(player, gold, false);
        if (!string.IsNullOrEmpty(text)) player.Message(MessageHud.MessageType.TopLeft, text, 0, null, false);

        foreach (ItemDrop.ItemData item in items)
        {
            // Tags in Received record how each item came: master, window, or party for distribute.
            string prefix = kind == ToMaster ? "master:" : kind == ToWindow ? "window:" : "party:";
            Received.Add(prefix + (item.m_dropPrefab != null ? item.m_dropPrefab.name : "?"));
            if (Received.Count > 60) Received.RemoveAt(0);
            if (kind == ToWindow) LootWindow.Add(item, position);
            else if (kind == ToMaster) MasterLoot.ReceiveFromServer(item);
        }
        // A distribute package is shared out once, as a whole list, after the loop.
        if (kind == ToDistribute && items.Count > 0) LootDistributor.Distribute(player, items, position);
    }

    /// <summary>
    /// A loot recipient. Peer is 0 for simulated or offline members.
    /// </summary>
    private class Part
    {
        public string Name = null!;
        public string ClassId = null!;
        public long Peer;
        public bool Simulated;
        public HashSet<string>? Known;

        /// <summary>
        /// Simulated members, and members with no discovery set, count as knowing every prefab.
        /// </summary>
        public bool Knows(string prefab) => Simulated || Known == null || Known.Contains(prefab);
    }

    /// <summary>
    /// One item and the names its grant was issued to. HandOut chooses recipients from those names.
    /// </summary>
    public class Drop
    {
        public ItemDrop.ItemData Item = null!;
        public List<string> Names = new();
        public string? Source;
    }

    /// <summary>
    /// Choices are keyed by member name without case, so a name's casing can't produce a second
    /// answer.
    /// </summary>
    private class RollSession
    {
        public string Id = null!;
        public string? Source;
        public Drop Drop = null!;
        public Vector3 Position;
        public float Deadline;
        public Part Killer = null!;
        public List<Part> All = null!;
        public List<Part> Members = null!;
        public readonly Dictionary<string, RollChoice> Choices = new(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A master-looter hold. Eligible lists who may be given the item; All lists who hears
    /// announcements. Expires uses game time, like roll deadlines.
    /// </summary>
    private class Held
    {
        public string Id = null!;
        public string? Source;
        public Drop Drop = null!;
        public Part Leader = null!;
        public List<Part> Eligible = null!;
        public List<Part> All = null!;
        public Vector3 Position;
        public float Expires;
    }
}
