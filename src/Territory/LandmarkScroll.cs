using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimMMO.Loot;

namespace ValheimMMO.Territory
{
    /// <summary>
    /// The Landmark Scroll: a quest reward bound to its owner that halves the price of placing a
    /// ward that doesn't extend their own (WardPrice). Paying with it hands it to the escrow like
    /// gold; a refund hands it back.
    /// </summary>
    public static class LandmarkScroll
    {
        public const string Prefab = "MMO_LandmarkScroll";
        private const string BasePrefab = "Thunderstone";

        /// <summary>
        /// The escrow key asked for when the server's baseline holds no scroll: no save carries
        /// it, so the hold fails and the half price is refused.
        /// </summary>
        public const string MissingKey = Prefab + "|missing|";

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        private static void AddItem()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;
            if (PrefabManager.Instance.GetPrefab(BasePrefab) == null)
            {
                Plugin.Log.LogWarning("Landmark Scroll: no base prefab " + BasePrefab);
                return;
            }
            var item = new CustomItem(Prefab, BasePrefab);
            var sh = item.ItemDrop.m_itemData.m_shared;
            sh.m_name = "Landmark Scroll";
            sh.m_description = "Halves the price of placing your first ward. Extending that ward with more wards costs full price.";
            sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            sh.m_maxStackSize = 1;
            sh.m_weight = 0.1f;
            sh.m_value = 0;
            sh.m_teleportable = true;
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>True for a Landmark Scroll (a usable predicate for inventory queries).</summary>
        public static bool Is(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab;

        /// <summary>The scroll the player carries, or null.</summary>
        public static ItemDrop.ItemData Find(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            return inv?.GetAllItems().FirstOrDefault(Is);
        }

        /// <summary>Gives a scroll bound to the player: into the bags, or on the ground at <paramref name="at"/> when they're full.</summary>
        public static void Give(Player p, Vector3 at)
        {
            if (p == null) return;
            ItemDrop.ItemData item = ItemCodec.NewItem(Prefab, 1, 1);
            if (item == null)
            {
                Plugin.Log.LogWarning("Landmark Scroll: the item is not registered");
                return;
            }
            Binding.Set(item, BindType.Pickup);
            Binding.Bind(item, p);
            if (!p.GetInventory().AddItem(item))
                ItemDrop.DropItem(item, 1, at, Quaternion.identity);
            p.Message(MessageHud.MessageType.TopLeft, "You received a Landmark Scroll");
        }

        /// <summary>Half the price, rounded up (a copper is never lost).</summary>
        public static long Halve(long full) => full <= 0 ? 0 : (full + 1) / 2;

        /// <summary>The escrow key of the scroll in a save's stacks, or null when the save holds none.</summary>
        public static string KeyIn(Dictionary<string, int> stacks)
        {
            if (stacks == null) return null;
            foreach (var kv in stacks)
                if (kv.Value > 0 && kv.Key.StartsWith(Prefab + "|", System.StringComparison.Ordinal)) return kv.Key;
            return null;
        }
    }
}
