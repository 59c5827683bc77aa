/*
 * Turns beast kills into sellable junk items: Init waits until the vanilla prefabs are available,
 * then AddItems clones one item per entry in the economy's trash list from the first base prefab
 * that exists. IsTrash and SellPrice find an item's trash entry by its drop prefab name, and
 * SellPrice prices the whole stack. OnKill works out the kill's copper value, picks the trash item
 * for the victim's level, and turns that value into a piece count. It then hands one stack to the
 * loot distributor and records the drop in LastPrefab and LastCount.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Classes;
using ValheimMMO.Core;
using ValheimMMO.Loot;
using ValheimMMO.Progression;

namespace ValheimMMO.Currency
{
    /// <summary>
    /// Beast trash: junk items that beast kills drop only to be sold. The number of
    /// pieces follows the kill's copper value, and vendors pay the trash price per
    /// piece; the items themselves have no value of their own.
    /// </summary>
    public static class BeastTrash
    {
        public static void Init()
        {
            // The items can only be built after the vanilla prefabs exist, because each one is
            // cloned from a vanilla base prefab.
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        // Vanilla prefabs each trash item is cloned from, tried in order; Amber is
        // the fallback for all of them.
        private static readonly System.Collections.Generic.Dictionary<string, string> Bases =
            new System.Collections.Generic.Dictionary<string, string>
            {
                {"MMO_Trash_Meadows", "TrophyBoar|BoneFragments"},
                {"MMO_Trash_BlackForest", "LeatherScraps|DeerHide"},
                {"MMO_Trash_Swamp", "TrollHide|DeerHide"},
                {"MMO_Trash_Mountain", "WolfFang|BoneFragments"},
                {"MMO_Trash_Plains", "TrophyLox|LoxPelt"},
                {"MMO_Trash_Mistlands", "Carapace|Chitin"},
                {"MMO_Trash_Ashlands", "AskHide|Carapace"},
                {"MMO_Trash_DeepNorth", "FreezeGland|WolfPelt"}
            };

        /// <summary>
        /// Set only when OnKill actually creates a drop, so these hold the most recent trash drop.
        /// </summary>
        public static string LastPrefab;
        public static int LastCount;

        private static void AddItems()
        {
            // Unsubscribing first means the items are registered once, even if the event is raised
            // again later.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            foreach (EconomyLevers.TrashItem t in EconomyLevers.TrashItems)
            {
                string list;
                // For example, MMO_Trash_Swamp tries TrollHide, then DeerHide, then Amber; a trash
                // prefab missing from Bases tries only Amber.
                string bases = Bases.TryGetValue(t.Prefab, out list) ? list + "|Amber" : "Amber";
                string baseName = null;
                foreach (string option in bases.Split('|'))
                {
                    if (PrefabManager.Instance.GetPrefab(option) != null)
                    {
                        baseName = option;
                        break;
                    }
                }
                // No candidate exists, not even Amber, so this item is never registered and
                // nothing can drop or sell as it.
                if (baseName == null)
                {
                    Plugin.Log.LogWarning("Beast trash: no base prefab for " + t.Prefab);
                    continue;
                }
                var item = new CustomItem(t.Prefab, baseName);
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Headless processes skip the icon lookup, and a missing icon leaves the base
                // prefab's icons in place.
                Sprite icon = Headless.Is ? null : Icons.Get("trash/" + t.Prefab);
                if (icon != null) shared.m_icons = new[] { icon };
                shared.m_name = t.Name;
                shared.m_description = "Junk: worthless to you, but a camp vendor pays for it.";
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_maxStackSize = 50;
                shared.m_weight = 0.1f;
                // A value of zero means the item is worth nothing by itself; vendors pay the
                // amount from SellPrice instead.
                shared.m_value = 0;
                shared.m_teleportable = true;
                ItemManager.Instance.AddItem(item);
            }
        }

        public static bool IsTrash(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && EconomyLevers.TrashByPrefab(item.m_dropPrefab.name) != null;

        /// <summary>Vendor-only sell price for a trash stack (0: not trash).</summary>
        public static int SellPrice(ItemDrop.ItemData item)
        {
            if (item?.m_dropPrefab == null) return 0;
            EconomyLevers.TrashItem t = EconomyLevers.TrashByPrefab(item.m_dropPrefab.name);
            // Stacks below 1 count as 1; a trash price of 3 with a stack of 12 gives 36.
            return t != null ? EconomyLevers.TrashPrice(t) * Mathf.Max(1, item.m_stack) : 0;
        }

        /// <summary>Drops trash for the killer when a beast dies; the number of pieces
        /// follows the kill's copper value.</summary>
        public static void OnKill(Player killer, KillInfo victim, float factor)
        {
            // Summoned victims, a missing killer or victim, and creature types being turned off
            // all produce no trash.
            if (killer == null || victim == null || victim.Summoned) return;
            if (!EconomyLevers.CreatureTypes) return;
            if (!EconomyLevers.IsBeast(victim.Prefab, victim.Faction)) return;
            float coin = EconomyLevers.Coin(victim.Level, victim.MobRank, victim.Boss,
                UnityEngine.Random.Range(EconomyLevers.CoinMin, EconomyLevers.CoinMax)) *
                World.Affixes.CopperFactor(victim.Affixes) *
                CreatureCoins.KillFactor(victim.Prefab) * Mathf.Max(0f, factor);
            EconomyLevers.TrashItem t = EconomyLevers.TrashFor(victim.Level);
            int count = EconomyLevers.TrashCount(coin, t, UnityEngine.Random.value);
            // When the count is zero or less, nothing drops and LastPrefab and LastCount keep
            // their earlier values.
            if (count <= 0) return;
            ItemDrop.ItemData drop = ItemCodec.NewItem(t.Prefab, count, 1);
            if (drop == null) return;
            LastPrefab = t.Prefab;
            LastCount = count;
            // The stack goes to the killer's loot handling, placed half a unit above the victim's
            // position.
            LootDistributor.Distribute(killer, new System.Collections.Generic.List<ItemDrop.ItemData> { drop },
                victim.Position + UnityEngine.Vector3.up * 0.5f);
        }
    }
}
