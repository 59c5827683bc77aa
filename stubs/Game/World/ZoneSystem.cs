// Stand-in for the game's ZoneSystem: 64 m zones (GetZone/GetZonePos and sector/chunk indices
// are real), the world's global keys (kept on the server, set and removed through routed RPCs
// and sent to everybody), the locations (every machine knows the list; the server places them when
// the world starts, from the seed, at most one per zone, and spawns each when its zone loads: a
// LocationProxy with the location's hash and seed, the location's networked parts and its dungeon's
// rooms; their icons go to every peer) and the set of loaded/generated zones. No terrain or
// vegetation is built: ground height is WorldGenerator's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost
    }

    /// <summary>A sector's (zone's) index in the sector arrays; 0 is outside the world.</summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;

        public SectorIndex(uint sector)
        {
            Sector = sector;
        }

        public bool Equals(SectorIndex other) => Sector == other.Sector;

        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);

        public override int GetHashCode() => (int)Sector;

        public override string ToString() => Sector.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A save chunk: Chunk = x + 256 y in blocks of 8 zones; m_chunkSize is the level (block side 1 << level).</summary>
    public struct ChunkIndex : IEquatable<ChunkIndex>
    {
        public ushort Chunk;
        public byte m_chunkSize;

        public ChunkIndex(ushort chunk, byte chunkSize)
        {
            Chunk = chunk;
            m_chunkSize = chunkSize;
        }

        public bool Equals(ChunkIndex other) => Chunk == other.Chunk && m_chunkSize == other.m_chunkSize;

        public override bool Equals(object obj) => obj is ChunkIndex other && Equals(other);

        public override int GetHashCode() => Chunk | (m_chunkSize << 16);

        public override string ToString() => Chunk + "/" + m_chunkSize;
    }

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public bool m_unique;
        public string m_group = "";
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public float m_interiorRadius;
        public float m_exteriorRadius;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minDistance;
        public float m_maxDistance;
        public int m_quantity = 1;
        public int m_hash;

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneData
    {
        public GameObject m_root;
        public float m_ttl;
    }

    public const float c_ZoneSize = 64f;
    public const float c_ZoneHalfSize = 32f;
    /// <summary>Zones run from -c_WorldZones to c_WorldZones - 1 on each axis.</summary>
    public const int c_WorldZones = 256;

    public static ZoneSystem instance;

    public static readonly ChunkIndex ChunkZero = new ChunkIndex(0, 0);
    public static readonly ChunkIndex ChunkPortal = new ChunkIndex(1, 0);

    public float m_zoneSize = c_ZoneSize;
    public int m_activeArea = 2;
    public float m_waterLevel = 30f;
    public GameObject m_zonePrefab;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<Vector3, string> m_locationIcons = new Dictionary<Vector3, string>();
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, List<ZDO>> m_loadingObjectsInZones = new Dictionary<Vector2s, List<ZDO>>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public bool m_locationsGenerated;
    /// <summary>The peers that were sent the location icons.</summary>
    public HashSet<long> m_iconsSentTo = new HashSet<long>();

    public bool LocationsGenerated => m_locationsGenerated;

    public float ZoneSize => m_zoneSize;

    public virtual void Awake()
    {
        instance = this;
    }

    public virtual void Start()
    {
        m_locations = WorldLocations.Build();
        // The server lays out the world's locations when the world starts.
        if (ZNet.instance != null && ZNet.instance.IsServer() && ZNet.World != null)
        {
            WorldGenerator.Initialize(ZNet.World);
            GenerateLocations();
        }
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", RPC_GlobalKeys);
        ZRoutedRpc.instance.Register<ZPackage>("LocationIcons", RPC_LocationIcons);
    }

    public virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public virtual void Update()
    {
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer())
        {
            if (!ZNet.instance.IsDedicated()) CreateLocalZones(ZNet.instance.GetReferencePosition());
            // A player who comes back keeps the process's uid: the icons go to them again.
            m_iconsSentTo.RemoveWhere(uid => ZNet.instance.GetPeer(uid) == null);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                CreateLocalZones(peer.GetRefPos());
                if (peer.IsReady() && m_iconsSentTo.Add(peer.m_uid)) SendLocationIcons(peer.m_uid);
            }
        }
        else
        {
            CreateLocalZones(ZNet.instance.GetReferencePosition());
        }
    }

    // ---- zone maths ----------------------------------------------------------------

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + c_ZoneHalfSize) / c_ZoneSize);
        int y = Mathf.FloorToInt((point.z + c_ZoneHalfSize) / c_ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    public static SectorIndex SectorToIndex(int x, int y)
    {
        if (x < -c_WorldZones || y < -c_WorldZones || x >= c_WorldZones || y >= c_WorldZones) return new SectorIndex(0u);
        return new SectorIndex((uint)((y + c_WorldZones) * c_WorldZones * 2 + (x + c_WorldZones) + 1));
    }

    public static SectorIndex SectorToIndex(Vector2s sector) => SectorToIndex(sector.x, sector.y);

    public static SectorIndex GetSectorIndex(Vector3 point) => SectorToIndex(GetZone(point));

    /// <summary>The zone of a sector index (the inverse of SectorToIndex).</summary>
    public static Vector2s IndexToSector(SectorIndex index)
    {
        if (index.Sector == 0u) return new Vector2s(0, 0);
        int i = (int)index.Sector - 1;
        int width = c_WorldZones * 2;
        return new Vector2s(i % width - c_WorldZones, i / width - c_WorldZones);
    }

    /// <summary>The chunk of blocks of 8 zones (x, y in blocks from the world's corner) at the given level.</summary>
    public static ChunkIndex ChunkIndexFromXY(uint x, uint y, byte chunkSize)
    {
        uint step = 1u << chunkSize;
        x -= x % step;
        y -= y % step;
        return new ChunkIndex((ushort)((x & 0xFF) | ((y & 0xFF) << 8)), chunkSize);
    }

    public static ChunkIndex ChunkIndexFromIndexAndSize(ChunkIndex index, byte chunkSize)
        => ChunkIndexFromXY((uint)(index.Chunk % 256), (uint)(index.Chunk >> 8), chunkSize);

    public static ChunkIndex GetZonesChunk(SectorIndex sector, byte chunkSize = 0)
    {
        if (sector.Sector == 0u) return ChunkZero;
        Vector2s zone = IndexToSector(sector);
        return ChunkIndexFromXY((uint)((zone.x + c_WorldZones) / 8), (uint)((zone.y + c_WorldZones) / 8), chunkSize);
    }

    /// <summary>Whether a zone lies within the given number of zones of the centre zone (on both axes, or on a circle).</summary>
    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool circular)
    {
        int dx = zone.x - center.x;
        int dy = zone.y - center.y;
        if (circular) return dx * dx + dy * dy <= radius * radius;
        return Math.Abs(dx) <= radius && Math.Abs(dy) <= radius;
    }

    // ---- zones ------------------------------------------------------------------------

    /// <summary>Creates the zones of the active area around the point; true when it created one.</summary>
    public bool CreateLocalZones(Vector3 refPoint)
    {
        bool created = false;
        Vector2s center = GetZone(refPoint);
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
            {
                var zone = new Vector2s(x, y);
                if (m_zones.ContainsKey(zone)) continue;
                SpawnZone(zone, SpawnMode.Full, out GameObject root);
                m_zones[zone] = new ZoneData { m_root = root };
                created = true;
            }
        return created;
    }

    /// <summary>Generates a zone: the server spawns the location placed in it, once.</summary>
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode, out GameObject root)
    {
        root = null;
        m_generatedZones.Add(zoneID);
        if (m_locationInstances.TryGetValue(zoneID, out LocationInstance li) && !li.m_placed && ZNet.instance != null && ZNet.instance.IsServer())
        {
            // Each copy of a location has its own seed, from the world's and its zone.
            int seed = WorldGenerator.instance.GetSeed() + zoneID.x * 4271 + zoneID.y * 9187;
            root = SpawnLocation(li.m_location, seed, li.m_position, Quaternion.identity, mode, null);
            li.m_placed = true;
            m_locationInstances[zoneID] = li;
            if (li.m_location.m_iconPlaced) m_locationIcons[li.m_position] = li.m_location.m_prefabName;
        }
        return true;
    }

    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - m_activeArea; y <= center.y + m_activeArea; y++)
            for (int x = center.x - m_activeArea; x <= center.x + m_activeArea; x++)
                if (!m_zones.ContainsKey(new Vector2s(x, y))) return false;
        return true;
    }

    public void UnsetLoadingInZone(ZDO zdo)
    {
    }

    public void PrepareSave()
    {
    }

    // ---- ground -----------------------------------------------------------------------

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, float radius, out float height, Transform ignore)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public bool GetSolidHeight(Vector3 p, out float height, out Vector3 normal, out GameObject go)
    {
        height = GetGroundHeight(p);
        normal = Vector3.up;
        go = null;
        return true;
    }

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        p.y = GetGroundHeight(p);
        normal = Vector3.up;
        biome = WorldGenerator.instance.GetBiome(p);
        biomeArea = Heightmap.BiomeArea.Median;
        hmap = null;
    }

    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    public static bool IsLavaPreHeightmap(Vector3 position, float lavaValue) => false;

    public static bool IsLavaPreHeightmap(Vector3 position, float lavaValue, bool a, bool b) => false;

    // ---- locations --------------------------------------------------------------------

    public List<LocationInstance> GetLocationList() => m_locationInstances.Values.ToList();

    public ZoneLocation GetLocation(int hash)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.m_hash == hash) return location;
        return null;
    }

    public ZoneLocation GetLocation(string name)
    {
        foreach (ZoneLocation location in m_locations)
            if (location.m_prefabName == name) return location;
        return null;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        float best = float.MaxValue;
        bool found = false;
        closest = default;
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best)
            {
                best = d;
                closest = li;
                found = true;
            }
        }
        return found;
    }

    /// <summary>Spawns a location. In full mode (the server placing it) that is its proxy, which keeps the
    /// location's hash and seed, the location under it, its networked parts as objects of their own and
    /// its dungeon laid out from the seed; otherwise the location's own parts alone.</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool setDistant = false)
    {
        if (location == null || !location.m_prefab.IsValid) return null;
        LocationProxy proxy = null;
        GameObject proxyPrefab = mode == SpawnMode.Full && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("LocationProxy") : null;
        if (proxyPrefab != null)
        {
            proxy = Instantiate(proxyPrefab, pos, rot).GetComponent<LocationProxy>();
            proxy.m_nview.GetZDO().Set(ZDOVars.s_location, location.m_hash);
            proxy.m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
        }
        GameObject root = WorldLocations.Place(location.m_prefab.Asset, pos, rot, proxy != null ? proxy.transform : null, mode);
        if (proxy != null) proxy.m_instance = root;
        DungeonGenerator generator = root.GetComponent<Location>()?.m_generator;
        if (mode == SpawnMode.Full && generator != null) generator.Generate(seed, mode);
        return root;
    }

    // ---- the world's layout -----------------------------------------------------------

    /// <summary>Places the world's locations, drawn from the seed: the start temple 200 m from the
    /// middle towards the bay, every other location at random spots of its biome with room
    /// around it, one per zone and no two in neighbouring zones.</summary>
    public void GenerateLocations()
    {
        WorldGenerator gen = WorldGenerator.instance;
        m_locationInstances.Clear();
        m_locationIcons.Clear();
        var random = new System.Random(gen.GetSeed());
        Vector3 start = Vector3.zero;
        foreach (ZoneLocation location in m_locations)
        {
            if (location.m_prefabName == "StartTemple")
            {
                float bearing = gen.m_bayBearing * Mathf.Deg2Rad;
                start = new Vector3(Mathf.Cos(bearing) * 200f, 0f, Mathf.Sin(bearing) * 200f);
                Place(location, start);
                continue;
            }
            int placed = 0;
            for (int attempt = 0; attempt < 50000 && placed < location.m_quantity; attempt++)
            {
                float angle = (float)random.NextDouble() * 2f * Mathf.PI;
                float r = Mathf.Sqrt((float)random.NextDouble()) * WorldGenerator.c_WorldRadius;
                var p = new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                if (Utils.DistanceXZ(p, start) < 300f || !Fits(gen, location, p)) continue;
                Vector2s zone = GetZone(p);
                bool taken = false;
                for (int dy = -1; dy <= 1 && !taken; dy++)
                    for (int dx = -1; dx <= 1 && !taken; dx++)
                        taken = m_locationInstances.ContainsKey(new Vector2s(zone.x + dx, zone.y + dy));
                if (taken) continue;
                Place(location, p);
                placed++;
            }
        }
        m_locationsGenerated = true;
        ZLog.Log($"Locations: {m_locationInstances.Count} placed");
    }

    /// <summary>Dry ground of the location's biome at the spot and all around it.</summary>
    private bool Fits(WorldGenerator gen, ZoneLocation location, Vector3 p)
    {
        float reach = location.m_exteriorRadius + 20f;
        if (gen.GetHeight(p.x, p.z) < m_waterLevel + 1f) return false;
        return gen.GetBiome(p.x, p.z) == location.m_biome
               && gen.GetBiome(p.x + reach, p.z) == location.m_biome && gen.GetBiome(p.x - reach, p.z) == location.m_biome
               && gen.GetBiome(p.x, p.z + reach) == location.m_biome && gen.GetBiome(p.x, p.z - reach) == location.m_biome;
    }

    private void Place(ZoneLocation location, Vector3 p)
    {
        p.y = WorldGenerator.instance.GetHeight(p.x, p.z);
        m_locationInstances[GetZone(p)] = new LocationInstance { m_location = location, m_position = p };
        if (location.m_iconAlways) m_locationIcons[p] = location.m_prefabName;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var pair in m_locationIcons)
        {
            if (pair.Value == name)
            {
                pos = pair.Key;
                return true;
            }
        }
        foreach (LocationInstance li in m_locationInstances.Values)
        {
            if (li.m_location != null && li.m_location.m_prefabName == name)
            {
                pos = li.m_position;
                return true;
            }
        }
        pos = Vector3.zero;
        return false;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var pair in m_locationIcons) icons[pair.Key] = pair.Value;
    }

    public void SendLocationIcons(long peer)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        var icons = new Dictionary<Vector3, string>();
        GetLocationIcons(icons);
        pkg.Write(icons.Count);
        foreach (var pair in icons)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "LocationIcons", pkg);
    }

    public void RPC_LocationIcons(long sender, ZPackage pkg)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) return;
        m_locationIcons.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_locationIcons[pkg.ReadVector3()] = pkg.ReadString();
    }

    // ---- global keys ------------------------------------------------------------------

    /// <summary>A key is stored lower-case as "name" or "name value".</summary>
    public static string KeyName(string key)
    {
        key = (key ?? "").Trim().ToLowerInvariant();
        int space = key.IndexOf(' ');
        return space < 0 ? key : key.Substring(0, space);
    }

    public bool GetGlobalKey(string name) => GetGlobalKey(name, out string _);

    public bool GetGlobalKey(string name, out string value)
    {
        string wanted = KeyName(name);
        foreach (string key in m_globalKeys)
        {
            if (KeyName(key) != wanted) continue;
            int space = key.IndexOf(' ');
            value = space < 0 ? "" : key.Substring(space + 1);
            return true;
        }
        value = "";
        return false;
    }

    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        bool found = GetGlobalKey(key.ToString(), out string text);
        value = found && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        return found;
    }

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public void SetGlobalKey(string name)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
        else RPC_SetGlobalKey(0L, name);
    }

    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());

    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(key.ToString() + " " + value.ToString(CultureInfo.InvariantCulture));

    public void SetGlobalKey(string name, float value) => SetGlobalKey(name + " " + value.ToString(CultureInfo.InvariantCulture));

    public void RemoveGlobalKey(string name)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC("RemoveGlobalKey", name);
        else RPC_RemoveGlobalKey(0L, name);
    }

    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());

    public void RPC_SetGlobalKey(long sender, string name)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        string key = (name ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) return;
        m_globalKeys.RemoveWhere(k => KeyName(k) == KeyName(key));
        m_globalKeys.Add(key);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    public void RPC_RemoveGlobalKey(long sender, string name)
    {
        if (ZNet.instance != null && !ZNet.instance.IsServer()) return;
        string wanted = KeyName(name);
        if (m_globalKeys.RemoveWhere(k => KeyName(k) == wanted) > 0) SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    public void SendGlobalKeys(long peer)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) pkg.Write(key);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", pkg);
    }

    public void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) return;
        m_globalKeys.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_globalKeys.Add(pkg.ReadString());
    }
}

/// <summary>Stand-in for the game's soft asset reference (a prefab loaded on demand).</summary>
public struct SoftReference<T> where T : UnityEngine.Object
{
    public T m_asset;
    public string m_name;

    public SoftReference(T asset)
    {
        m_asset = asset;
        m_name = asset != null ? asset.name : "";
    }

    public bool IsValid => m_asset != null;


    public T Asset => m_asset;

    public string Name => m_name;

    public string name => m_name;

    public void Load()
    {
    }

    public void Release()
    {
    }

    public override string ToString() => m_name ?? "";
}
