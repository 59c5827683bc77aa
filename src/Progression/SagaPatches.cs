using HarmonyLib;

namespace ValheimMMO.Progression
{
    /// <summary>
    /// Trees and ore take more work per hit from the local character's tools,
    /// scaled by <see cref="Saga.GatherSpeedFactor"/> (never a creature's hits).
    /// </summary>
    [HarmonyPatch]
    internal static class SagaPatches
    {
        private static void Boost(HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Only the local character's own hits are scaled; creatures' and other players' hits
            // pass through.
            if (hit == null || p == null || hit.GetAttacker() != p) { return; }
            float factor = Saga.GatherSpeedFactor(p);
            // A factor at or barely above 1, meaning no rank or the Saga switched off, leaves the
            // hit untouched.
            if (factor <= 1.0001f) { return; }
            // only the chop and pickaxe damage are scaled
            hit.m_damage.m_chop *= factor;
            hit.m_damage.m_pickaxe *= factor;
        }

        /// <summary>
        /// A prefix runs before Damage, so Damage sees the scaled values. The parameter must stay
        /// named hit for Harmony to bind it.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        [HarmonyPrefix]
        private static void TreeBase_Damage(HitData hit) { Boost(hit); }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        [HarmonyPrefix]
        private static void TreeLog_Damage(HitData hit) { Boost(hit); }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        [HarmonyPrefix]
        private static void MineRock_Damage(HitData hit) { Boost(hit); }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        [HarmonyPrefix]
        private static void MineRock5_Damage(HitData hit) { Boost(hit); }
    }
}
