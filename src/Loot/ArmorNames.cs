/*
 * Adds fixed display names for the bronze chest and legs after each SetupLanguage call, so they
 * are set again whenever a language loads. It does this through Localization's AddWord method,
 * found by reflection.
 */
using HarmonyLib;

namespace ValheimMMO.Loot
{
    // Display names for the bronze chest and legs, set whenever a language is loaded.
    [HarmonyPatch]
    public static class ArmorNames
    {
        private static readonly System.Reflection.MethodInfo AddWord =
            HarmonyLib.AccessTools.Method(typeof(Localization), "AddWord");

        [HarmonyPatch(typeof(Localization), "SetupLanguage"), HarmonyPostfix]
        private static void Localization_SetupLanguage(Localization __instance)
        {
            // If AddWord wasn't found, the patch does nothing.
            if (__instance == null || AddWord == null) { return; }
            AddWord.Invoke(__instance, new object[] { "item_chest_bronze", "Bronze lamellar cuirass" });
            AddWord.Invoke(__instance, new object[] { "item_legs_bronze", "Bronze lamellar leggings" });
        }
    }
}
