/*
 * Stand-in for the game's items: ItemDrop (an item lying in the world as a networked object, with
 * its item data and shared item definition; DropItem spawns one) and Inventory (a grid of item
 * stacks that stacks, fills free slots, counts and removes by prefab name, and saves to and loads
 * from a ZPackage by prefab name).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;
    private float m_nextSlowUpdate;
    private bool m_playerDrop;

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        /// <summary>A copy of this stack; the shared definition stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
            => m_shared.m_description + "\n$item_quality: " + m_quality + "\n$item_stack: " + (stackOverride < 0 ? m_stack : stackOverride) + "/" + m_shared.m_maxStackSize;
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public string m_description = "";
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
    }

    private void Update()
    {
        if (Time.time < m_nextSlowUpdate) return;
        m_nextSlowUpdate = Time.time + 1f;
        SlowUpdate();
    }

    /// <summary>The game's periodic upkeep: the owner keeps the ZDO at the drop's position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SlowUpdate()
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().SetPosition(transform.position);
    }

    /// <summary>Called on a drop a player has just put down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDrop()
    {
        m_playerDrop = true;
    }

    /// <summary>Spawns item's drop prefab (a new networked object this session owns) holding amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public class Inventory
{
    private readonly string m_name;
    private readonly Sprite m_bkg;
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    private static string PrefabName(ItemDrop.ItemData item) => item.m_dropPrefab == null ? null : item.m_dropPrefab.name;

    private void Changed() => m_onChanged?.Invoke();

    /// <summary>Tops up stacks of the same item and quality, then puts the rest in the first empty slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stacks = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize).ToList();
        Vector2i? slot = FindEmptySlot();
        if (slot == null && stacks.Sum(i => i.m_shared.m_maxStackSize - i.m_stack) < item.m_stack) return false;
        foreach (ItemDrop.ItemData stack in stacks)
        {
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = slot.Value;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool HaveEmptySlot() => GetEmptySlots() > 0;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int CountItems(string prefabName) => m_inventory.Where(i => PrefabName(i) == prefabName).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes amount items of a prefab from its stacks; false (nothing taken) when short.</summary>
    public bool RemoveItem(string prefabName, int amount)
    {
        if (CountItems(prefabName) < amount) return false;
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => PrefabName(i) == prefabName).ToList())
        {
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(PrefabName(item) ?? "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    /// <summary>Replaces the contents with the saved items; prefabs the scene lacks are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), x = pkg.ReadInt(), y = pkg.ReadInt();
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
        }
    }
}
