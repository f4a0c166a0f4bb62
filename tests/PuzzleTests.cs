/*
 * Builds a catacomb site through ZoneSystem.PlaceLocation and checks how an altar offering selects
 * one treasure chest for the T4 reward. The choice is stored on the secret door's ZDO, and opening
 * chests afterwards pays only the selected one. Other tests follow the puzzle audit's log lines
 * for altars, areas, chests and a lever puzzle, and the offerings that must select nothing. The
 * rest cover the client pushing the door's ZDO to the server and startup with a trigger type that
 * does not exist.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Forbidden_Catacombs;
using More_World_Locations_AIO.Dungeons;
using UnityEngine;
using Xunit;

namespace UniqueLootControl.Tests
{
    /// <summary>The catacomb T4 reward and the puzzle audit.</summary>
    public class PuzzleTests : WorldTest
    {
        /// <summary>
        /// Enables audit hooks, live chest payout and a 100% legendary chest chance, so the
        /// selected chest is certain to pay.
        /// </summary>
        private const string Config = Live + "PuzzleAuditHooks = true\n[WorldLoot]\nAutoChestTestLive = true\nLegendaryChestPercent = 100\n";
        /// <summary>
        /// Selection holds the chosen chest's ZDO id as a string on the door, and Bound is an
        /// integer flag on a door that met an existing selection.
        /// </summary>
        private const string Selection = "ULC.v1.catacomb_t4_selected", Bound = "ULC.v1.catacomb_t4_bound";

        /// <summary>
        /// Places CD_Exterior1 through zone generation: the altar on top, its door 2 below, and
        /// depth below the altar the catacomb generator, whose room holds two treasure chests.
        /// </summary>
        private AltarDoor Catacomb(string room = "CD_TreasureRoom", float depth = 10f, string door = "CD_kit_secretdoor", string generator = "DG_CatacombDungeon")
        {
            // The room is 12 by 4 by 12 and holds two persistent chests at x = -3 and x = 3,
            // giving the offering exactly two candidates.
            GameObject roomPrefab = Engine.CreatePrefab(room, typeof(Room));
            roomPrefab.GetComponent<Room>().m_size = new Vector3Int(12, 4, 12);
            foreach (float x in new[] { -3f, 3f })
            {
                GameObject chest = Engine.CreateChild(roomPrefab, "CD_TreasureChest", typeof(ZNetView), typeof(Container));
                chest.GetComponent<ZNetView>().m_persistent = true;
                chest.transform.localPosition = new Vector3(x, 0f, 0f);
            }
            // The room is registered with DungeonDB so that the generator can list it by name.
            DungeonDB.instance.AddRoom(roomPrefab);
            GameObject site = Engine.CreatePrefab("CD_Exterior1");
            var altar = Engine.CreateChild(site, "CD_Altar", typeof(AltarDoor)).GetComponent<AltarDoor>();
            altar.offeringItem = Host.Prefabs["CD_Offering"];
            altar.targetDoor = Piece(site, door, new Vector3(0f, -2f, 4f), typeof(Door)).GetComponent<Door>();
            // The generator sits depth units below the altar, 10 by default. The tests below move
            // it to 3 or 4 units, or swap its prefab, to break the catacomb rule.
            Piece(site, generator, new Vector3(0f, -depth, 0f), typeof(DungeonGenerator)).GetComponent<DungeonGenerator>().m_rooms.Add(room);
            // The template is placed at (8, 30, 8) and the altar of the placed instance is
            // returned, not the template's.
            return Place(site, new Vector3(8f, 30f, 8f)).GetComponentInChildren<AltarDoor>();
        }

        private static GameObject Piece(GameObject parent, string name, Vector3 at, System.Type type)
        {
            GameObject piece = Engine.CreateChild(parent, name, typeof(ZNetView), type);
            // Persistent views make the pieces keep ZDOs, which store the selection, state and
            // bound values.
            piece.GetComponent<ZNetView>().m_persistent = true;
            piece.transform.localPosition = at;
            return piece;
        }

        private static GameObject Place(GameObject site, Vector3 at) => ZoneSystem.instance.PlaceLocation(
            new ZoneSystem.ZoneLocation { m_prefabName = site.name, m_prefab = new SoftReference<GameObject>(site) }, at, Quaternion.identity);

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private void Offer(AltarDoor altar)
        {
            ItemDrop.ItemData offering = Host.Prefabs["CD_Offering"].GetComponent<ItemDrop>().m_itemData.Clone();
            offering.m_dropPrefab = Host.Prefabs["CD_Offering"];
            Host.Player.GetInventory().AddItem(offering);
            // The offering is added just before Interact. OfferingSelectsOneChest... confirms the
            // altar consumes it.
            altar.Interact(Host.Player, false, false);
        }

        /// <summary>A player opens the chest; the exchange runs over the next frames.</summary>
        private void Open(Container chest)
        {
            chest.Interact(Host.Player, false, false);
            Host.Frames(10);
        }

        /// <summary>
        /// The search starts at the altar's parent, the placed site, whose hierarchy is expected to
        /// hold both room chests.
        /// </summary>
        private static Container[] Chests(AltarDoor altar) => altar.transform.parent.GetComponentsInChildren<Container>();

        [Fact]
        public void OfferingSelectsOneChestBelowAndOnlyThatChestPaysTheT4Reward()
        {
            Start(Config);
            AltarDoor altar = Catacomb();
            Offer(altar);
            ZDO door = Zdo(altar.targetDoor);
            // The door's selection string is compared with each chest's ZDO uid in text form;
            // exactly one must match.
            Container selected = Assert.Single(Chests(altar), c => Zdo(c).m_uid.ToString() == door.GetString(Selection));
            Container other = Assert.Single(Chests(altar), c => c != selected);
            Assert.Contains("candidates=2", Line("CATACOMB_T4_UNLOCKED"));
            Assert.Equal(0, Host.Player.GetInventory().CountItems("CD_Offering"));

            Open(selected);
            string id = Zdo(selected).m_uid.ToString();
            Assert.Contains("evidence=catacomb-t4-door location=CD_Exterior1 room=CD_TreasureRoom tier=4", Line("CHEST_CLASSIFY id=" + id));
            string[] payouts = Lines("CHEST_PAYOUT");
            Assert.NotEmpty(payouts);
            Assert.All(payouts, p => Assert.Contains("id=" + id + " source=first-open puzzle=True", p));
            // Every payout line must correspond to an item now in the selected chest, matched by
            // drop prefab name.
            Assert.Equal(payouts.Length, selected.GetInventory().GetAllItems().Count(i => payouts.Any(p => p.Contains("CHEST_PAYOUT " + i.m_dropPrefab.name + " "))));
            Assert.Equal(1, Zdo(selected).GetInt("ULC.v1.catacomb_t4_unlocked"));

            Open(other);
            // Opening the unselected chest adds no payout line, leaves it unrolled and leaves it
            // empty.
            Assert.Equal(payouts, Lines("CHEST_PAYOUT"));
            Assert.Equal(0, Zdo(other).GetInt("ULC.v1.chest_rolled"));
            Assert.Empty(other.GetInventory().GetAllItems());
        }

        [Fact]
        public void AuditLogsEachPuzzleEventWithTheStateRead()
        {
            Start(Config);
            AltarDoor altar = Catacomb();
            Assert.Contains("altar=CD_Altar offeringPrefab=CD_Offering", Line("PUZZLE_ALTAR_LOADED"));
            altar.GetHoverText();
            altar.GetHoverText();
            Assert.Contains("doorId=" + Zdo(altar.targetDoor).m_uid, Line("PUZZLE_AREA world="));
            Assert.All(Lines("PUZZLE_AREA_CHEST"), l => Assert.Contains("prefab=CD_TreasureChest", l));
            // The second area chest line must name the treasure room as both its parent and the
            // listed room.
            Assert.Contains("parentRoom=CD_TreasureRoom rooms=CD_TreasureRoom", Lines("PUZZLE_AREA_CHEST")[1]);
            Assert.Contains("loadedContainers=2", Line("PUZZLE_AREA_END"));
            Open(Chests(altar)[0]);
            Assert.Contains("locations=CD_Exterior1 incomplete=False parentRoom=CD_TreasureRoom", Line("PUZZLE_CHEST_CANDIDATE"));

            // The ruin's lever puzzle: one stand, its lever and the puzzle door.
            GameObject ruin = Engine.CreatePrefab("BFD_Exterior");
            var puzzle = Engine.CreateChild(ruin, "PuzzleLever", typeof(AttachPuzzle)).GetComponent<AttachPuzzle>();
            Piece(puzzle.gameObject, "ItemStand", Vector3.zero, typeof(ItemStand));
            puzzle.lever = Engine.CreateChild(puzzle.gameObject, "Lever", typeof(Switch)).GetComponent<Switch>();
            puzzle.targetDoor = Piece(ruin, "BFD_PuzzleDoor", new Vector3(0f, 0f, 6f), typeof(Door)).GetComponent<Door>();
            // The ruin is placed at (200, 0, 200), well apart from the catacomb, so its lines
            // cannot pick up catacomb state.
            puzzle = Place(ruin, new Vector3(200f, 0f, 200f)).GetComponentInChildren<AttachPuzzle>();
            Host.Frames(1);
            Assert.Contains("name=PuzzleLever locations=BFD_Exterior incomplete=False", Line("PUZZLE_LEVER_LOADED"));
            // With nothing on the stand the lever is refused, and the puzzle door must not be
            // logged at all.
            puzzle.lever.Interact(Host.Player, false, false);
            Assert.Contains("accepted=False", Line("type=More_World_Locations_AIO.Dungeons.AttachPuzzle"));
            Assert.Empty(Lines("prefab=BFD_PuzzleDoor"));
            puzzle.itemStands[0].SetAttachedItem("Resin");
            puzzle.lever.Interact(Host.Player, false, false);
            // The second lever line follows the Resin placement. It is accepted, reports the
            // stand's contents and names the door.
            Assert.Contains("accepted=True offeringPrefab=none standCount=1 attachedHashesAfter=Resin door=BFD_PuzzleDoor", Lines("type=More_World_Locations_AIO.Dungeons.AttachPuzzle")[1]);
            // The door's state goes from 0 to 1 on an owned, persistent view.
            Assert.Contains("owner=True persistent=True before=0 after=1 opened=True", Line("prefab=BFD_PuzzleDoor"));
        }

        /// <summary>An offering that opens no secret door binds nothing to the door.</summary>
        [Theory]
        [InlineData("foreign-owner")]
        [InlineData("other-door")]
        [InlineData("no-offering")]
        public void OfferingThatOpensNoSecretDoorSelectsNothing(string fault)
        {
            Start(Config);
            // other-door replaces the secret door with a ruin puzzle door, which opens but is not
            // a catacomb door.
            AltarDoor altar = Catacomb(door: fault == "other-door" ? "BFD_PuzzleDoor" : "CD_kit_secretdoor");
            ZDO door = Zdo(altar.targetDoor);
            // SetOwner(99) gives the door a foreign owner, so this peer must not write the
            // selection.
            if (fault == "foreign-owner") door.SetOwner(99);
            if (fault == "no-offering") altar.Interact(Host.Player, false, false);
            else Offer(altar);
            Assert.Contains("accepted=" + (fault != "no-offering"), Line("PUZZLE_TRIGGER world="));
            // Only other-door opens, to state 1; the foreign-owned door and the door without an
            // offering stay at 0.
            Assert.Equal(fault == "other-door" ? 1 : 0, door.GetInt(ZDOVars.s_state));
            Assert.Empty(Lines("CATACOMB_T4_"));
            Assert.Equal("", door.GetString(Selection));
        }

        [Fact]
        public void SecondOfferingsAtASelectedOrBoundDoorChooseNoOtherChest()
        {
            Start(Config);
            AltarDoor altar = Catacomb();
            Offer(altar);
            ZDO door = Zdo(altar.targetDoor);
            string chosen = door.GetString(Selection);
            Open(Chests(altar).Single(c => Zdo(c).m_uid.ToString() == chosen));
            // A second altar and secret door of the same catacomb meet the chest already unlocked.
            var second = new GameObject("CD_Altar2", typeof(AltarDoor)).GetComponent<AltarDoor>();
            second.transform.position = altar.transform.position + new Vector3(4f, 0f, 0f);
            second.offeringItem = Host.Prefabs["CD_Offering"];
            // The second secret door sits 4 units beside the first, next to the same chest set.
            second.targetDoor = Host.Spawn<Door>("CD_kit_secretdoor", altar.targetDoor.transform.position + new Vector3(4f, 0f, 0f));
            Offer(second);
            Assert.Contains("selectedCount=1", Line("CATACOMB_T4_EXISTING"));
            // The second door gets the Bound flag, and the existing selection is reported with
            // selectedCount=1.
            Assert.Equal(1, Zdo(second.targetDoor).GetInt(Bound));
            foreach (AltarDoor at in new[] { altar, second })
            {
                // Each door is interacted with and then offered to again; both must stay open at
                // state 1.
                at.targetDoor.Interact(Host.Player, false, false);
                Offer(at);
                Assert.Equal(1, Zdo(at.targetDoor).GetInt(ZDOVars.s_state));
            }
            Line("CATACOMB_T4_UNLOCKED");
            Line("CATACOMB_T4_EXISTING");
            // The first door keeps its original choice, and the second door never gets a selection
            // of its own.
            Assert.Equal(chosen, door.GetString(Selection));
            Assert.Equal("", Zdo(second.targetDoor).GetString(Selection));
        }

        [Theory]
        [InlineData("CD_GuardRoom", 10f)]
        [InlineData("CD_TreasureRoom", 3f)]
        public void NoTreasureChestFourBelowInTheTreasureRoomLeavesTheDoorUnresolved(string room, float depth)
        {
            Start(Config);
            // A guard room holds no treasure room chest, and a generator only 3 units down breaks
            // the depth rule. Either way, matches=0 and no selection is made.
            AltarDoor altar = Catacomb(room, depth);
            Offer(altar);
            Assert.Contains("matches=0", Line("CATACOMB_T4_UNRESOLVED"));
            Assert.Equal("", Zdo(altar.targetDoor).GetString(Selection));
        }

        /// <summary>The server pays only a chest its catacomb generator and the door stand over.</summary>
        [Theory]
        [InlineData("DG_ForestCrypt", 10f)]
        [InlineData("DG_CatacombDungeon", 4f)]
        public void SelectedChestOutsideTheServersCatacombRuleIsNotPaid(string generator, float depth)
        {
            Start(Config);
            // The offering still selects a chest, but a crypt generator or a depth of only 4 units
            // fails the server's rule, so no T4 evidence is logged and nothing is paid.
            AltarDoor altar = Catacomb(depth: depth, generator: generator);
            Offer(altar);
            Container selected = Chests(altar).Single(c => Zdo(c).m_uid.ToString() == Zdo(altar.targetDoor).GetString(Selection));
            Open(selected);
            Assert.Empty(Lines("evidence=catacomb-t4-door"));
            Assert.Empty(Lines("CHEST_PAYOUT"));
        }

        [Fact]
        public void ClientPushesTheSelectingDoorToTheServer()
        {
            // In client mode, changes to the door must be sent to the server rather than kept
            // locally.
            Start(Config, client: true);
            var pushed = new List<ZPackage>();
            Host.Net.Connect(1, out ZRpc server);
            // Every ZDOData package sent to peer 1 is captured for inspection.
            server.Register<ZPackage>("ZDOData", (rpc, package) => pushed.Add(package));
            AltarDoor altar = Catacomb();
            Offer(altar);
            ZPackage package = Assert.Single(pushed);
            // A blank ZDO is built from the package's id, then filled from the same package, to
            // check that the pushed data carries the selection.
            ZDO door = Zdo(altar.targetDoor), copy = new ZDO(package.ReadZDOID(), Vector3.zero, 0, 0);
            Assert.Equal(door.m_uid, copy.m_uid);
            copy.Deserialize(package);
            Assert.NotEqual("", copy.GetString(Selection));
            Assert.Equal(door.GetString(Selection), copy.GetString(Selection));
        }

        [Fact]
        public void TriggerTypeMissingFromTheGameIsSkippedWhileTheOthersAreHooked()
        {
            string table = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Rules", "PuzzleRules.tsv");
            string shipped = File.ReadAllText(table);
            // The table is rewritten to name a type that does not exist, and the finally restores
            // the shipped text even if Start throws.
            File.WriteAllText(table, shipped.Replace("Dungeons.AttachPuzzle", "Dungeons.MissingPuzzle"));
            try { Start(Config); }
            finally { File.WriteAllText(table, shipped); }
            Line("PUZZLE_TRIGGER_UNAVAILABLE More_World_Locations_AIO.Dungeons.MissingPuzzle");
            Line("PUZZLE_TRIGGER_HOOK Forbidden_Catacombs.AltarDoor.Interact");
            // One missing trigger type is skipped on its own. The audit as a whole stays
            // available, and the altar path still selects a chest.
            Assert.Empty(Lines("PUZZLE_AUDIT_UNAVAILABLE"));
            Offer(Catacomb());
            Line("PUZZLE_ALTAR_LOADED");
            Line("CATACOMB_T4_UNLOCKED");
        }
    }
}
