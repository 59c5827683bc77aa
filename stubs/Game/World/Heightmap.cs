// Stand-in for the game's Heightmap (a zone's terrain mesh with its biome and paint mask). No
// terrain is built; the static look-ups answer from the registered heightmaps and the
// WorldGenerator's flat world.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
        All = 895
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    public static Color m_paintMaskDirt = new Color(1f, 0f, 0f, 1f);
    public static Color m_paintMaskCultivated = new Color(0f, 1f, 0f, 1f);
    public static Color m_paintMaskPaved = new Color(0f, 0f, 1f, 1f);
    public static Color m_paintMaskNothing = new Color(0f, 0f, 0f, 1f);

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 32;
    public float m_scale = 1f;
    public Material m_material;
    public bool m_isDistantLod;
    public List<float> m_heights = new List<float>();
    public Mesh m_collisionMesh;
    public MeshCollider m_collider;
    public Texture2D m_paintMask;
    public Biome[] m_cornerBiomes = { Biome.Meadows, Biome.Meadows, Biome.Meadows, Biome.Meadows };

    public virtual void Awake()
    {
        if (!m_isDistantLod) s_heightmaps.Add(this);
        m_collider = GetComponent<MeshCollider>();
    }

    public virtual void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.IsPointInside(point)) return hm;
        return null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hm in s_heightmaps)
            if (hm != null && hm.IsPointInside(point, radius)) heightmaps.Add(hm);
    }

    public bool IsPointInside(Vector3 point, float radius = 0f)
    {
        float half = m_width * m_scale * 0.5f;
        Vector3 p = transform.position;
        return point.x + radius >= p.x - half && point.x - radius <= p.x + half && point.z + radius >= p.z - half && point.z - radius <= p.z + half;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap hm = FindHeightmap(point);
        if (hm != null) return hm.GetBiome(point);
        return WorldGenerator.instance.GetBiome(point);
    }

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z);
        return true;
    }

    // The ground the stand-in physics' box overlaps meet: the height read here.
    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void GroundForPhysics() => Physics.HostGroundHeight = p => GetHeight(p, out float h) ? h : float.NegativeInfinity;

    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_cornerBiomes[0];

    public static Color GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Swamp: return new Color(0.4f, 0.35f, 0.25f);
            case Biome.Mountain: return new Color(0.85f, 0.85f, 0.9f);
            case Biome.BlackForest: return new Color(0.2f, 0.3f, 0.15f);
            case Biome.Plains: return new Color(0.85f, 0.75f, 0.35f);
            case Biome.AshLands: return new Color(0.6f, 0.2f, 0.1f);
            case Biome.DeepNorth: return new Color(0.9f, 0.95f, 1f);
            case Biome.Ocean: return new Color(0.1f, 0.3f, 0.6f);
            case Biome.Mistlands: return new Color(0.45f, 0.4f, 0.5f);
            default: return new Color(0.45f, 0.65f, 0.3f);
        }
    }

    /// <summary>The paint-mask vertex under a world point.</summary>
    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        float half = m_width * m_scale * 0.5f;
        x = Mathf.FloorToInt((local.x + half) / m_scale + 0.5f);
        y = Mathf.FloorToInt((local.z + half) / m_scale + 0.5f);
    }

    public bool IsCultivated(Vector3 worldPos) => false;

    public float GetCultivationMask(Vector3 worldPos) => 0f;

    public void ApplyModifiers()
    {
    }

    public void RebuildCollisionMesh()
    {
    }

    public void Poke(bool delayed)
    {
        ApplyModifiers();
    }

    public void Poke(int mode, bool delayed)
    {
        ApplyModifiers();
    }
}

/// <summary>Stand-in for the game's HeightmapBuilder (the background terrain builder thread).</summary>
public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_done;
    }

    public static HeightmapBuilder m_instance;

    public object m_lock = new object();
    public List<HMBuildData> m_toBuild = new List<HMBuildData>();
    public List<HMBuildData> m_ready = new List<HMBuildData>();
    public bool m_stop;

    public static HeightmapBuilder instance => m_instance ?? (m_instance = new HeightmapBuilder());

    /// <summary>The builder loop; nothing starts it here (no terrain is built).</summary>
    public void BuildThread()
    {
        while (!m_stop)
        {
            HMBuildData data = null;
            lock (m_lock)
            {
                if (m_toBuild.Count > 0)
                {
                    data = m_toBuild[0];
                    m_toBuild.RemoveAt(0);
                }
            }
            if (data != null)
            {
                data.m_done = true;
                lock (m_lock) m_ready.Add(data);
            }
            else
            {
                System.Threading.Thread.Sleep(10);
            }
        }
    }
}
