/*
 * Unit tests for the loot rules: how a Decision picks an item, how RewardPolicy matches chest rows
 * and scales chances, and how RuleEngine loads its two tab-separated tables. Pool and Row build
 * inputs in the shapes the policy methods take. Load writes throwaway tables to a temp folder,
 * each with a fixed header line, and builds a RuleEngine from them. The last test loads the tables
 * shipped in the Rules folder beside the plug-in assembly instead.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace UniqueLootControl.Tests
{
    public class RulesTests
    {
        private const string ItemHeader = "Prefab\tBiome\tSharedName\tTags\n";
        /// <summary>
        /// Creature data rows in these tests follow this column order, such as Wolf, Mountain,
        /// General, B, 2, 30, 60, true, false.
        /// </summary>
        private const string CreatureHeader = "Prefab\tBiome\tRank\tThreat\tChance\tStarChance\tThemePercent\tEnabled\tNeedsProvenance\n";

        /// <summary>
        /// An empty list gives an empty array because "".Split(',') would return one empty string,
        /// and that would count as a one-entry pool.
        /// </summary>
        private static string[] Pool(string list) => list.Length == 0 ? new string[0] : list.Split(',');

        /// <summary>
        /// Builds a nine-column chest row whose last two columns are blank, the same width the
        /// shipped-table test requires of ChestRules.tsv rows.
        /// </summary>
        private static string[] Row(string biome, string location, string dungeon, string room, string prefab,
            string tier = "2", string chance = "9") => new[] { biome, location, dungeon, room, prefab, tier, chance, "", "" };

        /// <summary>
        /// Writes both RuleEngine tables to a fresh temp folder, loads them and removes the folder.
        /// </summary>
        private static RuleEngine Load(string items, string creatures)
        {
            // A fresh GUID in "N" form gives each call its own folder, so one test's tables never
            // leak into another's.
            string dir = Path.Combine(Path.GetTempPath(), "ulc-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "UniqueItems.tsv"), ItemHeader + items);
                File.WriteAllText(Path.Combine(dir, "Creatures.tsv"), CreatureHeader + creatures);
                // The tests keep using the returned engine after the finally has deleted the
                // folder, so they rely on the constructor reading both tables up front.
                return new RuleEngine(dir);
            }
            finally
            {
                // This runs even when the constructor throws, which the malformed-table test
                // depends on.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The percent chance is compared with a 0–1 roll: 25 wins at 0.2499 but loses at 0.25. The
        /// expected picks match index floor(0.5 × pool size), which gives t1 from two entries and
        /// r2 from four. A themeRoll of 0.49 is under ThemePercent 50 and picks from the theme
        /// pool, while 0.5 falls to the random pool. An empty pool defers to the other one, and
        /// null comes back when both are empty.
        /// </summary>
        [Theory]
        [InlineData(25, 0.25, 0.0, "t0", "r0", null)]          // 25 wins only below 0.25
        [InlineData(0, 0.0, 0.0, "t0", "r0", null)]            // 0 never wins
        [InlineData(100, 0.999, 0.99, "", "r0,r1", "r1")]      // 100 always wins
        [InlineData(25, 0.2499, 0.49, "t0,t1", "r0,r1,r2,r3", "t1")] // theme roll under 50
        [InlineData(25, 0.2, 0.5, "t0,t1", "r0,r1,r2,r3", "r2")]     // 50 is not under 50
        [InlineData(25, 0.2, 0.1, "", "r0,r1,r2,r3", "r2")]    // empty theme pool: random
        [InlineData(25, 0.2, 0.9, "t0,t1", "", "t1")]          // empty random pool: theme
        [InlineData(25, 0.2, 0.1, "", "", null)]
        public void SelectHonoursChanceThemeAndFallback(double chance, double chanceRoll, double themeRoll,
            string theme, string random, string expected)
        {
            var decision = new Decision { Chance = chance, ThemePercent = 50, ThemePool = Pool(theme), RandomPool = Pool(random) };
            Assert.Equal(expected, decision.Select(chanceRoll, themeRoll, 0.5));
        }

        /// <summary>
        /// Only rows for the "chest" prefab count, so the "other" vault row never makes
        /// MountainTomb1 ambiguous. A null room matches the field rows that have no dungeon or
        /// room. Room "hall" with no location fits both Crypt2 and Crypt3, so the method returns
        /// null. A room named UNRESOLVED is never accepted.
        /// </summary>
        [Theory]
        [InlineData("MountainTomb1", "vault", "MountainTomb1")]
        [InlineData(null, "vault", "MountainTomb1")]      // any location
        [InlineData("StoneHouse3", null, "StoneHouse3")]  // field row
        [InlineData("StoneHouse4", null, null)]           // excluded
        [InlineData("CD_Exterior1", "treasure", null)]    // puzzle site
        [InlineData(null, "hall", null)]                  // two locations share the room
        [InlineData("Crypt2", "hall", "Crypt2")]
        [InlineData("Crypt2", "UNRESOLVED", null)]
        [InlineData("Crypt2", "vault", null)]
        public void ResolveOrdinaryChestNeedsOneAllowedFit(string location, string room, string expected)
        {
            string[][] rows =
            {
                Row("Mountain", "MountainTomb1", "FrostTomb", "vault", "chest"),
                Row("BlackForest", "StoneHouse3", "", "", "chest"),
                Row("BlackForest", "StoneHouse4", "", "", "chest"),
                Row("Mountain", "CD_Exterior1", "Catacombs", "treasure", "chest"),
                Row("BlackForest", "Crypt2", "ForestCrypt", "hall", "chest"),
                Row("BlackForest", "Crypt3", "ForestCrypt", "hall", "chest"),
                Row("BlackForest", "Crypt2", "ForestCrypt", "UNRESOLVED", "chest"),
                Row("Mountain", "MountainTomb1", "FrostTomb", "vault", "other")
            };
            // Excluded rows repeat the first five chest columns followed by one blank column.
            string[][] excluded = { new[] { "BlackForest", "StoneHouse4", "", "", "chest", "" } };
            string[] found = RewardPolicy.ResolveOrdinaryChest(rows, "chest", location, room, excluded,
                site => site == "CD_Exterior1");
            // Column 1 of the returned row is the location.
            Assert.Equal(expected, found?[1]);
        }

        /// <summary>
        /// With both switches on, the UNRESOLVED trial row is accepted for BFD_Modular4 and
        /// BFD_MainEntrance2 at up to 48 units, so 48 passes and 48.5 fails. Outside a puzzle site,
        /// only an ordinary row that names the stored room matches.
        /// </summary>
        [Theory]
        [InlineData(true, true, "BFD_Modular4", 48f, "BFD_Modular4")]
        [InlineData(true, true, "BFD_MainEntrance2", 0f, "BFD_MainEntrance2")]
        [InlineData(true, false, "BFD_Modular4", 0f, null)]      // AIO-ordinary switch off
        [InlineData(true, true, "BFD_Modular4", 48.5f, null)]    // beyond 48 units
        [InlineData(true, true, "BFD_Modular2", 0f, null)]       // room not approved
        [InlineData(true, true, "", 0f, null)]                   // no stored room
        [InlineData(false, true, "BFD_Modular4", 0f, null)]      // no ordinary row names the room
        [InlineData(false, false, "BFD_Modular7", 0f, "BFD_Modular7")]
        public void SavedDungeonRuleGatesTheBfdTrial(bool puzzleSite, bool aioOrdinaryLive, string room,
            float distance, string expected)
        {
            string[] trial = Row("BlackForest", "BFD_Exterior", "Underground Ruins", "UNRESOLVED", "BFD_chest_loot");
            string[] ordinary = Row("BlackForest", "BFD_Exterior", "Underground Ruins", "BFD_Modular7", "BFD_chest_loot");
            string[][] rows = puzzleSite ? new[] { trial } : new[] { trial, ordinary };
            string[] found = RewardPolicy.SavedDungeonRule(rows, rows, "BFD_Exterior", room, "BFD_chest_loot",
                puzzleSite, aioOrdinaryLive, distance);
            Assert.Equal(expected, found?[3]);
            // The returned row carries the stored room in column 3, yet the trial array keeps
            // UNRESOLVED, so the method must not write into its input rows.
            Assert.Equal("UNRESOLVED", trial[3]);
        }

        [Fact]
        public void SavedDungeonRuleRefusesTheTrialBesideAnotherCandidate()
        {
            string[][] rows =
            {
                Row("BlackForest", "BFD_Exterior", "Underground Ruins", "UNRESOLVED", "BFD_chest_loot"),
                Row("BlackForest", "BFD_Exterior", "Underground Ruins", "BFD_Modular9", "BFD_chest_loot", "3", "12")
            };
            // The approved room and zero distance are not enough here: the second candidate row
            // for the same site and prefab makes the method refuse the trial.
            Assert.Null(RewardPolicy.SavedDungeonRule(rows, rows, "BFD_Exterior", "BFD_Modular4", "BFD_chest_loot",
                true, true, 0f));
        }

        /// <summary>
        /// The text must hold exactly six comma-separated values. Surrounding spaces are trimmed,
        /// and each value must lie in 0–100 inclusive. NaN, words, semicolons and a null string all
        /// give null.
        /// </summary>
        [Theory]
        [InlineData("0,0.05,0.15,0.5,1.5,3", "0|0.05|0.15|0.5|1.5|3")]
        [InlineData(" 0, 1 ,2,3,4,100", "0|1|2|3|4|100")]
        [InlineData("0,1,2,3,4", null)]
        [InlineData("0,1,2,3,4,5,6", null)]
        [InlineData("0,1,2,3,4,100.5", null)]
        [InlineData("-1,1,2,3,4,5", null)]
        [InlineData("0,1,2,3,4,NaN", null)]
        [InlineData("0,1,2,3,4,x", null)]
        [InlineData("0;1;2;3;4;5", null)]
        [InlineData(null, null)]
        public void ParseLegendaryRatesNeedsSixPercentages(string text, string expected)
        {
            double[] rates = RewardPolicy.ParseLegendaryRates(text);
            Assert.Equal(expected, rates == null ? null
                : string.Join("|", rates.Select(rate => rate.ToString(CultureInfo.InvariantCulture))));
        }

        /// <summary>
        /// Meadows, Swamp and Ocean give zero, and Mountain gets the base percent. Each later biome
        /// adds one step: Plains is 0.5 + 0.25 and DeepNorth is 0.5 + 4 × 0.25 = 1.5. With a base
        /// of 90 and a step of 5 the result passes 100 and is capped at 100.
        /// </summary>
        [Theory]
        [InlineData("Meadows", 0.5, 0.25, 0)]
        [InlineData("Swamp", 0.5, 0.25, 0)]
        [InlineData("Ocean", 0.5, 0.25, 0)]
        [InlineData("Mountain", 0.5, 0.25, 0.5)]
        [InlineData("Plains", 0.5, 0.25, 0.75)]
        [InlineData("DeepNorth", 0.5, 0.25, 1.5)]
        [InlineData("AshLands", 90, 5, 100)]    // capped
        [InlineData("Mistlands", 0, 0.25, 0)]   // 0 disables every biome
        public void LegendaryChestChanceStartsAtMountain(string biome, double percent, double step, double expected)
        {
            // Compares to ten decimal places, since the step sums are floating point.
            Assert.Equal(expected, RewardPolicy.LegendaryChestChance(biome, percent, step), 10);
            // This check is skipped at zero percent, because a zero base gives zero even in a
            // biome that would otherwise pay out.
            if (percent > 0)
            {
                Assert.Equal(expected > 0, RewardPolicy.IsLegendaryBiome(biome));
            }
        }

        /// <summary>
        /// The chance is Chance + StarChance × stars = 2 + 30 × stars, so three stars give 92 and
        /// four give 122, capped at 100. The infusion tag is tried before the effect tag, matched
        /// against the tags of Mountain items. Poison only tags the Plains item, so nothing matches
        /// and ThemePercent drops to 0.
        /// </summary>
        [Theory]
        [InlineData(0, "None", "None", 2, null, "")]
        [InlineData(3, "None", "Splitting", 92, "Splitting", "Twin")]
        [InlineData(2, "Frost", "Splitting", 62, "Frost", "Whisper")]   // infusion first
        [InlineData(1, "Fire", "Quick", 32, "Quick", "Whisper,Lance")]  // no Fire item: effect
        [InlineData(4, "Poison", "None", 100, null, "")]                // Poison only in Plains; capped
        public void MonsterDecisionScalesByStarsAndThemesByTag(int stars, string infusion, string effect,
            double chance, string tag, string theme)
        {
            RuleEngine rules = Load("Whisper\tMountain\t$w\tFrost,Quick\nTwin\tMountain\t$t\tSplitting\n" +
                "Lance\tMountain\t$l\tQuick\nSun\tPlains\t$s\tPoison\n", "Wolf\tMountain\tGeneral\tB\t2\t30\t60\ttrue\tfalse\n");
            Decision decision = RewardPolicy.MonsterDecision(rules, "Wolf", stars, infusion, effect);
            Assert.Equal(chance, decision.Chance);
            Assert.Equal(tag, decision.MatchedTag);
            Assert.Equal(Pool(theme), decision.ThemePool);
            Assert.Equal(tag == null ? 0 : 60, decision.ThemePercent);
            // The random pool holds every Mountain item in file order and leaves out the Plains
            // item Sun.
            Assert.Equal(new[] { "Whisper", "Twin", "Lance" }, decision.RandomPool);
        }

        /// <summary>
        /// The item row leaves out the Tags column. Each creature row changes one field of a valid
        /// Wolf row: the rank, the threat, a comma decimal, a chance above 100, or a non-boolean
        /// Enabled.
        /// </summary>
        [Theory]
        [InlineData("UniqueItems.tsv", "Whisper\tMountain\t$w\n", "")]
        [InlineData("Creatures.tsv", "", "Wolf\tMountain\tBoss\tB\t2\t1\t60\ttrue\tfalse\n")]
        [InlineData("Creatures.tsv", "", "Wolf\tMountain\tGeneral\tE\t2\t1\t60\ttrue\tfalse\n")]
        [InlineData("Creatures.tsv", "", "Wolf\tMountain\tGeneral\tB\t2,5\t1\t60\ttrue\tfalse\n")]
        [InlineData("Creatures.tsv", "", "Wolf\tMountain\tGeneral\tB\t101\t1\t60\ttrue\tfalse\n")]
        [InlineData("Creatures.tsv", "", "Wolf\tMountain\tGeneral\tB\t2\t1\t60\tyes\tfalse\n")]
        public void MalformedRuleTableThrowsNamingTheFile(string file, string items, string creatures)
        {
            var error = Assert.Throws<InvalidDataException>(() => Load(items, creatures));
            Assert.StartsWith(file + ":", error.Message);
        }

        /// <summary>
        /// The shipped tables must parse and agree with the fixed rules: every paying creature and
        /// listed boss has a unique pool, and the fixed chest rows name prefabs the chest table holds.
        /// </summary>
        [Fact]
        public void ShippedRulesAgreeWithThePolicy()
        {
            // Reads the tables from the test output folder, so the Rules folder has to be copied
            // there at build time.
            string dir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Rules");
            var rates = new MaterialRates(dir);
            var rules = new RuleEngine(dir);
            // Creatures with threat D or Enabled false are left out. Failures are labelled with
            // the prefab.
            foreach (CreatureRule rule in rules.Creatures.Where(rule => rule.Enabled && rule.Threat != "D"))
            {
                Assert.NotEmpty(rules.BiomePool(rule.Biome));
                Assert.True(rates.ForMonster(rule.Biome, rule.Rank, rule.Threat, 0, false).Essence > 0, rule.Prefab);
            }
            Assert.All(RewardPolicy.BossRewardBiomes.Values, biome => Assert.NotEmpty(rules.BiomePool(biome)));
            // Skips the header line, blank lines and lines that start with '#'.
            string[][] chests = File.ReadLines(Path.Combine(dir, "ChestRules.tsv")).Skip(1)
                .Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split('\t')).ToArray();
            Assert.All(chests, row => Assert.True(row.Length == 9 && rates.ForChest(row[0], row[5]).Essence > 0
                && double.Parse(row[6], CultureInfo.InvariantCulture) > 0, string.Join("|", row)));
            // Only the first seven columns are compared, so the blank trailing columns of the
            // fixed rules can differ from the shipped rows.
            Assert.Contains(chests, row => row.Take(7).SequenceEqual(RewardPolicy.CatacombT4Rule.Take(7)));
            Assert.Contains(chests, row => row.Take(7).SequenceEqual(RewardPolicy.FrostCaveT2Rule.Take(7)));
        }
    }
}
