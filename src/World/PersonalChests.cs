/*
 * Makes listed one-time chests give their default items once per character. On the peer that owns
 * the chest, an open request refills the defaults if none are left and the requesting player ID
 * has not claimed them. When the chest is closed, or a take-all is granted, and no default item
 * remains, the local profile's player ID is added to the claim list in the chest's ZDO. The list
 * is a comma-separated string of IDs, capped at MaxClaims.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // One-time quest chests (Hildir's key chests by default), given once per character instead of once for
    // the whole world. Opening refills the default items for a character who has not claimed them yet;
    // closing or taking all marks the character in the chest's ZDO.
    [HarmonyPatch]
    public static class PersonalChests
    {
        /// <summary>
        /// ZDO key for the claim list, stored as a string such as "101,202".
        /// </summary>
        public const string KeyClaimed = "ValheimMMO.PersonalClaimed";
        public const int MaxClaims = 400;

        // Hildir's four quest chests
        public const string PrefabsDefault = "TreasureChest_forestcrypt_hildir,TreasureChest_mountaincave_hildir," +
            "TreasureChest_plainsfortress_hildir,TreasureChest_heath_hildir";

        static ConfigEntry<bool> _enabled;
        static ConfigEntry<string> _prefabs;

        /// <summary>
        /// Until Bind runs, On is true and Listed uses PrefabsDefault.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _enabled = ServerConfig.Bind(config, "World", "PersonalChests", true,
                "A one-time quest chest (PersonalChestPrefabs) is refilled for each character who has not taken " +
                "their share, instead of staying empty for everyone after the first");
            _prefabs = ServerConfig.Bind(config, "World", "PersonalChestPrefabs", PrefabsDefault,
                "Chests that give their default items once to every character (prefab names, comma separated): " +
                "the key chests of Hildir's dungeons");
        }

        public static bool On { get { return _enabled == null || _enabled.Value; } }

        public static bool Listed(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
                return false;
            // The setting is split again on each call. Entries are trimmed and compared ignoring
            // case, and empty entries from stray commas are skipped.
            foreach (var entry in (_prefabs != null ? _prefabs.Value : PrefabsDefault).Split(','))
            {
                if (entry.Trim().Length > 0 && string.Equals(entry.Trim(), prefabName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static bool Claimed(string claims, long id)
        {
            if (string.IsNullOrEmpty(claims))
                return false;
            // Compares whole entries, so ID 12 does not match an entry 123.
            var needle = id.ToString();
            foreach (var entry in claims.Split(','))
            {
                if (entry == needle)
                    return true;
            }
            return false;
        }

        // Capped at MaxClaims; oldest characters age out first.
        public static string AddClaim(string claims, long id)
        {
            if (Claimed(claims, id))
                return claims;
            // Once the list passes 400 entries, each new ID removes the first one, which is the
            // oldest added.
            var list = string.IsNullOrEmpty(claims) ? new List<string>() : new List<string>(claims.Split(','));
            list.Add(id.ToString());
            while (list.Count > MaxClaims)
                list.RemoveAt(0);
            return string.Join(",", list.ToArray());
        }

        // Refill only when no default item is left in the chest and the character has not claimed it yet.
        public static bool ShouldRefill(string claims, long id, bool holdsDefaults)
        {
            // An empty chest with an unclaimed ID refills. A chest still holding any default item
            // never refills, so a second open adds nothing on top.
            return !holdsDefaults && !Claimed(claims, id);
        }

        static ZNetView ViewOf(Container c)
        {
            if (c == null)
                return null;
            return c.GetComponent<ZNetView>();
        }

        static bool Mine(Container c, out ZNetView nv)
        {
            nv = ViewOf(c);
            // Only the ZDO owner acts, so a single peer refills a chest and writes its claims.
            return On && nv != null && nv.IsValid() && nv.IsOwner() && Listed(Utils.GetPrefabName(nv.gameObject));
        }

        public static bool HoldsDefaults(Container c)
        {
            var inv = c.GetInventory();
            // A missing inventory or drop table counts as holding defaults, which blocks both
            // refill and claim.
            if (inv == null || c.m_defaultItems == null || c.m_defaultItems.m_drops == null)
                return true;
            foreach (var drop in c.m_defaultItems.m_drops)
            {
                var itemDrop = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                // Matches by the item's shared name, so one stack of any default item is enough.
                if (itemDrop != null && inv.CountItems(itemDrop.m_itemData.m_shared.m_name) > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null if the method is not found, and then RequestOpen never refills.
        /// </summary>
        static readonly MethodInfo AddDefaultItems =
            AccessTools.Method(typeof(Container), "AddDefaultItems");

        /// <summary>
        /// Counters for the whole process, reported by State.
        /// </summary>
        public static int Refills;
        public static int Claims;

        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        [HarmonyPrefix]
        private static void RequestOpen(Container __instance, long playerID)
        {
            try
            {
                ZNetView nv;
                // A chest already open for another character refuses the request, so it is not refilled.
                if (!Mine(__instance, out nv) || AddDefaultItems == null || __instance.IsInUse())
                    return;
                // playerID comes from the open request, so the check is against the player who
                // asked.
                if (!ShouldRefill(nv.GetZDO().GetString(KeyClaimed, ""), playerID, HoldsDefaults(__instance)))
                    return;
                // Runs as a prefix, so the items are in place before the game handles the open.
                AddDefaultItems.Invoke(__instance, null);
                Refills++;
                Plugin.Log?.LogInfo(string.Format("Personal chest: {0} refilled for character {1}",
                    Utils.GetPrefabName(nv.gameObject), playerID));
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Personal chest: refill failed: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        [HarmonyPostfix]
        private static void Closed(Container __instance, bool inUse)
        {
            if (!inUse)
                Claim(__instance);
        }

        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        [HarmonyPostfix]
        private static void TookAll(Container __instance, bool granted)
        {
            if (granted)
                Claim(__instance);
        }

        static void Claim(Container c)
        {
            try
            {
                ZNetView nv;
                // A claim is recorded only on a peer that has a local player and owns the chest,
                // and only once no default item is left. Closing a chest that still holds defaults
                // claims nothing.
                if (Player.m_localPlayer == null || Game.instance == null || !Mine(c, out nv) || HoldsDefaults(c))
                    return;
                // The claim uses the local profile's player ID, not the ID sent in an open
                // request.
                var id = Game.instance.GetPlayerProfile().GetPlayerID();
                var zdo = nv.GetZDO();
                var claims = zdo.GetString(KeyClaimed, "");
                if (Claimed(claims, id))
                    return;
                zdo.Set(KeyClaimed, AddClaim(claims, id));
                Claims++;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("Personal chest: claim failed: " + e.Message);
            }
        }

        // Claim state and counters of a chest, for diagnostics
        public static object State(Container c)
        {
            // Reads the state without changing the chest, for diagnostics.
            var nv = ViewOf(c);
            return new
            {
                prefab = nv != null ? Utils.GetPrefabName(nv.gameObject) : null,
                covered = nv != null && Listed(Utils.GetPrefabName(nv.gameObject)),
                mine = nv != null && nv.IsValid() && nv.IsOwner(),
                holdsDefaults = HoldsDefaults(c),
                claimed = nv != null && nv.IsValid() ? nv.GetZDO().GetString(KeyClaimed, "") : "",
                refills = Refills,
                claims = Claims,
            };
        }
    }
}
