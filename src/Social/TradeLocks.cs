using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Social
{
    // The locks a committed trade holds on its players' names while it
    // completes, so no other request touches them midway.

    public static class TradeLocks
    {
        // name to session, lowercased
        static readonly Dictionary<string, long> Held =
            new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // observation hook: the last acquisition's order
        public static readonly List<string> LastOrder = new List<string>();

        // The acquisition order: lowercased and distinct, ordinal order, so
        // every caller takes the same names in the same order.
        public static List<string> Order(params string[] names) =>
            names.Where(n => !string.IsNullOrEmpty(n)).Select(n => n.ToLowerInvariant()).Distinct()
                .OrderBy(n => n, StringComparer.Ordinal).ToList();

        // All at once or none: a held name naming another session refuses the
        // whole transaction, nothing taken.
        public static bool Acquire(long session, params string[] names)
        {
            // Example: ("Bob", "alice", "BOB") becomes ["alice", "bob"]. Null and empty names are
            // dropped.
            var order = Order(names);
            // Names already held by this same session do not refuse, so acquiring again succeeds.
            // Nothing is written until every name has passed.
            foreach (var n in order) if (Held.TryGetValue(n, out var s) && s != session) { return false; }
            foreach (var n in order) Held[n] = session;
            // LastOrder changes only on success.
            LastOrder.Clear();
            LastOrder.AddRange(order);
            return true;
        }

        public static void Release(long session)
        {
            // The names are copied first because removing from the dictionary while enumerating it
            // throws.
            foreach (var n in Held.Where(kv => kv.Value == session).Select(kv => kv.Key).ToList()) Held.Remove(n);
        }

        /// <summary>
        /// Matching is case-insensitive through Held's comparer. A null name is never locked.
        /// </summary>
        public static bool IsLocked(string name) => name != null && Held.ContainsKey(name);

        // The reason a non-trade request from a locked player is refused,
        // else null.
        public static string Blocks(long peer, string what)
        {
            // Requests starting with "Trade" are case-sensitive and pass through, so the trade
            // holding the lock can still finish.
            if (Held.Count == 0 || (what ?? "").StartsWith("Trade", StringComparison.Ordinal)) return null;
            // Without a network instance no name is looked up, so nothing is blocked.
            return IsLocked(ZNet.instance != null ? ServerPlayers.NameOf(peer) : null) ? "Your trade is completing: try again in a moment." : null;
        }

        /// <summary>
        /// Drops the locks of every session at once.
        /// </summary>
        public static void Clear() { Held.Clear(); }
        public static int Count => Held.Count;
    }
}
