using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.Core;

namespace ValheimMMO.World
{
    // a hammer repair of a piece also asks the server to repair the damaged player-built pieces within the radius around it
    [HarmonyPatch]
    public static class AreaRepair
    {
        static ConfigEntry<float> _radius;

        public static void Bind(ConfigFile config)
        {
            _radius = ServerConfig.Bind(config, "Building", "AreaRepairRadius", 10f,
                "A hammer repair also repairs your damaged pieces this many metres around it (0 = off, at most 30)");
        }

        /// <summary>
        /// Off-range settings are clamped to 0–30; an unbound setting reads as 10.
        /// </summary>
        public static float Radius { get { return Mathf.Clamp(_radius?.Value ?? 10f, 0f, 30f); } }
        static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");
        const int MaxPerRepair = 100;

        [HarmonyPatch(typeof(Player), "Repair")]
        [HarmonyPostfix]
        static void Player_Repair(Player __instance)
        {
            // Only the local player's own hammer repair triggers it, so each repair asks the
            // server once.
            if (__instance != Player.m_localPlayer || !__instance.InPlaceMode()) return;
            Piece piece = __instance.GetHoveringPiece();
            if (piece == null) return;
            if (Radius > 0f) Building.AreaRepairServer.Ask(__instance, piece);
        }

        // repairs the damaged player-built pieces around a spot; a piece that needs a crafting station is skipped when none is in range,
        // as is a piece on ground the player has no access to
        public static int RepairAround(Player player, Vector3 at, Piece except = null)
        {
            float radius = Radius;
            if (radius <= 0f) return 0;
            int n = 0;
            foreach (WearNTear w in WearNTear.GetAllInstances())
            {
                // Only pieces below full health within the radius, measured as 3D distance.
                if (w == null || w.GetHealthPercentage() >= 1f || Vector3.Distance(w.transform.position, at) > radius) continue;
                Piece p = w.GetComponent<Piece>();
                if (p == null || p == except || !p.IsPlacedByPlayer()) continue;
                // The station need is waived by no-cost mode or the no-workbench key. The station
                // is searched around the player, not the piece.
                if (p.m_craftingStation != null && !NoPlacementCost(player) && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)
                    && CraftingStation.HaveBuildStationInRange(p.m_craftingStation.m_name, player.transform.position) == null) continue;
                if (!PrivateArea.CheckAccess(w.transform.position, 0f, false, false) || !w.Repair()) continue;
                // At most 100 pieces per call.
                if (++n >= MaxPerRepair) break;
            }
            return n;
        }
    }
}
