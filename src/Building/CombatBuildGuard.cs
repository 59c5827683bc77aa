using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;
using ValheimMMO.Server;
using ValheimMMO.World;

namespace ValheimMMO.Building
{
    // No placing, raising earth or repairing while in combat: fire walls, sealed boxes and pillar
    // columns thrown up around a fight are not fair play. Placement is vetoed through
    // PlacementRules, repairing through Player.Repair.
    [HarmonyPatch]
    public static class CombatBuildGuard
    {
        private static ConfigEntry<bool> _on;

        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Building", "NoBuildInCombat", true, "No placing, raising earth or repairing while a creature hunts you or for 10 s after a fight (fire, box and pillar cheese)");
        }

        public static bool On => _on == null || _on.Value;

        /// <summary>Non-null reason when the local player may not build or repair right now.
        /// Players without placement costs and GM bypass are excused.</summary>
        public static string Refusal(Player p)
        {
            // Players other than the local one, no-cost players and GM bypass are never refused
            // here.
            if (!On || p == null || p != Player.m_localPlayer || p.NoCostCheat() || GmBypass.Local) return null;
            if (!LogoutGuard.InCombat(p, out string why, true, 5f)) return null;
            return "You can't build or repair while you are being attacked (" + why + "). It ends a few seconds after the last hit, or when nothing that can reach you is hunting you.";
        }

        /// <summary>
        /// The veto PlacementRules uses for placement; it applies the same rule as repairing.
        /// </summary>
        internal static string PlacementRefusal(PlacementRules.Query q) => Refusal(q.Player);

        /// <summary>
        /// Runs first; returning false skips the game's own Repair, and the reason is shown to the
        /// player.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Repair")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Player_Repair(Player __instance)
        {
            string refusal = Refusal(__instance);
            if (refusal == null) return true;
            __instance.Message(MessageHud.MessageType.Center, refusal);
            return false;
        }
    }
}
