/*
 * Stand-in for the game's dungeons: DungeonGenerator (places its rooms one after another, each
 * joined at the exit connection of the room before, then saves the placed rooms on its ZDO),
 * DungeonDB (the room catalogue by prefab-name hash), Room (a room's box size), RoomConnection
 * (a doorway in a room), and SoftReference (an asset that must be loaded before it is used).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DungeonGenerator : MonoBehaviour
{
    /// <summary>Prefab names of the rooms to place, in order.</summary>
    public List<string> m_rooms = new List<string>();
    private ZNetView m_nview;
    private List<(Room Room, int Hash)> m_placedRooms;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// The first room sits at the generator; each next one stands in front of the previous room's
    /// first RoomConnection, at half its own depth, facing as that connection does. Placing stops
    /// at a room without a connection. The owner saves the rooms under s_roomData.
    /// </summary>
    public void Generate(ZoneSystem.SpawnMode mode)
    {
        m_placedRooms = new List<(Room, int)>();
        Vector3 pos = transform.position;
        Quaternion rot = transform.rotation;
        RoomConnection from = null;
        foreach (string name in m_rooms)
        {
            DungeonDB.RoomData room = DungeonDB.instance.GetRoom(name.GetStableHashCode());
            if (room == null || room.m_prefab.Load() != SoftReferenceableAssets.LoadResult.Success) continue;
            if (from != null)
            {
                rot = from.transform.rotation;
                pos = from.transform.position + rot * Vector3.forward * (room.RoomInPrefab.m_size.z * 0.5f);
            }
            PlaceRoom(room, pos, rot, from, mode);
            room.m_prefab.Release();
            from = m_placedRooms[m_placedRooms.Count - 1].Room.GetComponentInChildren<RoomConnection>();
            if (from == null) break;
        }
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_roomData, SaveRooms());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceRoom(DungeonDB.RoomData room, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        GameObject placed = Instantiate(room.m_prefab.Asset, pos, rot, transform);
        m_placedRooms.Add((placed.GetComponent<Room>(), room.Hash));
    }

    /// <summary>Room count, then per room: prefab-name hash, position x,y,z, Euler angles x,y,z.</summary>
    private byte[] SaveRooms()
    {
        var pkg = new ZPackage();
        pkg.Write(m_placedRooms.Count);
        foreach (var (room, hash) in m_placedRooms)
        {
            Vector3 pos = room.transform.position, euler = EulerAngles(room.transform.rotation);
            pkg.Write(hash);
            foreach (float value in new[] { pos.x, pos.y, pos.z, euler.x, euler.y, euler.z }) pkg.Write(value);
        }
        return pkg.GetArray();
    }

    /// <summary>The degrees that Quaternion.Euler turns back into q (z, then x, then y).</summary>
    private static Vector3 EulerAngles(Quaternion q)
    {
        const float deg = 180f / MathF.PI;
        float x = MathF.Asin(Math.Clamp(2f * (q.w * q.x - q.y * q.z), -1f, 1f));
        float y = MathF.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y));
        float z = MathF.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z));
        return new Vector3(x * deg, y * deg, z * deg);
    }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    private readonly Dictionary<int, RoomData> m_rooms = new Dictionary<int, RoomData>();

    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
        /// <summary>The Room of the prefab while it is loaded.</summary>
        public Room RoomInPrefab => m_prefab.Asset == null ? null : m_prefab.Asset.GetComponent<Room>();
        public int Hash => m_prefab.Name.GetStableHashCode();
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public RoomData GetRoom(int hash) => m_rooms.TryGetValue(hash, out RoomData room) ? room : null;

    /// <summary>Registers a room prefab (host driver), as the game's room list does when it loads.</summary>
    public void AddRoom(GameObject roomPrefab)
    {
        var room = new RoomData { m_prefab = new SoftReference<GameObject>(roomPrefab) };
        m_rooms[room.Hash] = room;
    }
}

public class Room : MonoBehaviour
{
    /// <summary>The room's box, centred on the room.</summary>
    public Vector3Int m_size;
}

public class RoomConnection : MonoBehaviour
{
}

/// <summary>An asset reference: Asset is there only between Load and the matching Release.</summary>
public class SoftReference<T> where T : UnityEngine.Object
{
    private readonly T m_asset;
    private int m_loads;

    public SoftReference(T asset) => m_asset = asset;

    public string Name => m_asset == null ? null : m_asset.name;
    public T Asset => m_loads > 0 ? m_asset : null;

    public SoftReferenceableAssets.LoadResult Load()
    {
        if (m_asset == null) return SoftReferenceableAssets.LoadResult.Failure;
        m_loads++;
        return SoftReferenceableAssets.LoadResult.Success;
    }

    public void Release() => m_loads = Math.Max(0, m_loads - 1);
}

public static class SoftReferenceableAssets
{
    public enum LoadResult { Success, Failure }
}
