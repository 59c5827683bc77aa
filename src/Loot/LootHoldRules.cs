using System;
using System.Collections.Generic;
using System.Linq;

namespace ValheimMMO.Loot;

/// <summary>
/// The rules for loot the master looter holds and for soft reserves: who may hand a held item
/// to whom, who reserved a drop, and who rolls when the master looter leaves. Pure decisions
/// over names, so ServerLoot and the tests ask the same thing.
/// </summary>
public static class LootHoldRules
{
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Why <paramref name="caller"/> may not give the held item to <paramref name="member"/>, or
    /// null when the give stands: only the master looter gives, only to a member the drop was
    /// for, and a class item only to that class.
    /// </summary>
    public static string? GiveProblem(string? caller, string leader, string member, IEnumerable<string> eligible,
        string? itemClass, string? memberClass)
    {
        if (string.IsNullOrEmpty(caller) || !Same(caller, leader))
            return "only the master looter can give it";
        if (string.IsNullOrEmpty(member) || eligible == null || !eligible.Any(n => Same(n, member)))
            return member + " was not in on this kill";
        if (!string.IsNullOrEmpty(itemClass) && !Same(itemClass, memberClass ?? ""))
            return "it is for " + itemClass + " only";
        return null;
    }

    /// <summary>
    /// The recipients of a drop who soft-reserved its prefab, in the recipients' order; empty
    /// when nobody did.
    /// </summary>
    public static List<string> Reservers(string prefab, Dictionary<string, HashSet<string>> reserves, IEnumerable<string> targets)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(prefab) || reserves == null || targets == null) return list;
        foreach (string name in targets)
        {
            if (list.Any(n => Same(n, name))) continue;
            HashSet<string>? wants = reserves.FirstOrDefault(kv => Same(kv.Key, name)).Value;
            if (wants != null && wants.Contains(prefab)) list.Add(name);
        }
        return list;
    }

    /// <summary>Who rolls for a held item once its master looter left: everyone else still there.</summary>
    public static List<string> RollersAfterLeaderLeft(string leader, IEnumerable<string> present)
    {
        var list = new List<string>();
        if (present == null) return list;
        foreach (string name in present)
            if (!string.IsNullOrEmpty(name) && !Same(name, leader) && !list.Any(n => Same(n, name)))
                list.Add(name);
        return list;
    }
}
