using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Server;

// Server-side item escrow keys. A packed item carries no origin, date, or author; the key is
// its prefab, quality and custom data, without the equipment slot markers.
public static class EscrowItems
{
    private static readonly string[] SlotKeys =
    {
        "ValheimMMO.JewelrySlot", "ValheimMMO.BagSlot", "ValheimMMO.WeaponSet",
    };
    /// <summary>
    /// Slot markers are left out so one item keys the same whichever slot held it.
    /// </summary>
    public static bool IsSlotKey(string key) => System.Array.IndexOf(SlotKeys, key) >= 0;

    public static string Key(string prefab, int quality, IDictionary<string, string> custom = null)
    {
        // Sorted, so the same custom data in any order gives the same key.
        IEnumerable<string> meta = (custom ?? new Dictionary<string, string>())
            .Where(kv => !IsSlotKey(kv.Key))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            // Length-prefixed, so a value holding ';' or '=' cannot pass for another entry.
            .Select(kv => kv.Key.Length + ":" + kv.Key + "=" + (kv.Value ?? "").Length + ":" + kv.Value);
        // For example, "Sword", quality 2 and {b:"x", a:"yz"} give "Sword|2|1:a=2:yz;1:b=1:x".
        return prefab + "|" + quality + "|" + string.Join(";", meta.ToArray());
    }
    public static string Key(ItemDrop.ItemData item)
        => (item?.m_dropPrefab == null) ? null
        : Key(item.m_dropPrefab.name, item.m_quality, item.m_customData);

    // Reads only the key and the stack size of a packed item.
    public static bool OfPacked(string data, out string key, out int stack)
    {
        key = null; stack = 0;
        try
        {
            ZPackage p = new ZPackage(System.Convert.FromBase64String(data ?? ""));
            string prefab = p.ReadString();
            stack = p.ReadInt();
            int quality = p.ReadInt();
            int meta = p.ReadInt();
            // Counts are checked before the loop reads anything, so more than 500 entries or a
            // stack under 1 are refused.
            if (meta < 0 || meta > 500 || stack < 1 || string.IsNullOrEmpty(prefab)) return false;
            var custom = new Dictionary<string, string>();
            // For a repeated key, the later value wins.
            for (int i = 0; i < meta; i++) custom[p.ReadString()] = p.ReadString();
            key = Key(prefab, quality, custom);
            return true;
        }
        catch (Exception) { return false; }
    }

    // The prefab and the count.
    public static string Describe(string key, int count)
    {
        string[] bits = (key ?? "?").Split('|');
        return bits[0] + " x" + count;
    }
}

// One amount per key.
public class EscrowClaim
{
    public Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.Ordinal);
    public long Gold;
    /// <summary>
    /// Zero counts leave a claim empty; negative counts do not.
    /// </summary>
    public bool Empty => Gold <= 0 && Items.Values.All(v => v == 0);
    public void Add(string key, int count)
    {
        if (string.IsNullOrEmpty(key) || count == 0) return;
        long total = (long)(Items.TryGetValue(key, out int v) ? v : 0) + count;
        // The sum is taken as long and clamped to the int range, so int.MaxValue + 5 stays
        // int.MaxValue.
        Items[key] = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, total));
    }
    public static bool FromPacked(long gold, IEnumerable<string> packed, out EscrowClaim claim)
    {
        // Negative gold is stored as 0.
        claim = new EscrowClaim { Gold = Math.Max(0, gold) };
        foreach (string s in packed ?? Enumerable.Empty<string>())
        {
            // One unreadable item fails the whole claim, and the claim then holds only what was
            // read before it.
            if (!EscrowItems.OfPacked(s, out string key, out int n)) return false;
            claim.Add(key, n);
        }
        return true;
    }
    /// <summary>
    /// Zero gold and zero counts are left out of the text.
    /// </summary>
    public override string ToString()
        => string.Join(", ", new[] { Gold > 0 ? Gold + "c" : null }
            .Concat(Items.Where(kv => kv.Value != 0).Select(kv => EscrowItems.Describe(kv.Key, kv.Value)))
            .Where(s => s != null).ToArray());
}
