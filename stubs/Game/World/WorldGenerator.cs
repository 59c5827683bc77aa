// Stand-in for the game's WorldGenerator: a plain map drawn from the world seed. The biomes lie in
// whole rings around the middle of the world, so that a point's biome hangs on its distance from the
// middle alone: Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ash Lands, Deep North. The
// open sea lies past the world's edge (10 km) and in a bay, 90 degrees wide, that opens out eastwards
// (+x) from 700 m off the middle. Land stands above the water level (30 m) with gentle rolls drawn from
// the seed and slopes down to a beach along the shore; the sea floor falls away from the shore, so the
// sea is deep a little way out.
using UnityEngine;

public class WorldGenerator
{
    public const float c_WaterLevel = 30f;
    public const float c_WorldRadius = 10000f;
    /// <summary>The bay's mouth: its distance from the middle, and its half width in degrees.</summary>
    public const float c_BayStart = 700f;
    public const float c_BayHalfAngle = 45f;
    /// <summary>How far inland the beach reaches, and how steeply the sea floor falls (metres down a metre out).</summary>
    public const float c_BeachWidth = 80f;
    public const float c_SeaFloorFall = 0.5f;

    /// <summary>The biome rings, from the middle out: each biome up to its outer radius.</summary>
    public static readonly (float outer, Heightmap.Biome biome)[] Rings =
    {
        (1500f, Heightmap.Biome.Meadows), (3000f, Heightmap.Biome.BlackForest), (3750f, Heightmap.Biome.Swamp),
        (4500f, Heightmap.Biome.Mountain), (6000f, Heightmap.Biome.Plains), (8000f, Heightmap.Biome.Mistlands),
        (9000f, Heightmap.Biome.AshLands), (float.MaxValue, Heightmap.Biome.DeepNorth),
    };

    private static WorldGenerator m_instance;

    public World m_world;
    public int m_seed;
    /// <summary>The bay's bearing (degrees from +x towards +z), and the land's roll phases, from the seed.</summary>
    public float m_bayBearing;
    public float m_rollX;
    public float m_rollZ;

    public static WorldGenerator instance => m_instance ?? (m_instance = new WorldGenerator(null));

    public WorldGenerator(World world)
    {
        m_world = world;
        m_seed = world != null ? world.m_seed : 0;
        var random = new System.Random(m_seed);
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
        foreach (var ring in Rings)
            if (r < ring.outer) return ring.biome;
        return Heightmap.Biome.DeepNorth;
    }

    /// <summary>How far a point lies out in the sea, past the world's edge or inside the bay; on land, how
    /// far it lies from the nearest shore, negative.</summary>
    public float SeaDistance(float wx, float wy)
    {
        float r = Mathf.Sqrt(wx * wx + wy * wy);
        float off = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(wy, wx) * Mathf.Rad2Deg, m_bayBearing));
        float bay;
        if (off <= c_BayHalfAngle)
            // Within the bay's bearings: inside it past the mouth (to the mouth or a side), else short of the mouth.
            bay = r >= c_BayStart ? Mathf.Min(r - c_BayStart, r * Mathf.Sin((c_BayHalfAngle - off) * Mathf.Deg2Rad)) : r - c_BayStart;
        else
        {
            // Beside the bay: to its side, or to the corner where the side meets the mouth.
            float beyond = (off - c_BayHalfAngle) * Mathf.Deg2Rad;
            bay = beyond < Mathf.PI / 2f && r * Mathf.Cos(beyond) >= c_BayStart
                ? -r * Mathf.Sin(beyond)
                : -Mathf.Sqrt(r * r + c_BayStart * c_BayStart - 2f * r * c_BayStart * Mathf.Cos(beyond));
        }
        return Mathf.Max(r - c_WorldRadius, bay);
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
        // The sea floor: at the water at the shore, falling away from it down to 60 m under.
        if (sea >= 0f) return c_WaterLevel - Mathf.Min(60f, sea * c_SeaFloorFall);
        Heightmap.Biome biome = LandBiome(wx, wy);
        float roll = Mathf.Sin(wx / 97f + m_rollX) * Mathf.Cos(wy / 113f + m_rollZ);
        float land = LandHeight(biome) + roll * (biome == Heightmap.Biome.Swamp ? 0.3f : 1.5f);
        // The beach: half a metre above the water at the shore, rising to the land's height inland.
        float beach = c_WaterLevel + 0.5f;
        return beach + (land - beach) * Mathf.Min(1f, -sea / c_BeachWidth);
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
