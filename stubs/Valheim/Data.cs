/*
 * Stand-in for the game's object data: ZDOID, ZDO (typed values by key hash, bools kept in the int
 * table, position, rotation, prefab and owner), ZDOMan (the world's ZDOs, creation, destruction
 * through HandleDestroyedZDO), ZDOExtraData's index of ZDOs by key, ZDOVars, ZPackage (real binary
 * reads and writes) and the stable string hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A string hash that stays the same across runs (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // Hashes here use FNV-1a and differ from those of the game's own GetStableHashCode, so key
        // and prefab hashes made in this stub do not match the game's values.
        uint hash = 2166136261;
        foreach (char c in text) { hash ^= c; hash *= 16777619; }
        return unchecked((int)hash);
    }
}

public static class ZDOVars
{
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    internal long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    public bool Persistent { get; set; }
    public ObjectType Type { get; private set; }
    public bool Distant { get; private set; }
    internal readonly Dictionary<ZDOExtraData.Type, Dictionary<int, object>> m_values = new Dictionary<ZDOExtraData.Type, Dictionary<int, object>>();

    private void Put(ZDOExtraData.Type type, int hash, object value)
    {
        if (!m_values.TryGetValue(type, out Dictionary<int, object> table)) m_values[type] = table = new Dictionary<int, object>();
        table[hash] = value;
    }

    private T Get<T>(ZDOExtraData.Type type, int hash, T fallback) =>
        m_values.TryGetValue(type, out Dictionary<int, object> table) && table.TryGetValue(hash, out object value) ? (T)value : fallback;

    public void Set(int hash, float value) => Put(ZDOExtraData.Type.Float, hash, value);
    public void Set(int hash, Vector3 value) => Put(ZDOExtraData.Type.Vec3, hash, value);
    public void Set(int hash, Quaternion value) => Put(ZDOExtraData.Type.Quat, hash, value);
    public void Set(int hash, int value) => Put(ZDOExtraData.Type.Int, hash, value);
    public void Set(int hash, bool value) => Put(ZDOExtraData.Type.Int, hash, value ? 1 : 0);
    public void Set(int hash, long value) => Put(ZDOExtraData.Type.Long, hash, value);
    public void Set(int hash, string value) => Put(ZDOExtraData.Type.String, hash, value);
    public void Set(int hash, byte[] value) => Put(ZDOExtraData.Type.ByteArray, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(ZDOExtraData.Type.Vec3, hash, fallback);
    public bool GetVec3(int hash, out Vector3 value)
    {
        value = GetVec3(hash, Vector3.zero);
        return m_values.TryGetValue(ZDOExtraData.Type.Vec3, out Dictionary<int, object> table) && table.ContainsKey(hash);
    }
    public int GetInt(int hash, int fallback = 0) => Get(ZDOExtraData.Type.Int, hash, fallback);
    public int GetInt(string name, int fallback = 0) => GetInt(name.GetStableHashCode(), fallback);
    public bool GetBool(int hash, bool fallback = false) => GetInt(hash, fallback ? 1 : 0) != 0;
    public bool GetBool(string name, bool fallback = false) => GetBool(name.GetStableHashCode(), fallback);
    public string GetString(int hash, string fallback = "") => Get(ZDOExtraData.Type.String, hash, fallback);
    public string GetString(string name, string fallback = "") => GetString(name.GetStableHashCode(), fallback);
    public byte[] GetByteArray(int hash) => Get<byte[]>(ZDOExtraData.Type.ByteArray, hash, null);

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;

    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) => m_owner = owner;
}

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    /// <summary>Every ZDO of the world that holds a value of this type under this key.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() : ZDOMan.instance.m_objects.Values
            .Where(zdo => zdo.m_values.TryGetValue(type, out Dictionary<int, object> table) && table.ContainsKey(hash))
            .Select(zdo => zdo.m_uid).ToList();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    internal readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_owner = m_sessionID };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefab);
        m_objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Only the owner may destroy a ZDO; the world then forgets it and its object.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        // In this stub the ZDO and its object are removed at once. The game instead queues the ID
        // and removes it later, when it sends the list of destroyed ZDOs.
        if (zdo.IsOwner()) HandleDestroyedZDO(zdo.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objects.Remove(uid)) return;
        GameObject instance = ZNetScene.instance?.FindInstance(uid);
        if (instance) UnityEngine.Object.Destroy(instance);
    }

    /// <summary>Adds the ZDOs of that prefab to the list; true when the whole world has been searched.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        // In this stub one call searches every ZDO and returns true. The game searches only part
        // of the world's sectors per call, advancing the index, and returns false until it has
        // covered them all.
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objects.Values.Where(zdo => zdo.GetPrefab() == hash));
        index++;
        return true;
    }

    internal IEnumerable<ZDO> All() => m_objects.Values.ToArray();
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(Vector3 value) { m_writer.Write(value.x); m_writer.Write(value.y); m_writer.Write(value.z); }
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int position) => m_stream.Position = position;
}
