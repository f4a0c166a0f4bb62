/*
 * Runs the server-authoritative chest reward handshake, admin console diagnostics, a Korean text
 * fallback and rare-drop cues. A client sends a Grant request keyed by chest ZDOID, request id and
 * owner revision. The server checks it, reserves a plan in chestGrants and replies. The client
 * keeps the plan in its single pendingOpen slot, later asks the server to Confirm against the
 * receipt stored on the chest ZDO, and then EndChestOpen closes the handshake. The diagnostic
 * commands print the same chest, door and trigger state to the console and the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UniqueLootControl {
    public sealed partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Server side of the handshake. The sender must be the host itself or a peer the session
        /// knows, so requests from unknown peers are dropped.
        /// </summary>
        private void OnChestRequest(long sender, ZPackage msg) {
            // Only the live plugin instance on a server handles requests; clients and stale
            // instances return at once.
            if (Instance != this || chestSession == null || !chestSession.IsServer()
                || ZDOMan.instance == null || (sender != ZNet.GetUID() && chestSession.GetPeer(sender) == null)) return;
            try {
                // Fields are read in a fixed order: id, request, revision, action byte. Anything
                // that writes requests must use the same order.
                ZDOID id = msg.ReadZDOID(); long request = msg.ReadLong(); int revision = msg.ReadInt();
                var action = (ChestRequest)msg.ReadByte(); ZDO data = ZDOMan.instance.GetZDO(id);
                // A missing ZDO, a request id of zero or less, or a revision outside 0 to 65535 is
                // dropped with no reply at all.
                if (data == null || request <= 0 || revision < 0 || revision > 65535) return;
                // Cancel passes the full sender, request and revision key to Release and sends no
                // reply.
                if (action == ChestRequest.Cancel) { chestGrants.Release(id, sender, request, revision); return; }
                if (action == ChestRequest.Confirm) {
                    // Confirm only answers when HasReceipt accepts the done flag, writer and
                    // receipt stored on the chest ZDO for this sender and request. Otherwise there
                    // is no reply and the client keeps waiting.
                    if (ChestTransactions<ZDOID, ChestPlan>.HasReceipt(
                            data.GetInt(ChestDone), data.GetLong(ChestWriter), data.GetLong(ChestReceipt), sender, request)) {
                        chestGrants.Release(id, sender, request, revision);
                        SendChestReply(sender, id, request, revision, ChestReply.Confirmed, data, null);
                        Logger.LogInfo($"[ULC] CHEST_NET_CONFIRMED id={id} request={request} revision={data.DataRevision}");
                    }
                    return;
                }
                // A Grant is refused unless the sender currently owns the chest ZDO with exactly
                // the owner revision it claims, so a request made under earlier ownership gets
                // nothing.
                if (action != ChestRequest.Grant || data.GetOwner() != sender || data.OwnerRevision != revision) return;
                // An already rolled chest and a server that is not payout-ready both get Denied.
                // Only the already rolled case is logged.
                if (data.GetInt(ChestDone) != 0 || !LiveReady()) { SendChestReply(sender, id, request, revision, ChestReply.Denied, data, null); if (data.GetInt(ChestDone) != 0) Logger.LogInfo($"[ULC] CHEST_ALREADY_ROLLED {id}"); return; }
                // A retried request with the same sender, request and revision gets the same
                // reserved plan again, so it is never rolled twice. A request from anyone else
                // while a grant is held gets no reply.
                if (chestGrants.TryGet(id, out var existing)) { if (existing.Matches(sender, request, revision)) SendChestReply(sender, id, request, revision, ChestReply.Granted, data, existing.Plan); return; }
                // The Container is null when the chest is not loaded as an instance on the server.
                // BuildChestPlan receives it either way.
                Container chest = ZNetScene.instance?.FindInstance(id)?.GetComponent<Container>();
                ChestPlan plan = BuildChestPlan(chest, data, false);
                if (plan == null) { SendChestReply(sender, id, request, revision, ChestReply.Denied, data, null); return; }
                // If the reservation fails, nothing is sent.
                if (!chestGrants.TryGrant(id, sender, request, revision, plan)) return;
                Logger.LogInfo($"[ULC] CHEST_NET_GRANT id={id} request={request} ownerRevision={revision} location={plan.Location} room={plan.Room}");
                SendChestReply(sender, id, request, revision, ChestReply.Granted, data, plan);
            } catch (Exception e) { Logger.LogWarning($"[ULC] CHEST_NET_REQUEST_FAILED {e.Message}"); }
        }

        // Grant/Confirm replies and item results share this deterministic transaction envelope.
        // Null item fields are written as empty strings.
        private void SendChestReply(long peer, ZDOID id, long request, int revision, ChestReply reply, ZDO data, ChestPlan plan) {
            // The header is always id, request, revision, reply byte and the ZDO data revision,
            // whatever the reply kind. On the client the data revision becomes the inventory
            // revision.
            var envelope = new ZPackage(); envelope.Write(id); envelope.Write(request); envelope.Write(revision);
            envelope.Write((byte)reply); envelope.Write(data.DataRevision);
            // Plan fields follow only when a plan is passed, as with Granted replies. Their order
            // must match the object initializer in OnChestReply field for field.
            if (plan != null) {
                envelope.Write(plan.Biome); envelope.Write(plan.Location); envelope.Write(plan.Room); envelope.Write(plan.Prefab);
                envelope.Write(plan.Tier); envelope.Write(plan.Item ?? ""); envelope.Write(plan.Pool);
                envelope.Write(plan.Chance); envelope.Write(plan.Roll); envelope.Write(plan.Puzzle);
                envelope.Write(plan.LegendaryItem ?? ""); envelope.Write(plan.LegendaryChance); envelope.Write(plan.LegendaryRoll);
                envelope.Write(plan.Materials.EssenceChance); envelope.Write(plan.Materials.EssenceRoll);
                envelope.Write(plan.Materials.AuraChance); envelope.Write(plan.Materials.AuraRoll);
            }
            // The host answers its own request by calling the reply handler directly. SetPos(0)
            // rewinds the package written above so reading starts at the header.
            if (peer == ZNet.GetUID()) { envelope.SetPos(0); OnChestReply(peer, envelope); }
            else chestSession.GetPeer(peer)?.m_rpc.Invoke(ReplyRollRpc, envelope);
        }

        /// <summary>
        /// Client side. Only replies from the server peer are accepted, and a sender of 0 is
        /// refused.
        /// </summary>
        private void OnChestReply(long sender, ZPackage msg) {
            if (Instance != this || chestSession == null || sender == 0 || sender != ServerPeerId()) return;
            try {
                ZDOID id = msg.ReadZDOID(); long request = msg.ReadLong(); int revision = msg.ReadInt();
                var reply = (ChestReply)msg.ReadByte(); uint inventory = msg.ReadUInt(); PendingOpen open = pendingOpen;
                // A reply must match the one pending open by ZDOID, request id and owner revision,
                // so late replies to an earlier open are ignored.
                if (open == null || !id.Equals(open.Data.m_uid) || request != open.Request || revision != open.Revision) return;
                // Confirmed only counts after this client has written the result. It clears the
                // unconfirmed-write entry and ends the open as confirmed.
                if (reply == ChestReply.Confirmed && open.Wrote) { unconfirmedWrites.Remove(id); EndChestOpen(open, true, "confirmed"); return; }
                // Once written, any Granted or Denied reply that arrives late is ignored.
                if (open.Wrote) return;
                if (reply == ChestReply.Denied) { EndChestOpen(open, false, "denied"); return; }
                // Only the first Granted reply fills in the plan, so duplicates from retried
                // requests change nothing.
                if (reply != ChestReply.Granted || open.Plan != null) return;
                open.InventoryRevision = inventory;
                open.Plan = new ChestPlan {
                    Biome = msg.ReadString(), Location = msg.ReadString(), Room = msg.ReadString(), Prefab = msg.ReadString(),
                    Tier = msg.ReadString(), Item = msg.ReadString(), Pool = msg.ReadString(),
                    Chance = msg.ReadDouble(), Roll = msg.ReadDouble(), Puzzle = msg.ReadBool(),
                    // Read in the sender's exact byte order.
                    LegendaryItem = msg.ReadString(), LegendaryChance = msg.ReadDouble(), LegendaryRoll = msg.ReadDouble(),
                    Materials = new MaterialRolls {
                        EssenceChance = msg.ReadDouble(), EssenceRoll = msg.ReadDouble(),
                        AuraChance = msg.ReadDouble(), AuraRoll = msg.ReadDouble()
                    }
                };
            } catch (Exception e) { Logger.LogWarning($"[ULC] CHEST_NET_REPLY_FAILED {e.Message}"); }
        }

        /// <summary>
        /// Clears the pending slot before anything else. A Cancel goes out only when nothing was
        /// written, so the server can release its reservation.
        /// </summary>
        private void EndChestOpen(PendingOpen open, bool confirmed, string reason, bool show = true) {
            pendingOpen = null;
            if (!open.Wrote) SendChestRequest(open, ChestRequest.Cancel);
            ZNetView view = open.Chest == null ? null : ChestView(open.Chest);
            // The chest counts as current only while its view is valid and still points at the
            // same ZDO the open began with.
            bool current = view != null && view.IsValid() && view.GetZDO() == open.Data;
            bool shown = ChestTransactions<ZDOID, ChestPlan>.CanShow(open.Wrote, confirmed);
            Logger.LogInfo($"[ULC] CHEST_NET_END id={open.Data.m_uid} request={open.Request} reason={reason} wrote={open.Wrote} confirmed={confirmed}");
            // The inventory opens only when CanShow allows it and the chest is still current.
            // After a write, this client must also still own the ZDO at the same owner revision.
            if (show && shown && current && Player.m_localPlayer != null && InventoryGui.instance != null
                && (!open.Wrote || (view.IsOwner() && open.Data.OwnerRevision == open.Revision)))
                InventoryGui.instance.Show(open.Chest);
        }

        /// <summary>
        /// Registers the three admin commands. If registration fails, the failure is logged and the
        /// plugin carries on without them.
        /// </summary>
        private void InstallDiagnostics() {
            try {
                new Terminal.ConsoleCommand("ulc_status", "Show ULC version and hook readiness.", PrintStatus, false, false, false, false, false, false);
                new Terminal.ConsoleCommand("ulc_inspect", "Describe the targeted chest, altar, or door.", InspectTarget, false, false, false, false, false, false);
                new Terminal.ConsoleCommand("ulc_scan", "List nearby loaded chests and puzzle objects. Usage: ulc_scan [metres, 1-64]", ScanNearby, false, false, false, false, false, false);
            } catch (Exception e) { Logger.LogWarning($"[ULC] DIAGNOSTIC_COMMANDS_UNAVAILABLE {e.Message}"); }
        }

        /// <summary>
        /// Prints one line of version, world and readiness flags, so a maintainer can see which
        /// hooks failed to install.
        /// </summary>
        private static void PrintStatus(Terminal.ConsoleEventArgs args) {
            Plugin plugin = Instance;
            if (plugin == null) return;
            Version version = typeof(Plugin).Assembly.GetName().Version;
            plugin.PrintDiagnostic(args,
                $"version={version} world={plugin.WorldId() ?? "none"} ready={plugin.patchReady} payout={plugin.LiveReady()} "
                + $"auditOnly={plugin.auditOnly.Value} chestOpen={plugin.chestReady} chestGeneration={plugin.nativeChestReady} autoChest={plugin.autoChestLive.Value} "
                + $"puzzle={plugin.puzzleAuditReady} legacyFilter={plugin.legacyDropReady} crafting={plugin.craftGuardReady} "
                + $"chestNetworkWorld={plugin.chestSession != null} pendingChest={plugin.pendingOpen?.Data.m_uid.ToString() ?? "none"} "
                + $"death={plugin.deathScopeInstalled} awake={plugin.awakeInstalled} split={plugin.splitHookReady} spawn={plugin.spawnScopeInstalled} breeding={plugin.breedingReady} provenanceFault={plugin.provenanceFault}");
        }

        /// <summary>
        /// Checks the hovered object in the order chest, door, puzzle trigger, searching parents.
        /// The first match wins, so a chest inside a door hierarchy is reported as a chest.
        /// </summary>
        private static void InspectTarget(Terminal.ConsoleEventArgs args) {
            Plugin plugin = Instance;
            if (plugin == null) return;
            try {
                Player player = Player.m_localPlayer;
                GameObject hover = player == null ? null : player.GetHoverObject();
                if (hover != null) {
                    Container chest = hover.GetComponentInParent<Container>();
                    if (chest != null) { plugin.DescribeChest(args, chest, null); return; }
                    Door door = hover.GetComponentInParent<Door>();
                    if (door != null) { plugin.DescribeDoor(args, door); return; }
                    foreach (Component component in hover.GetComponentsInParent<Component>())
                        if (component != null && IsPuzzleTrigger(component)) { plugin.DescribeTrigger(args, component); return; }
                }
                plugin.PrintDiagnostic(args, "No supported target. Use ulc_scan 24 to inspect nearby loaded objects.");
            } catch (Exception e) { plugin.PrintDiagnostic(args, "inspect_failed=" + e.Message); }
        }

        /// <summary>
        /// Triggers are matched by full type-name string, so this needs no compile-time reference
        /// to the assemblies that define them.
        /// </summary>
        private static bool IsPuzzleTrigger(Component component) {
            string typeName = component.GetType().FullName;
            return typeName == "Forbidden_Catacombs.AltarDoor" || typeName == "More_World_Locations_AIO.Dungeons.AttachPuzzle";
        }

        private static void ScanNearby(Terminal.ConsoleEventArgs args) {
            Plugin plugin = Instance;
            if (plugin == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) { plugin.PrintDiagnostic(args, "Join a world before scanning."); return; }
            int radius = 24;
            // Args[0] is the command name. More than one argument, or a value that is not plain
            // digits in 1 to 64, prints usage. NumberStyles.None rejects signs and spaces. For
            // example, "ulc_scan 30" gives 30, while "ulc_scan 0" or "ulc_scan 65" print usage.
            if (args.Args.Length > 2 || args.Args.Length == 2 && (!int.TryParse(args.Args[1], NumberStyles.None, CultureInfo.InvariantCulture, out radius) || radius < 1 || radius > 64)) {
                plugin.PrintDiagnostic(args, "Usage: ulc_scan [metres, 1-64]");
                return;
            }
            try {
                Vector3 origin = player.transform.position;
                // Distances are compared squared. With the default radius of 24 the limit is 576,
                // so no square roots are taken.
                int squared = radius * radius;
                // Loaded containers are sorted nearest first. The header reports the full count,
                // but only the first 24 are described.
                var chests = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                    .Select(chest => (Chest: chest, Distance: (chest.transform.position - origin).sqrMagnitude))
                    .Where(entry => entry.Distance <= squared).OrderBy(entry => entry.Distance).ToArray();
                plugin.PrintDiagnostic(args, $"scan world={plugin.WorldId()} origin={ExactPosition(origin)} radius={radius} loadedContainers={chests.Length} shown={Math.Min(24, chests.Length)}");
                // Room objects are fetched once and shared by every DescribeChest call. This is
                // skipped when there are no chests or no room type was found.
                UnityEngine.Object[] rooms = chests.Length == 0 || plugin.roomType == null ? null : UnityEngine.Object.FindObjectsByType(plugin.roomType, FindObjectsSortMode.None);
                foreach (var entry in chests.Take(24)) plugin.DescribeChest(args, entry.Chest, rooms);
                // Column 2 of a puzzle row names a trigger type. Names that do not resolve to a
                // Component type are skipped, and at most 8 triggers are listed per type.
                foreach (string[] row in plugin.puzzleRows) {
                    Type trigger = AccessTools.TypeByName(row[2]);
                    if (trigger == null || !typeof(Component).IsAssignableFrom(trigger)) continue;
                    foreach (Component component in UnityEngine.Object.FindObjectsByType(trigger, FindObjectsSortMode.None).OfType<Component>()
                        .Where(x => (x.transform.position - origin).sqrMagnitude <= squared).Take(8))
                        plugin.DescribeTrigger(args, component);
                }
                // Only doors whose registered prefab appears in column 4 of some puzzle row are
                // listed, at most 8 in total.
                foreach (Door door in UnityEngine.Object.FindObjectsByType<Door>(FindObjectsSortMode.None)
                    .Where(x => (x.transform.position - origin).sqrMagnitude <= squared)
                    .Where(x => plugin.puzzleRows.Any(r => r[4] == plugin.RegisteredPrefab(plugin.PuzzleDoorZdo(x)))).Take(8))
                    plugin.DescribeDoor(args, door);
            } catch (Exception e) { plugin.PrintDiagnostic(args, "scan_failed=" + e.Message); }
        }

        /// <summary>
        /// Rebuilds the chest's classification for display. Chests are only classified here, never
        /// changed.
        /// </summary>
        private void DescribeChest(Terminal.ConsoleEventArgs args, Container chest, UnityEngine.Object[] loadedRooms) {
            ZDO data = ChestView(chest)?.GetZDO();
            string prefab = RegisteredPrefab(data);
            Vector3 position = chest.transform.position;
            string[] locations = PlacedLocations(position, out bool incomplete, out _);
            string[] rooms = ObserveRooms(chest, out string parent, loadedRooms);
            // A location is used only when exactly one placed location covers the chest and the
            // lookup is complete. Otherwise it stays null and the result becomes location-unresolved.
            string location = locations.Length == 1 && !incomplete ? locations[0] : null;
            // A chest is excluded when its prefab starts with "piece_", ignoring case, or when an
            // excluded row names both this location and this prefab.
            bool excluded = prefab != null && (prefab.StartsWith("piece_", StringComparison.OrdinalIgnoreCase)
                || excludedRows.Any(row => row[1] == location && row[4] == prefab));
            // A row matches on prefab and either the same location, or any catacomb location when
            // the chest itself sits in a catacomb.
            string[][] matches = chestRows.Where(row => row[4] == prefab
                && (row[1] == location || RewardPolicy.IsCatacombLocation(row[1]) && RewardPolicy.IsCatacombLocation(location))).ToArray();
            string state = data == null ? "no-zdo" : ChestState(data);
            // Base result, in order of precedence: excluded, location-unresolved, no-table-row,
            // table-candidate. Later checks can replace it.
            string result = excluded ? "excluded" : location == null ? "location-unresolved" : matches.Length == 0 ? "no-table-row" : "table-candidate";
            // The tower-entrance and frost-cave overrides apply only when exactly one room is seen
            // and the parent room is absent or is that same room.
            if (!excluded && rooms.Length == 1 && (parent == null || parent == rooms[0])) {
                string[] entrance = RewardPolicy.HildirTowerEntranceRule(chestRows, location, rooms[0], prefab);
                if (entrance != null) { matches = new[] { entrance }; result = "hildir-tower-entrance"; }
                // Checked after the entrance rule, so a chest that meets both is reported as
                // frost-cave-t2 while keeping the entrance row in its rules.
                if (RewardPolicy.IsFrostCaveChest(location, rooms[0], prefab)) result = "frost-cave-t2";
            }
            if (!excluded && data != null && prefab == RewardPolicy.CatacombT4Rule[4] && data.GetInt(CatacombChestUnlocked) == 1) result = "catacomb-t4-unlocked";
            string serverRule = data?.GetString(ChestRule, "") ?? "";
            // A rule the server has stored on the ZDO overrides every result above.
            if (serverRule.Length != 0) result = "server-classified";
            // Each matching row is printed as column 3, then T with column 5, then @ with column 6
            // and %.
            PrintDiagnostic(args, "chest id=" + (data?.m_uid.ToString() ?? "none") + " prefab=" + (prefab ?? "unknown")
                + " pos=" + ExactPosition(position) + " locations=" + string.Join(",", locations) + " rooms=" + string.Join(",", rooms)
                + " parent=" + (parent ?? "none") + " " + state + " result=" + result
                + " rules=" + string.Join(",", matches.Select(r => r[3] + ":T" + r[5] + "@" + r[6] + "%"))
                + " " + $"ownerRevision={data?.OwnerRevision} serverRule={(serverRule.Length == 0 ? "none" : serverRule)} receipt={data?.GetLong(ChestReceipt) ?? 0L}");
        }

        /// <summary>
        /// Reads the trigger's offeringItem and targetDoor fields by reflection. Missing fields or
        /// null values print as "none" and "unresolved" rather than failing.
        /// </summary>
        private void DescribeTrigger(Terminal.ConsoleEventArgs args, Component component) {
            Type type = component.GetType();
            GameObject offering = AccessTools.Field(type, "offeringItem")?.GetValue(component) as GameObject;
            Door door = AccessTools.Field(type, "targetDoor")?.GetValue(component) as Door;
            string doorPosition = door == null ? "unresolved" : ExactPosition(door.transform.position);
            PrintDiagnostic(args, "trigger=" + component.gameObject.name + " pos=" + ExactPosition(component.transform.position)
                + " offering=" + (offering?.name ?? "none") + " doorPos=" + doorPosition);
        }

        private void DescribeDoor(Terminal.ConsoleEventArgs args, Door door) {
            ZDO data = PuzzleDoorZdo(door);
            // The door state is read from the ZDO only once puzzle auditing is ready. Otherwise it
            // prints "unknown".
            string state = data == null || !puzzleAuditReady ? "unknown" : data.GetInt(puzzleDoorStateKey).ToString(CultureInfo.InvariantCulture);
            PrintDiagnostic(args, "door=" + (RegisteredPrefab(data) ?? door.gameObject.name) + " id=" + (data?.m_uid.ToString() ?? "none")
                + " pos=" + ExactPosition(door.transform.position) + " state=" + state);
        }

        /// <summary>
        /// Every diagnostic goes to the log, and also to the console when a console context exists.
        /// </summary>
        private void PrintDiagnostic(Terminal.ConsoleEventArgs args, string message) { args.Context?.AddString(message); Logger.LogInfo($"[ULC] DIAGNOSTIC {message}"); }

        // Specific last postfix ensures an existing vanilla/translation plugin still wins when
        // it has produced a valid non-fallback string.  Neighboring vanilla codes are untouched.
        private void InstallKoreanFallback() {
            try {
                // The method must exist with a string return type. Otherwise this throws, the
                // catch logs it, and no postfix is installed.
                MethodInfo translate = AccessTools.DeclaredMethod(typeof(Localization), "Translate", new[] { typeof(string) });
                if (translate == null || translate.ReturnType != typeof(string)) throw new MissingMethodException("Localization.Translate(string)");
                harmony.Patch(translate, postfix: new HarmonyMethod(typeof(Plugin), nameof(TranslateKoreanFallback)) { priority = Priority.Last });
                Logger.LogInfo("[ULC] HOOK_INSTALLED korean-fallback");
            } catch (Exception e) { Logger.LogWarning($"[ULC] KOREAN_FALLBACK_UNAVAILABLE {e.Message}"); }
        }

        /// <summary>
        /// __0 is the key being translated. The value is replaced only when the result is still the
        /// English fallback or the bracketed key "[key]" and Korean is selected. For example, an
        /// unknown key "x" that came back as "[x]" becomes its Korean text.
        /// </summary>
        private static void TranslateKoreanFallback(Localization __instance, string __0, ref string __result) {
            if (__0 == null || !KoreanFallback.TryGetValue(__0, out var fallback)) return;
            if ((__result == fallback.English || __result == "[" + __0 + "]") && __instance.GetSelectedLanguage() == "Korean")
                __result = fallback.Korean;
        }

        // Returns 0 ordinary, 1 rule-listed, 2 legendary.
        internal int GradeForPrefab(string prefab) => string.IsNullOrEmpty(prefab) || prefab == "AbsolcaliburExpired" ? 0
            : prefab == "AbsolcaliburRestored" || prefab == "Absolcalibur" || prefab == "CultivationGuide" || prefab == "UniqueWeapons_Katana003"
                || prefab == DeathSentencePrefab || prefab == "UniqueWeapons_Yongrin" || prefab == "UniqueWeapons_Boundary" || legendaryPool != null && Array.IndexOf(legendaryPool, prefab) >= 0 ? LegendaryVisual
            : rules != null && rules.Items.ContainsKey(prefab) ? UniqueVisual : 0;

        /// <summary>
        /// Installs three postfixes. There is no try here, so a failed patch throws to the caller.
        /// </summary>
        private void InstallLootPresentation() {
            // The cue RPC is registered in ZNet.Awake, so it is registered again for each new
            // network session.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNet), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(RegisterLootCue)));
            // Both the periodic update and player drops refresh the beam through the same postfix.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "SlowUpdate"), postfix: new HarmonyMethod(typeof(Plugin), nameof(UpdateLootBeam)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "OnPlayerDrop"), postfix: new HarmonyMethod(typeof(Plugin), nameof(UpdateLootBeam)));
        }

        /// <summary>
        /// The registered types Vector3, int and bool must match the position, grade and chest flag
        /// that SendLootCue sends.
        /// </summary>
        private static void RegisterLootCue() {
            try { ZRoutedRpc.instance.Register<Vector3, int, bool>(LootCueRpc, ReceiveLootCue); }
            catch (Exception e) { Instance.LogPresentationFailure(e); }
        }

        /// <summary>
        /// Monster drops that are not a loot grade get no cue and no beam. Any failure is logged,
        /// not thrown.
        /// </summary>
        private void PresentMonsterLoot(ItemDrop drop) {
            try {
                int grade = GradeForDrop(drop);
                if (!IsLootGrade(grade)) return;
                // False marks the cue as coming from a monster drop rather than a chest.
                SendLootCue(drop.transform.position, grade, false);
                UpdateLootBeam(drop);
            } catch (Exception e) { LogPresentationFailure(e); }
        }

        /// <summary>
        /// The grade is checked again here, so any other caller is filtered too. Target 0L sends
        /// the routed RPC to every peer, including the sender.
        /// </summary>
        private void SendLootCue(Vector3 position, int grade, bool chest) {
            if (!IsLootGrade(grade)) return;
            try { ZRoutedRpc.instance?.InvokeRoutedRPC(0L, LootCueRpc, position, grade, chest); }
            catch (Exception e) { LogPresentationFailure(e); }
        }
    }
}
