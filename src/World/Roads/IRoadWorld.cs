using System.Collections.Generic;

namespace ValheimMMO.World.Roads
{
    /// <summary>
    /// What the road planner needs to know of the world: its seed, heights, biomes and forests,
    /// the water level, the towns to join and the landmarks to pass. GameRoadWorld answers from
    /// the running game; the planner itself never touches the game.
    /// </summary>
    public interface IRoadWorld
    {
        /// <summary>The world generator is there to ask.</summary>
        bool Ready { get; }
        /// <summary>The zone system is up (locations and the water level are real).</summary>
        bool HasZones { get; }
        float WaterLevel { get; }
        int Seed { get; }

        float Height(float x, float z);
        Heightmap.Biome Biome(float x, float z);
        float ForestFactor(float x, float z);

        List<RoadTown> Towns();
        RoadTownLayout Layout(RoadTown town);
        List<RoadLandmark> Landmarks();

        /// <summary>A line for the log.</summary>
        void Info(string line);
    }
}
