/*
 * Removes unowned natural vegetation near roads, spreading the work across ticks. On its first
 * usable Tick it builds a sorted list of zones along every road, then walks it round-robin from a
 * saved cursor, sweeping at most ChasePerPass generated zones per call. Each swept zone joins Done
 * and is never swept again. Reset clears the list, cursor, Done set and counters so the next Tick
 * rebuilds from the current graph.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// Clears natural vegetation standing on or beside the roads. Zones along
    /// every road are visited a few per tick, and each generated zone is swept once.
    /// </summary>
    public static class RoadClearing
    {
        /// <summary>
        /// Zones already swept; ungenerated zones never enter it, so they are retried on later
        /// laps.
        /// </summary>
        private static readonly HashSet<Vector2s> Done = new HashSet<Vector2s>();
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> Generated =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

        // Reused every zone. FindSectorObjects only ADDS to the list, so each
        // caller must Clear it first.
        private static readonly List<ZDO> Found = new List<ZDO>();

        public static int Removed, Swept;

        /// <summary>
        /// Needed after roads change, since _zones is otherwise built only once.
        /// </summary>
        public static void Reset()
        {
            Done.Clear();
            _zones = null;
            _next = 0;
            Removed = 0;
            Swept = 0;
        }

        private static List<Vector2s> _zones;
        private static int _next;

        public static void Tick(RoadGraph g)
        {
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            if (_zones == null)
            {
                HashSet<Vector2s> z = new HashSet<Vector2s>();
                foreach (Road road in g.Roads)
                {
                    // Samples every RoadStep units; a 40-unit road samples d = 0, 16 and 32.
                    for (float d = 0f; d <= road.Length; d += RoadStep)
                    {
                        Vector2 c = road.PointAt(d);
                        // Offsets of ±10 units around each sample catch zones beside the road, not
                        // just under it.
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                z.Add(ZoneSystem.GetZone(
                                    new Vector3(c.x + dx * 10f, 0f, c.y + dz * 10f)));
                            }
                        }
                    }
                }
                // A sorted order keeps the round-robin sequence stable between calls.
                _zones = new List<Vector2s>(z.OrderBy(v => v.x).ThenBy(v => v.y));
            }
            int done = 0;
            // Bounding by Count stops after one full lap when fewer than ChasePerPass zones
            // qualify.
            for (int i = 0; i < _zones.Count && done < ChasePerPass; i++)
            {
                Vector2s z = _zones[_next];
                _next = (_next + 1) % _zones.Count;
                if (Done.Contains(z) || !Generated(ZoneSystem.instance).Contains(z))
                {
                    continue;
                }
                done++;
                Done.Add(z);
                Swept++;
                Found.Clear();
                ZDOMan.instance.FindSectorObjects(z, new SimulationDistance(0, 0, false), Found);
                foreach (ZDO zdo in Found)
                {
                    // Objects with a nonzero creator are left alone.
                    if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0L) != 0)
                    {
                        continue;
                    }
                    if (!VegetationClearing.IsVegetation(zdo.GetPrefab()))
                    {
                        continue;
                    }
                    Vector3 at = zdo.GetPosition();
                    if (HeightLayers.Sky(at.y))
                    {
                        continue;
                    }
                    RoadGraph.Hit hit;
                    // With Width 4, vegetation within 2 + 3 = 5 units of the nearest road,
                    // searched up to RoadHalo away, is removed.
                    if (!g.Nearest(at.x, at.z, out hit, RoadHalo)
                        || hit.Distance > hit.Road.Width * 0.5f + FloraCorridor)
                    {
                        continue;
                    }
                    VegetationClearing.Remove(zdo);
                    Removed++;
                }
            }
        }

        private const float FloraCorridor = 3f;
        private const float RoadHalo = 14f;

        private const int ChasePerPass = 6;
        private const float RoadStep = 16f;
    }
}
