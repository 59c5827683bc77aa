/*
 * Runs a periodic world boss. The server polls every 30 seconds from ZNet.Update, decides from two
 * global keys when a boss is due, and picks a random ready peer or the host's own player. The
 * chosen machine spawns the boss near its local player, tags the ZDO with the tier, and broadcasts
 * an announce RPC that shows a message and a map pin on every client. When the owner sees the boss
 * die, the alive key is cleared and a death RPC removes the pin. A Character.Awake postfix
 * reapplies the title, boss event and scaling from the tier stored in the ZDO.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Dungeons;

/// <summary>
/// One world boss kind. Tier is the value stored under ZdoTag and looked up by ByTier, and Biomes
/// is a flag set tested by ForBiome. Health is the base value before the config multiplier, and
/// Fallback is the prefab tried when Creature isn't in ZNetScene.
/// </summary>
internal sealed class WorldBossDef
{
    public int Tier;
    public string Title;
    public string Creature;
    public string BossEvent;
    public float Health;
    public Heightmap.Biome Biomes;
    public string Fallback;
}

/// <summary>Chefe Mundial: a cada N dias do jogo uma criatura de chefe nasce perto de um jogador sorteado, com título, evento de chefe
/// e BossScaling próprios; o nascimento e a morte são anunciados a todos.</summary>
internal static class WorldBoss
{
    /// <summary>Marca no ZDO do chefe mundial (int = tier).</summary>
    public const string ZdoTag = "mmo_wboss";
    /// <summary>
    /// When this key is missing, ServerTick only schedules a boss one interval ahead.
    /// </summary>
    private const string KeyNext = "mmo_wboss_next"; // dia do próximo chefe, em GlobalKey do server
    /// <summary>
    /// While this key is set, ServerTick holds off until two intervals past its day; OnKilled
    /// removes it.
    /// </summary>
    private const string KeyAlive = "mmo_wboss_alive"; // dia do nascimento; removido na morte
    private const string RpcSpawn = "ValheimMMO_WorldBossSpawn";
    private const string RpcAnnounce = "ValheimMMO_WorldBossAnnounce";
    private const string RpcDead = "ValheimMMO_WorldBossDead";

    /// <summary>
    /// Linear search over Defs. It returns null for a tier with no entry, which IsWorldBoss treats
    /// as not a world boss.
    /// </summary>
    public static WorldBossDef ByTier(int tier)
    {
        foreach (WorldBossDef d in Defs) if (d.Tier == tier) return d;
        return null;
    }
    private static Minimap.PinData _pin; // pin do anúncio no mapa do cliente, removido na morte ou no próximo anúncio

    /// <summary>
    /// Seconds accumulated since the last server check, reset at 30 s.
    /// </summary>
    private static float _timer;

    /// <summary>
    /// Returns the first def whose Biomes share a flag with the given biome, so Meadows and
    /// BlackForest both give tier 1. A biome that no def lists, such as Ocean, also falls back to
    /// Defs[0].
    /// </summary>
    public static WorldBossDef ForBiome(Heightmap.Biome biome)
    {
        foreach (WorldBossDef d in Defs)
            if ((d.Biomes & biome) != 0) return d;
        return Defs[0];
    }

    /// <summary>
    /// Reads the tier from ZdoTag, where 0 or a missing value means untagged. def is null on every
    /// false result.
    /// </summary>
    public static bool IsWorldBoss(Character c, out WorldBossDef def)
    {
        def = null;
        ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        if (zdo == null) return false;
        int tier = zdo.GetInt(ZdoTag, 0);
        if (tier <= 0) return false;
        def = ByTier(tier);
        return def != null;
    }

    /// <summary>
    /// For example, a base of 100 on tier 3 gives 300, and a base small enough to round to 0 still
    /// yields 1.
    /// </summary>
    public static int GoldFor(WorldBossDef def) => Mathf.Max(1, Mathf.RoundToInt(ModConfig.WorldBossGoldBase.Value * def.Tier));

    /// <summary>
    /// Returns early when ZRoutedRpc doesn't exist yet, so no handlers are registered in that case.
    /// </summary>
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register(RpcSpawn, new System.Action<long>(OnSpawnRequest));
        ZRoutedRpc.instance.Register<string, Vector3>(RpcAnnounce, OnAnnounce);
        ZRoutedRpc.instance.Register<string>(RpcDead, OnDead);
    }

    private static int Today() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    /// <summary>
    /// Returns -1 when the key is absent or its value isn't an integer, and ServerTick treats that
    /// as unset.
    /// </summary>
    private static int ReadDayKey(string key)
    {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key, out string raw) && int.TryParse(raw, out int day)) return day;
        return -1;
    }

    /// <summary>
    /// Stores the name and day as one space-separated global key, whose value part ReadDayKey
    /// parses back.
    /// </summary>
    private static void WriteDayKey(string key, int day)
    {
        ZoneSystem.instance?.SetGlobalKey($"{key} {day}");
    }

    internal static void ServerTick(float dt)
    {
        if (!ModConfig.WorldBossEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || EnvMan.instance == null) return;
        _timer += dt;
        if (_timer < 30f) return;
        _timer = 0f;
        int interval = Mathf.Max(1, ModConfig.WorldBossIntervalDays.Value);
        int today = Today();
        int next = ReadDayKey(KeyNext);
        // On the first check in a world, a boss is scheduled one interval out instead of spawned
        // now.
        if (next < 0) { WriteDayKey(KeyNext, today + interval); return; }
        int alive = ReadDayKey(KeyAlive);
        // Chefe ainda vivo: espera até 2 intervalos antes de um novo.
        if (alive >= 0 && today < alive + interval * 2) return;
        // For example, with interval 3 and a boss spawned on day 10 that is still alive, nothing
        // happens before day 16, and then only once the next day has been reached.
        if (today < next) return;
        List<ZNetPeer> peers = ZNet.instance.GetPeers();
        List<long> targets = new List<long>();
        // Only ready peers are candidates. On a non-dedicated server the host joins the list under
        // the server peer ID when it has a local player.
        foreach (ZNetPeer p in peers) if (p != null && p.IsReady()) targets.Add(p.m_uid);
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null) targets.Add(ZRoutedRpc.instance.GetServerPeerID());
        // With nobody to pick, the keys stay untouched, so the spawn fires on a later check.
        if (targets.Count == 0) return;
        long chosen = targets[Random.Range(0, targets.Count)];
        // Both keys are written before the spawn is attempted, so a spawn that fails on the chosen
        // machine still waits for the next interval.
        WriteDayKey(KeyNext, today + interval);
        WriteDayKey(KeyAlive, today);
        // The host spawns directly, while a remote peer gets the spawn RPC and runs OnSpawnRequest
        // around its own local player.
        if (chosen == ZRoutedRpc.instance.GetServerPeerID()) OnSpawnRequest(0L);
        else ZRoutedRpc.instance.InvokeRoutedRPC(chosen, RpcSpawn);
    }

    /// <summary>
    /// Spawns at once near the local player without touching either schedule key.
    /// </summary>
    internal static void SpawnNow() => OnSpawnRequest(0L);

    /// <summary>
    /// sender is not read. The boss is placed relative to this machine's local player, and nothing
    /// happens without one.
    /// </summary>
    private static void OnSpawnRequest(long sender)
    {
        Player p = Player.m_localPlayer;
        if (p == null || ZNetScene.instance == null) return;
        float angle = Random.value * Mathf.PI * 2f;
        float dist = Random.Range(150f, 200f);
        // Picks a random point on a ring 150–200 m from the player in the horizontal plane.
        Vector3 pos = p.transform.position + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
        // If the ground height can't be read, the player's own height is kept.
        if (ZoneSystem.instance.GetGroundHeight(pos, out float gh)) pos.y = gh + 0.5f;
        // The biome at the spawn point, not at the player, chooses the def.
        WorldBossDef def = ForBiome(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(pos) : Heightmap.Biome.Meadows);
        GameObject prefab = ZNetScene.instance.GetPrefab(def.Creature);
        if (prefab == null && !string.IsNullOrEmpty(def.Fallback))
        {
            prefab = ZNetScene.instance.GetPrefab(def.Fallback);
            if (prefab != null) Plugin.Log.LogWarning($"[Chefe mundial] criatura '{def.Creature}' nao existe nesta build; usando '{def.Fallback}'.");
        }
        if (prefab == null) { Plugin.Log.LogWarning($"[Chefe mundial] criatura '{def.Creature}' nao encontrada."); return; }
        GameObject go = Object.Instantiate(prefab, pos, Quaternion.identity);
        Character c = go.GetComponent<Character>();
        ZNetView nview = go.GetComponent<ZNetView>();
        if (c == null || nview == null || !nview.IsValid()) { Object.Destroy(go); return; }
        // The tag is written after Instantiate has already run Awake, so the Awake postfix found
        // no tier on this new object; that is why ApplyPresentation is called directly below.
        nview.GetZDO().Set(ZdoTag, def.Tier);
        nview.GetZDO().Persistent = true;
        c.SetLevel(3);
        // For example, tier 2's base of 6000 with a multiplier of 1.5 gives 9000. The multiplier
        // never drops below 0.1, so a setting of 0 gives 600.
        float hp = def.Health * Mathf.Max(0.1f, ModConfig.WorldBossHpMultiplier.Value);
        c.SetMaxHealth(hp);
        c.SetHealth(hp);
        ApplyPresentation(c, def);
        // Target 0 sends to every peer, so each client shows the message and pin.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAnnounce, def.Title, pos);
        Plugin.Log.LogInfo($"[Chefe mundial] {def.Title} ({def.Creature}) em {pos}, vida {hp:0}.");
    }

    /// <summary>Título, evento de chefe e BossScaling. Reaplicado no Awake para todos os caminhos de nascimento.</summary>
    internal static void ApplyPresentation(Character c, WorldBossDef def)
    {
        c.m_boss = true;
        c.m_name = def.Title;
        c.m_bossEvent = def.BossEvent;
        BossScaling.Attach(c);
    }

    /// <summary>
    /// The previous pin is removed before the new one is added, so only the latest world boss stays
    /// pinned. Pin errors are logged instead of thrown.
    /// </summary>
    private static void OnAnnounce(long sender, string title, Vector3 pos)
    {
        Player local = Player.m_localPlayer;
        if (local != null) local.Message(MessageHud.MessageType.Center, $"Um chefe mundial despertou: {title}!");
        Minimap mm = Minimap.instance;
        if (mm == null) return;
        try
        {
            if (_pin != null) mm.RemovePin(_pin);
            _pin = mm.AddPin(pos, Minimap.PinType.Boss, title, false, false);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"[Chefe mundial] pin: {e.Message}"); }
    }

    /// <summary>
    /// The message shows wherever there is a local player. The pin is cleared only where one was
    /// stored, and removal errors are ignored.
    /// </summary>
    private static void OnDead(long sender, string title)
    {
        Player local = Player.m_localPlayer;
        if (local != null) local.Message(MessageHud.MessageType.Center, $"{title} foi derrotado!");
        Minimap mm = Minimap.instance;
        if (mm != null && _pin != null)
        {
            try { mm.RemovePin(_pin); } catch { }
            _pin = null;
        }
    }

    /// <summary>
    /// Clearing the alive key lifts the two-interval wait in ServerTick, leaving only the next-day
    /// check; c is not read.
    /// </summary>
    internal static void OnKilled(Character c, WorldBossDef def)
    {
        ZoneSystem.instance?.RemoveGlobalKey(KeyAlive);
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, RpcDead, def.Title);
    }

    /// <summary>
    /// Tiers run from 1 to 7 in the order ForBiome scans, so tier 1 is also the default, and only
    /// tier 7 names a Fallback.
    /// </summary>
    internal static readonly WorldBossDef[] Defs =
    {
        new() { Tier = 1, Title = "Troll Anciao", Creature = "Troll", BossEvent = "boss_gdking", Health = 3000f, Biomes = Heightmap.Biome.BlackForest | Heightmap.Biome.Meadows },
        new() { Tier = 2, Title = "Abominacao Primordial", Creature = "Abomination", BossEvent = "boss_bonemass", Health = 6000f, Biomes = Heightmap.Biome.Swamp },
        new() { Tier = 3, Title = "Colosso de Pedra", Creature = "StoneGolem", BossEvent = "boss_moder", Health = 8000f, Biomes = Heightmap.Biome.Mountain },
        new() { Tier = 4, Title = "Berserker Fuling", Creature = "GoblinBrute", BossEvent = "boss_goblinking", Health = 10000f, Biomes = Heightmap.Biome.Plains },
        new() { Tier = 5, Title = "Devorador da Nevoa", Creature = "SeekerBrute", BossEvent = "boss_seekerqueen", Health = 12000f, Biomes = Heightmap.Biome.Mistlands },
        new() { Tier = 6, Title = "Morgen Ancia", Creature = "Morgen", BossEvent = "boss_fader", Health = 15000f, Biomes = Heightmap.Biome.AshLands },
        new() { Tier = 7, Title = "Gammeltroll Ancestral", Creature = "TrollFrost", Fallback = "JotunWarrior", BossEvent = "boss_frozenking", Health = 18000f, Biomes = Heightmap.Biome.DeepNorth },
    };
}

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class Game_Start_WorldBossPatch
{
    private static void Postfix() => WorldBoss.Register();
}

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
internal static class ZNet_Update_WorldBossPatch
{
    /// <summary>
    /// Feeds the frame delta so the 30 s poll in ServerTick follows real time.
    /// </summary>
    private static void Postfix() => WorldBoss.ServerTick(Time.deltaTime);
}

// Reaplica o título/BossScaling em todos os nascimentos do chefe, inclusive ao recarregar a criatura do mundo.
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class Character_Awake_WorldBossPatch
{
    private static void Postfix(Character __instance)
    {
        // Covers bosses loaded from the saved world, whose ZDO already carries the tier when Awake
        // runs.
        if (WorldBoss.IsWorldBoss(__instance, out WorldBossDef def)) WorldBoss.ApplyPresentation(__instance, def);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class Character_OnDeath_WorldBossPatch
{
    private static void Prefix(Character __instance)
    {
        // Only the owner of the dying boss reports the death, so one machine clears the key and
        // sends the death RPC.
        if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
        if (WorldBoss.IsWorldBoss(__instance, out WorldBossDef def)) WorldBoss.OnKilled(__instance, def);
    }
}
