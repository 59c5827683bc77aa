using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.World
{
    // Inside your own camp, running and jumping cost no stamina and
    // raise no skill.
    [HarmonyPatch]
    public static class CampStamina
    {
        /// <summary>
        /// Set only inside CheckRun and OnJump, so UseStamina is skipped only for stamina those two
        /// calls spend. The finalizers clear it even when the original throws, so the flag never
        /// outlives the call.
        /// </summary>
        private static bool _moving;

        // Test override for the camp check.
        public static bool? TestInCamp;

        // True for the local player inside a camp while the switch is on.
        public static bool Free(Player p)
        {
            if (p == null || p != Player.m_localPlayer || !WorldSwitches.CampStaminaOn) return false;
            return TestInCamp ?? Camps.InZoomArea(p.transform.position, 0f);
        }

        [HarmonyPatch(typeof(Player), "CheckRun"), HarmonyPrefix]
        private static void CheckRun_Pre(Player __instance) { _moving = Free(__instance); }
        [HarmonyPatch(typeof(Player), "CheckRun"), HarmonyFinalizer]
        private static void CheckRun_Done() { _moving = false; }

        [HarmonyPatch(typeof(Player), "OnJump"), HarmonyPrefix]
        private static void OnJump_Pre(Player __instance) { _moving = Free(__instance); }
        [HarmonyPatch(typeof(Player), "OnJump"), HarmonyFinalizer]
        private static void OnJump_Done() { _moving = false; }

        /// <summary>
        /// Returning false skips the original, so no stamina is taken.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UseStamina)), HarmonyPrefix]
        private static bool UseStamina_Pre() { return !_moving; }

        [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill)), HarmonyPrefix]
        private static bool RaiseSkill_Pre(Player __instance, Skills.SkillType skill)
        {
            // Every other skill rises as usual, in camp or not.
            if (skill != Skills.SkillType.Run && skill != Skills.SkillType.Jump) return true;
            return !Free(__instance);
        }
    }
}
