// Stand-in for Valheim's ZDOExtraData (the typed values of every ZDO, kept by id, plus the save snapshot); not the game's code.
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    // Live values, by ZDO id and then by key hash.
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, ZDOID>> s_connections = new Dictionary<ZDOID, BinarySearchDictionary<int, ZDOID>>();
    public static Dictionary<ZDOID, long> s_timeCreated = new Dictionary<ZDOID, long>();

    // The snapshot taken by ZDOMan.PrepareSave: separate dictionaries, written by the save thread.
    public static Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_saveFloats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_saveVec3s = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_saveQuats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_saveInts = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_saveLongs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_saveStrings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_saveByteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static Dictionary<ZDOID, BinarySearchDictionary<int, ZDOID>> s_saveConnections = new Dictionary<ZDOID, BinarySearchDictionary<int, ZDOID>>();

    public static void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, T value)
    {
        if (!store.TryGetValue(id, out BinarySearchDictionary<int, T> values))
        {
            values = new BinarySearchDictionary<int, T>();
            store.Add(id, values);
        }
        values[hash] = value;
    }

    public static bool TryGet<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, out T value)
    {
        if (store.TryGetValue(id, out BinarySearchDictionary<int, T> values) && values != null)
            return values.TryGetValue(hash, out value);
        value = default(T);
        return false;
    }

    public static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash)
    {
        if (!store.TryGetValue(id, out BinarySearchDictionary<int, T> values) || values == null || !values.Remove(hash))
            return false;
        if (values.Count == 0) store.Remove(id);
        return true;
    }

    public static bool GetByteArray(ZDOID id, int hash, out byte[] value) => TryGet(s_byteArrays, id, hash, out value);

    public static long GetTimeCreated(ZDOID id) => s_timeCreated.TryGetValue(id, out long ticks) ? ticks : 0L;

    public static void SetTimeCreated(ZDOID id, long ticks) => s_timeCreated[id] = ticks;

    /// <summary>Drops every live value of a ZDO.</summary>
    public static void Release(ZDOID id)
    {
        s_floats.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
        s_connections.Remove(id);
        s_timeCreated.Remove(id);
    }

    /// <summary>Copies the live values of the given ZDOs into fresh save dictionaries.</summary>
    public static void PrepareSave(IEnumerable<ZDOID> ids)
    {
        ClearSave();
        foreach (ZDOID id in ids)
        {
            CopyTo(s_floats, s_saveFloats, id);
            CopyTo(s_vec3, s_saveVec3s, id);
            CopyTo(s_quats, s_saveQuats, id);
            CopyTo(s_ints, s_saveInts, id);
            CopyTo(s_longs, s_saveLongs, id);
            CopyTo(s_strings, s_saveStrings, id);
            CopyTo(s_byteArrays, s_saveByteArrays, id);
            CopyTo(s_connections, s_saveConnections, id);
        }
    }

    static void CopyTo<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> live,
        Dictionary<ZDOID, BinarySearchDictionary<int, T>> save, ZDOID id)
    {
        if (!live.TryGetValue(id, out BinarySearchDictionary<int, T> values) || values == null) return;
        BinarySearchDictionary<int, T> copy = new BinarySearchDictionary<int, T>();
        foreach (KeyValuePair<int, T> entry in values) copy.Add(entry.Key, entry.Value);
        save[id] = copy;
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
        s_saveConnections = new Dictionary<ZDOID, BinarySearchDictionary<int, ZDOID>>();
    }

    /// <summary>Reads the save snapshot of one ZDO; a list is null when the ZDO has no value of that type.</summary>
    public static void GetSaveData(ZDOID zid,
        out List<KeyValuePair<int, float>> floats,
        out List<KeyValuePair<int, Vector3>> vecs,
        out List<KeyValuePair<int, Quaternion>> quats,
        out List<KeyValuePair<int, int>> ints,
        out List<KeyValuePair<int, long>> longs,
        out List<KeyValuePair<int, string>> strings,
        out List<KeyValuePair<int, byte[]>> byteArrays,
        out List<KeyValuePair<int, ZDOID>> connections)
    {
        floats = ToList(s_saveFloats, zid);
        vecs = ToList(s_saveVec3s, zid);
        quats = ToList(s_saveQuats, zid);
        ints = ToList(s_saveInts, zid);
        longs = ToList(s_saveLongs, zid);
        strings = ToList(s_saveStrings, zid);
        byteArrays = ToList(s_saveByteArrays, zid);
        connections = ToList(s_saveConnections, zid);
    }

    static List<KeyValuePair<int, T>> ToList<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id)
    {
        if (!store.TryGetValue(id, out BinarySearchDictionary<int, T> values) || values == null) return null;
        return new List<KeyValuePair<int, T>>(values);
    }

    /// <summary>Forgets every value, live and saved (a new session starts empty).</summary>
    public static void Reset()
    {
        s_floats.Clear();
        s_vec3.Clear();
        s_quats.Clear();
        s_ints.Clear();
        s_longs.Clear();
        s_strings.Clear();
        s_byteArrays.Clear();
        s_connections.Clear();
        s_timeCreated.Clear();
        ClearSave();
    }
}
