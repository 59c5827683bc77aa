/*
 * Patches Game.UpdatePause, when that method exists, so that after each call Time.timeScale is
 * replaced by Scale; Prepare skips the whole patch if the method is missing.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Automation
{
    /// <summary>Harmony postfix that keeps the simulation advancing while automation moves the clock.</summary>
    [HarmonyPatch]
    internal static class SimTimeScale
    {
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return AccessTools.Method(typeof(Game), "UpdatePause") != null;
        }

        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Game), "UpdatePause");
        }

        public static float Scale = 1f;

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Scale 1 leaves the game's own value, and a timeScale of 0 (paused) is kept, so
            // pausing still wins.
            if (Scale != 1f && Time.timeScale > 0f) Time.timeScale = Scale;
        }
    }
}
