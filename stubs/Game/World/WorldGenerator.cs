// Stand-in for the game's WorldGenerator. No terrain is generated: the world is flat meadows at
// a fixed height above the water level.
using UnityEngine;

public class WorldGenerator
{
    /// <summary>The height of the flat ground (the water level is 30).</summary>
    public const float c_FlatHeight = 40f;

    private static WorldGenerator m_instance;

    public World m_world;
    public int m_seed;

    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator(null));

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public int GetSeed() => m_seed;

    public float GetHeight(float wx, float wy) => c_FlatHeight;

    public float GetHeight(float wx, float wy, out Color mask)
    {
        mask = Color.black;
        return c_FlatHeight;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => Heightmap.Biome.Meadows;

    public static float GetForestFactor(Vector3 pos) => 1f;
}
