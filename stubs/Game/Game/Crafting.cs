/*
 * Stand-in for the game's crafting: Recipe (an item and amount), InventoryGui (the inventory and
 * crafting panel: recipe list, crafting or upgrading the selected recipe, the opened container)
 * and MessageHud (the queue of unlock messages shown to the player).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public List<Recipe> m_availableRecipes;
    /// <summary>True while the craft tab (not the upgrade tab) is selected.</summary>
    public bool m_craftTab = true;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_availableRecipes = new List<Recipe>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The game's panel refresh: lists the recipes known here.</summary>
    public void UpdateCraftingPanel(List<Recipe> known) => UpdateRecipeList(known);

    /// <summary>The craft button: crafts recipe, or upgrades the given item with it.</summary>
    public void OnCraftPressed(Recipe recipe, ItemDrop.ItemData upgrade)
    {
        m_craftRecipe = recipe;
        m_craftUpgradeItem = upgrade;
        DoCrafting(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes.Clear();
        m_availableRecipes.AddRange(recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || player == null) return;
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality++; return; }
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_dropPrefab = m_craftRecipe.m_item.gameObject;
        item.m_stack = m_craftRecipe.m_amount;
        item.m_quality = 1;
        player.GetInventory().AddItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool InCraftTab() => m_craftTab;

    /// <summary>Opens the panel on a container's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        m_currentContainer = container;
    }

    public bool IsContainerOpen() => m_currentContainer != null;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    /// <summary>Queued unlock messages as "topic: description".</summary>
    public List<string> m_unlockMessages;

    private void Awake()
    {
        instance = this;
        m_unlockMessages = new List<string>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueUnlockMsg(Sprite icon, string topic, string description)
    {
        m_unlockMessages.Add(topic + ": " + description);
    }
}
