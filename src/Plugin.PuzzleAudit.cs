/*
 * Blocks crafting of items listed in the unique-item rules, counts when breeding or growing-up
 * code is running for tame or child creatures, and audits puzzle doors, triggers, altars and
 * chests through Harmony patches found by reflection. Breeding and growth prefixes raise a shared
 * depth counter that a finalizer lowers even when the patched method throws. For altars, a prefix
 * opens a fresh offering attempt, the door postfix records a secret door seen opening during it,
 * and a finalizer restores the previous attempt. Reward selection acts only on that recorded door
 * and stores the chosen chest id on the door's ZDO, which the server later matches against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UniqueLootControl;

public sealed partial class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Returns true to let the craft go ahead and false to block it. Only a plain craft of an item
	/// whose prefab name is a key in the rules is blocked. Upgrades, where the upgrade field holds
	/// an item, always pass.
	/// </summary>
	private static bool CraftGuard(InventoryGui __instance)
	{
		Plugin instance = Instance;
		if (instance == null || !instance.patchReady || !instance.modEnabled.Value || !instance.restrictCrafting.Value)
		{
			return true;
		}
		Recipe recipe = instance.craftRecipeField.GetValue(__instance) as Recipe;
		if (recipe == null || recipe.m_item == null || instance.craftUpgradeField.GetValue(__instance) is ItemDrop.ItemData)
		{
			return true;
		}
		// The rules are keyed by the prefab's GameObject name, so the lookup is exact and
		// case-sensitive.
		string name = recipe.m_item.gameObject.name;
		if (!instance.rules.Items.ContainsKey(name))
		{
			return true;
		}
		instance.Logger.LogInfo("[ULC] BLOCKED unique craft " + name);
		return false;
	}

	/// <summary>
	/// Throws before patching anything if either method is missing, so breedingReady is set only
	/// once both patches are in place.
	/// </summary>
	private void InstallBreeding()
	{
		MethodInfo procreate = AccessTools.DeclaredMethod(typeof(Procreation), "Procreate", Type.EmptyTypes);
		MethodInfo growUpdate = AccessTools.DeclaredMethod(typeof(Growup), "GrowUpdate", Type.EmptyTypes);
		if (procreate == null || growUpdate == null)
		{
			throw new MissingMethodException("Procreation.Procreate or Growup.GrowUpdate");
		}
		// The finalizer pairs with each prefix so the depth counter is undone even if the original
		// throws.
		harmony.Patch(procreate, prefix: new HarmonyMethod(typeof(Plugin), "BirthPrefix"), finalizer: new HarmonyMethod(typeof(Plugin), "BreedingFinalizer"));
		harmony.Patch(growUpdate, prefix: new HarmonyMethod(typeof(Plugin), "GrowPrefix"), finalizer: new HarmonyMethod(typeof(Plugin), "BreedingFinalizer"));
		breedingReady = true;
	}

	/// <summary>
	/// Every birth counts while the plugin is ready and enabled. __state records whether this call
	/// raised the counter, so the finalizer lowers it only once.
	/// </summary>
	private static void BirthPrefix(out bool __state)
	{
		__state = Instance != null && Instance.patchReady && Instance.modEnabled.Value;
		if (__state)
		{
			breedingDepth++;
		}
	}

	/// <summary>
	/// Growth counts only for a tamed character, one with a live pending-exclusion entry, or one
	/// whose ZDO carries a nonzero child flag. Any other growth leaves the counter untouched.
	/// </summary>
	private static void GrowPrefix(Growup __instance, out bool __state)
	{
		__state = false;
		Plugin instance = Instance;
		if (instance == null || !instance.patchReady || !instance.modEnabled.Value || __instance == null)
		{
			return;
		}
		Character character = __instance.GetComponent<Character>();
		ZNetView view = __instance.GetComponent<ZNetView>();
		ZDO zdo = view == null ? null : view.GetZDO();
		WeakReference<Character> pending;
		Character target;
		// Instance IDs can be reused after an object is destroyed, so the weak reference must
		// still point to this exact character for the entry to count.
		bool pendingExclusion = character != null && PendingExclusion.TryGetValue(character.GetInstanceID(), out pending) && pending.TryGetTarget(out target) && (object)character == target;
		if ((character != null && character.IsTamed()) || pendingExclusion || (zdo != null && zdo.GetInt(ChildKey, 0) != 0))
		{
			breedingDepth++;
			__state = true;
		}
	}

	private static Exception BreedingFinalizer(Exception __exception, bool __state)
	{
		if (__state)
		{
			// Clamped at zero so an unbalanced decrement cannot push the counter negative.
			// Returning __exception rethrows any original failure unchanged.
			breedingDepth = Math.Max(0, breedingDepth - 1);
		}
		return __exception;
	}

	private bool PuzzleAuditActive => puzzleAuditReady && patchReady && modEnabled.Value && hookPuzzle.Value;

	/// <summary>
	/// Any missing member throws into the catch, which leaves puzzleAuditReady false and so turns
	/// every audit hook off. A single missing trigger type only logs a warning and is skipped.
	/// </summary>
	private void InstallPuzzleAudit()
	{
		try
		{
			FieldInfo stateField = AccessTools.Field(typeof(Door).Assembly.GetType("ZDOVars"), "s_state");
			puzzleDoorView = AccessTools.Field(typeof(Door), "m_nview");
			MethodInfo useDoor = AccessTools.DeclaredMethod(typeof(Door), "RPC_UseDoor", new[] { typeof(long), typeof(bool) });
			if (stateField == null || stateField.FieldType != typeof(int) || puzzleDoorView == null || useDoor == null)
			{
				throw new MissingMemberException("Door.RPC_UseDoor / m_nview / ZDOVars.s_state");
			}
			// The door-state key is read once from the static ZDOVars.s_state field and reused by
			// both door hooks.
			puzzleDoorStateKey = (int)stateField.GetValue(null);
			harmony.Patch(useDoor, prefix: new HarmonyMethod(typeof(Plugin), "PuzzleDoorBefore"), postfix: new HarmonyMethod(typeof(Plugin), "PuzzleDoorAfter"));
			// Each puzzle row gives the location name in cell 1, the trigger type name in cell 2,
			// the trigger method in cell 3 and the door prefab in cell 4.
			foreach (string[] puzzleRow in puzzleRows)
			{
				Type triggerType = AccessTools.TypeByName(puzzleRow[2]);
				// OnSwitchUse takes (Switch, Humanoid, ItemData). Every other trigger method is
				// looked up as (Humanoid, bool, bool).
				Type[] parameters = puzzleRow[3] != "OnSwitchUse"
					? new[] { typeof(Humanoid), typeof(bool), typeof(bool) }
					: new[] { typeof(Switch), typeof(Humanoid), typeof(ItemDrop.ItemData) };
				MethodInfo trigger = triggerType == null ? null : AccessTools.DeclaredMethod(triggerType, puzzleRow[3], parameters);
				if (trigger == null || trigger.ReturnType != typeof(bool))
				{
					Logger.LogWarning("[ULC] PUZZLE_TRIGGER_UNAVAILABLE " + puzzleRow[2]);
					continue;
				}
				if (puzzleRow[3] == "Interact")
				{
					// Interact triggers are wrapped so the offering attempt exists before the
					// original runs and through the postfix, and the finalizer restores the outer
					// attempt afterwards.
					harmony.Patch(trigger, prefix: new HarmonyMethod(typeof(Plugin), "BeginOffering"), postfix: new HarmonyMethod(typeof(Plugin), "PuzzleTriggerObserved"), finalizer: new HarmonyMethod(typeof(Plugin), "EndOffering"));
				}
				else
				{
					harmony.Patch(trigger, postfix: new HarmonyMethod(typeof(Plugin), "PuzzleTriggerObserved"));
				}
				Logger.LogInfo("[ULC] PUZZLE_TRIGGER_HOOK " + puzzleRow[2] + "." + puzzleRow[3]);
				if (puzzleRow[3] == "OnSwitchUse")
				{
					MethodInfo start = AccessTools.DeclaredMethod(triggerType, "Start", Type.EmptyTypes);
					if (start != null)
					{
						harmony.Patch(start, postfix: new HarmonyMethod(typeof(Plugin), "PuzzleLeverLoaded"));
					}
				}
				if (puzzleRow[3] != "Interact")
				{
					continue;
				}
				MethodInfo awake = AccessTools.DeclaredMethod(triggerType, "Awake", Type.EmptyTypes);
				if (awake != null)
				{
					harmony.Patch(awake, postfix: new HarmonyMethod(typeof(Plugin), "PuzzleAltarLoaded"));
				}
				MethodInfo hoverText = AccessTools.DeclaredMethod(triggerType, "GetHoverText", Type.EmptyTypes);
				if (hoverText != null && hoverText.ReturnType == typeof(string))
				{
					harmony.Patch(hoverText, postfix: new HarmonyMethod(typeof(Plugin), "PuzzleAltarHovered"));
				}
			}
			puzzleAuditReady = true;
		}
		catch (Exception ex)
		{
			Logger.LogWarning("[ULC] PUZZLE_AUDIT_UNAVAILABLE " + ex.Message);
		}
	}

	/// <summary>
	/// Returns null when there is no ZDO or no scene, and also when the prefab hash has no
	/// registered prefab.
	/// </summary>
	private string RegisteredPrefab(ZDO zdo)
	{
		if (zdo == null || ZNetScene.instance == null)
		{
			return null;
		}
		return ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name;
	}

	private ZDO PuzzleDoorZdo(Door door)
	{
		if (door != null)
		{
			return (puzzleDoorView?.GetValue(door) as ZNetView)?.GetZDO();
		}
		return null;
	}

	/// <summary>
	/// Records the door's state before the call only for doors whose prefab matches cell 4 of some
	/// puzzle row. A null state tells the postfix to skip the door.
	/// </summary>
	private static void PuzzleDoorBefore(Door __instance, out int? __state)
	{
		__state = null;
		Plugin instance = Instance;
		if (instance == null || !instance.PuzzleAuditActive)
		{
			return;
		}
		try
		{
			ZDO zdo = instance.PuzzleDoorZdo(__instance);
			string prefab = instance.RegisteredPrefab(zdo);
			if (prefab != null && instance.puzzleRows.Any(r => r[4] == prefab))
			{
				__state = zdo.GetInt(instance.puzzleDoorStateKey, 0);
			}
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_DOOR_AUDIT_FAILED " + ex.Message);
		}
	}

	private static void PuzzleDoorAfter(Door __instance, int? __state)
	{
		Plugin instance = Instance;
		if (instance == null || !__state.HasValue || !instance.PuzzleAuditActive)
		{
			return;
		}
		try
		{
			ZDO zdo = instance.PuzzleDoorZdo(__instance);
			if (zdo != null)
			{
				int after = zdo.GetInt(instance.puzzleDoorStateKey, 0);
				// A door is bound to the offering only when it is the catacomb secret door, an
				// attempt is in progress, and the before/after states count as an opening.
				if (RewardPolicy.IsCatacombDoorOpening(__state.Value, after) && offeringAttempt != null && instance.RegisteredPrefab(zdo) == "CD_kit_secretdoor")
				{
					offeringAttempt.OpenedDoor = zdo;
				}
				// Logged for every tracked door use, whether or not it opened, so state changes
				// can be followed.
				instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_DOOR_STATE world={0} id={1} prefab={2} pos={3} owner={4} persistent={5} before={6} after={7} opened={8}", instance.WorldId(), zdo.m_uid, instance.RegisteredPrefab(zdo), ExactPosition(__instance.transform.position), zdo.IsOwner(), zdo.Persistent, __state.Value, after, RewardPolicy.IsCatacombDoorOpening(__state.Value, after)));
			}
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_DOOR_AUDIT_FAILED " + ex.Message);
		}
	}

	private static void PuzzleLeverLoaded(Component __instance)
	{
		Plugin instance = Instance;
		if (instance == null || !instance.PuzzleAuditActive || __instance == null)
		{
			return;
		}
		try
		{
			Vector3 position = __instance.transform.position;
			// The second out value from PlacedLocations is discarded here.
			string[] locations = instance.PlacedLocations(position, out var incomplete, out _);
			instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_LEVER_LOADED world={0} pos={1} name={2} locations={3} incomplete={4}", instance.WorldId(), ExactPosition(position), __instance.gameObject.name, string.Join(",", locations), incomplete));
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_LEVER_AUDIT_FAILED " + ex.Message);
		}
	}

	private static void PuzzleAltarLoaded(Component __instance)
	{
		Plugin instance = Instance;
		if (instance == null || !instance.PuzzleAuditActive || __instance == null)
		{
			return;
		}
		try
		{
			GameObject offering = AccessTools.Field(__instance.GetType(), "offeringItem")?.GetValue(__instance) as GameObject;
			instance.Logger.LogInfo("[ULC] PUZZLE_ALTAR_LOADED world=" + instance.WorldId() + " pos=" + ExactPosition(__instance.transform.position) + " altar=" + __instance.gameObject.name + " offeringPrefab=" + (offering?.name ?? "none"));
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_ALTAR_AUDIT_FAILED " + ex.Message);
		}
	}

	/// <summary>
	/// Scans each altar once per world and exact position. The key is added before the try, so a
	/// scan that fails is not repeated.
	/// </summary>
	private static void PuzzleAltarHovered(Component __instance)
	{
		Plugin instance = Instance;
		if (instance == null || !instance.PuzzleAuditActive || __instance == null)
		{
			return;
		}
		Vector3 position = __instance.transform.position;
		string world = instance.WorldId();
		if (string.IsNullOrEmpty(world) || !instance.scannedPuzzleAltars.Add(world + "|" + ExactPosition(position)))
		{
			return;
		}
		try
		{
			Door door = AccessTools.Field(__instance.GetType(), "targetDoor")?.GetValue(__instance) as Door;
			ZDO doorZdo = instance.PuzzleDoorZdo(door);
			instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_AREA world={0} altarPos={1} doorId={2} doorPos={3}", world, ExactPosition(position), doorZdo?.m_uid.ToString() ?? "missing", (door == null) ? "missing" : ExactPosition(door.transform.position)));
			int loaded = 0;
			Container[] containers = Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
			foreach (Container chest in containers)
			{
				Vector3 chestPosition = chest.transform.position;
				// sqrMagnitude above 10000 means more than 100 units away. A chest 60 units off
				// gives 3600 and is logged.
				if (!((chestPosition - position).sqrMagnitude > 10000f))
				{
					ZDO chestZdo = instance.ChestView(chest)?.GetZDO();
					string prefab = instance.RegisteredPrefab(chestZdo);
					// Prefabs starting with "piece_" are skipped, in any letter case.
					if (prefab != null && !prefab.StartsWith("piece_", StringComparison.OrdinalIgnoreCase))
					{
						string[] rooms = instance.ObserveRooms(chest, out var room, null);
						instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_AREA_CHEST world={0} id={1} prefab={2} pos={3} parentRoom={4} rooms={5}", world, chestZdo.m_uid, prefab, ExactPosition(chestPosition), room ?? "none", string.Join(",", rooms)));
						loaded++;
					}
				}
			}
			instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_AREA_END world={0} altarPos={1} loadedContainers={2}", world, ExactPosition(position), loaded));
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_AREA_FAILED " + ex.Message);
		}
	}

	/// <summary>
	/// Saves any outer attempt in __state and starts a fresh one, so a nested Interact cannot leak
	/// its opened door into the outer call.
	/// </summary>
	private static void BeginOffering(out OfferingAttempt __state)
	{
		__state = offeringAttempt;
		offeringAttempt = new OfferingAttempt();
	}

	private static void EndOffering(OfferingAttempt __state)
	{
		offeringAttempt = __state;
	}

	/// <summary>
	/// Selects at most one reward chest per door. It acts only for the owner of a persistent door
	/// that this offering opened and that is neither bound nor already given a selection.
	/// </summary>
	private void UnlockCatacombReward(Component altar, ZDO doorZdo)
	{
		if (!LiveReady() || !legacyDropReady || !autoChestLive.Value || doorZdo == null || offeringAttempt?.OpenedDoor != doorZdo || !doorZdo.IsOwner() || !doorZdo.Persistent || doorZdo.GetInt(CatacombDoorBound, 0) != 0 || doorZdo.GetString(CatacombDoorSelection, "").Length != 0)
		{
			return;
		}
		Vector3 position = altar.transform.position;
		Vector2s zone = ZoneSystem.GetZone(position);
		// Altar and door must share a zone, so chests from a neighbouring zone are never
		// considered.
		if (!zone.Equals(doorZdo.GetSector()))
		{
			return;
		}
		List<ZDO> candidates = new List<ZDO>();
		Object[] rooms = roomType == null ? Array.Empty<Object>() : Object.FindObjectsByType(roomType, FindObjectsSortMode.None);
		Container[] containers = Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
		foreach (Container chest in containers)
		{
			Vector3 chestPosition = chest.transform.position;
			// Candidates lie at least 4 units below the altar and in its zone. A chest at y=10
			// under an altar at y=15 qualifies, but one at y=12 does not.
			if (position.y - chestPosition.y >= 4f && zone.Equals(ZoneSystem.GetZone(chestPosition)))
			{
				ZDO chestZdo = ChestView(chest)?.GetZDO();
				string parentRoom;
				// A null chest ZDO gives a null prefab, which fails the comparison first, so
				// Persistent is never read on null.
				if (RegisteredPrefab(chestZdo) == RewardPolicy.CatacombT4Rule[4] && chestZdo.Persistent && RewardPolicy.IsCatacombChestRoom(ObserveRooms(chest, out parentRoom, rooms), parentRoom) && !candidates.Contains(chestZdo))
				{
					candidates.Add(chestZdo);
				}
			}
		}
		ZDO[] unlocked = candidates.Where(x => x.GetInt(CatacombChestUnlocked, 0) == 1).ToArray();
		// If chests are already unlocked, nothing new is chosen. The door is marked bound only
		// when exactly one is unlocked.
		if (unlocked.Length != 0)
		{
			if (unlocked.Length == 1)
			{
				doorZdo.Set(CatacombDoorBound, 1);
			}
			Logger.LogInfo(string.Format("[ULC] CATACOMB_T4_EXISTING world={0} door={1} selectedCount={2}", WorldId(), doorZdo.m_uid, unlocked.Length));
			return;
		}
		// Done chests are removed only after the unlocked check. With 3 matches and 1 done,
		// Next(2) picks index 0 or 1 of the rest.
		candidates.RemoveAll(x => x.GetInt(ChestDone, 0) != 0);
		if (candidates.Count == 0)
		{
			Logger.LogInfo(string.Format("[ULC] CATACOMB_T4_UNRESOLVED world={0} door={1} matches={2}", WorldId(), doorZdo.m_uid, candidates.Count));
			return;
		}
		ZDO selected = candidates[CatacombSelectionRandom.Next(candidates.Count)];
		// The selection is stored as the chest's uid string, which IsSelectedCatacombChest
		// compares against.
		doorZdo.Set(CatacombDoorSelection, selected.m_uid.ToString());
		selected.Set(CatacombChestUnlocked, 1);
		// On a client with a known server peer, the door ZDO is pushed to the server right away so
		// the server sees the selection.
		if (chestSession != null && !chestSession.IsServer() && ServerPeerId() != 0)
		{
			ZDOMan.instance.ForceSendZDO(ServerPeerId(), doorZdo.m_uid);
		}
		Logger.LogInfo(string.Format("[ULC] CATACOMB_T4_UNLOCKED world={0} door={1} chest={2} pos={3} candidates={4} candidateIds={5}", WorldId(), doorZdo.m_uid, selected.m_uid, ExactPosition(selected.GetPosition()), candidates.Count, string.Join(",", candidates.Select(x => x.m_uid))));
	}

	/// <summary>
	/// Answers true only on the server. It needs exactly one persistent secret door in the chest's
	/// sector, at least 3 units above the chest, naming this chest, and exactly one catacomb
	/// generator in that sector within 24 vertical units of that door.
	/// </summary>
	private bool IsSelectedCatacombChest(ZDO chest)
	{
		if (chestSession == null || !chestSession.IsServer() || ZDOMan.instance == null)
		{
			return false;
		}
		List<ZDO> list = new List<ZDO>();
		ZDOMan.instance.FindSectorObjects(chest.GetSector(), DungeonLookupDistance, list, new List<ZDO>());
		Vector3 position = chest.GetPosition();
		string id = chest.m_uid.ToString();
		int doorPrefab = "CD_kit_secretdoor".GetStableHashCode();
		int generatorPrefab = "DG_CatacombDungeon".GetStableHashCode();
		// Prefabs are compared by stable hash code because ZDOs store prefab hashes, not names.
		ZDO[] doors = list.Where(zdo => zdo.Persistent && zdo.GetPrefab() == doorPrefab && zdo.GetSector().Equals(chest.GetSector()) && zdo.GetPosition().y - position.y >= 3f && zdo.GetString(CatacombDoorSelection, "") == id).ToArray();
		return doors.Length == 1 && list.Count(zdo => zdo.GetPrefab() == generatorPrefab && zdo.GetSector().Equals(doors[0].GetSector()) && Math.Abs(zdo.GetPosition().y - doors[0].GetPosition().y) < 24f) == 1;
	}

	/// <summary>
	/// Runs as a postfix, so accepted is the trigger's result and the listed stand items are their
	/// state after the call.
	/// </summary>
	private static void PuzzleTriggerObserved(Component __instance, bool __result)
	{
		Plugin instance = Instance;
		if (instance == null || !instance.PuzzleAuditActive || __instance == null)
		{
			return;
		}
		try
		{
			Type type = __instance.GetType();
			Door door = AccessTools.Field(type, "targetDoor")?.GetValue(__instance) as Door;
			ZDO doorZdo = instance.PuzzleDoorZdo(door);
			string doorPosition = door == null ? "missing" : ExactPosition(door.transform.position);
			GameObject offering = AccessTools.Field(type, "offeringItem")?.GetValue(__instance) as GameObject;
			List<ItemStand> stands = AccessTools.Field(type, "itemStands")?.GetValue(__instance) as List<ItemStand>;
			string attached = stands == null ? "unknown" : string.Join(",", stands.Select(stand => stand == null ? "missing" : stand.GetAttachedItem().ToString()));
			instance.Logger.LogInfo(string.Format("[ULC] PUZZLE_TRIGGER world={0} type={1} triggerPos={2} accepted={3} offeringPrefab={4} standCount={5} attachedHashesAfter={6} door={7} doorId={8} doorPos={9}", instance.WorldId(), type.FullName, ExactPosition(__instance.transform.position), __result, offering?.name ?? "none", stands?.Count ?? 0, attached, instance.RegisteredPrefab(doorZdo) ?? "missing", doorZdo?.m_uid.ToString() ?? "missing", doorPosition));
			// The offering attempt is still current here, between the door postfix and EndOffering.
			instance.UnlockCatacombReward(__instance, doorZdo);
		}
		catch (Exception ex)
		{
			instance.Logger.LogWarning("[ULC] PUZZLE_TRIGGER_AUDIT_FAILED " + ex.Message);
		}
	}

	/// <summary>
	/// Logs only chests whose prefab does not start with "piece_" and that stand in a puzzle
	/// location or one of two named dungeons. Puzzle wins when both apply.
	/// </summary>
	private void AuditPuzzleChest(Container chest)
	{
		if (PuzzleAuditActive)
		{
			try
			{
				ZDO zdo = ChestView(chest)?.GetZDO();
				string prefab = RegisteredPrefab(zdo);
				if (prefab != null && !prefab.StartsWith("piece_", StringComparison.OrdinalIgnoreCase))
				{
					Vector3 position = chest.transform.position;
					string[] locations = PlacedLocations(position, out var incomplete, out _);
					// Location names match cell 1 ignoring case, and the row value cd_exterior
					// also matches the exact placed name CD_Exterior1.
					bool isPuzzle = puzzleRows.Any(r => locations.Any(location => string.Equals(location, r[1], StringComparison.OrdinalIgnoreCase) || (r[1] == "cd_exterior" && location == "CD_Exterior1")));
					bool isDungeon = locations.Any(location => location == "MountainCave02" || location == "Hildir_plainsfortress");
					if (isPuzzle || isDungeon)
					{
						string[] rooms = ObserveRooms(chest, out var room, null);
						Logger.LogInfo(string.Format("[ULC] {0} world={1} id={2} prefab={3} pos={4} locations={5} incomplete={6} parentRoom={7} rooms={8} {9}", isPuzzle ? "PUZZLE_CHEST_CANDIDATE" : "DUNGEON_CHEST_CANDIDATE", WorldId(), zdo.m_uid, prefab, ExactPosition(position), string.Join(",", locations), incomplete, room ?? "none", string.Join(",", rooms), ChestState(zdo)));
					}
				}
			}
			catch (Exception ex)
			{
				Logger.LogWarning("[ULC] PUZZLE_CHEST_AUDIT_FAILED " + ex.Message);
			}
		}
	}

	/// <summary>
	/// Lazily yields tab-separated rows after skipping the first line and any blank or '#' line. A
	/// row with a different cell count throws while it is enumerated, so with count 5 a 4-cell row
	/// stops the read there.
	/// </summary>
	private static IEnumerable<string[]> Table(string dir, string file, int count)
	{
		foreach (string line in File.ReadLines(Path.Combine(dir, file)).Skip(1))
		{
			if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
			{
				continue;
			}
			string[] cells = line.Split('\t');
			if (cells.Length != count)
			{
				throw new InvalidDataException(file + ": bad row");
			}
			yield return cells;
		}
	}
}
