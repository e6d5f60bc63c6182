/*
 * Lets the player pan the open in-game map by dragging a cursor that the component draws itself,
 * and turns a click on a rest-point pin into a teleport request. Each frame, Update first decides
 * whether the map is open, which needs both the map quad renderer and the inventory pane to be
 * active. While open, it moves a virtual cursor, refreshes the hovered pin and handles the press,
 * hold and release of the left button. Pin screen positions come from a cached pin list and a
 * cached projection, which is rebuilt whenever the map moves or scales. A release without dragging
 * matches the pressed pin's scene against FixedBenchTable and hands the entry to WarpService,
 * while OnGUI and LateUpdate draw the overlay and keep the hardware cursor hidden.
 */
using System.Collections.Generic;
using System.Reflection;
using BenchScan.Data;
using BenchScan.Warping;
using UnityEngine;

namespace BenchScan
{
    /// <summary>
    /// Expects to sit on the same object as GameMap, since Awake reads that with GetComponent. Its
    /// static members let warp code close or hide the pane of every loaded instance.
    /// </summary>
    internal sealed class MapMouseDrag : MonoBehaviour
    {
        /// <summary>
        /// Static and shared across instances. Update, OnDisable and ForceHidePane each write it,
        /// so it holds whatever the last writer set.
        /// </summary>
        internal static bool IsMapOpen { get; private set; }
        /// <summary>
        /// A press whose cursor travels more than 6 pixels from its start becomes a drag. Shorter
        /// travel counts as a click, which can start a warp on release.
        /// </summary>
        private const float ClickThresholdPixels = 6f;
        /// <summary>
        /// Multiplies the raw Mouse X/Y axis values when the reported mouse position has not
        /// changed.
        /// </summary>
        private const float CursorAxisSensitivity = 10f;

        /// <summary>
        /// Set once in Awake. When it is null, Update reports the map closed every frame and
        /// nothing else runs.
        /// </summary>
        private GameMap _map;
        private InventoryMapManager _mapManager;
        private Camera _camera;
        private Camera _mapCamera;
        /// <summary>
        /// Read by reflection from the CameraRenderToMesh that feeds the map quad. The source
        /// camera projects the quad's bounds onto the screen, and the target camera projects pins
        /// into render-texture pixels.
        /// </summary>
        private Camera _sourceCamera;
        private Camera _targetCamera;
        /// <summary>
        /// The quad that displays the map render. Its active state decides mapVisible in Update,
        /// and its bounds give the on-screen map rectangle.
        /// </summary>
        private MeshRenderer _mapMeshRenderer;
        private CameraRenderToMesh _mapRenderToMesh;
        private InventoryPane _mapPane;
        /// <summary>
        /// Cursor visibility and lock mode captured when the map opens. The flag stops a second
        /// save from overwriting them and makes a restore without a prior save do nothing.
        /// </summary>
        private bool _cursorStateSaved;
        private bool _savedCursorVisible;
        private CursorLockMode _savedCursorLock;
        /// <summary>
        /// Press point in screen pixels, used only for the click-threshold distance.
        /// </summary>
        private Vector2 _downScreen;
        /// <summary>
        /// Map position at press time; it is only written to the log.
        /// </summary>
        private Vector2 _downMapPosition;
        /// <summary>
        /// Cursor at the previous drag step, so each frame pans the map by the increment since the
        /// last frame and not by the total since the press.
        /// </summary>
        private Vector2 _lastDragScreen;
        private Vector2 _lastHardwareMouse;
        /// <summary>
        /// Virtual cursor in screen pixels with a bottom-left origin, like Input.mousePosition,
        /// clamped to the screen.
        /// </summary>
        private Vector2 _virtualCursor;
        private bool _dragging;
        /// <summary>
        /// Pin within reach at press time. If the button is released without a drag, this pin is
        /// warped to.
        /// </summary>
        private MapPin _pressedPin;
        private MapPin _hoverPin;
        /// <summary>
        /// Table entry resolved once each time the hovered pin changes. The hover label reads it
        /// every GUI pass.
        /// </summary>
        private BenchEntry _hoverEntry;
        private Vector2 _hoverPinScreen;
        /// <summary>
        /// Never reset, so the pin catalog line is logged at most once per component.
        /// </summary>
        private bool _pinCatalogLogged;
        // The pin catalog is cached and rebuilt only periodically.
        private MapPin[] _pinCache;
        private MapPin[] _benchPinCache;       // cache subset: pins that look like benches
        private Vector3[] _benchPinScreenCache; // cached projected screen points for _benchPinCache
        /// <summary>
        /// The screen cache stays valid until the map's world position or lossy scale drifts beyond
        /// the tolerances checked in EnsureBenchPinScreenCache.
        /// </summary>
        private bool _benchPinScreenCacheValid;
        private Vector3 _benchPinScreenMapPosition;
        private Vector3 _benchPinScreenMapScale;
        /// <summary>
        /// The pin list is re-collected at most every 10 seconds of unscaled time.
        /// </summary>
        private float _nextPinCacheRefresh;
        /// <summary>
        /// The last cursor and map transform seen by UpdateHoverPin. Hover is recomputed only when
        /// these change, and no more than every 0.15 s.
        /// </summary>
        private Vector2 _lastHoverCursor;
        private bool _hoverCursorInitialized;
        private Vector3 _lastHoverMapPosition;
        private Vector3 _lastHoverMapScale;
        private bool _hoverMapInitialized;
        private float _nextHoverRefresh;
        /// <summary>
        /// While the pane or manager is missing, the lookup is retried every 0.5 s.
        /// </summary>
        private float _nextPaneSearch;
        private Rect _cachedMapRect;
        /// <summary>
        /// Frame stamp for _cachedMapRect. A value of -1 forces the rect to be computed again.
        /// </summary>
        private int _cachedMapRectFrame = -1;
        /// <summary>
        /// The catalog log is scheduled 1.5 s after the map opens.
        /// </summary>
        private bool _catalogLogPending;
        private float _catalogLogAt;
        private float _nextUpdateCostLog;
        /// <summary>
        /// Set once LateUpdate has hidden the hardware cursor, and cleared whenever the map closes.
        /// </summary>
        private bool _cursorApplied;
        private string _message;
        private float _messageUntil;
        private bool _cursorInitialized;
        private float _nextCameraSearch;
        private float _lastDragLog;
        private float _hintUntil;
        /// <summary>
        /// The previous frame's active state. It lets Update detect the frame on which the map
        /// opens.
        /// </summary>
        private bool _wasMapActive;
        private Color _messageColor = Color.white;
        /// <summary>
        /// The GUI styles are created lazily inside OnGUI because GUI.skin can only be read there.
        /// </summary>
        private GUIStyle _hintStyle;
        private GUIStyle _messageStyle;
        private GUIStyle _hoverStyle;
        private Texture2D _cursorTexture;
        private Texture2D _selectionTexture;
        private Vector2 _hintContentSize;
        /// <summary>
        /// The measured text sizes are cached per Screen.height. A value of -1 forces a measurement
        /// on first use.
        /// </summary>
        private int _hintMeasureHeight = -1;
        private GUIStyle _noticeStyle;
        private Vector2 _noticeContentSize;
        private int _noticeMeasureHeight = -1;

        /// <summary>
        /// Resolves dependencies once. The map manager comes from a parent component, or else from
        /// GameMap's private mapManager field by reflection.
        /// </summary>
        private void Awake()
        {
            _map = GetComponent<GameMap>();
            _mapManager = GetComponentInParent<InventoryMapManager>();
            if (_mapManager == null && _map != null)
            {
                try
                {
                    var field = typeof(GameMap).GetField("mapManager",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null) _mapManager = field.GetValue(_map) as InventoryMapManager;
                }
                catch (System.Exception ex)
                {
                    BenchScanPlugin.Log.LogWarning("Could not resolve map manager from GameMap: " + ex.Message);
                }
            }
            // Order matters: ResolveMapCamera falls back to _camera and reads the map camera from
            // _mapManager, and ResolveMapPane also needs _mapManager.
            ResolveCamera();
            ResolveMapCamera();
            ResolveMapPane();
            // Both textures are generated in code with HideAndDontSave and built once for the life
            // of the component.
            BuildCursorTexture();
            BuildSelectionTexture();
        }

        /// <summary>
        /// Ends any drag and forgets the pressed pin. Clearing _cursorInitialized makes the virtual
        /// cursor snap to the hardware position the next time the map is active, and clearing
        /// _wasMapActive makes Update treat a map still open on re-enable as a fresh open.
        /// </summary>
        private void OnDisable()
        {
            _dragging = false;
            _pressedPin = null;
            _cursorInitialized = false;
            _wasMapActive = false;
            RestoreCursorState();
            IsMapOpen = false;
        }

        /// <summary>
        /// Static entry used before a warp. It first notifies every active InventoryPaneList that
        /// the inventory is closing, each call in its own try so that one failure does not skip the
        /// rest. Then it asks every MapMouseDrag instance to end its pane. FindObjectsOfTypeAll
        /// also returns inactive objects, hence the activeInHierarchy filter on the lists.
        /// </summary>
        internal static void CloseMapPaneForWarp()
        {
            foreach (InventoryPaneList list in Resources.FindObjectsOfTypeAll<InventoryPaneList>())
            {
                if (list == null || list.gameObject == null || !list.gameObject.activeInHierarchy) continue;
                try
                {
                    list.OnClosingInventory();
                }
                catch (System.Exception ex)
                {
                    BenchScanPlugin.Log?.LogWarning("Could not notify inventory closing: " + ex.Message);
                }
            }
            foreach (MapMouseDrag mapDrag in Resources.FindObjectsOfTypeAll<MapMouseDrag>())
            {
                if (mapDrag == null) continue;
                mapDrag.ClosePaneForWarp();
            }
        }

        /// <summary>
        /// Unlike CloseMapPaneForWarp, this deactivates the pane objects directly instead of ending
        /// them through PaneEnd.
        /// </summary>
        internal static void ForceHideMapPane()
        {
            foreach (MapMouseDrag mapDrag in Resources.FindObjectsOfTypeAll<MapMouseDrag>())
            {
                if (mapDrag == null) continue;
                mapDrag.ForceHidePane();
            }
        }

        /// <summary>
        /// Ends any active standalone sub-panes first. Only when none was active does it call
        /// PaneEnd on the map pane itself. The standalone count in the log includes inactive
        /// children, so it can be larger than the number actually ended.
        /// </summary>
        private void ClosePaneForWarp()
        {
            if (_mapPane == null) return;

            try
            {
                bool hidStandalone = false;
                InventoryPaneStandalone[] standalone = _mapPane.GetComponentsInChildren<InventoryPaneStandalone>(true);
                foreach (InventoryPaneStandalone s in standalone)
                {
                    if (s == null || s.gameObject == null || !s.gameObject.activeInHierarchy) continue;
                    s.PaneEnd();
                    hidStandalone = true;
                }
                if (!hidStandalone) _mapPane.PaneEnd();
                BenchScanPlugin.Log?.LogInfo(
                    "Warp: closed map pane name=" + _mapPane.gameObject.name +
                    ", parent=" + (_mapPane.transform.parent != null ? _mapPane.transform.parent.name : "<null>") +
                    ", type=" + _mapPane.GetType().Name + ", standalone=" + standalone.Length +
                    ", active=" + _mapPane.gameObject.activeInHierarchy + ".");
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning("Could not close map pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Deactivates every standalone child, active or not, and then the pane object. The resets
        /// after the try run even when deactivation throws, so IsMapOpen, the drag state and the
        /// cursor are cleared in any case.
        /// </summary>
        private void ForceHidePane()
        {
            try
            {
                if (_mapPane != null && _mapPane.gameObject != null)
                {
                    InventoryPaneStandalone[] standalone = _mapPane.GetComponentsInChildren<InventoryPaneStandalone>(true);
                    foreach (InventoryPaneStandalone s in standalone) { if (s != null && s.gameObject != null) s.gameObject.SetActive(false); }
                    BenchScanPlugin.Log?.LogInfo(
                        "Warp: force-hiding map pane name=" + _mapPane.gameObject.name +
                        ", parent=" + (_mapPane.transform.parent != null ? _mapPane.transform.parent.name : "<null>") +
                        ", type=" + _mapPane.GetType().Name + ", standalone=" + standalone.Length + ".");
                    _mapPane.gameObject.SetActive(false);
                }
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning("Could not force-hide map pane: " + ex.Message);
            }
            IsMapOpen = false;
            _dragging = false;
            _pressedPin = null;
            RestoreCursorState();
        }

        /// <summary>
        /// Per-frame driver. The opening edge resets hover and pin caches, shows the hint for 5 s,
        /// saves the cursor and schedules the catalog log. While active, it processes press, hold
        /// and release in that order. A press and release in the same frame therefore still resolve
        /// as a click on the pin found at press.
        /// </summary>
        private void Update()
        {
            // Wall-clock start time for the cost warning at the end, unaffected by Time.timeScale.
            float updateStart = Time.realtimeSinceStartup;
            if (_map == null)
            {
                IsMapOpen = false;
                return;
            }

            // Depends on the quad renderer found by ResolveMapCamera in Awake. Without that
            // renderer the map never counts as active.
            bool mapVisible = _mapMeshRenderer != null && _mapMeshRenderer.gameObject.activeInHierarchy;
            if (_mapPane == null || _mapManager == null)
            {
                if (Time.unscaledTime >= _nextPaneSearch)
                {
                    _nextPaneSearch = Time.unscaledTime + 0.5f;
                    ResolveMapPane();
                }
            }
            bool panePresent = _mapPane != null && _mapPane.gameObject.activeInHierarchy;
            bool active = mapVisible && panePresent;
            // Runs only on the frame the map becomes active.
            if (active && !_wasMapActive)
            {
                _cursorInitialized = false;
                _hoverPin = null;
                _hoverEntry = null;
                _hoverCursorInitialized = false;
                // Dropping the caches makes the first hover check re-collect and re-project all
                // pins.
                _pinCache = null;
                _benchPinCache = null;
                _benchPinScreenCache = null;
                _benchPinScreenCacheValid = false;
                _nextPinCacheRefresh = 0f;
                _hoverMapInitialized = false;
                _cachedMapRectFrame = -1;
                _hintUntil = Time.unscaledTime + 5f;
                SaveCursorState();
                // Scheduled only if the catalog has not yet been logged by this component.
                _catalogLogPending = !_pinCatalogLogged;
                _catalogLogAt = Time.unscaledTime + 1.5f;
                BenchScanPlugin.Log.LogInfo("Map mouse drag is active; left-drag to pan the map.");
            }
            _wasMapActive = active;
            IsMapOpen = active;

            // Runs on every closed frame. After the first of these calls, RestoreCursorState does
            // nothing, because it clears its saved flag.
            if (!active)
            {
                _dragging = false;
                _pressedPin = null;
                _hoverPin = null;
                _hoverEntry = null;
                _catalogLogPending = false;
                RestoreCursorState();
                _cursorInitialized = false;
                _cursorApplied = false;
                return;
            }

            // The HUD camera lookup is retried every 0.5 s. Until a camera exists, the cursor,
            // hover and input are not processed.
            if (_camera == null && Time.unscaledTime >= _nextCameraSearch)
            {
                _nextCameraSearch = Time.unscaledTime + 0.5f;
                ResolveCamera();
            }
            if (_camera == null) return;
            UpdateVirtualCursor();
            UpdateHoverPin();

            // The pressed pin uses the same 34-pixel search as hover, so a click needs the cursor
            // that close to a bench pin.
            if (Input.GetMouseButtonDown(0))
            {
                _downScreen = _virtualCursor;
                _lastDragScreen = _virtualCursor;
                _downMapPosition = _map.transform.localPosition;
                _dragging = false;
                _pressedPin = FindBenchPin(_virtualCursor);
                BenchScanPlugin.Log.LogInfo(string.Format("Map mouse down at {0}, map at {1}, pin={2}.",
                    _downScreen, _downMapPosition, PinPath(_pressedPin)));
            }

            if (Input.GetMouseButton(0))
            {
                // Example: a press at (100,100) with the cursor now at (104,105) gives a distance
                // of about 6.4, which is over 6, so dragging starts.
                if (!_dragging && Vector2.Distance(_downScreen, _virtualCursor) > ClickThresholdPixels)
                {
                    _dragging = true;
                }

                if (_dragging)
                {
                    // Both cursor points are converted into the map parent's space, the frame of
                    // localPosition. The difference is therefore added directly to the current
                    // local position.
                    Vector3 currentLocal = ScreenToMapLocal(_virtualCursor);
                    Vector3 previousLocal = ScreenToMapLocal(_lastDragScreen);
                    Vector2 delta = new Vector2(currentLocal.x - previousLocal.x, currentLocal.y - previousLocal.y);
                    Vector3 current = _map.transform.localPosition;
                    _map.UpdateMapPosition(new Vector2(current.x + delta.x, current.y + delta.y));
                    _lastDragScreen = _virtualCursor;
                    // Drag logging is limited to once every 0.35 s of unscaled time.
                    if (Time.unscaledTime - _lastDragLog > 0.35f)
                    {
                        _lastDragLog = Time.unscaledTime;
                        BenchScanPlugin.Log.LogInfo(string.Format("Map drag delta={0}, position={1}, cursor={2}.",
                            delta, _map.transform.localPosition, _virtualCursor));
                    }
                }
            }

            // A release after a drag only logs. A release without a drag over a pin tries to warp,
            // and a release with no pressed pin does nothing.
            if (Input.GetMouseButtonUp(0))
            {
                if (_dragging)
                {
                    BenchScanPlugin.Log.LogInfo(string.Format("Map drag ended at {0}.", _map.transform.localPosition));
                }
                else if (_pressedPin != null)
                {
                    TryWarpFromPin(_pressedPin);
                }
                _dragging = false;
                _pressedPin = null;
            }

            if (_catalogLogPending && Time.unscaledTime >= _catalogLogAt)
            {
                _catalogLogPending = false;
                LogPinCatalogOnce();
            }

            // Logs a warning when this Update took more than 4 ms, at most once every 2 s.
            float updateMs = (Time.realtimeSinceStartup - updateStart) * 1000f;
            if (updateMs > 4f && Time.unscaledTime >= _nextUpdateCostLog)
            {
                _nextUpdateCostLog = Time.unscaledTime + 2f;
                BenchScanPlugin.Log.LogWarning(string.Format("Map update cost {0:0.0} ms (pins cached={1}).",
                    updateMs, _pinCache != null ? _pinCache.Length : 0));
            }
        }

        /// <summary>
        /// Runs after every Update, so each frame the map is open it re-hides and unlocks the
        /// hardware cursor if anything has made it visible or locked in the meantime.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsMapOpen) return;
            if (!_cursorApplied || Cursor.visible || Cursor.lockState != CursorLockMode.None)
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.None;
                _cursorApplied = true;
            }
        }

        /// <summary>
        /// When the reported mouse position moves more than 0.5 px, the cursor snaps to it.
        /// Otherwise, raw axis motion scaled by 10 moves it, so it can still move while the
        /// reported position stays put. Example: axis (0.3,-0.2) with a still mouse position moves
        /// the cursor by (3,-2) px. On the first call it only snaps and records the position.
        /// </summary>
        private void UpdateVirtualCursor()
        {
            Vector2 hardware = Input.mousePosition;
            Vector2 hardwareDelta = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
            if (!_cursorInitialized)
            {
                _virtualCursor = hardware;
                _cursorInitialized = true;
                _lastHardwareMouse = hardware;
                return;
            }

            if (Vector2.Distance(hardware, _lastHardwareMouse) > 0.5f)
            {
                _virtualCursor = hardware;
            }
            else if (hardwareDelta.sqrMagnitude > 0.0001f)
            {
                _virtualCursor += hardwareDelta * CursorAxisSensitivity;
            }
            _lastHardwareMouse = hardware;
            _virtualCursor.x = Mathf.Clamp(_virtualCursor.x, 0f, Screen.width);
            _virtualCursor.y = Mathf.Clamp(_virtualCursor.y, 0f, Screen.height);
        }

        /// <summary>
        /// Returns the cached bench pin whose projected point lies nearest the screen point,
        /// strictly within 34 px. Points with z at or below 0 are behind the camera and skipped.
        /// Because only a strictly smaller distance replaces the best, ties keep the earlier pin.
        /// Returns null with no camera, no bench pins or nothing in range.
        /// </summary>
        private MapPin FindBenchPin(Vector2 screen)
        {
            if (_camera == null) return null;
            MapPin best = null;
            float bestDistance = 34f; // pixels
            EnsureBenchPinScreenCache();
            MapPin[] benchPins = _benchPinCache;
            Vector3[] points = _benchPinScreenCache;
            if (benchPins == null || points == null) return null;
            for (int i = 0; i < benchPins.Length && i < points.Length; i++)
            {
                MapPin pin = benchPins[i];
                Vector3 point = points[i];
                if (pin == null || point.z <= 0) continue;
                float distance = Vector2.Distance(screen, new Vector2(point.x, point.y));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = pin;
                }
            }
            return best;
        }

        // True when the pin or one of its nearby ancestors is named like a "Bench Pin".
        private static bool IsBenchPin(MapPin pin)
        {
            // Case-insensitive substring test on the pin's own name first.
            if (pin.gameObject.name.IndexOf("Bench Pin", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            Transform t = pin.transform.parent;
            // Walks at most six ancestors, from the parent up. A matching name higher in the tree
            // is not counted.
            for (int depth = 0; t != null && depth < 6; t = t.parent, depth++)
            {
                if (t.name.IndexOf("Bench Pin", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // Cached pin catalog, refreshed periodically.
        private MapPin[] GetAllPins()
        {
            // Rebuilds when there is no list yet or 10 s have passed. Pins under the map are
            // preferred, and only when there are none does it fall back to every loaded MapPin,
            // including inactive ones. A rebuild also derives a new bench subset and invalidates
            // the screen cache, whose indices follow that subset.
            if (_pinCache == null || Time.unscaledTime >= _nextPinCacheRefresh)
            {
                MapPin[] fromMap = _map != null
                    ? _map.GetComponentsInChildren<MapPin>(true)
                    : new MapPin[0];
                _pinCache = fromMap != null && fromMap.Length > 0
                    ? fromMap
                    : Resources.FindObjectsOfTypeAll<MapPin>();
                _benchPinCache = BuildBenchPinCache(_pinCache);
                _benchPinScreenCache = null;
                _benchPinScreenCacheValid = false;
                _nextPinCacheRefresh = Time.unscaledTime + 10f;
            }
            // Never returns null, so callers can iterate without a check.
            return _pinCache ?? new MapPin[0];
        }

        /// <summary>
        /// Calls GetAllPins for its refresh side effect, then makes sure _benchPinScreenCache lines
        /// up index-for-index with _benchPinCache.
        /// </summary>
        private void EnsureBenchPinScreenCache()
        {
            GetAllPins();
            MapPin[] benchPins = _benchPinCache;
            if (benchPins == null || benchPins.Length == 0)
            {
                _benchPinScreenCache = null;
                _benchPinScreenCacheValid = false;
                return;
            }

            Vector3 mapPosition = _map.transform.position;
            Vector3 mapScale = _map.transform.lossyScale;
            // Projection is skipped while the map stays within 0.001 units of its recorded
            // position and 0.0001 of its recorded scale, so a still map costs no projections.
            if (_benchPinScreenCacheValid &&
                _benchPinScreenCache != null &&
                _benchPinScreenCache.Length == benchPins.Length &&
                Vector3.Distance(mapPosition, _benchPinScreenMapPosition) <= 0.001f &&
                Vector3.Distance(mapScale, _benchPinScreenMapScale) <= 0.0001f)
            {
                return;
            }

            // The array is reused when its length already matches, avoiding an allocation on each
            // reprojection.
            if (_benchPinScreenCache == null || _benchPinScreenCache.Length != benchPins.Length)
            {
                _benchPinScreenCache = new Vector3[benchPins.Length];
            }
            for (int i = 0; i < benchPins.Length; i++)
            {
                // Null pins get Vector3.zero, whose z of 0 makes FindBenchPin skip them.
                _benchPinScreenCache[i] = benchPins[i] != null ? GetPinScreenPoint(benchPins[i]) : Vector3.zero;
            }
            _benchPinScreenMapPosition = mapPosition;
            _benchPinScreenMapScale = mapScale;
            _benchPinScreenCacheValid = true;
        }

        /// <summary>
        /// Always returns an array, empty for null or empty input, with only non-null pins that
        /// pass IsBenchPin.
        /// </summary>
        private static MapPin[] BuildBenchPinCache(MapPin[] pins)
        {
            if (pins == null || pins.Length == 0) return new MapPin[0];
            List<MapPin> benchPins = new List<MapPin>();
            foreach (MapPin pin in pins)
            {
                if (pin != null && IsBenchPin(pin)) benchPins.Add(pin);
            }
            return benchPins.ToArray();
        }

        /// <summary>
        /// Returns the pin's screen point, or Vector3.zero when the pin is behind the camera.
        /// </summary>
        private Vector3 GetPinScreenPointNear(MapPin pin, Vector2 cursor)
        {
            Vector3 point = GetPinScreenPoint(pin);
            if (point.z <= 0f) return Vector3.zero;
            return point;
        }

        /// <summary>
        /// Recomputes only when the cursor moved more than 0.5 px or the map moved or scaled.
        /// Keeping the same pin refreshes just its screen point. A new pin resolves its table entry
        /// once and logs, so the lookup runs per hover change rather than per frame.
        /// </summary>
        private void UpdateHoverPin()
        {
            bool cursorMoved = !_hoverCursorInitialized ||
                               Vector2.Distance(_virtualCursor, _lastHoverCursor) > 0.5f;
            bool mapMoved = !_hoverMapInitialized ||
                            Vector3.Distance(_map.transform.position, _lastHoverMapPosition) > 0.01f ||
                            Vector3.Distance(_map.transform.lossyScale, _lastHoverMapScale) > 0.0001f;
            if (!cursorMoved && !mapMoved) return;
            // The throttle returns before the new cursor and map values are recorded, so a change
            // skipped here is still detected on a later frame.
            if (Time.unscaledTime < _nextHoverRefresh) return;
            _lastHoverCursor = _virtualCursor;
            _hoverCursorInitialized = true;
            _lastHoverMapPosition = _map.transform.position;
            _lastHoverMapScale = _map.transform.lossyScale;
            _hoverMapInitialized = true;
            _nextHoverRefresh = Time.unscaledTime + 0.15f;
            MapPin pin = FindBenchPin(_virtualCursor);
            if (pin == _hoverPin)
            {
                if (pin != null) _hoverPinScreen = GetPinScreenPoint(pin);
                return;
            }
            _hoverPin = pin;
            _hoverEntry = null;
            if (pin == null)
            {
                _hoverPinScreen = Vector2.zero;
                return;
            }
            _hoverPinScreen = GetPinScreenPointNear(pin, _virtualCursor);
            string scene = GetPinSceneName(pin);
            string detail;
            _hoverEntry = ResolveFixedEntry(pin, scene, out detail);
            BenchScanPlugin.Log.LogInfo("Map bench hover: pin=" + PinPath(pin) + ", scene=" + scene +
                ", target=" + (_hoverEntry != null ? _hoverEntry.DisplayName : "<none>") + ", detail=" + detail + ".");
        }

        /// <summary>
        /// Writes one diagnostic line with the pin count, camera and bridge names and the map's
        /// screen rect. Update clears the pending flag before calling, so if the map or camera is
        /// missing here, no retry happens until the map opens again.
        /// </summary>
        private void LogPinCatalogOnce()
        {
            if (_pinCatalogLogged || _map == null || _camera == null) return;
            _pinCatalogLogged = true;
            int count = _pinCache != null ? _pinCache.Length : 0;
            Rect mapRect = GetMapScreenRect();
            BenchScanPlugin.Log.LogInfo(string.Format(
                "Map pin catalog: {0} MapPin component(s), map={1}, ", count, _map.gameObject.name) +
                "source=" + (_sourceCamera != null ? _sourceCamera.name : "<null>") +
                ", target=" + (_targetCamera != null ? _targetCamera.name : "<null>") +
                ", mesh=" + (_mapMeshRenderer != null ? _mapMeshRenderer.name : "<null>") +
                ", bridge=" + (_mapRenderToMesh != null ? _mapRenderToMesh.name : "<null>") +
                ", " + string.Format("rect=({0:0.0},{1:0.0},{2:0.0},{3:0.0}).",
                    mapRect.x, mapRect.y, mapRect.width, mapRect.height));
        }

        /// <summary>
        /// Resolves the entry again at click time instead of reusing _hoverEntry. There are three
        /// outcomes: no match, not allowed, or a warp attempt, each with a coloured on-screen
        /// message. A false return or an exception from WarpService also becomes a message, so no
        /// failure escapes Update.
        /// </summary>
        private void TryWarpFromPin(MapPin pin)
        {
            string mapScene = GetPinSceneName(pin);
            string detail;
            BenchEntry entry = ResolveFixedEntry(pin, mapScene, out detail);
            if (entry == null)
            {
                string message = "此长椅图钉未匹配到固定长椅\n场景：" + mapScene + "\n" + detail;
                ShowMessage(message, new Color(1f, 0.75f, 0.25f));
                BenchScanPlugin.Log.LogWarning("Map bench click unresolved: pin=" + PinPath(pin) + ", scene=" + mapScene + ", " + detail);
                return;
            }
            // ResolveFixedEntry filtered candidates before ResolveForPlayer; this check applies to
            // the entry that came out of it.
            if (!FixedBenchTable.Instance.IsWarpAllowed(entry))
            {
                ShowMessage("该长椅不可传送：" + entry.DisplayName, new Color(1f, 0.4f, 0.3f));
                BenchScanPlugin.Log.LogWarning("Map bench click blocked by fixed table: " + entry);
                return;
            }
            ShowMessage("正在传送到：" + entry.DisplayName, new Color(0.85f, 1f, 0.85f));
            BenchScanPlugin.Log.LogInfo("Map bench click warp: pin=" + PinPath(pin) + ", scene=" + mapScene + ", target=" + entry.DisplayName + ", key=" + entry.Key + ".");
            try
            {
                if (!BenchScan.Warping.WarpService.WarpFromMap(entry))
                {
                    ShowMessage("传送启动失败：" + entry.DisplayName, new Color(1f, 0.45f, 0.35f));
                    BenchScanPlugin.Log.LogWarning("Map bench click warp returned false: " + entry);
                }
            }
            catch (System.Exception ex)
            {
                ShowMessage("传送异常：" + ex.Message, new Color(1f, 0.4f, 0.3f));
                BenchScanPlugin.Log.LogWarning("Map bench click warp failed: " + ex);
            }
        }

        /// <summary>
        /// Finds the scene name with three fallbacks. First is the nearest GameMapScene on the pin
        /// or its ancestors whose name is set and is not "Pin Layout".
        /// </summary>
        private string GetPinSceneName(MapPin pin)
        {
            // Preferred exact source: the GameMapScene the pin belongs to.
            foreach (GameMapScene mapScene in pin.GetComponentsInParent<GameMapScene>(true))
            {
                if (mapScene == null || string.IsNullOrEmpty(mapScene.Name) || mapScene.Name == "Pin Layout") continue;
                return mapScene.Name;
            }

            // Fallback for hierarchies without GameMapScene ancestors.
            Transform t;
            for (t = pin.transform.parent; t != null; t = t.parent)
            {
                // Example: for a hierarchy Map/Area_01/Pin Layout/Bench Pin, the result is
                // "Area_01".
                if (t.name == "Pin Layout" && t.parent != null && t.parent.name != "Pin Layout")
                {
                    return t.parent.name;
                }
            }
            t = pin.transform.parent;
            // The last fallback is the pin's direct parent name, or the pin's own name when it has
            // no parent.
            return t != null ? t.name : pin.gameObject.name;
        }

        /// <summary>
        /// Compares sceneName with Scene, TrueScene and FalseScene of every warp-allowed entry. An
        /// exact match puts the entry in the exact list, otherwise a prefix match puts it in the
        /// prefix list, never both. Zero candidates return null, one is passed to ResolveForPlayer,
        /// and several go to ChooseAmbiguousCandidate. detail is set on every path.
        /// </summary>
        private BenchEntry ResolveFixedEntry(MapPin pin, string sceneName, out string detail)
        {
            FixedBenchTable table = FixedBenchTable.Instance;
            List<BenchEntry> exactCandidates = new List<BenchEntry>();
            List<BenchEntry> prefixCandidates = new List<BenchEntry>();
            foreach (BenchEntry entry in table.Benches)
            {
                if (entry == null || !table.IsWarpAllowed(entry)) continue;
                bool exact = SceneMatchesExactly(sceneName, entry.Scene) ||
                             SceneMatchesExactly(sceneName, entry.TrueScene) ||
                             SceneMatchesExactly(sceneName, entry.FalseScene);
                // Example: the map scene "Town_02" prefix-matches the fixed scene "town", but not
                // "Town_0".
                bool prefixed = SceneMatches(sceneName, entry.Scene) || SceneMatches(sceneName, entry.TrueScene) || SceneMatches(sceneName, entry.FalseScene);
                if (exact)
                {
                    // The Contains checks keep an entry that appears more than once in the table
                    // from being counted twice.
                    if (!exactCandidates.Contains(entry)) exactCandidates.Add(entry);
                    continue;
                }
                if (prefixed && !prefixCandidates.Contains(entry)) prefixCandidates.Add(entry);
            }
            // Exact scene matches take precedence; prefix matches are only used
            // when no exact match exists.
            List<BenchEntry> candidates = exactCandidates.Count > 0 ? exactCandidates : prefixCandidates;
            // Also reports "prefix" when both lists are empty.
            string matchMode = exactCandidates.Count > 0 ? "exact" : "prefix";
            if (candidates.Count == 0)
            {
                detail = "固定长椅表中没有与该地图场景匹配的记录（mode=" + matchMode + "）。";
                return null;
            }
            if (candidates.Count == 1)
            {
                detail = candidates[0].Key + " (mode=" + matchMode + ")";
                return table.ResolveForPlayer(candidates[0]);
            }
            BenchEntry chosen = ChooseAmbiguousCandidate(pin, sceneName, candidates);
            if (chosen == null)
            {
                detail = "场景匹配到 " + candidates.Count + " 条记录（mode=" + matchMode + "），且无法仅凭图钉名称区分。";
                return null;
            }
            detail = chosen.Key + " (mode=" + matchMode + ")";
            return table.ResolveForPlayer(chosen);
        }

        /// <summary>
        /// Tries rules in order, and the first hit in candidate order wins, so list order breaks
        /// ties. First is the whole display name inside the pin name, then any display-name word of
        /// four or more letters inside it. Last is the "(1)" marker rule.
        /// </summary>
        private static BenchEntry ChooseAmbiguousCandidate(MapPin pin, string sceneName, List<BenchEntry> candidates)
        {
            string pinName = pin.gameObject.name;
            foreach (BenchEntry entry in candidates)
            {
                string display = entry.DisplayName ?? string.Empty;
                if (!string.IsNullOrEmpty(display) &&
                    pinName.IndexOf(display, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return entry;
                }
            }
            foreach (BenchEntry entry in candidates)
            {
                string[] tokens = (entry.DisplayName ?? string.Empty)
                    .Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (string token in tokens)
                {
                    if (token.Length < 4) continue; // skip tiny words (of, the, a)
                    if (pinName.IndexOf(token, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return entry;
                    }
                }
            }
            // The secondary candidate is wanted when the pin name contains "(1)" or the scene ends
            // in "_b". Example: scene "Room_b" picks the first candidate whose Marker contains
            // "(1)", while scene "Room" picks the first without it.
            bool preferSecondary = pinName.IndexOf("(1)", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   (sceneName.EndsWith("_b", System.StringComparison.OrdinalIgnoreCase) &&
                                    !sceneName.EndsWith("_bench", System.StringComparison.OrdinalIgnoreCase));
            if (preferSecondary)
            {
                foreach (BenchEntry entry in candidates)
                {
                    if (entry.Marker.IndexOf("(1)", System.StringComparison.OrdinalIgnoreCase) >= 0) return entry;
                }
            }
            else
            {
                foreach (BenchEntry entry in candidates)
                {
                    if (entry.Marker.IndexOf("(1)", System.StringComparison.OrdinalIgnoreCase) < 0) return entry;
                }
            }
            // Reached when no candidate fits the preferred side. The caller then reports the
            // ambiguity.
            return null;
        }

        /// <summary>
        /// Case-insensitive equality. A null or empty value on either side never matches.
        /// </summary>
        private static bool SceneMatchesExactly(string mapScene, string fixedScene)
        {
            if (string.IsNullOrEmpty(mapScene) || string.IsNullOrEmpty(fixedScene)) return false;
            return string.Equals(mapScene, fixedScene, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches on case-insensitive equality, or when the map scene starts with the fixed name
        /// followed by "_" or "-". Example: "Cave-3" matches "cave", while "Caverns" does not.
        /// </summary>
        private static bool SceneMatches(string mapScene, string fixedScene)
        {
            if (string.IsNullOrEmpty(mapScene) || string.IsNullOrEmpty(fixedScene)) return false;
            string left = mapScene.ToLowerInvariant();
            string right = fixedScene.ToLowerInvariant();
            return left == right || left.StartsWith(right + "_", System.StringComparison.Ordinal) ||
                   left.StartsWith(right + "-", System.StringComparison.Ordinal);
        }

        private static string PinPath(MapPin pin)
        {
            if (pin == null) return "<none>";
            var parts = new System.Collections.Generic.List<string>();
            for (Transform t = pin.transform; t != null; t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Replaces any current message and shows the new one for 5 s of unscaled time.
        /// </summary>
        private void ShowMessage(string message, Color color)
        {
            _message = message;
            _messageColor = color;
            _messageUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Captures the state only once per open, so re-entering cannot overwrite the values saved
        /// before the map changed them.
        /// </summary>
        private void SaveCursorState()
        {
            if (_cursorStateSaved) return;
            _savedCursorVisible = Cursor.visible;
            _savedCursorLock = Cursor.lockState;
            _cursorStateSaved = true;
        }

        /// <summary>
        /// While the pause menu screen is active, it leaves a visible, unlocked cursor in place of
        /// the saved state. Clearing the flag lets the next open save afresh.
        /// </summary>
        private void RestoreCursorState()
        {
            if (!_cursorStateSaved) return;
            UIManager ui = UIManager.instance;
            bool pauseOpen = ui != null && ui.pauseMenuScreen != null && ui.pauseMenuScreen.gameObject.activeInHierarchy;
            if (pauseOpen)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else
            {
                Cursor.visible = _savedCursorVisible;
                Cursor.lockState = _savedCursorLock;
            }
            _cursorStateSaved = false;
        }

        /// <summary>
        /// Draws a box at 78% of screen height, as wide as the smaller of 62% of the screen and 760
        /// px, and 4.2 font sizes tall. Example at 1080 px high: the font is 21, the width 760 and
        /// the height about 88.
        /// </summary>
        private void DrawMessage()
        {
            if (string.IsNullOrEmpty(_message) || Time.unscaledTime > _messageUntil) return;
            if (_messageStyle == null)
            {
                _messageStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.019f)),
                    wordWrap = true
                };
                _messageStyle.normal.textColor = Color.white;
            }
            // The colour is set on every call because each ShowMessage can change it.
            _messageStyle.normal.textColor = _messageColor;
            float width = Mathf.Min(Screen.width * 0.62f, 760f);
            float height = _messageStyle.fontSize * 4.2f;
            GUI.Box(new Rect((Screen.width - width) * 0.5f, Screen.height * 0.78f, width, height), _message, _messageStyle);
        }

        /// <summary>
        /// Draw order sets the layering: hover ring and label, then cursor, message and notice,
        /// with the hint drawn last and only during its first 5 s.
        /// </summary>
        private void OnGUI()
        {
            if (_map == null || !IsMapOpen) return;
            DrawHoverSelection();
            DrawVirtualCursor();
            DrawMessage();
            DrawBlankMapNotice();
            if (Time.unscaledTime > _hintUntil) return;
            if (_hintStyle == null)
            {
                _hintStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(14, Mathf.RoundToInt(Screen.height * 0.022f))
                };
                _hintStyle.normal.textColor = Color.white;
            }
            string hint = "地图界面：按住左键拖动，点击长椅图钉传送";
            // The hint is measured again when the screen height changes. The box adds 48 px of
            // width padding, capped at 92% of the screen width.
            if (_hintContentSize.x <= 0f || _hintMeasureHeight != Screen.height)
            {
                _hintContentSize = _hintStyle.CalcSize(new GUIContent(hint));
                _hintMeasureHeight = Screen.height;
            }
            float width = Mathf.Min(Screen.width * 0.92f, _hintContentSize.x + 48f);
            float height = Mathf.Max(_hintStyle.fontSize * 2.8f, _hintContentSize.y + 16f);
            GUI.Box(new Rect((Screen.width - width) * 0.5f, Screen.height * 0.08f, width, height), hint, _hintStyle);
        }

        /// <summary>
        /// A faint label at 42% alpha, 3.5% down from the top, drawn every GUI pass while the map
        /// is open and sized to its measured text plus padding.
        /// </summary>
        private void DrawBlankMapNotice()
        {
            if (_noticeStyle == null)
            {
                _noticeStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(12, Mathf.RoundToInt(Screen.height * 0.014f))
                };
                _noticeStyle.normal.textColor = new Color(1f, 1f, 1f, 0.42f);
            }
            if (_noticeContentSize.x <= 0f || _noticeMeasureHeight != Screen.height)
            {
                _noticeContentSize = _noticeStyle.CalcSize(new GUIContent("若地图显示黑屏，按一下空格即可恢复"));
                _noticeMeasureHeight = Screen.height;
            }
            float width = _noticeContentSize.x + 24f;
            float height = _noticeContentSize.y + 6f;
            GUI.Label(new Rect((Screen.width - width) * 0.5f, Screen.height * 0.035f, width, height),
                "若地图显示黑屏，按一下空格即可恢复", _noticeStyle);
        }

        /// <summary>
        /// Skips pins more than 100 px off screen. The stored point has a bottom-left origin while
        /// GUI rectangles start at the top-left, hence Screen.height minus y.
        /// </summary>
        private void DrawHoverSelection()
        {
            if (_hoverPin == null || _selectionTexture == null) return;
            if (_hoverPinScreen.x < -100f || _hoverPinScreen.x > Screen.width + 100f ||
                _hoverPinScreen.y < -100f || _hoverPinScreen.y > Screen.height + 100f) return;
            // At 1080 px high, 0.045 × 1080 rounds to 49, so the 56 px minimum applies.
            float size = Mathf.Max(56f, Mathf.RoundToInt(Screen.height * 0.045f));
            Rect ring = new Rect(_hoverPinScreen.x - size * 0.5f,
                Screen.height - _hoverPinScreen.y - size * 0.5f, size, size);
            // Ring alpha swings between 0.4 and 0.9. GUI.color is reset to white afterwards so
            // later draws are not tinted.
            float pulse = 0.65f + 0.25f * Mathf.Sin(Time.unscaledTime * 4f);
            GUI.color = new Color(1f, 1f, 1f, pulse);
            GUI.DrawTexture(ring, _selectionTexture, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;

            if (_hoverStyle == null)
            {
                _hoverStyle = new GUIStyle(GUI.skin.box)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.Max(13, Mathf.RoundToInt(Screen.height * 0.017f)),
                    wordWrap = true
                };
                _hoverStyle.normal.textColor = new Color(1f, 0.86f, 0.40f);
            }
            string label = _hoverEntry != null ? "已选中：" + _hoverEntry.DisplayName + "\n点击传送" : "此图钉未匹配到固定长椅";
            float width = Mathf.Min(Screen.width * 0.35f, 360f);
            float height = _hoverStyle.fontSize * 2.8f;
            // The label sits just below the ring, clamped to stay 8 px inside the screen edges.
            GUI.Box(new Rect(Mathf.Clamp(_hoverPinScreen.x - width * 0.5f, 8f, Screen.width - width - 8f),
                Screen.height - _hoverPinScreen.y + size * 0.55f, width, height), label, _hoverStyle);
        }

        /// <summary>
        /// Centres the texture on the virtual cursor, flipping y from screen space into GUI space.
        /// At 1080 px high, 0.018 × 1080 rounds to 19, so the size is 24.
        /// </summary>
        private void DrawVirtualCursor()
        {
            if (_cursorTexture == null) return;
            float size = Mathf.Max(24f, Mathf.RoundToInt(Screen.height * 0.018f));
            float guiX = _virtualCursor.x - size * 0.5f;
            float guiY = Screen.height - _virtualCursor.y - size * 0.5f;
            GUI.DrawTexture(new Rect(guiX, guiY, size, size), _cursorTexture, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Paints a 32×32 reticle by each pixel's distance from the centre at 15.5. It has a dark
        /// ring at 10–13 px, a white ring at 8–10, an orange dot within 2.4 and four white ticks
        /// 14–16 px out along the axes, with everything else transparent. Point filtering keeps the
        /// edges crisp.
        /// </summary>
        private void BuildCursorTexture()
        {
            const int size = 32;
            _cursorTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { name = "BenchScanMapCursor", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    byte alpha = 0;
                    Color32 color = new Color32(255, 255, 255, 255);
                    if (distance >= 10f && distance <= 13f) { color = new Color32(15, 15, 15, 255); alpha = 230; }
                    else if (distance >= 8f && distance < 10f) { color = new Color32(255, 255, 255, 255); alpha = 255; }
                    else if (distance <= 2.4f) { color = new Color32(255, 145, 40, 255); alpha = 255; }
                    else if ((Mathf.Abs(dx) <= 1f && Mathf.Abs(dy) >= 14f && Mathf.Abs(dy) <= 16f) ||
                             (Mathf.Abs(dy) <= 1f && Mathf.Abs(dx) >= 14f && Mathf.Abs(dx) <= 16f)) { color = new Color32(255, 255, 255, 255); alpha = 210; }
                    pixels[y * size + x] = new Color32(color.r, color.g, color.b, alpha);
                }
            }
            _cursorTexture.SetPixels32(pixels);
            // The second argument makes the texture no longer readable, dropping its CPU copy
            // after upload.
            _cursorTexture.Apply(false, true);
        }

        /// <summary>
        /// Paints a 64×64 amber ring, solid from 25 to 30 px with a faint fill from 18 to 25 and
        /// transparent elsewhere. Bilinear filtering smooths it when stretched.
        /// </summary>
        private void BuildSelectionTexture()
        {
            const int size = 64;
            _selectionTexture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                { name = "BenchScanMapPinSelection", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            Color32[] pixels = new Color32[size * size];
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    byte alpha = 0;
                    if (distance >= 25f && distance <= 30f) alpha = 235;
                    else if (distance >= 18f && distance < 25f) alpha = 70;
                    pixels[y * size + x] = new Color32(255, 190, 55, alpha);
                }
            }
            _selectionTexture.SetPixels32(pixels);
            _selectionTexture.Apply(false, true);
        }

        /// <summary>
        /// Fallback order for direct projection: target camera, then source, then map camera, then
        /// the HUD camera.
        /// </summary>
        private Camera ProjectionCamera
        {
            get
            {
                if (_targetCamera != null) return _targetCamera;
                if (_sourceCamera != null) return _sourceCamera;
                if (_mapCamera != null) return _mapCamera;
                return _camera;
            }
        }

        /// <summary>
        /// Finds the CameraRenderToMesh whose private meshRenderer sits on an object named with
        /// "Game Map Quad". It searches under the map's parent, or through the map's ancestors when
        /// there is no parent, and reads the private camera fields by reflection. All references
        /// are cleared first, so a failed lookup leaves nothing stale.
        /// </summary>
        private void ResolveMapCamera()
        {
            _sourceCamera = null;
            _targetCamera = null;
            _mapMeshRenderer = null;
            _mapRenderToMesh = null;
            _mapCamera = null;
            try
            {
                System.Type renderType = typeof(CameraRenderToMesh);
                FieldInfo sourceField = renderType.GetField("sourceCamera", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo targetField = renderType.GetField("targetCamera", BindingFlags.Instance | BindingFlags.NonPublic);
                FieldInfo meshRendererField = renderType.GetField("meshRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
                Transform searchRoot = _map.transform.parent;
                foreach (CameraRenderToMesh renderer in searchRoot != null
                    ? searchRoot.GetComponentsInChildren<CameraRenderToMesh>(true)
                    : _map.GetComponentsInParent<CameraRenderToMesh>(true))
                {
                    if (renderer == null) continue;
                    MeshRenderer candidateMesh = null;
                    if (meshRendererField != null)
                    {
                        candidateMesh = meshRendererField.GetValue(renderer) as MeshRenderer;
                    }
                    if (candidateMesh == null || candidateMesh.gameObject.name.IndexOf("Game Map Quad", System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        continue;
                    }
                    _mapRenderToMesh = renderer;
                    _mapMeshRenderer = candidateMesh;
                    if (sourceField != null)
                    {
                        _sourceCamera = sourceField.GetValue(renderer) as Camera;
                    }
                    // The first matching renderer wins. A missing field leaves its camera null.
                    if (targetField == null) break;
                    _targetCamera = targetField.GetValue(renderer) as Camera;
                    break;
                }
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log.LogWarning("Could not resolve map render bridge: " + ex.Message);
            }

            try
            {
                if (_mapManager != null)
                {
                    FieldInfo cameraField = typeof(InventoryMapManager).GetField("mapCamera",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (cameraField != null) _mapCamera = cameraField.GetValue(_mapManager) as Camera;
                }
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log.LogWarning("Could not resolve map camera: " + ex.Message);
            }
            // Falls back to the HUD camera when the manager has no readable map camera.
            if (_mapCamera == null) _mapCamera = _camera;
        }

        private Rect GetMapScreenRect()
        {
            // Hot path: called for every pin projection (many per frame).
            // The rect is computed once per frame and reused for the rest of it.
            if (_cachedMapRectFrame == Time.frameCount && _cachedMapRect.width >= 1f)
            {
                return _cachedMapRect;
            }
            _cachedMapRect = ComputeMapScreenRect();
            _cachedMapRectFrame = Time.frameCount;
            return _cachedMapRect;
        }

        /// <summary>
        /// Projects the quad's bounds corners, at the centre depth, through the source camera. It
        /// falls back to the full screen when there is no renderer or camera, either corner is
        /// behind the camera, or the result is under 1 px. Sorting with Min and Max keeps the rect
        /// valid even if the projection flips an axis.
        /// </summary>
        private Rect ComputeMapScreenRect()
        {
            if (_mapMeshRenderer == null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            Camera projector = _sourceCamera != null ? _sourceCamera : _camera;
            if (projector == null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            Bounds bounds = _mapMeshRenderer.bounds;
            Vector3 center = bounds.center;
            Vector3 min = projector.WorldToScreenPoint(new Vector3(bounds.min.x, bounds.min.y, center.z));
            Vector3 max = projector.WorldToScreenPoint(new Vector3(bounds.max.x, bounds.max.y, center.z));
            if (min.z <= 0f || max.z <= 0f)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            Rect rect = Rect.MinMaxRect(
                Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
            if (rect.width < 1f || rect.height < 1f)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
            return rect;
        }

        /// <summary>
        /// Maps a pin in two stages: world position to target-camera render pixels, then scaled
        /// into the quad's on-screen rect. Example: with a 1024×512 render, a pin at (512,128) and
        /// the rect (200,100,800,400), the result is (600,200). Without the bridge, or for a pin
        /// behind the target camera, it projects directly through ProjectionCamera.
        /// </summary>
        private Vector3 GetPinScreenPoint(MapPin pin)
        {
            if (pin == null) return Vector3.zero;
            if (_targetCamera != null && _mapMeshRenderer != null)
            {
                Vector3 renderPoint = _targetCamera.WorldToScreenPoint(pin.transform.position);
                if (renderPoint.z > 0f)
                {
                    // The render size comes from the target texture when there is one, else from
                    // the camera's pixel size. Max(1, …) below avoids division by zero.
                    int renderWidth = _targetCamera.targetTexture != null ? _targetCamera.targetTexture.width : _targetCamera.pixelWidth;
                    int renderHeight = _targetCamera.targetTexture != null ? _targetCamera.targetTexture.height : _targetCamera.pixelHeight;
                    Rect mapRect = GetMapScreenRect();
                    // Scale the render-space point into the on-screen rect of the map quad.
                    float x = mapRect.x + renderPoint.x / Mathf.Max(1f, renderWidth) * mapRect.width;
                    float y = mapRect.y + renderPoint.y / Mathf.Max(1f, renderHeight) * mapRect.height;
                    return new Vector3(x, y, renderPoint.z);
                }
            }
            Camera projectionCamera = ProjectionCamera;
            if (projectionCamera == null) return Vector3.zero;
            return projectionCamera.WorldToScreenPoint(pin.transform.position);
        }

        /// <summary>
        /// Clears the pane, then picks the first active InventoryMapManager if none is known. It
        /// reads the manager's private pane field, falling back to an InventoryPane on the
        /// manager's own object.
        /// </summary>
        private void ResolveMapPane()
        {
            _mapPane = null;
            if (_mapManager == null)
            {
                try
                {
                    foreach (InventoryMapManager manager in Resources.FindObjectsOfTypeAll<InventoryMapManager>())
                    {
                        if (manager == null || !manager.gameObject.activeInHierarchy) continue;
                        _mapManager = manager;
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    BenchScanPlugin.Log.LogWarning("Could not find map manager: " + ex.Message);
                }
            }
            // Without a manager the pane stays null, and Update retries every 0.5 s.
            if (_mapManager == null) return;
            try
            {
                FieldInfo field = typeof(InventoryMapManager).GetField("pane",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null) _mapPane = field.GetValue(_mapManager) as InventoryPane;
                if (_mapPane == null)
                {
                    _mapPane = _mapManager.GetComponent<InventoryPane>();
                }
            }
            catch (System.Exception ex)
            {
                BenchScanPlugin.Log.LogWarning("Could not resolve map pane: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the HUD camera from GameCameras and falls back to Camera.main.
        /// </summary>
        private void ResolveCamera()
        {
            GameCameras cameras = GameCameras.SilentInstance;
            _camera = cameras != null ? cameras.hudCamera : null;
            if (_camera == null) _camera = Camera.main;
        }

        /// <summary>
        /// Reverses GetPinScreenPoint's mapping: screen point to render pixel through the quad
        /// rect, to world through the target camera at depth 10, then into the map parent's local
        /// space. Example: with the rect (200,100,800,400) and a 1024×512 render, the screen point
        /// (600,200) becomes render pixel (512,128).
        /// </summary>
        private Vector3 ScreenToMapLocal(Vector2 screen)
        {
            if (_targetCamera != null && _mapMeshRenderer != null)
            {
                Rect mapRect = GetMapScreenRect();
                int renderWidth = _targetCamera.targetTexture != null ? _targetCamera.targetTexture.width : _targetCamera.pixelWidth;
                int renderHeight = _targetCamera.targetTexture != null ? _targetCamera.targetTexture.height : _targetCamera.pixelHeight;
                float renderX = mapRect.width > 0f ? (screen.x - mapRect.x) / mapRect.width * renderWidth : screen.x;
                float renderY = mapRect.height > 0f ? (screen.y - mapRect.y) / mapRect.height * renderHeight : screen.y;
                Vector3 world = _targetCamera.ScreenToWorldPoint(new Vector3(renderX, renderY, 10f));
                Transform parent = _map.transform.parent;
                return parent != null ? parent.InverseTransformPoint(world) : _map.transform.InverseTransformPoint(world);
            }
            // Without the render bridge, the screen point is unprojected directly through
            // ProjectionCamera at the same depth.
            Vector3 worldLegacy = ProjectionCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 10f));
            Transform parentLegacy = _map.transform.parent;
            return parentLegacy != null ? parentLegacy.InverseTransformPoint(worldLegacy) : _map.transform.InverseTransformPoint(worldLegacy);
        }
    }
}
