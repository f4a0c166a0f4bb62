/*
 * Turns rule tables and hashes into loot odds. ChestDraw hashes a domain tag, the world and a
 * chest id with SHA-256 into two numbers in [0,1), so a chest gets the same chance and roll in the
 * same world every time, with separate domains for chest, legendary and material draws.
 * MaterialRolls decides a win by comparing a roll against a percentage chance. MaterialRates loads
 * two tab-separated tables and returns essence and aura percentages for a monster or a chest tier.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UniqueLootControl
{
    internal static class ChestDraw
    {
        internal static (double Chance, double Roll) ForChest(string world, string id,
            bool legendary = false) => ForDomain(legendary ?
                "ULC.LegendaryChest.v1|" : "ULC.Chest.v2|", world, id);

        internal static (double Chance, double Roll) ForMaterials(string world, string id) =>
            ForDomain("ULC.MaterialChest.v1|", world, id);

        private static (double Chance, double Roll) ForDomain(string domain, string world,
            string id)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                // The input is domain, world, '|', id; each domain already ends in '|', so the
                // three parts stay separated.
                byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(domain + world + "|" + id));
                return (Unit(h, 0), Unit(h, 8));
            }
        }

        /// <summary>
        /// Reads 8 bytes big-endian, keeps the top 53 bits and scales by 2^-53, giving a value in
        /// [0,1); all 0xFF bytes give (2^53−1)/2^53, just under 1.
        /// </summary>
        private static double Unit(byte[] bytes, int start)
        {
            ulong value = 0;
            for (int i = start; i < start + 8; i++) { value = value << 8 | bytes[i]; }
            return (value >> 11) * (1.0 / (1UL << 53));
        }
    }

    internal struct MaterialRolls
    {
        internal const string AuraPrefab = "ULC_LegendaryAura";
        internal static string EssencePrefab(string biome) => "ULC_Essence_" + biome;
        internal double EssenceChance, EssenceRoll, AuraChance, AuraRoll;
        internal bool Enabled => EssenceChance > 0 || AuraChance > 0;
        /// <summary>
        /// A chance of 25 wins for rolls below 0.25, 0 never wins, and 100 always wins because the
        /// roll is below 1.
        /// </summary>
        internal bool EssenceWon => EssenceRoll * 100d < EssenceChance;
        internal bool AuraWon => AuraRoll * 100d < AuraChance;
    }

    internal sealed class MaterialRates
    {
        private static readonly string[] Ranks = { "General", "Strong", "Elite", "Miniboss" };
        private readonly Dictionary<string, double[]> rates;
        private readonly Dictionary<int, double[]> cllc;

        internal MaterialRates(string directory)
        {
            // Each row holds a biome name plus 18 rates. Columns 0–3 are essence per rank, 4–7
            // aura per rank, 8–12 chest essence for tiers 1–5, and 13–17 chest aura. A repeated
            // biome makes ToDictionary throw.
            rates = ReadRows(directory, "MaterialRates.tsv", 19)
                .ToDictionary(row => row[0], row => row.Skip(1).Select(ParseRate).ToArray(), StringComparer.Ordinal);
            // Keyed by star count; Adjust reads the first three rates of a row.
            cllc = ReadRows(directory, "CLLCRules.tsv", 5).ToDictionary(row
                => int.Parse(row[0], CultureInfo.InvariantCulture),
                row => row.Skip(1).Select(ParseRate).ToArray());
        }

        /// <summary>
        /// Skips the header line, blank lines and lines starting with '#'. Any row whose tab-split
        /// width differs from the expected count throws, naming the file and the line.
        /// </summary>
        internal static string[][] ReadRows(string directory, string name, int columns) => File.ReadLines(Path.Combine(directory, name))
            .Skip(1).Where(line => !string.IsNullOrWhiteSpace(line) &&
                !line.StartsWith("#", StringComparison.Ordinal))
            .Select(line => {
                string[] row = line.Split('\t');
                if (row.Length != columns) {
                    throw new System.IO.InvalidDataException(name + ": " + line);
                }
                return row;
            }).ToArray();

        /// <summary>
        /// "-" means 0. Other values parse with invariant culture and must lie between 0 and 100;
        /// NaN is rejected explicitly because it fails both range comparisons.
        /// </summary>
        private static double ParseRate(string value)
        {
            if (value == "-") { return 0; }
            double rate = double.Parse(value, CultureInfo.InvariantCulture);
            if (double.IsNaN(rate) || rate < 0 || rate > 100) {
                throw new System.IO.InvalidDataException("Invalid material rate: " + value);
            }
            return rate;
        }

        internal (double Essence, double Aura) ForMonster(string biome, string rank,
            string threat, int stars, bool affixed)
        {
            // Ocean always uses the first rank column. An unknown rank gives index -1, which leads
            // to the (0, 0) result, as do out-of-range stars and an unknown biome.
            int rankIndex = biome == "Ocean" ? 0 : Array.IndexOf(Ranks, rank);
            double[] values;
            if (rankIndex < 0 || stars < 0 || stars > 5 ||
                !rates.TryGetValue(biome, out values)) { return default; }
            return (Adjust(values[rankIndex], threat, stars, affixed),
                Adjust(values[4 + rankIndex], threat, stars, affixed));
        }

        /// <summary>
        /// Boosts only a positive rate under threat "A" with at least 1 star, or threat "B" with at
        /// least 3; such a star count must have a row in the star table. With rate 10 and a row of
        /// 1.5, 12, 20, the result is min(90, max(15, 12)) = 15, or 20 when affixed. At 5 stars the
        /// rate is replaced by the row value, capped at 100.
        /// </summary>
        private double Adjust(double rate, string threat, int stars, bool affixed)
        {
            if (rate <= 0 || (threat != "A" || stars < 1) &&
                (threat != "B" || stars < 3)) { return rate; }
            double[] plus = cllc[stars];
            if (stars == 5) {
                return Math.Min(100, affixed ? plus[2] : plus[1]);
            }
            double capped = Math.Min(90, Math.Max(rate * plus[0], plus[1]));
            return affixed ? Math.Min(90, Math.Max(capped, Math.Max(rate * 2, plus[2]))) : capped;
        }

        /// <summary>
        /// The tier must be a single character from '1' to '5'; tier "3" gives index 2 and reads
        /// columns 10 and 15.
        /// </summary>
        internal (double Essence, double Aura) ForChest(string biome, string tier)
        {
            double[] values;
            if (tier == null || tier.Length != 1 || tier[0] < '1' || tier[0] > '5' ||
                !rates.TryGetValue(biome, out values)) { return default; }
            int index = tier[0] - '1';
            return (values[8 + index], values[13 + index]);
        }
    }
}
