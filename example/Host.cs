/*
 * The host's part of loading and running the plug-in: what the mod loader does (paths, loading
 * each plug-in as a component of its manager object, the plug-in registry) and what the game does
 * (a scene with its prefabs, a server or client session, the local player, frames, the console,
 * unloading). Prefab names are the game's own items, creatures and effects that the plug-in's
 * Rules name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UniqueLootControl.Example
{
    /// <summary>
    /// Sets up BepInEx paths under a root folder, adds each plug-in as a component of one manager
    /// GameObject and registers it in Chainloader.PluginInfos, then assembles an inactive network
    /// root, configures it and activates it. Spawn, Type and Player need that world, and Dispose
    /// undoes the loader side.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const long WorldUid = 424242;
        /// <summary>
        /// BuildPrefabs turns the next three arrays into item prefabs and the last three into
        /// creature, boss and chest prefabs.
        /// </summary>
        public static readonly string[] UniqueItems = { "ULC_MossFang", "ULC_EmberBough", "ULC_GreyWarden", "ULC_BogLantern", "ULC_RotSpear", "ULC_MireShield", "ULC_FrostWhisper", "ULC_PeakHammer", "ULC_TwinFang", "ULC_SunCleaver", "ULC_StormLance", "ULC_HollowIdol", "ULC_TideHook", "ULC_DeepGlaive" };
        public static readonly string[] Weapons = { "Absolcalibur", "AbsolcaliburRestored", "AbsolcaliburExpired", "CultivationGuide", "UniqueWeapons_Katana003", "UniqueWeapons_DeathSentence", "UniqueWeapons_Yongrin", "UniqueWeapons_Boundary" };
        public static readonly string[] Materials = { "ULC_Essence_BlackForest", "ULC_Essence_Swamp", "ULC_Essence_Mountain", "ULC_Essence_Plains", "ULC_Essence_Ocean", "ULC_LegendaryAura", "Coins", "Resin", "CD_Offering" };
        public static readonly string[] Creatures = { "Greydwarf", "Greydwarf_Elite", "Troll", "Blob", "Draugr_Elite", "Wolf", "StoneGolem", "Goblin", "GoblinBrute", "Deathsquito", "Serpent", "Boar", "Wolf_cub" };
        public static readonly string[] Bosses = { "gd_king", "Bonemass", "Dragon", "GoblinKing", "Eikthyr" };
        public static readonly string[] Chests = { "TreasureChest_blackforest", "TreasureChest_forestcrypt", "BFD_chest_loot", "TreasureChest_sunkencrypt", "TreasureChest_heath_hildir", "TreasureChest_mountaincave", "CD_TreasureChest", "TreasureChest_frosttomb", "piece_chest" };

        public readonly string Root, ConfigFile, LogFile;
        public readonly GameObject Loader;
        public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        public Plugin Plugin;
        public GameObject Network;
        /// <summary>
        /// Net, Console and Network stay null when Start is called with world false, and Player
        /// also stays null on a dedicated host.
        /// </summary>
        public ZNet Net;
        public Player Player;
        public Terminal Console;

        private Host(string root)
        {
            Root = root;
            // The static BepInEx paths are set before any plug-in is loaded, so a plug-in reads
            // its config from under root when it wakes.
            Paths.BepInExRootPath = root;
            Paths.ConfigPath = Path.Combine(root, "config");
            // This must combine the same parts as the file Start writes,
            // root/config/Plugin.Id.cfg, so a config passed to Start is the one the plug-in reads.
            ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");
            LogFile = Path.Combine(root, "LogOutput.log");
            // Every loaded plug-in is a component of this object, so destroying it in Dispose
            // removes them all.
            Loader = new GameObject("BepInEx_Manager");
        }

        /// <summary>
        /// Loads CreatureLevelControl and then the plug-in (each wakes as it is added), then starts a
        /// world: a listen server with the local player, or with dedicated a server with neither a
        /// player nor a graphics device, or with client a client whose server is a test's far end.
        /// </summary>
        public static Host Start(string root, string config = null, bool dedicated = false, bool client = false, bool world = true)
        {
            Directory.CreateDirectory(Path.Combine(root, "config"));
            // The config text is written before the host is built, so it replaces any earlier file
            // before the plug-in wakes.
            if (config != null) File.WriteAllText(Path.Combine(root, "config", Plugin.Id + ".cfg"), config);
            // The graphics device is chosen before any component exists: a dedicated host gets the
            // Null device and any other host gets Vulkan.
            Engine.GraphicsDevice = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
            var host = new Host(root);
            // CreatureLevelControl is loaded first, so its PluginInfos entry already exists while
            // Plugin wakes.
            host.Load(typeof(CreatureLevelControl.CreatureLevelControl));
            host.Plugin = (Plugin)host.Load(typeof(Plugin));
            // Flags are inverted here, for example dedicated true gives StartWorld(server: true,
            // localPlayer: false), and client true gives a non-server session.
            if (world) host.StartWorld(!client, !dedicated);
            host.Frames(1);
            return host;
        }

        private BaseUnityPlugin Load(Type type)
        {
            // The type must carry [BepInPlugin], or metadata is null and reading GUID throws.
            // Registration runs after AddComponent, so a plug-in is not yet in PluginInfos during
            // its own Awake.
            BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
            var plugin = (BaseUnityPlugin)Loader.AddComponent(type);
            Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Instance = plugin, Metadata = metadata };
            return plugin;
        }

        private void StartWorld(bool server, bool localPlayer)
        {
            BuildPrefabs();
            Network = new GameObject("_NetworkRoot");
            // The root stays inactive while components are added and fields set, so their Awake
            // runs only at SetActive(true), after m_isServer, m_worldUid and m_sessionId are set.
            Network.SetActive(false);
            Net = Network.AddComponent<ZNet>();
            Net.m_isServer = server;
            Net.m_worldUid = WorldUid;
            // Server sessions use id 1 and client sessions use id 2.
            Net.m_sessionId = server ? 1 : 2;
            // Prefabs built so far are handed over here, and any prefab added later reaches the
            // scene through Add.
            Network.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs.Values);
            Network.AddComponent<ZoneSystem>();
            Network.AddComponent<DungeonDB>();
            Network.AddComponent<InventoryGui>();
            Network.AddComponent<MessageHud>();
            Console = Network.AddComponent<Terminal>();
            Network.SetActive(true);
            if (localPlayer) Player = Object.Instantiate(Prefabs["Player"], Vector3.zero, Quaternion.identity).GetComponent<Player>();
        }

        /// <summary>The game's prefabs: items, creatures, chests, doors, the player and effects.</summary>
        private void BuildPrefabs()
        {
            // Items are built first because Creature looks up the Resin material prefab, which
            // must already exist.
            foreach (string name in UniqueItems.Concat(Weapons).Concat(Materials)) Item(name);
            foreach (string name in Creatures) Creature(name, false);
            foreach (string name in Bosses) Creature(name, true);
            foreach (string name in Chests) Add(Engine.CreatePrefab(name, typeof(ZNetView), typeof(Container))).GetComponent<ZNetView>().m_persistent = true;
            foreach (string name in new[] { "CD_kit_secretdoor", "BFD_PuzzleDoor" }) Add(Engine.CreatePrefab(name, typeof(ZNetView), typeof(Door))).GetComponent<ZNetView>().m_persistent = true;
            foreach (string name in new[] { "DG_ForestCrypt", "DG_CatacombDungeon" }) Add(Engine.CreatePrefab(name, typeof(ZNetView), typeof(DungeonGenerator))).GetComponent<ZNetView>().m_persistent = true;
            Add(Engine.CreatePrefab("LocationProxy", typeof(ZNetView), typeof(LocationProxy))).GetComponent<ZNetView>().m_persistent = true;
            Add(Engine.CreatePrefab("ItemStand", typeof(ZNetView), typeof(ItemStand)));
            GameObject loot = Add(Engine.CreatePrefab("vfx_lootspawn"));
            Engine.CreateChild(loot, "particles", typeof(ParticleSystem), typeof(Light));
            GameObject pick = Add(Engine.CreatePrefab("sfx_pickable_pick", typeof(AudioSource), typeof(ZSFX)));
            // 88200 samples at 44100 Hz on one channel make a two-second clip.
            pick.GetComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create("pickable_pick", 88200, 1, 44100, false) };
            GameObject player = Add(Engine.CreatePrefab("Player", typeof(ZNetView), typeof(Player)));
            // The player's drop effects are the pickup sound followed by the loot visual.
            player.GetComponent<Player>().m_dropEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = pick }, new EffectList.EffectData { m_prefab = loot } };
        }

        public GameObject Add(GameObject prefab)
        {
            // A second prefab with the same name replaces the first. Before StartWorld there is no
            // ZNetScene, so only the dictionary is updated.
            Prefabs[prefab.name] = prefab;
            ZNetScene.instance?.AddPrefab(prefab);
            return prefab;
        }

        public GameObject Item(string name)
        {
            GameObject prefab = Add(Engine.CreatePrefab(name, typeof(ZNetView), typeof(ItemDrop)));
            ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // For example "ULC_MossFang" gets the name "$item_ulc_mossfang".
            shared.m_name = "$item_" + name.ToLowerInvariant();
            // Materials stack to 50, so "Coins" gets 50, while unique items and weapons stack to
            // 1.
            shared.m_maxStackSize = Materials.Contains(name) ? 50 : 1;
            return prefab;
        }

        public GameObject Creature(string name, bool boss)
        {
            GameObject prefab = Add(Engine.CreatePrefab(name, typeof(ZNetView), typeof(Character), typeof(CharacterDrop)));
            prefab.GetComponent<Character>().m_boss = boss;
            // Every creature and boss drops Resin, and the lookup throws KeyNotFoundException if
            // Resin has not been built.
            prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefabs["Resin"] });
            return prefab;
        }

        public T Spawn<T>(string prefab, Vector3 position) where T : Component
            => Object.Instantiate(Prefabs[prefab], position, Quaternion.identity).GetComponent<T>();

        public void Frames(int count, float seconds = 1f / 60f)
        {
            // Each call advances one fixed step of 1/60 s by default, and a count of 0 runs no
            // frames.
            for (int i = 0; i < count; i++) Engine.Frame(seconds);
        }

        /// <summary>A line typed into the game console.</summary>
        public void Type(string line) => Console.TryRunCommand(line);

        /// <summary>
        /// Returns an empty array, not null, when the plug-in has not written a log yet.
        /// </summary>
        public string[] Log() => File.Exists(LogFile) ? File.ReadAllLines(LogFile) : Array.Empty<string>();

        /// <summary>Unloads: the plug-ins get OnDestroy, then the world is torn down.</summary>
        public void Dispose()
        {
            Object.Destroy(Loader);
            Engine.Clear();
            // Clearing the registry after teardown lets a later Start register the same GUIDs
            // afresh.
            Chainloader.PluginInfos.Clear();
        }
    }
}
