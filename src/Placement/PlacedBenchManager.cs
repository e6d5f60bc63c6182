/*
 * Keeps one player-placed bench alive across sessions and room changes. The bench is stored as a
 * JSON PlacedBenchRecord at ConfigPath, listed in BenchIndex, and drawn as a clone of a real
 * RestBench used as a template. Awake loads the record and subscribes to sceneLoaded. Each scene
 * load starts delayed template caching and snapshot capture, and rebuilds the bench when the
 * loaded room is the saved one; Update retries every 0.5 s while the clone is missing. PlaceAtHero
 * and Recall share Current, _spawned and the two template slots, and both keep the player's
 * respawn fields in step with the bench. After repeated failed rebuilds, recovery restores the
 * earlier respawn, saves and reloads.
 */
using System;
using System.Collections;
using System.IO;
using BenchScan.Data;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BenchScan.Placement
{
    /// <summary>
    /// One live instance kept across scene loads with DontDestroyOnLoad. Because the rebuilt clone
    /// is moved into the room's own scene, Unity destroys it when that scene unloads, and _spawned
    /// then compares equal to null, which is what lets the next visit rebuild it.
    /// </summary>
    public class PlacedBenchManager : MonoBehaviour
    {
        /// <summary>
        /// Given to the clone's RespawnMarker object at placement and stored as Current.Marker, so
        /// respawn comparisons and the index key use it. It starts with "BenchScan", so every
        /// template search skips it.
        /// </summary>
        private const string PlacedMarkerName = "BenchScan Placed Bench";
        /// <summary>
        /// Respawn type written into index entries and compared with PlayerData.respawnType to tell
        /// whether the player currently respawns at this bench; both restore paths fall back to
        /// type 0 instead.
        /// </summary>
        private const int BenchRespawnType = 1;
        private static PlacedBenchManager _instance;
        /// <summary>
        /// Template most recently returned for cloning. It may be the same object as
        /// _visibleTemplate, so it is destroyed on replacement only when the two differ.
        /// </summary>
        private GameObject _cachedTemplate;
        /// <summary>
        /// Scene and marker of the bench _cachedTemplate was copied from; PlaceAtHero copies them
        /// into the record so later visits look for that exact bench.
        /// </summary>
        private string _cachedTemplateScene;
        private string _cachedTemplateMarker;
        /// <summary>
        /// Last template clone confirmed to have an enabled renderer; FindTemplate tries it first
        /// and keeps it as a fallback when no loaded bench is visible. Template clones are inactive
        /// and survive scene loads.
        /// </summary>
        private GameObject _visibleTemplate;
        private string _visibleTemplateScene;
        private string _visibleTemplateMarker;
        /// <summary>
        /// Clone currently standing in the room, or null when nothing is built; Update,
        /// SpawnCurrent and RefreshInCurrentScene all refuse to build a second one while it is set.
        /// </summary>
        private GameObject _spawned;
        /// <summary>
        /// Set only at the end of Awake, so Update and OnSceneLoaded stay inert while Load runs.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Unscaled time before which Update will not try another rebuild.
        /// </summary>
        private float _nextSpawnAttempt;
        /// <summary>
        /// Scene name for which the self-heal message was last logged, so it is written once per
        /// scene change rather than every frame.
        /// </summary>
        private string _diagScene;
        /// <summary>
        /// Counts SpawnCurrent calls that found no template; the fourth such call starts recovery.
        /// </summary>
        private int _spawnFailures;
        /// <summary>
        /// Limits RecoverFromMissingPlacedBench to a single run for this instance.
        /// </summary>
        private bool _recoveryAttempted;
        /// <summary>
        /// Bit for layer 8, the same layer the added stand platform is placed on.
        /// </summary>
        private const int GroundLayerMask = 1 << 8;

        public static PlacedBenchManager Instance { get { return _instance; } }
        public PlacedBenchRecord Current { get; private set; }
        public bool HasPlaced { get { return Current != null; } }
        /// <summary>
        /// True when a visible template is available. Otherwise true when the record names a
        /// template from the bench's own room (both fields non-empty), or when FixedBenchTable
        /// knows a fixed bench in that room. Example: TemplateScene equal to Scene with
        /// TemplateMarker "RestBench" is true even before any template has been cached.
        /// </summary>
        public bool CanRebuildCurrentBench
        {
            get
            {
                if (Current == null)
                {
                    return false;
                }
                if (_visibleTemplate != null && HasUsableRenderer(_visibleTemplate))
                {
                    return true;
                }
                // After a fresh launch, avoid copying an unrelated bench. Once the
                // saved scene has been visited, keep offering a rebuild even if the
                // runtime template cache has not been repopulated yet.
                return (!string.IsNullOrEmpty(Current.TemplateScene) &&
                        !string.IsNullOrEmpty(Current.TemplateMarker) &&
                        string.Equals(Current.TemplateScene, Current.Scene, StringComparison.Ordinal)) ||
                       FixedBenchTable.Instance.HasFixedBenchInScene(Current.Scene);
            }
        }
        /// <summary>
        /// The file sits in the same directory as the FixedBenchTable configuration.
        /// </summary>
        public static string ConfigPath { get { return Path.Combine(FixedBenchTable.ConfigDirectory, "placed_bench.json"); } }

        /// <summary>
        /// Builds the index entry for the current bench, or returns null when nothing is placed.
        /// The area comes from the player's live map zone, while the stored Zone is passed
        /// separately. Type and SortOrder match the values Load uses, so both code paths produce
        /// the same kind of entry.
        /// </summary>
        public BenchEntry ToEntry()
        {
            if (Current == null)
            {
                return null;
            }
            BenchEntry entry = BenchEntry.Create(
                Current.Scene,
                Current.Marker,
                "BenchScan_PlacedBench",
                Current.DisplayName,
                CurrentArea(),
                Current.Position,
                Current.FacingRight,
                Current.Zone);
            entry.Type = BenchRespawnType;
            entry.SortOrder = 100000;
            return entry;
        }

        void Awake()
        {
            // Set before Load so code reached from Load can already see Instance.
            _instance = this;
            DontDestroyOnLoad(gameObject);
            // Load runs before the sceneLoaded subscription and before _initialized is set, so
            // reading the record cannot trigger a rebuild on its own; the first rebuild comes from
            // Update or the next scene load.
            Load();
            SceneManager.sceneLoaded += OnSceneLoaded;
            _initialized = true;
        }

        // Self-healing nudge: if a placed bench exists for the current room but the
        // spawn hook missed it during a scene transition, probe periodically until
        // the bench is rebuilt.
        void Update()
        {
            if (!_initialized)
            {
                return;
            }
            // Nothing to do when no bench is placed or the clone already exists.
            if (Current == null || _spawned != null)
            {
                return;
            }
            Scene scene = SceneManager.GetActiveScene();
            // Only the room the bench was placed in can host it.
            if (!scene.IsValid() || scene.name != Current.Scene)
            {
                return;
            }
            if (_diagScene != scene.name)
            {
                _diagScene = scene.name;
                BenchScanPlugin.Log?.LogInfo("Placed bench self-heal active: scene=" + scene.name +
                                             ", current=" + Current.Scene + "/" + Current.Marker +
                                             ", spawned=" + (_spawned == null ? "null" : _spawned.name) + ".");
            }
            // Unscaled time keeps the retry running while timeScale is zero.
            if (Time.unscaledTime < _nextSpawnAttempt)
            {
                return;
            }
            // At most one attempt every 0.5 s. Each attempt that finds no template counts toward
            // the four failures that trigger recovery.
            _nextSpawnAttempt = Time.unscaledTime + 0.5f;
            SpawnCurrent();
        }

        void OnDestroy()
        {
            BenchScanPlugin.Log?.LogInfo("PlacedBenchManager destroyed.");
            // Unsubscribing stops a destroyed manager from receiving scene events.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // Cleared only when it still points here, so a newer instance keeps its registration.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Runs for every loaded scene and ignores the load mode. The coroutines are started for
        /// every room, whether or not a bench is placed. Only a load of the bench's own room
        /// rebuilds it immediately.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            BenchScanPlugin.Log?.LogInfo("PlacedBenchManager sceneLoaded: " + scene.name +
                                         ", current=" + (Current == null ? "null" : Current.Scene + "/" + Current.Marker) +
                                         ", spawned=" + (_spawned == null ? "null" : _spawned.name) + ".");
            // Cache BenchScan fixed-bench and placed-bench templates while each scene is loaded.
            if (_initialized)
            {
                // Both coroutines run on this object, which survives scene loads, so their waits
                // are not cut short by the next room.
                StartCoroutine(CacheTemplateFromSceneDelayed());
                StartCoroutine(CaptureBenchSnapshotDelayed());
            }
            if (!_initialized || Current == null || scene.name != Current.Scene)
            {
                return;
            }
            SpawnCurrent(scene);
        }
        /// <summary>
        /// Places a new bench at the hero. It returns whether the config file was written, and
        /// message is set on every path. The first three checks fail without changing any state.
        /// Once a template is found, any existing bench is recalled, the new clone is built, and
        /// the record, original respawn, binder, index and config are written in that order.
        /// </summary>
        public bool PlaceAtHero(out string message)
        {
            GameManager gm = GameManager.instance;
            HeroController hero = HeroController.instance;
            if (gm == null || gm.playerData == null || hero == null)
            {
                message = L.PlaceNotReady;
                return false;
            }

            // Passing true prefers the active room and the player's current respawn marker, so the
            // new bench copies a local one.
            GameObject template = FindTemplate(true);
            if (template == null)
            {
                message = L.NoTemplate;
                return false;
            }

            string sceneName = SceneManager.GetActiveScene().name;
            if (string.IsNullOrEmpty(sceneName))
            {
                message = L.UnknownScene;
                return false;
            }

            if (Current != null)
            {
                // Recall runs before the new record exists. It puts the player's respawn back if
                // it pointed at the old bench and clears Current, so the capture below records a
                // real anchor rather than the old placed bench.
                Recall();
            }

            Vector3 heroPos = hero.gameObject.transform.position;
            // Fixed offset from the hero. Example: a hero at (10, 5, 0) gives a bench at (10,
            // 4.3323, 0.0087).
            Vector3 position = new Vector3(heroPos.x, heroPos.y - 0.6677f, heroPos.z + 0.0087f);
            _spawned = SpawnBenchClone(template, position, SceneManager.GetActiveScene());
            // Renaming the marker makes the clone match the Scene|Marker key used by the record,
            // the binder and the index. Without a marker, FacingRight is stored as false.
            RespawnMarker marker = _spawned.GetComponentInChildren<RespawnMarker>(true);
            if (marker != null)
            {
                marker.gameObject.name = PlacedMarkerName;
            }

            // TemplateScene and TemplateMarker come from the FindTemplate call above, so later
            // rebuilds and CacheTemplateFromScene wait for that same real bench.
            Current = new PlacedBenchRecord
            {
                Scene = sceneName,
                Marker = PlacedMarkerName,
                X = position.x,
                Y = position.y,
                Z = position.z,
                FacingRight = marker != null && marker.respawnFacingRight,
                DisplayName = L.PlacedBenchName,
                Zone = CurrentZone(),
                TemplateScene = _cachedTemplateScene,
                TemplateMarker = _cachedTemplateMarker
            };
            // A failed visual lock is only logged; placement continues with whatever snapshot
            // already exists.
            if (!LockCurrentBenchVisual(Current.TemplateScene, Current.TemplateMarker))
            {
                BenchScanPlugin.Log?.LogWarning("Could not lock bench visual to " +
                                                (Current.TemplateScene ?? "<null>") + "/" +
                                                (Current.TemplateMarker ?? "<null>") +
                                                "; keeping the previous snapshot.");
            }

            // This must follow the assignment to Current, because the capture returns early when
            // Current is null; it also writes the config once.
            CaptureOriginalRespawnIfNeeded();
            AttachRespawnBinder();
            BenchEntry entry = ToEntry();
            // The index is updated and saved before the config, and its save result does not
            // affect the return value.
            BenchIndex.Instance.Add(entry);
            BenchIndex.Instance.Save();
            bool saved = Save();
            message = saved ? L.Placed : L.PersistFailed;

            BenchScanPlugin.Log?.LogInfo(string.Format("Placed bench at {0}/{1} pos={2}.", sceneName, PlacedMarkerName, position));
            return saved;
        }

        /// <summary>
        /// Removes the placed bench. The respawn is restored first, because that check reads
        /// Current. Then the clone is destroyed, the index entry under "Scene|Marker" is removed,
        /// and Current is cleared so Save deletes the file. It returns false only when nothing was
        /// placed or the config could not be written.
        /// </summary>
        public bool Recall()
        {
            if (Current == null)
            {
                return false;
            }
            bool restoredRespawn = RestoreOriginalRespawnIfNeeded();

            if (_spawned != null)
            {
                UnityEngine.Object.Destroy(_spawned);
                _spawned = null;
            }
            // The key is built from the record before Current is cleared below.
            string respawnKey = Current.Scene + "|" + Current.Marker;
            BenchIndex.Instance.Remove(respawnKey);
            BenchIndex.Instance.Save();
            Current = null;
            bool saved = Save();
            if (restoredRespawn)
            {
                // The game save runs only when the player's respawn was actually changed.
                SaveRespawnAfterPause();
            }
            BenchScanPlugin.Log?.LogInfo(string.Format("Placed bench recalled (config saved={0}, respawnSaved={1}).", saved, restoredRespawn));
            return saved;
        }

        // Captures the respawn anchor the player was using BEFORE placing this bench, so Recall
        // can put the player back at that anchor instead of stranding them at a vestigial one.
        public void CaptureOriginalRespawnIfNeeded()
        {
            // Without a record there is no bench to compare the player's respawn against.
            if (Current == null)
            {
                return;
            }
            GameManager gm = GameManager.instance;
            PlayerData pd = gm == null ? null : gm.playerData;
            if (pd == null)
            {
                return;
            }
            // Only capture when the player was not already pointed at this placed bench.
            if (pd.respawnScene == Current.Scene && pd.respawnMarkerName == Current.Marker && pd.respawnType == BenchRespawnType)
            {
                return;
            }
            // The zone is stored as the enum's name so restore code can parse it back with
            // TryParse.
            Current.OriginalRespawnScene = pd.respawnScene;
            Current.OriginalRespawnMarker = pd.respawnMarkerName;
            Current.OriginalRespawnType = pd.respawnType;
            Current.OriginalRespawnZone = pd.mapZone.ToString();
            // Written immediately so the original anchor survives a restart before any later save.
            Save();
        }

        /// <summary>
        /// Changes nothing and returns false unless the player's respawn is exactly this bench
        /// (same scene and marker, type 1). Otherwise it clears atBench and points the respawn at
        /// the stored original anchor. Example: with an empty OriginalRespawnMarker, the respawn
        /// becomes Current.Scene/"Start" with type 0.
        /// </summary>
        private bool RestoreOriginalRespawnIfNeeded()
        {
            GameManager gm = GameManager.instance;
            PlayerData pd = gm == null ? null : gm.playerData;
            if (pd == null || Current == null)
            {
                return false;
            }
            if (pd.respawnScene != Current.Scene || pd.respawnMarkerName != Current.Marker || pd.respawnType != BenchRespawnType)
            {
                return false;
            }
            pd.atBench = false;
            string targetScene = Current.OriginalRespawnScene;
            string targetMarker = Current.OriginalRespawnMarker;
            int targetType = Current.OriginalRespawnType;
            // Guard against restoring back to our own placed bench, or an empty anchor.
            if (string.IsNullOrEmpty(targetScene) || string.IsNullOrEmpty(targetMarker) ||
                (targetScene == Current.Scene && targetMarker == Current.Marker))
            {
                // No usable original anchor: fall back to the vanilla primary respawn in this scene.
                targetScene = Current.Scene;
                targetMarker = "Start";
                targetType = 0;
            }
            pd.respawnScene = targetScene;
            pd.respawnMarkerName = targetMarker;
            pd.respawnType = targetType;

            // The map zone is replaced only when a stored zone name parses; otherwise the player's
            // current zone is left as it is.
            GlobalEnums.MapZone parsedZone;
            if (!string.IsNullOrEmpty(Current.OriginalRespawnZone) && System.Enum.TryParse<GlobalEnums.MapZone>(Current.OriginalRespawnZone, out parsedZone))
            {
                pd.mapZone = parsedZone;
            }
            BenchScanPlugin.Log?.LogInfo(string.Format("Restored respawn after recall: {0}/{1} type={2}, atBench=False.", pd.respawnScene, pd.respawnMarkerName, pd.respawnType));
            return true;
        }

        /// <summary>
        /// Game saving is deferred while the game is paused. The coroutine is started on the
        /// GameManager, and it unpauses the game itself before saving.
        /// </summary>
        private void SaveRespawnAfterPause()
        {
            GameManager gm = GameManager.instance;
            if (gm == null)
            {
                return;
            }
            if (gm.IsGamePaused())
            {
                gm.StartCoroutine(SaveRespawnAfterUnpause());
                return;
            }
            SaveRespawnNow();
        }

        private IEnumerator SaveRespawnAfterUnpause()
        {
            GameManager gm = GameManager.instance;
            if (gm == null)
            {
                yield break;
            }
            if (gm.IsGamePaused())
            {
                // Waits for the unpause to finish, and then one more frame, before writing the
                // save.
                yield return gm.StartCoroutine(gm.PauseGameToggle(false));
            }
            yield return null;
            SaveRespawnNow();
        }

        /// <summary>
        /// A failed save is only logged. The in-memory respawn change stays either way: synchronous
        /// exceptions are caught here, and a false result is reported through the callback.
        /// </summary>
        private void SaveRespawnNow()
        {
            GameManager gm = GameManager.instance;
            if (gm == null)
            {
                return;
            }
            try
            {
                gm.SaveGame(delegate(bool worked)
                {
                    if (!worked)
                    {
                        BenchScanPlugin.Log?.LogWarning("Recall restored respawn in memory, but SaveGame failed.");
                    }
                });
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log?.LogWarning("Recall could not save restored respawn: " + e.Message);
            }
        }

        /// <summary>
        /// Public way to rebuild without waiting for Update's throttle. It has the same guards as
        /// Update except the _initialized check and the 0.5 s delay.
        /// </summary>
        public void RefreshInCurrentScene()
        {
            if (Current == null || _spawned != null)
            {
                return;
            }
            Scene scene = SceneManager.GetActiveScene();
            if (scene.name == Current.Scene)
            {
                SpawnCurrent();
            }
        }

        // Caches a bench template shortly after a scene has loaded.
        private IEnumerator CacheTemplateFromSceneDelayed()
        {
            // Realtime wait, so a zero timeScale does not hold back the one-second delay.
            yield return new WaitForSecondsRealtime(1f);
            CacheTemplateFromScene();
        }

        /// <summary>
        /// Pins the bench appearance. When BenchSnapshot is locked, the arguments are ignored, the
        /// cache is reset and the snapshot is reapplied, and it returns true. Otherwise both names
        /// must be non-empty and TryCapture (with true) must succeed before the cache is reset and
        /// the live clone repainted; any earlier exit returns false without touching the snapshot.
        /// </summary>
        private bool LockCurrentBenchVisual(string sceneName, string markerName)
        {
            if (BenchSnapshot.IsLocked)
            {
                BenchSnapshot.ResetCache();
                if (_spawned != null)
                {
                    BenchSnapshot.ApplyTo(_spawned);
                }
                BenchScanPlugin.Log?.LogInfo("Bench visual hard-locked to the shipped Belltown bed; runtime capture skipped.");
                return true;
            }

            if (string.IsNullOrEmpty(sceneName) || string.IsNullOrEmpty(markerName))
            {
                return false;
            }
            if (!BenchSnapshot.TryCapture(sceneName, markerName, true))
            {
                return false;
            }
            BenchSnapshot.ResetCache();
            if (_spawned != null)
            {
                BenchSnapshot.ApplyTo(_spawned);
            }
            BenchScanPlugin.Log?.LogInfo("Locked bench visual to " + sceneName + "/" + markerName + ".");
            return true;
        }

        // Captures the vanilla bench prefab from its real scene. Retry lightly for
        // scenes that finish initializing a moment after OnSceneLoaded.
        private IEnumerator CaptureBenchSnapshotDelayed()
        {
            // A locked snapshot needs no capture; it is only reapplied to the live clone, without
            // waiting.
            if (BenchSnapshot.IsLocked)
            {
                if (_spawned != null)
                {
                    BenchSnapshot.ApplyTo(_spawned);
                }
                yield break;
            }

            // An existing snapshot is replaced only when this room is the saved template room and
            // the snapshot does not already match the saved template.
            if (BenchSnapshot.Exists)
            {
                if (Current != null &&
                    string.Equals(Current.TemplateScene, SceneManager.GetActiveScene().name, StringComparison.Ordinal) &&
                    !BenchSnapshot.Matches(Current.TemplateScene, Current.TemplateMarker))
                {
                    yield return new WaitForSecondsRealtime(2f);
                    // The bench may have been recalled during the wait.
                    if (Current != null)
                    {
                        LockCurrentBenchVisual(Current.TemplateScene, Current.TemplateMarker);
                    }
                }
                yield break;
            }

            // A single capture attempt per scene load. When no bench is placed, the scene is null
            // (logged as "any") and the marker defaults to "RestBench".
            yield return new WaitForSecondsRealtime(2f);
            string wantScene = Current == null ? null : Current.TemplateScene;
            string wantMarker = Current == null || string.IsNullOrEmpty(Current.TemplateMarker)
                ? "RestBench"
                : Current.TemplateMarker;
            if (BenchSnapshot.TryCapture(wantScene, wantMarker, false))
            {
                if (_spawned != null)
                {
                    BenchSnapshot.ApplyTo(_spawned);
                }
                yield break;
            }

            BenchScanPlugin.Log?.LogInfo("Bench snapshot not captured yet: target=" + (wantScene ?? "any") + "/" + wantMarker +
                                         ", active=" + SceneManager.GetActiveScene().name + ".");
        }

        // Picks up a visible bench from the loaded scene. As soon as it exists,
        // pins the template to that exact scene so all later rooms share the
        // same layout.
        private void CacheTemplateFromScene()
        {
            // Runs at most until a visible template exists; after that, every scene load returns
            // here immediately.
            if (!_initialized || _visibleTemplate != null)
            {
                return;
            }

            Scene active = SceneManager.GetActiveScene();
            RestBench best = null;
            int bestScore = int.MaxValue;
            string bestMarker = string.Empty;
            // With a saved template, only that exact bench is accepted; if it is not loaded, the
            // method waits for a later scene instead of falling back.
            if (Current != null &&
                !string.IsNullOrEmpty(Current.TemplateScene) &&
                !string.IsNullOrEmpty(Current.TemplateMarker))
            {
                best = FindExactTemplate(Current.TemplateScene, Current.TemplateMarker, out bestMarker);
                if (best == null)
                {
                    BenchScanPlugin.Log?.LogInfo("Saved bench template " + Current.TemplateScene + "/" +
                                                 Current.TemplateMarker + " is not loaded in " + active.name +
                                                 "; waiting for it instead of picking a different bench.");
                    return;
                }
                // The component count of the chosen bench is kept only for the log line.
                bestScore = best.gameObject.GetComponentsInChildren<Component>(true).Length;
            }

            // Fresh boot/no saved bench yet: choose the visible bench with the
            // cleanest components. Once found, it becomes pinned below.
            if (best == null)
            {
                // Considers only benches in the active scene that carry a RespawnMarker and show
                // an enabled renderer, and keeps the one with the fewest components. Example:
                // benches with 52 and 37 components give 37. The strict comparison means the
                // earlier of two equal counts wins.
                RestBench[] visibleTemplateCandidates = Resources.FindObjectsOfTypeAll<RestBench>();
                for (int i = 0; i < visibleTemplateCandidates.Length; i++)
                {
                    RestBench current = visibleTemplateCandidates[i];
                    if (current == null ||
                        current.gameObject == null ||
                        current.gameObject.name.StartsWith("BenchScan", StringComparison.Ordinal) ||
                        current.gameObject.scene != active)
                    {
                        continue;
                    }
                    RespawnMarker fixedMarker = current.gameObject.GetComponentInChildren<RespawnMarker>(true);
                    if (fixedMarker == null || !HasEnabledRenderer(current.gameObject))
                    {
                        continue;
                    }
                    int score = current.gameObject.GetComponentsInChildren<Component>(true).Length;
                    if (score >= bestScore)
                    {
                        continue;
                    }
                    bestScore = score;
                    best = current;
                    bestMarker = fixedMarker.gameObject.name;
                }
            }
            if (best == null)
            {
                return;
            }

            GameObject template = best.gameObject;
            // The source is deactivated for the Instantiate call so the clone is created inactive
            // and its scripts do not wake up. The finally block reactivates the source even if
            // Instantiate throws.
            bool wasActive = template.activeSelf;
            GameObject clone = null;
            try
            {
                if (wasActive)
                {
                    template.SetActive(false);
                }
                clone = Instantiate(template, template.transform.position, template.transform.rotation);
            }
            finally
            {
                if (wasActive && template != null)
                {
                    template.SetActive(true);
                }
            }
            if (clone == null)
            {
                return;
            }

            clone.name = "BenchScan Bench Template";
            clone.SetActive(false);
            // The template lives outside any scene so it survives room changes; tween scripts are
            // stripped while it is still inactive.
            DontDestroyOnLoad(clone);
            RemoveTweens(clone);
            // A copy with no enabled renderer would produce an invisible bench, so it is
            // discarded.
            if (!HasUsableRenderer(clone))
            {
                Destroy(clone);
                return;
            }

            // Both slots point to the same clone, so later FindTemplate replacement logic does not
            // destroy it twice.
            _cachedTemplate = clone;
            _visibleTemplate = clone;
            _cachedTemplateScene = template.scene.name;
            _cachedTemplateMarker = bestMarker;
            _visibleTemplateScene = _cachedTemplateScene;
            _visibleTemplateMarker = _cachedTemplateMarker;

            BenchScanPlugin.Log?.LogInfo("Bench template fixed to " + _cachedTemplateScene + "/" + template.name + " " +
                                         string.Format("marker={0}, components={1}.", bestMarker, bestScore));
        }

        /// <summary>
        /// Returns the first RestBench whose scene name matches exactly and whose RespawnMarker
        /// child name, or its own object name, equals markerName; Resources order decides ties.
        /// foundMarker is always the child marker's name, and empty when nothing matches. Objects
        /// named "BenchScan…" are skipped so copies are never picked.
        /// </summary>
        private static RestBench FindExactTemplate(string sceneName, string markerName, out string foundMarker)
        {
            foundMarker = string.Empty;
            if (string.IsNullOrEmpty(sceneName) || string.IsNullOrEmpty(markerName))
            {
                return null;
            }
            RestBench[] all = Resources.FindObjectsOfTypeAll<RestBench>();
            for (int i = 0; i < all.Length; i++)
            {
                RestBench current = all[i];
                if (current == null || current.gameObject == null ||
                    current.gameObject.name.StartsWith("BenchScan", StringComparison.Ordinal) ||
                    !string.Equals(current.gameObject.scene.name, sceneName, StringComparison.Ordinal))
                {
                    continue;
                }
                RespawnMarker marker = current.gameObject.GetComponentInChildren<RespawnMarker>(true);
                if (marker == null)
                {
                    continue;
                }
                string currentMarker = marker.gameObject.name;
                if (!string.Equals(currentMarker, markerName, StringComparison.Ordinal) &&
                    !string.Equals(current.gameObject.name, markerName, StringComparison.Ordinal))
                {
                    continue;
                }
                foundMarker = currentMarker;
                return current;
            }
            return null;
        }

        // Last-resort recovery: if the placed bench cannot be rebuilt after a few attempts
        // (e.g. this scene has no RestBench template), restore the player's previous
        // respawn anchor and reload. This avoids leaving the player stranded at a
        // vestigial placed-bench respawn with no visible bench to bind.
        private void RecoverFromMissingPlacedBench()
        {
            // Runs once per instance and needs a placed record and player data.
            if (_recoveryAttempted || Current == null)
            {
                return;
            }
            GameManager gm = GameManager.instance;
            PlayerData pd = gm == null ? null : gm.playerData;
            if (pd == null)
            {
                return;
            }
            // The flag is set before any change, so a save failure still prevents a second
            // attempt.
            _recoveryAttempted = true;

            string targetScene = Current.OriginalRespawnScene;
            string targetMarker = Current.OriginalRespawnMarker;
            int targetType = Current.OriginalRespawnType;
            // The same fallback rule as RestoreOriginalRespawnIfNeeded, but applied without
            // checking that the player's respawn points at this bench. The record and config file
            // are left in place.
            if (string.IsNullOrEmpty(targetScene) || string.IsNullOrEmpty(targetMarker) ||
                (targetScene == Current.Scene && targetMarker == Current.Marker))
            {
                targetScene = Current.Scene;
                targetMarker = "Start";
                targetType = 0;
            }

            pd.atBench = false;
            pd.respawnScene = targetScene;
            pd.respawnMarkerName = targetMarker;
            pd.respawnType = targetType;
            GlobalEnums.MapZone parsedZone;
            if (!string.IsNullOrEmpty(Current.OriginalRespawnZone) && System.Enum.TryParse<GlobalEnums.MapZone>(Current.OriginalRespawnZone, out parsedZone))
            {
                pd.mapZone = parsedZone;
            }

            BenchScanPlugin.Log?.LogWarning("Placed bench cannot spawn in " + Current.Scene + " (no template); " +
                                             string.Format("restored respawn to {0}/{1} type={2}, atBench=False, reloading.", targetScene, targetMarker, targetType));

            // Persist and reload so the vanilla respawn path lands on the anchor,
            // rather than mutating state mid-scene-boundary.
            try
            {
                gm.SaveGame(delegate(bool worked)
                {
                    BenchScanPlugin.Log?.LogInfo(string.Format("Recovery save result: {0}.", worked));
                    // The reload happens only after a successful save, so the reload reads the
                    // corrected anchor.
                    if (!worked)
                    {
                        return;
                    }
                    try
                    {
                        gm.LoadGameFromUI(gm.profileID);
                    }
                    catch (Exception e)
                    {
                        BenchScanPlugin.Log?.LogWarning("Recovery reload failed: " + e.Message);
                    }
                });
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log?.LogWarning("Recovery could not save: " + e.Message);
            }
        }

        private void SpawnCurrent()
        {
            SpawnCurrent(SceneManager.GetActiveScene());
        }

        /// <summary>
        /// Rebuilds the saved bench in targetScene when a record exists and no clone is live.
        /// FindTemplate(false) prefers the record's template scene and marker.
        /// </summary>
        private void SpawnCurrent(Scene targetScene)
        {
            BenchScanPlugin.Log?.LogInfo("PlacedBenchManager SpawnCurrent enter: current=" +
                                         (Current == null ? "null" : Current.Scene + "/" + Current.Marker) +
                                         ", spawned=" + (_spawned == null ? "null" : _spawned.name) + ".");
            if (Current == null || _spawned != null)
            {
                return;
            }

            GameObject template = FindTemplate(false);
            if (template == null)
            {
                BenchScanPlugin.Log?.LogWarning("Placed bench exists but no template is loaded in this scene.");
                // Every call that finds no template counts, including the one made from
                // OnSceneLoaded; the fourth starts recovery.
                _spawnFailures++;
                if (_spawnFailures >= 4)
                {
                    RecoverFromMissingPlacedBench();
                }
                return;
            }

            // The clone goes to the saved position rather than the hero's.
            _spawned = SpawnBenchClone(template, Current.Position, targetScene);
            RespawnMarker marker = _spawned.GetComponentInChildren<RespawnMarker>(true);
            if (marker != null)
            {
                // The marker takes the saved name so the Scene|Marker key matches the record and
                // the index entry.
                marker.gameObject.name = Current.Marker;
            }
            AttachRespawnBinder();
            BenchScanPlugin.Log?.LogInfo("Rebuilt placed bench at " + Current.Scene + "/" + Current.Marker + ".");
        }

        /// <summary>
        /// Because templates are stored inactive, the clone starts inactive. It is moved into the
        /// target scene so it unloads with that room. Tweens are stripped before SetActive(true)
        /// wakes its scripts. Visibility is then forced if needed and the snapshot applied. The
        /// stand check comes last because it raycasts from the clone's final position.
        /// </summary>
        private GameObject SpawnBenchClone(GameObject template, Vector3 position, Scene targetScene)
        {
            GameObject clone = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
            clone.name = "BenchScan_PlacedBench";
            // An invalid scene leaves the clone wherever Instantiate put it.
            if (targetScene.IsValid() && clone.scene != targetScene)
            {
                SceneManager.MoveGameObjectToScene(clone, targetScene);
            }

            int removedTweens = RemoveTweens(clone);
            if (removedTweens > 0)
            {
                BenchScanPlugin.Log?.LogInfo(string.Format("Removed {0} tween component(s) from placed bench clone.", removedTweens));
            }

            clone.SetActive(true);
            // This check needs the clone active, because HasEnabledRenderer also requires
            // activeInHierarchy.
            if (!HasEnabledRenderer(clone))
            {
                int enabled = ForceVisible(clone);
                BenchScanPlugin.Log?.LogInfo(string.Format("Placed bench clone had no visible renderer; force-enabled {0} renderer(s).", enabled));
            }

            if (BenchSnapshot.ApplyTo(clone))
            {
                BenchScanPlugin.Log?.LogInfo("Applied fixed bench snapshot to placed bench clone.");
            }

            EnsureSafeStandPlatform(clone);
            return clone;
        }

        // Some scenes spawn the bench suspended with no collider below. When the
        // bench has nothing to land on, add an invisible stand platform child so
        // the hero does not drop through.
        private static void EnsureSafeStandPlatform(GameObject clone)
        {
            if (clone == null)
            {
                return;
            }
            // The ray starts 0.4 above the clone's origin and travels 1.8 down, so it covers from
            // +0.4 to −1.4 relative to the bench.
            Vector2 origin = clone.transform.position + new Vector3(0f, 0.4f, 0f);
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, Vector2.down, 1.8f, GroundLayerMask);
            bool hasGround = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit2D hit = hits[i];
                if (hit.collider == null)
                {
                    continue;
                }
                // Triggers do not hold the hero up, so they do not count as ground.
                if (hit.collider.isTrigger)
                {
                    continue;
                }
                // Ignore anything that is part of the bench itself.
                if (hit.collider.transform.IsChildOf(clone.transform))
                {
                    continue;
                }
                HeroController hero = HeroController.instance;
                // The hero's own colliders can lie in the ray's path and are not ground.
                if (hero != null && hit.collider.transform.IsChildOf(hero.gameObject.transform))
                {
                    continue;
                }
                hasGround = true;
                break;
            }
            if (hasGround)
            {
                return;
            }

            GameObject stand = new GameObject("BenchScan_SafeStand");
            stand.layer = 8; // Ground
            stand.transform.SetParent(clone.transform, false);
            // With worldPositionStays false, the 2.4 by 0.4 box is centred one unit below the
            // bench in its local space, spanning −0.8 to −1.2 vertically at unit scale.
            stand.transform.localPosition = new Vector3(0f, -1f, 0f);
            BoxCollider2D collider = stand.AddComponent<BoxCollider2D>();
            collider.size = new Vector2(2.4f, 0.4f);
            BenchScanPlugin.Log?.LogInfo("Placed bench has no ground below; added an invisible stand platform.");
        }

        /// <summary>
        /// Adds the binder at most once per clone and only when a record exists, so it must run
        /// after Current is set. It receives the record's scene, marker and zone.
        /// </summary>
        private void AttachRespawnBinder()
        {
            if (_spawned == null || Current == null)
            {
                return;
            }
            PlacedBenchRestBinder binder = _spawned.GetComponent<PlacedBenchRestBinder>();
            if (binder != null)
            {
                return;
            }
            binder = _spawned.AddComponent<PlacedBenchRestBinder>();
            binder.Initialize(Current.Scene, Current.Marker, Current.Zone);
        }

        /// <summary>
        /// Returns an inactive template to clone, or null. With preferCurrentRespawn, the active
        /// room and the player's respawn marker are preferred; otherwise the record's template
        /// scene and marker. Missing values default to the active room and "RestBench". Order of
        /// preference: the visible template, then a cached template from the preferred scene, then
        /// a scan of all loaded benches.
        /// </summary>
        private GameObject FindTemplate(bool preferCurrentRespawn)
        {
            PlayerData pd = GameManager.instance == null ? null : GameManager.instance.playerData;
            string activeScene = SceneManager.GetActiveScene().name;
            string preferScene = preferCurrentRespawn && pd != null ?
                activeScene :
                (Current == null ? null : Current.TemplateScene);
            string preferMarker = preferCurrentRespawn && pd != null ?
                pd.respawnMarkerName :
                (Current == null ? null : Current.TemplateMarker);
            // A placed-bench respawn marker is not a real RestBench, so fall back
            // to the default bench marker name when looking for a template.
            if (preferCurrentRespawn && pd != null &&
                (string.IsNullOrEmpty(preferMarker) ||
                 preferMarker.StartsWith("BenchScan", StringComparison.Ordinal)))
            {
                preferMarker = "RestBench";
            }
            if (string.IsNullOrEmpty(preferScene))
            {
                preferScene = activeScene;
            }
            if (string.IsNullOrEmpty(preferMarker))
            {
                preferMarker = "RestBench";
            }

            // HasUsableRenderer is used here because stored templates are inactive, so
            // HasEnabledRenderer would always be false for them.
            if (_visibleTemplate != null && HasUsableRenderer(_visibleTemplate))
            {
                // When placing, only reuse the visible template if it comes from
                // the active room; otherwise pick a local bench.
                if (!preferCurrentRespawn || string.Equals(_visibleTemplateScene, activeScene, StringComparison.Ordinal))
                {
                    _cachedTemplate = _visibleTemplate;
                    _cachedTemplateScene = _visibleTemplateScene;
                    _cachedTemplateMarker = _visibleTemplateMarker;
                    return _visibleTemplate;
                }
                BenchScanPlugin.Log?.LogInfo("Visible template " + _visibleTemplateScene + "/" + _visibleTemplateMarker +
                                             " is from another room; placing in " + activeScene + " will use a local bench instead.");
            }

            if (_cachedTemplate != null)
            {
                // A cached template from another scene is dropped, and destroyed unless it is also
                // the visible template.
                if (string.Equals(_cachedTemplateScene, preferScene, StringComparison.Ordinal) && HasUsableRenderer(_cachedTemplate))
                {
                    return _cachedTemplate;
                }
                if (_cachedTemplate != _visibleTemplate)
                {
                    Destroy(_cachedTemplate);
                }
                _cachedTemplate = null;
                _cachedTemplateScene = null;
                _cachedTemplateMarker = null;
            }

            // Each bench is scored as follows: scene match 100, marker match 40, active 20,
            // visible 20, in the active room 10, plus up to 12 for nearness to the hero. Example:
            // a matching, active, visible bench in the active room 3.4 units away scores
            // 100+40+20+20+10+(12−3)=199; at 12 or more units the nearness term is 0.
            RestBench[] all = Resources.FindObjectsOfTypeAll<RestBench>();
            HeroController hero = HeroController.instance;
            Vector3 heroPos = hero == null ? Vector3.zero : hero.gameObject.transform.position;
            RestBench bestVisibleInPreferScene = null;
            RestBench bestVisibleAny = null;
            int bestVisibleScore = int.MinValue;
            RestBench bestAnyInPreferScene = null;
            int bestAnyScore = int.MinValue;
            int bestVisibleInPreferComponents = int.MaxValue;
            int bestVisibleAnyComponents = int.MaxValue;
            int bestAnyComponents = int.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                RestBench current = all[i];
                if (current == null || current.gameObject == null)
                {
                    continue;
                }
                GameObject go = current.gameObject;
                if (go.name.StartsWith("BenchScan", StringComparison.Ordinal))
                {
                    continue;
                }
                Scene sceneOfObject = go.scene;
                if (!sceneOfObject.IsValid())
                {
                    continue;
                }
                RespawnMarker marker = go.GetComponentInChildren<RespawnMarker>(true);
                if (marker == null)
                {
                    continue;
                }
                string markerName = marker.gameObject.name;
                bool sceneMatches = string.Equals(sceneOfObject.name, preferScene, StringComparison.Ordinal);
                bool markerMatches = string.Equals(markerName, preferMarker, StringComparison.Ordinal) ||
                                     string.Equals(go.name, preferMarker, StringComparison.Ordinal);
                bool isActive = go.activeInHierarchy;
                bool isVisible = HasEnabledRenderer(go);
                bool inActiveScene = sceneOfObject.name == activeScene;
                int components = go.GetComponentsInChildren<Component>(true).Length;
                int score = 0;
                if (sceneMatches) score += 100;
                if (markerMatches) score += 40;
                if (isActive) score += 20;
                if (isVisible) score += 20;
                if (inActiveScene) score += 10;
                if (inActiveScene && hero != null)
                {
                    float dist = Vector2.Distance(new Vector2(go.transform.position.x, go.transform.position.y), new Vector2(heroPos.x, heroPos.y));
                    score += Mathf.Max(0, 12 - Mathf.RoundToInt(dist));
                }

                // Any bench matching both scene and marker is taken here, visible or not, keeping
                // the one with the fewest components.
                if (sceneMatches && markerMatches)
                {
                    if (bestVisibleInPreferScene == null || components < bestVisibleInPreferComponents)
                    {
                        bestVisibleInPreferScene = current;
                        bestVisibleInPreferComponents = components;
                    }
                }
                // Overall highest score, with ties broken by fewer components.
                if (score > bestAnyScore || (score == bestAnyScore && components < bestAnyComponents))
                {
                    bestAnyInPreferScene = current;
                    bestAnyScore = score;
                    bestAnyComponents = components;
                }
                if (isVisible)
                {
                    if (score > bestVisibleScore || (score == bestVisibleScore && components < bestVisibleAnyComponents))
                    {
                        bestVisibleAny = current;
                        bestVisibleScore = score;
                        bestVisibleAnyComponents = components;
                    }
                }
            }

            bool usedVanillaFallback = false;
            RestBench best = bestVisibleInPreferScene;
            // The value 1000 only marks the exact-match case in the log.
            int bestScore = best != null ? 1000 : bestVisibleScore;
            if (best == null)
            {
                best = bestVisibleAny;
            }
            // With no exact match and no visible bench, the last visible template is preferred
            // over copying an invisible bench.
            if (best == null)
            {
                // Keep the previous good template instead of falling back to invisible vanilla benches.
                if (_visibleTemplate != null)
                {
                    _cachedTemplate = _visibleTemplate;
                    _cachedTemplateScene = _visibleTemplateScene;
                    _cachedTemplateMarker = _visibleTemplateMarker;
                    BenchScanPlugin.Log?.LogInfo("No visible RestBench in " + preferScene + "; reusing last visible template " +
                                                  _visibleTemplateScene + "/" + _visibleTemplateMarker + ".");
                    return _visibleTemplate;
                }
                best = bestAnyInPreferScene;
                bestScore = bestAnyScore;
                usedVanillaFallback = true;
            }
            else if (bestVisibleInPreferScene != null)
            {
                // An exact match that is not visible is flagged as a fallback in the log.
                usedVanillaFallback = !HasEnabledRenderer(bestVisibleInPreferScene.gameObject);
            }
            if (best == null)
            {
                return null;
            }

            GameObject template = best.gameObject;
            string refSceneName = template.scene.name;
            // The loop kept only benches with a RespawnMarker, so this lookup finds one.
            string refMarker = template.GetComponentInChildren<RespawnMarker>(true).gameObject.name;
            bool wasVisibleBefore = HasEnabledRenderer(template);
            bool wasActiveBefore = template.activeSelf;
            GameObject clone = null;
            try
            {
                if (wasActiveBefore)
                {
                    template.SetActive(false);
                }
                clone = UnityEngine.Object.Instantiate(template, template.transform.position, template.transform.rotation);
            }
            finally
            {
                if (wasActiveBefore && template != null)
                {
                    template.SetActive(true);
                }
            }
            if (clone == null)
            {
                return null;
            }
            clone.name = "BenchScan Bench Template";
            clone.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(clone);
            int removedTweens = RemoveTweens(clone);
            // Renderers are forced on only when the source showed none. A source with no renderers
            // at all is rejected.
            int forcedEnabled = wasVisibleBefore ? 0 : ForceVisible(clone);
            if (!wasVisibleBefore && forcedEnabled == 0)
            {
                BenchScanPlugin.Log?.LogWarning("Template from " + refSceneName + "/" + template.name +
                                                 " has no renderer; refusing invisible placed bench.");
                Destroy(clone);
                return null;
            }

            _cachedTemplate = clone;
            _cachedTemplateScene = refSceneName;
            _cachedTemplateMarker = refMarker;
            // A clone with an enabled renderer replaces the visible template, and the old one is
            // destroyed.
            if (HasUsableRenderer(clone))
            {
                if (_visibleTemplate != null && _visibleTemplate != clone)
                {
                    Destroy(_visibleTemplate);
                }
                _visibleTemplate = clone;
                _visibleTemplateScene = refSceneName;
                _visibleTemplateMarker = refMarker;
            }
            BenchScanPlugin.Log?.LogInfo("Cached bench template from " + refSceneName + "/" + template.name +
                                         " marker=" + refMarker + ", " +
                                         string.Format("visible={0}, forced={1}, ", wasVisibleBefore, usedVanillaFallback || forcedEnabled > 0) +
                                         string.Format("enabledRenderers={0}, removed tweens={1}, score={2}.", forcedEnabled, removedTweens, bestScore));
            return _cachedTemplate;
        }

        /// <summary>
        /// Requires both an enabled renderer and an active object chain, so it is false for any
        /// inactive root such as a stored template.
        /// </summary>
        private static bool HasEnabledRenderer(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null &&
                    renderer.enabled &&
                    renderer.gameObject.activeInHierarchy)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores whether objects are active, which makes it the check used on inactive templates.
        /// </summary>
        private static bool HasUsableRenderer(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer != null && renderer.enabled)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Activates each renderer's own object, not its parents, and enables the renderer. It
        /// counts every non-null renderer whether or not anything changed, so zero means there are
        /// no renderers at all.
        /// </summary>
        private static int ForceVisible(GameObject root)
        {
            int changed = 0;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                if (!renderer.gameObject.activeSelf)
                {
                    renderer.gameObject.SetActive(true);
                }
                if (!renderer.enabled)
                {
                    renderer.enabled = true;
                }
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Matches scripts by exact type name "iTween" or "iTweenPath". DestroyImmediate removes
        /// them in the same frame, before the caller activates the clone.
        /// </summary>
        private static int RemoveTweens(GameObject root)
        {
            int removed = 0;
            if (root == null)
            {
                return removed;
            }

            MonoBehaviour[] scripts = root.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                MonoBehaviour script = scripts[i];
                if (script == null)
                {
                    continue;
                }
                string typeName = script.GetType().Name;
                if (typeName != "iTween" && typeName != "iTweenPath")
                {
                    continue;
                }
                UnityEngine.Object.DestroyImmediate(script);
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// Same source as CurrentZone, but with a different fallback when the player data is
        /// missing.
        /// </summary>
        private static string CurrentArea()
        {
            GameManager gm = GameManager.instance;
            if (gm != null && gm.playerData != null)
            {
                return gm.playerData.mapZone.ToString();
            }
            return L.T("临时", "Temporary");
        }

        private static string CurrentZone()
        {
            GameManager gm = GameManager.instance;
            if (gm != null && gm.playerData != null)
            {
                return gm.playerData.mapZone.ToString();
            }
            return "NONE";
        }

        /// <summary>
        /// Loads the record and re-registers it in the index. A missing file leaves Current null,
        /// and a record without Scene or Marker is discarded. Exceptions are only logged; one
        /// thrown after deserialization leaves Current as it was read.
        /// </summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    return;
                }
                Current = JsonConvert.DeserializeObject<PlacedBenchRecord>(File.ReadAllText(ConfigPath));
                if (Current == null || string.IsNullOrEmpty(Current.Scene) || string.IsNullOrEmpty(Current.Marker))
                {
                    Current = null;
                    return;
                }
                // An empty name, or one equal to either fixed literal, is replaced with
                // L.PlacedBenchName and written back.
                if (string.IsNullOrEmpty(Current.DisplayName) ||
                    string.Equals(Current.DisplayName, "临时长椅", StringComparison.Ordinal) ||
                    string.Equals(Current.DisplayName, "Temporary Bench", StringComparison.OrdinalIgnoreCase))
                {
                    Current.DisplayName = L.PlacedBenchName;
                    Save();
                }
                // A record without template data gets its own scene and "RestBench", which also
                // makes CanRebuildCurrentBench true through the scene-equality check.
                if (string.IsNullOrEmpty(Current.TemplateScene))
                {
                    Current.TemplateScene = Current.Scene;
                    Current.TemplateMarker = "RestBench";
                    Save();
                }
                BenchEntry entry = BenchEntry.Create(
                    Current.Scene,
                    Current.Marker,
                    "BenchScan_PlacedBench",
                    Current.DisplayName,
                    string.IsNullOrEmpty(Current.Zone) ? CurrentArea() : Current.Zone,
                    Current.Position,
                    Current.FacingRight,
                    Current.Zone);
                entry.Type = BenchRespawnType;
                entry.SortOrder = 100000;
                // Removing before adding replaces any entry already stored under the same key
                // instead of duplicating it.
                BenchIndex.Instance.Remove(entry.Key);
                BenchIndex.Instance.Add(entry);
                BenchIndex.Instance.Save();
                BenchScanPlugin.Log?.LogInfo("Loaded placed bench: " + Current.Scene + "/" + Current.Marker + ".");
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log?.LogWarning("Failed to load placed bench: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the file state now matches Current; any exception is logged and
        /// returns false. A null Current deletes the file. Otherwise the JSON is written to a .tmp
        /// file and then swapped in with File.Replace, or moved into place when no file exists yet,
        /// so the config is replaced whole rather than rewritten in place.
        /// </summary>
        private bool Save()
        {
            try
            {
                string directory = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                if (Current == null)
                {
                    if (File.Exists(ConfigPath))
                    {
                        File.Delete(ConfigPath);
                    }
                    return true;
                }
                string json = JsonConvert.SerializeObject(Current, Formatting.Indented);
                string temp = ConfigPath + ".tmp";
                File.WriteAllText(temp, json);
                if (File.Exists(ConfigPath))
                {
                    File.Replace(temp, ConfigPath, null);
                }
                else
                {
                    File.Move(temp, ConfigPath);
                }
                return true;
            }
            catch (Exception e)
            {
                BenchScanPlugin.Log?.LogWarning("Failed to save placed bench: " + e.Message);
                return false;
            }
        }
    }
}
