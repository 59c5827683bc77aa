// Stand-in for the game's ZDO (a networked object's record: id, prefab, owner, place and typed values).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO : IEquatable<ZDO>
{
    public enum ObjectType : byte
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public int m_prefab;
    public Vector3 m_position = Vector3.zero;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector2s m_sector = Vector2s.zero;
    public long m_owner;
    public uint m_dataRevision;
    public ushort m_ownerRevision;
    public bool m_persistent;
    public bool m_distant;
    public bool m_created;
    public bool m_valid;
    public ObjectType m_type;
    public float m_tempSortValue;
    public bool m_tempHaveRevision;
    public int m_tempRemoveEarmark = -1;
    public int m_tempCreateEarmark = -1;

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        Init(id, position);
    }

    public void Init(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZDOMan.GetZone(position);
        m_valid = true;
    }

    public void Reset()
    {
        m_uid = ZDOID.None;
        m_prefab = 0;
        m_position = Vector3.zero;
        m_rotation = Quaternion.identity;
        m_sector = Vector2s.zero;
        m_owner = 0L;
        m_dataRevision = 0;
        m_ownerRevision = 0;
        m_persistent = false;
        m_distant = false;
        m_created = false;
        m_valid = false;
        m_type = ObjectType.Default;
    }

    public bool Persistent { get => m_persistent; set => m_persistent = value; }
    public bool Distant { get => m_distant; set => m_distant = value; }
    public bool Created { get => m_created; set => m_created = value; }
    public ObjectType Type { get => m_type; set => m_type = value; }
    public uint DataRevision { get => m_dataRevision; set => m_dataRevision = value; }
    public ushort OwnerRevision { get => m_ownerRevision; set => m_ownerRevision = value; }
    public bool OutsideZones => m_sector.x < -256 || m_sector.x > 255 || m_sector.y < -256 || m_sector.y > 255;

    public bool IsValid() => m_valid;

    public ZDO Clone()
    {
        return (ZDO)MemberwiseClone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseDataRevision()
    {
        m_dataRevision++;
        if (ZNet.instance != null && !ZNet.instance.IsServer()) ZDOMan.instance?.ClientChanged(m_uid);
    }

    public void IncreaseOwnerRevision() => m_ownerRevision++;

    // ---- prefab, place, owner

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos) => InternalSetPosition(pos);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        m_position = pos;
        SetSector(ZDOMan.GetZone(pos));
        if (IsOwner()) IncreaseDataRevision();
    }

    public void SetSector(Vector2s sector)
    {
        if (m_sector == sector) return;
        ZDOMan.instance?.ZDOSectorInvalidated(this);
        ZDOMan.instance?.RemoveFromSector(this, m_sector);
        m_sector = sector;
        ZDOMan.instance?.AddToSector(this, m_sector);
    }

    public Vector2s GetSector() => m_sector;

    public ZoneSystem.SectorIndex GetSectorIndex() => ZDOMan.SectorIndexOf(m_sector);

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public void SetType(ObjectType type) => m_type = type;

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public bool HasOwner() => m_owner != 0L;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        IncreaseOwnerRevision();
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    // ---- typed values (keys are GetStableHashCode of the name)

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value)
    {
        if (ZDOExtraData.GetFloat(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value)
    {
        if (ZDOExtraData.GetVec3(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value)
    {
        if (ZDOExtraData.GetQuaternion(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        if (ZDOExtraData.GetInt(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value)
    {
        if (ZDOExtraData.GetLong(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value)
    {
        if (ZDOExtraData.GetString(m_uid, hash, out var old) && old == value) return;
        ZDOExtraData.Set(m_uid, hash, value ?? "");
        IncreaseDataRevision();
    }

    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(int hash, byte[] bytes)
    {
        ZDOExtraData.Set(m_uid, hash, bytes);
        IncreaseDataRevision();
    }

    /// <summary>A ZDOID value is two longs under the keys name+"_u" and name+"_i".</summary>
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id)
    {
        Set(hashPair.Key, id.UserID);
        Set(hashPair.Value, (long)id.ID);
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
        => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.GetFloat(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetFloat(string name, out float value) => ZDOExtraData.GetFloat(m_uid, name.GetStableHashCode(), out value);
    public bool GetFloat(int hash, out float value) => ZDOExtraData.GetFloat(m_uid, hash, out value);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.GetVec3(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetVec3(string name, out Vector3 value) => ZDOExtraData.GetVec3(m_uid, name.GetStableHashCode(), out value);
    public bool GetVec3(int hash, out Vector3 value) => ZDOExtraData.GetVec3(m_uid, hash, out value);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.GetQuaternion(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetQuaternion(int hash, out Quaternion value) => ZDOExtraData.GetQuaternion(m_uid, hash, out value);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.GetInt(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetInt(string name, out int value) => ZDOExtraData.GetInt(m_uid, name.GetStableHashCode(), out value);
    public bool GetInt(int hash, out int value) => ZDOExtraData.GetInt(m_uid, hash, out value);

    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ZDOExtraData.GetInt(m_uid, hash, out var v) ? v != 0 : defaultValue;
    public bool GetBool(int hash, out bool value)
    {
        bool has = ZDOExtraData.GetInt(m_uid, hash, out var v);
        value = v != 0;
        return has;
    }

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.GetLong(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetLong(int hash, out long value) => ZDOExtraData.GetLong(m_uid, hash, out value);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.GetString(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetString(int hash, out string value) => ZDOExtraData.GetString(m_uid, hash, out value);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.GetByteArray(m_uid, hash, out var v) ? v : defaultValue;
    public bool GetByteArray(int hash, out byte[] value) => ZDOExtraData.GetByteArray(m_uid, hash, out value);

    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair)
    {
        long user = GetLong(hashPair.Key, 0L);
        uint id = (uint)GetLong(hashPair.Value, 0L);
        if (user == 0L || id == 0u) return ZDOID.None;
        return new ZDOID(user, id);
    }

    public bool RemoveInt(string name) => RemoveInt(name.GetStableHashCode());
    public bool RemoveInt(int hash) => ZDOExtraData.RemoveInt(m_uid, hash);
    public bool RemoveFloat(int hash) => ZDOExtraData.RemoveFloat(m_uid, hash);
    public bool RemoveLong(int hash) => ZDOExtraData.RemoveLong(m_uid, hash);
    public bool RemoveVec3(int hash) => ZDOExtraData.RemoveVec3(m_uid, hash);
    public bool RemoveQuaternion(int hash) => ZDOExtraData.RemoveQuaternion(m_uid, hash);
    public bool RemoveString(int hash) => ZDOExtraData.RemoveString(m_uid, hash);
    public bool RemoveByteArray(int hash) => ZDOExtraData.RemoveByteArray(m_uid, hash);

    // ---- connections

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => ZDOExtraData.GetConnectionZDOID(m_uid, type);

    public ZDOExtraData.ConnectionType GetConnectionType() => ZDOExtraData.GetConnectionType(m_uid);

    public ZDOConnection GetConnection() => ZDOExtraData.GetConnection(m_uid);

    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        ZDOExtraData.SetConnection(m_uid, connectionType, zid);
        IncreaseDataRevision();
    }

    // ---- wire and save formats

    /// <summary>Writes the object's data (as sent to peers).</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write((byte)m_type);
        pkg.Write(m_persistent);
        pkg.Write(m_distant);
        WriteValues(pkg, m_uid, false);
    }

    /// <summary>Reads what Serialize wrote.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_type = (ObjectType)pkg.ReadByte();
        m_persistent = pkg.ReadBool();
        m_distant = pkg.ReadBool();
        ReadValues(pkg, m_uid);
        if (pos != m_position) { m_position = pos; SetSector(ZDOMan.GetZone(pos)); }
    }

    /// <summary>Writes the object as the world file stores it (the save copies of its values).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_sector);
        pkg.Write(m_dataRevision);
        pkg.Write(m_ownerRevision);
        pkg.Write(m_owner);
        pkg.Write(m_created);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write((byte)m_type);
        pkg.Write(m_persistent);
        pkg.Write(m_distant);
        WriteValues(pkg, m_uid, true);
    }

    /// <summary>Reads what Save wrote.</summary>
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID();
        m_sector = pkg.ReadVector2s();
        m_dataRevision = pkg.ReadUInt();
        m_ownerRevision = pkg.ReadUShort();
        m_owner = pkg.ReadLong();
        m_created = pkg.ReadBool();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_type = (ObjectType)pkg.ReadByte();
        m_persistent = pkg.ReadBool();
        m_distant = pkg.ReadBool();
        ReadValues(pkg, m_uid);
        m_valid = true;
    }

    private static void WriteValues(ZPackage pkg, ZDOID uid, bool fromSave)
    {
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveFloats(uid) : ZDOExtraData.GetFloats(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveVec3s(uid) : ZDOExtraData.GetVec3s(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveQuaternions(uid) : ZDOExtraData.GetQuaternions(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveInts(uid) : ZDOExtraData.GetInts(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveLongs(uid) : ZDOExtraData.GetLongs(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveStrings(uid) : ZDOExtraData.GetStrings(uid), (p, v) => p.Write(v));
        WriteTable(pkg, fromSave ? ZDOExtraData.GetSaveByteArrays(uid) : ZDOExtraData.GetByteArrays(uid), (p, v) => p.Write(v));
        ZDOConnection c = null;
        if (fromSave) ZDOExtraData.s_saveLinks.TryGetValue(uid, out c);
        else c = ZDOExtraData.GetConnection(uid);
        pkg.Write((byte)(c?.m_type ?? ZDOExtraData.ConnectionType.None));
        pkg.Write(c?.m_target ?? ZDOID.None);
    }

    private static void WriteTable<T>(ZPackage pkg, List<KeyValuePair<int, T>> list, Action<ZPackage, T> write)
    {
        pkg.Write(list.Count);
        foreach (var kv in list)
        {
            pkg.Write(kv.Key);
            write(pkg, kv.Value);
        }
    }

    private static void ReadValues(ZPackage pkg, ZDOID uid)
    {
        ZDOExtraData.Release(uid);
        int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadSingle()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadVector3()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadQuaternion()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadInt()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadLong()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadString()); }
        n = pkg.ReadInt(); for (int i = 0; i < n; i++) { int k = pkg.ReadInt(); ZDOExtraData.Set(uid, k, pkg.ReadByteArray()); }
        var type = (ZDOExtraData.ConnectionType)pkg.ReadByte();
        ZDOID target = pkg.ReadZDOID();
        ZDOExtraData.SetConnection(uid, type, target);
    }

    public bool Equals(ZDO other) => ReferenceEquals(this, other);
    public override string ToString() => m_uid.ToString();
}
