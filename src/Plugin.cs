/*
 * Decides which reward-table row, if any, governs a chest, and runs the exchange that lets one
 * player open it with that reward. Harmony prefixes on location spawning and dungeon room
 * placement keep a static generation scope, which MatchGeneratedChest reads while a chest is
 * created. For chests met only when first opened, ObserveChestContext infers the same row from
 * placed locations, parent objects and room bounds. CheckLegacyChest reads a per-world ledger file
 * of chests already rewarded. ChestOpened hands a chest open to BeginChestOpen, and
 * UpdateChestNetwork drives the resulting pending open through ownership checks, a local commit
 * and server requests until it ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UniqueLootControl;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Infers the reward row for a chest at its first open and returns it only when the evidence
    /// picks exactly one row ("strong"); otherwise it returns null. Rows are compared by column:
    /// r[1] location, r[2] dungeon, r[3] room ("" for field rows, "UNRESOLVED" when unknown), r[4]
    /// prefab for excluded rows. Each fallback below runs only while no earlier step has reached a
    /// strong result, so their order sets precedence. Every call logs a CHEST_CONTEXT line, and any
    /// exception gives null.
    /// </summary>
    private string[]? ObserveChestContext(
        Container chest,
        string name,
        string id,
        string[][] candidates
    )
    {
        // Skips the costly scan unless a candidate row exists, the chest is the Hildir heath
        // chest, or audit is on and the prefab name contains "chest" in any case.
        if (
            candidates.Length == 0
            && name != "TreasureChest_heath_hildir"
            && (!chestAudit.Value || name.IndexOf("chest", StringComparison.OrdinalIgnoreCase) < 0)
        )
        {
            return null;
        }
        try
        {
            string[] locations = PlacedLocations(
                chest.transform.position,
                out bool incomplete,
                out float anchorDistance
            );
            // parentRoom comes from the chest's transform parents, while roomHits lists every room
            // whose bounds contain the chest, so several hits mean overlapping rooms.
            string[] roomHits = ObserveRooms(chest, out string? parentRoom, null);
            List<string> parents = new();
            for (Transform parent = chest.transform.parent; parent != null; parent = parent.parent)
            {
                parents.Add(CleanContextName(parent.gameObject.name));
            }
            // A location counts only when the placement lookup is complete and found exactly one;
            // two overlapping locations leave it null, and then no row can match.
            string? location = locations.Length == 1 && !incomplete ? locations[0] : null;
            bool parentLocation = location != null && parents.Contains(location, StringComparer.Ordinal);
            string? room = parentRoom ?? (roomHits.Length == 1 ? roomHits[0] : null);
            // A field row (empty dungeon and room) needs no room evidence at all and the location
            // among the chest's parents; a dungeon row needs its room to equal the chosen room.
            string[][] matches = candidates
                .Where(r =>
                    r[1] == location
                    && r[3] != "UNRESOLVED"
                    && (
                        (r[2] == "" && r[3] == "" && room == null && roomHits.Length == 0 && parentLocation)
                        || (r[2] != "" && r[3] != "" && r[3] == room)
                    )
                )
                .ToArray();
            bool excluded = location != null
                && excludedRows.Any(r => r[1] == location && r[4] == name);
            bool puzzleSite = location != null
                && (RewardPolicy.IsCatacombLocation(location) || puzzleRows.Any(r => r[1] == location));
            string evidence = "none";
            // A room row is strong only when the room comes from the parent chain, not from bounds
            // alone, and no second bounds hit contradicts it.
            bool strong = matches.Length == 1
                && !excluded
                && !puzzleSite
                && (
                    matches[0][3] == ""
                        ? parentLocation
                        : parentRoom != null && parentRoom == matches[0][3] && roomHits.Length <= 1
                );
            if (strong)
            {
                evidence = "original-parent";
            }
            // This also proves roomHits has exactly one entry, and because && short-circuits,
            // every later roomHits[0] is read only after roomAgrees has held.
            bool roomAgrees = roomHits.Length == 1 && (parentRoom == null || parentRoom == roomHits[0]);
            // Above height 3000 with no placed location, the chest is resolved from its single
            // bounds room alone, with no location passed to the policy.
            if (
                !strong
                && !incomplete
                && locations.Length == 0
                && chest.transform.position.y > 3000f
                && roomAgrees
            )
            {
                string[]? resolved = RewardPolicy.ResolveOrdinaryChest(
                    candidates,
                    name,
                    null,
                    roomHits[0],
                    excludedRows,
                    IsPuzzleChestSite
                );
                if (resolved != null)
                {
                    matches = [resolved];
                    strong = true;
                    evidence = "observed-room-policy";
                }
            }
            // The pattern binds hildir only when the rule returns a row, so a null result leaves
            // matches unchanged.
            if (
                !strong
                && !excluded
                && !puzzleSite
                && roomAgrees
                && RewardPolicy.HildirTowerEntranceRule(chestRows, location, roomHits[0], name)
                    is { } hildir
            )
            {
                matches = [hildir];
                strong = true;
                evidence = "hildir-tower-entrance";
            }
            if (
                !strong
                && !excluded
                && !puzzleSite
                && roomAgrees
                && RewardPolicy.IsFrostCaveChest(location, roomHits[0], name)
            )
            {
                matches = [RewardPolicy.FrostCaveT2Rule];
                strong = true;
                evidence = "frost-cave-room";
            }
            // The next two fallbacks need a single, complete location.
            if (!strong && !excluded && !puzzleSite && location != null && !incomplete)
            {
                // A Black Forest chest below 3000 and within 24 units of the location anchor, with
                // no room evidence, takes the only Black Forest field row of that location.
                if (
                    name == "TreasureChest_blackforest"
                    && RewardPolicy.IsObservedBlackForestField(location)
                    && chest.transform.position.y < 3000f
                    && anchorDistance <= 24f
                    && room == null
                    && roomHits.Length == 0
                )
                {
                    string[][] field = candidates
                        .Where(r => r[1] == location && r[2] == "" && r[3] == "" && r[0] == "BlackForest")
                        .ToArray();
                    if (field.Length == 1)
                    {
                        matches = field;
                        strong = true;
                        evidence = "observed-field-zone-proximity";
                    }
                }
                // For Crypt2 to Crypt4, a chest in room1, or one that already had a single direct
                // match, gets the shared rule when every row of the location agrees on biome,
                // dungeon and columns 5 and 6 and has a resolved room.
                if (
                    location is "Crypt2" or "Crypt3" or "Crypt4"
                    && name == "TreasureChest_forestcrypt"
                    && chest.transform.position.y > 3000f
                    && roomAgrees
                    && (roomHits[0] == "forestcrypt_room1" || matches.Length == 1)
                )
                {
                    string[][] rows = candidates.Where(r => r[1] == location).ToArray();
                    if (
                        rows.Length != 0
                        && rows.All(r =>
                            r[0] == "BlackForest"
                            && r[2] == "ForestCrypt"
                            && r[3] != ""
                            && r[3] != "UNRESOLVED"
                            && r[5] == rows[0][5]
                            && r[6] == rows[0][6]
                        )
                    )
                    {
                        // The row is cloned before its room is overwritten, so the shared
                        // candidate table keeps its own value.
                        string[] consensus = (string[])rows[0].Clone();
                        consensus[3] = roomHits[0];
                        matches = [consensus];
                        strong = true;
                        evidence = "crypt-room-consensus";
                    }
                }
            }
            // Special case that is reached only on a puzzle site: BFD_Exterior chests in one of
            // six listed rooms within 64 units of the anchor.
            if (
                !strong
                && !excluded
                && puzzleSite
                && location == "BFD_Exterior"
                && name == "BFD_chest_loot"
                && chest.transform.position.y > 3000f
                && roomAgrees
                && (roomHits[0] is "BFD_Modular4" or "BFD_MainEntrance2" or "BFD_Modular2"
                    or "BFD_Modular5" or "BFD_Modular7" or "BFD_Modular9")
                && anchorDistance <= 64f
            )
            {
                string[][] bfd = candidates
                    .Where(r =>
                        r[0] == "BlackForest"
                        && r[1] == location
                        && r[2] == "Underground Ruins"
                        && r[3] == "UNRESOLVED"
                        && r[5] == "2"
                        && r[6] == "9"
                    )
                    .ToArray();
                // Needs the location's only candidate row to be the single UNRESOLVED row, so no
                // other rule at this location can be shadowed.
                if (bfd.Length == 1 && candidates.Count(r => r[1] == location) == 1)
                {
                    string[] trial = (string[])bfd[0].Clone();
                    trial[3] = roomHits[0];
                    matches = [trial];
                    // Only two of the six rooms, within 48 units, are approved. Example:
                    // BFD_Modular2 at 30 units stays unapproved and logs
                    // "bfd-new-room-audit-only". BFD_Modular4 at 40 units is approved, and becomes
                    // strong only when aioOrdinaryLive is on; otherwise it is logged as
                    // audit-only.
                    bool approved = (roomHits[0] is "BFD_Modular4" or "BFD_MainEntrance2")
                        && anchorDistance <= 48f;
                    strong = aioOrdinaryLive.Value && approved;
                    evidence = strong
                        ? "bfd-observed-ordinary-trial"
                        : approved
                            ? "bfd-ordinary-audit-only"
                            : "bfd-new-room-audit-only";
                }
            }
            Logger.LogInfo(
                $"[ULC] CHEST_CONTEXT id={id} source=first-open locations={string.Join(",", locations)} "
                    + $"incomplete={incomplete} parents={string.Join(",", parents)} parentRoom={parentRoom ?? "none"} "
                    + $"boundsRooms={string.Join(",", roomHits)} anchorDistance={anchorDistance:F2} "
                    + $"matches={matches.Length} excluded={excluded} puzzleSite={puzzleSite} "
                    + $"strong={strong} evidence={evidence}"
            );
            // Matches that did not lead to a strong result are still logged, so audit-only trials
            // and ambiguous rows can be seen.
            foreach (string[] match in matches)
            {
                Logger.LogInfo("[ULC] CHEST_CONTEXT_MATCH id=" + id + " " + string.Join("|", match.Take(7)));
            }
            // With strong true, matches always holds the single chosen row at index 0.
            return strong ? matches[0] : null;
        }
        catch (Exception exception)
        {
            Logger.LogWarning(
                $"[ULC] CHEST_CONTEXT_UNAVAILABLE id={id} {exception.GetType().Name}: {exception.Message}"
            );
            return null;
        }
    }

    /// <summary>
    /// Patches location spawning and room placement, each with its own prefix and the same
    /// finalizer. The finalizer runs even when the original method throws, so a failed spawn cannot
    /// leave a stale scope behind for later chests. A missing target method throws here rather than
    /// leaving chests without context.
    /// </summary>
    private void InstallChestGenerationScopes(Harmony harmony)
    {
        MethodInfo spawnLocation = AccessTools.DeclaredMethod(
            typeof(ZoneSystem),
            "SpawnLocation",
            [
                typeof(ZoneSystem.ZoneLocation),
                typeof(int),
                typeof(Vector3),
                typeof(Quaternion),
                typeof(ZoneSystem.SpawnMode),
                typeof(List<GameObject>),
                typeof(bool),
            ]
        );
        MethodInfo placeRoom = AccessTools.DeclaredMethod(
            typeof(DungeonGenerator),
            "PlaceRoom",
            [
                typeof(DungeonDB.RoomData),
                typeof(Vector3),
                typeof(Quaternion),
                typeof(RoomConnection),
                typeof(ZoneSystem.SpawnMode),
            ]
        );
        if (spawnLocation is null || placeRoom is null)
        {
            throw new MissingMethodException("ZoneSystem.SpawnLocation / DungeonGenerator.PlaceRoom");
        }
        HarmonyMethod restore = new(typeof(Plugin), nameof(RestoreGenerationScope));
        harmony.Patch(
            spawnLocation,
            new HarmonyMethod(typeof(Plugin), nameof(EnterLocationScope)),
            finalizer: restore
        );
        harmony.Patch(
            placeRoom,
            new HarmonyMethod(typeof(Plugin), nameof(EnterRoomScope)),
            finalizer: restore
        );
    }

    /// <summary>
    /// Harmony prefix: __0, __2 and __4 bind by position to the zone location, spawn position and
    /// spawn mode. The outer scope is saved in __state for the finalizer, and the scope is cleared
    /// first, so chests spawned while the plugin is not ready, in client mode, or for a nameless
    /// location get no scope rather than an inherited one.
    /// </summary>
    private static void EnterLocationScope(
        ZoneSystem.ZoneLocation __0,
        Vector3 __2,
        ZoneSystem.SpawnMode __4,
        out ScopeState __state
    )
    {
        __state = new ScopeState
        {
            Previous = generationScope,
            Entered = true,
        };
        generationScope = null;
        Plugin? plugin = Instance;
        if (
            plugin == null
            || !plugin.nativeChestReady
            || !plugin.patchReady
            || !plugin.modEnabled.Value
            || (!plugin.autoChestLive.Value && !plugin.chestAudit.Value)
            || __4 == ZoneSystem.SpawnMode.Client
        )
        {
            return;
        }
        try
        {
            string? location = plugin.LocationName(__0);
            if (!string.IsNullOrEmpty(location))
            {
                generationScope = new ChestGenerationScope
                {
                    Location = location,
                    LocationPosition = __2,
                    Mode = __4,
                };
            }
        }
        catch (Exception exception)
        {
            plugin.Logger.LogWarning("[ULC] CHEST_LOCATION_SCOPE_FAILED " + exception.Message);
        }
    }

    /// <summary>
    /// Builds a room scope inside the current location scope. With no enclosing scope, or in client
    /// mode, the scope stays null. Because it copies only the location fields from the previous
    /// scope, a nested room placement replaces the room instead of stacking on it.
    /// </summary>
    private static void EnterRoomScope(
        DungeonDB.RoomData __0,
        Vector3 __1,
        Quaternion __2,
        ZoneSystem.SpawnMode __4,
        out ScopeState __state
    )
    {
        __state = new ScopeState
        {
            Previous = generationScope,
            Entered = true,
        };
        generationScope = null;
        ChestGenerationScope? location = __state.Previous;
        if (location is null || __4 == ZoneSystem.SpawnMode.Client)
        {
            return;
        }
        try
        {
            generationScope = new ChestGenerationScope
            {
                Location = location.Location,
                LocationPosition = location.LocationPosition,
                Room = CleanContextName(__0?.RoomInPrefab?.gameObject.name),
                RoomPosition = __1,
                RoomRotation = __2,
                InRoom = true,
                Mode = location.Mode,
            };
        }
        catch (Exception exception)
        {
            Instance?.Logger.LogWarning("[ULC] CHEST_ROOM_SCOPE_FAILED " + exception.Message);
        }
    }

    /// <summary>
    /// Finalizer for both prefixes. It restores only when a prefix recorded Entered, so a default
    /// state leaves the scope as it is.
    /// </summary>
    private static void RestoreGenerationScope(ScopeState __state)
    {
        if (__state.Entered)
        {
            generationScope = __state.Previous;
        }
    }

    /// <summary>
    /// Gives a chest created inside a generation scope its reward row at creation time, using the
    /// same policy order as the first-open inference. Catacombs, puzzle sites, excluded prefabs and
    /// unnamed rooms get none. It returns a row only when exactly one match remains.
    /// </summary>
    private string[]? MatchGeneratedChest(
        Container chest,
        ZDO zdo,
        string prefab,
        string[][] candidates
    )
    {
        ChestGenerationScope? scope = generationScope;
        if (scope is null)
        {
            return null;
        }
        string location = scope.Location;
        // Approved BFD rooms get no row here; instead the room name is stored on the ZDO for later
        // use, and null is returned either way.
        if (
            location == "BFD_Exterior"
            && scope.InRoom
            && prefab == "BFD_chest_loot"
            && RewardPolicy.IsApprovedBfdRoom(scope.Room)
            && !excludedRows.Any(r => r[1] == location && r[4] == prefab)
        )
        {
            Vector3 delta = chest.transform.position - scope.LocationPosition;
            // Horizontal distance only: an offset of (30, 40) gives 900 + 1600 = 2500, above 48² =
            // 2304, so nothing is stored.
            if (
                chest.transform.position.y > 3000f
                && delta.x * delta.x + delta.z * delta.z <= 48f * 48f
            )
            {
                zdo.Set(BfdGenerationRoom, scope.Room);
            }
            return null;
        }
        if (
            RewardPolicy.IsCatacombLocation(location)
            || puzzleRows.Any(r => r[1] == location)
            || excludedRows.Any(r => r[1] == location && r[4] == prefab)
            || (scope.InRoom && string.IsNullOrEmpty(scope.Room))
        )
        {
            return null;
        }
        string[]? resolved = RewardPolicy.ResolveOrdinaryChest(
            candidates,
            prefab,
            location,
            scope.InRoom ? scope.Room : null,
            excludedRows,
            IsPuzzleChestSite
        );
        // Each fallback below applies only while nothing has matched yet and the chest was placed
        // inside a room.
        string[][] matches = resolved is null ? [] : [resolved];
        if (
            matches.Length == 0
            && scope.InRoom
            && RewardPolicy.HildirTowerEntranceRule(chestRows, location, scope.Room, prefab)
                is { } hildir
        )
        {
            matches = [hildir];
        }
        if (
            matches.Length == 0
            && scope.InRoom
            && RewardPolicy.IsFrostCaveChest(location, scope.Room, prefab)
        )
        {
            matches = [RewardPolicy.FrostCaveT2Rule];
        }
        // Unlike the first-open path, the crypt rule needs room1 here and keeps the first row's
        // own room without cloning it.
        if (
            matches.Length == 0
            && scope.InRoom
            && scope.Room == "forestcrypt_room1"
            && prefab == "TreasureChest_forestcrypt"
            && location is "Crypt2" or "Crypt3" or "Crypt4"
        )
        {
            string[][] crypt = candidates.Where(r => r[1] == location).ToArray();
            if (
                crypt.Length > 0
                && crypt.All(r =>
                    r[0] == "BlackForest"
                    && r[2] == "ForestCrypt"
                    && r[3] != ""
                    && r[3] != "UNRESOLVED"
                    && r[5] == crypt[0][5]
                    && r[6] == crypt[0][6]
                )
            )
            {
                matches = [crypt[0]];
            }
        }
        if (chestAudit.Value)
        {
            // Rotating the world offset by the inverse room rotation gives the chest's position in
            // the room's own frame, so the same chest logs the same offset in every world.
            string objectPosition = scope.InRoom
                ? ExactPosition(
                    Quaternion.Inverse(scope.RoomRotation)
                        * (chest.transform.position - scope.RoomPosition)
                )
                : "none";
            Logger.LogInfo(
                $"[ULC] CHEST_GENERATION world={WorldId()} id={zdo.m_uid} "
                    + $"prefab={prefab} pos={ExactPosition(chest.transform.position)} "
                    + $"location={location} anchor={ExactPosition(scope.LocationPosition)} room={scope.Room ?? "none"} "
                    + $"roomPos={ExactPosition(scope.RoomPosition)} localOffset={objectPosition} mode={scope.Mode} "
                    + $"matches={matches.Length} {ChestState(zdo)}"
            );
        }
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// "R" round-trip formatting with invariant culture keeps every float bit exactly and always
    /// uses '.' as the decimal point.
    /// </summary>
    private static string ExactPosition(Vector3 pos)
        => FormattableString.Invariant($"({pos.x:R},{pos.y:R},{pos.z:R})");

    private string ChestState(ZDO zdo)
        => $"owner={zdo.IsOwner()} persistent={zdo.Persistent} defaults={nativeDefaultKey.HasValue && zdo.GetBool(nativeDefaultKey.Value)} marker={zdo.GetInt(ChestDone)} revision={zdo.DataRevision}";

    /// <summary>
    /// Looks up this chest in the world's ledger file of already rewarded chests. A missing file or
    /// directory means Clear. A prefab match within 0.15 units means Already. Any invalid identity,
    /// malformed row, bad UTF-8 or unterminated final line means Failed, so a damaged ledger blocks
    /// the chest rather than letting it be rewarded again.
    /// </summary>
    private LedgerResult CheckLegacyChest(
        string world,
        string prefab,
        string id,
        Vector3 pos
    )
    {
        try
        {
            // A prefab with a tab or newline could not be compared with a tab-separated row, and a
            // world id of zero is treated as unknown.
            if (
                !long.TryParse(
                    world,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long worldId
                )
                || worldId == 0
                || string.IsNullOrEmpty(prefab)
                || prefab.IndexOfAny(new[] { '\t', '\r', '\n' }) >= 0
                || !ValidPosition(pos.x, pos.y, pos.z)
            )
            {
                throw new InvalidDataException("invalid chest identity");
            }
            string path = Path.Combine(
                Path.Combine(Paths.ConfigPath, "UniqueLootControl_ChestLedger"),
                worldId.ToString(CultureInfo.InvariantCulture) + ".tsv");
            FileStream stream;
            try
            {
                stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.Read);
            }
            catch (FileNotFoundException)
            {
                return LedgerResult.Clear;
            }
            catch (DirectoryNotFoundException)
            {
                return LedgerResult.Clear;
            }
            using (stream)
            {
                bool hit = false;
                // The decoder throws on invalid bytes. The reader leaves the stream open, so it
                // can still be seeked after the reader is disposed.
                using (StreamReader reader = new(
                    stream,
                    new UTF8Encoding(false, true),
                    false,
                    4096,
                    leaveOpen: true
                ))
                {
                    string? line;
                    // Reading continues after a hit, so a malformed row anywhere in the file still
                    // fails the whole check.
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split('\t');
                        if (
                            parts.Length != 5
                            || string.IsNullOrEmpty(parts[0])
                            || !double.TryParse(
                                parts[1],
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double x
                            )
                            || !double.TryParse(
                                parts[2],
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double y
                            )
                            || !double.TryParse(
                                parts[3],
                                NumberStyles.Float,
                                CultureInfo.InvariantCulture,
                                out double z
                            )
                            || !ValidPosition(x, y, z)
                            || string.IsNullOrEmpty(parts[4])
                        )
                        {
                            throw new InvalidDataException("malformed ledger row");
                        }
                        double dx = x - pos.x, dy = y - pos.y, dz = z - pos.z;
                        // Squared distance against 0.0225: an offset of (0.1, 0.1, 0) gives 0.02,
                        // a hit; (0.1, 0.1, 0.1) gives 0.03, a miss.
                        if (parts[0] == prefab && dx * dx + dy * dy + dz * dz <= LedgerTolerance * LedgerTolerance)
                        {
                            hit = true;
                        }
                    }
                }
                // A last byte other than '\n' marks an incomplete final row, which is treated as a
                // failure. An empty file passes and is Clear.
                if (stream.Length > 0)
                {
                    stream.Seek(-1, SeekOrigin.End);
                    if (stream.ReadByte() != 10)
                    {
                        throw new InvalidDataException("unterminated ledger row");
                    }
                }
                if (hit)
                {
                    Logger.LogInfo($"[ULC] CHEST_LEGACY_HIT id={id} world={world} prefab={prefab}");
                    return LedgerResult.Already;
                }
                return LedgerResult.Clear;
            }
        }
        catch (Exception exception)
        {
            Logger.LogWarning(
                $"[ULC] CHEST_LEDGER_BLOCKED id={id} {exception.GetType().Name}: {exception.Message}"
            );
            return LedgerResult.Failed;
        }
    }

    private static bool ValidPosition(double x, double y, double z)
        => !double.IsNaN(x) && !double.IsInfinity(x)
            && !double.IsNaN(y) && !double.IsInfinity(y)
            && !double.IsNaN(z) && !double.IsInfinity(z);

    /// <summary>
    /// Runs for each new peer connection. The server listens for roll requests and clients listen
    /// for replies. Each handler acts only when the calling RPC is the very object of the current
    /// session's peer (or server peer), so packets from a replaced connection or a stale session
    /// are dropped.
    /// </summary>
    private static void RegisterChestPeer(ZNet __instance, ZNetPeer __0)
    {
        Plugin? plugin = Instance;
        if (plugin == null || __0?.m_rpc is null)
        {
            return;
        }
        if (__instance.IsServer())
        {
            __0.m_rpc.Register<ZPackage>(RequestRollRpc, (rpc, packet) =>
            {
                if (ReferenceEquals(plugin.chestSession?.GetPeer(__0.m_uid)?.m_rpc, rpc))
                {
                    plugin.OnChestRequest(__0.m_uid, packet);
                }
            });
        }
        else
        {
            __0.m_rpc.Register<ZPackage>(ReplyRollRpc, (rpc, packet) =>
            {
                if (ReferenceEquals(plugin.chestSession?.GetServerPeer()?.m_rpc, rpc))
                {
                    plugin.OnChestReply(__0.m_uid, packet);
                }
            });
        }
    }

    /// <summary>
    /// Tick for the chest exchange. It resets all state when the network session object changes,
    /// periodically clears stale server grants, then moves the single pending open one step
    /// forward.
    /// </summary>
    private void UpdateChestNetwork()
    {
        if (!chestReady)
        {
            return;
        }
        // A new or ended session drops the pending open, unconfirmed writes and grants, so no
        // state carries over between worlds or connections.
        if (!ReferenceEquals(chestSession, ZNet.instance))
        {
            pendingOpen = null;
            unconfirmedWrites.Clear();
            chestGrants = new ChestTransactions<ZDOID, ChestPlan>();
            chestSession = ZNet.instance;
        }
        ZNet? session = chestSession;
        if (session == null)
        {
            return;
        }
        float now = Time.unscaledTime;
        // Every 5 seconds the server releases grants whose chest is gone or already marked done,
        // or whose remote peer has disconnected. The server's own UID is exempt from the
        // disconnect test because it never appears as a peer.
        if (session.IsServer() && now >= nextGrantCleanup)
        {
            nextGrantCleanup = now + 5f;
            // Keys are copied first because Release changes the collection during the loop.
            foreach (ZDOID id in chestGrants.Keys.ToArray())
            {
                if (!chestGrants.TryGet(id, out var grant))
                {
                    continue;
                }
                ZDO? chestZdo = ZDOMan.instance?.GetZDO(id);
                if (
                    chestZdo is null
                    || chestZdo.GetInt(ChestDone) != 0
                    || (
                        grant.Peer != ZNet.GetUID()
                        && session.GetPeer(grant.Peer) is null
                    )
                )
                {
                    chestGrants.Release(
                        id,
                        grant.Peer,
                        grant.Request,
                        grant.OwnerRevision
                    );
                }
            }
        }
        PendingOpen? open = pendingOpen;
        if (open is null)
        {
            return;
        }
        try
        {
            AdvanceChestOpen(open, now);
        }
        catch (Exception exception)
        {
            Logger.LogWarning("[ULC] CHEST_NET_FAILED " + exception);
            // The pending open is read again because AdvanceChestOpen may already have ended or
            // replaced it.
            if (pendingOpen is not null)
            {
                EndChestOpen(pendingOpen, false, "exception");
            }
        }
    }

    /// <summary>
    /// Harmony prefix for a chest open; returning false stops the game's own handling. Only when
    /// __1 is true and everything is ready does the mod take the open, and any failure falls back
    /// to the normal open.
    /// </summary>
    private static bool ChestOpened(Container __instance, bool __1)
    {
        Plugin? plugin = Instance;
        if (
            !__1
            || plugin == null
            || !plugin.patchReady
            || !plugin.chestReady
            || !plugin.modEnabled.Value
            || __instance == null
            || Player.m_localPlayer == null
            || InventoryGui.instance == null
        )
        {
            return true;
        }
        try
        {
            return !plugin.BeginChestOpen(__instance);
        }
        catch (Exception exception)
        {
            plugin.Logger.LogWarning("[ULC] CHEST_NET_OPEN_FAILED " + exception);
            return true;
        }
    }

    /// <summary>
    /// Returns true when the mod takes this open over. Only persistent reward-capable chests in a
    /// live session qualify. It also handles a second click on the same chest, resumes an
    /// unconfirmed write, and lets a chest already marked done open normally.
    /// </summary>
    private bool BeginChestOpen(Container chest)
    {
        ZNetView view = ChestView(chest);
        ZDO? probe = view?.GetZDO();
        string? prefab = RegisteredPrefab(probe);
        if (
            !LiveReady()
            || !legacyDropReady
            || chestSession == null
            || probe is null
            || !probe.Persistent
            || !CanBeRewardChest(prefab)
            || (!autoChestLive.Value && !chestLive.Value)
        )
        {
            return false;
        }
        if (pendingOpen is not null)
        {
            // A repeat click on the same chest, or any click while a write awaits confirmation, is
            // absorbed; otherwise the earlier open is abandoned without showing its chest.
            if (pendingOpen.Data.m_uid.Equals(probe.m_uid) || pendingOpen.Wrote)
            {
                return true;
            }
            EndChestOpen(pendingOpen, false, "another-open", false);
        }
        if (unconfirmedWrites.TryGetValue(probe.m_uid, out PendingOpen? retained))
        {
            // The receipt on the ZDO matches this write's request, so the open resumes with Wrote
            // set, and only the confirmation retry remains.
            if (probe.GetLong(ChestReceipt) == retained.Request)
            {
                pendingOpen = new PendingOpen
                {
                    Chest = chest,
                    Data = probe,
                    Request = retained.Request,
                    Wrote = true,
                    Deadline = Time.unscaledTime + OpenBudget,
                };
                return true;
            }
            // The same ZDO object still lacks the receipt, so the write is still in flight and the
            // open is blocked; a different ZDO object means the record is dropped.
            if (ReferenceEquals(retained.Data, probe))
            {
                return true;
            }
            unconfirmedWrites.Remove(probe.m_uid);
        }
        // Only the owner's view of the done marker is trusted; a non-owner goes on to a request.
        if (view.IsOwner() && probe.GetInt(ChestDone) != 0)
        {
            Logger.LogInfo("[ULC] CHEST_ALREADY_ROLLED " + probe.m_uid);
            return false;
        }
        // Each open gets a new request number and a 6-second deadline, measured in unscaled time
        // so pausing or time scaling does not change it.
        pendingOpen = new PendingOpen
        {
            Chest = chest,
            Data = probe,
            Request = ++nextChestRequest,
            Deadline = Time.unscaledTime + OpenBudget,
        };
        Logger.LogInfo(
            $"[ULC] CHEST_NET_OPEN id={probe.m_uid} owner={view.IsOwner()} "
            + $"revision={probe.OwnerRevision}"
        );
        return true;
    }

    /// <summary>
    /// One step of a pending open. It ends on unload or timeout, waits while this client does not
    /// own the chest, and ends if ownership changed after it was pinned. Once a plan is present and
    /// the inventory revision still matches, it commits the chest locally and sends the ZDO to the
    /// server. It then sends Grant or Confirm requests every NetworkPoll seconds.
    /// </summary>
    private void AdvanceChestOpen(PendingOpen open, float now)
    {
        ZNetView? view = open.Chest == null ? null : ChestView(open.Chest);
        if (
            view == null
            || !view.IsValid()
            || !ReferenceEquals(view.GetZDO(), open.Data)
            || Player.m_localPlayer == null
        )
        {
            // Both end with a Cancel while nothing was written; only the timeout shows the chest.
            EndChestOpen(open, false, "unloaded", false);
            return;
        }
        if (now >= open.Deadline)
        {
            EndChestOpen(open, false, "timeout");
            return;
        }
        if (!view.IsOwner())
        {
            return;
        }
        // Revision starts below zero and is pinned at the first owned tick; any later change of
        // owner revision means another owner may have written.
        if (open.Revision >= 0 && open.Revision != open.Data.OwnerRevision)
        {
            EndChestOpen(open, false, "ownership-changed", false);
            return;
        }
        open.Revision = open.Data.OwnerRevision;
        // Commits only when the chest's data revision still matches the inventory revision
        // recorded with the plan, so changes made since then are not overwritten.
        if (
            open.Plan is not null
            && !open.Wrote
            && ChestTransactions<ZDOID, ChestPlan>.HasInventoryRevision(
                open.Data.DataRevision,
                open.InventoryRevision
            )
        )
        {
            if (
                !ChestTransactions<ZDOID, ChestPlan>.CanApply(
                    open.Data.GetOwner(),
                    open.Data.OwnerRevision,
                    ZNet.GetUID(),
                    open.Revision,
                    open.Data.GetInt(ChestDone) != 0
                )
                || !CanCommitChest(open.Chest, open.Data, open.Plan, reload: true)
            )
            {
                EndChestOpen(open, false, "precondition");
                return;
            }
            // Wrote is set and the open is kept in unconfirmedWrites before committing, so the
            // record exists even if the commit throws, and a later open can resume from it.
            open.Wrote = true;
            unconfirmedWrites[open.Data.m_uid] = open;
            CommitChest(open.Chest, open.Data, open.Plan, "first-open", open.Request);
            ZDOMan.instance.ForceSendZDO(ServerPeerId(), open.Data.m_uid);
            // Setting NextSend to now makes the Confirm go out in this same step.
            open.NextSend = now;
        }
        // While a plan exists but is not yet written, no request is sent; the step waits for the
        // inventory revision check to pass.
        if (now < open.NextSend || (open.Plan is not null && !open.Wrote))
        {
            return;
        }
        open.NextSend = now + NetworkPoll;
        SendChestRequest(
            open,
            open.Wrote
                ? ChestRequest.Confirm
                : ChestRequest.Grant
        );
    }

    /// <summary>
    /// On the server the local UID counts as the server peer; a client with no server peer gets 0.
    /// </summary>
    private long ServerPeerId()
    {
        if (chestSession!.IsServer())
        {
            return ZNet.GetUID();
        }
        return chestSession.GetServerPeer()?.m_uid ?? 0;
    }

    /// <summary>
    /// The packet holds chest id, request number, pinned owner revision and action byte, in that
    /// order. Nothing is sent with no server or before the revision is pinned, and the next poll
    /// tries again.
    /// </summary>
    private void SendChestRequest(PendingOpen open, ChestRequest action)
    {
        long server = ServerPeerId();
        if (server == 0 || open.Revision < 0)
        {
            return;
        }
        ZPackage packet = new();
        packet.Write(open.Data.m_uid);
        packet.Write(open.Request);
        packet.Write(open.Revision);
        packet.Write((byte)action);
        if (chestSession!.IsServer())
        {
            // The server handles its own request directly, so the read position is rewound to the
            // start before OnChestRequest reads the packet.
            packet.SetPos(0);
            OnChestRequest(server, packet);
        }
        else
        {
            chestSession.GetServerPeer()?.m_rpc.Invoke(
                RequestRollRpc,
                [packet]
            );
        }
    }
}
