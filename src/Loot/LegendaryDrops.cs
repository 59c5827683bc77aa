using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Party;
using ValheimMMO.Progression;
using ValheimMMO.Raids;
using ValheimMMO.Server;
using ValheimMMO.Social;
using ValheimMMO.Territory;
using ValheimMMO.World;

namespace ValheimMMO.Loot;

/// <summary>
/// Legendary gear: an eligible kill (a raid boss, or with RaidsOnly off an Elite, Champion or
/// boss in the level range) has a small chance to drop a [Legendary] item of a participant's
/// class. The server rolls against its own record of the kill where it has one, keeps a
/// legendaries_&lt;world&gt;.json ledger of every drop with its serial, finder, owner and date,
/// plus each character's bad-luck counter, and announces every drop to everyone.
/// Luck: each eligible kill a character gets without a legendary adds its chance to their luck,
/// and a legendary of their class resets it.
/// </summary>
[HarmonyPatch]
public static class LegendaryDrops
{
    private const string KillRpc = nameof(ValheimMMO) + "_LegendaryKill";
    private const string DropRpc = nameof(ValheimMMO) + "_LegendaryDrop";
    private const string FeedRpc = nameof(ValheimMMO) + "_LegendaryFeed";
    private const string ClaimRpc = nameof(ValheimMMO) + "_LegendaryClaim";
    private const int Kept = 100;

    public static ConfigEntry<int> MinLevel, MaxLevel;
    public static ConfigEntry<float> EliteChance, ChampionChance, BossChance,
        BadLuckFactor, BadLuckMax;
    public static ConfigEntry<bool> RaidsOnly;
    private static ConfigEntry<bool> _enabledCfg;
    public static bool Enabled => _enabledCfg?.Value != false;

    public static void Bind(ConfigFile config)
    {
        _enabledCfg = ServerConfig.Bind(config, "Legendary", "Enabled", true,
            "Legendary items can drop; off: no kill rolls for one (legendaries already owned keep working)");
        MinLevel = ServerConfig.Bind(config, "Legendary", "MinLevel", 40,
            "Lowest creature level that can drop a legendary");
        MaxLevel = ServerConfig.Bind(config, "Legendary", "MaxLevel", 63,
            "Highest creature level that can drop a legendary (60 + the Champion bonus)");
        EliteChance = ServerConfig.Bind(config, "Legendary", "EliteChance", 0.001f,
            "Chance per Elite kill (0.001 = 1 in 1000)");
        ChampionChance = ServerConfig.Bind(config, "Legendary", "ChampionChance", 0.005f,
            "Chance per Champion kill (0.005 = 1 in 200)");
        BossChance = ServerConfig.Bind(config, "Legendary", "RaidBossChance", 0.03f,
            "Chance per raid boss kill (0.03 = 1 in 33; the old BossChance setting is no longer read)");
        RaidsOnly = ServerConfig.Bind(config, "Legendary", "RaidsOnly", true,
            "Legendaries are raid loot: only raid bosses can drop one (never the open world or 5-player dungeons); off: Elites, Champions and bosses 40-63 anywhere");
        BadLuckFactor = ServerConfig.Bind(config, "Legendary", "BadLuckFactor", 2f,
            "Bad-luck protection: each eligible kill without a legendary adds its chance to the character's luck; odds are multiplied by 1 + factor x luck (0 = off)");
        BadLuckMax = ServerConfig.Bind(config, "Legendary", "BadLuckMax", 3f,
            "Bad-luck protection: the highest odds multiplier");
    }

    /// <summary>Stops a reporter asking for an unbounded amount of bad luck: boss kills the
    /// server never observed are rationed per reporter.</summary>
    public const int UnseenBossPerHour = 4;

    private static readonly List<Seen> Observed = new();
    private static readonly Dictionary<long, float> LastKill = new();
    private static readonly Dictionary<string, Queue<float>> UnseenBoss =
        new(StringComparer.OrdinalIgnoreCase);

    internal static bool UnseenBossAllowed(string what, string finder)
    {
        string key = what + "|" + finder;
        if (!UnseenBoss.TryGetValue(key, out var times)) UnseenBoss[key] = times = new Queue<float>();
        float now = Time.realtimeSinceStartup;
        while (times.Count > 0 && now - times.Peek() > 3600f) times.Dequeue();
        if (times.Count >= UnseenBossPerHour) return false;
        times.Enqueue(now);
        return true;
    }

    /// <summary>The announcement feed, oldest first, kept for new joiners.</summary>
    public static readonly List<string> Announced = new();

    /// <summary>The drops in the current world's ledger (owners included), empty through a
    /// client.</summary>
    public static IEnumerable<Drop> Drops => _ledger?.Drops ?? Enumerable.Empty<Drop>();

    /// <summary>A character's bad-luck counter, 0 when there's no ledger (through a client).</summary>
    public static float LuckOf(string name) =>
        _ledger != null && name != null && _ledger.Luck.TryGetValue(name, out var l) ? l : 0f;

    /// <summary>Sets a character's bad-luck counter (server console) and saves it.</summary>
    public static void SetLuck(string name, float luck)
    {
        if (_ledger == null || name == null) return;
        _ledger.Luck[name] = Mathf.Max(0f, luck);
        _dirty = true;
    }

    /// <summary>Whether the current ledger holds a drop with this serial.</summary>
    public static bool KnownSerial(string serial) =>
        _ledger != null && !string.IsNullOrEmpty(serial) && _ledger.Drops.Any(d => d.Serial == serial);

    /// <summary>Adds transferred drops the ledger doesn't know yet, owned by
    /// <paramref name="owner"/>; returns how many were added.</summary>
    public static int TransferImport(IEnumerable<Drop> drops, string owner)
    {
        if (_ledger == null || drops == null) return 0;
        int added = 0;
        foreach (var drop in drops.Where(d => d != null && !string.IsNullOrEmpty(d.Serial)))
        {
            if (KnownSerial(drop.Serial)) continue;
            drop.Owner = owner;
            _ledger.Drops.Add(drop);
            added++;
        }
        if (added > 0) SaveLedger();
        return added;
    }

    /// <summary>Removes the drops owned by <paramref name="owner"/>, which went with them to
    /// another realm; returns how many were removed.</summary>
    public static int TransferForget(string owner)
    {
        if (_ledger == null || owner == null) return 0;
        int removed = _ledger.Drops.RemoveAll(d => string.Equals(d.Owner, owner, StringComparison.OrdinalIgnoreCase));
        if (removed > 0) SaveLedger();
        return removed;
    }

    /// <summary>Who a serial is bound to, null when unknown or unowned.</summary>
    public static string OwnerOf(string serial)
    {
        var ledger = _ledger;
        if (ledger == null) return null;
        return ledger.Drops.FirstOrDefault(d => d.Serial == serial)?.Owner;
    }

    /// <summary>A ledger file entry. The server's, written when a legendary is pulled.</summary>
    public class Drop
    {
        public string Serial, Id, Finder, FinderClass, Source, Owner;
        public int Tier, FinderLevel, SourceLevel;
        public long At;
        public bool Verified;
        /// <summary>Found with a party.</summary>
        public bool Party;
    }

    private class Ledger
    {
        public Dictionary<string, float> Luck = new(StringComparer.OrdinalIgnoreCase);
        public List<Drop> Drops = new();
    }

    private static Ledger _ledger;
    private static string _world;

    /// <summary>Luck changed and not yet written: the save is deferred so a failed roll doesn't
    /// write the file per creature. Flushed at most once per 30 s and when leaving the world.</summary>
    private static bool _dirty;
    private static float _nextSave;

    private static string PathFor(string world)
    {
        var safe = System.Text.RegularExpressions.Regex.Replace(world, @"[^A-Za-z0-9_\-]", "_");
        return System.IO.Path.Combine(System.IO.Path.Combine(Paths.ConfigPath, "ValheimMMO"),
            "legendaries_" + safe + ".json");
    }

    private static void LoadLedger(string world)
    {
        _world = world;
        var path = PathFor(world);
        try
        {
            _ledger = AtomicFile.Load(path, "LegendaryDrops", JsonConvert.DeserializeObject<Ledger>)
                      ?? new Ledger();
            _ledger.Luck = new Dictionary<string, float>(
                _ledger.Luck ?? new Dictionary<string, float>(), StringComparer.OrdinalIgnoreCase);
            if (_ledger.Drops == null) _ledger.Drops = new List<Drop>();
        }
        catch (Exception e)
        {
            // Copied aside as .bad before an empty ledger replaces it: the drops are who-owns-what
            // of items already out there, and the luck counters are the game's save.
            Plugin.Log.LogError($"Legendaries: could not read {path}: {e.Message}");
            try { System.IO.File.Copy(path, path + ".bad", true); } catch { }
            _ledger = new Ledger();
        }
        Plugin.Log.LogInfo(
            $"Legendaries: ledger for {world}: {_ledger.Drops.Count} dropped so far");
    }

    /// <summary>Writes the ledger if it has unsaved changes.</summary>
    internal static void FlushIfDirty()
    {
        if (_dirty) SaveLedger();
    }

    private static void SaveLedger()
    {
        _dirty = false;
        if (_ledger == null || _world == null) return;
        var path = PathFor(_world);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        AtomicFile.WriteAllText(path, JsonConvert.SerializeObject(_ledger, Formatting.Indented));
    }

    private static ZRoutedRpc _registeredOn;

    public static void Tick()
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            _registeredOn = null;
            if (_dirty) SaveLedger();
            _ledger = null;
            _world = null;
            return;
        }
        // Every routed RPC needs its registrations again on a fresh instance.
        if (!ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
        {
            _registeredOn = ZRoutedRpc.instance;
            _registeredOn.Register<ZPackage>(KillRpc,
                (sender, pkg) =>
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Kill(sender, pkg);
                });
            _registeredOn.Register<string>(ClaimRpc,
                (sender, serial) =>
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer()) RPC_Claim(sender, serial);
                });
            _registeredOn.Register<ZPackage>(DropRpc, RPC_Drop);
            _registeredOn.Register<string>(FeedRpc,
                (sender, text) =>
                {
                    if (FromServer(sender) && Player.m_localPlayer != null) ShowFeed(text);
                });
        }
        if (!ZNet.instance.IsServer()) return;
        var world = ZNet.instance.GetWorldName();
        if (!string.IsNullOrEmpty(world) && world != _world) LoadLedger(world);
        if (_dirty && Time.time >= _nextSave)
        {
            _nextSave = Time.time + 30f;
            SaveLedger();
        }
        // Observed deaths no kill report matched in time.
        if (Observed.Count > 0)
            Observed.RemoveAll(s => Time.time - s.At > 60f);
    }

    private static bool FromServer(long sender)
    {
        if (ZNet.instance == null) return false;
        if (ZNet.instance.IsServer()) return sender == ZNet.GetUID();
        var peer = ZNet.instance.GetServerPeer();
        return peer != null && sender == peer.m_uid;
    }

    /// <summary>The base chance for a kill, 0 for anything not eligible at all.</summary>
    public static float BaseChance(bool boss, MobRank rank) =>
        boss ? BossChance?.Value ?? 0.04f
        : rank == MobRank.Champion ? ChampionChance?.Value ?? 0.005f
        : rank == MobRank.Elite ? EliteChance?.Value ?? 0.001f
        : 0f;

    /// <summary>A boss whose kill sits inside a raid zone is a raid boss.</summary>
    public static bool IsRaidBoss(KillInfo k) =>
        k != null && k.Boss && RaidDefs.Find(k.Position, out _, out _);

    /// <summary>Whether a kill is worth a roll at all. Champions and elites carry their
    /// inflated level plus the Champion bonus, so the ceiling is 60 + the bonus either way.</summary>
    public static bool Eligible(KillInfo k) =>
        Enabled
        && k is { Summoned: false }
        && k.Level >= (MinLevel?.Value ?? 40)
        && k.Level <= (MaxLevel?.Value ?? 63)
        && BaseChance(k.Boss, k.MobRank) > 0f
        && (RaidsOnly == null || !RaidsOnly.Value || IsRaidBoss(k));

    /// <summary>The multiplier bad luck puts on the base chance: 1 with the factor at 0.</summary>
    public static float LuckMultiplier(float luck) =>
        Mathf.Min(BadLuckMax?.Value ?? 3f, 1f + (BadLuckFactor?.Value ?? 2f) * Mathf.Max(0f, luck));

    /// <summary>A player killed an eligible creature (client side): ask the server for a roll.
    /// The server's own record of the kill decides it where it has one.</summary>
    public static void OnKill(Player killer, KillInfo victim)
    {
        if (killer == null || !Eligible(victim) || ZRoutedRpc.instance == null) return;
        SendKill(killer, victim, 0, "", 0);
    }

    /// <summary>Asks the server for a kill roll; <paramref name="force"/> with its id and tier
    /// asks for a specific legendary (0 = normal), honoured only with the server's test bridge on.</summary>
    public static void SendKill(Player killer, KillInfo victim, int force, string forceId, int forceTier)
    {
        var pkg = new ZPackage();
        victim.Write(pkg);
        var d = ProgressionData.Get(killer);
        pkg.Write(d.ClassId ?? "");
        pkg.Write(d.Level);
        // Party members: each may roll too, with their own class's legendary on a win.
        var nearby = PartyManager.Members
            .Where(m => !PartyManager.Self(m)).ToList();
        pkg.Write(nearby.Count);
        foreach (var m in nearby)
        {
            pkg.Write(m.Name ?? "");
            pkg.Write(m.ClassId ?? "");
            pkg.Write(m.Simulated);
        }
        pkg.Write(force);
        pkg.Write(forceId ?? "");
        pkg.Write(forceTier);
        // Handled on the server only (the handler's IsServer guard).
        ZRoutedRpc.instance.InvokeRoutedRPC(KillRpc, pkg);
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    [HarmonyPrefix]
    private static void Character_OnDeath(Character __instance, HitData ___m_lastHit)
    {
        // Server only: records creatures a player killed, for kill reports to be matched against.
        if (ZNet.instance == null || !ZNet.instance.IsServer()
            || __instance.IsPlayer() || __instance.IsTamed() || ___m_lastHit == null) return;
        if (!(___m_lastHit.GetAttacker() is Player)) return;
        var nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        Observed.Add(new Seen
        {
            Prefab = Utils.GetPrefabName(__instance.gameObject),
            Position = __instance.transform.position,
            Level = MobLevels.EffectiveLevel(__instance),
            Rank = (int)MobLevels.GetRank(__instance),
            Boss = __instance.IsBoss(),
            Summoned = MobLevels.IsSummoned(__instance),
            KillerPeer = ___m_lastHit.m_attacker.UserID,
            At = Time.time
        });
        if (Observed.Count > 300) Observed.RemoveAt(0);
    }

    /// <summary>Finds the server's own record of a kill the client reported: same prefab, nearby,
    /// recent, and killed by whoever sent the report. Claims the record so a second report of the
    /// same kill can't reuse it, and takes level, rank, boss and summoned flags from it.</summary>
    internal static bool MatchDeath(long sender, KillInfo info)
    {
        var s = Observed.FirstOrDefault(x => !x.LootUsed && x.KillerPeer == sender
            && x.Prefab == info.Prefab && Vector3.Distance(x.Position, info.Position) < 30f
            && Time.time - x.At < 30f);
        if (s == null) return false;
        s.LootUsed = true;
        info.Level = s.Level;
        info.Rank = s.Rank;
        info.Boss = s.Boss;
        info.Summoned = s.Summoned;
        return true;
    }

    private static string NameOf(long sender)
    {
        var rec = CharacterServer.CharacterOf(sender);
        // Falls back to the peer's name, and on the host to the local player's.
        var name = rec ?? ZNet.instance.GetPeer(sender)?.m_playerName;
        if (string.IsNullOrEmpty(name) && sender == ZNet.GetUID() && Player.m_localPlayer != null)
            name = Player.m_localPlayer.GetPlayerName();
        return !string.IsNullOrEmpty(name) ? name : null;
    }

    private static void RPC_Kill(long sender, ZPackage pkg)
    {
        if (_ledger == null) return;
        Requests++;
        // One report per player per quarter second.
        if (LastKill.TryGetValue(sender, out var at)
            && Time.realtimeSinceStartup - at < 0.25f) { Rejected++; return; }
        LastKill[sender] = Time.realtimeSinceStartup;
        var finder = NameOf(sender);
        if (finder == null) { Rejected++; return; }
        var info = KillInfo.Read(pkg);
        var finderClass = pkg.ReadString();
        var finderLevel = pkg.ReadInt();
        var count = Mathf.Clamp(pkg.ReadInt(), 0, 30);
        var nearby = new List<Participant>();
        for (int i = 0; i < count; i++)
            nearby.Add(new Participant
            {
                Name = pkg.ReadString(), ClassId = pkg.ReadString(), Simulated = pkg.ReadBool()
            });
        // A forced roll is honoured only with the server's test bridge on.
        var force = pkg.ReadInt();
        var forceId = pkg.ReadString();
        var forceTier = pkg.ReadInt();
        bool testBridge = Automation.TestBridge.Enabled;
        if (!testBridge) { force = 0; forceId = ""; forceTier = 0; }
        // What the SERVER saw this player kill is what the level and rank come from when it saw
        // it; otherwise the client's report stands, within the limits below.
        var observed = Observed.FirstOrDefault(s => !s.Used && s.KillerPeer == sender
            && s.Prefab == info.Prefab && Vector3.Distance(s.Position, info.Position) < 30f
            && Time.time - s.At < 30f);
        // With the server's world simulation live (not hybrid), a kill it didn't see is refused.
        bool simOn = ServerSimulation.Enabled && !ServerSimulation.HybridNow;
        if (observed != null)
        {
            observed.Used = true;
            info.Level = observed.Level;
            info.Rank = observed.Rank;
            info.Boss = observed.Boss;
            info.Summoned = observed.Summoned;
        }
        else
        {
            if (simOn && force == 0)
            {
                Rejected++;
                Plugin.Log.LogWarning(
                    $"Legendaries: {finder} reported a kill of {info.Prefab} the server didn't see");
                return;
            }
            if (force == 0 && info.Boss && !UnseenBossAllowed("legendary", finder))
            {
                Rejected++;
                Plugin.Log.LogWarning(
                    $"Legendaries: {finder} reported more than {UnseenBossPerHour} boss kills in an hour the server didn't see ({info.Prefab}); refused");
                return;
            }
        }
        if (force == 0 && !Eligible(info)) { Rejected++; return; }
        // The finder, and each reported member really in the finder's party (any member with
        // the test bridge on), with classes as the server knows them.
        var parts = new List<Participant> { new() { Name = finder, ClassId = ClassFor(finder, finderClass) } };
        foreach (var p in nearby)
        {
            if (string.IsNullOrEmpty(p.Name)
                || parts.Any(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase))) continue;
            bool real = !p.Simulated && PartyRegistry.SameParty(finder, p.Name);
            if (real || testBridge)
                parts.Add(new Participant { Name = p.Name, ClassId = real ? ClassFor(p.Name, p.ClassId) : p.ClassId, Simulated = p.Simulated });
        }
        Roll(sender, finder, parts, info, observed != null, force, forceId, forceTier,
            finderClass, finderLevel, null);
    }

    /// <summary>Server path: rolls legendary loot for a boss kill the server itself saw, using
    /// the same Roll() core as the creature-kill path. <paramref name="names"/> is every
    /// participant (the finder first), classes resolved from character records with
    /// <paramref name="classIds"/> as the fallback.</summary>
    public static bool RollForServerKill(long finderPeer, List<string> names, List<string> classIds,
        string prefab, string source, int level, Vector3 position)
    {
        if (_ledger == null || ZNet.instance == null || !ZNet.instance.IsServer()
            || names == null || names.Count == 0 || finderPeer == 0) return false;
        var info = new KillInfo
        {
            Prefab = prefab ?? "", Name = source ?? "", Level = level, Rank = 0,
            Boss = true, Position = position
        };
        if (!Eligible(info)) return false;
        Requests++;
        var parts = new List<Participant>();
        for (int i = 0; i < names.Count; i++)
        {
            if (string.IsNullOrEmpty(names[i])) continue;
            if (parts.Any(p => string.Equals(p.Name, names[i], StringComparison.OrdinalIgnoreCase))) continue;
            parts.Add(new Participant
            {
                Name = names[i],
                ClassId = ClassFor(names[i], classIds != null && i < classIds.Count ? classIds[i] : "")
            });
        }
        var finder = parts[0].Name;
        var finderLevel = CharacterServer.ByName(finder)?.Level ?? 0;
        return Roll(finderPeer, finder, parts, info, true, 0, "", 0, parts[0].ClassId, finderLevel, source);
    }

    /// <summary>The shared core of both kill paths: the luck roll, the class pick, the ledger
    /// entry, every participant's luck bookkeeping, the announcement, and the routed send of
    /// the item spec to the finder.</summary>
    private static bool Roll(long finderPeer, string finder, List<Participant> parts, KillInfo info,
        bool verified, int force, string forceId, int forceTier,
        string clientClass, int clientLevel, string sourceName)
    {
        float baseChance = BaseChance(info.Boss, info.MobRank);
        // The best luck among the participants decides the whole roll.
        float luck = parts.Max(x => LuckOf(x.Name));
        if (force == 0 && UnityEngine.Random.value >= baseChance * LuckMultiplier(luck))
        {
            foreach (var p in parts.Where(x => !x.Simulated))
                _ledger.Luck[p.Name] = LuckOf(p.Name) + baseChance;
            _dirty = true;
            return false;
        }
        var def = Legendaries.Get(forceId) ?? Choose(parts);
        if (def == null) { Plugin.Log.LogWarning("Legendaries: no legendary for the classes present"); return false; }
        var tier = forceTier > 0 ? forceTier : Legendaries.ClampTier(Zones.TierForLevel(info.Level));
        var serial = Guid.NewGuid().ToString("N").Substring(0, 12);
        // Luck resets on finding your own class; for the rest every eligible character's luck
        // ticks up again.
        foreach (var p in parts.Where(x => !x.Simulated))
            _ledger.Luck[p.Name] = p.ClassId == def.ClassId ? 0f : LuckOf(p.Name) + baseChance;
        var rec = CharacterServer.ByName(finder);
        var source = sourceName ?? SourceName(info);
        var drop = new Drop
        {
            Serial = serial, Id = def.Id, Tier = tier,
            Finder = finder, FinderClass = rec?.ClassId ?? clientClass,
            FinderLevel = rec?.Level ?? clientLevel, Source = source,
            SourceLevel = info.Level,
            At = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Verified = verified,
            Party = parts.Count > 1
        };
        _ledger.Drops.Add(drop);
        SaveLedger();
        var pkg = new ZPackage();
        pkg.Write(serial);
        pkg.Write(def.Id);
        pkg.Write(tier);
        pkg.Write(finder);
        pkg.Write(source);
        pkg.Write(info.Position);
        ZRoutedRpc.instance.InvokeRoutedRPC(finderPeer, DropRpc, pkg);
        Social.Highlights.OnLegendary(finder, def.Name, source, drop.FinderLevel);
        var who = Who(finder, drop.FinderLevel, drop.FinderClass);
        Announce(drop.Party
            ? $"LEGENDARY! {who} and their party found [{def.Name}] on {source} (Lv {info.Level})!"
            : $"LEGENDARY! {who} found [{def.Name}] on {source} (Lv {info.Level})!");
        return true;
    }

    /// <summary>The class the server's record holds for a name, else the fallback.</summary>
    private static string ClassFor(string name, string fallback)
    {
        var classId = CharacterServer.ByName(name)?.ClassId;
        return !string.IsNullOrEmpty(classId) ? classId : fallback ?? "";
    }

    private static Legendaries.Def Choose(List<Participant> parts)
    {
        var classed = parts.Where(x => Legendaries.OfClass(x.ClassId).Any()).ToList();
        if (classed.Count == 0) return null;
        // The best luck among them decides, ties broken at random.
        float top = classed.Max(x => LuckOf(x.Name));
        var pool = top > 0f ? classed.Where(x => LuckOf(x.Name) >= top - 1e-6f).ToList() : classed;
        var pick = pool[UnityEngine.Random.Range(0, pool.Count)];
        var defs = Legendaries.OfClass(pick.ClassId).ToList();
        return defs[UnityEngine.Random.Range(0, defs.Count)];
    }

    private static string SourceName(KillInfo info)
    {
        var prefab = ZNetScene.instance?.GetPrefab(info.Prefab);
        var ch = prefab != null ? prefab.GetComponent<Character>() : null;
        var name = Localization.instance.Localize(ch != null ? ch.m_name : info.Name ?? info.Prefab);
        if (info.Boss) return name;
        if (info.MobRank == MobRank.Champion) name = "Champion " + name;
        else if (info.MobRank == MobRank.Elite) name = "Elite " + name;
        return ("aeiouAEIOU".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;
    }

    /// <summary>"name (Lv 16 Class)" when the level is known, the class's name when that is.</summary>
    private static string Who(string name, int level, string classId)
    {
        var c = ClassRegistry.Get(classId);
        return level > 0
            ? $"{name} (Lv {level}{(c != null ? " " + c.Name : "")})"
            : name;
    }

    private static void Announce(string text)
    {
        Announced.Add(text);
        if (Announced.Count > Kept) Announced.RemoveAt(0);
        Plugin.Log.LogInfo($"Legendary: {text}");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, FeedRpc, text);
    }

    /// <summary>Finder's client: creates the legendary and hands it to the loot distribution.</summary>
    private static void RPC_Drop(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        var player = Player.m_localPlayer;
        var serial = pkg.ReadString();
        var def = Legendaries.Get(pkg.ReadString());
        var tier = pkg.ReadInt();
        var finder = pkg.ReadString();
        var source = pkg.ReadString();
        var pos = pkg.ReadVector3();
        if (player == null || def == null) return;
        var item = Legendaries.Create(def, tier, serial, finder, source);
        if (item == null) return;
        player.Message(MessageHud.MessageType.Center,
            "<color=#ff8000>LEGENDARY!</color>\n" + ItemCodec.DisplayName(item));
        PlayFanfare(pos);
        LootDistributor.Distribute(player, new List<ItemDrop.ItemData> { item }, pos + Vector3.up * 0.5f);
    }

    /// <summary>Plays the start effect of the first available boss power once where the
    /// legendary came out.</summary>
    private static void PlayFanfare(Vector3 at)
    {
        try
        {
            foreach (var effect in new[] { "GP_Yagluth", "GP_Moder", "GP_Eikthyr" })
            {
                var se = ObjectDB.instance?.GetStatusEffect(effect.GetStableHashCode());
                var list = se?.m_startEffects;
                if (list == null || list.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) continue;
                FxLifetime.Track(list.Create(at, Quaternion.identity), 3f);
                break;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Legendaries: fanfare failed: {e.Message}"); }
    }

    private static void ShowFeed(string text)
    {
        ClientChat.Show(Log, "#ff8000", text);
        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft,
            "<color=#ff8000>" + text + "</color>");
    }

    /// <summary>A classed legendary dropped in a party: the master looter gets it, else a roll
    /// among its class's reservers in the party, else among its class's members, else among
    /// everyone. False when it has no class or you're not in a party.</summary>
    public static bool DistributeInParty(ItemDrop.ItemData item, Vector3 position)
    {
        var rosterClass = Legendaries.ClassOf(item);
        if (rosterClass == null || !PartyManager.InParty) return false;
        if (PartyManager.Mode == LootMode.MasterLooter)
        {
            MasterLoot.Add(item);
            return true;
        }
        var eligible = PartyManager.Members.Where(m => MemberClass(m) == rosterClass).ToList();
        // Only reservers who are members of its class in the party count.
        var holders = SoftReserve.ReserversOf(item).Where(m => eligible.Any(e => e.Key == m.Key)).ToList();
        // A legendary nobody of its own class wanted is never denied to everybody.
        if (holders.Count > 0)
            LootRolls.Start(item, position, holders, null);
        else if (eligible.Count > 0)
            LootRolls.Start(item, position, eligible,
                $"{ItemCodec.DisplayName(item)} is a {Legendaries.ClassName(rosterClass)} legendary: only {Legendaries.ClassName(rosterClass)}s roll");
        else
            LootRolls.Start(item, position, null, null);
        return true;
    }

    /// <summary>A member's class as you read it: yours is live, theirs is what they report.</summary>
    public static string MemberClass(PartyMember m) =>
        PartyManager.Self(m) && Player.m_localPlayer != null
            ? ProgressionData.Get(Player.m_localPlayer).ClassId
            : m.ClassId;

    /// <summary>Reports to the server that you hold the legendary with this serial.</summary>
    public static void Claim(string serial)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ClaimRpc, serial);
    }

    private static void RPC_Claim(long sender, string serial)
    {
        var claimant = NameOf(sender);
        var drop = _ledger?.Drops.FirstOrDefault(x => x.Serial == serial);
        if (claimant == null || drop == null) return;
        if (!string.IsNullOrEmpty(drop.Owner))
        {
            if (!string.Equals(drop.Owner, claimant, StringComparison.OrdinalIgnoreCase))
                Plugin.Log.LogWarning(
                    $"Legendaries: {claimant} reported legendary {serial} ({drop.Id}) that is bound to {drop.Owner}");
            return;
        }
        drop.Owner = claimant;
        SaveLedger();
        if (string.Equals(claimant, drop.Finder, StringComparison.OrdinalIgnoreCase)) return;
        var rec = CharacterServer.ByName(claimant);
        var def = Legendaries.Get(drop.Id);
        Announce($"[{def?.Name ?? drop.Id}] now belongs to "
                 + Who(claimant, rec?.Level ?? 0, rec?.ClassId) + ".");
    }

    /// <summary>Kill roll requests received and refused.</summary>
    public static int Requests, Rejected;

    public static readonly List<string> Log = new();

    /// <summary>A creature death the server witnessed, kept until a client's kill report
    /// arrives. <c>KillerPeer</c> is who the server saw land the hit; <c>Used</c> and
    /// <c>LootUsed</c> mark it matched by a legendary report and a loot report.</summary>
    private class Seen
    {
        public string Prefab;
        public Vector3 Position;
        public int Level, Rank;
        public bool Boss, Summoned, Used, LootUsed;
        public long KillerPeer;
        public float At;
    }

    /// <summary>A party member in a kill report: their name, the class their client reports,
    /// and whether the reporting client simulates them.</summary>
    private class Participant
    {
        public string Name, ClassId;
        public bool Simulated;
    }
}
