/*
 * Raises the drop chances of configured creature and item pairs to a floor for the length of
 * Valheim's drop roll, then puts them back. The config text is parsed lazily into creature, item
 * and chance entries, and parsed again only when the text changes. A prefix on
 * CharacterDrop.GenerateDropList lifts each matching drop's chance and records the old value in
 * Harmony's state. A finalizer writes those values back, so the raised chance never outlives the
 * roll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// The boss-summoning items: floors for their drop chances.
    ///
    /// Valheim decides a creature's drops at death from its drop list, so the floors are applied right there,
    /// on that list, for the roll only.
    /// </summary>
    [HarmonyPatch]
    public static class SummonDrops
    {
        // The Seeker Brute's trophy for the Queen's altar, raised to 20%.
        public const string Default = "SeekerBrute:TrophySeekerBrute=0.2";

        private static ConfigEntry<string> _floors;
        /// <summary>
        /// The text that Parsed was last built from. Floors compares against it to skip parsing
        /// again.
        /// </summary>
        private static string _key;
        private static readonly List<KeyValuePair<string, KeyValuePair<string, float>>> Parsed =
            new List<KeyValuePair<string, KeyValuePair<string, float>>>();

        public static void Bind(ConfigFile config)
        {
            _floors = ServerConfig.Bind(config, "Loot", "SummonDropFloors", Default,
                "Drops of boss-summoning items that roll with at least this chance (Creature:Item=chance, comma separated; "
                + "Valheim's own chance when it is higher). Default: the Seeker Brute's trophy for the Queen's altar (Valheim: 5%)");
        }

        public static List<KeyValuePair<string, KeyValuePair<string, float>>> Floors()
        {
            // Before Bind has run, the default text is used.
            string text = _floors != null ? _floors.Value : Default;
            // The same list instance is returned every time and is cleared in place when the text
            // changes.
            if (text == _key)
                return Parsed;

            _key = text;
            Parsed.Clear();
            foreach (string pair in (text ?? "").Split(','))
            {
                int separator = pair.IndexOf(':');
                int percent = pair.IndexOf('=');
                float chance;
                // For "SeekerBrute:TrophySeekerBrute=0.2" the separator is at 11 and the percent
                // sign at 29, giving creature "SeekerBrute", item "TrophySeekerBrute" and chance
                // 0.2. An entry with no creature, no item or an unparseable chance is dropped
                // without a warning, and a chance of 20 is clamped to 1.
                if (separator > 0 && percent > separator + 1
                    && float.TryParse(pair.Substring(percent + 1).Trim(), NumberStyles.Float,
                                      CultureInfo.InvariantCulture, out chance))
                    Parsed.Add(new KeyValuePair<string, KeyValuePair<string, float>>(
                        pair.Substring(0, separator).Trim(),
                        new KeyValuePair<string, float>(pair.Substring(separator + 1, percent - separator - 1).Trim(), Mathf.Clamp01(chance))));
            }
            return Parsed;
        }

        /// <returns>The floor when <paramref name="own"/> is lower, else <paramref name="own"/>.</returns>
        public static float Chance(string creature, string item, float own)
        {
            // Matching ignores case, the first matching entry wins, and a floor never lowers
            // Valheim's own chance.
            foreach (KeyValuePair<string, KeyValuePair<string, float>> floor in Floors())
                if (string.Equals(floor.Key, creature, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(floor.Value.Key, item, StringComparison.OrdinalIgnoreCase))
                    return Mathf.Max(own, floor.Value.Value);
            return own;
        }

        // The chances are raised for the roll and put back after it, nothing persists.
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        private static void Roll(CharacterDrop __instance, out List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            __state = null;
            // With no floors the state stays null, and the finalizer does nothing.
            if (Floors().Count == 0)
                return;

            string creature = Utils.GetPrefabName(__instance.gameObject);
            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                if (drop == null || drop.m_prefab == null)
                    continue;
                float chance = Chance(creature, drop.m_prefab.name, drop.m_chance);
                // Only drops that are actually raised are recorded, so the state holds just their
                // original chances.
                if (chance <= drop.m_chance)
                    continue;
                if (__state == null)
                    __state = new List<KeyValuePair<CharacterDrop.Drop, float>>();
                __state.Add(new KeyValuePair<CharacterDrop.Drop, float>(drop, drop.m_chance));
                drop.m_chance = chance;
            }
        }

        /// <summary>
        /// A finalizer runs even when GenerateDropList throws, so the chances are restored on
        /// failure too.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyFinalizer]
        private static void Rolled(List<KeyValuePair<CharacterDrop.Drop, float>> __state)
        {
            if (__state == null)
                return;
            foreach (KeyValuePair<CharacterDrop.Drop, float> original in __state)
                original.Key.m_chance = original.Value;
        }
    }
}
