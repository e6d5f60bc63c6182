// The rules, branches and error paths the jobs rest on, and the two slips mended in issue 8.
using System.Linq;
using BenchScan.Data;
using BenchScan.Placement;
using BenchScan.Warping;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using Xunit;

namespace BenchScan.Tests
{
    /// <summary>
    /// xUnit facts that check bench capture, the grid menu drawer, the bench table's rules, respawn
    /// fallback, failed-save warps and the resting flag. Each test calls Harness.Start before it
    /// touches the shared singletons, such as FixedBenchTable.Instance,
    /// PlacedBenchManager.Instance, GameManager.instance and Harness.Player. Later steps call
    /// Harness.Seconds so fades, loads and warps get time to run before the assertions read the
    /// result.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void SnapshotCaptureRestoresTheLayerOfEveryChild()
        {
            Harness.Start();
            var bench = Harness.Find("Bench");
            // Legs has a SpriteRenderer and Bolt sits under it with none, so a layer restore must
            // reach every level of the hierarchy.
            var legs = new GameObject("Legs");
            legs.transform.SetParent(bench.transform, false);
            legs.AddComponent<SpriteRenderer>();
            var bolt = new GameObject("Bolt");
            bolt.transform.SetParent(legs.transform, false);

            BenchSnapshot.TryCapture("Town", "RestBench", overwrite: true);

            // Putting all three layers in one array makes a failing assertion show which object
            // was left on the wrong layer.
            Assert.Equal(new[] { 0, 0, 0 }, new[] { bench.layer, legs.layer, bolt.layer });
        }

        [Fact]
        public void ReopenedGridDrawerFadesThePauseMenuAgain()
        {
            // The settings JSON chooses the grid layout.
            Harness.Start("{ \"Layout\": \"grid\" }");
            UIManager.instance.TogglePauseGame();
            Harness.Seconds(1f);
            var row = Harness.Find("BenchScanButton").GetComponent<BenchScan.UI.BenchScanMenuButton>();
            var label = Harness.Find("ContinueButton").GetComponentInChildren<CanvasRenderer>();

            // The first click opens the drawer and the second closes it, after which the Continue
            // label must be fully opaque again.
            row.OnPointerClick(new PointerEventData());
            Harness.Seconds(0.1f);
            row.OnPointerClick(new PointerEventData());
            Harness.Seconds(0.1f);
            Assert.Equal(1f, label.GetAlpha());
            // A third click reopens the drawer, and the label must fade to 0 once more.
            row.OnPointerClick(new PointerEventData());
            Harness.Seconds(0.1f);

            Assert.Equal(0f, label.GetAlpha());
        }

        [Fact]
        public void TableResolvesConditionsRefusesTrapsAndHidesUndiscovered()
        {
            Harness.Start();
            var table = FixedBenchTable.Instance;
            // The conditional fields are set on the value returned by Copy, naming a PlayerData
            // field as the condition and the scene to use while it is true.
            var gated = table.Benches[0].Copy();
            gated.Condition = nameof(PlayerData.atBench);
            gated.TrueScene = "Forest_02";
            Harness.Player.atBench = true;
            Assert.Equal("Forest_02", table.ResolveForPlayer(gated).Scene);
            Harness.Player.atBench = false;
            // With the flag false, the table resolves to the entry's own scene, "Town".
            Assert.Equal("Town", table.ResolveForPlayer(gated).Scene);

            var trap = table.Benches[0].Copy();
            trap.BenchObject = "TrapBench";
            Assert.False(table.IsWarpAllowed(trap));
            Assert.False(table.IsWarpAllowed(BenchEntry.Create("Town", "Elsewhere", "X", "X", "TOWN", Vector3.zero, true)));

            // After placing a bench at the hero and hiding undiscovered benches, the counts are 0
            // of 3 and only the placed bench remains. Showing all gives 4, the 3 fixed entries
            // plus the placed one.
            PlacedBenchManager.Instance.PlaceAtHero(out _);
            var hidden = table.BuildVisible(false, out var discovered, out var total);
            Assert.Equal((0, 3), (discovered, total));
            Assert.Equal("BenchScan_PlacedBench", hidden.Single().BenchObject);
            Assert.Equal(4, table.BuildVisible(true, out _, out _).Count);
        }

        [Fact]
        public void RespawnAtAPlacedBenchThatCannotBeRebuiltFallsBackToTheOriginal()
        {
            Harness.Start();
            Harness.Player.respawnScene = "Town";
            Harness.Player.respawnMarkerName = "RestBench";
            var manager = PlacedBenchManager.Instance;
            manager.PlaceAtHero(out _);
            Harness.Player.respawnMarkerName = manager.Current.Marker;
            Harness.Player.respawnType = 1;
            // With respawnType 1 and the placed marker name, respawn resolves to Town and the
            // placed marker.
            GameManager.instance.GetRespawnInfo(out var scene, out var marker);
            Assert.Equal(("Town", "BenchScan Placed Bench"), (scene, marker));

            // This removes every source the placed bench could be rebuilt from: the template's
            // renderer, its TemplateScene and the fixed Town entries.
            Harness.Find("BenchScan Bench Template").GetComponent<SpriteRenderer>().enabled = false;
            manager.Current.TemplateScene = null;
            FixedBenchTable.Instance.Benches.RemoveAll(b => b.Scene == "Town");
            GameManager.instance.GetRespawnInfo(out scene, out marker);

            Assert.Equal(("Town", "RestBench"), (scene, marker));
            // The fallback also rewrites the player's stored marker, not only the returned values.
            Assert.Equal("RestBench", Harness.Player.respawnMarkerName);
        }

        [Fact]
        public void FailedSaveRestoresTheRespawnAndReleasesTheWarp()
        {
            Harness.Start();
            Harness.Player.respawnScene = "Town";
            Harness.Player.respawnMarkerName = "RestBench";
            // This forces the save step of the warp to fail.
            GameManager.instance.SaveSucceeds = false;

            WarpService.Warp(FixedBenchTable.Instance.Benches[2]);
            Harness.Seconds(1f);

            Assert.Equal(("Town", "RestBench"), (Harness.Player.respawnScene, Harness.Player.respawnMarkerName));
            Assert.Equal("Town", SceneManager.GetActiveScene().name);
            // After the failure the in-flight flag must be cleared, and the respawn and active
            // scene must stay as they were.
            Assert.False(WarpService.IsWarpInFlight);
        }

        [Fact]
        public void RestingFlagStaysWhenAnActiveBenchIsNear()
        {
            Harness.Start();
            Harness.Player.atBench = true;
            // The hero is set to (31, 9) before Forest_02 loads, and after three seconds atBench
            // must still be true.
            HeroController.instance.transform.position = new Vector3(31f, 9f, 0f);

            SceneManager.LoadScene("Forest_02");
            Harness.Seconds(3f);

            Assert.True(Harness.Player.atBench);
        }
    }
}
