/*
 * Adapts the running game to IRoadWorld. Terrain queries go to WorldGenerator, towns and their
 * walls come from the camp list and camp plans, and landmarks come from ZoneSystem's location
 * instances. _gen is captured once when the object is built, so Ready tells whether a generator
 * existed at that moment.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMMO.World.Builds;

namespace ValheimMMO.World.Roads
{
    /// <summary>The running game's view for road planning.</summary>
    public sealed class GameRoadWorld : IRoadWorld
    {
        readonly WorldGenerator _gen = WorldGenerator.instance;
        public bool Ready => _gen != null;
        public bool HasZones => ZoneSystem.instance != null;
        /// <summary>
        /// Without a ZoneSystem, 30 is used as the water level.
        /// </summary>
        public float WaterLevel => ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;
        public int Seed => _gen.GetSeed();

        public float Height(float x, float z) => _gen.GetHeight(x, z);
        public Heightmap.Biome Biome(float x, float z) => _gen.GetBiome(x, z, 0.02f, false);
        public float ForestFactor(float x, float z) => WorldGenerator.GetForestFactor(new Vector3(x, 0f, z));

        /// <summary>
        /// Capital is true only for the camp whose id is "capital".
        /// </summary>
        public List<RoadTown> Towns() => Camps.All
            .Select(c => new RoadTown { Id = c.Id, Name = c.Name, Position = c.Position, Capital = c.Id == "capital" })
            .ToList();

        public RoadTownLayout Layout(RoadTown town)
        {
            // First throws if no camp has the town's id.
            var c = Camps.All.First(x => x.Id == town.Id);
            var plan = CampBuilder.Plan(c.Id);
            // The palisade radius from the camp plan is used when there is one. Otherwise the
            // camp's ward radius minus 5 m is used.
            var l = new RoadTownLayout { Wall = plan?.palisade?.radius ?? Camps.WardRadiusOf(c) - 5f };
            if (plan?.palisade?.gates != null) l.Gates.AddRange(plan.palisade.gates);
            return l;
        }

        public List<RoadLandmark> Landmarks()
        {
            var l = new List<RoadLandmark>();
            // Without a ZoneSystem, the result is an empty list.
            if (!ZoneSystem.instance) return l;
            foreach (var v in ZoneSystem.instance.m_locationInstances.Values)
                l.Add(new RoadLandmark
                {
                    Position = v.m_position,
                    Radius = v.m_location != null ? v.m_location.m_exteriorRadius : 0f,
                });
            return l;
        }

        public void Info(string line) => Plugin.Log.LogInfo("Roads: " + line);
    }

}
