/*
 * Moves the hero to a chosen bench entry, either by teleporting within the active scene or by
 * rewriting the respawn data, saving, and reloading through a scene transition. The public Warp
 * entry points all lead into WarpInternal. It checks a lock that expires on its own, resolves and
 * validates the entry, and then warps at once or starts a coroutine that first closes the
 * inventory or unpauses. The reload path stores a pending scene and marker. A sceneLoaded handler,
 * installed once, picks these up and runs UnlockAfterArrival, which waits for live gameplay,
 * finalizes the hero's state and releases the lock. The static fields below hold the lock and the
 * pending arrival data shared by these steps, and UnlockWarp clears them all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using BenchScan.Data;
using BenchScan.Placement;
using BenchScan.UI;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace BenchScan.Warping;

public static class WarpService
{
    /// <summary>
    /// Respawn type written into player data on every save-and-reload warp; RestorePlayerData puts
    /// the previous value back on failure.
    /// </summary>
    private const int BenchRespawnType = 1;

    /// <summary>
    /// Together with _warpLockUntil this forms a lock that expires on its own. IsWarpLocked treats
    /// it as released once real time passes the deadline, so a save callback or arrival that never
    /// completes cannot block warps forever.
    /// </summary>
    private static bool _warpInFlight;
    /// <summary>
    /// Measured in Time.realtimeSinceStartup, which keeps advancing while timeScale is 0, so the
    /// lock still expires while the game is paused.
    /// </summary>
    private static float _warpLockUntil;

    /// <summary>
    /// Ensures the sceneLoaded handler is subscribed only once; it is never removed.
    /// </summary>
    private static bool _sceneHookInstalled;
    /// <summary>
    /// Set only after SaveGame reports success. OnSceneLoaded matches loaded scenes against it and
    /// clears it before acting.
    /// </summary>
    private static string _pendingScene;
    private static string _pendingMarker;
    /// <summary>
    /// Set by RememberPlacedBenchArrival when the target is the current placed bench. The position
    /// is then used as the arrival position and as the hazard respawn anchor.
    /// </summary>
    private static string _pendingPlacedScene;
    private static Vector3 _pendingPlacedPosition;
    /// <summary>
    /// True from RememberPlacedBenchArrival until UnlockWarp runs.
    /// </summary>
    internal static bool ForcedPlacedWarpActive { get; private set; }

    /// <summary>
    /// Returns the raw flag without checking the deadline, so it can read true after expiry until
    /// IsWarpLocked or UnlockWarp runs.
    /// </summary>
    public static bool IsWarpInFlight => _warpInFlight;

    /// <summary>
    /// Default entry point: asks for a preview capture and leaves any open inventory alone.
    /// </summary>
    public static bool Warp(BenchEntry entry)
    {
        return Warp(entry, requestPreview: true);
    }

    /// <summary>
    /// A null entry returns false without logging.
    /// </summary>
    public static bool WarpToPlacedBench(BenchEntry entry) => entry != null && Warp(entry);

    public static bool Warp(BenchEntry entry, bool requestPreview)
    {
        return WarpInternal(entry, requestPreview, closeInventory: false);
    }

    /// <summary>
    /// For calls made while the map or inventory is open: closes it in a coroutine before warping.
    /// </summary>
    public static bool WarpFromMap(BenchEntry entry)
    {
        return WarpInternal(entry, requestPreview: true, closeInventory: true);
    }

    /// <summary>
    /// Returns true when a warp was done or scheduled. On the coroutine paths true only means
    /// scheduled; the outcome is logged later and the return value cannot report it.
    /// </summary>
    private static bool WarpInternal(BenchEntry entry, bool requestPreview, bool closeInventory)
    {
        if (entry == null) return false;
        if (IsWarpLocked())
        {
            BenchScanPlugin.Log?.LogWarning("Warp ignored: another warp is still in flight.");
            return false;
        }

        var gm = GameManager.instance;
        if (gm == null || gm.playerData == null)
        {
            BenchScanPlugin.Log?.LogWarning("Warp failed: GameManager is not ready.");
            return false;
        }

        // Installed before any reload can start, so the sceneLoaded event of this warp is not
        // missed.
        EnsureSceneHook();
        // The entry may be swapped for its resolved form; the permission check and every later
        // step use the resolved entry.
        entry = FixedBenchTable.Instance.ResolveForPlayer(entry);
        if (!FixedBenchTable.Instance.IsWarpAllowed(entry))
        {
            BenchScanPlugin.Log?.LogWarning($"Warp blocked: {entry.Scene}/{entry.Marker} is not safely unlocked.");
            return false;
        }

        // The lock is taken before any path is chosen, so every later failure branch has to call
        // UnlockWarp. Ten seconds covers the close or unpause phase; DoWarp extends the lock to 12
        // s once the save succeeds.
        LockWarp(10f);
        // Decided now, against the scene active at request time, and passed unchanged into the
        // deferred coroutines.
        bool inPlace = TryGetInPlacePosition(entry, out var inPlacePosition);

        if (closeInventory)
        {
            gm.StartCoroutine(WarpAfterClosingInventory(entry, requestPreview, inPlace, inPlacePosition));
            return true;
        }

        // If the game is paused or the inventory is open, unpause first and warp
        // once the game is live again.
        if (gm.IsGamePaused() || (gm.playerData != null && gm.playerData.isInventoryOpen))
        {
            gm.StartCoroutine(WarpAfterUnpause(entry, requestPreview, inPlace, inPlacePosition));
            return true;
        }

        if (inPlace)
        {
            return DoWarpInPlace(inPlacePosition, entry, requestPreview);
        }

        // Must run before DoWarp so the placed-bench position is stored before the new scene loads
        // and OnSceneLoaded reads it.
        RememberPlacedBenchArrival(entry);
        return DoWarp(entry, requestPreview);
    }

    /// <summary>
    /// Closes the inventory in escalating steps: it sends cancel events and waits up to 0.8 s of
    /// real time, then force-hides the map pane, then clears the inventory flag directly. It aborts
    /// if the inventory is still open after that. Each step yields a frame so the game can process
    /// the change before the next check.
    /// </summary>
    private static IEnumerator WarpAfterClosingInventory(BenchEntry entry, bool requestPreview, bool inPlace, Vector3 inPlacePosition)
    {
        var gm = GameManager.instance;
        if (gm == null)
        {
            UnlockWarp();
            yield break;
        }

        CloseInventoryForWarp(gm);

        PlayerData pd = gm.playerData;
        float deadline = Time.realtimeSinceStartup + 0.8f;
        while (Time.realtimeSinceStartup < deadline && (MapMouseDrag.IsMapOpen || (pd != null && pd.isInventoryOpen)))
        {
            yield return null;
        }

        if (MapMouseDrag.IsMapOpen || (pd != null && pd.isInventoryOpen))
        {
            BenchScanPlugin.Log?.LogWarning($"Warp: inventory/map still active after cancel (map={MapMouseDrag.IsMapOpen}, inventory={pd?.isInventoryOpen ?? false}); forcing map pane closed.");
            MapMouseDrag.ForceHideMapPane();
            yield return null;
        }

        if (MapMouseDrag.IsMapOpen || (pd != null && pd.isInventoryOpen))
        {
            BenchScanPlugin.Log?.LogWarning("Warp: map/inventory still marked active after force-hide; clearing the inventory input state.");
            try
            {
                gm.SetIsInventoryOpen(false);
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning("Warp: could not clear inventory state: " + ex.Message);
            }
            yield return null;
        }

        if (MapMouseDrag.IsMapOpen || (pd != null && pd.isInventoryOpen))
        {
            BenchScanPlugin.Log?.LogError("Warp aborted: inventory/map could not be closed; the save was not reloaded.");
            UnlockWarp();
            yield break;
        }

        // Yielding the started coroutine waits until the unpause toggle has finished, not just
        // started.
        if (gm.IsGamePaused())
        {
            yield return gm.StartCoroutine(gm.PauseGameToggle(false));
        }

        // One more frame after unpausing before the player data is rewritten.
        yield return null;

        // Only exceptions that escape are caught here. DoWarp and DoWarpInPlace report their own
        // failures by returning false and unlocking, and that return value is dropped.
        try
        {
            if (inPlace)
            {
                DoWarpInPlace(inPlacePosition, entry, requestPreview);
            }
            else
            {
                RememberPlacedBenchArrival(entry);
                DoWarp(entry, requestPreview);
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning($"Warp after closing inventory failed: {ex}");
            UnlockWarp();
        }
    }

    /// <summary>
    /// Makes three separate attempts: cancel the inventory FSM, cancel every active pane input and
    /// list, and close the map pane. Each attempt is guarded on its own so a failure does not stop
    /// the rest. FindObjectsOfTypeAll also returns inactive objects, hence the activeInHierarchy
    /// filter.
    /// </summary>
    private static void CloseInventoryForWarp(GameManager gm)
    {
        try
        {
            var fsm = gm != null ? gm.inventoryFSM : null;
            if (fsm != null && fsm.gameObject != null)
            {
                FSMUtility.SendEventToGameObject(fsm.gameObject, "UI CANCEL", false);
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning("Could not send UI CANCEL to inventory FSM: " + ex.Message);
        }

        try
        {
            var paneInputs = Resources.FindObjectsOfTypeAll<InventoryPaneInput>();
            for (int i = 0; i < paneInputs.Length; i++)
            {
                var pane = paneInputs[i];
                if (pane == null || pane.gameObject == null || !pane.gameObject.activeInHierarchy) continue;
                FSMUtility.SendEventToGameObject(pane.gameObject, "UI CANCEL", false);
            }
            var lists = Resources.FindObjectsOfTypeAll<InventoryPaneList>();
            for (int i = 0; i < lists.Length; i++)
            {
                var list = lists[i];
                if (list == null || list.gameObject == null || !list.gameObject.activeInHierarchy) continue;
                FSMUtility.SendEventToGameObject(list.gameObject, "UI CANCEL", false);
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning("Could not close inventory before warp: " + ex.Message);
        }

        // Runs outside both try blocks, so it is attempted even when the cancel events threw.
        MapMouseDrag.CloseMapPaneForWarp();
    }

    /// <summary>
    /// Sends no cancel events, unlike the map path: it unpauses, then gives the inventory up to 10
    /// s to close on its own and cancels the warp if it stays open.
    /// </summary>
    private static IEnumerator WarpAfterUnpause(BenchEntry entry, bool requestPreview, bool inPlace, Vector3 inPlacePosition)
    {
        var gm = GameManager.instance;
        if (gm == null)
        {
            UnlockWarp();
            yield break;
        }

        if (gm.IsGamePaused())
        {
            yield return gm.StartCoroutine(gm.PauseGameToggle(false));
        }
        yield return null;

        if (gm.playerData != null && gm.playerData.isInventoryOpen)
        {
            // Yielding an IEnumerator runs WaitForInventoryClosed nested in this coroutine. It
            // only logs on timeout, so the flag is checked again right after. The lock is renewed
            // first so it outlasts the full ten-second wait.
            LockWarp(12f);
            yield return WaitForInventoryClosed("before warp save", 10f);
            if (gm.playerData != null && gm.playerData.isInventoryOpen)
            {
                BenchScanPlugin.Log?.LogWarning("Warp cancelled: inventory is still open before the save.");
                UnlockWarp();
                yield break;
            }
        }

        try
        {
            if (inPlace)
            {
                DoWarpInPlace(inPlacePosition, entry, requestPreview);
            }
            else
            {
                RememberPlacedBenchArrival(entry);
                DoWarp(entry, requestPreview);
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning($"Warp after unpause failed: {ex}");
            UnlockWarp();
        }
    }

    /// <summary>
    /// Snapshots the eight respawn-related fields, points the respawn at the entry and asks for a
    /// save. The SaveGame callback then either reloads or restores the snapshot. Returns true once
    /// the save has been requested, before its result is known.
    /// </summary>
    private static bool DoWarp(BenchEntry entry, bool requestPreview)
    {
        var gm = GameManager.instance;
        if (gm == null || gm.playerData == null)
        {
            UnlockWarp();
            return false;
        }

        PlayerData pd = gm.playerData;
        bool oldAtBench = pd.atBench;
        string oldScene = pd.respawnScene;
        string oldMarker = pd.respawnMarkerName;
        int oldType = pd.respawnType;
        GlobalEnums.MapZone oldZone = pd.mapZone;
        string oldTempScene = pd.tempRespawnScene;
        string oldTempMarker = pd.tempRespawnMarker;
        int oldTempType = pd.tempRespawnType;

        try
        {
            // Called before any player field is changed.
            PlacedBenchManager.Instance?.CaptureOriginalRespawnIfNeeded();

            // Reset any temp-respawn slot, then point the real respawn at the chosen bench
            // and save + reload.
            pd.ResetTempRespawn();
            // ResetTempRespawn changes the temp fields, which is why they are in the snapshot too.
            pd.atBench = false;
            pd.respawnScene = entry.Scene;
            pd.respawnMarkerName = entry.Marker;
            pd.respawnType = BenchRespawnType;
            // Zone is preferred and Area is the fallback. Enum.TryParse is case-sensitive here and
            // also accepts numeric text; if parsing fails, mapZone keeps its old value.
            string zoneText = !string.IsNullOrEmpty(entry.Zone) ? entry.Zone : entry.Area;
            if (!string.IsNullOrEmpty(zoneText) && Enum.TryParse(zoneText, out GlobalEnums.MapZone zone))
            {
                pd.mapZone = zone;
            }
            BenchScanPlugin.Log?.LogInfo($"Warping to {entry.Scene}/{entry.Marker} (save + reload).");

            if (requestPreview)
                BenchPreviewCache.Instance?.RequestCapture(entry);

            // The callback decides what happens next: on failure it restores the snapshot and
            // unlocks, and on success it reloads.
            gm.SaveGame(worked =>
            {
                if (!worked)
                {
                    RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
                    BenchScanPlugin.Log?.LogWarning("Warp failed: SaveGame returned false; respawn restored.");
                    UnlockWarp();
                    return;
                }

                try
                {
                    // Pending data is recorded only now, and the lock is reset to 12 s from this
                    // moment so the reload and arrival have time.
                    _pendingScene = entry.Scene;
                    _pendingMarker = entry.Marker;
                    LockWarp(12f);

                    var placedManager = PlacedBenchManager.Instance;
                    var placedCurrent = placedManager?.Current;
                    // True when the target is the placed bench currently tracked by the manager.
                    bool currentIsPlacedHazardBench = placedCurrent != null &&
                        string.Equals(placedCurrent.Scene, entry.Scene, StringComparison.Ordinal) &&
                        string.Equals(placedCurrent.Marker, entry.Marker, StringComparison.Ordinal);

                    // When the current placed bench cannot be rebuilt, the game's own respawn is
                    // used instead of a transition by gate name.
                    if (currentIsPlacedHazardBench && !placedManager.CanRebuildCurrentBench)
                    {
                        BenchScanPlugin.Log?.LogWarning($"Warp reload via ReadyForRespawn fallback -> {entry.Scene}/{entry.Marker}.");
                        gm.ReadyForRespawn(false);
                    }
                    else
                    {
                        BenchScanPlugin.Log?.LogInfo($"Warp reload via BeginSceneTransition (fade) -> {entry.Scene}/{entry.Marker}.");
                        // The scene is loaded with the marker as the entry gate, and
                        // RespawningHero is flagged first.
                        gm.RespawningHero = true;
                        gm.BeginSceneTransition(new GameManager.SceneLoadInfo
                        {
                            PreventCameraFadeOut = false,
                            WaitForSceneTransitionCameraFade = true,
                            EntryGateName = entry.Marker,
                            SceneName = entry.Scene,
                            Visualization = GameManager.SceneLoadVisualizations.Dream,
                            AlwaysUnloadUnusedAssets = true,
                            IsFirstLevelForPlayer = false
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Pending data is cleared so OnSceneLoaded ignores any load that follows the
                    // failure.
                    _pendingScene = null;
                    _pendingMarker = null;
                    RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
                    BenchScanPlugin.Log?.LogWarning($"Warp reload failed: {ex}; respawn restored.");
                    UnlockWarp();
                }
            });

            // True here means only that the save was requested.
            return true;
        }
        catch (Exception ex)
        {
            // Catches failures before or during the SaveGame call; the callback has its own
            // handling.
            RestorePlayerData(pd, oldAtBench, oldScene, oldMarker, oldType, oldZone, oldTempScene, oldTempMarker, oldTempType);
            BenchScanPlugin.Log?.LogWarning($"Warp failed: {ex}; respawn restored.");
            UnlockWarp();
            return false;
        }
    }

    /// <summary>
    /// Only applies when the target scene is already active. The current placed bench is checked
    /// first, raised by 0.6677 (placed at (10, 5, 0) gives (10, 5.6677, 0)). Otherwise a respawn
    /// marker whose game object name equals the entry's marker is used, raised by 0.6.
    /// </summary>
    private static bool TryGetInPlacePosition(BenchEntry entry, out Vector3 position)
    {
        position = Vector3.zero;
        if (entry == null || string.IsNullOrEmpty(entry.Scene))
        {
            return false;
        }

        Scene active = SceneManager.GetActiveScene();
        if (!string.Equals(active.name, entry.Scene, StringComparison.Ordinal))
        {
            return false;
        }

        PlacedBenchManager manager = PlacedBenchManager.Instance;
        PlacedBenchRecord current = manager == null ? null : manager.Current;
        if (current != null &&
            string.Equals(current.Scene, entry.Scene, StringComparison.Ordinal) &&
            string.Equals(current.Marker, entry.Marker, StringComparison.Ordinal))
        {
            position = new Vector3(current.X, current.Y + 0.6677f, current.Z);
            return true;
        }

        try
        {
            // Markers from other scenes are skipped by the scene check. Lookup exceptions are
            // logged and give false, so the caller falls back to save and reload.
            var markers = RespawnMarker.Markers;
            if (markers != null)
            {
                foreach (RespawnMarker marker in markers)
                {
                    GameObject go = marker == null ? null : marker.gameObject;
                    if (go == null || go.scene != active)
                    {
                        continue;
                    }

                    if (string.Equals(go.name, entry.Marker, StringComparison.Ordinal))
                    {
                        position = marker.transform.position + new Vector3(0f, 0.6f, 0f);
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning("In-place lookup failed: " + ex.Message);
        }

        return false;
    }

    /// <summary>
    /// Moves the hero directly and finalizes at once, then releases the lock because no scene load
    /// follows. When the hero is missing or the move throws, it unlocks, records the placed-bench
    /// arrival and falls back to DoWarp, which runs without the lock until its save succeeds.
    /// </summary>
    private static bool DoWarpInPlace(Vector3 position, BenchEntry entry, bool requestPreview)
    {
        HeroController hc = HeroController.instance;
        if (hc == null)
        {
            BenchScanPlugin.Log?.LogWarning("Forced warp failed: HeroController is not ready; using save + reload.");
            UnlockWarp();
            RememberPlacedBenchArrival(entry);
            return DoWarp(entry, requestPreview);
        }

        try
        {
            hc.gameObject.transform.position = position;
            FinalizeArrival(position, forceAwake: true, "forced warp " + entry.Scene + "/" + entry.Marker);
            BenchScanPlugin.Log?.LogInfo(
                $"Forced warp (no reload) to {entry.Scene}/{entry.Marker} at ({position.x:F2}, {position.y:F2}, {position.z:F2}).");
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning($"Forced warp failed: {ex}; using save + reload.");
            UnlockWarp();
            RememberPlacedBenchArrival(entry);
            return DoWarp(entry, requestPreview);
        }

        UnlockWarp();
        return true;
    }

    /// <summary>
    /// Guards run in this order: hero present, no hazard death or respawn, inventory closed,
    /// unpause, then timeScale above 0.01. The unpause is only started, not awaited, so the
    /// timeScale check can still defer in the same call. With forceAwake it clears movement flags
    /// and restores control; otherwise it only resets velocity.
    /// </summary>
    private static void FinalizeArrival(Vector3? position, bool forceAwake, string reason)
    {
        HeroController hc = HeroController.instance;
        if (hc == null)
        {
            BenchScanPlugin.Log?.LogWarning("Arrival finalize skipped (" + reason + "): HeroController is missing.");
            return;
        }

        GameManager gm = GameManager.instance;
        PlayerData pd = gm == null ? null : gm.playerData;

        try
        {
            var state = hc.cState;
            if (state != null)
            {
                if (state.hazardDeath || state.hazardRespawning)
                {
                    BenchScanPlugin.Log?.LogInfo("Arrival finalize skipped (" + reason + "): hazard respawn is active.");
                    return;
                }
            }
        }
        catch (Exception) { }

        if (gm != null && gm.playerData != null && gm.playerData.isInventoryOpen)
        {
            BenchScanPlugin.Log?.LogWarning("Arrival finalize deferred (" + reason + "): inventory is still open.");
            return;
        }

        if (gm != null && gm.IsGamePaused())
        {
            try { gm.StartCoroutine(gm.PauseGameToggle(false)); }
            catch (Exception ex) { BenchScanPlugin.Log?.LogWarning("Arrival finalize: could not unpause: " + ex.Message); }
        }

        if (Time.timeScale <= 0.01f)
        {
            BenchScanPlugin.Log?.LogWarning($"Arrival finalize deferred ({reason}): Time.timeScale is still 0.");
            return;
        }

        if (position.HasValue)
        {
            hc.gameObject.transform.position = position.Value;
        }

        if (forceAwake)
        {
            if (pd != null) pd.atBench = false;

            try
            {
                var state = hc.cState;
                state.transitioning = false;
                state.recoilFrozen = false;
                state.floating = false;
                state.falling = false;
                state.dashing = false;
                state.airDashing = false;
                state.superDashing = false;
                state.wallSliding = false;
            }
            catch (Exception ex) { BenchScanPlugin.Log?.LogWarning("Arrival finalize: hero state reset failed: " + ex.Message); }

            try
            {
                hc.ResetVelocity();
                hc.AffectedByGravity(true);
                hc.RegainControl(true);
                hc.AcceptInput();
            }
            catch (Exception ex) { BenchScanPlugin.Log?.LogWarning("Arrival finalize: control restore failed: " + ex.Message); }
        }
        else
        {
            try { hc.ResetVelocity(); } catch (Exception) { }
        }

        // With no position given, the hero's current position is used for the log and anchor.
        Vector3 finalPos = position ?? hc.gameObject.transform.position;

        // The hazard respawn is anchored only on a forced placed-bench arrival with an explicit
        // position. In-place warps never set _pendingPlacedScene, and the late pass gives no
        // position, so only the first reload finalize anchors.
        if (pd != null && forceAwake && position.HasValue && _pendingPlacedScene != null)
        {
            pd.hazardRespawnLocation = finalPos;
            BenchScanPlugin.Log?.LogInfo($"Hazard respawn anchored to placed bench: pos=({finalPos.x:F2}, {finalPos.y:F2}).");
        }

        if (position.HasValue)
        {
            // The camera is moved only when the hero was moved.
            SnapCameraTo(finalPos);
        }

        BenchScanPlugin.Log?.LogInfo(
            $"Arrival finalized ({reason}): pos=({finalPos.x:F2}, {finalPos.y:F2}), awake={forceAwake}.");
    }

    /// <summary>
    /// Swallows finalize exceptions so the arrival coroutine still reaches UnlockWarp.
    /// </summary>
    private static void TryFinalizeArrival(Vector3? position, bool forceAwake, string reason)
    {
        try
        {
            FinalizeArrival(position, forceAwake, reason);
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning($"Arrival finalize failed ({reason}): {ex.Message}");
        }
    }

    /// <summary>
    /// Polls every 0.1 s of real time and returns early once the inventory is closed or the game
    /// manager or player data is missing. On timeout it only logs, so callers must check again.
    /// </summary>
    private static IEnumerator WaitForInventoryClosed(string reason, float seconds)
    {
        float deadline = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < deadline)
        {
            var gm = GameManager.instance;
            if (gm == null || gm.playerData == null || !gm.playerData.isInventoryOpen)
            {
                yield break;
            }
            yield return new WaitForSecondsRealtime(0.1f);
        }

        BenchScanPlugin.Log?.LogWarning("Warp waiting (" + reason + "): inventory stayed open for " + seconds + " s.");
    }

    private static void SnapCameraTo(Vector3 position)
    {
        try
        {
            GameCameras cameras = GameCameras.instance;
            if (cameras != null && cameras.cameraTarget != null)
            {
                Transform ct = cameras.cameraTarget.transform;
                // The target is set 0.6 above the hero and keeps its own z.
                ct.position = new Vector3(position.x, position.y + 0.6f, ct.position.z);
            }
        }
        catch (Exception ex)
        {
            BenchScanPlugin.Log?.LogWarning("Could not snap the camera after a forced warp: " + ex.Message);
        }
    }

    /// <summary>
    /// Records a pending arrival only when the entry matches the manager's current placed bench by
    /// scene and marker. It uses the same 0.6677 lift as TryGetInPlacePosition.
    /// </summary>
    private static void RememberPlacedBenchArrival(BenchEntry entry)
    {
        var manager = PlacedBenchManager.Instance;
        var current = manager == null ? null : manager.Current;
        if (current == null || entry == null)
        {
            return;
        }
        if (!string.Equals(current.Scene, entry.Scene, StringComparison.Ordinal) ||
            !string.Equals(current.Marker, entry.Marker, StringComparison.Ordinal))
        {
            return;
        }

        _pendingPlacedScene = entry.Scene;
        _pendingPlacedPosition = new Vector3(current.X, current.Y + 0.6677f, current.Z);
        ForcedPlacedWarpActive = true;
    }

    /// <summary>
    /// Writes back all eight snapshot fields, including the temp-respawn fields changed by
    /// ResetTempRespawn. A null player data does nothing.
    /// </summary>
    private static void RestorePlayerData(PlayerData pd, bool atBench, string scene, string marker, int type, GlobalEnums.MapZone zone, string tempScene, string tempMarker, int tempType)
    {
        if (pd == null)
        {
            return;
        }

        pd.atBench = atBench;
        pd.respawnScene = scene;
        pd.respawnMarkerName = marker;
        pd.respawnType = type;
        pd.mapZone = zone;
        pd.tempRespawnScene = tempScene;
        pd.tempRespawnMarker = tempMarker;
        pd.tempRespawnType = tempType;
    }

    private static void EnsureSceneHook()
    {
        if (_sceneHookInstalled) return;
        _sceneHookInstalled = true;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// Ignores every load unless a pending scene matches, additive loads included. Pending data is
    /// cleared before the coroutine starts, so a second load of the same scene does not start
    /// another one.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (string.IsNullOrEmpty(_pendingScene)) return;
        if (!string.Equals(scene.name, _pendingScene, StringComparison.Ordinal)) return;

        string arrivedScene = _pendingScene;
        string arrivedMarker = _pendingMarker;
        _pendingScene = null;
        _pendingMarker = null;

        var gm = GameManager.instance;
        if (gm == null)
        {
            UnlockWarp();
            return;
        }

        gm.StartCoroutine(UnlockAfterArrival(arrivedScene, arrivedMarker));
    }

    /// <summary>
    /// Runs in phases, and each wait exits if _warpInFlight is cleared elsewhere. It waits up to 8
    /// s for UI and game to be PLAYING, up to 2 s for the hero to be in position, then 0.2 s, then
    /// for the inventory. It then finalizes, waits 0.6 s, checks the inventory again, finalizes
    /// once more without a position, and unlocks.
    /// </summary>
    private static IEnumerator UnlockAfterArrival(string scene, string marker)
    {
        if (!_warpInFlight)
        {
            yield break;
        }

        float deadline = Time.realtimeSinceStartup + 8f;
        bool ready = false;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (!_warpInFlight)
            {
                yield break;
            }

            UIManager ui = UIManager.instance;
            GameManager gm = GameManager.instance;
            bool gameActive = ui != null && ui.uiState == GlobalEnums.UIState.PLAYING &&
                gm != null && gm.GameState == GlobalEnums.GameState.PLAYING &&
                !gm.IsGamePaused() && gm.playerData != null && !gm.playerData.isInventoryOpen &&
                Time.timeScale > 0.01f;

            if (SceneManager.GetActiveScene().name == scene && gameActive)
            {
                ready = true;
                break;
            }

            yield return null;
        }

        if (!ready)
        {
            BenchScanPlugin.Log?.LogWarning($"Warp arrival not ready after 8 s at {scene}/{marker}; releasing the lock without finalizing.");
            UnlockWarp();
            yield break;
        }

        // A placed-bench arrival gets the stored position and forceAwake; other arrivals only get
        // velocity resets.
        bool onPlacedBench = !string.IsNullOrEmpty(_pendingPlacedScene) &&
            string.Equals(scene, _pendingPlacedScene, StringComparison.Ordinal);
        Vector3? arrivalPosition = onPlacedBench ? (Vector3?)_pendingPlacedPosition : null;

        // The loop ends after 2 s even if the hero never reports being in position; the finalize
        // runs anyway.
        float positionDeadline = Time.realtimeSinceStartup + 2f;
        while (Time.realtimeSinceStartup < positionDeadline)
        {
            if (!_warpInFlight)
            {
                yield break;
            }
            HeroController hc = HeroController.instance;
            if (hc != null && hc.isHeroInPosition)
            {
                break;
            }
            yield return new WaitForSecondsRealtime(0.1f);
        }

        yield return new WaitForSecondsRealtime(0.2f);
        if (!_warpInFlight)
        {
            yield break;
        }

        yield return WaitForInventoryClosed("before arrival finalize", 10f);
        if (!_warpInFlight)
        {
            yield break;
        }

        var gmA = GameManager.instance;
        if (gmA != null && gmA.playerData != null && gmA.playerData.isInventoryOpen)
        {
            BenchScanPlugin.Log?.LogWarning("Arrival finalize skipped: inventory is still open.");
            UnlockWarp();
            yield break;
        }

        TryFinalizeArrival(arrivalPosition, forceAwake: onPlacedBench,
            reason: onPlacedBench ? "placed-bench arrival" : "arrival");

        yield return new WaitForSecondsRealtime(0.6f);
        if (!_warpInFlight)
        {
            yield break;
        }

        yield return WaitForInventoryClosed("before late arrival finalize", 10f);
        if (!_warpInFlight)
        {
            yield break;
        }

        var gmB = GameManager.instance;
        if (gmB != null && gmB.playerData != null && gmB.playerData.isInventoryOpen)
        {
            BenchScanPlugin.Log?.LogWarning("Late arrival finalize skipped: inventory is still open.");
            UnlockWarp();
            yield break;
        }

        // The late pass keeps the hero where it is and repeats the state reset, in case the game
        // changed it after the first pass.
        TryFinalizeArrival(null, forceAwake: onPlacedBench,
            reason: onPlacedBench ? "placed-bench arrival (late)" : "arrival (late)");

        _pendingPlacedScene = null;
        UnlockWarp();
        BenchScanPlugin.Log?.LogInfo($"Warp lock released after arrival at {scene}/{marker}.");
    }

    /// <summary>
    /// An expired lock clears the flag but leaves the pending fields alone. Example: locked at
    /// t=100 for 10 s, so at t=110 this returns false.
    /// </summary>
    private static bool IsWarpLocked()
    {
        if (!_warpInFlight)
        {
            return false;
        }

        if (Time.realtimeSinceStartup >= _warpLockUntil)
        {
            _warpInFlight = false;
            return false;
        }

        return true;
    }

    private static void LockWarp(float seconds)
    {
        _warpInFlight = true;
        // Zero or negative seconds would mean no expiry; every call here passes a positive value.
        _warpLockUntil = seconds <= 0f ? float.MaxValue : Time.realtimeSinceStartup + seconds;
    }

    /// <summary>
    /// Also clears every pending field, so a later scene load or a running arrival coroutine stops
    /// acting on this warp.
    /// </summary>
    private static void UnlockWarp()
    {
        _warpInFlight = false;
        _warpLockUntil = 0f;
        _pendingScene = null;
        _pendingMarker = null;
        _pendingPlacedScene = null;
        ForcedPlacedWarpActive = false;
    }
}
