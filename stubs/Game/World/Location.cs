// Stand-in for the game's Location (a placed location such as a dungeon entrance or the start
// temple) and LocationProxy (the networked marker of a placed location: its ZDO keeps the location's
// hash and seed, and every machine that loads it lays out the location's parts under it). Every
// Location registers itself so that the static look-ups find it.
using System.Collections.Generic;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> m_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_hasInterior;
    public float m_interiorRadius = 20f;
    public Transform m_interiorTransform;
    public bool m_useCustomInteriorTransform;
    public DungeonGenerator m_generator;
    public ZNetView m_nview;

    public virtual void Awake()
    {
        m_allLocations.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_generator == null) m_generator = GetComponentInChildren<DungeonGenerator>();
    }

    public virtual void OnDestroy()
    {
        m_allLocations.Remove(this);
    }

    public float GetMaxRadius() => m_hasInterior ? Mathf.Max(m_exteriorRadius, m_interiorRadius) : m_exteriorRadius;

    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
    {
        float r = buildCheck && m_noBuildRadiusOverride > 0f ? m_noBuildRadiusOverride : GetMaxRadius();
        return Utils.DistanceXZ(transform.position, point) < r + radius;
    }

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in m_allLocations)
        {
            if (location == null) continue;
            if (location.IsInside(point, 0f)) return location;
            if (checkDungeons && location.m_hasInterior && location.m_interiorTransform != null
                && Vector3.Distance(location.m_interiorTransform.position, point) < location.m_interiorRadius) return location;
        }
        return null;
    }

    public static Location GetZoneLocation(Vector2s zone)
    {
        foreach (Location location in m_allLocations)
            if (location != null && ZoneSystem.GetZone(location.transform.position) == zone) return location;
        return null;
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in m_allLocations)
            if (location != null && location.m_noBuild && location.IsInside(point, 0f, true)) return true;
        return false;
    }
}

public class LocationProxy : MonoBehaviour
{
    public ZNetView m_nview;
    public GameObject m_instance;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A proxy loaded from the world lays out its location; the one the server places now is given it.
        SpawnLocation();
    }

    /// <summary>Lays out the location its ZDO names, without the networked parts (the world has them).</summary>
    public bool SpawnLocation()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        int hash = zdo != null ? zdo.GetInt(ZDOVars.s_location, 0) : 0;
        ZoneSystem.ZoneLocation location = hash != 0 && ZoneSystem.instance != null ? ZoneSystem.instance.GetLocation(hash) : null;
        if (m_instance != null || location == null || !location.m_prefab.IsValid) return false;
        m_instance = WorldLocations.Place(location.m_prefab.Asset, transform.position, transform.rotation, transform, ZoneSystem.SpawnMode.Client);
        return true;
    }
}
