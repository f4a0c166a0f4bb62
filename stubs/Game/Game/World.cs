/*
 * Stand-in for the game's world: Container (a networked chest whose inventory is kept on its ZDO;
 * the owner fills a new chest once from its default items, and an open asks the owner, whose
 * answer shows the inventory), ZoneSystem (64-unit zones, the location list, the placed location
 * instances per zone, global keys, and SpawnLocation, which builds a location and runs its dungeon
 * generators) and LocationProxy (the networked marker naming the location placed at its spot).
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    /// <summary>Prefab names of the items a new chest is filled with, one item each.</summary>
    public List<string> m_defaultItems = new List<string>();
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespons", RPC_OpenResponse);
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        Load();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (string name in m_defaultItems)
        {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
        }
        Save();
    }

    /// <summary>Writes the inventory to the ZDO and remembers the revision that holds it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory back when the ZDO moved past the revision last seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items != null) m_inventory.Load(new ZPackage(items));
        return true;
    }

    /// <summary>A player opens the chest: the request goes to the owner, which answers.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestOpen", ZNet.GetUID());
        return true;
    }

    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC("OpenRespons", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null && InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public int Hash => (string.IsNullOrEmpty(m_prefabName) ? m_prefab.Name : m_prefabName).GetStableHashCode();
    }

    public enum SpawnMode { Full, Client, Ghost }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));

    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>
    /// Zone generation placing a location (host driver): registers it in its zone, spawns it in
    /// full with a proxy, then marks it placed.
    /// </summary>
    public GameObject PlaceLocation(ZoneLocation location, Vector3 pos, Quaternion rot)
    {
        if (!m_locations.Contains(location)) m_locations.Add(location);
        Vector2i zone = GetZone(pos);
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos };
        GameObject spawned = SpawnLocation(location, location.Hash ^ (zone.x * 4096 + zone.y), pos, rot, SpawnMode.Full, null, true);
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos, m_placed = true };
        return spawned;
    }

    /// <summary>
    /// Builds a location from its prefab and runs each dungeon generator inside it. Ghost spawns
    /// get no networked objects and are handed back in spawnedGhostObjects; a full spawn with
    /// spawnProxy also leaves a LocationProxy (when the scene has that prefab) naming the location.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool spawnProxy)
    {
        if (location.m_prefab.Load() != SoftReferenceableAssets.LoadResult.Success) return null;
        ZNetView.m_forceDisableInit = mode == SpawnMode.Ghost;
        try
        {
            GameObject spawned = Instantiate(location.m_prefab.Asset, pos, rot);
            foreach (DungeonGenerator generator in spawned.GetComponentsInChildren<DungeonGenerator>()) generator.Generate(mode);
            if (mode == SpawnMode.Ghost) spawnedGhostObjects?.Add(spawned);
            GameObject proxy = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("LocationProxy");
            if (mode == SpawnMode.Full && spawnProxy && proxy != null)
                Instantiate(proxy, pos, rot).GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_location, location.Hash);
            return spawned;
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
            location.m_prefab.Release();
        }
    }
}

/// <summary>A networked marker whose ZDO names (s_location, a location hash) the location placed at it.</summary>
public class LocationProxy : MonoBehaviour
{
}
