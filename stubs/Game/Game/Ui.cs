/*
 * Stand-in for the game's console, localization and inventory UI: the console's command table
 * (typed lines split on spaces and run, unknown ones answered), the loaded language's
 * translations ("$key" tokens translated, missing keys shown as "[key]"), the inventory grid that
 * lays out one element per slot and fills each slot's tooltip, and the tooltips themselves.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public List<string> m_chatBuffer;

    public class ConsoleCommand
    {
        public string Command, Description;
        private readonly ConsoleEvent action;

        /// <summary>Registers the command. The game gates cheat, network and server-only commands; the plug-in's set none of those flags.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool alwaysRefreshTabOptions = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    private void Awake() => m_chatBuffer = new List<string>();

    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command " + args.Args[0]);
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Console.WriteLine(text);
    }
}

public class Localization
{
    private static Localization m_instance;
    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => m_instance ??= new Localization();

    public string GetSelectedLanguage() => m_language;

    /// <summary>Selects a language and loads its translations (key without the leading $ → text).</summary>
    public void SetupLanguage(string language, Dictionary<string, string> translations)
    {
        m_language = language;
        m_translations = new Dictionary<string, string>(translations);
    }

    /// <summary>Replaces each "$key" token in text with its translation.</summary>
    public string Localize(string text) => Regex.Replace(text ?? "", @"\$(\w+)", match => Translate(match.Groups[1].Value));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}

/// <summary>One slot of an inventory grid: its object, icon, tooltip and grid position.</summary>
public class InventoryElement
{
    public GameObject m_go;
    public Image m_icon;
    public UITooltip m_tooltip;
    public bool m_used;
    public Vector2i Position;
}

public class InventoryGrid : MonoBehaviour
{
    private const float ElementSpace = 70f;

    public Inventory m_inventory;
    public List<InventoryElement> m_elements;
    public RectTransform m_tooltipAnchor;

    private void Awake() => m_elements = new List<InventoryElement>();

    /// <summary>The game's entry: shows this inventory and refreshes the grid.</summary>
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    /// <summary>Rebuilds the elements when the inventory's size changed, then shows each slot's item and tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (InventoryElement old in m_elements) Destroy(old.m_go);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    m_elements.Add(CreateElement(x, y));
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_used = item != null;
            element.m_icon.enabled = item != null;
            element.m_icon.color = item != null && item == dragItem ? new Color(0.5f, 0.5f, 0.5f) : Color.white;
            if (item != null) CreateItemTooltip(item, element.m_tooltip);
            else element.m_tooltip.Set("", "", m_tooltipAnchor, Vector2.zero);
        }
    }

    private InventoryElement CreateElement(int x, int y)
    {
        var go = new GameObject($"Element ({x},{y})", typeof(RectTransform), typeof(UITooltip));
        go.transform.SetParent(transform, false);
        go.transform.localPosition = new Vector3(x * ElementSpace, -y * ElementSpace, 0f);
        var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)icon.transform;
        rect.SetParent(go.transform, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(-32f, -32f);
        rect.offsetMax = new Vector2(32f, 32f);
        return new InventoryElement { m_go = go, m_icon = icon.GetComponent<Image>(), m_tooltip = go.GetComponent<UITooltip>(), Position = new Vector2i(x, y) };
    }

    /// <summary>Sets the tooltip to the item's translated name and tooltip text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        => tooltip.Set(Localization.instance.Localize(item.m_shared.m_name), Localization.instance.Localize(item.GetTooltip()), m_tooltipAnchor, Vector2.zero);
}

public class UITooltip : MonoBehaviour
{
    /// <summary>The tooltip under the pointer (the host sets it, as hovering does).</summary>
    public static UITooltip m_current;
    /// <summary>What the game's one shared tooltip window shows.</summary>
    public static string m_shownTopic = "", m_shownText = "";

    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_anchorOffset;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_anchorOffset = anchorOffset;
        if (m_current == this) UpdateTextElements();
    }

    public void UpdateTextElements()
    {
        m_shownTopic = m_topic;
        m_shownText = m_text;
    }

    public void LateUpdate()
    {
        if (m_current == this) UpdateTextElements();
    }
}
