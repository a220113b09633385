/*
 * Checks that toggling scenery suppression mounts or unmounts the removal package in a temporary
 * Community folder. It also checks that a change made while the sim runs is held until a sync
 * after it exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DalvaNo.Tests
{
    public class RemovalsTests
    {
        [Fact]
        public void SuppressSceneryMountsTheRemovalPackageOnlyWhileTheSimIsDown()
        {
            // One MSFS 2024 Community folder holding the app's removal package for KTST (any scenery).
            string root = Directory.CreateTempSubdirectory("dalvano-roots-").FullName;
            string community = Path.Combine(root, "Community");
            Directory.CreateDirectory(Path.Combine(community, "dalvano-removals"));
            File.WriteAllText(Path.Combine(community, "dalvano-removals", "pairs.txt"), "KTST\n");
            // Static hooks replace root discovery and the sim-process probe, so they are reset in
            // finally.
            SimClient.RootsHook = () => new List<(string, bool, bool)> { (root, false, true) };
            bool simRunning = false;
            Removals.SimHook = () => simRunning;
            SimClient c = new SimClient(IntPtr.Zero);
            try
            {
                // Airport is set through reflection before any toggle.
                typeof(SimClient).GetProperty("Airport").SetValue(c, "KTST");

                c.SetSuppressScenery(false);
                // Each toggle's work runs on Removals.Worker; waiting on it lets the asserts see
                // the finished sync.
                Removals.Worker.Wait();
                Assert.False(Directory.Exists(Path.Combine(community, "dalvano-removals")));
                Assert.Empty(Removals.MountedPairs);
                Assert.False(c.RemovalsActive);

                c.SetSuppressScenery(true);
                Removals.Worker.Wait();
                Assert.Equal("KTST", Removals.MountedPairs.Single()[0]);
                Assert.True(c.RemovalsActive);

                // While the sim runs the change waits; the sim's exit applies it.
                simRunning = true;
                c.SetSuppressScenery(false);
                Removals.Worker.Wait();
                Assert.True(c.RemovalsActive);
                simRunning = false;
                // With the sim down again, an explicit sync applies the held change.
                Removals.SyncNow("sim exit");
                Removals.Worker.Wait();
                Assert.False(c.RemovalsActive);
            }
            finally
            {
                // Stop and the hook resets keep this test's static state from reaching other
                // tests.
                c.Stop();
                Removals.SimHook = null;
                SimClient.RootsHook = null;
            }
        }
    }
}
