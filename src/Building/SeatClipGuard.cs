using BepInEx.Configuration;
using HarmonyLib;
using ValheimMMO.Core;

namespace ValheimMMO.Building
{
    /// <summary>
    /// No seats at a dungeon's entrance.
    ///
    /// A chair, bench or throne inside a location with an interior can clip the
    /// seated player into the floor, so such seats can neither be placed nor
    /// sat on there.
    /// </summary>
    [HarmonyPatch]
    public static class SeatClipGuard
    {
        private static ConfigEntry<bool> _on;
        private const string Why = "No seats at a dungeon's entrance.";

        public static void Bind(ConfigFile config)
        {
            _on = ServerConfig.Bind(config, "Building", "NoSeatsAtEntrances", true,
                "No placing or sitting on a chair, bench or throne inside a location with an interior (the chair clip into crypts)");
        }

        private static bool Exempt(Player p)
        {
            // Switching the option off exempts everyone.
            if (_on != null && !_on.Value) return true;
            // Only the local player is checked, so each client judges its own placing and sitting.
            if (p == null || p != Player.m_localPlayer) return true;
            return p.NoCostCheat() || Server.GmBypass.Local;
        }

        /// <summary>
        /// Inside a location that has an interior.
        /// </summary>
        public static bool AtEntrance(UnityEngine.Vector3 at)
        {
            // This looks up the location covering the point. Only locations flagged with an
            // interior count.
            var loc = Location.GetLocation(at, false);
            return loc != null && loc.m_hasInterior;
        }

        /// <summary>
        /// What placing refuses, or null.
        /// </summary>
        internal static string PlacementRefusal(PlacementRules.Query q)
        {
            // A piece counts as a seat if it or any child has a Chair component.
            if (Exempt(q.Player) || q.Ghost == null || q.Ghost.GetComponentInChildren<Chair>() == null
                || !AtEntrance(q.At)) return null;
            return Why;
        }

        [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Chair_Interact(Chair __instance, Humanoid human, bool hold, ref bool __result)
        {
            // Held interactions pass through, and so do non-players; only the player's press is
            // refused. Returning false stops the original from seating the player, and __result
            // reports the refusal.
            if (hold || !(human is Player p) || Exempt(p)) return true;
            if (!AtEntrance(__instance.transform.position)) return true;
            p.Message(MessageHud.MessageType.Center, Why);
            __result = false;
            return false;
        }
    }
}
