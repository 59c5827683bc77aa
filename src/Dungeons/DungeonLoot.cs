/*
 * Builds the reward chest a dungeon boss leaves and keeps a per-character, per-day loot lockout.
 * SpawnChest creates a persistent wooden chest tagged with ZdoLootChest and fills it with coins
 * split into max-size stacks. It then rolls the configured chances for one boss item from
 * CreateDrop and for potions. Lock and IsLocked share one string in the player's customData under
 * KeyLock, which Parse turns back into dungeon-ID and day pairs. A lock matches only on the day it
 * was written.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Dungeons;

/// <summary>Loot de dungeon: chest por tier do chefe e travamento do loot por dungeon, 1 dia por personagem.</summary>
internal static class DungeonLoot
{
    /// <summary>
    /// ZDO flag set on each chest SpawnChest creates, marking it as a boss loot chest.
    /// </summary>
    public const string ZdoLootChest = "mmo_dloot";

    private const string KeyLock = "mmo.dlock"; // "ZDOID=dia;ZDOID=dia" — uma por personagem (customData)

    // Set de armadura por tier, para o chefe largar peça própria do tier.
    internal static readonly string[][] ArmorByTier =
    {
        new[] { "ArmorBronzeChest", "HelmetBronze", "ArmorBronzeLegs" },
        new[] { "ArmorIronChest", "HelmetIron", "ArmorIronLegs" },
        new[] { "ArmorWolfChest", "HelmetDrake", "ArmorWolfLegs" },
        new[] { "ArmorPaddedCuirass", "HelmetPadded", "ArmorPaddedGreaves" },
        new[] { "ArmorCarapaceChest", "HelmetCarapace", "ArmorCarapaceLegs" },
        new[] { "ArmorFlametalChest", "HelmetFlametal", "ArmorFlametalLegs" },
        new[] { "ArmorDeepNorthHeavyChest", "CapeDeepNorth", "ArmorDeepNorthHeavylegs" },
    };

    /// <summary>Item do chefe: sorteado entre as armas e o escudo do tier, o set de armadura do tier e, em tiers sem equipamento,
    /// o item de referência de ouro; qualidade configurável e durabilidade cheia.</summary>
    public static ItemDrop.ItemData CreateDrop(DungeonTier tier)
    {
        // The pool can hold the same name more than once, which raises its odds.
        List<string> entries = new List<string>();
        if (tier.WeaponChoices != null) entries.AddRange(tier.WeaponChoices);
        if (!string.IsNullOrEmpty(tier.Shield)) entries.Add(tier.Shield);
        // Tier Id 1 maps to the first armour set. Ids past the table reuse the last set, so Id 9
        // gives index 6, and Id 0 or below gives index 0.
        int set = Mathf.Clamp(tier.Id - 1, 0, ArmorByTier.Length - 1);
        entries.AddRange(ArmorByTier[set]);
        if (!tier.EquipsItems && !string.IsNullOrEmpty(tier.GoldReferenceItem)) entries.Add(tier.GoldReferenceItem);
        // At most eight draws. Each name whose prefab or ItemDrop can't be found is removed from
        // the pool, and null comes back if all eight miss or the pool runs empty.
        for (int attempt = 0; attempt < 8 && entries.Count > 0; attempt++)
        {
            string pick = entries[Random.Range(0, entries.Count)];
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(pick);
            ItemDrop drop = prefab?.GetComponent<ItemDrop>();
            if (drop == null) { entries.Remove(pick); continue; }
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            // Quality is capped at the item's max quality plus the extra levels. For example, a
            // setting of 5 on an item with max 4 stays 5 with 2 extra levels and becomes 4 with 0
            // extra. Negative extra levels count as 0.
            data.m_quality = Mathf.Clamp(ModConfig.LootNamedQuality.Value, 1, data.m_shared.m_maxQuality + Mathf.Max(0, ModConfig.ExtraQualityLevels.Value));
            // Max durability is read only after quality is set, so the item starts full at its
            // final quality.
            data.m_durability = data.GetMaxDurability();
            return data;
        }
        return null;
    }

    /// <summary>Chest do chefe no tier correspondente: ouro em moedas e, por chance, o item do chefe e poções.</summary>
    internal static void SpawnChest(Vector3 pos, Quaternion rot, DungeonTier tier)
    {
        if (!ModConfig.LootChestEnabled.Value) return;
        GameObject prefab = ZNetScene.instance?.GetPrefab("piece_chest_wood");
        if (prefab == null) return;
        GameObject go = Object.Instantiate(prefab, pos + Vector3.up * 0.2f, rot);
        ZNetView nview = go.GetComponent<ZNetView>();
        Container cont = go.GetComponent<Container>();
        // Without a valid network view or container the new instance is destroyed instead of being
        // kept.
        if (nview == null || !nview.IsValid() || cont == null) { Object.Destroy(go); return; }
        ZDO zdo = nview.GetZDO();
        // Persistent keeps the chest's ZDO saved with the world.
        zdo.Persistent = true;
        zdo.Set(ZdoLootChest, true);
        cont.m_name = "Bau do " + tier.Title;

        Inventory inv = cont.GetInventory();
        List<string> log = new List<string>();

        // Ouro do tier, reduzido pela fração configurada nos tiers que equipam itens.
        int gold = Mathf.RoundToInt(DungeonBosses.GoldFor(tier) * (tier.EquipsItems ? Mathf.Clamp01(ModConfig.LootChestGoldRatio.Value) : 1f));
        if (gold > 0)
        {
            ItemDrop coin = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
            if (coin != null)
            {
                int stack = Mathf.Max(1, coin.m_itemData.m_shared.m_maxStackSize);
                int remaining = gold;
                // Splits the gold into full stacks plus a remainder: 250 coins with stack size 100
                // go in as 100, 100 and 50. The Max(1, …) above keeps this loop finite if the
                // stack size reads 0.
                while (remaining > 0)
                {
                    int amount = Mathf.Min(stack, remaining);
                    inv.AddItem("Coins", amount, 1, 0, 0, "", false, false);
                    remaining -= amount;
                }
                log.Add($"{gold} moedas");
            }
        }

        // The chance is clamped to 0–1 and compared with Random.value, so 0.25 passes about one
        // time in four.
        if (Random.value < Mathf.Clamp01(ModConfig.LootNamedChance.Value))
        {
            ItemDrop.ItemData named = CreateDrop(tier);
            if (named != null && inv.AddItem(named)) log.Add($"item {named.m_dropPrefab.name} q{named.m_quality}");
        }
        if (Random.value < Mathf.Clamp01(ModConfig.LootPotionChance.Value))
        {
            // Tier Id 4 and up gives the large potion, Ids 2–3 the middle one, and anything lower
            // the small one. Random.Range(1, 3) on ints yields 1 or 2 potions.
            string potion = tier.Id >= 4 ? "MMO_PocaoVidaGrande" : (tier.Id >= 2 ? "MMO_PocaoVida" : "MMO_PocaoVidaMenor");
            if (ObjectDB.instance.GetItemPrefab(potion) != null && inv.AddItem(potion, Random.Range(1, 3), 1, 0, 0, "", false, false) != null) log.Add(potion);
        }
        Plugin.Log.LogInfo($"[Dungeon] Bau do {tier.Title}: {string.Join(", ", log)}.");
    }

    /// <summary>
    /// True only when the lockout setting is on and the player has an entry for this dungeon whose
    /// day equals today, so a lock written yesterday no longer matches. A null player or a none ID
    /// is never locked.
    /// </summary>
    public static bool IsLocked(Player p, ZDOID dungeon)
    {
        if (!ModConfig.LootLockoutEnabled.Value || p == null || dungeon.IsNone()) return false;
        int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        foreach (KeyValuePair<string, int> kv in Parse(p))
            if (kv.Key == dungeon.ToString() && kv.Value == today) return true;
        return false;
    }

    /// <summary>
    /// Rewrites the whole customData string. Entries from earlier days and any earlier entry for
    /// this dungeon are dropped, then today's entry is appended, so each dungeon appears at most
    /// once.
    /// </summary>
    public static void Lock(Player p, ZDOID dungeon)
    {
        if (p == null || dungeon.IsNone()) return;
        // Without EnvMan both Lock and IsLocked use day 0, so they still agree.
        int today = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
        List<KeyValuePair<string, int>> entries = Parse(p);
        entries.RemoveAll(e => e.Value < today || e.Key == dungeon.ToString());
        entries.Add(new KeyValuePair<string, int>(dungeon.ToString(), today));
        List<string> parts = new List<string>();
        foreach (KeyValuePair<string, int> e in entries) parts.Add(e.Key + "=" + e.Value);
        p.m_customData[KeyLock] = string.Join(";", parts);
    }

    /// <summary>
    /// Missing or empty data gives an empty list. Parts with no '=' before a numeric day are
    /// skipped, and splitting at the last '=' keeps any '=' inside the key.
    /// </summary>
    private static List<KeyValuePair<string, int>> Parse(Player p)
    {
        List<KeyValuePair<string, int>> list = new List<KeyValuePair<string, int>>();
        if (!p.m_customData.TryGetValue(KeyLock, out string raw) || string.IsNullOrEmpty(raw)) return list;
        foreach (string part in raw.Split(';'))
        {
            int s = part.LastIndexOf('=');
            if (s > 0 && int.TryParse(part.Substring(s + 1), out int d)) list.Add(new KeyValuePair<string, int>(part.Substring(0, s), d));
        }
        return list;
    }
}
