/*
 * Wraps a trash-quality item's name in a grey rich-text color tag wherever the game shows it on
 * pickup or hover, and leaves every other item's text untouched.
 */
using System;
using HarmonyLib;

namespace ValheimMMO.Loot
{
    // Trash-quality items show their name in grey: in the pickup message, the hover text and the
    // hover name.
    [HarmonyPatch]
    internal static class TrashVanillaGrey
    {
        internal static string Grey(string text)
        {
            return "<color=#9d9d9d>" + text + "</color>";
        }

        [HarmonyPatch(typeof(Character), "ShowPickupMessage")]
        [HarmonyPrefix]
        private static bool Character_ShowPickupMessage(Character __instance, ItemDrop.ItemData item, int amount)
        {
            // Returning false replaces the vanilla message with the same top-left message, built
            // from the greyed, localized name, while other items fall through to the original.
            if (item == null || !ItemQuality.IsTrash(item)) return true;
            __instance.Message(MessageHud.MessageType.TopLeft,
                "$msg_added " + Grey(Localization.instance.Localize(item.m_shared.m_name)),
                amount, item.GetIcon());
            return false;
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
        [HarmonyPostfix]
        private static void ItemDrop_GetHoverText(ItemDrop __instance, ref string __result)
        {
            ItemDrop.ItemData data = __instance.m_itemData;
            if (data?.m_shared == null || string.IsNullOrEmpty(__result) || !ItemQuality.IsTrash(data)) return;
            string name = Localization.instance.Localize(data.m_shared.m_name);
            // Only the first ordinal match of the localized name is wrapped, so "Wood [E]" becomes
            // a greyed "Wood" followed by " [E]"; an empty name or no match leaves the text
            // unchanged.
            int at = string.IsNullOrEmpty(name) ? -1 : __result.IndexOf(name, StringComparison.Ordinal);
            if (at >= 0)
                __result = __result.Substring(0, at) + Grey(name) + __result.Substring(at + name.Length);
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverName))]
        [HarmonyPostfix]
        private static void ItemDrop_GetHoverName(ItemDrop __instance, ref string __result)
        {
            ItemDrop.ItemData data = __instance.m_itemData;
            if (data?.m_shared == null || !ItemQuality.IsTrash(data)) return;
            __result = Grey(Localization.instance.Localize(__result));
        }
    }
}
