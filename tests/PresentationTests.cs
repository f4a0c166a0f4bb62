/*
 * Checks what players see and hear around graded loot. A boss kill or a spawned or dropped item is
 * given a cue sound and a beam tinted by grade. Inventory slots get a tinted frame and coloured
 * tooltip text. A Korean fallback covers a listed key, and the ulc_ console commands reply in
 * chat. Tests act through Host, advance frames, and find the cue, beam and frame by their fixed
 * object names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Forbidden_Catacombs;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace UniqueLootControl.Tests
{
    /// <summary>Loot cue and beam, grade UI, Korean fallback, admin console.</summary>
    public class PresentationTests : WorldTest
    {
        /// <summary>
        /// Expected tints for the two grades. Exact equality is used, so these must match the
        /// plugin's colours component for component.
        /// </summary>
        private static readonly Color Unique = new Color(0.72f, 0.25f, 1f), Legendary = new Color(1f, 0.72f, 0.12f);

        private static AudioSource[] Cues() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(a => a.name == "ULC_LootCue").ToArray();

        private static Transform Beam(ItemDrop drop) => drop.transform.Find("ULC_LootBeam");

        /// <summary>
        /// Requiring "(" after the name matches instances such as "Absolcalibur(Clone)" without
        /// matching other prefabs that merely begin with the same text.
        /// </summary>
        private static ItemDrop[] Drops(string prefab) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith(prefab + "(")).ToArray();

        /// <summary>A boss killed at position pays a BlackForest unique there (bosses pay 100%).</summary>
        private ItemDrop KillBoss(Vector3 position)
        {
            Host.Spawn<Character>("gd_king", position).Damage(1000f);
            // The predicate requires exactly one ULC_ drop in the scene, the boss's single unique.
            return Assert.Single(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("ULC_"));
        }

        private List<string> Chat => Host.Console.m_chatBuffer;

        public override void Dispose()
        {
            // Tests here switch the language to Korean, so Dispose resets it to English with an
            // empty table before the shared teardown.
            Localization.instance.SetupLanguage("English", new Dictionary<string, string>());
            base.Dispose();
        }

        [Fact]
        public void BossPayoutCuesTheNearbyPlayerAndBeamsTheDrop()
        {
            Start(Live);
            ItemDrop drop = KillBoss(new Vector3(10f, 0f, 0f));
            AudioSource cue = Assert.Single(Cues());
            Assert.Equal("pickable_pick", cue.clip.name);
            Assert.Equal(1.1f, cue.pitch);
            Assert.Equal(0.65f, cue.volume);
            Assert.True(cue.isPlaying);
            // The cue is placed at the boss position raised 0.5 on the y axis.
            Assert.Equal(new Vector3(10f, 0.5f, 0f), cue.transform.position);
            Transform beam = Beam(drop);
            Assert.NotNull(beam);
            Assert.Equal(Unique, beam.GetComponentInChildren<ParticleSystem>().main.startColor.color);
            Assert.Equal(Unique, beam.GetComponentInChildren<Light>().color);
            // After three frames the cue object must be gone, while the drop still has exactly one
            // particle system, so the slow update has not added a second beam.
            Host.Frames(3, 1f);
            Assert.Empty(Cues());
            Assert.Single(drop.GetComponentsInChildren<ParticleSystem>(true));
        }

        [Fact]
        public void CueBeyondEightyUnitsIsNotPlayed()
        {
            Start(Live);
            // The player at x=-70 is exactly 80 units from the boss at x=10, and a cue at that
            // distance must not play.
            Host.Player.transform.position = new Vector3(-70f, 0f, 0f);
            KillBoss(new Vector3(10f, 0f, 0f));
            Assert.Empty(Cues());
        }

        [Fact]
        public void SlowUpdateAndPlayerDropGiveGradedDropsOneTintedBeam()
        {
            Start(Live);
            ItemDrop unique = Host.Spawn<ItemDrop>("ULC_MossFang", new Vector3(3f, 0f, 0f));
            ItemDrop ordinary = Host.Spawn<ItemDrop>("Resin", new Vector3(4f, 0f, 0f));
            // These items come from no payout, so only the periodic update can give the unique its
            // beam; the ordinary Resin must stay bare.
            Host.Frames(3, 1f);
            Assert.Single(unique.GetComponentsInChildren<ParticleSystem>(true));
            Assert.Equal(Unique, Beam(unique).GetComponentInChildren<Light>().color);
            Assert.Null(Beam(ordinary));
            ItemDrop.ItemData sword = Host.Prefabs["Absolcalibur"].GetComponent<ItemDrop>().m_itemData.Clone();
            sword.m_dropPrefab = Host.Prefabs["Absolcalibur"];
            Host.Player.GetInventory().AddItem(sword);
            Assert.True(Host.Player.DropItem(Host.Player.GetInventory(), sword, 1));
            Transform beam = Beam(Assert.Single(Drops("Absolcalibur")));
            Assert.Equal(Legendary, beam.GetComponentInChildren<ParticleSystem>().main.startColor.color);
            // The legendary beam is scaled to 1.4 on x, compared to three decimal places.
            Assert.Equal(1.4f, beam.localScale.x, 3);
        }

        /// <summary>
        /// Items go into the player's inventory in the order given, and a fresh grid is built over
        /// it, so m_elements[0] and [1] follow that order.
        /// </summary>
        private InventoryGrid Grid(out Inventory inventory, params string[] items)
        {
            inventory = Host.Player.GetInventory();
            foreach (string name in items) AddItem(inventory, name);
            var grid = new GameObject("InventoryGrid", typeof(RectTransform), typeof(InventoryGrid)).GetComponent<InventoryGrid>();
            grid.UpdateInventory(inventory, Host.Player, null);
            return grid;
        }

        private ItemDrop.ItemData AddItem(Inventory inventory, string name)
        {
            ItemDrop.ItemData item = Host.Prefabs[name].GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = Host.Prefabs[name];
            Assert.True(inventory.AddItem(item));
            return item;
        }

        /// <summary>
        /// The null-conditional yields null when the slot never got a frame, which lets tests tell
        /// "never created" apart from "disabled".
        /// </summary>
        private static UnityEngine.UI.Image Frame(InventoryElement element) => element.m_go.transform.Find("ULC Equipment Grade")?.GetComponent<UnityEngine.UI.Image>();

        [Fact]
        public void GradedSlotsGetATintedFrameAndTooltipLabel()
        {
            Start(Live);
            InventoryGrid grid = Grid(out _, "ULC_MossFang", "Absolcalibur");
            InventoryElement unique = grid.m_elements[0], legendary = grid.m_elements[1];
            Assert.Equal(Unique, Frame(unique).color);
            Assert.Equal(Legendary, Frame(legendary).color);
            Assert.True(Frame(unique).enabled);
            // The frame sits earlier among its siblings than the icon, so it is drawn behind it.
            Assert.True(Frame(unique).transform.GetSiblingIndex() < unique.m_icon.transform.GetSiblingIndex());
            // With no translation loaded the key shows in brackets, and the grade colour wraps the
            // whole topic.
            Assert.Equal("<color=#CC9AF8>[item_ulc_mossfang]</color>", unique.m_tooltip.m_topic);
            // The legendary tooltip text opens with a coloured Korean grade label followed by a
            // separator.
            Assert.StartsWith("<color=#F5C96A>전설</color> · ", legendary.m_tooltip.m_text);
        }

        [Fact]
        public void OrdinaryItemGetsNoFrameAndHidesTheSlotsOldOne()
        {
            Start(Live);
            InventoryGrid grid = Grid(out Inventory inventory, "ULC_MossFang", "Resin");
            Assert.Null(Frame(grid.m_elements[1]));
            Assert.Equal("[item_resin]", grid.m_elements[1].m_tooltip.m_topic);
            inventory.RemoveItem(inventory.GetItemAt(0, 0));
            AddItem(inventory, "Coins");
            grid.UpdateGui(Host.Player, null);
            // Slot 0 reuses the element that framed the unique. Once Coins take the slot, the old
            // frame must be disabled rather than left showing.
            Assert.False(Frame(grid.m_elements[0]).enabled);
            Assert.Equal("[item_coins]", grid.m_elements[0].m_tooltip.m_topic);
        }

        [Fact]
        public void KoreanSelectedTranslatesAListedKeyLeftAsKey()
        {
            Start();
            Localization.instance.SetupLanguage("Korean", new Dictionary<string, string>());
            // Even with an empty Korean table, the listed key is translated by the plugin's
            // fallback.
            Assert.Equal("주문 추적자", Localization.instance.Translate("Silencer_CAH"));
        }

        [Theory]
        [InlineData("Korean", "Spellseeker", "주문 추적자")]
        [InlineData("Korean", "스펠시커", "스펠시커")]
        [InlineData("English", null, "[Silencer_CAH]")]
        public void KoreanFallbackReplacesOnlyEnglishOrBracketedKey(string language, string loaded, string expected)
        {
            Start();
            var translations = new Dictionary<string, string>();
            if (loaded != null) translations["Silencer_CAH"] = loaded;
            Localization.instance.SetupLanguage(language, translations);
            Assert.Equal(expected, Localization.instance.Translate("Silencer_CAH"));
        }

        /// <summary>A catacomb altar whose target is a secret door, and a world chest, near the player.</summary>
        private (Container Chest, Door Door, AltarDoor Altar) Site()
        {
            // Chest at 5, altar at 6 and door at 8 units from the origin all fall inside the
            // 20-metre scan used below.
            Container chest = Host.Spawn<Container>("TreasureChest_blackforest", new Vector3(5f, 0f, 0f));
            Door door = Host.Spawn<Door>("CD_kit_secretdoor", new Vector3(0f, 0f, 8f));
            var altar = new GameObject("CD_Altar", typeof(AltarDoor)).GetComponent<AltarDoor>();
            altar.transform.position = new Vector3(0f, 0f, 6f);
            altar.offeringItem = Host.Prefabs["CD_Offering"];
            altar.targetDoor = door;
            return (chest, door, altar);
        }

        /// <summary>Doors are known to the console through the puzzle audit's door view.</summary>
        [Fact]
        public void ConsoleAnswersStatusInspectAndScan()
        {
            Start(Live + "PuzzleAuditHooks = true\n");
            var (chest, _, _) = Site();
            Host.Type("ulc_status");
            // ulc_status writes one chat line and also logs the same payout flag in a DIAGNOSTIC
            // line.
            Assert.Contains("payout=True", Assert.Single(Chat));
            Assert.Contains("payout=True", Line("[ULC] DIAGNOSTIC version="));
            // Inspect works on what the player hovers, so the chest is set as the hover target
            // first.
            Host.Player.m_hovering = chest.gameObject;
            Host.Type("ulc_inspect");
            Assert.StartsWith("chest id=", Chat[1]);
            Assert.Contains("prefab=TreasureChest_blackforest", Chat[1]);
            Host.Type("ulc_scan 20");
            // Each line is cut after its first space, giving the order scan, chest, trigger, door.
            // The space keeps "chest" from matching a longer word.
            Assert.Equal(new[] { "scan ", "chest ", "trigger=CD_Altar ", "door=CD_kit_secretdoor " }, Chat.Skip(2).Select(l => l.Substring(0, l.IndexOf(' ') + 1)));
            // Only the world chest is a container, so loadedContainers is 1.
            Assert.Contains("radius=20 loadedContainers=1", Chat[2]);
            // Chat[4] is the door line, and the door lies at (0, 0, 8).
            Assert.Contains("offering=CD_Offering doorPos=(0", Chat[4]);
        }

        [Theory]
        [InlineData("ulc_scan 0", "Usage: ulc_scan [metres, 1-64]")]
        [InlineData("ulc_scan 65", "Usage: ulc_scan [metres, 1-64]")]
        [InlineData("ulc_scan 10 20", "Usage: ulc_scan [metres, 1-64]")]
        [InlineData("ulc_inspect", "No supported target. Use ulc_scan 24 to inspect nearby loaded objects.")]
        public void ConsoleRejectsBadScanArgumentsAndEmptyInspect(string line, string answer)
        {
            Start(Live);
            Site();
            // Zero and 65 fall outside 1-64, and a second number is rejected too. Inspect with
            // nothing hovered gets the hint instead.
            Host.Type(line);
            Assert.Equal(answer, Assert.Single(Chat));
        }
    }
}
