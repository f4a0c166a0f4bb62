/*
 * Holds the plugin's shared chest-loot state and applies a finished roll to a chest. Grants live
 * in chestGrants, one per chest ZDOID, each carrying a ChestPlan that records the rule keys, the
 * chosen items and the rolls behind them. CommitChest consumes a plan. It marks the chest's ZDO
 * first, then adds the unique and legendary items through reflected inventory calls, adds
 * materials, stores the receipt, and logs each step. The remaining fields are lookup tables,
 * caches and random sources, plus parsed rule rows used elsewhere in the class. KoreanFallback
 * pairs each text key with an English and a Korean string.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UniqueLootControl
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Captures where a chest is being generated: the location and room names, their
        /// transforms, whether the chest sits inside a room, and the spawn mode.
        /// </summary>
        private sealed class ChestGenerationScope
        {
            public string Location;
            public string Room;
            public Vector3 LocationPosition;
            public Vector3 RoomPosition;
            public Quaternion RoomRotation;
            public bool InRoom;
            public ZoneSystem.SpawnMode Mode;
        }

        /// <summary>
        /// Previous holds the scope that was current before this one, and Entered flags whether
        /// this one was actually entered.
        /// </summary>
        private struct ScopeState
        {
            public ChestGenerationScope Previous;
            public bool Entered;
        }

        private static readonly SimulationDistance DungeonLookupDistance =
            new SimulationDistance(2, 0, true);

        /// <summary>
        /// Keys each listed room name by its GetStableHashCode value, so a hash read back from
        /// saved data maps to a readable name; ToDictionary throws if two names share a hash.
        /// </summary>
        private static readonly Dictionary<int, string> ObservedCryptRooms = new[] {
            "forestcrypt_room1",
            "forestcrypt_new_BurialChamber02",
            "forestcrypt_new_Burialchamber03",
            "forestcrypt_new_Burialchamber04"
        }.ToDictionary(name => name.GetStableHashCode(),
            name => name);
        private readonly Dictionary<int, (string Name, Vector3 Size)>
            savedRoomTemplates =
                new Dictionary<int, (string Name, Vector3 Size)>();
        private readonly Dictionary<string, FieldInfo> contextFields =
            new Dictionary<string, FieldInfo>();
        private readonly Dictionary<string, PropertyInfo> contextProperties =
            new Dictionary<string, PropertyInfo>();

        /// <summary>
        /// State for a chest open that has not been confirmed yet; unconfirmedWrites keys these by
        /// the chest's ZDOID.
        /// </summary>
        private sealed class PendingOpen
        {
            internal int Revision = -1;
            internal Container Chest;
            internal ZDO Data;
            internal long Request;
            internal uint InventoryRevision;
            internal float Deadline;
            internal float NextSend;
            internal bool Wrote;
            internal ChestPlan Plan;
        }

        /// <summary>
        /// The complete outcome decided for one chest. CommitChest joins Biome through Tier into
        /// the stored rule, pays out Item and LegendaryItem, and logs Chance and LegendaryChance as
        /// percentages next to their rolls.
        /// </summary>
        private sealed class ChestPlan
        {
            internal string Biome, Location, Room, Prefab, Tier, Item, Pool;
            internal double Chance, Roll;
            internal double LegendaryChance, LegendaryRoll;
            internal string LegendaryItem;
            internal MaterialRolls Materials;
            internal bool Puzzle;
        }

        private sealed class OfferingAttempt
        {
            public ZDO OpenedDoor;
        }

        private enum ChestReply
        {
            Denied,
            Granted,
            Confirmed
        }

        private enum ChestRequest
        {
            Grant,
            Confirm,
            Cancel
        }

        private enum LedgerResult
        {
            Clear,
            Already,
            Failed
        }

        /// <summary>
        /// EquipmentGradeUi tints inventory frames with these: UniqueLootColor for grade 1 and
        /// LegendaryLootColor for grade 2.
        /// </summary>
        internal static readonly Color UniqueLootColor = new Color(0.72f, 0.25f, 1f);
        internal static readonly Color LegendaryLootColor = new Color(1f, 0.72f, 0.12f);
        /// <summary>
        /// Each use has its own unseeded Random, so these draws vary between runs, unlike
        /// ChestDraw's hash-based values.
        /// </summary>
        private static readonly System.Random MaterialRng = new System.Random();
        private static readonly System.Random LegendaryRng = new System.Random();
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Weak references, so a pending entry never keeps a Character alive on its own.
        /// </summary>
        private static readonly Dictionary<int, WeakReference<Character>> PendingExclusion =
            new Dictionary<int, WeakReference<Character>>();
        private static readonly System.Random CatacombSelectionRandom = new System.Random();

        /// <summary>
        /// ChestTransactions.TryGrant limits this to one grant per chest and one per peer.
        /// </summary>
        private ChestTransactions<ZDOID, ChestPlan> chestGrants = new ChestTransactions<ZDOID, ChestPlan>();
        private readonly Dictionary<ZDOID, PendingOpen> unconfirmedWrites = new Dictionary<ZDOID, PendingOpen>();
        /// <summary>
        /// Request ids start from the current UTC tick count rather than from zero.
        /// </summary>
        private long nextChestRequest = DateTime.UtcNow.Ticks;
        private readonly HashSet<string> missingMaterialPrefabs = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hiddenRecipeNames = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> scannedPuzzleAltars = new HashSet<string>();
        private readonly List<string[]> chestRows = new List<string[]>();
        private readonly List<string[]> puzzleRows = new List<string[]>();
        private readonly List<string[]> excludedRows = new List<string[]>();
        private readonly Dictionary<string, string[]> bindings = new Dictionary<string, string[]>(StringComparer.Ordinal);
        private readonly HashSet<string> reportedMissingLegendary = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Keys ending in _description hold item descriptions, and the other keys hold names.
        /// </summary>
        private static readonly Dictionary<string, (string English, string Korean)> KoreanFallback =
            new Dictionary<string, (string English, string Korean)>(StringComparer.Ordinal) {
                ["Silencer_CAH"] = ("Spellseeker", "주문 추적자"),
                ["Silencer_CAH_description"] = ("The sinister blade of the mageseeker, " +
                    "the slayer of magic, hunter of spells, the one who hates them more " +
                    "than anyone...", "그 누구보다 마법을 증오하며 주문을 사냥하는 마법 추적자의 섬뜩한 검입니다."),
                ["SwitchSpear_CAH"] = ("Switch Spear", "변형창"),
                ["SwitchSword_CAH"] = ("Switch Sword", "변형검"),
                ["SwitchSpear_CAH_description"] = ("A unique transforming weapon, forged using " +
                    "ancient dwarven mechanisms lost to time...", "오래전에 잊힌 드워프의 기계장치로 만들어진 " +
                    "독특한 변형 무기입니다."),
                ["SwitchSword_CAH_description"] = ("A unique transforming weapon, forged using " +
                    "ancient dwarven mechanisms lost to time...", "오래전에 잊힌 드워프의 기계장치로 만들어진 " +
                    "독특한 변형 무기입니다."),
                ["UniqueSilence"] = ("Magic Seal", "마법 봉인"),
                ["UniqueSilence_description"] = ("Silence, said the mage seeker, as his " +
                    "blade cut the throat of yet another mage.", "또 한 명의 마법사에게 칼날을 휘두르며, " +
                    "마법 추적자는 나직이 말했다. “침묵하라.”")
            };

        /// <summary>
        /// Applies a plan to a chest. A receipt of 0 means no receipt is written, and source
        /// appears only in the log lines.
        /// </summary>
        private void CommitChest(Container chest, ZDO data, ChestPlan plan, string source, long receipt)
        {
            string id = data.m_uid.ToString();
            // The audit snapshot is taken before any write so the CHEST_MARK line can show both
            // the before and after states.
            string before = chestAudit.Value ? ChestState(data) : null;
            // The chest is marked done before any item is added, so it stays marked even if an add
            // fails.
            data.Set(ChestDone, 1);
            // string.Join turns null plan fields into empty segments, so the rule always has five
            // pipe-separated parts.
            data.Set(ChestRule, string.Join("|", plan.Biome, plan.Location, plan.Room, plan.Prefab, plan.Tier));
            // Pays the unique item first and then the legendary one, skipping empty names; a plan
            // with neither adds nothing here.
            foreach (string selected in new[] { plan.Item, plan.LegendaryItem }.Where(x => !string.IsNullOrEmpty(x))) {
                // Each name must resolve to a prefab that has an ItemDrop component, because
                // neither lookup result is checked before use.
                GameObject prefab = ZNetScene.instance.GetPrefab(selected);
                // Cloning keeps the prefab's shared item data unchanged when stack and quality are
                // set below.
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = 1;
                item.m_quality = 1;
                // The reflected add returns a bool. Only on success is the container saved, the
                // cue played half a unit above the chest, and the payout logged.
                if ((bool)inventoryAdd.Invoke(chest.GetInventory(), new object[] { item })) {
                    containerSave.Invoke(chest, null);
                    SendLootCue(chest.transform.position + Vector3.up * 0.5f, GradeForPrefab(selected), true);
                    Logger.LogInfo($"[ULC] CHEST_PAYOUT {selected} count=1 id={id} source={source} puzzle={plan.Puzzle} {ChestState(data)}");
                } else {
                    // A failed add is only logged and not retried.
                    Logger.LogWarning("[ULC] CHEST_ADD_FAILED " + id + " item=" + selected);
                }
            }
            // Materials are added whatever the item adds returned.
            CommitChestMaterials(chest, data.m_uid, plan);
            if (receipt != 0) {
                // Records the ZDO's current owner as the writer, next to the receipt.
                data.Set(ChestWriter, data.GetOwner());
                data.Set(ChestReceipt, receipt);
            }
            if (plan.LegendaryChance > 0) {
                // Invariant formatting writes numbers with '.' separators, and :R writes the roll
                // so it parses back to the exact double.
                Logger.LogInfo(FormattableString.Invariant(
                    $"[ULC] CHEST_LEGENDARY_ROLL id={id} chance={plan.LegendaryChance}% roll={plan.LegendaryRoll:R} choice={plan.LegendaryItem ?? "none"}"));
            }
            if (chestAudit.Value) {
                Logger.LogInfo("[ULC] CHEST_MARK world=" + WorldId() + " id=" + id +
                    " pos=" + ExactPosition(chest.transform.position) + " source=" + source +
                    " before=(" + before + ") after=(" + ChestState(data) + ")");
            }
            Logger.LogInfo(
                $"[ULC] CHEST_ROLL id={id} source={source} puzzle={plan.Puzzle} biome={plan.Biome} tier={plan.Tier} chance={plan.Chance}% roll={plan.Roll:R} pool={plan.Pool} choice={(string.IsNullOrEmpty(plan.Item) ? "none" : plan.Item)}");
        }
    }
}
