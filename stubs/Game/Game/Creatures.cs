/*
 * Stand-in for the game's creatures: Character (level, tamed and health on its ZDO; death on the
 * owner drops its loot, runs its death spawns and destroys it), Humanoid and Player (inventory,
 * hover target, known recipes), effect lists and sound effects, CharacterDrop (rolls the drop
 * list), SpawnOnDeath and SpawnAbility (spawn creatures), Procreation (tamed creatures breed) and
 * Growup (a child is replaced by its adult prefab).
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public bool m_boss;
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>The game's death: drops, death spawns, then the creature leaves the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        SpawnOnDeath spawn = GetComponent<SpawnOnDeath>();
        if (spawn != null) spawn.Spawn();
        ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>Only the owner applies damage; health reaching zero kills the creature.</summary>
    public void Damage(float damage)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - damage);
        if (GetHealth() <= 0f) OnDeath();
    }

    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
    public void SetLevel(int level) => m_nview.GetZDO().Set(ZDOVars.s_level, level);
}

public class Humanoid : Character
{
    public EffectList m_dropEffects = new EffectList();
    public Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>A drop from the inventory: the amount leaves it and lands in front as a drop.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (amount <= 0 || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) inventory.RemoveItem(item);
        ItemDrop.DropItem(item, amount, transform.position + transform.rotation * Vector3.forward + Vector3.up, transform.rotation).OnPlayerDrop();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public GameObject m_hovering;
    private HashSet<string> m_knownRecipes;

    protected override void Awake()
    {
        base.Awake();
        m_knownRecipes = new HashSet<string>();
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Learns a recipe (known by name); a new one is announced on the message hud.</summary>
    public void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.name) && MessageHud.instance != null)
            MessageHud.instance.QueueUnlockMsg(null, "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips;
}

public class CharacterDrop : MonoBehaviour
{
    private static readonly System.Random random = new System.Random();
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
    }

    /// <summary>Rolls each drop's chance and amount.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
            if (random.NextDouble() < drop.m_chance) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, random.Next(drop.m_amountMin, drop.m_amountMax + 1)));
        return list;
    }

    /// <summary>Drops what the drop list holds: items through ItemDrop.DropItem in full stacks.</summary>
    public void OnDeath()
    {
        Vector3 position = transform.position + Vector3.up * 0.5f;
        foreach (KeyValuePair<GameObject, int> pair in GenerateDropList())
        {
            ItemDrop item = pair.Key.GetComponent<ItemDrop>();
            if (item == null) { for (int i = 0; i < pair.Value; i++) Instantiate(pair.Key, position, Quaternion.identity); continue; }
            ItemDrop.ItemData data = item.m_itemData.Clone();
            data.m_dropPrefab = pair.Key;
            for (int left = pair.Value, stack; left > 0; left -= stack)
                ItemDrop.DropItem(data, stack = Mathf.Min(left, Mathf.Max(1, data.m_shared.m_maxStackSize)), position, Quaternion.identity);
        }
    }
}

public class SpawnOnDeath : MonoBehaviour
{
    public GameObject m_spawnPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (m_spawnPrefab != null) Instantiate(m_spawnPrefab, transform.position, transform.rotation);
    }
}

/// <summary>An attack's summon: spawns its prefabs at once, or after m_spawnDelay seconds through a coroutine.</summary>
public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public float m_spawnDelay;
    private IEnumerator m_routine;

    private void Start()
    {
        if (m_spawnDelay > 0f) m_routine = SpawnDelayed();
        else Spawn();
    }

    private void Update()
    {
        if (m_routine != null && !m_routine.MoveNext()) m_routine = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn() => Place();

    private IEnumerator SpawnDelayed()
    {
        for (float at = Time.time + m_spawnDelay; Time.time < at;) yield return null;
        Place();
    }

    private void Place()
    {
        foreach (GameObject prefab in m_spawnPrefab) Instantiate(prefab, transform.position, transform.rotation);
    }
}

/// <summary>A tamed creature's owner breeds a tamed offspring every m_updateInterval seconds.</summary>
public class Procreation : MonoBehaviour
{
    public GameObject m_offspring;
    public float m_updateInterval = 10f;
    private ZNetView m_nview;
    private Character m_character;
    private float m_next;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_next = Time.time + m_updateInterval;
    }

    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + m_updateInterval;
        Procreate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (!m_nview.IsOwner() || !m_character.IsTamed() || m_offspring == null) return;
        GameObject child = Instantiate(m_offspring, transform.position + transform.rotation * Vector3.forward, transform.rotation);
        Character character = child.GetComponent<Character>();
        if (character != null) character.SetTamed(true);
    }
}

/// <summary>A child checked each second; after m_growTime its owner replaces it with m_grownPrefab.</summary>
public class Growup : MonoBehaviour
{
    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    private ZNetView m_nview;
    private Character m_character;
    private float m_born, m_next;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_born = Time.time;
    }

    private void Update()
    {
        if (Time.time < m_next) return;
        m_next = Time.time + 1f;
        GrowUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        if (!m_nview.IsOwner() || Time.time - m_born < m_growTime) return;
        Character grown = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (grown != null && m_character != null) { grown.SetLevel(m_character.GetLevel()); grown.SetTamed(m_character.IsTamed()); }
        ZNetScene.instance.Destroy(gameObject);
    }
}
