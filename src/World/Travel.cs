using UnityEngine;
using ValheimMMO.World;

namespace ValheimMMO.World
{
    /// <summary>
    /// Travel readiness and status, shared by status surfaces and prediction cleanup.
    /// </summary>
    public static class Travel
    {
        /// <summary>True while either carrier is mid-ride.</summary>
        public static bool Riding =>
            FlightRide.Active != null || FerryRide.Active != null;

        /// <summary>True while teleporting or in any carrier ride.</summary>
        public static bool Busy =>
            Riding || (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting());
        /// <summary>What is moving the player, named for callers that gate behaviour on it. Null when nothing is.</summary>
        public static string Kind =>
            FlightRide.Active != null ? "flight" : FerryRide.Active != null ? "ferry" : (Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting()) ? "teleport" : null;
    }
}
