using System;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;

namespace ValheimMMO.Food
{
    // Status de comida: um por tipo de comida, com os valores da tabela embutidos (sem
    // re-parse no hot path).
    internal sealed class SE_ComidaCombate : StatusEffect
    {
        public string m_comida; // prefab da comida que originou o buff (persistencia)
        public float m_vidaMax, m_staminaMax, m_eitrMax;             // +fracao em HP/stamina/eitr maximos
        public float m_danoFisico, m_danoMagico, m_danoFogo, m_danoGeral; // +fracao no dano causado
        public float m_atordoamento;                                 // +fracao na magnitude de stagger causado
        public float m_rd;                                           // + = dano recebido reduzido
        public float m_resFogo, m_resGelo;                           // + = reducao do dano de fogo/gelo recebido
        // custo de STAMINA por ataque reutiliza o campo vanilla m_attackStaminaUseModifier.
        public float m_custoEitr;                                    // + = custo de eitr por ataque reduzido
    }

    // Grava a refeicao ativa no customData ao salvar.
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class Player_Save_ComidaPatch
    {
        /// <summary>
        /// Runs before the save so the meal's elapsed time goes into the written customData.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer)) CombatFoodSystem.Grava(__instance);
        }
    }

    // Restaura a refeicao gravada ao nascer.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_ComidaPatch
    {
        private static void Postfix(Player __instance) { CombatFoodSystem.Restaura(__instance); }
    }

    // Na morte, decide se a refeicao se perde ou fica gravada para o respawn.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    [HarmonyPriority(Priority.Low)]
    internal static class Player_OnDeath_ComidaPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the owner of the local player writes the meal state, so other peers' copies
            // can't overwrite it.
            if (ReferenceEquals(__instance, Player.m_localPlayer) && __instance.m_nview != null && __instance.m_nview.IsOwner())
                CombatFoodSystem.AoMorrer(__instance);
        }
    }

    // Custo de eitr por ataque reduzido pela refeicao ativa.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class Attack_GetAttackEitr_ComidaPatch
    {
        private static void Postfix(Character character, ref float __result)
        {
            // Zero or negative costs and non-player attackers are left as they are.
            if (__result <= 0f || !(character is Player p)) return;
            var s = CombatFoodSystem.Ativo(p);
            // Reduction is a fraction and the cost is floored at zero. For example, 0.25 turns 20
            // into 15. A reduction of 1 or more makes it free.
            if (s != null && s.m_custoEitr != 0f) __result *= Mathf.Max(0f, 1f - s.m_custoEitr);
        }
    }

    // Tooltip do item: descricao da refeicao de combate.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemData_GetTooltip_ComidaPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (!CombatFood.Ligado) return;
            var d = CombatFood.De(item);
            if (d != null) __result += "\n\n" + CombatFood.Descricao(d, true);
        }
    }
}
