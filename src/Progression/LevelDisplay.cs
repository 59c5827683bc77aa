/*
 * Publishes each player's level on their network object and shows it, with any active title, in
 * the hover name other players see. The owning client writes the level into the ZDO through Sync,
 * which PlayerProgress.SaveTo calls. LevelOf reads the local player's level straight from
 * PlayerProgress and every other player's level from that ZDO value.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Progression
{
    internal static class LevelDisplay
    {
        public const string ZdoKey = "mmo_level";

        public static void Sync(Player player, int level)
        {
            // Only the owner of the network view may write its ZDO, so other clients return
            // without touching it.
            if (player == null || player.m_nview == null || !player.m_nview.IsValid()
                || !player.m_nview.IsOwner()) return;

            var zdo = player.m_nview.GetZDO();
            // The default of -1 differs from the levels PlayerProgress produces, so the first sync
            // always writes; later calls skip the write when the stored value already matches.
            if (zdo.GetInt(ZdoKey, -1) != level)
                zdo.Set(ZdoKey, level);
        }

        public static int LevelOf(Player player)
        {
            if (player == null) return 0;

            // The local player is read from memory, so its label is current even before Sync has
            // run.
            if (player == Player.m_localPlayer)
                return PlayerProgress.Get(player)?.Level ?? 0;

            var zdo = player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO() : null;
            // A missing key or an invalid view yields 0, which the hover patch treats as no label.
            return zdo != null ? zdo.GetInt(ZdoKey, 0) : 0;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName))]
    internal static class Player_GetHoverName_LevelPatch
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            if (!ModConfig.ShowPlayerLevels.Value) return;

            int level = LevelDisplay.LevelOf(__instance);
            if (level > 0)
                __result = $"{__result} <color=#F2C766>Lv {level}</color>";

            string title = Titles.ActiveName(__instance);
            if (!string.IsNullOrEmpty(title))
                __result = $"{__result}\n<size=14><color=#C9A6FF>{title}</color></size>";
        }
    }
}
