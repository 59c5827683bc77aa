/*
 * Keeps the game's health, stamina and eitr maximums in line with the values
 * PlayerProgress.ComputeStats derives from level, attributes and equipment. The food-total postfix
 * feeds those values into the game's own food calculation, and the load postfix forces that
 * calculation once right after loading. The UpdateStats postfix checks the local player every two
 * seconds and reapplies the computed maximums when food is configured to give no stats and the
 * maximums have drifted.
 */
using System;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Factions;

namespace ValheimMMO.Progression
{
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateStats), new Type[] { typeof(float) })]
    internal static class Player_UpdateStats_StatGuardPatch
    {
        // Both are static: the timer accumulates dt only for the local player, and _logged caps
        // warnings at five for the lifetime of the process.
        private static float _timer;
        private static int _logged;

        private static void Postfix(Player __instance, float dt)
        {
            if (__instance != Player.m_localPlayer || __instance.m_nview == null || !__instance.m_nview.IsValid())
                return;

            _timer += dt;
            if (_timer < 2f) return;
            _timer = 0f;

            var progress = PlayerProgress.Get(__instance);
            if (progress == null) return;

            progress.ComputeStats(__instance, out float hp, out float stamina, out float eitr);

            if (!ModConfig.FoodGivesNoStats.Value) return;

            // Differences up to 0.5 are tolerated so float rounding does not trigger a reapply at
            // every check.
            bool hpOff    = Mathf.Abs(__instance.GetMaxHealth()  - hp)      > 0.5f;
            bool stamOff  = Mathf.Abs(__instance.GetMaxStamina() - stamina) > 0.5f;
            bool eitrOff  = Mathf.Abs(__instance.GetMaxEitr()    - eitr)    > 0.5f;

            if (!hpOff && !stamOff && !eitrOff) return;

            if (_logged < 5)
            {
                _logged++;
                Plugin.Log.LogWarning(
                    $"[Stats] maximos divergentes: vida {__instance.GetMaxHealth():0}/{hp:0}, " +
                    $"stamina {__instance.GetMaxStamina():0}/{stamina:0}, eitr {__instance.GetMaxEitr():0}/{eitr:0} -- reaplicando.");
            }

            __instance.SetMaxHealth(hp, false);
            __instance.SetMaxStamina(stamina, false);
            __instance.SetMaxEitr(eitr, false);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    [HarmonyPriority(Priority.Low)]
    internal static class Player_Load_ApplyStatsPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;

            try
            {
                // forceUpdate makes the food update run immediately, so maximums are recomputed at
                // load instead of at the next periodic update; failures are only logged.
                __instance.UpdateFood(0f, forceUpdate: true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Stats] aplicar maximos no load: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class Player_GetTotalFoodValue_Patch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Bots bypass progression: health comes from the bot's ZDO (200 if unset), stamina
            // from config, and eitr is fixed at 100.
            if (FactionBots.IsBot(__instance))
            {
                hp = __instance.m_nview.GetZDO().GetFloat("mmo_bot_hp", 200f);
                stamina = ModConfig.BotStamina.Value;
                eitr = 100f;
                return;
            }

            var progress = PlayerProgress.Get(__instance);
            if (progress == null) return;

            progress.ComputeStats(__instance, out float wantedHp, out float wantedStamina, out float wantedEitr);

            if (ModConfig.FoodGivesNoStats.Value)
            {
                hp = wantedHp;
                stamina = wantedStamina;
                eitr = wantedEitr;
                return;
            }

            // Otherwise the progression values are layered onto the food totals by adding the part
            // of each wanted value above the player's base. Example: food hp 85, m_baseHP 25 and
            // wantedHp 40 give 85 + 15 = 100. Eitr has no base subtracted, so all of wantedEitr is
            // added.
            hp = hp + (wantedHp - __instance.m_baseHP);
            stamina = stamina + (wantedStamina - __instance.m_baseStamina);
            eitr = eitr + wantedEitr;
        }
    }
}
