/*
 * The reward rules the plug-in applies to chests, creatures and legendary rolls. Chest rules work
 * on the 9-cell rows of ChestRules.tsv: r[0] biome, r[1] location, r[2] dungeon, r[3] room ("" for
 * a field row, "UNRESOLVED" when unknown), r[4] chest prefab, r[5] tier 1-5, r[6] chance in
 * percent, r[7] evidence, r[8] note. Excluded rows name a location in r[1] and a prefab in r[4].
 * The special sites (Black Forest fields, forest crypts, the BFD trial rooms, the Hildir tower
 * entrance, the frost cave and the catacomb treasure room) are fixed here as observed in play.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UniqueLootControl
{
    internal static class RewardPolicy
    {
        private const string Unresolved = "UNRESOLVED";
        private const string BfdLocation = "BFD_Exterior";
        private const string BfdChest = "BFD_chest_loot";
        private const string ForestCryptChest = "TreasureChest_forestcrypt";
        private const string SunkenCryptChest = "TreasureChest_sunkencrypt";
        private const string HildirChest = "TreasureChest_heath_hildir";
        private const string HildirLocation = "Hildir_plainsfortress";
        private const string HildirEntranceRoom = "fortress_tower_entrance";
        private const string FrostCaveLocation = "MountainCave02";
        private const string FrostCaveChest = "TreasureChest_mountaincave";
        private const string CatacombRoom = "CD_TreasureRoom";
        /// <summary>
        /// A listed boss always pays one unique item of its biome, which is why its legacy unique
        /// drops are always filtered.
        /// </summary>
        private const double BossPercent = 100;
        private const float CryptSlotTolerance = 0.2f;

        /// <summary>
        /// Progression order; legendary rolls start at Mountain (index 3).
        /// </summary>
        private static readonly string[] Biomes =
            { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
        private const int Mountain = 3;
        private static readonly string[] CryptFamily = { "Crypt2", "Crypt3", "Crypt4" };
        private static readonly string[] BlackForestFields = { "StoneHouse3", "StoneHouse4" };
        private static readonly string[] OptionalWeapons = { "Absolcalibur", "CultivationGuide",
            "UniqueWeapons_Katana003", "UniqueWeapons_DeathSentence", "UniqueWeapons_Yongrin",
            "UniqueWeapons_Boundary" };

        /// <summary>
        /// Chest positions in each crypt room's own frame, as logged by CHEST_GENERATION.
        /// </summary>
        private static readonly Dictionary<string, (float X, float Y, float Z)[]> CryptChestSlots =
            new Dictionary<string, (float X, float Y, float Z)[]>(StringComparer.Ordinal) {
                ["forestcrypt_room1"] = new[] { (-3.5f, 0.05f, 2f), (3.5f, 0.05f, 2f) },
                ["forestcrypt_new_BurialChamber02"] = new[] { (0f, 0.05f, -4f) },
                ["forestcrypt_new_Burialchamber03"] = new[] { (-2f, 0.05f, -3.5f) },
                ["forestcrypt_new_Burialchamber04"] = new[] { (2f, 0.05f, -3.5f) }
            };

        internal static readonly IReadOnlyDictionary<string, string> BossRewardBiomes =
            new Dictionary<string, string>(StringComparer.Ordinal) {
                ["gd_king"] = "BlackForest",
                ["Bonemass"] = "Swamp",
                ["Dragon"] = "Mountain",
                ["GoblinKing"] = "Plains"
            };

        /// <summary>
        /// Shared item names of the unique items in the loaded item table.
        /// </summary>
        private static HashSet<string> rewardNames = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The catacomb treasure chest behind the altar door; each call returns a new row.
        /// </summary>
        internal static string[] CatacombT4Rule => new[] { "Mountain", "CD_Exterior1", "Catacombs",
            CatacombRoom, "CD_TreasureChest", "4", "20", "puzzle", "altar offering opens CD_kit_secretdoor" };

        /// <summary>
        /// Every chest of the frost cave's rooms is tier 2; each call returns a new row.
        /// </summary>
        internal static string[] FrostCaveT2Rule => new[] { "Mountain", FrostCaveLocation, "FrostCave",
            Unresolved, FrostCaveChest, "2", "7", "observed", "any frostcave_ room" };

        internal static void RegisterRewards(IEnumerable<string> sharedNames) =>
            rewardNames = new HashSet<string>(sharedNames, StringComparer.Ordinal);

        internal static bool IsRegisteredReward(string sharedName) => rewardNames.Contains(sharedName);

        /// <summary>
        /// The catacomb exterior as written in the puzzle table (cd_exterior) or as placed
        /// (CD_Exterior1, ...).
        /// </summary>
        internal static bool IsCatacombLocation(string location) => location != null &&
            location.StartsWith("CD_Exterior", StringComparison.OrdinalIgnoreCase);

        internal static bool IsCatacombDoorOpening(int before, int after) => before == 0 && after != 0;

        /// <summary>
        /// The chest's single bounds room is the treasure room, and its parent room, if known, agrees.
        /// </summary>
        internal static bool IsCatacombChestRoom(string[] roomNames, string parentRoom) =>
            roomNames.Length == 1 && roomNames[0] == CatacombRoom &&
            (parentRoom == null || parentRoom == CatacombRoom);

        internal static bool IsApprovedBfdRoom(string room) =>
            room == "BFD_Modular4" || room == "BFD_MainEntrance2";

        internal static bool IsObservedBlackForestField(string location) =>
            Array.IndexOf(BlackForestFields, location) >= 0;

        internal static bool IsFrostCaveChest(string location, string room, string prefab) =>
            location == FrostCaveLocation && prefab == FrostCaveChest && room != null &&
            room.StartsWith("frostcave_", StringComparison.Ordinal);

        internal static bool IsObservedCryptChestSlot(string room, float x, float y, float z) =>
            CryptChestSlots.TryGetValue(room, out var slots) && slots.Any(slot =>
                (slot.X - x) * (slot.X - x) + (slot.Y - y) * (slot.Y - y) + (slot.Z - z) * (slot.Z - z)
                    <= CryptSlotTolerance * CryptSlotTolerance);

        /// <summary>
        /// A chest slot names the room by itself; a bounds match counts only while no room named
        /// by the chest's rules lies nearby unmeasured.
        /// </summary>
        internal static bool CanUseSavedRoom(bool boxMatched, bool nearUnverified, bool slotMatched) =>
            slotMatched || boxMatched && !nearUnverified;

        internal static bool IsExcludedAbsolcaliburReward(string prefab) =>
            prefab == "AbsolcaliburRestored" || prefab == "AbsolcaliburExpired";

        internal static bool IsOptionalWeapon(string prefab) => Array.IndexOf(OptionalWeapons, prefab) >= 0;

        /// <summary>
        /// Drops empty, repeated and excluded names, keeping first-seen order; null gives an empty
        /// pool.
        /// </summary>
        internal static string[] AvailableRewardPool(IEnumerable<string> pool) => pool == null
            ? Array.Empty<string>()
            : pool.Where(name => !string.IsNullOrWhiteSpace(name) && !IsExcludedAbsolcaliburReward(name))
                .Distinct(StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Six comma-separated percentages for 0 to 5 stars, each from 0 to 100; anything else
        /// gives null.
        /// </summary>
        internal static double[] ParseLegendaryRates(string text)
        {
            string[] parts = text?.Split(',');
            if (parts == null || parts.Length != 6)
            {
                return null;
            }
            var rates = new double[6];
            for (int i = 0; i < 6; i++)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out rates[i]) ||
                    !(rates[i] >= 0 && rates[i] <= 100))
                {
                    return null;
                }
            }
            return rates;
        }

        internal static bool IsLegendaryBiome(string biome) => Array.IndexOf(Biomes, biome) >= Mountain;

        /// <summary>
        /// percent at Mountain plus stepPercent for each biome after it, capped at 100; 0 before
        /// Mountain, for unlisted biomes and whenever percent is 0.
        /// </summary>
        internal static double LegendaryChestChance(string biome, double percent, double stepPercent)
        {
            int index = Array.IndexOf(Biomes, biome);
            return percent <= 0 || index < Mountain ? 0
                : Math.Min(100, percent + (index - Mountain) * stepPercent);
        }

        internal static Decision BossDecision(RuleEngine rules, string biome) =>
            new Decision { Chance = BossPercent, RandomPool = rules.BiomePool(biome) };

        /// <summary>
        /// The creature's chance grows by StarChance per star, capped at 100. The theme pool holds
        /// the biome's items tagged with the infusion, or failing that the effect.
        /// </summary>
        internal static Decision MonsterDecision(RuleEngine rules, string prefab, int stars,
            string infusion, string effect)
        {
            CreatureRule rule = rules.CreaturesByPrefab[prefab];
            string[] pool = rules.BiomePool(rule.Biome);
            string tag = new[] { infusion, effect }.FirstOrDefault(name => name != "None" &&
                pool.Any(item => rules.Items[item].Tags.Contains(name)));
            return new Decision {
                Chance = Math.Min(100, rule.Chance + stars * rule.StarChance),
                RandomPool = pool,
                ThemePool = tag == null ? Array.Empty<string>()
                    : pool.Where(item => rules.Items[item].Tags.Contains(tag)).ToArray(),
                ThemePercent = tag == null ? 0 : rule.ThemePercent,
                MatchedTag = tag
            };
        }

        /// <summary>
        /// The one candidate of this prefab at the location (any location when null) whose room is
        /// room, or a field row when room is null or empty. Null when none or several fit, when the
        /// room is UNRESOLVED, or when the fit sits on a puzzle site or is excluded.
        /// </summary>
        internal static string[] ResolveOrdinaryChest(IEnumerable<string[]> candidates, string prefab,
            string location, string room, IEnumerable<string[]> excludedRows, Func<string, bool> isPuzzleSite)
        {
            bool field = string.IsNullOrEmpty(room);
            string[][] fits = candidates.Where(r => r[4] == prefab && (location == null || r[1] == location)
                && (field ? r[2] == "" && r[3] == "" : r[2] != "" && r[3] == room)).ToArray();
            return room == Unresolved || fits.Length != 1 || isPuzzleSite(fits[0][1]) ||
                IsExcluded(excludedRows, fits[0][1], prefab) ? null : fits[0];
        }

        /// <summary>
        /// The Hildir fortress row of unresolved room, cloned with the tower entrance as its room.
        /// </summary>
        internal static string[] HildirTowerEntranceRule(IEnumerable<string[]> chestRows, string location,
            string room, string prefab)
        {
            if (prefab != HildirChest || location != HildirLocation || room != HildirEntranceRoom)
            {
                return null;
            }
            string[][] rows = chestRows.Where(r => r[1] == location && r[4] == prefab && r[3] == Unresolved).ToArray();
            return rows.Length == 1 ? WithRoom(rows[0], room) : null;
        }

        /// <summary>
        /// Away from puzzle sites, the one row of this location, prefab and room. On a puzzle site only
        /// the BFD trial applies: with the AIO-ordinary switch on, an approved room within 48 units
        /// takes the BlackForest / Underground Ruins / tier 2 / 9% trial row, cloned with the room,
        /// provided it is the location's only candidate.
        /// </summary>
        internal static string[] SavedDungeonRule(IEnumerable<string[]> chestRows, IEnumerable<string[]> candidates,
            string location, string room, string prefab, bool puzzleSite, bool aioOrdinaryLive, float proxyDistance)
        {
            string[][] here = candidates.Where(r => r[1] == location).ToArray();
            if (!puzzleSite)
            {
                string[][] fits = here.Where(r => r[4] == prefab && r[2] != "" && r[3] != "" &&
                    r[3] != Unresolved && r[3] == room).ToArray();
                return fits.Length == 1 ? fits[0] : null;
            }
            if (!aioOrdinaryLive || location != BfdLocation || prefab != BfdChest || !IsApprovedBfdRoom(room) ||
                proxyDistance > 48f || here.Length != 1)
            {
                return null;
            }
            string[][] trial = chestRows.Where(r => r[0] == "BlackForest" && r[1] == location &&
                r[2] == "Underground Ruins" && r[3] == Unresolved && r[4] == prefab && r[5] == "2" &&
                r[6] == "9").ToArray();
            return trial.Length == 1 ? WithRoom(trial[0], room) : null;
        }

        /// <summary>
        /// For a forest crypt whose location is unknown: when every Crypt2-Crypt4 row agrees on the
        /// BlackForest biome, the ForestCrypt dungeon, tier and chance and has a resolved room, a chest
        /// in room1 or in a room one of them names takes the shared rule with its room.
        /// </summary>
        internal static string[] SavedForestCryptFamilyRule(IEnumerable<string[]> chestRows,
            IEnumerable<string[]> candidates, string room, string prefab)
        {
            string[][] family = chestRows.Where(r => CryptFamily.Contains(r[1])).ToArray();
            string[][] own = candidates.Where(r => CryptFamily.Contains(r[1]) && r[4] == prefab).ToArray();
            bool consensus = family.Length != 0 && family.All(r => r[0] == "BlackForest" &&
                r[2] == "ForestCrypt" && r[3] != "" && r[3] != Unresolved && r[5] == family[0][5] &&
                r[6] == family[0][6]);
            return prefab == ForestCryptChest && consensus && own.Length != 0 && !string.IsNullOrEmpty(room) &&
                (room == "forestcrypt_room1" || own.Any(r => r[3] == room)) ? WithRoom(own[0], room) : null;
        }

        /// <summary>
        /// The five fields CommitChest later writes under the same key: biome, location, room,
        /// prefab and tier.
        /// </summary>
        internal static string ChestRuleId(string[] row) => string.Join("|", row[0], row[1], row[3], row[4], row[5]);

        internal static string[] ResolveRecordedChestRule(string id, string prefab, IEnumerable<string[]> rows,
            IEnumerable<string[]> excludedRows, Func<string, bool> isPuzzleSite)
        {
            string[][] found = rows.Where(r => r[4] == prefab && ChestRuleId(r) == id).ToArray();
            return found.Length == 1 && !isPuzzleSite(found[0][1]) &&
                !IsExcluded(excludedRows, found[0][1], prefab) ? found[0] : null;
        }

        /// <summary>
        /// A world-wide rule for sunken crypt chests with the configured percentage as its chance,
        /// built from their rows. It is withheld when the prefab has an excluded row or a puzzle-site
        /// row, or its rows disagree on biome or tier, since the rule cannot tell such chests apart.
        /// </summary>
        internal static string[] ResolvePrefabChest(string prefab, IEnumerable<string[]> rows,
            IEnumerable<string[]> excludedRows, Func<string, bool> isPuzzleSite, double percent)
        {
            string[][] own = rows.Where(r => r[4] == prefab).ToArray();
            if (prefab != SunkenCryptChest || percent <= 0 || own.Length == 0 ||
                excludedRows.Any(r => r[4] == prefab) ||
                own.Any(r => isPuzzleSite(r[1]) || r[0] != own[0][0] || r[5] != own[0][5]))
            {
                return null;
            }
            string[] rule = (string[])own[0].Clone();
            rule[6] = percent.ToString("R", CultureInfo.InvariantCulture);
            return rule;
        }

        private static bool IsExcluded(IEnumerable<string[]> excludedRows, string location, string prefab) =>
            excludedRows.Any(r => r[1] == location && r[4] == prefab);

        private static string[] WithRoom(string[] row, string room)
        {
            string[] copy = (string[])row.Clone();
            copy[3] = room;
            return copy;
        }
    }
}
