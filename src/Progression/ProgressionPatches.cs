/*
 * Two Harmony patches on Player. A prefix on OnDeath applies the owner's death penalty to their
 * progression, refilling satiety first when hunger is enabled, and then reports the level drop or
 * the XP lost. A postfix on Load clears the cached progression and reloads it so the level display
 * matches the freshly loaded player.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Progression
{
    // --- penalidade por morte ---
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class Player_OnDeath_PenaltyPatch
    {
        /// <summary>
        /// Runs before the game's own death handling. It returns early for non-owners, faction bots
        /// and players without progression state.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            // So' o dono aplica a penalidade do proprio jogador.
            if (__instance == null || !__instance.m_nview.IsOwner()) return;
            if (ValheimMMO.Factions.FactionBots.IsBot(__instance)) return; // Bot de faccao: sem penalidade
            var state = PlayerProgress.Get(__instance);
            if (state == null) return;

            // Old values are kept so the message can show the difference: Xp 500 becoming 420
            // prints "-80 XP".
            long oldXp = state.Xp;
            int oldLevel = state.Level;

            // Com fome ativa, morrer restaura a saciedade ao maximo.
            if (ModConfig.HungerEnabled.Value)
            {
                state.Satiety = Hunger.HungerSystem.Max;
                state.SaveTo(__instance);
            }

            // A positive return is reported as a level lost. Otherwise only an XP change is shown,
            // and nothing is shown if XP did not change.
            int refund = state.ApplyDeathPenalty(__instance);
            if (refund > 0)
            {
                __instance.Message(MessageHud.MessageType.Center, "Voce regrediu para o level " + state.Level);
                Plugin.Log.LogInfo("Morte: level " + oldLevel + " -> " + state.Level + ", pontos devolvidos automaticamente.");
            }
            else if (oldXp != state.Xp)
            {
                __instance.Message(MessageHud.MessageType.TopLeft, "-" + (oldXp - state.Xp) + " XP");
            }
        }
    }

    // --- recarrega a progressao ao carregar o jogador ---
    [HarmonyPatch(typeof(Player), "Load")]
    internal static class Player_Load_Patch
    {
        private static void Postfix(Player __instance)
        {
            // The cache is cleared first so that Get reads the just-loaded data instead of an
            // earlier state.
            PlayerProgress.ClearCache(__instance);
            var state = PlayerProgress.Get(__instance);
            if (state != null) LevelDisplay.Sync(__instance, state.Level);
            // state can be null here, and concatenating a null adds empty text.
            Plugin.Log.LogInfo("Progressao carregada para " + __instance.GetPlayerName() + ": " + state);
        }
    }
}
