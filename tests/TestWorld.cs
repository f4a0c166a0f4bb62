using System;
using System.IO;
using System.Linq;
using UniqueLootControl.Example;
using UnityEngine;
using Xunit;

// The engine stand-in, the patches and the session are process-wide, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniqueLootControl.Tests
{
    /// <summary>
    /// Starts the plug-in through the example host in a fresh folder, with a config file written
    /// as a user would, and unloads it after the test.
    /// </summary>
    public abstract class WorldTest : IDisposable
    {
        /// <summary>Every setting LiveReady asks for, as a user leaves audit mode.</summary>
        public const string Live = "[General]\nAuditOnly = false\nRestrictUniqueCrafting = true\n[Diagnostics]\nCharacterAwakeHook = true\nCLLCSplitHook = true\nSpawnProbeHooks = true\nBreedingHooks = true\n";

        protected Host Host;

        protected Host Start(string config = null, bool dedicated = false, bool client = false, bool world = true)
        {
            string root = Path.Combine(Path.GetTempPath(), "ulc-test-" + Guid.NewGuid().ToString("N"));
            return Host = Host.Start(root, config, dedicated, client, world);
        }

        protected string[] Lines(string marker) => Host.Log().Where(line => line.Contains(marker)).ToArray();

        protected string Line(string marker) => Assert.Single(Lines(marker));

        public virtual void Dispose()
        {
            Host?.Dispose();
            if (Host != null) Directory.Delete(Host.Root, true);
        }
    }
}
