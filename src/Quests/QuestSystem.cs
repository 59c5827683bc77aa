using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Cities;
using ValheimMMO.Dungeons;
using ValheimMMO.Merchant;
using ValheimMMO.Progression;

namespace ValheimMMO.Quests;

/// <summary>
/// Daily quest boards (kill / deliver / dungeon boss), one small board per biome City. A city hands out a fixed,
/// seeded set of quests that changes every Valheim day: kill a handful of that biome's mobs, deliver common items
/// of that biome, or beat one of that biome's dungeon bosses. Accepted quests stay active across days: only kills
/// and deliveries made after accepting count, and they keep counting until met, however many days that takes.
/// One reward per quest, in gold (the universal currency) and XP. The seeded set is deterministic per (world, day,
/// city) and cached, so it is the same without syncing the list; accepted progress and claimed state are saved
/// per player.
/// </summary>
internal static class QuestSystem
{
    private sealed class DayCache { public int Day; public List<Quest> List; }
    /// <summary>
    /// Keyed by tier, holding a single day each; the first request on a new day regenerates that
    /// city's list.
    /// </summary>
    private static readonly Dictionary<int, DayCache> Cache = new Dictionary<int, DayCache>();

    /// <summary>Kill quest candidates per biome (index = tier-1). Missing creatures are skipped per pick.</summary>
    internal static readonly string[][] KillPools = new[]
    {
        new[] { "Greyling", "Boar", "Neck", "Deer" },
        new[] { "Greydwarf", "Skeleton", "Greydwarf_Shaman", "Troll", "Ghost" },
        new[] { "Draugr", "Blob", "Leech", "Wraith", "Abomination", "Surtling" },
        new[] { "Wolf", "Fenring", "Hatchling", "StoneGolem", "Ulv" },
        new[] { "Goblin", "Deathsquito", "Lox", "GoblinShaman", "GoblinBrute" },
        new[] { "Seeker", "Tick", "Gjall", "Dverger", "SeekerBrute" },
        new[] { "Charred_Melee", "Charred_Archer", "Asksvin", "Morgen", "Volture" },
        new[] { "JotunWarrior", "JotunWitch", "Elaking", "ElakingMole", "TrollFrost", "Skeleton_DeepNorth", "GoblinDeepNorth", "Greydwarf_Frozen", "ShadowPerson", "Barka" },
    };

    /// <summary>Deliver quest item candidates per biome (index = tier-1). The reward is priced off the merchant's
    /// price for the item. Missing items are skipped per pick.</summary>
    private static readonly string[][] DeliverPools = new[]
    {
        new[] { "Wood", "Stone", "Resin", "LeatherScraps", "RawMeat", "Raspberry" },
        new[] { "FineWood", "CopperOre", "TinOre", "Bronze", "TrollHide", "Coal" },
        new[] { "IronScrap", "Guck", "Bloodbag", "Entrails", "Turnip", "Ooze" },
        new[] { "WolfPelt", "Silver", "Obsidian", "FreezeGland", "Crystal", "Onion" },
        new[] { "BlackMetalScrap", "Barley", "Flax", "LoxPelt", "Needle", "Tar" },
        new[] { "Carapace", "YggdrasilWood", "Sap", "Softtissue", "BlackMarble", "Mandible" },
        new[] { "FlametalOreNew", "CharredBone", "Grausten", "Blackwood", "AskHide" },
        new[] { "GoldOre", "Frostwood", "FrostCore", "Ice", "OozeMork", "SealBlubber", "MooseMeat", "FirConeFrost" },
    };

    public const int MaxTier = 8;

    /// <summary>The Valheim day from EnvMan, or 0 when there is none.</summary>
    public static int CurrentDay() => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;

    /// <summary>
    /// Today's quests for a city, each with the player's accepted/claimed state overlaid (progress lives in the
    /// quest objects of the player's active list, which we reuse here so the UI sees live progress).
    /// </summary>
    public static List<Quest> TodayFor(Player player, int tier)
    {
        if (!ModConfig.QuestsEnabled.Value || player == null) return new List<Quest>();
        EnsureLoaded(player);
        // Out-of-range tiers are clamped to 1..8 instead of throwing, so a bad tier shows the
        // nearest city's quests.
        tier = Mathf.Clamp(tier, 1, KillPools.Length);
        int poolIdx = tier - 1;

        int day = CurrentDay();
        if (!Cache.TryGetValue(tier, out DayCache cached) || cached.Day != day)
        {
            // Seeded from world id, day and tier, so every client works out the same list without
            // syncing. The seed is cut down to an int on purpose.
            System.Random rng = new System.Random(unchecked((int)(((ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L) ^ ((long)day * 7919)) ^ ((long)tier * 104729))));
            List<Quest> gen = new List<Quest>();

            // The draw order of rng (kill, then count, then item, then count) is part of the
            // determinism; adding or reordering draws changes every day's quests.
            string mob = PickExisting(rng, KillPools[poolIdx], IsCreature);
            if (mob != null)
            {
                Character ch = ZNetScene.instance.GetPrefab(mob).GetComponent<Character>();
                float hp = Mathf.Max(1f, ch.m_health);
                // The 1.5 factor and the 0.6 power mean a creature with 100 health and a count of
                // 10 pays ceil(15.85*10*1.5) = 238 gold before the multiplier.
                int count = 8 + rng.Next(0, 8);                       // 8..15; reward scales with meat, not clicks
                // 50% above the break-even point, so a quest worked while out anyway still comes out ahead on the
                // trip; the live config multiplier still controls how big it is.
                int gold = Mathf.CeilToInt(Mathf.Pow(hp, 0.6f) * count * 1.5f * ModConfig.QuestRewardMultiplier.Value);
                gen.Add(new Quest { Tier = tier, Day = day, Index = 0, Kind = QuestKind.Kill, Target = mob, TargetName = Localization.instance.Localize(ch.m_name), Required = count, GoldReward = gold, XpReward = gold * 3L });
            }

            string item = PickExisting(rng, DeliverPools[poolIdx], IsItem);
            if (item != null)
            {
                int count = 10 + rng.Next(0, 11);                     // 10..20 common items
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
                int gold = Mathf.CeilToInt(MerchantPricing.PriceOf(item) * count * 1.5f * ModConfig.QuestRewardMultiplier.Value);
                gen.Add(new Quest { Tier = tier, Day = day, Index = 1, Kind = QuestKind.Deliver, Target = item, TargetName = Localization.instance.Localize(drop.m_itemData.m_shared.m_name), Required = count, GoldReward = gold, XpReward = gold * 3L });
            }

            DungeonTier boss = DungeonBosses.ForBiomeTier(tier);
            if (boss != null)
            {
                // A boss quest pays half of the dungeon's own boss gold.
                int gold = Mathf.CeilToInt(DungeonBosses.GoldFor(boss) * 0.5f * ModConfig.QuestRewardMultiplier.Value);
                gen.Add(new Quest { Tier = tier, Day = day, Index = 2, Kind = QuestKind.DungeonBoss, Target = boss.Id.ToString(), TargetName = boss.Title, Required = 1, GoldReward = gold, XpReward = gold * 3L });
            }

            cached = new DayCache { Day = day, List = gen };
            Cache[tier] = cached;
        }

        // Overlay per-player state onto the deterministic list, reusing the player's active instance when there is
        // one so its progress is the live object.
        List<Quest> result = new List<Quest>();
        foreach (Quest q in cached.List)
        {
            // Accepted instances stand in for the cached copy, so the live progress is shown; the
            // cached copy is reset because it may have been handed to Accept earlier.
            Quest active = _active.Find(a => a.Id == q.Id);
            if (active != null) { result.Add(active); continue; }
            q.Accepted = false;
            q.Progress = 0;
            q.Claimed = _done.Contains(q.Id);
            result.Add(q);
        }
        return result;
    }

    /// <summary>Every quest the player still has to finish, whether it was accepted today or on a previous day.
    /// How many days that takes doesn't matter; only that every kill and delivery made after accepting counts
    /// toward it.</summary>
    public static List<Quest> Active(Player player)
    {
        if (player == null || !ModConfig.QuestsEnabled.Value) return new List<Quest>();
        EnsureLoaded(player);
        // A copy of the list is returned, so callers can walk it while Accept, Claim or Abandon
        // change _active.
        return new List<Quest>(_active);
    }

    /// <summary>The subset of Active that was accepted on an earlier day and is NOT part of today's list.</summary>
    public static List<Quest> OldActiveFor(Player player, int tier)
    {
        List<Quest> r = new List<Quest>();
        foreach (Quest q in Active(player))
            if (q.Tier == tier && !q.FromToday) r.Add(q);
        return r;
    }

    public static void ClearCache()
    {
        // Clearing _loadedFor and _active makes the next call reload from the newly loaded
        // player's custom data.
        Cache.Clear();
        _loadedFor = null;
        _active = null;
        _done = null;
    }

    private static bool IsCreature(string name) => ZNetScene.instance?.GetPrefab(name)?.GetComponent<Character>() != null;
    private static bool IsItem(string name) => ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>() != null;

    // The biome pools are curated by hand, and the odd name does get mistyped. Rejecting the day's whole quest
    // over one prefab that is not there would cost the quest for everyone that day, with nothing in any log.
    // Skip the missing name instead of the whole quest.
    private static string PickExisting(System.Random rng, string[] pool, Func<string, bool> exists)
    {
        List<string> present = new List<string>();
        foreach (string n in pool) if (exists(n)) present.Add(n);
        // An empty pool gives null, and that city then simply has no quest of that kind for the
        // day.
        return present.Count == 0 ? null : present[rng.Next(present.Count)];
    }

    // ---- per-player accepted quests and claimed history ----

    private const string KeyActive = "mmo.quests.active";  // serialized accepted quests; progress counts as kills come in
    /// <summary>
    /// Without this record, a claimed quest from today would show up again as available after a
    /// reload.
    /// </summary>
    private const string KeyDone = "mmo.quests.done";      // ids claimed, so they can't be accepted again

    private static List<Quest> _active;     // accepted quests, from any day
    private static HashSet<string> _done;   // ids claimed (for the recent days)
    private static Player _loadedFor;

    private static void EnsureLoaded(Player player)
    {
        // State is per player object; when a different Player is asked for, everything is
        // reloaded.
        if (_active != null && _loadedFor == player) return;
        _loadedFor = player;
        _active = new List<Quest>();
        _done = new HashSet<string>();

        if (player.m_customData.TryGetValue(KeyActive, out string actStr) && !string.IsNullOrEmpty(actStr))
            foreach (string part in actStr.Split(';'))
            {
                Quest q = Quest.Deserialize(part);
                if (q != null) _active.Add(q);
            }

        if (player.m_customData.TryGetValue(KeyDone, out string doneStr) && !string.IsNullOrEmpty(doneStr))
            foreach (string id in doneStr.Split(';'))
                if (id.Length > 0) _done.Add(id);

        // Claimed flags only matter for the copies of the last few days.
        int today = CurrentDay();
        // Only ids shaped tier|day|slot are pruned, and only once they are more than 2 days old;
        // on day 10 anything from day 7 or earlier goes.
        _done.RemoveWhere(id => { string[] p = id.Split('|'); return p.Length == 3 && int.TryParse(p[1], out int d) && d < today - 2; });
    }

    private static void Save(Player player)
    {
        if (player == null || _active == null) return;
        List<string> a = new List<string>();
        foreach (Quest q in _active) a.Add(q.Serialize());
        player.m_customData[KeyActive] = string.Join(";", a);
        player.m_customData[KeyDone] = string.Join(";", _done);
    }

    public static bool Accept(Player player, Quest q, out string message)
    {
        message = null;
        EnsureLoaded(player);
        // The _done check also catches a fresh copy of a quest claimed earlier, since TodayFor
        // hands out the same Id again.
        if (q.Accepted || q.Claimed || _done.Contains(q.Id)) return false;
        // The limit is never below 1, so a config of 0 still lets the player take one quest.
        int limit = Mathf.Max(1, ModConfig.QuestMaxActive.Value);
        if (_active.Count >= limit) { message = $"Voce ja tem {_active.Count} missoes em andamento (maximo {limit})."; return false; }
        if (q.Kind == QuestKind.DungeonBoss)
        {
            // Separate limit for boss quests, so bosses can't lock the player out of the rest of his chores
            // for days.
            int bosses = Mathf.Max(1, ModConfig.QuestMaxBoss.Value);
            int active = 0;
            foreach (Quest o in _active) if (o.Kind == QuestKind.DungeonBoss) active++;
            if (active >= bosses)
            {
                message = bosses == 1
                    ? "Voce ja tem uma missao de chefe em andamento. Conclua ou abandone antes de aceitar outra."
                    : $"Voce ja tem {active} missoes de chefe em andamento (maximo {bosses}).";
                return false;
            }
        }
        q.Accepted = true;
        // Only kills made after accepting count, so progress starts again from zero.
        q.Progress = 0;
        _active.Add(q);
        Save(player);
        message = "Missao aceita: " + q.Title;
        return true;
    }

    /// <summary>Drops an accepted quest before it's done. Abandon is reachable from both today's list and old
    /// days' copies in the quest NPC window, so the quest is removed by instance or, failing that, by id.</summary>
    public static bool Abandon(Player player, Quest q, out string message)
    {
        message = null;
        EnsureLoaded(player);
        // Old copies and today's copies can be separate objects with the same Id, so when the
        // instance isn't found, every match by Id is removed.
        if (!_active.Remove(q))
            _active.RemoveAll(a => a.Id == q.Id);
        q.Accepted = false;
        q.Progress = 0;
        Save(player);
        message = "Missao abandonada.";
        return true;
    }

    // ---- progress ----

    /// <summary>Called on every Character.OnDeath (from the XP patch). Counts kill quests for the local player even
    /// when somebody else landed the killing blow so the quest still completes. dungeonTier carries the victim's
    /// dungeon tier when it was a dungeon boss, else 0.</summary>
    public static void OnKill(string victimPrefab, int dungeonTier)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !ModConfig.QuestsEnabled.Value) return;
        EnsureLoaded(player);
        bool changed = false;
        foreach (Quest q in _active)
        {
            if (q.Complete) continue;
            bool hit = q.Kind == QuestKind.Kill && q.Target == victimPrefab
                       || q.Kind == QuestKind.DungeonBoss && dungeonTier > 0 && q.Target == dungeonTier.ToString();
            if (!hit) continue;
            q.Progress++;
            changed = true;
            // Only the completing kill shows in the middle of the screen; the intermediate ones go to the corner.
            if (q.Complete) player.Message(MessageHud.MessageType.Center, "Missao completa: " + q.Title + ". Volte ao emissario de " + (CitySystem.ByTier(q.Tier)?.Name ?? BiomeTiers.Name(q.Tier)) + ".");
            else player.Message(MessageHud.MessageType.TopLeft, $"{q.ShortTitle}: {q.Progress}/{q.Required}");
        }
        if (changed) Save(player);
    }

    /// <summary>Hand over carried deliver-quest items (from the NPC window). Takes up to what's still needed; the
    /// quest claims and pays out as soon as the requirement is met.</summary>
    public static bool Deliver(Player player, Quest q, out string message)
    {
        message = null;
        // Active rules out claimed and not-accepted quests, so items are never taken for a quest
        // that doesn't count.
        if (q.Kind != QuestKind.Deliver || !q.Active) return false;
        Inventory inv = ((Humanoid)player).GetInventory();
        ItemDrop drop = ObjectDB.instance.GetItemPrefab(q.Target)?.GetComponent<ItemDrop>();
        if (drop == null) return false;
        string key = drop.m_itemData.m_shared.m_name;
        int have = inv.CountItems(key);
        // Never takes more than is still missing: with 7 carried and 4 left, it gives 4.
        int give = Mathf.Min(have, q.Required - q.Progress);
        if (give <= 0) { message = "Voce nao tem esse item na mochila."; return false; }
        inv.RemoveItem(key, give);
        q.Progress += give;
        Save(player);
        // Completion claims at once; if the inventory is full, the items have still been saved as
        // delivered and the quest stays complete so it can be claimed later.
        if (q.Complete) return Claim(player, q, out message);
        message = $"Entregue {give}. Faltam {q.Required - q.Progress}.";
        return true;
    }

    /// <summary>Pays the gold and XP once the quest is complete, and marks it claimed.</summary>
    public static bool Claim(Player player, Quest q, out string message)
    {
        message = null;
        EnsureLoaded(player);
        // The checks come first, so a quest can never pay out twice.
        if (q.Claimed || !q.Accepted || !q.Complete) { message = "Missao ainda nao concluida."; return false; }

        Inventory inv = ((Humanoid)player).GetInventory();
        ItemDrop coins = ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
        if (coins == null) { message = "Moeda indisponivel."; return false; }
        int left = q.GoldReward;
        // Coins are added one max-size stack at a time, so 250 gold with stacks of 100 goes in as
        // 100, 100, 50.
        int stack = Mathf.Max(1, coins.m_itemData.m_shared.m_maxStackSize);
        string coinName = coins.m_itemData.m_shared.m_name;
        int before = inv.CountItems(coinName);
        while (left > 0)
        {
            int put = Mathf.Min(stack, left);
            // On a full inventory the gold can't be added; stop before the quest is marked claimed, so the player
            // can make room and claim again.
            if (inv.AddItem(coins.gameObject.name, put, coins.m_itemData.m_quality, coins.m_itemData.m_variant, 0L, "") == null)
            {
                int added = inv.CountItems(coinName) - before;
                if (added > 0) inv.RemoveItem(coinName, added);
                message = "Sem espaco na mochila para a recompensa.";
                return false;
            }
            left -= put;
        }
        KillXpNetwork.Award(player, q.XpReward);
        Titles.Add("quests", 1);

        // Marked claimed and moved to _done only after paying, so a failed payout leaves the quest
        // claimable.
        q.Claimed = true;
        _active.RemoveAll(a => a.Id == q.Id);
        _done.Add(q.Id);
        Save(player);
        message = $"Missao concluida! {q.GoldReward} moedas e {q.XpReward} XP";
        return true;
    }
}
