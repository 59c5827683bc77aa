using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Currency;
using ValheimMMO.Loot;

namespace ValheimMMO.Server;

// Inspection hints kept in anticheat.log and the timeline, for a human to read. Never refuses
// or kicks, because false positives lose paying players.
//   1. Identical rolled copies: two items that carry the same roll id and the same stat lines
//      cannot both have been rolled, so one was copied.
//   2. Item value out of proportion to play: a save that adds more item value at a trader than
//      the level's normal income over the interval allows, plus the server's payout credit.
//   3. Too many identical items: a save that adds more full stacks of one item than the item
//      log saw taken from chests or picked up.
public static class DupeWatch
{
    public const int MaxItemsInLine = 16;
    private const string StatPrefix = "ValheimMMO.Stat.";
    private static ConfigEntry<bool> _on;
    private static ConfigEntry<float> _valueHours;
    private static ConfigEntry<int> _bulkStacks;
    /// <summary>
    /// Before Bind the entry is null, which counts as on.
    /// </summary>
    public static bool On => _on?.Value != false;

    public static void Bind(ConfigFile config)
    {
        _on = ServerConfig.Bind(config, "AntiCheat", "DupeWatch", true,
            "Hints of duplicated items in anticheat.log and the timeline: two identical rolled items, or items worth far more than normal play appearing at once. Never refuses or kicks");
        _valueHours = ServerConfig.Bind(config, "AntiCheat", "DupeValueHours", 1.0f,
            "A save that adds items worth more than this many hours of the level's normal income (on top of time played and server payouts) is a dupe hint");
        _bulkStacks = ServerConfig.Bind(config, "AntiCheat", "DupeBulkStacks", 10,
            "A save that adds more than this many full stacks of one item, beyond what the item log saw taken from chests or picked up, is a dupe hint");
    }

    // Called for every inventory item: the identity key, and the trader value of one unit of it.
    // The value is set on the first write of a key only.
    public static void Inspect(ItemDrop.ItemData item, string key, SaveSummary s)
    {
        // The first write wins, so later items with the same key keep the first unit value.
        if (!s.Values.ContainsKey(key))
        {
            int value = 0;
            // Per unit, for example 250 for a stack of 10 gives 25. Max(1) keeps a zero stack from
            // dividing by zero, and a failure leaves 0.
            try { value = LootRoller.SellPrice(item) / Math.Max(1, item.m_stack); } catch (Exception) { }
            // Items the loot roller does not price fall back to the valuables market.
            try
            {
                if (value <= 0 && Currency.ValuableMarket.IsValuable(item))
                    value = Currency.ValuableMarket.CurrentUnit(item.m_dropPrefab.name);
            }
            catch (Exception) { }
            // Negative values are stored as 0, which hint 2 skips.
            s.Values[key] = Math.Max(0, value);
        }
        // Hint 1 inspects single rolled items that carry stat lines; stacking and granted items
        // drop out here.
        if (item.m_shared.m_maxStackSize <= 1 && (int)LootRoller.GetRarity(item) >= (int)Rarity.Common
            && !item.m_customData.ContainsKey("ValheimMMO.Grant"))
        {
            int stats = item.m_customData.Keys.Count(k => k.StartsWith(StatPrefix, StringComparison.Ordinal));
            bool named = item.m_customData.ContainsKey("ValheimMMO.Named") || item.m_customData.ContainsKey("ValheimMMO.QuestReward")
                      || item.m_customData.ContainsKey("ValheimMMO.Pvp");
            // TwinRules decides which combinations of roll id, stat count and named markers
            // qualify.
            if (stats > 0 && TwinRules.Eligible(item.m_customData.ContainsKey("ValheimMMO.RollId"), stats, named))
                s.Rolled.Add(key);
        }
    }

    // Stack keys lead with the prefab, so the prefab multiset lines up two saves.
    public static string PrefabOf(string key)
    {
        int bar = key.IndexOf('|');
        // A key without '|' is its own prefab.
        return bar < 0 ? key : key.Substring(0, bar);
    }
    public static Dictionary<string, int> ByPrefab(SaveSummary s)
    {
        Dictionary<string, int> m = new Dictionary<string, int>(StringComparer.Ordinal);
        if (s == null) return m;
        foreach (var kv in s.Stacks)
        {
            string p = PrefabOf(kv.Key);
            // Counts of one prefab add up across keys. For example, "Sword|a"=1 and "Sword|b"=2
            // give Sword=3.
            m[p] = (m.TryGetValue(p, out int c) ? c : 0) + kv.Value;
        }
        return m;
    }
    // Per-prefab change between two saves; unchanged prefabs are left out.
    public static Dictionary<string, int> Diff(SaveSummary before, SaveSummary now)
    {
        Dictionary<string, int> a = ByPrefab(before), b = ByPrefab(now);
        Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string p in a.Keys.Union(b.Keys))
        {
            // A prefab missing from one save counts as 0 there. For example, 5 before and 3 now
            // gives -2.
            int x = b.TryGetValue(p, out int y) ? y : 0, z = a.TryGetValue(p, out int q) ? q : 0;
            if (x - z != 0) d[p] = x - z;
        }
        return d;
    }
    // The same prefab on both sides of a trade cancels, so adding the two players' gains sums only
    // what the pair gained between themselves.
    public static void Fold(Dictionary<string, int> into, Dictionary<string, int> d)
    {
        foreach (var kv in d)
        {
            int v = (into.TryGetValue(kv.Key, out int c) ? c : 0) + kv.Value;
            // Totals that reach zero are removed, so a balanced pair shows no movement.
            if (v == 0) into.Remove(kv.Key); else into[kv.Key] = v;
        }
    }
    // Largest movements first, ties by name so the report reads the same every time.
    public static Dictionary<string, int> Top(Dictionary<string, int> d, int n = 16)
    {
        // Returns null rather than an empty map, and Describe turns null into "".
        if (d == null || d.Count == 0) return null;
        // For example, {A:+3, B:-5, C:+3} orders as B, A, C.
        return d.Where(kv => kv.Value != 0).OrderByDescending(kv => Math.Abs(kv.Value)).ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .Take(n).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
    }
    public static string Describe(Dictionary<string, int> d, int n = 6)
    {
        var top = Top(d, n);
        return top == null ? "" : string.Join(", ", top.Select(kv => (kv.Value > 0 ? "+" : "") + kv.Value + " " + kv.Key).ToArray());
    }

    // creditGold: gold the server's payouts handed over between the two saves, which raises what
    // normal play can explain.
    public static List<string> Hints(SaveSummary before, SaveSummary now, float seconds, long creditGold,
        string name = null)
    {
        var hints = new List<string>();
        // Without both saves there is nothing to compare, and the list stays empty.
        if (!On || before == null || now == null) return hints;

        // 1. Identical rolled copies.
        foreach (string key in now.Rolled)
        {
            int after = now.Stacks.TryGetValue(key, out int c) ? c : 0, before1 = before.Stacks.TryGetValue(key, out int e) ? e : 0;
            // One copy, or no growth past the earlier count, is no hint. 0 before and 2 now gives
            // a hint; 3 before and 3 now does not.
            if (after >= 2 && after > Math.Max(1, before1))
                hints.Add($"{after} identical {PrefabOf(key)} (the same roll id and stats, so it was copied)");
        }

        // 2. Item value well past what normal play can pay. Only what grew counts; granted items
        //    and single unstackable items new to the save are left out.
        long added = 0;
        var bigAdds = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var kv in now.Stacks)
        {
            bool existed = before.Stacks.TryGetValue(kv.Key, out int prior);
            int gained = kv.Value - prior;
            // Granted items are recognised by the marker text inside the key.
            if (gained <= 0 || kv.Key.Contains("ValheimMMO.Grant")) continue;
            // A single unstackable item new to the save is counted as an ordinary find.
            if (!existed && !Stackable(PrefabOf(kv.Key))) continue;
            int unit = now.Values.TryGetValue(kv.Key, out int v) ? v : 0;
            if (unit <= 0) continue;
            // The product is taken as long, so large stacks at high prices cannot overflow int.
            added += (long)unit * gained;
            string prefab = PrefabOf(kv.Key);
            bigAdds[prefab] = (bigAdds.TryGetValue(prefab, out int had) ? had : 0) + gained;
        }
        // Negative credit adds nothing to the allowance.
        long allowance = Allowance(now.Level, seconds) + Math.Max(0L, creditGold);
        if (added > allowance)
            hints.Add($"items worth {Currency.Economy.Format(added, false)} at a trader appeared in {UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Max(0f, seconds))} s "
                + $"(normal play: up to {Currency.Economy.Format(allowance, false)}): {Describe(bigAdds)}");

        // 3. More stackable items than this character took. Compared per prefab, not per exact
        //    stack key, so a copied stack with an edited stat line counts the same as an identical
        //    one. The item log is read back over the interval (at least a minute) plus 30 s.
        int bigStacks = Math.Max(1, _bulkStacks?.Value ?? 10);
        // Unix seconds. For example, a 20 s interval reads the log back 90 s, since 60 + 30.
        long since = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)UnityEngine.Mathf.Max(60f, seconds) - 30L;
        foreach (var kv in Diff(before, now))
        {
            int stack = StackSize(kv.Key);
            if (kv.Value <= 0 || stack <= 1) continue;
            // Without a name nothing counts as taken, so the whole gain is judged.
            int took = name != null ? ItemAudit.TakenSince(name, kv.Key, since) : 0;
            // For example, with a stack size of 50 and the default of 10 stacks, the hint fires
            // when the gain minus what was taken exceeds 500.
            if (kv.Value - took > bigStacks * stack)
                hints.Add($"+{kv.Value} {kv.Key} in {UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Max(0f, seconds))} s "
                    + $"({kv.Value / stack} stacks; the item log saw {took} taken from chests or picked up)");
        }
        return hints;
    }

    private static readonly Dictionary<string, int> StackSizes = new Dictionary<string, int>(StringComparer.Ordinal);
    // Not cached before the object database exists, so an early lookup does not stick at 1.
    public static int StackSize(string prefab)
    {
        if (StackSizes.TryGetValue(prefab, out int cached)) return cached;
        GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
        int size = d != null ? Math.Max(1, d.m_itemData.m_shared.m_maxStackSize) : 1;
        // Once the database exists, an unknown prefab is cached as 1 too.
        if (ObjectDB.instance != null) StackSizes[prefab] = size;
        return size;
    }
    private static bool Stackable(string prefab) => StackSize(prefab) > 1;

    // Item value normal play can explain between two saves: DupeValueHours of the level's hourly
    // income, plus three hours of that income per hour of the interval.
    public static long Allowance(int level, float seconds)
    {
        // The level is clamped to 1..60 before the lookup.
        long hour = Economy.Hour(UnityEngine.Mathf.Clamp(level, 1, 60));
        float hours = UnityEngine.Mathf.Max(0.1f, _valueHours?.Value ?? 1f);
        // For example, with 1000 per hour, DupeValueHours at 1 and 1800 s, the allowance is 1000 +
        // 1500 = 2500.
        return (long)(hour * hours + hour * 3d * UnityEngine.Mathf.Max(0f, seconds) / 3600d);
    }

    // Records every hint as an AntiCheat entry and a timeline event.
    public static void Report(string account, string name, SaveSummary before, SaveSummary now,
        float seconds, long creditGold)
    {
        foreach (string hint in Hints(before, now, seconds, creditGold, name))
        {
            AntiCheat.Report(account, name, "possible dupe: " + hint, false);
            AntiCheatTimeline.Note("dupe", account, name, hint, now, before);
        }
    }
}
