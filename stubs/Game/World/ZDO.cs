// Stand-in for Valheim's ZDO (the game's networked object record); not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds a networked object record. Identity, pose, prefab, owner and flags live in fields, while
/// typed values live in ZDOExtraData's shared stores keyed by m_uid, so a Clone sees the same
/// values as its source. Setters return early when the value is unchanged and otherwise advance
/// DataRevision; Set with a byte array always advances it. SetOwner advances OwnerRevision instead.
/// The Internal setters and every Remove method change data without advancing any revision.
/// SetPosition reports a sector change to ZDOMan only for a valid record that is not a save clone.
/// Serialize writes the flags, type, prefab and rotation, then, for each of the seven value stores,
/// a count followed by key and value pairs. Deserialize reads the same order and replaces this id's
/// entries in each store. Position and owner are not part of the package.
/// </summary>
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain,
    }

    public ZDOID m_uid = ZDOID.None;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    int m_prefab;
    long m_owner;
    bool m_valid;

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public bool SaveClone { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_valid = true;
    }

    /// <summary>A detached copy for the save snapshot; its values stay in ZDOExtraData's save stores.</summary>
    public ZDO Clone()
    {
        ZDO clone = (ZDO)MemberwiseClone();
        clone.SaveClone = true;
        return clone;
    }

    public bool IsValid() => m_valid;

    /// <summary>Marks the record as gone (destroyed or shut down).</summary>
    public void Reset() => m_valid = false;

    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        Vector2s oldSector = GetSector();
        m_position = pos;
        Vector2s newSector = GetSector();
        if (oldSector != newSector && m_valid && !SaveClone) ZDOMan.instance?.ZDOSectorChanged(this, oldSector, newSector);
        if (m_valid && !SaveClone) IncreaseDataRevision();
    }

    /// <summary>Sets the position without counting it as a change (used when loading and receiving).</summary>
    public void InternalSetPosition(Vector3 pos) => m_position = pos;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot)) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public void InternalSetRotation(Quaternion rot) => m_rotation = rot;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public void InternalSetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;

    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseDataRevision()
    {
        DataRevision++;
    }

    // ---- typed values (kept in ZDOExtraData by id) ----

    public void Set(int hash, float value)
    {
        if (ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out float old) && old == value) return;
        ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, Vector3 value)
    {
        if (ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 old) && old.Equals(value)) return;
        ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, int value)
    {
        if (ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int old) && old == value) return;
        ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);

    public void Set(int hash, long value)
    {
        if (ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out long old) && old == value) return;
        ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value);
        IncreaseDataRevision();
    }

    public void Set(int hash, byte[] bytes)
    {
        ZDOExtraData.Set(ZDOExtraData.s_byteArrays, m_uid, hash, bytes);
        IncreaseDataRevision();
    }

    public float GetFloat(int hash, float defaultValue = 0f) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out float value) ? value : defaultValue;

    public Vector3 GetVec3(int hash, Vector3 defaultValue) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 value) ? value : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int value) ? value : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int value) ? value != 0 : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out long value) ? value : defaultValue;

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) =>
        ZDOExtraData.TryGet(ZDOExtraData.s_byteArrays, m_uid, hash, out byte[] value) ? value : defaultValue;

    // ---- removal (does not advance the revision by itself) ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveFloat(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_floats, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveVec3(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_vec3, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveQuaternion(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_quats, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveInt(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveBool(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveLong(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_longs, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveString(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_strings, m_uid, hash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveByteArray(int hash) => ZDOExtraData.Remove(ZDOExtraData.s_byteArrays, m_uid, hash);

    /// <summary>Removes the key from every value type; true when anything was removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Remove(int hash)
    {
        bool removed = ZDOExtraData.Remove(ZDOExtraData.s_floats, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_vec3, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_quats, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_ints, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_longs, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_strings, m_uid, hash);
        removed |= ZDOExtraData.Remove(ZDOExtraData.s_byteArrays, m_uid, hash);
        return removed;
    }

    // ---- network form ----

    /// <summary>Writes the flags, pose, prefab and every live value.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        WriteValues(pkg, ZDOExtraData.s_floats, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_vec3, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_quats, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_ints, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_longs, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_strings, (p, v) => p.Write(v));
        WriteValues(pkg, ZDOExtraData.s_byteArrays, (p, v) => p.Write(v));
    }

    void WriteValues<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, System.Action<ZPackage, T> write)
    {
        if (!store.TryGetValue(m_uid, out BinarySearchDictionary<int, T> values) || values == null)
        {
            pkg.Write(0);
            return;
        }
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> entry in values)
        {
            pkg.Write(entry.Key);
            write(pkg, entry.Value);
        }
    }

    /// <summary>Replaces the flags, rotation, prefab and every live value with the package's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        ReadValues(pkg, ZDOExtraData.s_floats, p => p.ReadSingle());
        ReadValues(pkg, ZDOExtraData.s_vec3, p => p.ReadVector3());
        ReadValues(pkg, ZDOExtraData.s_quats, p => p.ReadQuaternion());
        ReadValues(pkg, ZDOExtraData.s_ints, p => p.ReadInt());
        ReadValues(pkg, ZDOExtraData.s_longs, p => p.ReadLong());
        ReadValues(pkg, ZDOExtraData.s_strings, p => p.ReadString());
        ReadValues(pkg, ZDOExtraData.s_byteArrays, p => p.ReadByteArray());
    }

    void ReadValues<T>(ZPackage pkg, Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, System.Func<ZPackage, T> read)
    {
        store.Remove(m_uid);
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            int key = pkg.ReadInt();
            ZDOExtraData.Set(store, m_uid, key, read(pkg));
        }
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}
