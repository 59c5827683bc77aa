using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.UI;

namespace ValheimMMO.Loot;

/// <summary>Gear discovery: world drops only drop gear the character already has discovered.
///
/// <para>World gear carries a customData key (<see cref="KeyWorld"/>) that stays unassigned until
/// someone takes it. Whoever takes an unassigned drop keeps it only if they've discovered the piece;
/// otherwise it is swapped for a share of its recipe's material, or gold when there is none.</para>
///
/// <para>Discovered = the set of gear prefabs a character has equipped or crafted. SP and party keep
/// the set in the character's customData; server mode keeps it on the realm and this client only
/// caches the server's answer. Party members share their sets with each other so open-world gear
/// goes only to members who know it. <see cref="Required"/> turns the whole system off.</para></summary>
[HarmonyPatch]
public static class Discovery
{
    public const string KeyLocal = "ValheimMMO.Discovered";
    public const string KeyWorld = "ValheimMMO.WorldDrop";
    public const string Unassigned = "?";
    public const string ReqRpc = "ValheimMMO_DiscoveryReq";
    public const string ReplyRpc = "ValheimMMO_Discovery";

    // Party members share what they've learned with each other, so one industrious
    // crafter teaches the whole group instead of every member crafting their own copy.
    public const string ShareRpc = "ValheimMMO_DiscoveryShare";

    internal static ConfigEntry<bool> Required;
    public static void Bind(ConfigFile config)
    {
        Required = ServerConfig.Bind(config, "Loot", "DiscoveryRequired", true,
            "Gear discovery: open-world loot only drops gear the character has discovered (crafted or worn); dungeons and raids drop anything");
    }
    /// <summary>
    /// Discovery counts as on before the setting is bound.
    /// </summary>
    public static bool On => Required == null || Required.Value;
    /// <summary>A piece of gear to discover — any tiered weapon or armor the game can drop in the world.</summary>
    public static bool IsGear(string prefab) => LootRoller.IsTierGear(prefab);

    /// <summary>The save's picture of one piece: what it is, whether it is worn, who made it.</summary>
    public class GearPiece
    {
        public string Prefab;
        public bool Equipped;   // equipped, in a weapon set or in a jewelry slot
        public long CrafterId;
        public string CrafterName;
        public string FoundBy;  // World-drop custom data; null for crafted gear
    }

    /// <summary>The gear a character has put on: equipped, in a weapon set, or in a jewelry slot.</summary>
    public static bool Worn(ItemDrop.ItemData item) =>
        item.m_equipped || item.m_customData.ContainsKey("ValheimMMO.WeaponSet") || item.m_customData.ContainsKey("ValheimMMO.JewelrySlot");

    /// <summary>True when a gear piece was crafted by this character: by player id, or else by crafter name.</summary>
    public static bool CraftedBy(GearPiece p, string name, long playerId) =>
        (playerId != 0 && p.CrafterId == playerId)
        || (!string.IsNullOrEmpty(p.CrafterName) && string.Equals(p.CrafterName, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when a gear piece came out of a world drop that is unassigned or assigned to this character.</summary>
    public static bool WorldDropOf(GearPiece p, string name) =>
        p.FoundBy != null && (p.FoundBy == Unassigned || string.Equals(p.FoundBy, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A character's gear as recorded on the save.</summary>
    public class SaveGear
    {
        public readonly System.Collections.Generic.List<GearPiece> Pieces = new System.Collections.Generic.List<GearPiece>();
        /// <summary>The prefabs the character has learned: what it wore or crafted.</summary>
        public System.Collections.Generic.IEnumerable<string> Taught(string name, long playerId) =>
            Pieces.Where(x => x.Equipped || CraftedBy(x, name, playerId)).Select(x => x.Prefab).Distinct();
        /// <summary>Every distinct prefab the character carries.</summary>
        public System.Collections.Generic.IEnumerable<string> Carried => Pieces.Select(x => x.Prefab).Distinct();
    }

    /// <summary>Record this item's <see cref="IsGear"/> prefab with its <see cref="Worn"/> flag, crafter and
    /// world-drop finder into <paramref name="gear"/>. An item without a gear prefab records nothing.</summary>
    public static void Inspect(ItemDrop.ItemData item, SaveGear gear)
    {
        if (item == null || item.m_dropPrefab == null || gear == null || !IsGear(item.m_dropPrefab.name)) return;
        item.m_customData.TryGetValue(KeyWorld, out string foundBy);
        gear.Pieces.Add(new GearPiece { Prefab = item.m_dropPrefab.name, Equipped = Worn(item),
            CrafterId = item.m_crafterID, CrafterName = item.m_crafterName ?? "", FoundBy = foundBy });
    }

    /// <summary>
    /// SP/party keep the set in the character's customData; server-authoritative mode keeps
    /// it on the realm (DiscoveryServer) — a client-writable cache could just claim recipes.
    /// The local cache below is display-only in server mode.
    /// </summary>
    public static bool ServerMode => CharacterClient.Active;
    public static int Version { get; private set; }

    /// <summary>False once a connected session hasn't heard the server's verdict yet — the
    /// resync re-scans when this lifts. Always true outside server mode.</summary>
    public static bool Ready => !ServerMode || _received;

    static readonly HashSet<string> Confirmed = new HashSet<string>();
    public static readonly Dictionary<string, float> Unconfirmed = new Dictionary<string, float>();

    static readonly HashSet<string> LocalSet = new HashSet<string>();
    public static IEnumerable<string> Known(Player p)
    {
        if (ServerMode) return Confirmed;
        // A null player knows nothing outside server mode.
        return LoadLocal(p) ? LocalSet : Array.Empty<string>();
    }
    public static bool IsDiscovered(Player p, string prefab)
    {
        // Anything that isn't gear counts as discovered, so it never gets gated.
        if (!IsGear(prefab)) return true;
        if (!ServerMode) return LoadLocal(p) && LocalSet.Contains(prefab);
        return Confirmed.Contains(prefab);
    }

    /// <summary>Count of undiscovered pieces that were replaced.</summary>
    public static int Replaced { get; private set; }

    /// <summary>What the most recent replacement was, for diagnostics; empty until one occurs.</summary>
    public static string LastReplacement { get; private set; } = "";

    static bool _received;
    static string _localCacheFor;
    static ZRoutedRpc _registeredOn;

    /// <summary>Load the local player's discovered set from its customData, seeding it from the gear
    /// in the inventory the first time.</summary>
    static bool LoadLocal(Player p)
    {
        if (p == null) return false;
        if (!p.m_customData.TryGetValue(KeyLocal, out var csv))
        {
            // The first load with no stored key seeds the set from every gear piece in the
            // inventory, worn or not. Writing it back means later loads never re-seed the set.
            csv = string.Join(",", p.GetInventory().GetAllItems()
                .Where(i => i.m_dropPrefab != null && IsGear(i.m_dropPrefab.name))
                .Select(i => i.m_dropPrefab.name).Distinct().OrderBy(x => x).ToArray());
            p.m_customData[KeyLocal] = csv;
        }
        csv = csv ?? "";
        // The set is re-parsed only when the stored string differs from the one last parsed, so
        // Version moves only on a real change. Clearing _localCacheFor when the player changes
        // forces a reload for the new character.
        if (_localCacheFor == csv) return true;
        LocalSet.Clear();
        foreach (var x in csv.Split(',')) if (x.Length > 0) LocalSet.Add(x);
        _localCacheFor = csv;
        Version++;
        return true;
    }

    static float _saveAt, _nextSaveAllowed;

    /// <summary>Persist a newly learned piece. Server mode batches: declare now, save shortly
    /// after — pseudo-instant without a realm round trip per drop.</summary>
    /// <returns>How many pieces were newly learned.</returns>
    public static int Learn(Player p, IEnumerable<string> prefabs)
    {
        if (p == null) return 0;
        var added = new List<string>();
        foreach (var prefab in prefabs)
        {
            if (!IsGear(prefab)) continue;
            if (ServerMode)
            {
                // In server mode a piece is declared only once while pending. Its timestamp lets
                // Scan expire it after 30 seconds, so a piece the server never confirms gets
                // declared again.
                if (!Confirmed.Contains(prefab) && !Unconfirmed.ContainsKey(prefab))
                {
                    Unconfirmed[prefab] = Time.time;
                    added.Add(prefab);
                }
            }
            else
            {
                LoadLocal(p);
                if (LocalSet.Add(prefab)) added.Add(prefab);
            }
        }
        if (added.Count == 0) return 0;
        if (ServerMode)
            ConfirmSoon();
        else
        {
            // The set is written sorted, so the same set always yields the same string and the
            // cache comparison in LoadLocal holds.
            var csv = string.Join(",", LocalSet.OrderBy(x => x).ToArray());
            p.m_customData[KeyLocal] = csv;
            // Marking the freshly written string as parsed keeps the next LoadLocal from
            // rebuilding LocalSet, since it already matches.
            _localCacheFor = csv;
            Announce(added);
        }
        Version++;
        return added.Count;
    }

    public static string LastAnnounce { get; private set; } = "";

    static void Announce(List<string> added)
    {
        if (added.Count == 0 || Player.m_localPlayer == null) return;
        foreach (var prefab in added)
        {
            // Each new piece gets its own chat line, and LastAnnounce ends up holding the last
            // one.
            var line = "Discovered: " + DisplayName(prefab) + " — it can now drop in the world.";
            LastAnnounce = line;
            Chat.instance?.AddString("<color=#73d161>" + line + "</color>");
        }
        // A single piece repeats its line as the toast. Several pieces get one summary toast.
        Toast.Show(added.Count == 1
            ? LastAnnounce
            : $"Discovered {added.Count} items: they can now drop in the world.", Theme.Good, 4);
    }

    public static void ConfirmSoon()
    {
        if (!ServerMode) return;
        // The save time is set only when none is pending, so pieces learned within the 1.5 second
        // window share one save. Tick also waits out a 10 second gap between saves: learning at
        // t=0 saves at 1.5, and learning again at t=3 waits until 11.5.
        if (_saveAt <= 0f) _saveAt = Time.time + 1.5f;
    }

    static void OnServerSet(List<string> prefabs, List<string> fresh)
    {
        // The first reply after connecting only fills the set. Later replies announce the pieces
        // the server reports as newly learned.
        bool firstAnswer = !_received;
        Confirmed.Clear();
        foreach (var p in prefabs) Confirmed.Add(p);
        // Only confirmed prefabs leave the pending list. Others wait for the 30 second expiry in
        // Scan.
        foreach (var p in prefabs) Unconfirmed.Remove(p);
        _received = true;
        Version++;
        // Announce only after-the-fact learning — a connect's initial push shows in the panel.
        if (!firstAnswer) Announce(fresh.Where(Confirmed.Contains).ToList());
    }

    static float _nextScan, _nextAsk, _nextShare;
    public static void Tick()
    {
        DiscoveryServer.Tick();
        // A dedicated server only runs the realm side.
        if (Automation.TestBridge.IsServer) return; // dedicated: no local scan, no panel, no handlers
        // Without a routed RPC or network session, all server-side state is dropped. The next
        // session then starts unready and asks again.
        if (ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            _registeredOn = null;
            _received = false;
            Confirmed.Clear();
            Unconfirmed.Clear();
            Shared.Clear();
            _shareSig = null;
            return;
        }
        // A new ZRoutedRpc instance means a new session, so the handlers must be registered on it
        // again.
        if (_registeredOn != ZRoutedRpc.instance)
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>(ReplyRpc, RPC_Reply);
            _registeredOn.Register<string>(ShareRpc, RPC_Share);
        }
        var p = Player.m_localPlayer;
        if (p == null) return;
        if (_for != p)
        {
            _for = p;
            _localCacheFor = null;
            _nextScan = 0f;
        }

        // The set is requested every 5 seconds until the first answer arrives, and only once a
        // character has been chosen.
        if (ServerMode && !_received && CharacterClient.Chosen && Time.time >= _nextAsk)
        {
            _nextAsk = Time.time + 5f;
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, "list");
        }
        if (ServerMode && _saveAt > 0f && Time.time >= _saveAt && Time.time >= _nextSaveAllowed)
        {
            _saveAt = 0f;
            _nextSaveAllowed = Time.time + 10f;
            CharacterClient.SaveNow();
        }
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 1f;
            Scan(p);
        }
        if (Time.time >= _nextShare)
        {
            _nextShare = Time.time + 3f;
            SharePartySet(p);
        }
        DiscoveryPanel.Tick();
    }

    static void Scan(Player p)
    {
        var inv = p.GetInventory();
        // Scanning waits for the server's set. Before it arrives, every carried piece would look
        // undiscovered and be declared again.
        if (inv == null || !Ready) return;
        // Pending entries older than 30 seconds are dropped, so the loop below can declare them
        // again.
        foreach (var k in Unconfirmed.Where(kv => Time.time - kv.Value > 30f).Select(kv => kv.Key).ToList())
            Unconfirmed.Remove(k);
        HashSet<string> found = null;
        long me = p.GetPlayerID();
        string name = p.GetPlayerName();
        foreach (var item in inv.GetAllItems())
        {
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            if (prefab == null || !IsGear(prefab) || IsDiscovered(p, prefab) || Unconfirmed.ContainsKey(prefab)) continue;
            // This matches CraftedBy, applied to the live item's crafter fields.
            bool mine = (me != 0 && item.m_crafterID == me)
                     || (!string.IsNullOrEmpty(item.m_crafterName)
                         && string.Equals(item.m_crafterName, name, StringComparison.OrdinalIgnoreCase));
            if ((Worn(item) || mine) && (found == null || !found.Contains(prefab)))
                (found ??= new HashSet<string>()).Add(prefab);
        }
        if (found != null) Learn(p, found);
    }

    /// <summary>Ask the server for this character's discovered set.</summary>
    public static void RequestSet()
    {
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(ReqRpc, "list");
    }

    static void RPC_Reply(long sender, ZPackage pkg)
    {
        int n = pkg.ReadInt();
        var prefabs = new List<string>();
        for (int k = 0; k < n; k++) prefabs.Add(pkg.ReadString());
        int m = pkg.ReadInt();
        var fresh = new List<string>();
        for (int k = 0; k < m; k++) fresh.Add(pkg.ReadString());
        OnServerSet(prefabs, fresh);
    }

    static string _shareSig;
    /// <summary>Each party member's shared set, keyed by peer. Sets are only sent when the roster or
    /// the local knowledge changed, or a minute has passed.</summary>
    static readonly Dictionary<long, HashSet<string>> Shared = new Dictionary<long, HashSet<string>>();

    /// <summary>What a simulated member's character knows (name → prefabs).</summary>
    public static readonly Dictionary<string, HashSet<string>> Simulated = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

    static void SharePartySet(Player p)
    {
        // Outside a party there is nothing to share, and stale shares are dropped.
        if (!PartyManager.InParty)
        {
            if (Shared.Count > 0) Shared.Clear();
            _shareSig = null;
            return;
        }
        // Drop shares from peers no longer in the party.
        foreach (var peer in Shared.Keys.Where(peer => !PartyManager.Members.Any(m => !m.Simulated && m.PeerId == peer)).ToList()) Shared.Remove(peer);
        if (!Ready) return;
        var others = PartyManager.Members.Where(m => !m.Simulated && !PartyManager.Self(m)).ToList();
        // The signature combines the roster, Version and the minute bucket. At Time.time 125 the
        // bucket is 2, so an unchanged party still gets a resend once a minute.
        var sig = string.Join(",", others.Select(m => m.Key).OrderBy(x => x).ToArray())
            + "|" + Version + "|" + (int)(Time.time / 60f);
        if (sig == _shareSig) return;
        _shareSig = sig;
        var mine = string.Join(",", Known(p).OrderBy(x => x).ToArray());
        foreach (var m in others) ZRoutedRpc.instance.InvokeRoutedRPC(m.PeerId, ShareRpc, mine);
    }
    static void RPC_Share(long sender, string list)
    {
        // Shares from senders outside the party are ignored.
        if (!PartyManager.Members.Any(m => !m.Simulated && m.PeerId == sender)) return;
        var set = new HashSet<string>();
        foreach (var x in (list ?? "").Split(',')) if (x.Length > 0) set.Add(x);
        Shared[sender] = set;
    }

    public static bool MemberKnows(PartyMember m, string prefab)
    {
        if (!IsGear(prefab)) return true;
        if (PartyManager.Self(m)) return IsDiscovered(Player.m_localPlayer, prefab);
        // A simulated member with no entry counts as knowing everything.
        if (m.Simulated) return !Simulated.TryGetValue(m.Name ?? "", out var kn) || kn == null || kn.Contains(prefab);
        // A real member whose share hasn't arrived yet counts as knowing nothing.
        return Shared.TryGetValue(m.PeerId, out var set) && set.Contains(prefab);
    }
    public static bool CanReceive(ItemDrop.ItemData item, PartyMember member)
    {
        if (On && member != null && IsUnassignedWorldDrop(item))
            return MemberKnows(member, item.m_dropPrefab != null ? item.m_dropPrefab.name : null);
        return true;
    }
    /// <summary>An open-world drop not yet assigned to anyone — the class of loot discovery gates.</summary>
    public static bool IsUnassignedWorldDrop(ItemDrop.ItemData item) =>
        item != null && item.m_customData.TryGetValue(KeyWorld, out var f) && f == Unassigned;

    /// <summary>Who may receive THIS kill's drops, as a prefab predicate for a drop bag's
    /// lifetime: open-world gear goes to members it's been discovered for; other loot stays
    /// shared. Null when there's nothing to filter (discovery off, or a dungeon/raid drop).</summary>
    public static Func<string, bool> ForKill(KillInfo victim)
    {
        // Null means no filtering: discovery is off, or the kill was in a dungeon or inside a raid
        // area.
        if (!On || victim == null || victim.Dungeon || RaidDefs.Find(victim.Position, out _, out _)) return null;
        var killer = Player.m_localPlayer;
        if (!PartyManager.InParty || PartyManager.Mode == LootMode.FreeForAll)
            return prefab => IsDiscovered(killer, prefab);
        // The roster is captured at kill time, so the predicate stays fixed for the drop bag's
        // lifetime.
        var members = PartyManager.Members.ToList();
        return prefab => members.Any(m => MemberKnows(m, prefab));
    }
    /// <summary>Gear passes only once EVERY party member has discovered the piece; outside a party
    /// or in free-for-all, only the killer's set counts.</summary>
    public static Func<string, bool> CollectedByAll(Player killer)
    {
        if (!PartyManager.InParty || PartyManager.Mode == LootMode.FreeForAll)
            return prefab => IsDiscovered(killer, prefab);
        var members = PartyManager.Members.ToList();
        return prefab => members.All(m => MemberKnows(m, prefab));
    }

    /// <summary>The fraction of the recipe's first material handed out for an undiscovered piece, by rarity.</summary>
    static float MaterialShare(Rarity r) => r switch
    {
        Rarity.Uncommon => 0.5f,
        Rarity.Rare => 0.75f,
        Rarity.Epic => 1f,
        Rarity.Legendary => 1f,
        _ => 0.25f
    };

    /// <summary>The prefab's enabled recipe, or null when it has none.</summary>
    public static Recipe RecipeOf(string prefab)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(prefab)) return null;
        return ObjectDB.instance.m_recipes.FirstOrDefault(r =>
            r != null && r.m_item != null && r.m_item.gameObject.name == prefab && r.m_enabled);
    }

    public static ItemDrop.ItemData Replacement(Player p, string prefab, Rarity rarity, int tier) =>
        Replacement(p, prefab, rarity, tier, out _);

    /// <summary>Convert an undiscovered gear prefab into a share of its recipe's first material, so
    /// drops never hand out unlearned gear. Falls back to gold (the piece's sell price) when the
    /// piece has no material recipe; then the result is null.</summary>
    public static ItemDrop.ItemData Replacement(Player p, string prefab, Rarity rarity, int tier, out long goldInstead)
    {
        goldInstead = 0;
        // Counted on both paths, material or gold.
        Replaced++;
        var name = DisplayName(prefab);
        var recipe = RecipeOf(prefab);
        var material = recipe?.m_resources?.FirstOrDefault(r => r != null && r.m_resItem != null && r.m_amount > 0);
        if (material != null)
        {
            int maxStack = Mathf.Max(1, material.m_resItem.m_itemData.m_shared.m_maxStackSize);
            // The amount is the first material's count times the rarity share, rounded and kept
            // between 1 and the stack size. For 5 ore: Rare gives 3.75, rounded to 4, and common
            // gives 1.25, rounded to 1.
            int amount = Mathf.Clamp(Mathf.RoundToInt(material.m_amount * MaterialShare(rarity)), 1, maxStack);
            var materialPrefab = material.m_resItem.gameObject.name;
            var item = ItemCodec.NewItem(materialPrefab, amount, 1);
            if (item != null)
            {
                LastReplacement = $"{materialPrefab} x{amount} for {prefab}";
                Tell(p, $"Undiscovered: {name}. {ItemCodec.DisplayName(item)} x{amount} instead: craft or equip one to find it in the world.");
                return item;
            }
        }
        var gear = LootRoller.MakeGear(prefab, tier, rarity, ItemRole.Any, false);
        // Gold is the rolled piece's sell price, at least 1. If no piece can be made, it is 10 ×
        // (1 + tier), so tier 2 gives 30.
        int gold = gear != null ? Mathf.Max(1, LootRoller.SellPrice(gear)) : 10 * (1 + tier);
        goldInstead = gold;
        // Gold is credited here and null is returned, so the caller gives no item.
        if (p != null) ValheimMMO.Currency.Gold.Add(p, gold, false);
        var price = ValheimMMO.Currency.Economy.Format(gold, false);
        LastReplacement = price + " for " + prefab;
        Tell(p, "Undiscovered: " + name + ". " + price + " instead: craft or equip one to find it in the world.");
        return null;
    }

    static void Tell(Player p, string text)
    {
        if (p != null && p == Player.m_localPlayer)
            p.Message(MessageHud.MessageType.TopLeft, "<color=#ff9e40>" + text + "</color>");
    }

    /// <summary>The local player takes an unassigned world drop: undiscovered gear is replaced,
    /// anything else is claimed in the player's name.</summary>
    public static ItemDrop.ItemData Receive(ItemDrop.ItemData item)
    {
        if (!IsUnassignedWorldDrop(item)) return item;
        var p = Player.m_localPlayer;
        if (p == null) return item;
        var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (On && !IsDiscovered(p, prefab))
        {
            // A missing or unparseable tier counts as 0.
            int tier = item.m_customData.TryGetValue("ValheimMMO.Tier", out var raw) && int.TryParse(raw, out var t) ? t : 0;
            return Replacement(p, prefab, LootRoller.GetRarity(item), tier);
        }
        // Stamping the taker's name takes the drop out of the unassigned class. WorldDropOf still
        // matches it for this character.
        item.m_customData[KeyWorld] = p.GetPlayerName();
        return item;
    }

    /// <summary>Hands an unassigned open-world gear drop only to party members who have discovered it.
    /// False when the drop needs no special handling (everyone knows it, or it isn't gated).</summary>
    public static bool DistributeInParty(ItemDrop.ItemData item, Vector3 position)
    {
        if (!On || !PartyManager.InParty || PartyManager.Mode == LootMode.FreeForAll || !IsUnassignedWorldDrop(item)) return false;
        var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (!IsGear(prefab)) return false;
        var eligible = PartyManager.Members.Where(m => MemberKnows(m, prefab)).ToList();
        // If every member knows the piece, normal distribution handles it.
        if (eligible.Count == PartyManager.Members.Count) return false;
        // If nobody knows it, it goes to the loot window instead of a member.
        if (eligible.Count == 0)
        {
            LootWindow.Add(item, position);
            return true;
        }
        bool notable = LootRoller.GetRarity(item) >= Rarity.Uncommon;
        if (PartyManager.Mode == LootMode.MasterLooter && notable)
        {
            MasterLoot.Add(item);
            return true;
        }
        // Only reservers who have discovered the piece count. Master looter never uses reserves,
        // and its notable drops were already sent to MasterLoot.
        var reservers = SoftReserve.ReserversOf(item).Where(r => eligible.Any(e => e.Key == r.Key)).ToList();
        if (PartyManager.Mode != LootMode.MasterLooter && reservers.Count > 0)
        {
            LootRolls.Start(item, position, reservers, null);
            return true;
        }
        if (PartyManager.Mode == LootMode.NeedGreed && notable)
        {
            LootRolls.Start(item, position, eligible, ItemCodec.DisplayName(item) + ": only those who have discovered it roll");
            return true;
        }
        // At most one round-robin pass over the roster. If no eligible member comes up, the first
        // eligible member gets the drop.
        for (int k = 0; k < PartyManager.Members.Count; k++)
        {
            var m = PartyManager.NextRoundRobin(position);
            if (m != null && eligible.Any(e => e.Key == m.Key))
            {
                LootDistributor.GiveTo(m, item, position);
                return true;
            }
        }
        LootDistributor.GiveTo(eligible[0], item, position);
        return true;
    }

    static Player _for;

    static Dictionary<string, string> _prefabByShared;

    /// <summary>An item's data names exactly one prefab — live drops have m_dropPrefab, containers
    /// deserialize to fresh data without it, and both carry the one shared data the prefab was built
    /// from, so that data's name is the key.</summary>
    public static string PrefabOf(ItemDrop.ItemData item)
    {
        if (item == null) return null;
        if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
        if (ObjectDB.instance == null || item.m_shared == null) return null;
        // The map is rebuilt while empty, so a call made before ObjectDB held items doesn't leave
        // it empty for good. When shared names repeat, the first prefab wins.
        if (_prefabByShared == null || _prefabByShared.Count == 0)
        {
            _prefabByShared = new Dictionary<string, string>();
            foreach (var go in ObjectDB.instance.m_items)
            {
                if (go != null && IsGear(go.name) && go.GetComponent<ItemDrop>() is var drop && drop != null
                    && !_prefabByShared.ContainsKey(drop.m_itemData.m_shared.m_name))
                    _prefabByShared[drop.m_itemData.m_shared.m_name] = go.name;
            }
        }
        return _prefabByShared.TryGetValue(item.m_shared.m_name, out var prefab) ? prefab : null;
    }

    public static string DisplayName(string prefab)
    {
        var go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        var drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || Localization.instance == null) return prefab;
        return Localization.instance.Localize(drop.m_itemData.m_shared.m_name);
    }

    public static string TooltipLine(ItemDrop.ItemData item)
    {
        var prefab = PrefabOf(item);
        var p = Player.m_localPlayer;
        if (!On || p == null || !IsGear(prefab)) return null;
        if (IsDiscovered(p, prefab))
            return "<color=#73d161>Discovered</color>";
        return Unconfirmed.ContainsKey(prefab)
            ? "<color=#ada18c>Discovered (being confirmed by the realm)</color>"
            : "<color=#ff9e40>Undiscovered: craft or equip one to find it in the world</color>";
    }

    /// <summary>Appends the discovery line to gear tooltips.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    static void ItemData_GetTooltip(ItemDrop.ItemData item, ref string __result)
    {
        string extra;
        // Any failure here leaves the game's tooltip untouched.
        try { extra = TooltipLine(item); }
        catch (Exception) { return; }
        // Trailing newlines are trimmed so the discovery line isn't preceded by a blank line.
        if (extra != null) __result = (__result ?? "").TrimEnd('\n') + "\n" + extra;
    }
}
