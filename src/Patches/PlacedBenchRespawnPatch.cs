/*
 * Harmony prefix on GameManager.GetRespawnInfo that supplies the scene and marker when the current
 * respawn is the placed bench held by PlacedBenchManager. The original method runs when there is
 * no placed bench or PlayerData, when a temporary respawn scene is pending, or when the respawn is
 * not that bench. If the bench can be rebuilt, or a forced placed warp is active, the stored scene
 * and marker are returned. Otherwise PlayerData is rewritten to the saved original respawn, or to
 * the bench scene's Start marker, and that is returned.
 */
using System;
using BenchScan.Placement;
using BenchScan.Warping;
using HarmonyLib;

namespace BenchScan.Patches
{
    [HarmonyPatch(typeof(GameManager), nameof(GameManager.GetRespawnInfo))]
    internal static class PlacedBenchRespawnPatch
    {
        /// <summary>
        /// Returning true lets the original GetRespawnInfo run. Returning false skips it, so the
        /// values assigned to scene and marker become the result.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(
            GameManager __instance,
            ref string scene,
            ref string marker
        )
        {
            var manager = PlacedBenchManager.Instance;
            var placed = manager == null ? null : manager.Current;
            var respawn = __instance != null ? __instance.playerData : null;
            if (placed == null || respawn == null)
            {
                return true;
            }

            // A pending temporary respawn takes precedence and is left to the original method.
            if (!string.IsNullOrEmpty(respawn.tempRespawnScene))
            {
                return true;
            }

            // The literal 1 matches the bench respawn type the binder writes; scene and marker are
            // compared ordinally.
            var isPlacedRespawn =
                respawn.respawnType == 1
                && string.Equals(
                    respawn.respawnScene,
                    placed.Scene,
                    StringComparison.Ordinal
                )
                && string.Equals(
                    respawn.respawnMarkerName,
                    placed.Marker,
                    StringComparison.Ordinal
                );
            if (!isPlacedRespawn)
            {
                return true;
            }

            // When the bench cannot be rebuilt, the forced-warp branch keeps the placed respawn;
            // every other case is redirected to a fallback.
            if (!manager.CanRebuildCurrentBench)
            {
                if (WarpService.ForcedPlacedWarpActive)
                {
                    // Keep the placed bench as the respawn. The forced warp
                    // loads its scene first and then moves Hornet to the
                    // recorded bench position.
                    scene = respawn.respawnScene;
                    marker = respawn.respawnMarkerName;
                    BenchScanPlugin.Log?.LogInfo(
                        $"Forced warp keeps respawn {scene}/{marker}; the scene is loaded first and Hornet is repositioned on arrival."
                    );
                    return false;
                }

                // Without a rebuildable template, fall back to the respawn that
                // was active before the placed bench, or the room's start.
                var fallbackScene = placed.OriginalRespawnScene;
                var fallbackMarker = placed.OriginalRespawnMarker;
                var fallbackType = placed.OriginalRespawnType;
                // The saved original is unusable if either part is empty or if it names the placed
                // bench itself. Example: placed A/P with original A/P becomes A/Start with type 0.
                if (
                    string.IsNullOrEmpty(fallbackScene)
                    || string.IsNullOrEmpty(fallbackMarker)
                    || (
                        string.Equals(
                            fallbackScene,
                            placed.Scene,
                            StringComparison.Ordinal
                        )
                        && string.Equals(
                            fallbackMarker,
                            placed.Marker,
                            StringComparison.Ordinal
                        )
                    )
                )
                {
                    fallbackScene = placed.Scene;
                    fallbackMarker = "Start";
                    fallbackType = 0;
                }

                // PlayerData is rewritten along with the out values, so later reads get the
                // fallback and this prefix no longer matches it as the placed bench; atBench is
                // cleared too.
                respawn.atBench = false;
                respawn.respawnScene = fallbackScene;
                respawn.respawnMarkerName = fallbackMarker;
                // The record's default of -1 becomes type 0.
                respawn.respawnType = fallbackType >= 0 ? fallbackType : 0;
                scene = fallbackScene;
                marker = fallbackMarker;
                BenchScanPlugin.Log?.LogWarning(
                    $"Placed bench {placed.Scene}/{placed.Marker} has no rebuildable template; using fallback respawn {fallbackScene}/{fallbackMarker}."
                );
                return false;
            }

            // The bench can be rebuilt, so the stored respawn is returned unchanged.
            scene = respawn.respawnScene;
            marker = respawn.respawnMarkerName;
            return false;
        }
    }
}
