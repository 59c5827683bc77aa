// Stand-ins for the game's SpawnSystem (a zone's creature spawner with its spawn lists) and
// SpawnSystemList (a list of spawn rules). No creatures are spawned here.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public string m_requiredGlobalKey = "";
        public List<string> m_requiredEnvironments = new List<string>();
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;

        public SpawnData Clone()
        {
            var copy = (SpawnData)MemberwiseClone();
            copy.m_requiredEnvironments = new List<string>(m_requiredEnvironments);
            return copy;
        }
    }

    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_instances.Add(this);
        m_nview = GetComponentInParent<ZNetView>();
    }

    public virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void UpdateSpawning()
    {
    }

    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
