/*
 * Gives the game map mouse dragging, clears a stale "resting at a bench" flag after scene loads,
 * and stops inventory input while the mouse works the open map. One component polls for map
 * objects and attaches the drag component to them. Another waits after each scene load until the
 * player is in plain gameplay, then clears the bench flag once if neither the game nor its own
 * radius search finds an active bench. Two Harmony prefixes skip inventory handling while the map
 * is open and the left mouse button is in use. The shared state is WarpService.IsWarpInFlight and
 * MapMouseDrag.IsMapOpen, which this code reads but never sets.
 */
using System;
using System.Collections.Concurrent;
using BenchScan.Warping;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BenchScan
{
    internal sealed class MapMouseDragInstaller : MonoBehaviour
    {
        private float _nextSearch;
        private GameMap _attachedMap;

        private void Update()
        {
            // While the remembered map still carries the drag component, no search runs; once the
            // map or component is gone, the reference is dropped and searching resumes.
            if (_attachedMap != null)
            {
                if (_attachedMap != null && _attachedMap.gameObject != null && _attachedMap.GetComponent<MapMouseDrag>() != null)
                {
                    return;
                }

                _attachedMap = null;
            }

            if (Time.unscaledTime < _nextSearch)
            {
                return;
            }

            // Unscaled time keeps this two-second throttle running while the game is paused with a
            // time scale of zero.
            _nextSearch = Time.unscaledTime + 2f;

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so a closed map is found
                // too.
                var maps = Resources.FindObjectsOfTypeAll<GameMap>();
                if (maps == null)
                {
                    return;
                }

                // Every map without the component gets one, but the loop stops at the first map
                // that already has it, and the last map handled becomes the remembered one.
                foreach (var map in maps)
                {
                    if (map == null || map.gameObject == null)
                    {
                        continue;
                    }

                    if (map.GetComponent<MapMouseDrag>() != null)
                    {
                        _attachedMap = map;
                        return;
                    }

                    map.gameObject.AddComponent<MapMouseDrag>();
                    _attachedMap = map;
                    BenchScanPlugin.Log.LogInfo($"Map mouse drag attached to {map.gameObject.name}.");
                }
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log.LogWarning($"Could not attach map mouse drag: {e.Message}");
            }
        }
    }

    internal sealed class BenchStateGuard : MonoBehaviour
    {
        private const float CheckDelay = 2.5f;
        private const float BenchSearchRadius = 3.5f;

        private bool _pending;
        private float _checkAt;

        private void Awake()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Each load re-arms the check 2.5 seconds later, and a second load inside that window
        /// pushes the check back.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _pending = true;
            _checkAt = Time.unscaledTime + CheckDelay;
        }

        private void Update()
        {
            if (!_pending || Time.unscaledTime < _checkAt)
            {
                return;
            }

            // While a warp is running, the check is retried every half second instead of being
            // decided mid-transition.
            if (WarpService.IsWarpInFlight)
            {
                _checkAt = Time.unscaledTime + 0.5f;
                return;
            }

            var active = SceneManager.GetActiveScene();
            // An invalid active scene, or one whose name starts with "Pre_" or "Menu", cancels the
            // check for this load instead of retrying it.
            if (!active.IsValid() || string.IsNullOrEmpty(active.name)
                || active.name.StartsWith("Pre_", StringComparison.Ordinal)
                || active.name.StartsWith("Menu", StringComparison.Ordinal))
            {
                _pending = false;
                return;
            }

            var gameManager = UnityEngine.Object.FindObjectOfType<GameManager>();
            if (gameManager == null)
            {
                _pending = false;
                return;
            }

            var hero = HeroController.instance;
            if (gameManager == null || gameManager.playerData == null || hero == null)
            {
                // Player data or hero not ready yet; recheck shortly.
                _checkAt = Time.unscaledTime + 0.5f;
                return;
            }

            if (gameManager.GameState != GlobalEnums.GameState.PLAYING
                || gameManager.IsGamePaused()
                || gameManager.playerData.isInventoryOpen)
            {
                // Not in plain gameplay (paused, inventory open, and so on). Do not act.
                _checkAt = Time.unscaledTime + 0.5f;
                return;
            }

            // Settled on the gameplay playfield. Decide once.
            _pending = false;

            // Without the atBench flag there is nothing to clear, and _pending is already false,
            // so no further check runs until the next scene load.
            if (!gameManager.playerData.atBench)
            {
                return;
            }

            // The game itself reports a bench nearby. Trust it.
            if (hero.cState != null && hero.cState.nearBench)
            {
                return;
            }

            // Defence in depth in case the game ever omits nearBench.
            if (HasActiveBenchNear(hero.transform.position, BenchSearchRadius))
            {
                return;
            }

            // Stale flag: clear it and restore control so the player is not stuck.
            gameManager.playerData.atBench = false;
            BenchScanPlugin.Log?.LogWarning(
                "Cleared stale atBench state: the player was flagged as resting "
                + "but no active bench is nearby.");

            // If RegainControl throws, only a warning is logged, and atBench stays cleared.
            try
            {
                hero.RegainControl();
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log?.LogWarning(
                    $"Could not regain control after clearing atBench: {e.Message}");
            }
        }

        /// <summary>
        /// Comparing squared distances avoids a square root. With radius 3.5 the limit is 12.25, so
        /// a bench offset by (3, 2, 0) gives 13 and does not count. Inactive benches are skipped.
        /// </summary>
        private static bool HasActiveBenchNear(Vector3 position, float radius)
        {
            // Check every RestBench loaded in memory for activity and distance.
            var benches = Resources.FindObjectsOfTypeAll<RestBench>();
            float radiusSquared = radius * radius;

            foreach (var bench in benches)
            {
                if (bench == null || bench.gameObject == null)
                {
                    continue;
                }

                if (!bench.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if ((bench.transform.position - position).sqrMagnitude <= radiusSquared)
                {
                    return true;
                }
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryPaneInput), "Update")]
    internal static class MapInventoryInputGuard
    {
        /// <summary>
        /// Returning false skips the original Update. It does that only while the map is open and
        /// the left button is held, pressed or released this frame.
        /// </summary>
        private static bool Prefix()
        {
            return !MapMouseDrag.IsMapOpen || (!Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonUp(0));
        }
    }

    [HarmonyPatch(typeof(InventoryPaneInput), "PressCancel")]
    internal static class MapInventoryCancelGuard
    {
        /// <summary>
        /// Uses the same test as the Update guard, so a mouse click on the open map does not
        /// trigger the pane's cancel action.
        /// </summary>
        private static bool Prefix()
        {
            return !MapMouseDrag.IsMapOpen || (!Input.GetMouseButton(0) && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonUp(0));
        }
    }
}

namespace BenchScan
{
    /// <summary>
    /// The start that BepInEx calls. Awake loads the settings, applies the Harmony patches and
    /// creates the plug-in's components on one object that lives across scene loads.
    /// </summary>
    [BepInPlugin(PluginGuid, "BenchScan", "1.0.0")]
    public sealed class BenchScanPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "benchscan";

        public static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            BenchScan.UI.ConsoleWindow.Attach(Log);
            BenchScanSettings.Load();
            new Harmony(PluginGuid).PatchAll(typeof(BenchScanPlugin).Assembly);

            var root = new GameObject("BenchScan");
            DontDestroyOnLoad(root);
            root.AddComponent<MapMouseDragInstaller>();
            root.AddComponent<BenchStateGuard>();
            root.AddComponent<BenchScan.Data.BenchProfileWatcher>();
            root.AddComponent<BenchScan.Data.BenchDiscoveryWatcher>();
            root.AddComponent<BenchScan.UI.BenchPreviewCache>();
            root.AddComponent<BenchScan.Placement.PlacedBenchManager>();
            // PauseMenuIntegration finds the screen with GetComponent, so both share this object.
            root.AddComponent<BenchScan.UI.BenchListScreen>();
            root.AddComponent<BenchScan.UI.PauseMenuIntegration>();
            Log.LogInfo("BenchScan loaded.");
        }
    }
}
