// Stand-in for the game's ZDOExtraData (the value tables of every ZDO, keyed by ZDOID, plus connections).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    [Flags]
    public enum ConnectionType : byte
    {
        None = 0,
        Portal = 1,
        SyncTransform = 2,
        Spawned = 3,
        Target = 16
    }

    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();

    // Copies taken at the start of a world save (the save writes these).
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>();
    public static Dictionary<ZDOID, ZDOConnectionHashData> s_connectionsHashData = new Dictionary<ZDOID, ZDOConnectionHashData>();
    public static int s_uniqueHashes;
    public static Dictionary<ZDOID, ZDOConnection> s_saveLinks = new Dictionary<ZDOID, ZDOConnection>();

    public static void Init()
    {
        Reset();
    }

    public static void Reset()
    {
        s_floats.Clear(); s_vec3.Clear(); s_quats.Clear(); s_ints.Clear(); s_longs.Clear(); s_strings.Clear(); s_byteArrays.Clear();
        s_connections.Clear(); s_connectionsHashData.Clear();
        ClearSave();
    }

    private static bool Get<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash, out T value)
    {
        if (table.TryGetValue(zid, out var d) && d.TryGetValue(hash, out value)) return true;
        value = default;
        return false;
    }

    private static bool Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash, T value)
    {
        if (!table.TryGetValue(zid, out var d)) { d = new BinarySearchDictionary<int, T>(); table[zid] = d; }
        return d.SetValue(hash, value);
    }

    private static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid, int hash)
    {
        if (!table.TryGetValue(zid, out var d) || !d.Remove(hash)) return false;
        if (d.Count == 0) table.Remove(zid);
        return true;
    }

    public static bool GetFloat(ZDOID zid, int hash, out float value) => Get(s_floats, zid, hash, out value);
    public static bool GetVec3(ZDOID zid, int hash, out Vector3 value) => Get(s_vec3, zid, hash, out value);
    public static bool GetQuaternion(ZDOID zid, int hash, out Quaternion value) => Get(s_quats, zid, hash, out value);
    public static bool GetInt(ZDOID zid, int hash, out int value) => Get(s_ints, zid, hash, out value);
    public static bool GetLong(ZDOID zid, int hash, out long value) => Get(s_longs, zid, hash, out value);
    public static bool GetString(ZDOID zid, int hash, out string value) => Get(s_strings, zid, hash, out value);
    public static bool GetByteArray(ZDOID zid, int hash, out byte[] value) => Get(s_byteArrays, zid, hash, out value);

    public static bool Set(ZDOID zid, int hash, float value) => Set(s_floats, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, Vector3 value) => Set(s_vec3, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, Quaternion value) => Set(s_quats, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, int value) => Set(s_ints, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, long value) => Set(s_longs, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, string value) => Set(s_strings, zid, hash, value);
    public static bool Set(ZDOID zid, int hash, byte[] value) => Set(s_byteArrays, zid, hash, value);

    public static bool RemoveFloat(ZDOID zid, int hash) => Remove(s_floats, zid, hash);
    public static bool RemoveVec3(ZDOID zid, int hash) => Remove(s_vec3, zid, hash);
    public static bool RemoveQuaternion(ZDOID zid, int hash) => Remove(s_quats, zid, hash);
    public static bool RemoveInt(ZDOID zid, int hash) => Remove(s_ints, zid, hash);
    public static bool RemoveLong(ZDOID zid, int hash) => Remove(s_longs, zid, hash);
    public static bool RemoveString(ZDOID zid, int hash) => Remove(s_strings, zid, hash);
    public static bool RemoveByteArray(ZDOID zid, int hash) => Remove(s_byteArrays, zid, hash);

    public static List<KeyValuePair<int, float>> GetFloats(ZDOID zid) => List(s_floats, zid);
    public static List<KeyValuePair<int, Vector3>> GetVec3s(ZDOID zid) => List(s_vec3, zid);
    public static List<KeyValuePair<int, Quaternion>> GetQuaternions(ZDOID zid) => List(s_quats, zid);
    public static List<KeyValuePair<int, int>> GetInts(ZDOID zid) => List(s_ints, zid);
    public static List<KeyValuePair<int, long>> GetLongs(ZDOID zid) => List(s_longs, zid);
    public static List<KeyValuePair<int, string>> GetStrings(ZDOID zid) => List(s_strings, zid);
    public static List<KeyValuePair<int, byte[]>> GetByteArrays(ZDOID zid) => List(s_byteArrays, zid);

    // The copies a world save writes (taken by PrepareSave).
    public static List<KeyValuePair<int, float>> GetSaveFloats(ZDOID zid) => List(s_saveFloats, zid);
    public static List<KeyValuePair<int, Vector3>> GetSaveVec3s(ZDOID zid) => List(s_saveVec3s, zid);
    public static List<KeyValuePair<int, Quaternion>> GetSaveQuaternions(ZDOID zid) => List(s_saveQuats, zid);
    public static List<KeyValuePair<int, int>> GetSaveInts(ZDOID zid) => List(s_saveInts, zid);
    public static List<KeyValuePair<int, long>> GetSaveLongs(ZDOID zid) => List(s_saveLongs, zid);
    public static List<KeyValuePair<int, string>> GetSaveStrings(ZDOID zid) => List(s_saveStrings, zid);
    public static List<KeyValuePair<int, byte[]>> GetSaveByteArrays(ZDOID zid) => List(s_saveByteArrays, zid);

    private static List<KeyValuePair<int, T>> List<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID zid)
        => table.TryGetValue(zid, out var d) ? new List<KeyValuePair<int, T>>(d) : new List<KeyValuePair<int, T>>();

    /// <summary>Drops every value and the connection of an object.</summary>
    public static void Release(ZDOID zid)
    {
        s_floats.Remove(zid); s_vec3.Remove(zid); s_quats.Remove(zid); s_ints.Remove(zid);
        s_longs.Remove(zid); s_strings.Remove(zid); s_byteArrays.Remove(zid); s_connections.Remove(zid);
    }

    /// <summary>Copies the values of one object to another id (used by ZDO.Clone).</summary>
    public static void CopyAll(ZDOID from, ZDOID to)
    {
        Copy(s_floats, from, to); Copy(s_vec3, from, to); Copy(s_quats, from, to); Copy(s_ints, from, to);
        Copy(s_longs, from, to); Copy(s_strings, from, to); Copy(s_byteArrays, from, to);
        if (s_connections.TryGetValue(from, out var c)) s_connections[to] = new ZDOConnection(c.m_type, c.m_target);
    }

    private static void Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID from, ZDOID to)
    {
        if (table.TryGetValue(from, out var d)) table[to] = (BinarySearchDictionary<int, T>)d.Clone();
        else table.Remove(to);
    }

    public static ZDOConnection GetConnection(ZDOID zid) => s_connections.TryGetValue(zid, out var c) ? c : null;

    public static ZDOID GetConnectionZDOID(ZDOID zid, ConnectionType type)
    {
        if (s_connections.TryGetValue(zid, out var c) && c.m_type == type) return c.m_target;
        return ZDOID.None;
    }

    public static ConnectionType GetConnectionType(ZDOID zid)
        => s_connections.TryGetValue(zid, out var c) ? c.m_type : ConnectionType.None;

    public static void SetConnection(ZDOID zid, ConnectionType type, ZDOID target)
    {
        if (type == ConnectionType.None || target == ZDOID.None) s_connections.Remove(zid);
        else s_connections[zid] = new ZDOConnection(type, target);
    }

    /// <summary>Turns the live connections into hash pairs (source and target share a fresh hash), as saves store them.</summary>
    public static void RegenerateConnectionHashData()
    {
        s_connectionsHashData.Clear();
        foreach (var kv in s_connections)
        {
            if (kv.Value == null || kv.Value.m_type == ConnectionType.None || kv.Value.m_target == ZDOID.None) continue;
            int hash = ++s_uniqueHashes;
            s_connectionsHashData[kv.Key] = new ZDOConnectionHashData(kv.Value.m_type, hash);
            s_connectionsHashData[kv.Value.m_target] = new ZDOConnectionHashData(kv.Value.m_type | ConnectionType.Target, hash);
        }
    }

    /// <summary>Takes the copies a save writes.</summary>
    public static void PrepareSave()
    {
        s_saveFloats = CloneTable(s_floats); s_saveVec3s = CloneTable(s_vec3); s_saveQuats = CloneTable(s_quats);
        s_saveInts = CloneTable(s_ints); s_saveLongs = CloneTable(s_longs); s_saveStrings = CloneTable(s_strings);
        s_saveByteArrays = CloneTable(s_byteArrays);
        RegenerateConnectionHashData();
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>(s_connectionsHashData);
        s_saveLinks = new Dictionary<ZDOID, ZDOConnection>();
        foreach (var kv in s_connections) s_saveLinks[kv.Key] = new ZDOConnection(kv.Value.m_type, kv.Value.m_target);
    }

    public static void ClearSave()
    {
        s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
        s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
        s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
        s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
        s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
        s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
        s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
        s_saveConnections = new Dictionary<ZDOID, ZDOConnectionHashData>();
    }

    private static Dictionary<ZDOID, BinarySearchDictionary<int, T>> CloneTable<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table)
    {
        var r = new Dictionary<ZDOID, BinarySearchDictionary<int, T>>(table.Count);
        foreach (var kv in table) r[kv.Key] = (BinarySearchDictionary<int, T>)kv.Value.Clone();
        return r;
    }
}

/// <summary>Fast enum-to-text helpers the game generates for its enums.</summary>
public static class ZDOExtraDataEnumExtensions
{
    public static string ToStringFast(this ZDOExtraData.ConnectionType value) => value.ToString();
}
