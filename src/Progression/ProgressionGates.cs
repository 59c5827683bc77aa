using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Dungeons;
using ValheimMMO.Server;
using ValheimMMO.Raids;
using ValheimMMO.World;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// The gear and power walls: above the first tier the character's own key
    /// is needed to wield or equip what that tier offers, and a guardian power
    /// needs its own boss. The walls are enforced on the items and on the
    /// guardian powers — refused at the stand, let go when worn, and checked
    /// on a save by the server.
    /// </summary>
    [HarmonyPatch]
    public static class ProgressionGates
    {
        internal static ConfigEntry<bool> KeyGates;

        /// <summary>The test kill-switch, for before the characters have earned
        /// their keys.</summary>
        public static bool TestAllKeys = false;

        public static void Bind(ConfigFile config)
        {
            KeyGates = ServerConfig.Bind(config, "Progression", "KeyGates", true,
                "Gear above Meadows, dungeons and raids need the character's own key of the boss before their zone, and a Forsaken Power its own boss (needs PerCharacterKeys)");
        }

        public static bool Enabled
        {
            // An unbound KeyGates counts as on, so until Bind runs the walls follow
            // PerCharacterKeys alone; without per-character keys nothing is walled.
            get { return (KeyGates == null || KeyGates.Value) && ProgressionKeys.PerCharacterKeys != null && ProgressionKeys.PerCharacterKeys.Value; }
        }

        // --- The data tables ---

        private static readonly Dictionary<int, string> TierKey = new Dictionary<int, string>();
        private static readonly Dictionary<string, string> ItemKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> Title = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These built-in entries are never cleared by Load; a config boss with a power adds to
        /// them or overrides one. GP_Fader and GP_Ashlands share one key.
        /// </summary>
        private static readonly Dictionary<string, string> PowerKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"GP_Eikthyr", "defeated_eikthyr"},
            {"GP_TheElder", "defeated_gdking"},
            {"GP_Bonemass", "defeated_bonemass"},
            {"GP_Moder", "defeated_dragon"},
            {"GP_Yagluth", "defeated_goblinking"},
            {"GP_Queen", "defeated_queen"},
            {"GP_Fader", "defeated_fader"},
            {"GP_Ashlands", "defeated_fader"},
            {"GP_DeepNorth", "defeated_frozenking"}
        };

        internal static void Load(JObject root)
        {
            // PowerKey is left out on purpose so the built-in powers survive a reload, which also
            // means a power mapped by an earlier load stays mapped.
            TierKey.Clear(); ItemKey.Clear(); Title.Clear();
            var tierKeys = root["tierKeys"] as JObject;
            if (tierKeys != null)
                foreach (var pair in tierKeys)
                {
                    int tier;
                    // Tier names that are not integers are skipped. A null value is stored as an
                    // empty key, which KeyForTier treats as an explicitly unwalled tier.
                    if (int.TryParse(pair.Key, out tier)) TierKey[tier] = (string)pair.Value ?? "";
                }
            var itemKeys = root["itemKeys"] as JObject;
            if (itemKeys != null)
                foreach (var pair in itemKeys)
                    ItemKey[pair.Key] = (string)pair.Value ?? "";
            var bosses = root["bosses"] as JArray;
            if (bosses != null)
                foreach (var boss in bosses)
                {
                    string key = (string)boss["key"];
                    string title = (string)boss["title"];
                    string power = (string)boss["power"];
                    // A boss without a key is skipped whole; title and power are each optional.
                    if (string.IsNullOrEmpty(key)) continue;
                    if (!string.IsNullOrEmpty(title)) Title[key] = title;
                    if (!string.IsNullOrEmpty(power)) PowerKey[power] = key;
                }
            Plugin.Log.LogInfo($"Progression gates: {TierKey.Count} tier keys, {ItemKey.Count} item keys, {PowerKey.Count} powers");
        }

        /// <summary>The key a zone's gear wall is held with — the config's own
        /// word for a tier, else the zone's boss's key. A tier with an empty
        /// key is not walled at all.</summary>
        public static string KeyForTier(int tier)
        {
            // Tier n falls back to the boss of Zones.All[n - 1], so tier 2 reads
            // Zones.All[1].Boss. Tiers past the end of Zones.All are not walled.
            if (tier <= 0) return null;
            string key;
            // An explicit entry wins even when empty, so the config can unwall a tier the zones
            // would wall.
            if (TierKey.TryGetValue(tier, out key)) return string.IsNullOrEmpty(key) ? null : key;
            return tier - 1 < Zones.All.Length ? ProgressionKeys.KeyOfName(Zones.All[tier - 1].Boss) : null;
        }

        public static string BossTitle(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            string title;
            // The order is the config title, then the localized boss name, then the raw key.
            if (Title.TryGetValue(key, out title)) return title;
            string name = ProgressionKeys.BossNameOfKey(key);
            if (name != null && Localization.instance != null)
            {
                string l = Localization.instance.Localize(name);
                // A localized result starting with "[" is not used as a title.
                if (!string.IsNullOrEmpty(l) && !l.StartsWith("[", StringComparison.Ordinal)) return l;
            }
            return key;
        }

        public static string RequiresText(string key)
        {
            return "Requires defeating " + BossTitle(key);
        }

        public static bool IsKeyGated(ItemDrop.ItemData item)
        {
            // Consumables are never walled, whatever tier ProgressionGuard gives them.
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable
                && ProgressionGuard.IsGated(item);
        }

        /// <summary>The key an item is walled with, or null for gear of the
        /// first tier and for anything whose table never rated it.</summary>
        public static string RequiredKey(ItemDrop.ItemData item)
        {
            if (!Enabled || !IsKeyGated(item)) return null;
            string prefab = ProgressionGuard.PrefabOf(item);
            string key;
            // The item table wins over both NeverRestricted and the tier lookup.
            if (ItemKey.TryGetValue(prefab, out key)) return string.IsNullOrEmpty(key) ? null : key;
            if (ProgressionGuard.NeverRestricted(prefab)) return null;
            return KeyForTier(ProgressionGuard.TierOf(item));
        }

        /// <summary>The key an item prefab is walled with (as RequiredKey), or null for
        /// anything that is not an item or not walled.</summary>
        public static string KeyOf(string prefab)
        {
            GameObject go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab) ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null) return null;
            return RequiredKey(drop.m_itemData);
        }

        /// <summary>The boss key a local player does not hold for this item, or null.
        /// GM characters pass it.</summary>
        public static string MissingKey(Player p, ItemDrop.ItemData item)
        {
            // Only the local player is judged. Until keys are synced nothing counts as missing, so
            // gear is not refused while the keys are still unknown.
            if (p == null || p != Player.m_localPlayer || !ProgressionKeys.Synced || GmBypass.Local) return null;
            string key = RequiredKey(item);
            return key != null && ProgressionKeys.HasLocal(key) ? null : key;
        }

        /// <summary>The requirement as a tooltip line, red when the character
        /// has not earned it, or null when the piece carries no wall.</summary>
        public static string TooltipLine(ItemDrop.ItemData item)
        {
            string key = RequiredKey(item);
            if (key == null) return null;
            // Before a sync, or with no local player, the line stays white so it is not shown red
            // on a guess.
            return Player.m_localPlayer == null || !ProgressionKeys.Synced || ProgressionKeys.HasLocal(key)
                ? "<color=#ffffff>" + RequiresText(key) + "</color>"
                : "<color=#ff6060>" + RequiresText(key) + "</color>";
        }

        public static string PowerKeyOf(string power)
        {
            if (string.IsNullOrEmpty(power)) return null;
            string key;
            // Names pass through Utils.GetPrefabName first, so the table is keyed by prefab names.
            return PowerKey.TryGetValue(Utils.GetPrefabName(power), out key) ? key : null;
        }

        /// <summary>The key a Forsaken Power is walled with for this character, or null.
        /// GM characters pass it.</summary>
        public static string MissingPowerKey(string power)
        {
            if (!Enabled || GmBypass.Local) return null;
            string key = PowerKeyOf(power);
            if (key == null) return null;
            // Unlike gear, an unsynced character counts as missing the key, so powers stay refused
            // until the keys arrive.
            return !ProgressionKeys.Synced || !ProgressionKeys.HasLocal(key) ? key : null;
        }

        public static string NotDefeatedText(string key)
        {
            return "You haven't defeated " + BossTitle(key);
        }

        // --- The stands ---

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
        [HarmonyPrefix]
        private static bool ItemStand_Interact(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
        {
            // A hold interaction and stands without a guardian power pass through untouched.
            if (hold || __instance.m_guardianPower == null || user == null || user != Player.m_localPlayer) return true;
            string key = MissingPowerKey(__instance.m_guardianPower.name);
            if (key == null) return true;
            ProgressionGuard.Say((Player)user, NotDefeatedText(key));
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UseItem))]
        [HarmonyPrefix]
        private static bool ItemStand_UseItem(ItemStand __instance, Humanoid user, ref bool __result)
        {
            if (__instance.m_guardianPower == null || user == null || user != Player.m_localPlayer) return true;
            string key = MissingPowerKey(__instance.m_guardianPower.name);
            if (key == null) return true;
            ProgressionGuard.Say((Player)user, NotDefeatedText(key));
            // True reports the use as handled while the original is skipped, so the item is not
            // placed.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.GetHoverText))]
        [HarmonyPostfix]
        private static void ItemStand_GetHoverText(ItemStand __instance, ref string __result)
        {
            // The hover line waits for a sync, though MissingPowerKey alone would already report
            // the key as missing.
            if (__instance.m_guardianPower == null || Player.m_localPlayer == null || !ProgressionKeys.Synced) return;
            string key = MissingPowerKey(__instance.m_guardianPower.name);
            if (key != null) __result += "\n<color=#ff6060>" + NotDefeatedText(key) + "</color>";
        }

        // --- The power itself ---

        [HarmonyPatch(typeof(Player), nameof(Player.SetGuardianPower))]
        [HarmonyPrefix]
        private static bool Player_SetGuardianPower(Player __instance, string name)
        {
            // Before a sync the power may still be set. Tick relies on this check passing for "",
            // which has no power key.
            if (__instance != Player.m_localPlayer || !ProgressionKeys.Synced) return true;
            string key = MissingPowerKey(name);
            if (key == null) return true;
            ProgressionGuard.Say(__instance, NotDefeatedText(key));
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
        [HarmonyPrefix]
        private static bool Player_StartGuardianPower(Player __instance, ref bool __result)
        {
            // This applies even before a sync, because MissingPowerKey treats unsynced keys as
            // missing.
            if (__instance != Player.m_localPlayer) return true;
            string key = MissingPowerKey(__instance.GetGuardianPowerName());
            if (key == null) return true;
            ProgressionGuard.Say(__instance, NotDefeatedText(key));
            __result = false;
            return false;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
        [HarmonyPrefix]
        private static bool Player_ActivateGuardianPower(Player __instance, ref bool __result)
        {
            // Refused silently; StartGuardianPower already gives the message.
            if (__instance != Player.m_localPlayer || MissingPowerKey(__instance.GetGuardianPowerName()) == null) return true;
            __result = false;
            return false;
        }

        /// <summary>Clears a guardian power the character has not earned off
        /// the player it is worn by, with a message saying why.</summary>
        public static void Tick(Player p)
        {
            // Nothing is stripped until keys are synced, so a power worn at login survives the
            // wait.
            if (p == null || !Enabled || !ProgressionKeys.Synced) return;
            string power = p.GetGuardianPowerName();
            string key = MissingPowerKey(power);
            if (key == null) return;
            StatusEffect se; float left;
            p.GetGuardianPowerHUD(out se, out left);
            // The localized effect name is used when the HUD has one, else the raw power name.
            string title = se != null && Localization.instance != null ? Localization.instance.Localize(se.m_name) : power;
            p.SetGuardianPower("");
            p.Message(MessageHud.MessageType.TopLeft, title + " let go: " + NotDefeatedText(key));
            Plugin.Log.LogInfo($"Progression gates: guardian power {power} cleared (no {key})");
        }

        // --- Server side ---

        /// <summary>Whether the character's record shows the key, compared
        /// without case. The test switch, a disabled wall, an empty key and
        /// GM characters all pass.</summary>
        public static bool ServerHasKey(string name, string key)
        {
            // The test switch passes ahead of every other check, even a disabled wall.
            if (TestAllKeys) return true;
            if (!Enabled || string.IsNullOrEmpty(key) || GmBypass.ForName(name)) return true;
            // A blank name or inactive server keys fail the check rather than pass it.
            return ProgressionKeys.ServerActive && !string.IsNullOrEmpty(name)
                && new List<string>(ProgressionKeys.KeysOf(name)).Contains(key, StringComparer.OrdinalIgnoreCase);
        }

        public static string DungeonKey(DungeonDef d)
        {
            // A null requiresKey falls back to the zone's tier, and an empty one unwalls the
            // dungeon. A dungeon with no zone reads tier 0, which is never walled.
            return d == null ? null : d.requiresKey != null ? (d.requiresKey.Length > 0 ? d.requiresKey : null) : KeyForTier(d.Zone != null ? d.Zone.Tier : 0);
        }

        public static string RaidKey(RaidDef r)
        {
            return r == null ? null : r.requiresKey != null ? (r.requiresKey.Length > 0 ? r.requiresKey : null) : KeyForTier(r.tier);
        }

        /// <summary>The gear key of the zone a spot stands in, or null outside
        /// any.</summary>
        public static string KeyForPosition(Vector3 pos)
        {
            // With no world generator there is no biome to look up, so no wall is reported.
            if (WorldGenerator.instance == null) return null;
            Zones.Zone z = Zones.ForBiome(WorldGenerator.instance.GetBiome(pos));
            return z == null ? null : KeyForTier(z.Tier);
        }

        /// <summary>The reconcile: the reason a character's save wears
        /// wall-gated gear, or holds a gated power, that its own keys do not
        /// cover — or null when it does not.</summary>
        public static string CheckSave(string name, SaveSummary now)
        {
            // Only characters the key store knows are judged. The first breach found is returned,
            // with equipped items checked before the power.
            if (TestAllKeys || !Enabled || !ProgressionKeys.ServerActive || string.IsNullOrEmpty(name) || GmBypass.ForName(name) || !ProgressionKeys.IsKnown(name))
                return null;
            List<string> keys = new List<string>(ProgressionKeys.KeysOf(name));
            foreach (ItemDrop.ItemData item in now.Equipped)
            {
                string key = RequiredKey(item);
                if (key != null && !keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    return "wears " + ProgressionGuard.PrefabOf(item) + " without " + key;
            }
            // This holds the power's key, not the power's name.
            string power = PowerKeyOf(now.GuardianPower);
            if (power != null && !keys.Contains(power, StringComparer.OrdinalIgnoreCase))
                return "holds the power " + now.GuardianPower + " without " + power;
            return null;
        }
    }
}
