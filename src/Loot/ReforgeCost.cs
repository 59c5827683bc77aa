/*
 * Builds a reforge price from item quantities and a coin amount, and renders it as one
 * comma-joined line using item names from Reforge and coins formatted by Economy.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Currency;
using Jotunn.GUI;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMMO.Loot
{
    // a flexible cost: any mix of consumed items and/or coins.
    public class ReforgeCost
    {
        public readonly List<KeyValuePair<string, int>> Items = new List<KeyValuePair<string, int>>(); // (prefab, qty) to consume
        public long Gold;

        public string Text()
        {
            var parts = Enumerable.ToList(Enumerable.Select(Items,
                (KeyValuePair<string, int> kv) => string.Format("{0} {1}", kv.Value, Reforge.ItemName(kv.Key))));
            if (Gold > 0) parts.Add(Economy.Format(Gold, false) ?? "");
            // With no items and gold of zero or less, this gives "free"; two of one item plus gold
            // gives "2 name, formatted gold".
            return parts.Count == 0 ? "free" : string.Join(", ", parts.ToArray());
        }
    }
}
