using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Hunts
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_HuntPatch
    {
        /// <summary>
        /// The RPCs are registered when a game starts, because ZRoutedRpc exists only then.
        /// </summary>
        private static void Postfix() { HuntSystem.Register(); }
    }

    // Server: a cada 30 s confere jogadores no bioma da cidade e pede o spawn da caçada.
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_HuntPatch
    {
        /// <summary>
        /// This runs on every ZNet update. ServerTick itself filters to the server and applies the
        /// 30 s interval.
        /// </summary>
        private static void Postfix() { HuntSystem.ServerTick(Time.deltaTime); }
    }

    // Mob de caçada carregado (ZDO mmo_hunt) volta com o nome sorteado, sem chrome de
    // boss e caçando jogadores.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class Character_Awake_HuntPatch
    {
        private static void Postfix(Character __instance)
        {
            if (!HuntSystem.IsHunt(__instance, out _)) return;
            // Character fields reset on load, so the drawn name is restored from the ZDO. The
            // prefab name is used if the ZDO has none.
            HuntSystem.Apply(__instance, __instance.m_nview.GetZDO().GetString(HuntSystem.ZdoName, __instance.m_name));
        }
    }

    // Morte: só o dono do ZDO registra quem abateu e avisa todos.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class Character_OnDeath_HuntPatch
    {
        private static void Prefix(Character __instance)
        {
            // Only the ZDO owner proceeds, so each kill is recorded and announced once rather than
            // by every client that sees it.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()
                || !__instance.m_nview.IsOwner()) return;
            if (HuntSystem.IsHunt(__instance, out int tier))
            {
                HuntSystem.OnKilled(__instance, tier);
                return;
            }
        }
    }
}
