/*
 * Finds which dungeon room or world location a chest sits in, so that per-location reward rules
 * can be chosen for it. ResolveSavedChest works from the saved world object alone. Chests at or
 * below height 3000 are treated as surface field chests and checked through PlacedLocations.
 * Higher chests go through TryFindSavedRoom, which decodes room lists stored on nearby generator
 * objects and tests the chest against each room's box, then falls back to placed locations or
 * location proxies. ObserveRooms runs the same box test against live Room components.
 * InitChestContext must run first, because every lookup reads the reflection handles it sets.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UniqueLootControl
{
    [BepInPlugin(Id, "UniqueLootControl", "0.2.38")]
    [BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("catharis.WildWeapons", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("warpalicious.More_World_Locations_AIO", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("project.valheim.absolcalibur", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.jewelcrafting", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The plugin id, also passed to the BepInPlugin attribute on the class.
        /// </summary>
        public const string Id = "local.uniquelootcontrol";
        const string ChildKey = "ULC.v1.spawn_excluded";
        const string DoneKey = "ULC.v1.monster_rolled";
        const string LegendaryDone = "ULC.v1.legendary_rolled";
        const string MaterialsDone = "ULC.v1.materials_rolled";
        internal const string DeathSentencePrefab = "UniqueWeapons_DeathSentence";
        internal static Plugin Instance;
        Harmony harmony, gradeUiHarmony;
        RuleEngine rules;
        MethodInfo infusionMethod, effectMethod;
        ConfigEntry<bool> modEnabled, auditOnly, allowProvenanceUnverified, allowVerifiedDraugr, restrictCrafting;
        ConfigEntry<string> oceanGate;
        ConfigEntry<bool> legendaryEnabled;
        string[] legendaryPool;
        double[] legendaryRates;
        double[] legendaryAffixedRates;
        ConfigEntry<bool> hookDeath, hookAwake, hookSplit, hookSpawn, hookPuzzle, traceDeath;
        ConfigEntry<bool> hookBreeding;
        bool craftGuardReady, breedingReady, provenanceFault;
        FieldInfo craftRecipeField, craftUpgradeField;
        MethodInfo inCraftTab;
        int spawnProbeCount;
        [ThreadStatic] static int breedingDepth;
        bool deathScopeInstalled;
        bool spawnScopeInstalled;
        bool awakeInstalled;
        bool patchReady;
        bool splitHookReady;
        [ThreadStatic] static int deathSpawnDepth, otherSpawnDepth;
        float nextPendingCheck;
        MethodInfo vanillaDrop;
        FieldInfo puzzleDoorView;
        int puzzleDoorStateKey;
        bool puzzleAuditReady;
        const string CatacombChestUnlocked = "ULC.v1.catacomb_t4_unlocked";
        const string CatacombDoorSelection = "ULC.v1.catacomb_t4_selected";
        const string CatacombDoorBound = "ULC.v1.catacomb_t4_bound";
        [ThreadStatic] static OfferingAttempt offeringAttempt;

        const string ChestDone = "ULC.v1.chest_rolled";
        ConfigEntry<bool> chestAudit, chestLive, legacyFilter;
        ConfigEntry<string> verifiedBindings;
        ConfigEntry<double> sunkenCryptChestPercent, legendaryChestPercent, legendaryChestStepPercent;
        bool chestReady, legacyDropReady, nativeChestReady;
        ConfigEntry<bool> nativeChestGeneration;
        FieldInfo chestViewField;
        int? nativeDefaultKey;
        MethodInfo worldUid, containerSave, inventoryAdd, emptySlot;
        bool itemAuditDone;
        /// <summary>
        /// Filled by InitChestContext. If a handle is null because the running game lacks that
        /// member, PlacedLocations reports its result as incomplete.
        /// </summary>
        MethodInfo locationListMethod, zoneMethod;
        FieldInfo locationInstancesField;
        /// <summary>
        /// Resolved from the DungeonGenerator assembly. ObserveRooms and TryGetRoomTemplate both
        /// read a room's m_size through roomSizeField, so a null here leaves every room-bounds test
        /// empty or failing.
        /// </summary>
        Type roomType;
        FieldInfo roomSizeField;
        /// <summary>
        /// Both toggles are bound in InitChestContext and default to false. aioOrdinaryLive is
        /// passed straight to SavedDungeonRule.
        /// </summary>
        ConfigEntry<bool> autoChestLive, aioOrdinaryLive;
        const string BfdGenerationRoom = "ULC.v2.bfd_generation_room";
        [ThreadStatic] static ChestGenerationScope generationScope;
        const double LedgerTolerance = 0.15;
        const string RequestRollRpc = "local.uniquelootcontrol.ChestRequest.3";
        const string ReplyRollRpc = "local.uniquelootcontrol.ChestReply.3";
        const string ChestReceipt = "ULC.v2.chest_receipt";
        const string ChestWriter = "ULC.v2.chest_writer";
        const string ChestRule = "ULC.v2.chest_rule";
        const float OpenBudget = 6f;
        const float NetworkPoll = .25f;
        ZNet chestSession;
        PendingOpen pendingOpen;
        float nextGrantCleanup;
        MethodInfo containerLoad;
        FieldInfo containerRevision;
        const string LootCueRpc = "ULC.LootCue.v1";
        const string LootBeamChild = "ULC_LootBeam";
        const string VanillaLootParticle = "vfx_lootspawn";
        const string VanillaPickupSound = "sfx_pickable_pick";
        internal const int UniqueVisual = 1;
        internal const int LegendaryVisual = 2;
        FieldInfo jewelcraftingLootBeam;
        bool presentationWarningLogged;
        bool missingBeamLogged;
        bool missingSoundLogged;
        bool beamSourceLogged;
        bool soundSourceLogged;
        MaterialRates materialRates;

        /// <summary>
        /// Reads a static int field from the game's ZDOVars type by name. It returns null when the
        /// field is absent or is not an int, and callers treat null as "key unavailable".
        /// </summary>
        static int? ZdoKey(string name)
        {
            var zdoVars = typeof(Container).Assembly.GetType("ZDOVars");
            return AccessTools.Field(zdoVars, name)?.GetValue(null) as int?;
        }

        /// <summary>
        /// A site counts as a puzzle site if it is a catacomb location or appears in column 1 of
        /// any puzzleRows entry.
        /// </summary>
        bool IsPuzzleChestSite(string site)
        {
            return RewardPolicy.IsCatacombLocation(site) || puzzleRows.Any(row => row[1] == site);
        }

        /// <summary>
        /// Returns the single matching rule row, or null with a reason in failure. Each stage
        /// overwrites failure, so the text names the last stage reached (for example "anchor ..."
        /// or "rule location=...").
        /// </summary>
        string[] ResolveSavedChest(ZDO chest, string prefab, string[][] candidates, out string failure)
        {
            failure = "field-context";
            var pos = chest.GetPosition();
            // Surface branch: the chest needs exactly one placed location in its zone, within 24
            // units horizontally, and only the Black Forest chest prefab is accepted. A lookup
            // that returns incomplete data rejects the chest rather than guessing.
            if (pos.y <= 3000f)
            {
                bool incomplete;
                var anchorSite = PlacedLocations(pos, out incomplete, out var anchorDistance);
                if (incomplete || anchorSite.Length != 1 || anchorDistance > 24f ||
                    prefab != "TreasureChest_blackforest") return null;
                var location = anchorSite[0];
                if (!RewardPolicy.IsObservedBlackForestField(location) ||
                    excludedRows.Any(r => r[1] == location && r[4] == prefab)) return null;
                // Field rules are those for BlackForest at this location with empty room and
                // reward columns. Both zero and several matches give null, so duplicate rows
                // disable the location.
                var field = candidates.Where(r => r[0] == "BlackForest" && r[1] == location &&
                    r[2] == "" && r[3] == "").ToArray();
                return field.Length == 1 ? field[0] : null;
            }
            ZDO dungeon;
            string observed;
            List<ZDO> nearby;
            if (!TryFindSavedRoom(chest, prefab, candidates, out dungeon, out observed, out nearby, out failure)) return null;
            // The generator name is used for the failure text and the ForestCrypt check; an
            // unregistered prefab is reported as "unknown".
            var generator = RegisteredPrefab(dungeon) ?? "unknown";
            failure = "anchor generator=" + generator + " dungeon=" + dungeon.m_uid + " room=" + observed;
            // The room-based rule is tried first. Location-based fallbacks below are reached only
            // when no ordinary rule matches the observed room.
            var ordinary = RewardPolicy.ResolveOrdinaryChest(candidates, prefab, null,
                observed, excludedRows, IsPuzzleChestSite);
            if (ordinary != null) { failure = null; return ordinary; }
            var dungeonPos = dungeon.GetPosition();
            bool dungeonIncomplete;
            float dungeonDistance;
            // Incomplete data or two placed locations in the dungeon's zone both reject the chest.
            var placed = PlacedLocations(dungeonPos, out dungeonIncomplete, out dungeonDistance);
            if (dungeonIncomplete || placed.Length > 1) return null;
            string single = placed.Length == 1 ? placed[0] : null;
            // With no placed location, a single LocationProxy object near the dungeon can name the
            // site. More than one proxy, or one whose name cannot be read, counts as ambiguous and
            // rejects the chest.
            if (single == null) { bool ambiguous; single = SavedLocationProxy(dungeonPos, nearby, out dungeonDistance, out ambiguous); if (ambiguous) return null; }
            // A ForestCrypt generator with no identifiable location falls back to the crypt family
            // rule, matched by the prefab or by the registered name.
            if (single == null && (generator == "DG_ForestCrypt" || dungeon.GetPrefab() == "DG_ForestCrypt".GetStableHashCode()))
                return RewardPolicy.SavedForestCryptFamilyRule(chestRows, candidates, observed, prefab);
            if (single == null || dungeonDistance > 24f || RewardPolicy.IsCatacombLocation(single) ||
                excludedRows.Any(r => r[1] == single && r[4] == prefab)) return null;
            // The distance is chest-to-dungeon plus dungeon-to-location, measured horizontally.
            // For example, a chest 10 units from its dungeon whose dungeon is 5 units from the
            // location gives 15.
            var proxyDistance = Vector2.Distance(new Vector2(pos.x, pos.z),
                new Vector2(dungeonPos.x, dungeonPos.z)) + dungeonDistance;
            failure = "rule location=" + single + " generator=" + generator + " dungeon=" + dungeon.m_uid + " room=" + observed;
            return RewardPolicy.SavedDungeonRule(chestRows, candidates, single, observed, prefab,
                puzzleRows.Any(r => r[1] == single), aioOrdinaryLive.Value, proxyDistance);
        }
        /// <summary>
        /// Scans the nearby objects gathered by TryFindSavedRoom for one location proxy in the same
        /// zone as origin and within 24 units horizontally. It returns that proxy's location name
        /// and distance. It returns null without ambiguity when no proxy qualifies, leaving
        /// distance at infinity.
        /// </summary>
        string SavedLocationProxy(Vector3 origin, List<ZDO> nearby, out float distance, out bool ambiguous)
        {
            distance = float.PositiveInfinity; ambiguous = false;
            var locationRef = ZdoKey("s_location");
            var getLocation = AccessTools.DeclaredMethod(typeof(ZoneSystem), "GetLocation", new Type[] { typeof(int) });
            if (!locationRef.HasValue || getLocation == null) return null;
            string found = null;
            foreach (var proxy in nearby)
            {
                // An object counts as a proxy if it uses the LocationProxy prefab or any
                // registered prefab carrying a LocationProxy component.
                if (proxy.GetPrefab() != "LocationProxy".GetStableHashCode() &&
                    ZNetScene.instance.GetPrefab(proxy.GetPrefab())?.GetComponent<LocationProxy>() == null) continue;
                var proxyPos = proxy.GetPosition();
                if (!ZoneSystem.GetZone(proxyPos).Equals(ZoneSystem.GetZone(origin))) continue;
                float d = Vector2.Distance(new Vector2(proxyPos.x, proxyPos.z), new Vector2(origin.x, origin.z));
                if (d > 24f) continue;
                // The "locationreference" value is read first, falling back to the s_location key.
                // Index 0 means no reference, so that proxy is skipped.
                int index = proxy.GetInt("locationreference", proxy.GetInt(locationRef.Value, 0));
                if (index == 0) continue;
                var name = LocationName(getLocation.Invoke(ZoneSystem.instance, new object[] { index }));
                if (string.IsNullOrEmpty(name) || found != null) { ambiguous = true; return null; }
                found = name; distance = d;
            }
            return found;
        }
        /// <summary>
        /// Picks the one saved room whose box contains the chest, using the room lists stored on
        /// every generator object in the surrounding sectors. nearby is returned filled so that
        /// SavedLocationProxy can reuse the same scan.
        /// </summary>
        bool TryFindSavedRoom(ZDO chest, string prefab, string[][] rulesForChest, out ZDO dungeon, out string room, out List<ZDO> nearby, out string failure)
        {
            dungeon = null; room = null;
            nearby = new List<ZDO>();
            failure = "scene-unavailable";
            // All three game singletons are needed to search sectors and load room prefabs; before
            // they exist the chest is left unresolved.
            if (DungeonDB.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null) return false;
            var pos = chest.GetPosition();
            var roomData = ZdoKey("s_roomData");
            var legacyRooms = ZdoKey("s_rooms");
            failure = "room-keys-unavailable";
            if (!roomData.HasValue || !legacyRooms.HasValue) return false;
            // The scan covers sectors within DungeonLookupDistance of the chest's sector, not just
            // the chest's own sector.
            ZDOMan.instance.FindSectorObjects(chest.GetSector(), DungeonLookupDistance, nearby, new List<ZDO>());
            int dungeons = 0, decodedRooms = 0;
            ZDO slotDungeon = null;
            string slotRoom = null, firstNear = null;
            bool nearUnverified = false;
            // Room hashes named by this chest's rules, excluding empty and "UNRESOLVED" entries.
            // If one of these rooms sits nearby but cannot be measured, CanUseSavedRoom can refuse
            // the match instead of trusting a neighbouring room.
            var rewardHashes = new HashSet<int>(rulesForChest.Where(row => row[3] != "" && row[3] != "UNRESOLVED")
                .Select(row => row[3].GetStableHashCode()));
            foreach (var candidate in nearby)
            {
                var block = candidate.GetByteArray(roomData.Value, null);
                // The legacy per-room keys are read only when the newer byte block is absent, so a
                // generator is never decoded twice.
                int legacyCount = block == null ? candidate.GetInt(legacyRooms.Value, 0) : 0;
                if (block == null && legacyCount <= 0) continue;
                dungeons++;
                foreach (var saved in ReadSavedRooms(candidate, block, legacyCount))
                {
                    decodedRooms++;
                    // Rooms more than 64 units away are dropped cheaply by comparing squared
                    // lengths, before any asset is loaded.
                    if ((pos - saved.Pos).sqrMagnitude > 64f * 64f) continue;
                    // The chest's offset is turned into the room's unrotated frame, so that the
                    // half-size test below is an axis-aligned box check.
                    var local = Quaternion.Inverse(saved.Rot) * (pos - saved.Pos);
                    // For a crypt chest inside a known crypt room, a matching chest slot
                    // identifies the room even when box bounds are unavailable. Two slot matches
                    // are a conflict and stop the search.
                    if (prefab == "TreasureChest_forestcrypt" &&
                        candidate.GetPrefab() == "DG_ForestCrypt".GetStableHashCode() &&
                        ObservedCryptRooms.TryGetValue(saved.Hash, out var observed) &&
                        RewardPolicy.IsObservedCryptChestSlot(observed, local.x, local.y, local.z))
                    {
                        if (slotDungeon != null) { failure = "overlapping-chest-slots first=" + slotDungeon.m_uid + "/" + slotRoom + " second=" + candidate.m_uid + "/" + observed; return false; }
                        slotDungeon = candidate; slotRoom = observed;
                    }
                    string templateFailure;
                    // On failure, templateFailure holds the template's failure reason, not a name.
                    // Only the first such room is kept for diagnostics.
                    if (!TryGetRoomTemplate(saved.Hash, out var template, out templateFailure))
                    {
                        if (rewardHashes.Contains(saved.Hash)) nearUnverified = true;
                        if (firstNear == null) firstNear = templateFailure + " hash=" + saved.Hash + " dungeon=" + candidate.m_uid + " offset=" + ExactPosition(local);
                        continue;
                    }
                    var half = template.Size * .5f;
                    if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) continue;
                    // The chest must lie in exactly one room box. A second containing room, even
                    // in another generator, aborts with both rooms named.
                    if (dungeon != null) { failure = "overlapping-rooms first=" + dungeon.m_uid + "/" + room + " second=" + candidate.m_uid + "/" + template.Name; return false; }
                    dungeon = candidate; room = template.Name;
                }
            }
            // A slot match wins when no box contains the chest, or when the box agrees on both
            // generator and room.
            if (slotDungeon != null && (dungeon == null ||
                (ReferenceEquals(dungeon, slotDungeon) && room == slotRoom)))
            {
                dungeon = slotDungeon;
                room = slotRoom;
                failure = null;
                if (chestAudit.Value)
                    Logger.LogInfo("[ULC] CHEST_SAVED_SLOT id=" + chest.m_uid + " dungeon=" + dungeon.m_uid + " room=" + room + " nearbyMissing=" + (firstNear ?? "none"));
                return true;
            }
            // A slot match that disagrees with the box is rejected. Without a slot,
            // CanUseSavedRoom decides from whether a box matched and whether a rule-named room
            // nearby could not be measured.
            if (slotDungeon != null ||
                !RewardPolicy.CanUseSavedRoom(dungeon != null, nearUnverified, false))
            {
                failure = slotDungeon == null ? firstNear ??
                    ("no-containing-room sector=" + chest.GetSector() + " objects=" + nearby.Count +
                     " generators=" + dungeons + " decodedRooms=" + decodedRooms) :
                    "slot-room-conflict slot=" + slotDungeon.m_uid + "/" + slotRoom +
                    " bounds=" + dungeon?.m_uid + "/" + room;
                return false;
            }
            failure = null;
            if (chestAudit.Value && firstNear != null)
                Logger.LogInfo("[ULC] CHEST_SAVED_ROOM id=" + chest.m_uid + " dungeon=" + dungeon.m_uid +
                    " room=" + room + " nearbyMissing=" + firstNear);
            return true;
        }
        /// <summary>
        /// Lazily yields room hash, position and rotation, in one of two formats. The byte block is
        /// decoded by SavedChestRooms; otherwise the room count comes from length. Invalid entries
        /// are skipped rather than ending the sequence.
        /// </summary>
        static IEnumerable<(int Hash, Vector3 Pos, Quaternion Rot)> ReadSavedRooms(ZDO dungeon, byte[] data, int length)
        {
            if (data != null)
            {
                int count;
                BinaryReader reader;
                // A block whose header cannot be opened yields nothing.
                if (!SavedChestRooms.TryOpen(data, out reader, out count)) yield break;
                // The using statement inside the iterator releases the reader when enumeration
                // ends or the caller's foreach stops early.
                using (reader)
                {
                    for (int i = 0; i < count; i++)
                    {
                        var (hash, x, y, z, rx, ry, rz) = SavedChestRooms.ReadRoom(reader);
                        var pos = new Vector3(x, y, z);
                        if (!ValidPosition(rx, ry, rz)) continue;
                        var rot = Quaternion.Euler(rx, ry, rz);
                        if (ValidRoomTransform(pos, rot)) yield return (hash, pos, rot);
                    }
                }
                yield break;
            }
            if (length < 1) yield break;
            // Legacy counts outside 1 to 512 yield nothing, so a corrupt count cannot drive a huge
            // loop.
            if (length > SavedChestRooms.MaxRooms) yield break;
            for (int i = 0; i < length; i++)
            {
                // Invariant formatting keeps the key text "room0", "room1", ... the same under any
                // culture.
                var prefix = "room" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var pos = dungeon.GetVec3(prefix + "_pos", Vector3.zero);
                var rot = dungeon.GetQuaternion(prefix + "_rot", Quaternion.identity);
                var hash = dungeon.GetInt(prefix, 0);
                // A missing hash reads as 0 and is skipped. A missing position reads as zero,
                // which fails the height check in ValidRoomTransform.
                if (hash == 0 || !ValidRoomTransform(pos, rot)) continue;
                yield return (hash, pos, rot);
            }
        }
        static bool ValidRoomTransform(Vector3 pos, Quaternion rot)
        {
            // Dot(rot, rot) is the squared length, so only near-unit quaternions pass. An all-zero
            // rotation gives 0 and is rejected, while identity gives 1 and passes. Rooms must also
            // sit above height 3000.
            return ValidPosition(pos.x, pos.y, pos.z) && pos.y > 3000f && Mathf.Abs(Quaternion.Dot(rot, rot) - 1f) < .01f;
        }
        /// <summary>
        /// Returns a room's cleaned name and box size. Only successful lookups are cached in
        /// savedRoomTemplates, so a failed hash is loaded again on the next call.
        /// </summary>
        bool TryGetRoomTemplate(int hash, out (string Name, Vector3 Size) template, out string failure)
        {
            failure = null;
            if (savedRoomTemplates.TryGetValue(hash, out template)) return true;
            var room = DungeonDB.instance.GetRoom(hash);
            if (room == null) { failure = "room-db-missing"; return false; }
            var prefab = room.m_prefab;
            // The room prefab is a soft-referenced asset and is loaded on demand. A load result
            // other than Success is reported in the failure text.
            var loaded = prefab.Load();
            if (loaded != SoftReferenceableAssets.LoadResult.Success)
            { failure = "room-asset-" + loaded; return false; }
            try
            {
                var component = prefab.Asset?.GetComponent<Room>();
                object value;
                // The size must be a Vector3Int that is positive on every axis. A null
                // roomSizeField also ends here as "room-bounds-unavailable".
                if (component == null || (value = roomSizeField?.GetValue(component)) == null ||
                    !(value is Vector3Int) || ((Vector3Int)value).x <= 0 || ((Vector3Int)value).y <= 0 ||
                    ((Vector3Int)value).z <= 0) { failure = "room-bounds-unavailable"; return false; }
                var size = (Vector3)(Vector3Int)value;
                template = (CleanContextName(component.name), size);
                savedRoomTemplates[hash] = template;
                return true;
            }
            finally { prefab.Release(); }
        }
        /// <summary>
        /// Binds the two experimental toggles and resolves the reflection handles used by the
        /// lookups in this file. The log line records which handles were found in the running game.
        /// </summary>
        void InitChestContext()
        {
            autoChestLive = Config.Bind("WorldLoot", "AutoChestTestLive", false, "Experimental: observed ordinary chest context only; BFD ordinary rooms separately gated; defaults off.");
            aioOrdinaryLive = Config.Bind("WorldLoot", "AutoAioOrdinaryTestLive", false, "Experimental: observed BFD ordinary rooms only. Final puzzle chest remains locked. Defaults off.");
            locationListMethod = AccessTools.Method(typeof(ZoneSystem), "GetLocationList", Type.EmptyTypes);
            locationInstancesField = AccessTools.Field(typeof(ZoneSystem), "m_locationInstances");
            zoneMethod = AccessTools.Method(typeof(ZoneSystem), "GetZone", new[] { typeof(Vector3) });
            roomType = typeof(DungeonGenerator).Assembly.GetType("Room");
            roomSizeField = roomType == null ? null : AccessTools.Field(roomType, "m_size");
            Logger.LogInfo("[ULC] CONTEXT_API locations=" + (locationListMethod != null) + " zone=" + (zoneMethod != null) + " room=" + (roomType != null) + " roomSize=" + (roomSizeField != null));
        }
        /// <summary>
        /// Reads an instance field of any visibility by name. The FieldInfo is cached per type and
        /// name, and a miss is cached as null, so a failed lookup is not repeated. A null object
        /// gives null.
        /// </summary>
        object ContextField(object obj, string name)
        {
            if (obj == null) return null;
            var type = obj.GetType();
            var key = type.AssemblyQualifiedName + "|" + name;
            FieldInfo field;
            if (!contextFields.TryGetValue(key, out field))
            {
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                contextFields[key] = field;
            }
            return field == null ? null : field.GetValue(obj);
        }
        /// <summary>
        /// Prefers a non-empty m_prefabName. Otherwise it reads the Name, or failing that the name,
        /// property of m_prefab, again cached per type. Any exception from the getter yields null.
        /// </summary>
        string LocationName(object loc)
        {
            if (loc == null) return null;
            var direct = ContextField(loc, "m_prefabName") as string;
            if (!string.IsNullOrEmpty(direct)) return direct;
            var prefab = ContextField(loc, "m_prefab");
            if (prefab == null) return null;
            try
            {
                var type = prefab.GetType();
                var key = type.AssemblyQualifiedName + "|Name";
                PropertyInfo property;
                if (!contextProperties.TryGetValue(key, out property))
                {
                    property = type.GetProperty("Name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) ??
                               type.GetProperty("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    contextProperties[key] = property;
                }
                return property == null ? null : property.GetValue(prefab, null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Removes a trailing "(Clone)" and any space before it, so "Room_A(Clone)" and "Room_A
        /// (Clone)" both become "Room_A". Null passes through unchanged.
        /// </summary>
        static string CleanContextName(string name)
        {
            const string suffix = "(Clone)";
            return name != null && name.EndsWith(suffix, StringComparison.Ordinal)
                ? name.Substring(0, name.Length - suffix.Length).TrimEnd()
                : name;
        }

        /// <summary>
        /// Lists placed location names whose recorded position falls in the same zone as pos.
        /// incomplete is set whenever any source or entry cannot be read, and callers then reject
        /// the chest. anchorDistance is the horizontal distance to the last name added, which is
        /// the only one when exactly one is returned.
        /// </summary>
        string[] PlacedLocations(Vector3 pos, out bool incomplete, out float anchorDistance)
        {
            incomplete = false; anchorDistance = float.PositiveInfinity;
            if ((locationListMethod == null && locationInstancesField == null) ||
                zoneMethod == null || !zoneMethod.IsStatic || ZoneSystem.instance == null)
            { incomplete = true; return Array.Empty<string>(); }
            object zone = zoneMethod.Invoke(null, new object[] { pos });
            if (zone == null) { incomplete = true; return Array.Empty<string>(); }
            // When the per-zone dictionary is available, only that zone's entry is examined.
            // Otherwise every location from GetLocationList is scanned and filtered by zone below.
            var dict = locationInstancesField?.GetValue(ZoneSystem.instance) as IDictionary;
            IEnumerable locations;
            if (dict != null)
                locations = dict.Contains(zone) ? new object[] { dict[zone] } : Array.Empty<object>();
            else
                locations = locationListMethod?.Invoke(ZoneSystem.instance, null) as IEnumerable;
            if (locations == null) { incomplete = true; return Array.Empty<string>(); }
            List<string> names = new List<string>();
            foreach (var item in locations)
            {
                object position = ContextField(item, "m_position"); Vector3 at;
                if (position is Vector3) at = (Vector3)position; else { incomplete = true; continue; }
                if (!Equals(zone, zoneMethod.Invoke(null, new object[] { at }))) continue;
                object placedValue = ContextField(item, "m_placed");
                // An entry whose placed flag is not a bool marks the result incomplete; an
                // unplaced entry is skipped.
                bool placed; if (placedValue is bool) placed = (bool)placedValue; else { incomplete = true; continue; }
                if (!placed) continue;
                string name = LocationName(ContextField(item, "m_location"));
                if (string.IsNullOrEmpty(name)) { incomplete = true; continue; }
                names.Add(name);
                anchorDistance = Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(at.x, at.z));
            }
            return names.ToArray();
        }
        /// <summary>
        /// Works on a live chest. parentRoom is the nearest ancestor carrying a Room component, and
        /// the returned names are every active room whose box contains the chest. Callers may pass
        /// loadedRooms to avoid a scene-wide search.
        /// </summary>
        string[] ObserveRooms(Container chest, out string parentRoom, UnityEngine.Object[] loadedRooms = null)
        {
            parentRoom = null;
            if (roomType == null) return Array.Empty<string>();
            for (Transform at = chest.transform; at != null; at = at.parent)
                if (at.GetComponent(roomType) != null) { parentRoom = CleanContextName(at.gameObject.name); break; }
            // Without the size field, parentRoom may still be set while the list comes back empty.
            if (roomSizeField == null) return Array.Empty<string>();
            var names = new List<string>();
            foreach (UnityEngine.Object item in loadedRooms ??
                UnityEngine.Object.FindObjectsByType(roomType, FindObjectsSortMode.None))
            {
                var room = item as Component;
                if (room == null || !room.gameObject.activeInHierarchy) continue;
                var raw = roomSizeField.GetValue(room);
                Vector3 size;
                // The size is accepted as either Vector3Int or Vector3; rooms with a size that is
                // zero or negative on any axis are skipped.
                if (raw is Vector3Int) size = (Vector3)(Vector3Int)raw;
                else if (raw is Vector3) size = (Vector3)raw;
                else continue;
                if (size.x <= 0f || size.y <= 0f || size.z <= 0f) continue;
                // InverseTransformPoint also undoes the room's scale, unlike the rotation-only
                // offset used for saved rooms.
                var local = room.transform.InverseTransformPoint(chest.transform.position);
                var half = size * .5f;
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z)
                    names.Add(CleanContextName(room.gameObject.name));
            }
            return names.ToArray();
        }
    }
}
