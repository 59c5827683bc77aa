using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimMMO.UI;

// Two inventory panel fixes:
//
//  - The inventory key hints are hidden while the panel is open with
//    keyboard and mouse, when this mod owns the inventory UI.
//  - Body armor is a float; round it where the stat box fills the label.
namespace ValheimMMO.QuickWins {

    [HarmonyPatch]
    public static class InventoryLook {
        // Hides the inventory key hints (with and without a container)
        // while the inventory is visible.
        [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
        [HarmonyPostfix]
        private static void KeyHints_UpdateHints(KeyHints __instance) {
            // Only with keyboard and mouse, and only when UiMode owns Feature.SortButton. Gamepad
            // players keep their hints.
            if (!InventoryGui.IsVisible()
                || !UiMode.Owns(Feature.SortButton) || ZInput.IsGamepadActive()) return;
            // Checking activeSelf first means SetActive is not called on every update once the
            // hints are hidden.
            if (__instance.m_inventoryHints != null && __instance.m_inventoryHints.activeSelf)
                __instance.m_inventoryHints.SetActive(false);
            if (__instance.m_inventoryWithContainerHints != null
                && __instance.m_inventoryWithContainerHints.activeSelf)
                __instance.m_inventoryWithContainerHints.SetActive(false);
        }

        // Runs after UpdateCharacterStats writes m_armor; weight, damage
        // and the other stat labels stay exactly as the game wrote them.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateCharacterStats))]
        [HarmonyPostfix]
        private static void InventoryGui_UpdateCharacterStats(InventoryGui __instance, Player player) {
            if (__instance.m_armor == null || player == null) return;
            string s = Mathf.RoundToInt(player.GetBodyArmor()).ToString();
            // Writing only on change avoids touching the label's text every time the stats update.
            if (__instance.m_armor.text != s) __instance.m_armor.text = s;
        }
    }
}
