/*
 * Applies specialization points to gameplay. A postfix on skill-level lookups adds each allowed
 * skill's bonus, capped at 100. A postfix on loading drops the cached Specialization so it is
 * rebuilt from the loaded custom data. A low-priority prefix on death takes back points beyond
 * what the current level grants and tells the player how many were lost.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Config;
using ValheimMMO.Factions;

namespace ValheimMMO.Progression
{
    /// <summary>Bonus de especializacao somado no nivel efetivo da skill.</summary>
    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillLevel))]
    internal static class Skills_GetSkillLevel_SpecPatch
    {
        private static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (!ModConfig.SpecEnabled.Value || skillType == Skills.SkillType.None) return;
            var player = __instance.m_player;
            if (player == null || !Specialization.IsAllowed(skillType)) return;
            var spec = Specialization.Get(player);
            if (spec == null) return;
            float bonus = spec.BonusFor(skillType);
            if (bonus > 0f) __result = Mathf.Min(100f, __result + bonus);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class Player_Load_SpecPatch
    {
        private static void Postfix(Player __instance) => Specialization.ClearCache(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    [HarmonyPriority(Priority.Low)]
    internal static class Player_OnDeath_SpecPatch
    {
        /// <summary>
        /// Runs only on the owning client and only for non-bot players; low priority places it
        /// after higher-priority prefixes on OnDeath.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()
                || FactionBots.IsBot(__instance)) return;
            int n = Specialization.Get(__instance)?.ReclaimExcess(__instance) ?? 0;
            if (n > 0) __instance.Message(MessageHud.MessageType.TopLeft, $"-{n} ponto(s) de especializacao (level caiu)", 0, null);
        }
    }
}
