// Stand-ins for the game's dungeon generation: DungeonGenerator (lays out rooms of its themes inside a
// location from the location's seed, keeps the layout in its ZDO and lays it out again when it is
// loaded), DungeonDB (the room prefabs), Room and RoomConnection.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    public class RoomPlacementData
    {
        public DungeonDB.RoomData m_roomData;
        public Vector3 m_position;
        public Quaternion m_rotation;

        public RoomPlacementData(DungeonDB.RoomData roomData, Vector3 position, Quaternion rotation)
        {
            m_roomData = roomData;
            m_position = position;
            m_rotation = rotation;
        }
    }

    /// <summary>How far apart the rooms are laid, and how many a dungeon has.</summary>
    public const float c_RoomSpacing = 14f;
    public const int c_Rooms = 6;

    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public Room.Theme m_themes = Room.Theme.Crypt;
    public bool m_useCustomInteriorTransform;
    public Vector3 m_originalPosition;
    public ZNetView m_nview;
    public RoomPlacementData[] m_loadedRooms = new RoomPlacementData[0];
    public List<DungeonDB.RoomData> m_placedRooms = new List<DungeonDB.RoomData>();

    public virtual void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_originalPosition = transform.position;
        // A dungeon loaded from the world lays out the rooms its ZDO keeps (what they held is in the world already).
        if (Load()) Spawn(ZoneSystem.SpawnMode.Client);
    }

    public virtual void OnDestroy()
    {
        ReleaseHeldReferences();
    }

    /// <summary>Lays out the dungeon from the seed: the entrance room where the generator stands, then
    /// chambers of its themes drawn from the seed, winding away from it; the layout goes into the ZDO.</summary>
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        List<DungeonDB.RoomData> rooms = DungeonDB.GetRooms().FindAll(r => r.m_enabled && (r.m_theme & m_themes) != 0);
        DungeonDB.RoomData entrance = rooms.Find(r => r.m_entrance);
        List<DungeonDB.RoomData> chambers = rooms.FindAll(r => !r.m_entrance);
        if (entrance == null || chambers.Count == 0) return;
        var random = new System.Random(seed);
        var layout = new List<RoomPlacementData>();
        for (int i = 0; i < c_Rooms; i++)
        {
            int column = i / 3, row = column % 2 == 0 ? i % 3 : 2 - i % 3;
            Vector3 at = transform.position + transform.rotation * new Vector3(column * c_RoomSpacing, 0f, row * c_RoomSpacing);
            layout.Add(new RoomPlacementData(i == 0 ? entrance : chambers[random.Next(chambers.Count)], at, transform.rotation));
        }
        m_placedRooms.Clear();
        foreach (RoomPlacementData room in layout) PlaceRoom(room.m_roomData, room.m_position, room.m_rotation, null, mode);
        Save();
    }

    /// <summary>Keeps the placed rooms in the ZDO: each room's hash, position and rotation.</summary>
    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        Room[] rooms = GetComponentsInChildren<Room>();
        zdo.Set("rooms", rooms.Length);
        for (int i = 0; i < rooms.Length; i++)
        {
            zdo.Set("room" + i, Utils.GetPrefabName(rooms[i].gameObject).GetStableHashCode());
            zdo.Set("room" + i + "_pos", rooms[i].transform.position);
            zdo.Set("room" + i + "_rot", rooms[i].transform.rotation);
        }
    }

    /// <summary>Reads the layout the ZDO keeps into the rooms to lay out; false when it keeps none.</summary>
    public bool Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        int count = zdo != null ? zdo.GetInt("rooms", 0) : 0;
        if (count == 0) return false;
        var rooms = new List<RoomPlacementData>();
        for (int i = 0; i < count; i++)
        {
            int hash = zdo.GetInt("room" + i, 0);
            DungeonDB.RoomData data = DungeonDB.GetRooms().Find(r => r.Hash == hash);
            if (data != null) rooms.Add(new RoomPlacementData(data, zdo.GetVec3("room" + i + "_pos", transform.position), zdo.GetQuaternion("room" + i + "_rot", Quaternion.identity)));
        }
        m_loadedRooms = rooms.ToArray();
        return true;
    }

    public void Spawn(ZoneSystem.SpawnMode mode)
    {
        if (m_loadedRooms != null)
            foreach (RoomPlacementData room in m_loadedRooms)
                PlaceRoom(room.m_roomData, room.m_position, room.m_rotation, null, mode);
        ReleaseHeldReferences();
    }

    /// <summary>Places a room: in full mode what it holds (its creatures) joins the world as well.</summary>
    public void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        if (room == null || !room.m_prefab.IsValid) return;
        WorldLocations.Place(room.m_prefab.Asset, pos, rot, transform, mode);
        m_placedRooms.Add(room);
    }

    public void ReleaseHeldReferences()
    {
        m_loadedRooms = new RoomPlacementData[0];
    }
}

public class DungeonDB : MonoBehaviour
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        public Room.Theme m_theme;
        public bool m_enabled = true;
        public bool m_entrance;
        public bool m_endCap;
        public bool m_divider;
        public float m_weight = 1f;
        public int Hash;

        public override string ToString() => m_prefab.ToString();
    }

    public static DungeonDB m_instance;

    public List<RoomData> m_rooms = new List<RoomData>();

    public static DungeonDB instance => m_instance;

    public virtual void Awake()
    {
        m_instance = this;
        m_rooms.AddRange(WorldLocations.Rooms());
    }

    public virtual void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static List<RoomData> GetRooms() => m_instance != null ? m_instance.m_rooms : new List<RoomData>();

}

public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        Crypt = 1,
        SunkenCrypt = 2,
        Cave = 4,
        ForestCrypt = 8,
        GoblinCamp = 16,
        MeadowsVillage = 32,
        MeadowsFarm = 64,
        DvergerTown = 128,
        DvergerBoss = 256,
        ForestCryptHildir = 512,
        CaveHildir = 1024,
        PlainsFortHildir = 2048,
        AshlandRuins = 4096,
        FortressRuins = 8192
    }

    public Vector3Int m_size = new Vector3Int(8, 4, 8);
    public Theme m_theme = Theme.Crypt;
    public bool m_enabled = true;
    public bool m_entrance;
    public bool m_endCap;
    public bool m_divider;
    public float m_weight = 1f;
    public RoomConnection[] m_roomConnections;

    public int Id;
    public int Depth;

    public Vector3 Center => transform.position;

    public bool Contains(Vector3 point)
    {
        Vector3 local = transform.InverseTransformPoint(point);
        return Mathf.Abs(local.x) <= m_size.x * 0.5f && Mathf.Abs(local.y) <= m_size.y * 0.5f && Mathf.Abs(local.z) <= m_size.z * 0.5f;
    }

    public RoomConnection[] GetConnections()
    {
        if (m_roomConnections == null) m_roomConnections = GetComponentsInChildren<RoomConnection>(false);
        return m_roomConnections;
    }
}

public class RoomConnection : MonoBehaviour
{
    public string m_type = "";
    public bool m_entrance;
}
