/*
 * Harmony patches for city NPCs on Trader. Start drops a city NPC onto the ground if the local
 * client owns it and it sits below the 2000 height used for interiors, then renames it by role.
 * Interact sends faction NPCs to the faction UI and quest NPCs to the mission UI, turning away
 * wanted players.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Pvp;
using ValheimMMO.Systems;

namespace ValheimMMO.Cities;

/// <summary>
/// Ao carregar, os NPCs de uma cidade sao assentados no chao e recebem o nome
/// correspondente a cidade (mercador, emissario ou arauto das faccoes).
/// </summary>
[HarmonyPatch(typeof(Trader), "Start")]
internal static class Trader_Start_CityPatch
{
    static void Postfix(Trader __instance)
    {
        int tier = CitySystem.CityTierOf(__instance);
        // A tier of zero or less means the trader belongs to no city.
        if (tier <= 0) return;
        var city = CitySystem.ByTier(tier);
        if (city == null) return;
        ZNetView nv = __instance.GetComponent<ZNetView>();
        // Only the owner moves the NPC, so clients do not fight over its position.
        if (nv != null && nv.IsValid() && nv.IsOwner() && ZoneSystem.instance != null
            && __instance.transform.position.y <= 2000f)
        {
            Vector3 p = __instance.transform.position;
            // The 0.3 tolerance ignores small gaps: at y 31.5 over ground 31.0 the gap is 0.5, so
            // the NPC moves; at 31.2 it stays.
            if (ZoneSystem.instance.GetGroundHeight(p, out float gh) && Mathf.Abs(p.y - gh) > 0.3f)
            {
                p.y = gh;
                __instance.transform.position = p;
                // The ZDO gets the same position so the synced copy matches the transform.
                nv.GetZDO().SetPosition(p);
                Plugin.Log.LogInfo($"[Cidade] NPC '{__instance.m_name}' reposicionado no chao ({gh:0.0}).");
            }
        }

        // The roles are checked in order, merchant then quest then faction, and the first match
        // wins.
        if (CitySystem.IsCityMerchant(__instance))
        {
            __instance.m_name = "Mercador de " + city.Name;
            CitySystem.OnMerchantLoaded(__instance);
            return;
        }
        if (CitySystem.IsQuestNpc(__instance))
        {
            __instance.m_name = "Emissario de " + city.Name;
            return;
        }
        if (CitySystem.IsFactionNpc(__instance))
            __instance.m_name = "Arauto das Faccoes";
    }
}

[HarmonyPatch(typeof(Trader), "Interact")]
internal static class Trader_Interact_QuestNpcPatch
{
    static bool Prefix(Trader __instance, bool hold, ref bool __result)
    {
        // Held interactions go to the vanilla handler.
        if (hold) return true;
        if (CitySystem.IsFactionNpc(__instance))
        {
            Factions.FactionUI.Open();
            __result = false;
            return false;
        }
        if (!CitySystem.IsQuestNpc(__instance)) return true;
        var p = Player.m_localPlayer;
        if (p != null && Karma.IsWanted(p))
        {
            p.Message(MessageHud.MessageType.Center, "O emissario nao fala com procurados.");
            __result = false; // outlaws aren't received
            return false;
        }
        Quests.QuestNpcUI.Open(CitySystem.CityTierOf(__instance)); // mission UI
        __result = false;
        return false;
    }
}
