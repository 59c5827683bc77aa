/*
 * Finds where new characters start and keeps it in _startTemple until Reset clears it. A failed
 * lookup is not cached, so a later call tries again.
 */
using UnityEngine;

namespace ValheimMMO.World
{
    public static class WorldUtil
    {
        static Vector3? _startTemple;

        /// <summary>Where a new character starts—the temple the game spawns players at.</summary>
        public static bool TryGetStartTemple(out Vector3 pos)
        {
            if (_startTemple.HasValue) { pos = _startTemple.Value; return true; }
            pos = Vector3.zero;
            if (!ZoneSystem.instance || !Game.instance) return false;
            // On a server, the lookup waits until the locations are generated.
            if (ZNet.instance != null && ZNet.instance.IsServer() && !ZoneSystem.instance.LocationsGenerated) return false;
            string id = Game.instance.m_StartLocation;
            // The location's map icon is tried first. Failing that, the nearest instance to the
            // world origin is used, but only if its position isn't zero.
            if (ZoneSystem.instance.GetLocationIcon(id, out pos)
                || (ZoneSystem.instance.FindClosestLocation(id, Vector3.zero, out var inst) && (pos = inst.m_position) != Vector3.zero))
            {
                _startTemple = pos;
                Plugin.Log.LogInfo($"Start temple ({id}) at {pos}");
                return true;
            }
            return false;
        }

        public static void Reset() { _startTemple = null; }
    }
}
