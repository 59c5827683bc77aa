/*
 * Hooks the faction camp system into the game's update and container code. The network update
 * drives the server tick, the minimap update drives the client tick, and minimap destruction
 * clears the pins. Containers that ChestFaction reports with a non-zero faction are war chests:
 * they get a fixed name and custom hover text, and their normal open behaviour is replaced by
 * FactionCamps.OnChestUsed.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Factions
{
    [HarmonyPatch(typeof(ZNet), "Update")]
    internal static class ZNet_Update_FactionCampsPatch
    {
        private static void Postfix()
        {
            FactionCamps.ServerTick(Time.deltaTime);
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class Minimap_Update_FactionCampsPatch
    {
        private static void Postfix()
        {
            FactionCamps.ClientTick(Time.deltaTime);
        }
    }

    [HarmonyPatch(typeof(Minimap), "OnDestroy")]
    internal static class Minimap_OnDestroy_FactionCampsPatch
    {
        private static void Postfix()
        {
            FactionCamps.ClearPins();
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class Container_Interact_CampChestPatch
    {
        /// <summary>
        /// Returning false skips the original Interact, so a war chest does not open as storage,
        /// while __result true reports the use as handled. Held presses stop there, and only the
        /// local player's own press reaches OnChestUsed.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!Factions.Enabled || FactionCamps.ChestFaction(__instance) == 0)
            {
                return true;
            }
            __result = true;
            if (hold)
            {
                return false;
            }
            if (character is Player player && ReferenceEquals(player, Player.m_localPlayer))
            {
                FactionCamps.OnChestUsed(player, __instance);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class Container_GetHoverText_CampChestPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (!Factions.Enabled)
            {
                return;
            }
            int faction = FactionCamps.ChestFaction(__instance);
            if (faction == 0)
            {
                return;
            }
            int tier = FactionCamps.ChestTier(__instance);
            int mine = Factions.Mine;
            // Example: base gold 100 at tier 3 gives 100 × (1 + 0.5 × 2) = 200; base score 5 at
            // tier 3 gives 5 + 2 × 2 = 9.
            int gold = Mathf.RoundToInt(ModConfig.CampRaidGold.Value * (1f + 0.5f * (tier - 1)));
            int score = ModConfig.CampRaidScore.Value + 2 * (tier - 1);
            string situation = FactionCamps.IsRazed(faction, tier)
                ? "<color=#E06666>saqueado, recupera em " + Mathf.CeilToInt((float)FactionCamps.RazedLeft(faction, tier) / 60f) + " min</color>"
                : FactionCamps.DefendersNear(faction, __instance.transform.position, ModConfig.CampDefendRadius.Value) + " defensor(es) por perto";
            // A player without a faction only sees a notice, their own faction's chest offers
            // inspection, and the other faction's chest offers the reward computed above.
            string action = mine == 0 ? "sem faccao" : mine == faction ? "inspecionar" : "saquear (+" + gold + " moedas, +" + score + " pontos)";
            __result = Localization.instance.Localize(string.Format("{0} <color=#F4E3B2>Bau de Guerra</color> (tier {1})\n{2} · saqueado {3}x\n[<color=yellow><b>$KEY_Use</b></color>] {4}",
                Factions.Tag(faction), tier, situation, FactionCamps.Raids(faction, tier), action));
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverName")]
    internal static class Container_GetHoverName_CampChestPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            if (Factions.Enabled && FactionCamps.ChestFaction(__instance) != 0)
            {
                __result = "Bau de Guerra";
            }
        }
    }
}
