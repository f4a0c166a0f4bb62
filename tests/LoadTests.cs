/*
 * Checks plugin startup in the test host. It covers the config file written to disk, the READY
 * summary with its table counts and payout mode, and the Harmony patches owned by
 * "local.uniquelootcontrol", which must appear on start and be gone after dispose. It also covers
 * the two ways startup ends with nothing patched: the config turns the plugin off, or a rules
 * table cannot be read.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace UniqueLootControl.Tests
{
    public class LoadTests : WorldTest
    {
        [Fact]
        public void LoadsWritesItsConfigAndReportsReadyWithItsTables()
        {
            Start();
            string config = File.ReadAllText(Host.ConfigFile);
            // Each key is matched together with its " = ", so the file must hold an assignment
            // line for it and not just the word somewhere in a comment.
            foreach (string key in new[] { "Enabled", "AuditOnly", "MonsterDeathHook", "RestrictUniqueCrafting", "AutoChestTestLive", "VerifiedBindings", "SunkenCryptChestPrefabPercent", "NormalPercent" })
                Assert.Contains(key + " = ", config);
            Assert.Contains("items=14; rules=11; death=True", Line("[ULC] READY"));
            Assert.Contains("payout=LOCKED", Line("[ULC] READY"));
            // Patch ownership is read on Character.OnDeath before and after Host.Dispose, so
            // disposing the host must also remove the plugin's patches.
            Assert.Contains("local.uniquelootcontrol", Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Character), "OnDeath")).Owners);
            Host.Dispose();
            Assert.DoesNotContain("local.uniquelootcontrol", Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(Character), "OnDeath")).Owners);
        }

        [Fact]
        public void LiveConfigReportsTestLivePayout()
        {
            Start(Live);
            Assert.Contains("awake=True; splitHook=True; spawn=True; breeding=True; craftGuard=True", Line("[ULC] READY"));
            Assert.Contains("payout=TEST-LIVE", Line("[ULC] READY"));
            Assert.Empty(Lines("HOOK_FAILED"));
        }

        [Fact]
        public void DisabledInstallsNoHook()
        {
            Start("[General]\nEnabled = false\n");
            Line("[ULC] Disabled; no hooks installed");
            Assert.Empty(Lines("HOOK_INSTALLED"));
            Assert.DoesNotContain("local.uniquelootcontrol", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void MissingRulesTableDisablesAndUnpatches()
        {
            string table = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Rules", "Creatures.tsv");
            // The table is renamed rather than deleted, and the finally restores it even if Start
            // throws, so later tests still find the shipped file.
            File.Move(table, table + ".away");
            try { Start(Live); }
            finally { File.Move(table + ".away", table); }
            Assert.Contains("[ULC] Disabled: System.IO.FileNotFoundException", string.Join("\n", Host.Log()));
            Assert.Empty(Lines("[ULC] READY"));
            // The check covers every patched method in the process, not only OnDeath, so no
            // partial set of hooks may survive the failed load.
            Assert.DoesNotContain("local.uniquelootcontrol", Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        }
    }
}
