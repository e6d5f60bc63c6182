// One test per job, through the plug-in as its start class joins it.
using System.Linq;
using BenchScan.Data;
using BenchScan.Placement;
using BenchScan.UI;
using BenchScan.Warping;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BenchScan.Tests
{
    /// <summary>
    /// Each test boots a fresh world with Harness.Start, drives it by setting Input state, invoking
    /// buttons or calling plug-in services, and steps EngineLoop before checking screens, scene
    /// state and PlayerData. The tests cover the pause-menu bench list, the minimal drawer, the
    /// console overlay, warping, placed benches, dragging the map, clicking map pins and clearing a
    /// stale resting flag. Time must be stepped after each action, because loads, UI changes and
    /// destruction happen on later frames.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Single throws unless exactly one BenchListScreen exists, inactive ones included, so a
        /// duplicate screen fails the test here.
        /// </summary>
        private static BenchListScreen Screen => Resources.FindObjectsOfTypeAll<BenchListScreen>().Single();

        /// <summary>
        /// Sets the respawn point to the RestBench of the given scene (respawnType 1) and waits a
        /// second; the first test relies on this to have Town's bench listed.
        /// </summary>
        private static void RestAt(string scene)
        {
            Harness.Player.respawnScene = scene;
            Harness.Player.respawnMarkerName = "RestBench";
            Harness.Player.respawnType = 1;
            Harness.Seconds(1f);
        }

        /// <summary>
        /// Pauses, waits a second for the menu, then clicks the plug-in's row straight through
        /// OnPointerClick rather than by mouse position; the 12 frames after let the screen open.
        /// </summary>
        private static void OpenPauseMenuRow()
        {
            UIManager.instance.TogglePauseGame();
            Harness.Seconds(1f);
            Harness.Find("BenchScanButton").GetComponent<BenchScanMenuButton>().OnPointerClick(new PointerEventData());
            Harness.Seconds(0.2f);
        }

        [Fact]
        public void PauseMenuRowOpensTheListOfDiscoveredBenches()
        {
            Harness.Start();
            RestAt("Town");

            OpenPauseMenuRow();

            Assert.True(Screen.IsVisible);
            var texts = Screen.GetComponentsInChildren<Text>(true).Select(t => t.text).ToList();
            Assert.Contains("Town Square", texts);
            // The caves were never rested at, so their bench must stay out of the list.
            Assert.DoesNotContain("Lower Caves", texts);
        }

        [Fact]
        public void MinimalFlatDrawerOpensWithTheDiscoveredBenches()
        {
            Harness.Start("{ \"MinimalUI\": true, \"MinimalStyle\": \"flat\" }");
            RestAt("Town");

            OpenPauseMenuRow();

            // The flat style hides the drawer's title; the benches stay in view.
            var shown = Screen.GetComponentsInChildren<Text>(true).Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToList();
            Assert.True(Screen.IsVisible);
            Assert.Contains("Town Square", shown);
            // Only texts active in the hierarchy are gathered, since the hidden title's Text
            // object still exists among the children.
            Assert.DoesNotContain(L.MinimalTitle, shown);
        }

        [Fact]
        public void ConsoleTakesOverTheDrawerUntilItsCloseButtonIsPressed()
        {
            Harness.Start();
            OpenPauseMenuRow();
            // Taken before the console opens so the same panel can be checked hidden and then
            // shown again.
            var panel = Screen.UiRoot.Find("Panel").gameObject;
            // Found by object name; its label is checked afterwards to be back to the same text.
            var consoleButton = Harness.Find("Button_控制台");

            consoleButton.GetComponent<Button>().onClick.Invoke();
            // One step lets the click take effect.
            EngineLoop.Step();
            Assert.True(ConsoleWindow.IsVisible);
            Assert.False(panel.activeSelf);

            // The close button sits at the top right of the overlay, (850, 30)-(970, 60) from the top.
            Input.mousePosition = new Vector3(900f, UnityEngine.Screen.height - 45f, 0f);
            // Input's y runs up from the bottom, so Screen.height - 45 is 45 px from the top,
            // inside the 30-60 band, and x = 900 lies in 850-970; the button is held for one step
            // only.
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
            Input.SetMouseButton(0, false);

            Assert.False(ConsoleWindow.IsVisible);
            Assert.True(panel.activeSelf);
            Assert.Equal("控制台", consoleButton.GetComponentInChildren<Text>().text);

            // Unpausing closes the drawer under the console; closing the console then keeps the panel hidden.
            consoleButton.GetComponent<Button>().onClick.Invoke();
            // Unpausing with the console still open; the second of frames lets the pause menu and
            // the drawer close.
            UIManager.instance.TogglePauseGame();
            Harness.Seconds(1f);
            // The mouse still rests on the close button, so this press closes the console.
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
            Input.SetMouseButton(0, false);

            Assert.False(ConsoleWindow.IsVisible);
            Assert.False(panel.activeSelf);
        }

        [Fact]
        public void WarpSavesAndReloadsAtTheChosenBench()
        {
            Harness.Start();
            // Single fails unless the fixed table holds exactly one Caves_01 bench.
            var caves = FixedBenchTable.Instance.Benches.Single(b => b.Scene == "Caves_01");

            Assert.True(WarpService.Warp(caves));
            // Three seconds cover the save and the queued scene load.
            Harness.Seconds(3f);

            Assert.Equal("Caves_01", SceneManager.GetActiveScene().name);
            Assert.Equal("Caves_01", Harness.Player.respawnScene);
            // Exactly one save since boot, made by the warp.
            Assert.Equal(1, GameManager.instance.SaveCount);
            // Within one unit of (-6, 2.5, 0), taken as the spot of the Caves_01 bench.
            Assert.True(Vector3.Distance(HeroController.instance.transform.position, new Vector3(-6f, 2.5f, 0f)) < 1f);
            Assert.False(WarpService.IsWarpInFlight);
        }

        [Fact]
        public void PlacedBenchIsListedUntilRecalled()
        {
            Harness.Start();
            // A known hero position for PlaceAtHero to use.
            HeroController.instance.transform.position = new Vector3(2f, 4f, 0f);
            var manager = PlacedBenchManager.Instance;
            // A bench twice its size, and so the clone: the snapshot keeps the bench's own size.
            var bench = Harness.Find("Bench");
            bench.transform.localScale = new Vector3(2f, 2f, 1f);
            // overwrite: true replaces any snapshot already held, so this one is taken at the
            // doubled scale.
            BenchSnapshot.TryCapture("Town", "RestBench", overwrite: true);

            Assert.True(manager.PlaceAtHero(out _));
            Assert.NotNull(Harness.Find("BenchScan_PlacedBench"));
            var visual = Harness.Find("BenchScan Snapshot Visual").GetComponent<SpriteRenderer>();
            // The clone's rendered width must be the bench's rendered width times 1.08, to 3
            // decimals; for example a bench 2 units wide expects 2.16.
            Assert.Equal(bench.GetComponent<SpriteRenderer>().bounds.size.x * 1.08f, visual.bounds.size.x, 3);
            // The placed bench shows up among the visible entries under its own marker name.
            Assert.Contains(FixedBenchTable.Instance.BuildVisible(false, out _, out _), e => e.Marker == "BenchScan Placed Bench");

            Assert.True(manager.Recall());
            // A few frames for the recalled object to be destroyed.
            Harness.Seconds(0.1f);
            Assert.False(manager.HasPlaced);
            Assert.Null(Harness.Find("BenchScan_PlacedBench"));
        }

        [Fact]
        public void DraggingTheOpenMapPansItAndHoldsInventoryInput()
        {
            Harness.Start();
            var map = Resources.FindObjectsOfTypeAll<GameMap>().Single();
            var input = Resources.FindObjectsOfTypeAll<InventoryPaneInput>().Single();
            GameManager.instance.SetIsInventoryOpen(true);
            var pane = Harness.Find("Map Pane");
            pane.SetActive(true);
            Harness.Seconds(1f);
            // Read after the pane has had a second to open, so the drag is measured from a settled
            // position.
            var start = map.transform.localPosition;

            Input.mousePosition = new Vector3(500f, 500f, 0f);
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
            // Counted after the press frame; from here the drag must stop InventoryPaneInput from
            // updating.
            var updates = input.UpdateCount;
            // 200 px to the right over three steps should pan the map right with no vertical
            // change.
            Input.mousePosition = new Vector3(700f, 500f, 0f);
            EngineLoop.Step(3);
            Input.SetMouseButton(0, false);
            EngineLoop.Step();

            Assert.True(map.transform.localPosition.x > start.x);
            Assert.Equal(start.y, map.transform.localPosition.y, 3);
            Assert.Equal(updates, input.UpdateCount);

            // Closed and opened once more, the map hides the cursor again and gives it back on close.
            pane.SetActive(false);
            EngineLoop.Step();
            pane.SetActive(true);
            // Two steps after reopening, the map should have hidden the cursor again.
            EngineLoop.Step(2);
            Assert.False(Cursor.visible);
            pane.SetActive(false);
            EngineLoop.Step();
            Assert.True(Cursor.visible);
        }

        [Fact]
        public void ClickingABenchPinOnTheMapWarpsThere()
        {
            Harness.Start();
            GameManager.instance.SetIsInventoryOpen(true);
            Harness.Find("Map Pane").SetActive(true);
            Harness.Seconds(1f);
            var drag = Harness.Find("Game_Map").GetComponent<MapMouseDrag>();
            var pin = Resources.FindObjectsOfTypeAll<GameMapScene>().Single(s => s.Name == "Caves_01").GetComponentInChildren<MapPin>();
            // The method is private and reached by reflection, so renaming or changing its
            // signature breaks this test at run time, not at compile time.
            var point = (Vector3)typeof(MapMouseDrag).GetMethod("GetPinScreenPoint", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(drag, new object[] { pin });

            Input.mousePosition = point;
            // The cursor moves onto the pin one frame before the press.
            EngineLoop.Step();
            Input.SetMouseButton(0, true);
            EngineLoop.Step();
            Input.SetMouseButton(0, false);
            Harness.Seconds(3f);

            Assert.Equal("Caves_01", SceneManager.GetActiveScene().name);
            // The warp also closes the inventory.
            Assert.False(Harness.Player.isInventoryOpen);
        }

        [Fact]
        public void StaleRestingFlagIsClearedAfterALoadAwayFromBenches()
        {
            Harness.Start();
            Harness.Player.atBench = true;
            HeroController.instance.controlled = false;
            // At x = 100 the hero is far from any bench while resting is flagged and control is
            // off.
            HeroController.instance.transform.position = new Vector3(100f, 0f, 0f);

            SceneManager.LoadScene("Forest_02");
            Harness.Seconds(3f);

            // The load must both clear the flag and give control back.
            Assert.False(Harness.Player.atBench);
            Assert.True(HeroController.instance.controlled);
        }
    }
}
