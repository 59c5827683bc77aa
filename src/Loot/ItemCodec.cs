using System.Collections.Generic;
using ValheimMMO.Building;
using ValheimMMO.Classes;
using UnityEngine;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Builds item instances from a prefab name and encodes them, custom data included,
    /// into a network package.
    /// </summary>
    public static class ItemCodec
    {
        /// <summary>Creates a new item instance from a prefab, at full durability and the current world level.</summary>
        public static ItemDrop.ItemData NewItem(string prefabName, int stack = 1, int quality = 1)
        {
            // ObjectDB can be missing, for example before a world is loaded; the result is then
            // null, like for an unknown prefab name.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { return null; }
            // Cloned so that changing stack, quality or durability leaves the prefab's template
            // item as it was.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            // Pack writes this prefab's name, so an item built here can be sent.
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            // Set after the quality, so the durability is the maximum for the quality just given.
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = (byte)Game.m_worldLevel;
            return item;
        }

        /// <summary>Encodes an item for network transfer.</summary>
        public static ZPackage Pack(ItemDrop.ItemData item)
        {
            // Layout: prefab name, stack, quality, pair count, then key/value pairs. Unpack reads
            // in exactly this order. Durability is not sent, so the receiver's item starts at full
            // durability.
            var pkg = new ZPackage();
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            return pkg;
        }

        /// <summary>Decodes an item from a network package.</summary>
        public static ItemDrop.ItemData Unpack(ZPackage pkg)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int quality = pkg.ReadInt();
            // A remapped staff comes back fresh: its old custom data is read and dropped.
            ItemDrop.ItemData staffMigrated = StaffMigration.Remap(prefabName);
            // On a remap the stack and quality just read are not applied.
            ItemDrop.ItemData item = staffMigrated ?? NewItem(prefabName, stack, quality);
            // The pairs are always read, even when no item was built, so the package is left past
            // this item's data.
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                string value = pkg.ReadString();
                if (item != null && staffMigrated == null) { item.m_customData[key] = value; }
            }
            return item;
        }

        /// <summary>Display name with quality colour and the emblazon suffix.</summary>
        public static string DisplayName(ItemDrop.ItemData item)
        {
            // A blueprint title, when there is one, replaces both the localized name and the
            // suffix.
            string baseName = Blueprints.Title(item)
                              ?? Localization.instance.Localize(item.m_shared.m_name) + ItemSuffix.Of(item);
            string color = ItemQuality.NameColor(item);
            // A star and the quality are added only above quality 1.
            return $"<color={color}>{baseName}{(item.m_quality > 1 ? $" ★{item.m_quality}" : "")}</color>";
        }
    }
}
