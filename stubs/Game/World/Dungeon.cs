// Stand-ins for the game's dungeon generation: DungeonGenerator (places rooms of a theme inside a
// location), DungeonDB (the room prefabs), Room and RoomConnection. Nothing is generated here.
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

    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public bool m_useCustomInteriorTransform;
    public Vector3 m_originalPosition;
    public ZNetView m_nview;
    public RoomPlacementData[] m_loadedRooms = new RoomPlacementData[0];
    public List<DungeonDB.RoomData> m_placedRooms = new List<DungeonDB.RoomData>();

    public virtual void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_originalPosition = transform.position;
    }

    public virtual void OnDestroy()
    {
        ReleaseHeldReferences();
    }

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        Spawn(mode);
    }

    public void Spawn(ZoneSystem.SpawnMode mode)
    {
        foreach (RoomPlacementData room in m_loadedRooms)
            PlaceRoom(room.m_roomData, room.m_position, room.m_rotation, null, mode);
        ReleaseHeldReferences();
    }

    public void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        if (room != null) m_placedRooms.Add(room);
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
