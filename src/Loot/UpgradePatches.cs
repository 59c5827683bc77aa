using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Stats;

namespace ValheimMMO.Loot
{
    /// <summary>
    /// Keeps m_customData on an item when the crafting station upgrades it.
    /// </summary>
    [HarmonyPatch]
    internal static class UpgradePatches
    {
        // Upgrading replaces the item with a new ItemData. The prefix copies the old stack's
        // custom data, grid position and prefab name; the postfix finds the upgraded stack at the
        // same position with the same prefab and writes the data back onto it.
        // Single-threaded UI, so the single-slot static is safe.
        private static Capture _capture;

        private sealed class Capture
        {
            public Dictionary<string, string> Data;
            public Vector2i Position;
            public string Prefab;
            public bool WasEquipped;
            // The stack being upgraded, skipped when looking for the result.
            public ItemDrop.ItemData Old;
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPrefix]
        private static void InventoryGui_DoCrafting_Prefix(ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            // Cleared first, so a capture from an earlier craft never carries over into this one.
            _capture = null;
            ItemDrop.ItemData source = ___m_craftUpgradeItem;
            // Items with no custom data or no drop prefab are not captured, and the postfix then
            // does nothing.
            if (source is null || source.m_customData.Count == 0 || source.m_dropPrefab == null) return;
            _capture = new Capture
            {
                Data = new Dictionary<string, string>(source.m_customData),
                Position = source.m_gridPos,
                Prefab = source.m_dropPrefab.name,
                WasEquipped = source.m_equipped,
                Old = source,
            };
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        [HarmonyPostfix]
        private static void InventoryGui_DoCrafting_Postfix(Player player)
        {
            Capture snap = _capture;
            // Taken and cleared before use, so a later craft never sees this capture.
            _capture = null;
            if (snap is null || player == null) return;

            ItemDrop.ItemData result = null;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (ReferenceEquals(item, snap.Old)) continue;
                // Matched by grid position and prefab name; the first match wins.
                if (item.m_gridPos.x != snap.Position.x || item.m_gridPos.y != snap.Position.y) continue;
                if (item.m_dropPrefab == null) continue;
                if (item.m_dropPrefab.name != snap.Prefab) continue;
                result = item; break;
            }
            // If no stack matches, the captured data is dropped.
            if (result == null) return;

            foreach (KeyValuePair<string, string> kv in snap.Data)
                result.m_customData[kv.Key] = kv.Value;

            // The upgrade replaced the equipped item, so the result is re-equipped without playing
            // the equip effects again.
            if (snap.WasEquipped) player.EquipItem(result, triggerEquipEffects: false);

            // Item data and equipment may have changed, so cached stats are recomputed.
            StatCalculator.Invalidate();
        }
    }
}
