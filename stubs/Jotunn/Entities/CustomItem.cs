// Stand-in for Jotunn's CustomItem (a plug-in's item: a clone of a vanilla item prefab, added to
// ObjectDB and ZNetScene).
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; set; }

        /// <summary>Clones the vanilla item <paramref name="basePrefabName" /> as <paramref name="name" />;
        /// ItemPrefab and ItemDrop stay null when the base does not exist.</summary>
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null && ItemDrop.m_itemData != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            FixReference = fixReference;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public bool IsValid() => ItemPrefab != null && ItemDrop != null;

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : base.ToString();
    }
}
