/*
 * Stand-in for the game's networked object store: ZDOs (one per networked object: id, prefab hash,
 * position and 64-unit sector, owner with an owner revision, named values with a data revision),
 * the ZDOMan that creates, finds, sends and receives them, the zone vectors, the stable string hash
 * that keys prefabs and values, and the ZDOVars value keys.
 * A session's ZDO ids are its session id (UserID) and a counter. A new ZDO starts at owner
 * revision 0 and data revision 0; SetOwner adds one to OwnerRevision when the owner changes and
 * every Set that changes a value adds one to DataRevision (position, rotation and prefab do not).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None => default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => FormattableString.Invariant($"{UserID}:{ID}");
}

public class ZDO
{
    private static readonly Type[] s_valueTypes = { typeof(int), typeof(long), typeof(float), typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte[]) };
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;

    public ZDOID m_uid;
    public bool Persistent { get; set; }
    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_owner = owner;
        SetPosition(position);
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public Vector2s GetSector() => m_sector;

    public void SetPosition(Vector3 position)
    {
        m_position = position;
        m_sector = new Vector2i((int)Math.Floor((position.x + 32f) / 64f), (int)Math.Floor((position.z + 32f) / 64f));
    }

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public void Set(string name, int value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(string name, long value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(string name, float value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(string name, string value) => SetValue(name.GetStableHashCode(), value ?? "");
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(string name, Vector3 value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => SetValue(hash, value);
    public void Set(string name, Quaternion value) => SetValue(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => SetValue(hash, value);
    public void Set(string name, byte[] value) => SetValue(name.GetStableHashCode(), (byte[])value.Clone());
    public void Set(int hash, byte[] value) => SetValue(hash, (byte[])value.Clone());

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name, defaultValue ? 1 : 0) != 0;
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    private void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object old) && (old is byte[] a && value is byte[] b ? a.AsSpan().SequenceEqual(b) : Equals(old, value))) return;
        m_values[hash] = value;
        DataRevision++;
    }

    /// <summary>Writes everything but the id: owner, revisions, persistence, prefab, placement, values.</summary>
    public void Serialize(ZPackage package)
    {
        package.Write(m_owner);
        package.Write((int)OwnerRevision);
        package.Write(DataRevision);
        package.Write(Persistent);
        package.Write(m_prefab);
        package.Write(m_position);
        package.Write(m_rotation);
        package.Write(m_values.Count);
        foreach (var pair in m_values)
        {
            package.Write(pair.Key);
            package.Write((byte)Array.IndexOf(s_valueTypes, pair.Value.GetType()));
            package.WriteObject(pair.Value);
        }
    }

    /// <summary>Replaces this ZDO's state with what Serialize wrote (revisions included).</summary>
    public void Deserialize(ZPackage package)
    {
        m_owner = package.ReadLong();
        OwnerRevision = (ushort)package.ReadInt();
        DataRevision = package.ReadUInt();
        Persistent = package.ReadBool();
        m_prefab = package.ReadInt();
        SetPosition(package.ReadVector3());
        m_rotation = package.ReadQuaternion();
        m_values.Clear();
        for (int count = package.ReadInt(); count > 0; count--)
        {
            int hash = package.ReadInt();
            m_values[hash] = package.ReadObject(s_valueTypes[package.ReadByte()]);
        }
    }
}

public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }
}

/// <summary>
/// The session's ZDO store. ForceSendZDO sends a ZDO to a peer as "ZDOData" (id, then
/// ZDO.Serialize); a "ZDOData" arriving from a peer replaces the local copy (or adds it), keeping
/// the local ZDO object, as the sender owns the data.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextUid), position, prefabHash, m_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    public void ForceSendZDO(long peerId, ZDOID id)
    {
        ZNetPeer peer = ZNet.instance?.GetPeer(peerId);
        ZDO zdo = GetZDO(id);
        if (peer == null || zdo == null) return;
        var package = new ZPackage();
        package.Write(id);
        zdo.Serialize(package);
        peer.m_rpc.Invoke("ZDOData", package);
    }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("ZDOData", (rpc, package) => RPC_ZDOData(package));

    private void RPC_ZDOData(ZPackage package)
    {
        ZDOID id = package.ReadZDOID();
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) m_objectsByID.Add(id, zdo = new ZDO(id, Vector3.zero, 0, 0));
        zdo.Deserialize(package);
    }

    /// <summary>
    /// ZDOs whose sector is within area.m_area sectors (on both axes) of sector; with
    /// m_includeDistant, those further out but within m_distantArea go to distantSectorObjects.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s at = zdo.GetSector();
            int distance = Math.Max(Math.Abs(at.x - sector.x), Math.Abs(at.y - sector.y));
            if (distance <= area.m_area) sectorObjects.Add(zdo);
            else if (area.m_includeDistant && distance <= area.m_distantArea) distantSectorObjects.Add(zdo);
        }
    }
}

/// <summary>An integer pair; equality is the struct's field-by-field value equality.</summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => $"({x}, {y})";
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(short x, short y) { this.x = x; this.y = y; }
    public static implicit operator Vector2s(Vector2i v) => new Vector2s((short)v.x, (short)v.y);
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override string ToString() => $"({x}, {y})";
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run and process (32-bit FNV-1a over the chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own stable string hash is a different function, not FNV-1a, so this stub
            // gives different numbers for the same string. That carries through to every prefab
            // hash and every ZDOVars key built from it. Only strings hashed by this stub match one
            // another, and a hash number taken from the game will not match one computed here.
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

/// <summary>The value keys of ZDOs, as stable hashes of their names.</summary>
public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_rooms = "rooms".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
}
