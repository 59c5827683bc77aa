using HarmonyLib;
using UnityEngine.UI;

namespace ValheimMMO.UI
{
    // Raises every ScrollRect's sensitivity to a Valheim-feeling floor when it is enabled.
    //
    // Unity's default sensitivity of 1 makes one wheel notch scroll only a few pixels.
    [HarmonyPatch(typeof(ScrollRect), "OnEnable")]
    public static class ScrollSpeed
    {
        public const float Minimum = 60f;

        [HarmonyPostfix]
        private static void Postfix(ScrollRect __instance)
        {
            // Only raises the value; 60 or more is kept. It runs on every enable, so a lowered
            // value is lifted again.
            if (__instance != null && __instance.scrollSensitivity < Minimum)
                __instance.scrollSensitivity = Minimum;
        }
    }
}
