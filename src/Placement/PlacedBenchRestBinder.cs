/*
 * Holds the stored description of a player-placed bench, plus a per-frame component that makes
 * that bench the player's bench respawn. After Initialize stores the scene, marker and zone and a
 * 2.5-second grace period passes, Update waits for PlayerData to report the player resting near
 * this object. It then calls PlacedBenchManager.CaptureOriginalRespawnIfNeeded and rewrites
 * respawnScene, respawnMarkerName, respawnType and, when the zone parses, mapZone. A game save
 * follows, throttled to one attempt per five seconds; a failed save clears the throttle.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BenchScan.Placement
{
    /// <summary>
    /// Stored description of one placed bench: its position and facing, the scene and marker it
    /// answers to as a respawn, the Template pair, and the Original respawn fields that the respawn
    /// patch falls back to. OriginalRespawnType starts at -1, which the patch turns into type 0.
    /// </summary>
    [Serializable]
    public class PlacedBenchRecord
    {
        public string Scene;
        public string Marker;
        public string DisplayName;
        public string Zone;
        public float X;
        public float Y;
        public float Z;
        public bool FacingRight;
        public string TemplateScene;
        public string TemplateMarker;
        public string OriginalRespawnScene;
        public string OriginalRespawnMarker;
        public int OriginalRespawnType = -1;
        public string OriginalRespawnZone;

        /// <summary>
        /// Excluded from JSON, so only X, Y and Z are written; the vector is rebuilt on each read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Vector3 Position => new Vector3(X, Y, Z);
    }

    /// <summary>
    /// Sits on a placed bench's object. Initialize must run first, because Update returns early
    /// while the scene or marker is empty.
    /// </summary>
    public class PlacedBenchRestBinder : MonoBehaviour
    {
        /// <summary>
        /// Value written into respawnType when binding; the already-bound check below compares
        /// against it.
        /// </summary>
        private const int BenchRespawnType = 1;
        /// <summary>
        /// Reach in world units between the hero and this object; Update compares squared
        /// distances, so the real limit is 2.2 × 2.2 = 4.84.
        /// </summary>
        private const float BindDistance = 2.2f;

        private string _scene;
        private string _marker;
        private string _zone;
        /// <summary>
        /// Limits the bind message to once per rest at the bench; it is cleared whenever atBench
        /// turns false.
        /// </summary>
        private bool _logged;
        /// <summary>
        /// Unscaled time before which Update does nothing at all.
        /// </summary>
        private float _ignoreUntil;
        /// <summary>
        /// Earliest unscaled time for the next SaveGame attempt; zero lets the next bind try at
        /// once.
        /// </summary>
        private float _nextSaveAttempt;

        public void Initialize(string scene, string marker, string zone)
        {
            _scene = scene;
            _marker = marker;
            _zone = zone;
            _logged = false;
            _ignoreUntil = Time.unscaledTime + 2.5f;
        }

        private void Update()
        {
            var active = SceneManager.GetActiveScene();
            // Preload and menu scenes, whose names start with Pre_ or Menu, are skipped.
            if (
                !active.IsValid()
                || string.IsNullOrEmpty(active.name)
                || active.name.StartsWith("Pre_", StringComparison.Ordinal)
                || active.name.StartsWith("Menu", StringComparison.Ordinal)
            )
            {
                return;
            }

            // Both objects are found by a scene search on every frame; neither is cached.
            var gm = UnityEngine.Object.FindObjectOfType<GameManager>();
            var hero = UnityEngine.Object.FindObjectOfType<HeroController>();
            if (gm == null || hero == null)
            {
                return;
            }
            if (gm == null || gm.playerData == null || hero == null)
            {
                return;
            }
            if (Time.unscaledTime < _ignoreUntil)
            {
                return;
            }
            // Leaving the bench re-arms the one-time log for the next rest.
            if (!gm.playerData.atBench)
            {
                _logged = false;
                return;
            }
            if (string.IsNullOrEmpty(_scene) || string.IsNullOrEmpty(_marker))
            {
                return;
            }

            // The squared distance avoids a square root. For example, a hero 2 units away gives 4,
            // which is under 4.84, so the bind goes ahead.
            var distance = (hero.gameObject.transform.position - transform.position).sqrMagnitude;
            if (distance > BindDistance * BindDistance)
            {
                return;
            }

            // Once the respawn already points here, this return keeps the capture, the log and the
            // save from repeating on every frame of the rest.
            var respawn = gm.playerData;
            if (
                respawn.respawnScene == _scene
                && respawn.respawnMarkerName == _marker
                && respawn.respawnType == BenchRespawnType
            )
            {
                return;
            }

            // Runs before the respawn fields are overwritten, so the manager can still read the
            // previous respawn.
            PlacedBenchManager.Instance?.CaptureOriginalRespawnIfNeeded();
            respawn.respawnScene = _scene;
            respawn.respawnMarkerName = _marker;
            respawn.respawnType = BenchRespawnType;
            // An empty or unrecognized zone name leaves mapZone unchanged.
            if (
                !string.IsNullOrEmpty(_zone)
                && Enum.TryParse(_zone, out GlobalEnums.MapZone zone)
            )
            {
                respawn.mapZone = zone;
            }

            if (!_logged)
            {
                _logged = true;
                BenchScanPlugin.Log?.LogInfo(
                    $"Placed bench bound as respawn: {_scene}/{_marker}."
                );
            }

            // Reached only on a frame that actually changed the respawn. A rebind within 5 seconds
            // of the last attempt skips saving.
            if (Time.unscaledTime >= _nextSaveAttempt)
            {
                _nextSaveAttempt = Time.unscaledTime + 5f;
                try
                {
                    gm.SaveGame(
                        (Action<bool>)(
                            worked =>
                            {
                                // The outcome arrives through the callback. A failure only clears
                                // the throttle and warns; the in-memory binding stays.
                                if (!worked)
                                {
                                    _nextSaveAttempt = 0f;
                                    BenchScanPlugin.Log?.LogWarning(
                                        "Placed bench bound in memory, but SaveGame failed."
                                    );
                                }
                            }
                        )
                    );
                }
                catch (Exception error)
                {
                    // A thrown error is treated the same way as a reported failure.
                    _nextSaveAttempt = 0f;
                    BenchScanPlugin.Log?.LogWarning(
                        "Placed bench could not save the bound respawn: "
                            + error.Message
                    );
                }
            }
        }
    }
}
