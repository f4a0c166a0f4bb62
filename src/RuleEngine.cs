/*
 * Loads the unique-item and creature tables from the Rules folder and answers lookups on them.
 * UniqueItems.tsv lists each item prefab with its biome, shared item name and theme tags;
 * Creatures.tsv lists each creature prefab with its biome, rank, threat and unique-item odds.
 * Decision holds the odds and pools for one roll and turns three rolls in [0,1) into an item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UniqueLootControl
{
    internal sealed class UniqueItem
    {
        internal string Prefab, Biome, SharedName;
        /// <summary>
        /// Infusion or effect names (Fire, Quick, ...) that put the item in a theme pool.
        /// </summary>
        internal string[] Tags;
    }

    internal sealed class CreatureRule
    {
        internal string Prefab, Biome, Rank, Threat;
        /// <summary>
        /// Unique chance in percent at 0 stars, percentage points added per star, and the share of
        /// wins drawn from the theme pool when an item tag matches the infusion or effect.
        /// </summary>
        internal double Chance, StarChance, ThemePercent;
        internal bool Enabled, NeedsProvenance;
    }

    internal sealed class RuleEngine
    {
        private static readonly string[] Ranks = { "General", "Strong", "Elite", "Miniboss" };
        private static readonly string[] Threats = { "A", "B", "C", "D" };
        private readonly Dictionary<string, string[]> pools;

        internal IReadOnlyDictionary<string, UniqueItem> Items { get; }
        internal IReadOnlyList<CreatureRule> Creatures { get; }
        internal IReadOnlyDictionary<string, CreatureRule> CreaturesByPrefab { get; }

        /// <summary>
        /// A repeated item or creature prefab makes ToDictionary throw. The items' shared names
        /// are handed to RewardPolicy, which filters legacy drops by them.
        /// </summary>
        internal RuleEngine(string directory)
        {
            // Prefab, biome, shared name, tags ("-" for none, else comma-separated).
            UniqueItem[] items = ReadRows(directory, "UniqueItems.tsv", 4, row => new UniqueItem {
                Prefab = row[0],
                Biome = row[1],
                SharedName = row[2],
                Tags = row[3] == "-" ? Array.Empty<string>() : row[3].Split(',')
            });
            // Prefab, biome, rank, threat, chance, star chance, theme percent, enabled, provenance.
            CreatureRule[] creatures = ReadRows(directory, "Creatures.tsv", 9, row => new CreatureRule {
                Prefab = row[0],
                Biome = row[1],
                Rank = OneOf(row[2], Ranks),
                Threat = OneOf(row[3], Threats),
                Chance = Percent(row[4]),
                StarChance = Percent(row[5]),
                ThemePercent = Percent(row[6]),
                Enabled = bool.Parse(row[7]),
                NeedsProvenance = bool.Parse(row[8])
            });
            Items = items.ToDictionary(item => item.Prefab, StringComparer.Ordinal);
            pools = items.GroupBy(item => item.Biome, StringComparer.Ordinal).ToDictionary(group
                => group.Key, group => group.Select(item => item.Prefab).ToArray(), StringComparer.Ordinal);
            Creatures = creatures;
            CreaturesByPrefab = creatures.ToDictionary(rule => rule.Prefab, StringComparer.Ordinal);
            RewardPolicy.RegisterRewards(items.Select(item => item.SharedName));
        }

        /// <summary>
        /// The biome's unique item prefabs in table order; empty for a biome without items.
        /// </summary>
        internal string[] BiomePool(string biome) => biome != null &&
            pools.TryGetValue(biome, out string[] pool) ? (string[])pool.Clone() : Array.Empty<string>();

        /// <summary>
        /// Read as MaterialRates reads its tables; a row with a value that does not parse also
        /// throws, naming the file and the line.
        /// </summary>
        private static T[] ReadRows<T>(string directory, string name, int columns, Func<string[], T> parse)
            => MaterialRates.ReadRows(directory, name, columns).Select(row =>
            {
                try
                {
                    return parse(row);
                }
                catch (FormatException)
                {
                    throw new InvalidDataException(name + ": " + string.Join("\t", row));
                }
            }).ToArray();

        private static string OneOf(string value, string[] allowed) =>
            Array.IndexOf(allowed, value) >= 0 ? value : throw new FormatException(value);

        private static double Percent(string value)
        {
            double percent = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            return percent >= 0 && percent <= 100 ? percent : throw new FormatException(value);
        }
    }

    /// <summary>
    /// One unique roll: Chance and ThemePercent are percentages, the pools hold item prefabs, and
    /// MatchedTag names the infusion or effect that filled ThemePool.
    /// </summary>
    internal sealed class Decision
    {
        internal double Chance;
        internal string[] RandomPool = Array.Empty<string>();
        internal string[] ThemePool = Array.Empty<string>();
        internal double ThemePercent;
        internal string MatchedTag;

        /// <summary>
        /// Wins when chanceRoll * 100 is below Chance, as MaterialRolls does. The theme pool is
        /// used when themeRoll * 100 is below ThemePercent and it has items, otherwise the random
        /// pool, falling back to the theme pool when the random one is empty. itemRoll picks the
        /// index, so 0.5 over four items gives index 2.
        /// </summary>
        internal string Select(double chanceRoll, double themeRoll, double itemRoll)
        {
            if (chanceRoll * 100d >= Chance)
            {
                return null;
            }
            string[] pool = themeRoll * 100d < ThemePercent && ThemePool.Length > 0 ? ThemePool
                : RandomPool.Length > 0 ? RandomPool : ThemePool;
            return pool.Length == 0 ? null : pool[(int)(itemRoll * pool.Length)];
        }
    }
}
