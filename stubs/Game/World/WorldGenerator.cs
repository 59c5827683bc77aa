// Stand-in for the game's WorldGenerator: a plain map drawn from the world seed. The biomes lie in
// rings around the middle of the world: Meadows, Black Forest, a ring of Swamp (north half) and
// Mountain (south half), Plains, Mistlands, then Ash Lands in the south and Deep North in the north;
// the open sea lies past the world's edge (10 km) and in a bay that opens out from 700 m off the
// middle on a bearing drawn from the seed. Land stands above the water level (30 m) with gentle
// rolls; the sea floor falls away from the shore, so the sea is deep a little way out.
using UnityEngine;

public class WorldGenerator
{
    public const float c_WaterLevel = 30f;
    public const float c_WorldRadius = 10000f;
    /// <summary>The bay's mouth: its distance from the middle, and its half width in degrees.</summary>
    public const float c_BayStart = 700f;
    public const float c_BayHalfAngle = 25f;

    private static WorldGenerator m_instance;

    public World m_world;
    public int m_seed;
    /// <summary>The bay's bearing (degrees from +x towards +z) and the land's roll phases, from the seed.</summary>
    public float m_bayBearing;
    public float m_rollX;
    public float m_rollZ;

    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator(null));

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
        var random = new System.Random(m_seed);
        m_bayBearing = random.Next(0, 360);
        m_rollX = (float)random.NextDouble() * 100f;
        m_rollZ = (float)random.NextDouble() * 100f;
    }

    public static void Initialize(World world)
    {
        m_instance = new WorldGenerator(world);
    }

    public int GetSeed() => m_seed;

    /// <summary>The land's biome at a point (the sea left out).</summary>
    public static Heightmap.Biome LandBiome(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        if (r < 1500f) return Heightmap.Biome.Meadows;
        if (r < 3000f) return Heightmap.Biome.BlackForest;
        if (r < 4500f) return wy > 0f ? Heightmap.Biome.Swamp : Heightmap.Biome.Mountain;
        if (r < 6000f) return Heightmap.Biome.Plains;
        if (r < 8000f) return Heightmap.Biome.Mistlands;
        return wy > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    /// <summary>How far a point lies out in the sea (negative on land): past the world's edge or inside the bay.</summary>
    public float SeaDistance(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        float sea = r - c_WorldRadius;
        if (r > c_BayStart)
        {
            float bearing = Mathf.Atan2(wy, wx) * Mathf.Rad2Deg;
            float off = Mathf.Abs(Mathf.DeltaAngle(bearing, m_bayBearing));
            // Inside the bay: the distance to its nearest shore (its mouth or a side).
            float side = r * Mathf.Sin(Mathf.Min(90f, Mathf.Abs(c_BayHalfAngle - off)) * Mathf.Deg2Rad);
            float bay = off < c_BayHalfAngle ? Mathf.Min(r - c_BayStart, side) : -side;
            sea = Mathf.Max(sea, bay);
        }
        return sea;
    }

    private static float LandHeight(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Swamp: return 31.5f;
            case Heightmap.Biome.BlackForest: return 40f;
            case Heightmap.Biome.Mountain: return 110f;
            case Heightmap.Biome.Plains: return 38f;
            case Heightmap.Biome.Mistlands: return 44f;
            case Heightmap.Biome.AshLands: return 42f;
            case Heightmap.Biome.DeepNorth: return 70f;
            default: return 36f;
        }
    }

    public float GetHeight(float wx, float wy)
    {
        float sea = SeaDistance(wx, wy);
        // The sea floor: 2 m under water at the shore, 0.2 m deeper for every metre out, down to 60 m.
        if (sea >= 0f) return c_WaterLevel - Mathf.Min(60f, 2f + sea * 0.2f);
        Heightmap.Biome biome = LandBiome(wx, wy);
        float roll = Mathf.Sin(wx / 97f + m_rollX) * Mathf.Cos(wy / 113f + m_rollZ);
        // The land rises from the shore's sea floor, half a metre for every metre inland, to its biome's height.
        return Mathf.Min(LandHeight(biome) + roll * (biome == Heightmap.Biome.Swamp ? 0.3f : 1.5f), c_WaterLevel - 2f - sea * 0.5f);
    }

    public float GetHeight(float wx, float wy, out Color mask)
    {
        mask = Color.black;
        return GetHeight(wx, wy);
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
        => SeaDistance(wx, wy) >= 0f ? Heightmap.Biome.Ocean : LandBiome(wx, wy);

    public static float GetForestFactor(Vector3 pos) => 1f;
}
