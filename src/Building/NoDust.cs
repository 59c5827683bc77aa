/*
 * Hides particle effects created near the local player while they are in place mode. A Harmony
 * postfix on EffectList.Create receives the created objects, and for each one without a ZNetView
 * it stops and clears every particle system and disables its renderer. Bind must run to read the
 * setting from config.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimMMO.Building
{
    /// <summary>
    /// The dust, the earth puffs and the crumbling debris raised near the player while placing.
    /// </summary>
    [HarmonyPatch]
    public static class NoDust
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// On by default.
        /// </summary>
        public static bool Enabled => _enabled == null || _enabled.Value;

        public static void Bind(ConfigFile config)
        {
            _enabled = config.Bind("Building", "NoDust", true,
                "Hide the dust and debris puffs of the hoe, cultivator, terrain tools and of placing pieces");
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        [HarmonyPostfix]
        private static void EffectList_Create(GameObject[] __result, Vector3 basePos)
        {
            if (__result == null || __result.Length == 0 || !Enabled) return;
            Player player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode()) return;
            // 1225 is 35 squared, so only effects within 35 units of the player are touched.
            if ((basePos - player.transform.position).sqrMagnitude > 1225f) return;
            foreach (GameObject effect in __result)
            {
                // Objects with a ZNetView are networked and left as they are.
                if (effect == null || effect.GetComponent<ZNetView>() != null) continue;
                foreach (ParticleSystem ps in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Clearing removes particles already emitted, and disabling the renderer keeps
                    // any later ones from drawing.
                    ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystemRenderer psr = ps.GetComponent<ParticleSystemRenderer>();
                    if (psr != null) psr.enabled = false;
                }
            }
        }
    }

}
