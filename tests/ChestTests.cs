/*
 * Drives the chest loot path end to end on a WorldTest host: each test calls Start with a config
 * text, gets a chest either from Place, which sends a location prefab through zone generation, or
 * from Host.Spawn, then acts on it by interacting, running frames or playing a remote peer's RPCs
 * by hand. Results are read from three places: the chest ZDO's Done and Rule keys, the chest
 * inventory, and log lines picked out by marker through Line and Lines. The network tests build
 * request and reply packets in the field order Packet writes, so a change to that order on either
 * side has to be matched here. The config constants build on one another by appending lines to
 * Live.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace UniqueLootControl.Tests
{
    public class ChestTests : WorldTest
    {
        /// <summary>
        /// The [WorldLoot] header comes first, so every key that a later constant or test appends
        /// to AutoLive falls under that section.
        /// </summary>
        const string AutoLive = Live + "[WorldLoot]\nAutoChestTestLive = true\n";
        /// <summary>Chests left to the open; a sunken crypt chest pays by prefab policy.</summary>
        const string OpenLive = AutoLive + "NativeChestGeneration = false\nSunkenCryptChestPrefabPercent = 100\n";
        /// <summary>
        /// Done is the int key that reads 1 once a chest is rolled. Rule is the pipe-joined string
        /// biome|location|room|prefab|last field, for example
        /// "Mountain|MountainTomb1|frosttomb_vault|TreasureChest_frosttomb|3".
        /// </summary>
        const string Done = "ULC.v1.chest_rolled", Rule = "ULC.v2.chest_rule";
        /// <summary>
        /// A test playing the server registers ReplyRpc and invokes RequestRpc on its peer; the
        /// client test does the reverse.
        /// </summary>
        const string RequestRpc = "local.uniquelootcontrol.ChestRequest.3", ReplyRpc = "local.uniquelootcontrol.ChestReply.3";
        /// <summary>
        /// Grant and Confirm are the request kinds, and Granted and Confirmed are the reply kinds.
        /// Confirm and Granted share the value 1 without clashing because they travel on different
        /// RPCs.
        /// </summary>
        const byte Grant = 0, Confirm = 1, Granted = 1, Confirmed = 2;
        const string BF = "TreasureChest_blackforest", FC = "TreasureChest_forestcrypt", HH = "TreasureChest_heath_hildir",
            MC = "TreasureChest_mountaincave", BFD = "BFD_chest_loot", SC = "TreasureChest_sunkencrypt", FT = "TreasureChest_frosttomb";
        static readonly Vector3 Near = new Vector3(10, 0, 10);

        /// <summary>Zone generation places a location with a chest 3 units off its anchor, or off the centre
        /// of a 20 x 8 x 20 room its dungeon generator places 5000 units up.</summary>
        static Container Place(string location, string chest, string room = null, params string[] defaults)
        {
            // holder starts as the location prefab itself. When a room is given, the chest is
            // placed under the room prefab instead, so the generator has to place that room for
            // the chest to exist.
            GameObject prefab = Engine.CreatePrefab(location), holder = prefab;
            if (room != null)
            {
                holder = Engine.CreatePrefab(room, typeof(Room));
                // A 20 x 8 x 20 size is what the summary above describes, and the room is
                // registered in DungeonDB so it can be looked up by name.
                holder.GetComponent<Room>().m_size = new Vector3Int(20, 8, 20);
                DungeonDB.instance.AddRoom(holder);
                GameObject dungeon = Engine.CreateChild(prefab, "DG_ForestCrypt", typeof(ZNetView), typeof(DungeonGenerator));
                dungeon.GetComponent<ZNetView>().m_persistent = true;
                dungeon.transform.localPosition = new Vector3(0, 5000, 0);
                // The generator lists the room only by name, which is what ties the two prefabs
                // together.
                dungeon.GetComponent<DungeonGenerator>().m_rooms.Add(room);
            }
            GameObject box = Engine.CreateChild(holder, chest, typeof(ZNetView), typeof(Container));
            box.GetComponent<ZNetView>().m_persistent = true;
            // defaults fills the chest before any roll. FullChestDefersItsCommitUntilASlotIsFree
            // passes six items so that no free slot is left.
            box.GetComponent<Container>().m_defaultItems.AddRange(defaults);
            box.transform.localPosition = new Vector3(3, 0, 0);
            var site = new ZoneSystem.ZoneLocation { m_prefabName = location, m_prefab = new SoftReference<GameObject>(prefab) };
            // The chest is the only Container in the placed hierarchy, so GetComponentInChildren
            // finds it whether it sits under the location or under the copied room.
            return ZoneSystem.instance.PlaceLocation(site, new Vector3(640, 0, 640), Quaternion.identity).GetComponentInChildren<Container>();
        }

        static ZDO Zdo(Container chest) => chest.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Matches on the drop prefab's name, so a stack of the item counts the same as a single
        /// item.
        /// </summary>
        static bool Holds(Container chest, string prefab) => chest.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Five frames is what a full grant, commit and confirm round takes in the listen-server
        /// test, so five is the default.
        /// </summary>
        void Open(Container chest, int frames = 5)
        {
            chest.Interact(Host.Player, false, false);
            Host.Frames(frames);
        }

        /// <summary>A request as SendChestRequest writes it, or a reply header.</summary>
        static ZPackage Packet(ZDO chest, long request, byte kind, bool reply = false)
        {
            var packet = new ZPackage();
            // Field order: ZDO id, request id (long), owner revision (int), kind (byte). A reply
            // also carries the data revision as a uint, which the tests read back with ReadUInt.
            packet.Write(chest.m_uid); packet.Write(request); packet.Write((int)chest.OwnerRevision); packet.Write(kind);
            if (reply) packet.Write(chest.DataRevision);
            return packet;
        }

        [Fact]
        public void GeneratedChestGetsItsRoomRewardAndOpensAsRolled()
        {
            // At 100 percent the roll happens during generation, so Done is already 1 right after
            // Place and no open is needed.
            Start(AutoLive + "LegendaryChestPercent = 100\n");
            Container chest = Place("MountainTomb1", FT, "frosttomb_vault");
            Assert.Equal(1, Zdo(chest).GetInt(Done));
            Assert.Equal("Mountain|MountainTomb1|frosttomb_vault|" + FT + "|3", Zdo(chest).GetString(Rule));
            // The chosen item is taken from the log text after "choice=" and must then be in the
            // chest.
            string legendary = Line("CHEST_LEGENDARY_ROLL").Split("choice=")[1];
            Assert.True(Holds(chest, legendary));
            Assert.Contains("source=native-default", Line("CHEST_PAYOUT " + legendary));
            chest.Interact(Host.Player, false, false); // marked rolled, it opens at once
            Line("CHEST_ALREADY_ROLLED");
            Assert.True(InventoryGui.instance.IsContainerOpen());
        }

        [Fact]
        public void OpenOnListenServerIsGrantedCommittedConfirmedThenShown()
        {
            // OpenLive turns native generation off, so this spawned sunken crypt chest stays
            // unrolled until it is opened, and its prefab percent of 100 decides the payout.
            Start(OpenLive);
            Container chest = Host.Spawn<Container>(SC, Near);
            chest.Interact(Host.Player, false, false);
            chest.Interact(Host.Player, false, false); // a second click is absorbed
            // The inventory stays closed until the grant round has finished.
            Assert.False(InventoryGui.instance.IsContainerOpen());
            Host.Frames(5);
            Line("CHEST_NET_OPEN");
            Assert.Contains("evidence=prefab-policy", Line("CHEST_CLASSIFY"));
            Assert.True(Holds(chest, Line("CHEST_ROLL").Split("choice=")[1]));
            Line("LOOT_CUE_SOUND");
            // The chest cue places a timed beam of its own at the chest.
            Assert.Null(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Single(g => g.name == "ULC_LootBeam").transform.parent);
            Assert.Contains("reason=confirmed wrote=True confirmed=True", Line("CHEST_NET_END"));
            Assert.True(InventoryGui.instance.IsContainerOpen());
            Assert.Equal(1, Zdo(chest).GetInt(Done));
            // One 3-second frame moves the clock past the beam's timed destroy, which Engine.Frame
            // carries out once its time is reached.
            Host.Frames(1, 3f);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None), g => g.name == "ULC_LootBeam");
        }

        [Theory]
        [InlineData("Crypt2", "forestcrypt_new_BurialChamber02", FC, "legacy")]
        [InlineData("BFD_Exterior", "BFD_Modular4", BFD, "")]
        [InlineData("BFD_Exterior", "BFD_Modular4", BFD, "proxy")]
        public void DedicatedServerGrantsARemoteOwnerFromSavedRoomsAndConfirmsItsWrite(string location, string room, string prefab, string world)
        {
            Start(OpenLive + "AutoAioOrdinaryTestLive = true\n", dedicated: true);
            Container chest = Place(location, prefab, room);
            ZDO zdo = Zdo(chest);
            if (world == "proxy") ZoneSystem.instance.m_locationInstances.Clear(); // only the location proxy names the site
            if (world == "legacy") // an older world's generator keeps its rooms under per-room keys
            {
                // The generator's record is replaced by an old-style one: s_rooms set to 1, plus
                // room0 keys holding the room name's stable hash, the position and the rotation.
                ZNetView generator = chest.GetComponentInParent<DungeonGenerator>().GetComponent<ZNetView>();
                Vector3 at = generator.transform.position;
                ZDOMan.instance.DestroyZDO(generator.GetZDO());
                ZDO old = Host.Spawn<ZNetView>("DG_ForestCrypt", at).GetZDO();
                old.Set(ZDOVars.s_rooms, 1); old.Set("room0", room.GetStableHashCode()); old.Set("room0_pos", at); old.Set("room0_rot", Quaternion.identity);
            }
            UnityEngine.Object.Destroy(chest.gameObject); // only the far owner has the chest loaded
            // Peer 7 stands in for the far client. After SetOwner(7) its requests come from the
            // chest's owner.
            Host.Net.Connect(7, out ZRpc far);
            ZPackage reply = null;
            far.Register<ZPackage>(ReplyRpc, (rpc, packet) => reply = packet);
            zdo.SetOwner(7);
            far.Invoke(RequestRpc, Packet(zdo, 5, Grant));
            Assert.Equal(zdo.m_uid, reply.ReadZDOID());
            // The reply echoes request id 5 and the owner revision, then gives Granted and the
            // current data revision.
            Assert.Equal((5L, (int)zdo.OwnerRevision, Granted, zdo.DataRevision), (reply.ReadLong(), reply.ReadInt(), reply.ReadByte(), reply.ReadUInt()));
            // Five strings follow the header: biome, location, room, prefab and "2". Both the
            // legacy rows and the proxy rows expect BlackForest.
            Assert.Equal(new[] { "BlackForest", location, room, prefab, "2" }, Enumerable.Range(0, 5).Select(_ => reply.ReadString()));
            Assert.Contains("evidence=server-saved-context", Line("CHEST_CLASSIFY"));
            reply = null;
            far.Invoke(RequestRpc, Packet(zdo, 5, Confirm));
            Assert.Null(reply); // nothing written yet
            // The owner commits and sends its copy of the chest, then asks for confirmation.
            var state = new ZPackage(); zdo.Serialize(state); state.SetPos(0);
            var copy = new ZDO(zdo.m_uid, Vector3.zero, 0, 0); copy.Deserialize(state);
            // The writer and receipt keys are set to the peer id 7 and the request id 5 used
            // above. The copy goes to the server as that peer's ZDOData before Confirm is asked
            // again.
            copy.Set(Done, 1); copy.Set("ULC.v2.chest_writer", 7L); copy.Set("ULC.v2.chest_receipt", 5L);
            var data = new ZPackage(); data.Write(zdo.m_uid); copy.Serialize(data);
            far.Invoke("ZDOData", data);
            far.Invoke(RequestRpc, Packet(zdo, 5, Confirm));
            Assert.Equal(zdo.m_uid, reply.ReadZDOID());
            // Once the write has arrived, Confirm gets a Confirmed reply for the same request id
            // and owner revision.
            Assert.Equal((5L, (int)zdo.OwnerRevision, Confirmed), (reply.ReadLong(), reply.ReadInt(), reply.ReadByte()));
            Line("CHEST_NET_CONFIRMED");
        }

        [Fact]
        public void ServerHoldsAGrantUntilTheCleanUpFindsItsPeerGone()
        {
            Start(OpenLive, dedicated: true);
            ZDO zdo = Zdo(Host.Spawn<Container>(SC, Near));
            ZNetPeer peer = Host.Net.Connect(7, out ZRpc far);
            int replies = 0;
            far.Register<ZPackage>(ReplyRpc, (rpc, packet) => replies++);
            zdo.SetOwner(7);
            far.Invoke(RequestRpc, Packet(zdo, 5, Grant));
            // Request 6 comes while request 5's grant is still held, so it gets no reply; replies
            // stays at 1.
            far.Invoke(RequestRpc, Packet(zdo, 6, Grant));
            Assert.Equal(1, replies); // a second request meets the held grant
            Host.Net.Disconnect(peer);
            // Six 1-second frames pass the 5-second clean-up, which drops the grant of the peer
            // that is gone.
            Host.Frames(6, 1f); // the 5-second clean-up
            // Reconnecting returns a new endpoint, so the reply handler is registered again before
            // request 6 is resent.
            Host.Net.Connect(7, out far);
            far.Register<ZPackage>(ReplyRpc, (rpc, packet) => replies++);
            far.Invoke(RequestRpc, Packet(zdo, 6, Grant));
            Assert.Equal(2, replies);
        }

        [Fact]
        public void ClientIgnoresAStaleReplyCommitsTheGrantAndShowsOnlyWhenConfirmed()
        {
            // Peer 1 plays the server: its handlers keep the latest request packet and any ZDOData
            // the client sends.
            Start(OpenLive, client: true);
            Host.Net.Connect(1, out ZRpc server);
            ZPackage request = null, sent = null;
            server.Register<ZPackage>(RequestRpc, (rpc, packet) => request = packet);
            server.Register<ZPackage>("ZDOData", (rpc, packet) => sent = packet);
            Container chest = Host.Spawn<Container>(SC, Near);
            ZDO zdo = Zdo(chest);
            // A single frame is enough for the client's Grant request to reach the fake server.
            Open(chest, 1);
            Assert.Equal(zdo.m_uid, request.ReadZDOID());
            long id = request.ReadLong();
            Assert.Equal(((int)zdo.OwnerRevision, Grant), (request.ReadInt(), request.ReadByte()));
            // A reply for id + 1 comes first and has to be ignored, leaving the chest without the
            // item. The reply for the real id then puts the item in the chest.
            foreach (long answered in new[] { id + 1, id })
            {
                ZPackage reply = Packet(zdo, answered, Granted, true);
                // The strings are biome, location, an UNRESOLVED room, prefab, "3" and two item
                // names.
                foreach (string text in new[] { "Swamp", "SunkenCrypt4", "UNRESOLVED", SC, "3", "ULC_RotSpear", "ULC_RotSpear" }) reply.Write(text);
                reply.Write(100d); reply.Write(0.5d); reply.Write(false); reply.Write("");
                for (int i = 0; i < 6; i++) reply.Write(i % 2 == 0 ? 0d : 0.5d); // chances 0, rolls 0.5
                server.Invoke(ReplyRpc, reply);
                Host.Frames(1);
                Assert.Equal(answered == id, Holds(chest, "ULC_RotSpear"));
            }
            Assert.Equal(1, zdo.GetInt(Done));
            Assert.NotNull(sent); // the owner's write went to the server
            // The request handler overwrites request on every call, so this packet is now the
            // Confirm request. Its header fields are skipped to reach the kind.
            request.ReadZDOID(); request.ReadLong(); request.ReadInt();
            Assert.Equal(Confirm, request.ReadByte());
            // The grant has already been committed, yet nothing is shown until the Confirmed reply
            // arrives.
            Assert.False(InventoryGui.instance.IsContainerOpen());
            server.Invoke(ReplyRpc, Packet(zdo, id, Confirmed, true));
            Assert.Contains("reason=confirmed", Line("CHEST_NET_END"));
            Assert.True(InventoryGui.instance.IsContainerOpen());
        }

        [Theory]
        [InlineData(true, "StoneHouse3", null, BF, "BlackForest||1", "generation-context")]
        [InlineData(true, "Crypt3", "forestcrypt_room1", FC, "BlackForest|forestcrypt_new_Burialchamber04|2", "generation-context")]
        [InlineData(true, "Hildir_plainsfortress", "fortress_tower_entrance", HH, "Plains|fortress_tower_entrance|4", "generation-context")]
        [InlineData(true, "MountainCave02", "frostcave_hall", MC, "Mountain|UNRESOLVED|2", "generation-context")]
        [InlineData(true, "BFD_Exterior", "BFD_Modular4", BFD, "BlackForest|BFD_Modular4|2", "server-generation-room")]
        [InlineData(true, "StoneHouse4", null, BF, "", null)]
        [InlineData(false, "StoneHouse3", null, BF, "BlackForest||1", "original-parent")]
        [InlineData(false, "Crypt2", "forestcrypt_new_BurialChamber02", FC, "BlackForest|forestcrypt_new_BurialChamber02|2", "original-parent")]
        [InlineData(false, "Crypt3", "forestcrypt_room1", FC, "BlackForest|forestcrypt_room1|2", "crypt-room-consensus")]
        [InlineData(false, "Hildir_plainsfortress", "fortress_tower_entrance", HH, "Plains|fortress_tower_entrance|4", "hildir-tower-entrance")]
        [InlineData(false, "MountainCave02", "frostcave_hall", MC, "Mountain|UNRESOLVED|2", "frost-cave-room")]
        [InlineData(false, "BFD_Exterior", "BFD_Modular4", BFD, "BlackForest|BFD_Modular4|2", "bfd-observed-ordinary-trial")]
        public void ChestTakesTheRuleOfItsScopeAtGenerationOrFirstOpen(bool native, string location, string room, string prefab, string biomeRoomTier, string evidence)
        {
            string[] r = biomeRoomTier.Split('|');
            // A row with a single field, as in "", means no rule is expected. Otherwise, for
            // example, "BlackForest||1" with StoneHouse3 gives
            // "BlackForest|StoneHouse3||TreasureChest_blackforest|1".
            string rule = r.Length == 1 ? "" : string.Join("|", r[0], location, r[1], prefab, r[2]);
            // With native set to false, NativeChestGeneration is off and the rule is chosen at
            // first open instead of at generation.
            Start(AutoLive + "AutoAioOrdinaryTestLive = true\n" + (native ? "" : "NativeChestGeneration = false\n"));
            Container chest = Place(location, prefab, room);
            // A chest that generation already rolled is not opened, so only the other rows
            // exercise classification on open.
            if (Zdo(chest).GetInt(Done) == 0) Open(chest);
            Assert.Equal(rule, Zdo(chest).GetString(Rule));
            // An empty rule means the chest was neither classified nor rolled. The StoneHouse4 row
            // also expects no CHEST_CLASSIFY line at all.
            Assert.Equal(rule == "" ? 0 : 1, Zdo(chest).GetInt(Done));
            if (evidence == null) Assert.Empty(Lines("CHEST_CLASSIFY"));
            else Assert.Contains(Host.Log(), line => line.Contains("evidence=" + evidence));
        }

        [Fact]
        public void OperatorBindingClassifiesAChestWithNoContext()
        {
            Start(Live);
            // The first run only records a spawned chest's ZDO id. The host and its root folder
            // are then removed so the second Start begins fresh.
            string id = Zdo(Host.Spawn<Container>(FC, Near)).m_uid.ToString();
            Host.Dispose();
            Directory.Delete(Host.Root, true);
            // The binding row names the recorded id, so the chest spawned in the fresh world has
            // to get the same id for the binding to apply.
            Start(Live + "[WorldLoot]\nVerifiedChestLive = true\nVerifiedBindings = 424242|" + id + "|BlackForest|Crypt2|ForestCrypt|forestcrypt_room1|" + FC + "||\n");
            Container chest = Host.Spawn<Container>(FC, Near);
            Open(chest);
            Assert.Contains("evidence=operator-binding", Line("CHEST_CLASSIFY"));
            // The rule comes from the binding's fields with "2" as the last field.
            Assert.Equal("BlackForest|Crypt2|forestcrypt_room1|" + FC + "|2", Zdo(chest).GetString(Rule));
        }

        [Theory]
        [InlineData(SC + "\t10.1\t0.1\t10\tv0.2.7\n", "CHEST_LEGACY_HIT", 0)]
        [InlineData(SC + "\t10.1\t0.1\t10.1\tv0.2.7\n", "CHEST_PAYOUT", 1)]
        [InlineData(SC + "\t10\t0\t10\tv0.2.7", "CHEST_LEDGER_BLOCKED", 0)]
        [InlineData(SC + "\t10\t0\t10\n", "CHEST_LEDGER_BLOCKED", 0)]
        public void LedgerOfRewardedChestsBlocksAHitOrADamagedFile(string row, string marker, int done)
        {
            // A percent of 100 makes this spawned chest pay on spawn unless the ledger stops it;
            // the test never calls Open.
            Start(AutoLive + "SunkenCryptChestPrefabPercent = 100\n");
            string ledger = Path.Combine(BepInEx.Paths.ConfigPath, "UniqueLootControl_ChestLedger");
            Directory.CreateDirectory(ledger);
            // The rows differ only as the cases show: the first logs a legacy hit and leaves the
            // chest unrolled, the second pays, and a row missing its final newline or its fifth
            // field blocks the chest.
            File.WriteAllText(Path.Combine(ledger, "424242.tsv"), row);
            Container chest = Host.Spawn<Container>(SC, Near);
            Line(marker);
            Assert.Equal(done, Zdo(chest).GetInt(Done));
        }

        [Theory]
        [InlineData("denied", true)]
        [InlineData("timeout", true)]
        [InlineData("ownership-changed", false)]
        public void OpenThatEndsUnwrittenPaysNothing(string reason, bool shown)
        {
            // For denied, every "= 100" in the config, the sunken crypt percent among them,
            // becomes "= 0".
            Start(reason == "denied" ? OpenLive.Replace("= 100", "= 0") : OpenLive);
            Container chest = Host.Spawn<Container>(SC, Near);
            ZDO zdo = Zdo(chest);
            chest.Interact(Host.Player, false, false);
            // timeout moves ownership to 99 before the first frame. ownership-changed moves it to
            // 99 and back to 1 after that frame.
            if (reason == "timeout") zdo.SetOwner(99);
            Host.Frames(1);
            if (reason == "ownership-changed") { zdo.SetOwner(99); zdo.SetOwner(1); }
            // Seven 1-second frames give each case time to end. Only ownership-changed leaves the
            // inventory closed.
            Host.Frames(7, 1f);
            Assert.Contains("reason=" + reason + " wrote=False", Line("CHEST_NET_END"));
            Assert.Equal(shown, InventoryGui.instance.IsContainerOpen());
            Assert.Equal(0, zdo.GetInt(Done));
            if (reason != "ownership-changed") return;
            Open(chest); // the Cancel released the grant, so a new open is granted
            Assert.Equal(1, zdo.GetInt(Done));
        }

        [Fact]
        public void FullChestDefersItsCommitUntilASlotIsFree()
        {
            Start(AutoLive + "LegendaryChestPercent = 100\n");
            // Six default items leave no free slot, so the roll found at generation is deferred
            // and Done stays 0.
            Container chest = Place("MountainTomb1", FT, "frosttomb_vault", Enumerable.Repeat("ULC_MossFang", 6).ToArray());
            Line("CHEST_DEFER_NO_SLOT");
            Assert.Equal(0, Zdo(chest).GetInt(Done));
            // The first open reuses the recorded generation rule, but it ends on the slot
            // precondition and logs a second deferral.
            Open(chest);
            Line("evidence=recorded-generation-rule");
            Assert.Contains("reason=precondition", Line("CHEST_NET_END"));
            Assert.Equal(2, Lines("CHEST_DEFER_NO_SLOT").Length);
            // Removing two items frees room, so the next open commits, and the second
            // CHEST_NET_END line reports confirmed.
            foreach (var item in chest.GetInventory().GetAllItems().Take(2).ToArray()) chest.GetInventory().RemoveItem(item);
            Open(chest);
            Assert.Equal(1, Zdo(chest).GetInt(Done));
            Assert.Contains("reason=confirmed", Lines("CHEST_NET_END")[1]);
        }
    }
}
