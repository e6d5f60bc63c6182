using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BenchScan.Data;
using BenchScan.Placement;
using BenchScan.Warping;
using GlobalEnums;
using UnityEngine;
using UnityEngine.UI;
using Cursor = UnityEngine.Cursor;
using CursorLockMode = UnityEngine.CursorLockMode;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

namespace BenchScan.UI
{
    /// <summary>
    /// MonoBehaviour that builds and owns the drawer canvas as a child of its own GameObject. Awake
    /// must finish BuildUi before the drawer can be shown. Several public entry points return early
    /// while _panel is null, which is the state left when the build fails before the panel exists.
    /// </summary>
    public class BenchListScreen : MonoBehaviour
    {
        /// <summary>
        /// Root of everything the player sees in the drawer. SetVisible and SetConsoleOpen toggle
        /// it active, ApplyPanelPlacement re-anchors its RectTransform for each mode, and
        /// ApplyLayout resizes it.
        /// </summary>
        private GameObject _panel;
        /// <summary>
        /// The one ScrollRect, on the viewport. ApplyLayout points its content at the list, grid or
        /// columns container and turns vertical scrolling off for columns, which use pages instead.
        /// </summary>
        private ScrollRect _scroll;
        private Scrollbar _scrollbar;
        private RectTransform _content;
        /// <summary>
        /// The viewport and scrollbar rects are kept so their insets can be rewritten for each
        /// mode: ApplyMinimalMode sets their top edge and ApplyFooterLayout sets their bottom edge.
        /// </summary>
        private RectTransform _viewportRect;
        private RectTransform _scrollbarRect;
        private RectTransform _footerLineRect;
        /// <summary>
        /// Maps the footer keys registered in BuildUi (place, tempwarp, toggle, preview, console,
        /// close) to the RectTransform of each button's root object, so the footer layouts can move
        /// buttons by key. A key that was never registered is ignored by the setters.
        /// </summary>
        private readonly Dictionary<string, RectTransform> _footerButtonRects = new Dictionary<string, RectTransform>();
        /// <summary>
        /// Screen width the flat footer was last laid out for. The value -1 makes Update redo that
        /// layout on the next visible frame, and ApplyMinimalMode sets it to -1 for exactly that
        /// purpose.
        /// </summary>
        private int _footerLayoutScreenWidth = -1;
        /// <summary>
        /// Shows the listed, total and area counts that Refresh writes. Hidden in the flat style,
        /// where the title and count are not shown.
        /// </summary>
        private Text _countText;
        /// <summary>
        /// Status line under the list. Refresh overwrites it on every rebuild, so a message must be
        /// written after any Refresh call to survive, which is the order PlaceOrRecall uses.
        /// </summary>
        private Text _statusText;
        private Text _toggleLabel;
        private Text _placeLabel;
        private Text _tempWarpLabel;
        private Text _previewLabel;
        private Text _consoleLabel;
        private Text _titleText;
        private Text _subtitleText;
        private Text _hintText;
        private Text _closeLabel;
        private Text _minimalLabel;
        private Text _minimalStyleLabel;
        private Text _lightsLabel;
        private Text _languageLabel;
        private Text _layoutListLabel;
        private Text _layoutGridLabel;
        private Text _layoutColumnsLabel;
        /// <summary>
        /// Grid container. Whether its GridLayoutGroup is enabled is also the test ActiveContent
        /// and Refresh use to decide whether the grid is the active layout.
        /// </summary>
        private RectTransform _gridContent;
        private GridLayoutGroup _gridLayout;
        /// <summary>
        /// Columns container with no layout group: RefreshColumns sets its size and places every
        /// child by hand through SetTopLeft.
        /// </summary>
        private RectTransform _columnsContent;
        private Text _pagePrevLabel;
        private Text _pageNextLabel;
        private Text _pageText;
        /// <summary>
        /// Decorative frame around the flat page controls. Only PositionFlatPageControls shows it,
        /// and ApplyFooterLayout hides it outside the flat style.
        /// </summary>
        private RectTransform _flatPageFrame;
        /// <summary>
        /// Page actually shown after clamping in RefreshColumns. The requested page is stored in
        /// BenchScanSettings.ColumnsPage for the full drawer, or in _minimalColumnPage for flat.
        /// </summary>
        private int _columnPage;
        /// <summary>
        /// Flat-style page, kept in memory only and reset to 0 whenever minimal mode is entered, so
        /// the full drawer's saved page is never touched by flat paging.
        /// </summary>
        private int _minimalColumnPage;
        /// <summary>
        /// Page count from the last RefreshColumns. It starts at 1 and the empty-list path resets
        /// it to 1, and readers also wrap it in Mathf.Max(1, ...), so page clamps never run against
        /// a zero range.
        /// </summary>
        private int _columnPageCount = 1;
        /// <summary>
        /// Forced on in minimal mode whatever the saved PreviewEnabled setting says; outside
        /// minimal mode it follows that setting.
        /// </summary>
        private bool _previewEnabled = true;
        private GameObject _previewPanel;
        private RawImage _previewImage;
        private Text _previewTitle;
        private Text _previewMeta;
        private Text _previewHint;
        /// <summary>
        /// Either "flat" or "sidebar". MinimalFlat compares it to "flat" ignoring case, so any
        /// other value behaves as the sidebar.
        /// </summary>
        private string _minimalStyle = "flat";
        /// <summary>
        /// Mirror of BenchScanSettings.MinimalUI, flipped by ToggleMinimalUI. Almost every layout
        /// decision branches on it through the properties below.
        /// </summary>
        private bool _minimalMode;
        /// <summary>
        /// Entry whose preview is on screen. HidePreview clears it, and TogglePreview uses it to
        /// show the preview again when preview is switched back on.
        /// </summary>
        private BenchEntry _hoveredEntry;
        /// <summary>
        /// Generated placeholder textures keyed by BenchEntry.Key. ApplyTheme clears it every time
        /// it runs.
        /// </summary>
        private readonly Dictionary<string, Texture2D> _placeholderCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Regular drawer font. CreateText reads this field or _flatFont from the owning screen
        /// when it creates a label, and ApplyFlatFont swaps existing labels when the mode changes.
        /// </summary>
        private Font _font;
        private Font _flatFont;
        /// <summary>
        /// Sprite over Unity's shared white texture. Every flat rectangle and line in the drawer is
        /// this sprite tinted by its Image colour.
        /// </summary>
        private Sprite _whiteSprite;
        /// <summary>
        /// Ornament variants loaded from embedded resources. CurrentOrnamentSprite picks one by the
        /// lights setting and falls back among them when a resource is missing.
        /// </summary>
        private Sprite _ornamentSprite;
        private Sprite _ornamentSilkSprite;
        private Sprite _ornamentHollowSprite;
        /// <summary>
        /// Null when no ornament sprite loaded at build time, in which case UpdateOrnament and
        /// ApplyTheme skip the ornament.
        /// </summary>
        private Image _ornamentImage;
        /// <summary>
        /// True from an open until the next close. It stays true while the console hides the panel
        /// object, so Update's pause checks keep running.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// True between an open and the next close, so a close without a prior open neither
        /// restores a stale cursor state nor saves scroll positions.
        /// </summary>
        private bool _hasOpened;
        /// <summary>
        /// Mirror of BenchScanSettings.ShowAll, passed to BuildVisible on every Refresh.
        /// </summary>
        private bool _showAll;
        /// <summary>
        /// Snapshot of the native pause UI: its owning transform, each CanvasRenderer and that
        /// renderer's alpha at capture time. Index i of both lists refers to the same renderer, so
        /// the exact alphas can be written back.
        /// </summary>
        private Transform _nativePauseContainer;
        private List<CanvasRenderer> _nativePauseRenderers;
        private List<float> _nativePauseAlphas;
        /// <summary>
        /// Canvas root and its scaler. ApplyCanvasScale switches the scaler between
        /// reference-resolution scaling and constant pixel size for the flat style.
        /// </summary>
        private GameObject _canvasRoot;
        private CanvasScaler _canvasScaler;
        /// <summary>
        /// Dark, almost opaque panel colour. UpdatePanelSurface keeps its RGB in every mode and
        /// varies only the alpha for the minimal styles.
        /// </summary>
        private static readonly Color PanelBaseColor = new Color(0.042f, 0.036f, 0.030f, 0.985f);
        /// <summary>
        /// Full-drawer theme swatch parts, recoloured by UpdateThemeSwatch. The outline and the
        /// base image both take the theme's border colour.
        /// </summary>
        private GameObject _themeSwatch;
        private Image _themeSwatchTop;
        private Image _themeSwatchBottom;
        private Outline _themeSwatchOutline;
        /// <summary>
        /// Minimal-mode theme swatch parts. These are a second, smaller swatch that
        /// ApplyMinimalMode shows instead of the full one.
        /// </summary>
        private GameObject _minimalThemeSwatch;
        private Image _minimalThemeSwatchTop;
        private Image _minimalThemeSwatchBottom;
        private Outline _minimalThemeSwatchOutline;
        /// <summary>
        /// Cursor lock mode and visibility captured when the drawer opens, written back on a player
        /// close. Closes made for the game skip the restore.
        /// </summary>
        private CursorLockMode _previousLockMode;
        private bool _previousCursorVisible;
        /// <summary>
        /// True while the console has taken over the screen. _panelBeforeConsole records whether
        /// the panel was active when console mode began.
        /// </summary>
        private bool _consoleMode;
        private bool _panelBeforeConsole;
        /// <summary>
        /// While true, Update neither auto-closes the drawer nor keeps the native pause menu faded.
        /// </summary>
        private bool _captureHold;
        /// <summary>
        /// True while the native pause menu's renderers are held at zero alpha. ApplyLayout sets it
        /// for the full drawer's grid and columns layouts, and a close clears it before restoring
        /// the menu.
        /// </summary>
        private bool _nativePauseHidden;
        /// <summary>
        /// Panel widths per layout, in canvas units at the 1920×1080 reference outside the flat
        /// style. ApplyLayout picks one, and PositionPreview uses the chosen width to place the
        /// preview beside the panel.
        /// </summary>
        private const float ListPanelWidth = 560f;
        private const float GridPanelWidth = 1100f;
        private const float ColumnsPanelWidth = 1500f;
        private const float MinimalPanelWidth = 440f;
        /// <summary>
        /// Lerp weight ReadableTextColor uses on dark themes.
        /// </summary>
        private const float TextReadabilityLift = 0.22f;
        /// <summary>
        /// Columns shown per page in the columns layout.
        /// </summary>
        private const int ColumnsPerPage = 10;
        /// <summary>
        /// IsVisible reports _visible, which stays true while the console hides the panel object.
        /// </summary>
        public bool IsVisible => _visible;
        public bool IsReady => _panel != null;
        /// <summary>
        /// Exposes the drawer font and canvas transform. UiRoot is null until BuildUi has created
        /// the canvas.
        /// </summary>
        public Font UiFont => _font;
        public Transform UiRoot => _canvasRoot != null ? _canvasRoot.transform : null;
        /// <summary>
        /// Raised at the end of every SetVisible call with the new value. That includes closes
        /// caused by the game unpausing and repeated calls with an unchanged value.
        /// </summary>
        public event Action<bool> VisibilityChanged;

        /// <summary>Opened by the pause-menu button.
        /// The native pause menu stays paused behind the drawer; the game's
        /// cursor is released here and restored when the drawer closes.</summary>
        public void OpenFromPauseMenu()
        {
            // Nothing was built if Awake failed, so there is nothing to show.
            if (_panel == null)
            {
                return;
            }

            // Records that the drawer should stay open before showing it. ClosePanel clears the
            // same flag.
            BenchScanSettings.SetKeepDrawerOpen(true);
            SetVisible(true);
        }

        /// <summary>Shows the drawer without touching its remembered flag. Used when the
        /// player toggles the setting itself, so the drawer shows up where it is needed.</summary>
        public void OpenPersistent()
        {
            // Skipping when already visible matters: a second SetVisible(true) would overwrite the
            // saved cursor state with the drawer's own unlocked cursor, and the real state could
            // not be restored on close.
            if (_panel == null || _visible)
            {
                return;
            }

            SetVisible(true);
        }

        /// <summary>
        /// Hides the panel while the console is open and shows it again on close only if it was
        /// active before and the drawer is still open. Repeated open calls keep the first remembered state, because
        /// _panelBeforeConsole is written only on the transition into console mode.
        /// </summary>
        public void SetConsoleOpen(bool open)
        {
            if (_panel == null)
            {
                return;
            }

            if (open)
            {
                if (!_consoleMode)
                {
                    // Captured once per console session; a second open call while already in
                    // console mode does not overwrite it with the now-hidden state.
                    _panelBeforeConsole = _panel.activeSelf;
                    _consoleMode = true;
                }

                // Only the panel object is deactivated; _visible is unchanged, so Update still
                // closes the drawer if the game unpauses meanwhile.
                _panel.SetActive(false);
            }
            else if (_consoleMode)
            {
                // A close call made outside console mode falls through and does nothing.
                _consoleMode = false;
                if (_panelBeforeConsole && _visible)
                {
                    _panel.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Player-initiated close: clears the keep-open flag and restores the saved cursor, unlike
        /// CloseForGame, which leaves the cursor to the game.
        /// </summary>
        public void ClosePanel()
        {
            BenchScanSettings.SetKeepDrawerOpen(false);
            SetVisible(false);
        }

        /// <summary>
        /// Container that currently receives entries: the grid when its layout is enabled,
        /// otherwise the columns container when active, otherwise the list. Refresh uses it to
        /// place the empty-state message.
        /// </summary>
        private RectTransform ActiveContent =>
            _gridLayout != null && _gridLayout.enabled
            ? _gridContent
            : _columnsContent != null && _columnsContent.gameObject.activeSelf
            ? _columnsContent
            : _content;

        /// <summary>
        /// True only for minimal mode in the flat style; MinimalSidebar is every other minimal
        /// case.
        /// </summary>
        private bool MinimalFlat => _minimalMode && string.Equals(_minimalStyle, "flat", StringComparison.OrdinalIgnoreCase);

        private bool MinimalSidebar => _minimalMode && !MinimalFlat;

        /// <summary>
        /// Layout name used by logs and by the layout selector: the saved layout in the full
        /// drawer, "columns" for minimal flat and "list" for the minimal sidebar.
        /// </summary>
        private string UiLayout => !_minimalMode ? BenchScanSettings.Layout : MinimalFlat ? "columns" : "list";

        /// <summary>
        /// The grid is never used in minimal mode.
        /// </summary>
        private bool UiGrid => !_minimalMode && BenchScanSettings.IsGrid;

        /// <summary>
        /// Minimal flat always renders as columns; the minimal sidebar never does.
        /// </summary>
        private bool UiColumns => !_minimalMode ? BenchScanSettings.IsColumns : MinimalFlat;

        /// <summary>
        /// Reads the saved minimal settings before BuildUi, because the build steps branch on
        /// MinimalFlat and MinimalSidebar. Any exception is logged and disables the component, so
        /// Update stops running.
        /// </summary>
        private void Awake()
        {
            try
            {
                _minimalMode = BenchScanSettings.MinimalUI;
                // A missing or empty saved style is treated as flat.
                _minimalStyle = string.IsNullOrEmpty(BenchScanSettings.MinimalStyle) ? "flat" : BenchScanSettings.MinimalStyle;
                _font = CreateFont();
                // With no flat OS font, the flat style uses the regular drawer font.
                _flatFont = CreateFlatFont() ?? _font;
                _whiteSprite = CreateWhiteSprite();
                _ornamentSprite = LoadEmbeddedSprite("BenchScan.UI.Assets.ornament.png");
                // If a variant fails to load, the plain ornament stands in. All three can end up
                // null, in which case BuildUi creates no ornament object.
                _ornamentSilkSprite = LoadEmbeddedSprite("BenchScan.UI.Assets.ornament-game-original.png") ?? _ornamentSprite;
                _ornamentHollowSprite = LoadEmbeddedSprite("BenchScan.UI.Assets.ornament-hollow.png") ?? _ornamentSprite;
                BuildUi();
                // Start hidden. _hasOpened is still false, so this close neither touches the
                // cursor nor saves scroll state, but it does raise VisibilityChanged(false).
                SetVisible(false);
            }
            catch (Exception ex)
            {
                // Logged with the full exception text; the disabled component stays in place.
                BenchScanPlugin.Log?.LogError($"UI init failed: {ex}");
                enabled = false;
            }
        }

        /// <summary>
        /// Per-frame upkeep while the drawer is visible; every branch is gated on _visible.
        /// </summary>
        private void Update()
        {
            // The drawer only lives on top of the pause menu. Once the game is no longer paused it
            // closes without restoring the cursor, so the game's own cursor handling stays in
            // effect.
            if (_visible && !_captureHold && !IsPauseMenuOpen())
            {
                CloseForGame();
                return;
            }

            // The game may raise the native menu's alphas again while it stays paused, so the fade
            // is re-applied every frame. The snapshot taken on the first fade is kept, so the
            // stored originals are not replaced by zeros.
            if (_visible && !_captureHold && _nativePauseHidden)
            {
                // Keep the native menu's own renderers suppressed while it stays paused.
                SetNativePauseContentVisible(false);
            }

            // The flat footer is placed in screen pixels. It is redone when the screen width
            // changes, and once after ApplyMinimalMode resets the cached width to -1.
            if (_visible && MinimalFlat && Screen.width != _footerLayoutScreenWidth)
            {
                _footerLayoutScreenWidth = Screen.width;
                ApplyFooterLayout(true);
                PositionPreview();
            }
        }

        /// <summary>
        /// Returns false when no UIManager exists, so Update closes the drawer in scenes without
        /// one. Otherwise the PAUSED state counts as open, and in other states a paused GameManager
        /// also counts, except while the options screen is showing.
        /// </summary>
        private static bool IsPauseMenuOpen()
        {
            var manager = FindObjectOfType<UIManager>();
            if (manager == null)
            {
                return false;
            }

            // The direct case: the game's UI reports it is paused.
            if (manager.uiState == UIState.PAUSED)
            {
                return true;
            }

            // Fallback for frames while the game transitions between native UI states.
            var game = FindObjectOfType<GameManager>();
            // With the options screen up this returns false, so the drawer closes.
            return game != null && game.IsGamePaused() && manager.uiState != UIState.OPTIONS;
        }

        /// <summary>
        /// Builds a dynamic OS font at size 16 from the full family list; when that call yields
        /// null, it falls back to Unity's built-in LegacyRuntime font.
        /// </summary>
        private static Font CreateFont()
        {
            // Game fonts have no CJK glyphs; the OS fonts do.
            var font = Font.CreateDynamicFontFromOSFont(L.FullFontFamilies, 16);
            if (font != null)
            {
                BenchScanPlugin.Log?.LogInfo($"UI font selected: {font.name} ({BenchScanSettings.Language}).");
                return font;
            }

            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Returns null rather than a built-in fallback so that callers can fall back to the
        /// regular drawer font instead.
        /// </summary>
        private static Font CreateFlatFont()
        {
            var font = Font.CreateDynamicFontFromOSFont(L.FlatFontFamilies, 18);
            if (font != null)
            {
                BenchScanPlugin.Log?.LogInfo($"Flat UI font selected: {font.name} ({BenchScanSettings.Language}).");
                return font;
            }

            return null;
        }

        /// <summary>
        /// Called after a language switch so the font families are read again. ApplyFlatFont then
        /// reassigns the font on every existing Text, and labels created later read the new fields
        /// through CreateText.
        /// </summary>
        private void RebuildFonts()
        {
            _font = CreateFont();
            _flatFont = CreateFlatFont() ?? _font;
            ApplyFlatFont();
        }

        /// <summary>
        /// Full-texture sprite over Unity's white texture with a centred pivot. Images tint it with
        /// their colour to draw plain rectangles and lines.
        /// </summary>
        private static Sprite CreateWhiteSprite()
        {
            var texture = Texture2D.whiteTexture;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Reads an image from the assembly's manifest resources and wraps it in a sprite at 100
        /// pixels per unit. A missing resource, an undecodable image or any exception is logged as
        /// a warning and returns null, so the callers' ?? fallbacks take over.
        /// </summary>
        private static Sprite LoadEmbeddedSprite(string resourceName)
        {
            try
            {
                using (var stream = typeof(BenchListScreen).Assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        BenchScanPlugin.Log?.LogWarning($"UI ornament resource missing: {resourceName}");
                        return null;
                    }

                    // The buffer is sized from the stream length, and the whole resource is read
                    // into it in one call.
                    var data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The 2×2 size is only a starting size; LoadImage replaces it with the decoded
                    // image's dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                    // markNonReadable false keeps the pixels readable on the CPU after upload.
                    if (!texture.LoadImage(data, markNonReadable: false))
                    {
                        BenchScanPlugin.Log?.LogWarning("UI ornament image failed to decode.");
                        return null;
                    }

                    // Clamp wrap and bilinear filtering, set above, carry over to the sprite's
                    // texture.
                    return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogWarning($"UI ornament load failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Builds an 8×256 vertical gradient running from a warm brown on the first row to
        /// near-black on the last, with faint per-row noise. Every pixel in a row has the same
        /// colour.
        /// </summary>
        private static Texture2D CreatePaperTexture()
        {
            var texture = new Texture2D(8, 256, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            for (var y = 0; y < texture.height; y++)
            {
                // Dividing by height − 1 (255) gives depth 0 on the first row and exactly 1 on the
                // last, so both end colours are reached.
                var depth = y / (float)(texture.height - 1);
                var top = new Color(0.100f, 0.082f, 0.060f, 1f);
                var bottom = new Color(0.008f, 0.010f, 0.012f, 1f);
                // The 0.76 exponent bends the ramp toward the dark end. At depth 0.5 the blend
                // factor is about 0.59, so the middle row is already nearly 60% of the way to the
                // bottom colour.
                var color = Color.Lerp(top, bottom, Mathf.Pow(depth, 0.76f));
                // Perlin noise sampled along y only, scaled to ±0.006, so the grain varies between
                // rows and is clamped into 0–1 below.
                var grain = (Mathf.PerlinNoise(0.31f, y * 0.18f) - 0.5f) * 0.012f;
                color.r = Mathf.Clamp01(color.r + grain);
                color.g = Mathf.Clamp01(color.g + grain);
                color.b = Mathf.Clamp01(color.b + grain);

                for (var x = 0; x < texture.width; x++)
                {
                    texture.SetPixel(x, y, color);
                }
            }

            // Uploads the pixels without mipmaps and keeps them CPU-readable.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }

        /// <summary>
        /// Creates the whole widget tree in one pass: overlay canvas, panel and its decorations,
        /// the scroll viewport with its three alternative content containers, scrollbar, footer and
        /// header buttons, theme swatches and preview. Positions written here are the full-drawer
        /// defaults. The Apply calls at the end move things for the saved layout and minimal style,
        /// so they need every control to exist first.
        /// </summary>
        private void BuildUi()
        {
            _showAll = BenchScanSettings.ShowAll;
            // Minimal mode always shows previews, whatever the saved setting.
            _previewEnabled = _minimalMode || BenchScanSettings.PreviewEnabled;
            if (_minimalMode)
            {
                _minimalColumnPage = 0;
            }

            // The canvas is parented under this component's GameObject, so it shares that object's
            // lifetime.
            var canvas = new GameObject("BenchScanCanvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas.transform.SetParent(transform, false);
            _canvasRoot = canvas;
            var c = canvas.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // The highest sorting order a canvas accepts, so the drawer draws above other overlay
            // canvases with lower orders.
            c.sortingOrder = short.MaxValue;
            _canvasScaler = canvas.GetComponent<CanvasScaler>();
            // 1920×1080 reference with an even width/height blend. ApplyCanvasScale switches to
            // constant pixel size for minimal flat and back to these values otherwise.
            _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _canvasScaler.referenceResolution = new Vector2(1920f, 1080f);
            _canvasScaler.matchWidthOrHeight = 0.5f;

            _panel = NewRect("Panel", canvas.transform);
            var panelRect = _panel.GetComponent<RectTransform>();
            // Anchored to the right edge and stretched vertically: sizeDelta gives 560 wide with
            // 40 units off the top and bottom (−80 total), pulled 16 units in from the right.
            panelRect.anchorMin = new Vector2(1, 0);
            panelRect.anchorMax = new Vector2(1, 1);
            panelRect.pivot = new Vector2(1, 0.5f);
            panelRect.sizeDelta = new Vector2(ListPanelWidth, -80);
            panelRect.anchoredPosition = new Vector2(-16, 0);
            var panelImage = _panel.AddComponent<Image>();
            panelImage.sprite = _whiteSprite;
            panelImage.color = PanelBaseColor;

            // Paper gradient overlay covering the whole panel; ApplyTheme swaps its texture and
            // opacity when the theme changes.
            var shade = NewRect("PaperShade", _panel.transform);
            var shadeRect = shade.GetComponent<RectTransform>();
            shadeRect.anchorMin = Vector2.zero;
            shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = Vector2.zero;
            shadeRect.offsetMax = Vector2.zero;
            var shadeImage = shade.AddComponent<RawImage>();
            shadeImage.texture = BenchTheme.GetPaperTexture();
            // A uvRect with height −1 starting at v = 1 draws the texture flipped vertically.
            shadeImage.uvRect = new Rect(0f, 1f, 1f, -1f);
            shadeImage.color = new Color(1f, 1f, 1f, BenchTheme.Current.PaperOpacity);
            shadeImage.raycastTarget = false;

            // Thin top and left edge lines in a faint gold; ApplyMinimalMode hides them, looking
            // them up by these object names.
            var top = NewRect("TopEdge", _panel.transform);
            var topRect = top.GetComponent<RectTransform>();
            topRect.anchorMin = new Vector2(0, 1);
            topRect.anchorMax = new Vector2(1, 1);
            topRect.offsetMin = new Vector2(0, -2);
            topRect.offsetMax = Vector2.zero;
            var topImage = top.AddComponent<Image>();
            topImage.sprite = _whiteSprite;
            topImage.color = new Color(0.78f, 0.66f, 0.44f, 0.24f);

            var left = NewRect("LeftEdge", _panel.transform);
            var leftRect = left.GetComponent<RectTransform>();
            leftRect.anchorMin = new Vector2(0, 0);
            leftRect.anchorMax = new Vector2(0, 1);
            leftRect.offsetMin = new Vector2(0, 0);
            leftRect.offsetMax = new Vector2(1, 0);
            var leftImage = left.AddComponent<Image>();
            leftImage.sprite = _whiteSprite;
            leftImage.color = new Color(0.78f, 0.66f, 0.44f, 0.30f);

            // The sprite is chosen by the lights setting. No ornament object is made when it is
            // null, so _ornamentImage stays null and later updates skip it.
            var ornamentSprite = CurrentOrnamentSprite;
            if (ornamentSprite != null)
            {
                var ornament = NewRect("Ornament", _panel.transform);
                var ornamentRect = ornament.GetComponent<RectTransform>();
                ornamentRect.anchorMin = new Vector2(0.5f, 1);
                ornamentRect.anchorMax = new Vector2(0.5f, 1);
                ornamentRect.pivot = new Vector2(0.5f, 1);
                ornamentRect.sizeDelta = new Vector2(330, 70);
                ornamentRect.anchoredPosition = new Vector2(0, -2);
                var ornamentImage = ornament.AddComponent<Image>();
                _ornamentImage = ornamentImage;
                ornamentImage.sprite = ornamentSprite;
                ornamentImage.preserveAspect = true;
                ornamentImage.color = BenchTheme.Current.Ornament;
                ornamentImage.raycastTarget = false;
            }

            // The title runs from 24 units in to 290 short of the right edge, leaving room for the
            // top-right buttons. Best fit shrinks long titles down to size 15.
            _titleText = CreateText(_panel.transform, "Title", L.Title, 27, new Color(0.94f, 0.90f, 0.79f), TextAnchor.MiddleLeft, new Vector2(0, 1), new Vector2(1, 1), new Vector2(24, -104), new Vector2(-290, -72));
            _titleText.fontStyle = FontStyle.Normal;
            _titleText.resizeTextForBestFit = true;
            _titleText.resizeTextMinSize = 15;
            _titleText.resizeTextMaxSize = 27;
            _subtitleText = CreateText(_panel.transform, "Subtitle", L.Subtitle, 10, new Color(0.72f, 0.65f, 0.51f), TextAnchor.MiddleLeft, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -124), new Vector2(-290, -104));
            // The count line ends 230 short of the right edge, and the hint is right-aligned from
            // x 210, so the two share a row at −144…−126.
            _countText = CreateText(_panel.transform, "Count", string.Empty, 11, new Color(0.82f, 0.77f, 0.64f), TextAnchor.MiddleLeft, new Vector2(0, 1), new Vector2(1, 1), new Vector2(26, -144), new Vector2(-230, -126));
            _hintText = CreateText(_panel.transform, "Hint", L.Hint, 10, new Color(0.69f, 0.63f, 0.52f), TextAnchor.MiddleRight, new Vector2(0, 1), new Vector2(1, 1), new Vector2(210, -144), new Vector2(-26, -126));

            // Two-unit rule under the header, just above the viewport's top inset of 154.
            var header = NewRect("HeaderLine", _panel.transform);
            var headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0, 1);
            headerRect.anchorMax = new Vector2(1, 1);
            headerRect.offsetMin = new Vector2(20, -149);
            headerRect.offsetMax = new Vector2(-20, -147);
            var headerImage = header.AddComponent<Image>();
            headerImage.sprite = _whiteSprite;
            headerImage.color = new Color(0.78f, 0.66f, 0.44f, 0.30f);

            var viewport = NewRect("Viewport", _panel.transform);
            var viewportRect = viewport.GetComponent<RectTransform>();
            _viewportRect = viewportRect;
            // Anchored on both edges, so the list never runs under the footer.
            viewportRect.anchorMin = new Vector2(0, 0);
            viewportRect.anchorMax = new Vector2(1, 1);
            // The viewport sits 78 units up from the bottom for the footer and 154 down from the
            // top for the header; ApplyMinimalMode and ApplyFooterLayout rewrite these insets for
            // each mode.
            viewportRect.offsetMin = new Vector2(20, 78);
            viewportRect.offsetMax = new Vector2(-26, -154);
            // A near-transparent image gives the Mask a graphic to clip with and the viewport a
            // raycast target for scrolling. showMaskGraphic false keeps it from drawing.
            var viewportImage = viewport.AddComponent<Image>();
            viewportImage.sprite = _whiteSprite;
            viewportImage.color = new Color(1f, 1f, 1f, 0.003f);
            var mask = viewport.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            _scroll = viewport.AddComponent<ScrollRect>();
            _scroll.viewport = viewportRect;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            // Clamped movement stops the content at its ends instead of bouncing.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 32;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            _scroll.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            var content = NewRect("Content", viewport.transform);
            _content = content.GetComponent<RectTransform>();
            _content.anchorMin = new Vector2(0, 1);
            _content.anchorMax = new Vector2(1, 1);
            _content.pivot = new Vector2(0.5f, 1);
            _content.anchoredPosition = Vector2.zero;
            _content.sizeDelta = Vector2.zero;
            // Vertical stack for list rows and area headers. With the fitter below, the content's
            // height follows its children's preferred heights, so the ScrollRect knows how far it
            // can scroll.
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 5;
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // Only the vertical size is fitted; the width comes from the stretched anchors.
            var fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var grid = NewRect("GridContent", viewport.transform);
            _gridContent = grid.GetComponent<RectTransform>();
            _gridContent.anchorMin = new Vector2(0, 1);
            _gridContent.anchorMax = new Vector2(1, 1);
            _gridContent.pivot = new Vector2(0.5f, 1);
            _gridContent.anchoredPosition = Vector2.zero;
            _gridContent.sizeDelta = Vector2.zero;
            _gridLayout = grid.AddComponent<GridLayoutGroup>();
            // Seven fixed columns of 144×50 cells: 7×144 + 6×6 spacing + 8 padding = 1052, just
            // inside the grid panel's viewport of 1100 − 20 − 26 = 1054.
            _gridLayout.cellSize = new Vector2(144, 50);
            _gridLayout.spacing = new Vector2(6, 6);
            _gridLayout.padding = new RectOffset(4, 4, 4, 4);
            _gridLayout.startCorner = GridLayoutGroup.Corner.UpperLeft;
            _gridLayout.startAxis = GridLayoutGroup.Axis.Horizontal;
            _gridLayout.childAlignment = TextAnchor.UpperLeft;
            _gridLayout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            _gridLayout.constraintCount = 7;
            var gridFitter = grid.AddComponent<ContentSizeFitter>();
            gridFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Starts inactive; ApplyLayout activates it only when the grid layout is chosen.
            grid.SetActive(false);

            // Anchored and pivoted at the top-left so that RefreshColumns can size it and place
            // children from that corner.
            var columns = NewRect("ColumnsContent", viewport.transform);
            _columnsContent = columns.GetComponent<RectTransform>();
            _columnsContent.anchorMin = new Vector2(0, 1);
            _columnsContent.anchorMax = new Vector2(0, 1);
            _columnsContent.pivot = new Vector2(0, 1);
            _columnsContent.anchoredPosition = Vector2.zero;
            _columnsContent.sizeDelta = Vector2.zero;
            columns.SetActive(false);
            // The list is the initial scroll content; ApplyLayout reassigns it right away for the
            // saved layout.
            _scroll.content = _content;

            var scrollbar = NewRect("Scrollbar", _panel.transform);
            var scrollbarRect = scrollbar.GetComponent<RectTransform>();
            _scrollbarRect = scrollbarRect;
            // Both edges, so its bottom flexes with the footer exactly like the viewport.
            scrollbarRect.anchorMin = new Vector2(1, 0);
            scrollbarRect.anchorMax = new Vector2(1, 1);
            scrollbarRect.pivot = new Vector2(1, 0.5f);
            // The scrollbar is an 8-unit strip 10 units in from the panel's right edge, with the
            // same vertical insets as the viewport.
            scrollbarRect.offsetMin = new Vector2(-18, 78);
            scrollbarRect.offsetMax = new Vector2(-10, -154);
            var scrollbarImage = scrollbar.AddComponent<Image>();
            scrollbarImage.sprite = _whiteSprite;
            scrollbarImage.color = new Color(1f, 1f, 1f, 0.012f);
            _scrollbar = scrollbar.AddComponent<Scrollbar>();
            // BottomToTop makes value 1 mean the top of the content, matching
            // verticalNormalizedPosition.
            _scrollbar.direction = Scrollbar.Direction.BottomToTop;
            _scrollbar.targetGraphic = scrollbarImage;
            var handle = NewRect("Handle", scrollbar.transform);
            var handleRect = handle.GetComponent<RectTransform>();
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;
            var handleImage = handle.AddComponent<Image>();
            handleImage.sprite = _whiteSprite;
            handleImage.color = new Color(0.66f, 0.57f, 0.4f, 0.42f);
            _scrollbar.handleRect = handleRect;
            _scroll.verticalScrollbar = _scrollbar;

            // Two-unit rule above the footer buttons; the footer layouts move or hide it for each
            // mode.
            var footerLine = NewRect("FooterLine", _panel.transform);
            var footerLineRect = footerLine.GetComponent<RectTransform>();
            _footerLineRect = footerLineRect;
            footerLineRect.anchorMin = new Vector2(0, 0);
            footerLineRect.anchorMax = new Vector2(1, 0);
            footerLineRect.offsetMin = new Vector2(20, 72);
            footerLineRect.offsetMax = new Vector2(-20, 74);
            var footerLineImage = footerLine.AddComponent<Image>();
            footerLineImage.sprite = _whiteSprite;
            footerLineImage.color = new Color(0.78f, 0.66f, 0.44f, 0.24f);

            // The initial label strings are overwritten by ApplyLanguageTexts before the drawer is
            // first shown. The GameObject names ('Button_' plus this text) keep the initial
            // strings.
            _placeLabel = CreateButton(_panel.transform, "放置长椅", new Vector2(0, 0), new Vector2(0, 0), new Vector2(26, 14), new Vector2(134, 58), () => PlaceOrRecall(), false);
            _tempWarpLabel = CreateButton(_panel.transform, "传送临时椅", new Vector2(0, 0), new Vector2(0, 0), new Vector2(140, 14), new Vector2(256, 58), () => WarpToPlacedBench(), false);
            _toggleLabel = CreateButton(_panel.transform, "显示全部", new Vector2(0, 0), new Vector2(0, 0), new Vector2(262, 14), new Vector2(368, 58), () => ToggleShowAll(), false);
            _previewLabel = CreateButton(_panel.transform, "预览开", new Vector2(0, 0), new Vector2(0, 0), new Vector2(374, 14), new Vector2(444, 58), () => TogglePreview(), false);
            _consoleLabel = CreateButton(_panel.transform, "控制台", new Vector2(0, 0), new Vector2(0, 0), new Vector2(450, 14), new Vector2(528, 58), () => ToggleConsole(), false);
            // Close is anchored to the bottom-right corner and uses the primary, brighter colour.
            _closeLabel = CreateButton(_panel.transform, "收起", new Vector2(1, 0), new Vector2(1, 0), new Vector2(-82, 14), new Vector2(-26, 58), () => ClosePanel(), true);
            // Header buttons are anchored to the top-right corner, so their offsets are measured
            // left and down from that corner.
            _languageLabel = CreateButton(_panel.transform, "语言", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-64, -104), new Vector2(-24, -72), () => ToggleLanguage(), false);
            _minimalLabel = CreateButton(_panel.transform, "极简", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-128, -68), new Vector2(-72, -42), () => ToggleMinimalUI(), false);
            _minimalStyleLabel = CreateButton(_panel.transform, "侧栏", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-128, -48), new Vector2(-72, -18), () => ToggleMinimalStyle(), false);
            _lightsLabel = CreateButton(_panel.transform, "开灯", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-202, -68), new Vector2(-136, -42), () => ToggleLights(), false);
            // CreateButton returns the label, which sits on a child object, so the button's
            // components are found on the label's parent; the same lookup is used for every button
            // below.
            var lightsButton = _lightsLabel.transform.parent.GetComponent<BenchTextButton>();
            if (lightsButton != null)
            {
                // The lights button is kept in its selected look from the start.
                lightsButton.SetSelected(true);
            }

            // Three-segment layout selector. Each click calls SelectLayout, which ignores the
            // layout already in use.
            _layoutListLabel = CreateButton(_panel.transform, "列表", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-250, -104), new Vector2(-202, -72), () => SelectLayout("list"), false);
            _layoutGridLabel = CreateButton(_panel.transform, "平铺", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-194, -104), new Vector2(-146, -72), () => SelectLayout("grid"), false);
            _layoutColumnsLabel = CreateButton(_panel.transform, "分栏", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-138, -104), new Vector2(-70, -72), () => SelectLayout("columns"), false);
            // The page frame is created before the page buttons, so as an earlier sibling it draws
            // beneath them.
            BuildFlatPageFrame();
            // Page controls for the columns layout, placed left of the layout selector in the
            // header row; ApplyMinimalMode and the flat footer move them for other modes.
            _pagePrevLabel = CreateButton(_panel.transform, "上页", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-400, -104), new Vector2(-360, -72), () => ColumnsPagePrevious(), false);
            _pageText = CreateText(_panel.transform, "Page", "1 / 1", 10, new Color(0.72f, 0.66f, 0.54f), TextAnchor.MiddleCenter, new Vector2(1, 1), new Vector2(1, 1), new Vector2(-354, -104), new Vector2(-312, -72));
            _pageNextLabel = CreateButton(_panel.transform, "下页", new Vector2(1, 1), new Vector2(1, 1), new Vector2(-306, -104), new Vector2(-266, -72), () => ColumnsPageNext(), false);

            // The swatches are built before the footer registration and before ApplyTheme, which
            // colours their halves.
            BuildThemeSwatch();
            BuildMinimalThemeSwatch();
            // Only these six buttons take part in the keyed footer layout; header buttons are
            // positioned directly through their labels.
            RegisterFooterButton("place", _placeLabel);
            RegisterFooterButton("tempwarp", _tempWarpLabel);
            RegisterFooterButton("toggle", _toggleLabel);
            RegisterFooterButton("preview", _previewLabel);
            RegisterFooterButton("console", _consoleLabel);
            RegisterFooterButton("close", _closeLabel);

            // Status strip between the footer buttons and the footer rule. It wraps, so long
            // messages take more than one line inside its 13-unit height.
            _statusText = CreateText(_panel.transform, "Status", string.Empty, 10, new Color(0.69f, 0.63f, 0.53f), TextAnchor.MiddleCenter, new Vector2(0, 0), new Vector2(1, 0), new Vector2(26, 58), new Vector2(-26, 71));
            _statusText.horizontalOverflow = HorizontalWrapMode.Wrap;

            // Order matters: texts first, so labels carry their final strings and sizes; then the
            // layout; then the minimal overrides, which move things the layout placed.
            ApplyLanguageTexts();
            ApplyLayout();
            ApplyMinimalMode();
            // The preview is built only after the panel exists, because PositionPreview reads the
            // panel width. ApplyTheme runs last to recolour everything created above.
            BuildPreview(canvas.transform);
            PositionPreview();
            ApplyTheme();
            canvas.SetActive(true);
        }

        // A tiny swatch showing both theme colours; clicking it cycles the drawer's theme.
        private void BuildThemeSwatch()
        {
            // Placed in the header row 34 units in from the right edge, beside the minimal button.
            var go = NewRect("ThemeSwatch", _panel.transform);
            _themeSwatch = go;
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.offsetMin = new Vector2(-66, -68);
            rect.offsetMax = new Vector2(-34, -42);
            var image = go.AddComponent<Image>();
            image.sprite = _whiteSprite;
            // The border colour also fills the swatch's base image, showing through the insets
            // around and between the two halves.
            image.color = BenchTheme.Current.SwatchBorder;
            image.raycastTarget = true;
            _themeSwatchOutline = go.AddComponent<Outline>();
            _themeSwatchOutline.effectColor = BenchTheme.Current.SwatchBorder;
            _themeSwatchOutline.effectDistance = new Vector2(1f, -1f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(CycleTheme);

            var top = NewRect("ThemeSwatchTop", go.transform);
            var topRect = top.GetComponent<RectTransform>();
            // Each half is inset 3 units from the sides and outer edge, and 1 unit from the middle
            // line, leaving a 2-unit strip of border colour between them.
            topRect.anchorMin = new Vector2(0, 0.5f);
            topRect.anchorMax = Vector2.one;
            topRect.offsetMin = new Vector2(3, 1);
            topRect.offsetMax = new Vector2(-3, -3);
            _themeSwatchTop = top.AddComponent<Image>();
            _themeSwatchTop.sprite = _whiteSprite;
            _themeSwatchTop.raycastTarget = false;

            var bottom = NewRect("ThemeSwatchBottom", go.transform);
            var bottomRect = bottom.GetComponent<RectTransform>();
            bottomRect.anchorMin = Vector2.zero;
            bottomRect.anchorMax = new Vector2(1, 0.5f);
            bottomRect.offsetMin = new Vector2(3, 3);
            bottomRect.offsetMax = new Vector2(-3, -1);
            _themeSwatchBottom = bottom.AddComponent<Image>();
            _themeSwatchBottom.sprite = _whiteSprite;
            _themeSwatchBottom.raycastTarget = false;
            UpdateThemeSwatch();
        }

        /// <summary>
        /// Flips minimal mode, saves it, then reruns the same sequence as the end of BuildUi
        /// (texts, layout, minimal overrides) and finishes with Refresh to rebuild the entries at
        /// the new sizes.
        /// </summary>
        private void ToggleMinimalUI()
        {
            _minimalMode = !_minimalMode;
            BenchScanSettings.MinimalUI = _minimalMode;
            BenchScanSettings.Save();
            _previewEnabled = _minimalMode || BenchScanSettings.PreviewEnabled;
            if (_minimalMode)
            {
                // Entering minimal mode always starts flat paging on the first page.
                _minimalColumnPage = 0;
            }

            // Texts come before ApplyLayout so that the page-control sizes are current when the
            // layout positions them.
            ApplyLanguageTexts();
            ApplyLayout();
            ApplyMinimalMode();
            Refresh();
            BenchScanPlugin.Log?.LogInfo("Minimal UI: " + (_minimalMode ? "on" : "off") + ".");
        }

        /// <summary>
        /// Switches only the minimal drawer between flat and sidebar. It does nothing outside
        /// minimal mode, where the style button is hidden.
        /// </summary>
        private void ToggleMinimalStyle()
        {
            if (!_minimalMode)
            {
                return;
            }

            // Only the minimal drawer changes. The full drawer keeps its saved list/grid/collection choice.
            _minimalStyle = MinimalFlat ? "sidebar" : "flat";
            BenchScanSettings.MinimalStyle = _minimalStyle;
            BenchScanSettings.Save();
            ApplyLanguageTexts();
            ApplyLayout();
            ApplyMinimalMode();
            Refresh();
            BenchScanPlugin.Log?.LogInfo("Minimal UI style: " + _minimalStyle + ".");
        }

        /// <summary>
        /// Shows or hides decorations and controls for the current mode, then moves the title,
        /// count, viewport top and scrollbar top to fit that mode's header. Every caller runs it
        /// after ApplyLayout, and it overrides some of what ApplyLayout placed.
        /// </summary>
        private void ApplyMinimalMode()
        {
            if (_panel == null)
            {
                return;
            }

            // Decorations are found by the object names given in BuildUi, so renaming them there
            // breaks these lookups.
            SetPanelChildActive("PaperShade", !_minimalMode);
            SetPanelChildActive("TopEdge", !_minimalMode);
            SetPanelChildActive("LeftEdge", !_minimalMode);
            SetPanelChildActive("Ornament", !_minimalMode);
            SetPanelChildActive("HeaderLine", !_minimalMode);
            // FooterLine is the rule above the status text. The full drawer and the sidebar keep it;
            // flat hides it.
            SetPanelChildActive("FooterLine", !_minimalMode || MinimalSidebar);
            // Title and count show in the full drawer and the sidebar, but not in flat.
            var controlsVisible = !_minimalMode || MinimalSidebar;

            // Exactly one of the two theme swatches is active: the full one outside minimal mode,
            // the minimal one inside.
            if (_themeSwatch != null)
            {
                _themeSwatch.SetActive(!_minimalMode);
            }

            if (_minimalThemeSwatch != null)
            {
                _minimalThemeSwatch.SetActive(_minimalMode);
            }

            if (_titleText != null)
            {
                _titleText.gameObject.SetActive(controlsVisible);
            }

            if (_countText != null)
            {
                _countText.gameObject.SetActive(controlsVisible);
            }

            if (_subtitleText != null)
            {
                _subtitleText.gameObject.SetActive(!_minimalMode);
            }

            if (_hintText != null)
            {
                _hintText.gameObject.SetActive(!_minimalMode);
            }

            // The status line is hidden in both minimal styles.
            if (_statusText != null)
            {
                _statusText.gameObject.SetActive(!_minimalMode);
            }

            if (_languageLabel != null)
            {
                _languageLabel.transform.parent.gameObject.SetActive(!_minimalMode);
            }

            if (_layoutListLabel != null)
            {
                _layoutListLabel.transform.parent.gameObject.SetActive(!_minimalMode);
            }

            if (_layoutGridLabel != null)
            {
                _layoutGridLabel.transform.parent.gameObject.SetActive(!_minimalMode);
            }

            if (_layoutColumnsLabel != null)
            {
                _layoutColumnsLabel.transform.parent.gameObject.SetActive(!_minimalMode);
            }

            if (_minimalStyleLabel != null)
            {
                _minimalStyleLabel.transform.parent.gameObject.SetActive(_minimalMode);
            }

            // In the full drawer the lights button goes back to the header; in minimal mode
            // PositionMinimalFooterButtons moves it into the footer instead.
            if (_lightsLabel != null && !_minimalMode)
            {
                var parentRect = _lightsLabel.transform.parent.GetComponent<RectTransform>();
                if (parentRect != null)
                {
                    parentRect.anchorMin = new Vector2(1, 1);
                    parentRect.anchorMax = new Vector2(1, 1);
                    parentRect.offsetMin = new Vector2(-166, -36);
                    parentRect.offsetMax = new Vector2(-72, -12);
                }
            }

            // The show-all toggle shows in every mode; the preview and console buttons show only
            // in the full drawer.
            SetFooterActive("toggle", !_minimalMode || MinimalFlat || MinimalSidebar);
            SetFooterActive("preview", !_minimalMode);
            SetFooterActive("console", !_minimalMode);

            // Page controls show only in the flat style here; in the full drawer ApplyLayout has
            // already set their visibility for the columns layout.
            if (_minimalMode)
            {
                SetPageControlsVisible(MinimalFlat);
            }
            else
            {
                // Puts the page controls and the minimal button back at their header positions,
                // undoing moves made by the flat or sidebar footer.
                PositionFullPageControls();
                if (_minimalLabel != null)
                {
                    var parentRect = _minimalLabel.transform.parent.GetComponent<RectTransform>();
                    parentRect.anchorMin = new Vector2(1, 1);
                    parentRect.anchorMax = new Vector2(1, 1);
                    parentRect.offsetMin = new Vector2(-128, -68);
                    parentRect.offsetMax = new Vector2(-72, -42);
                }
            }

            // The sidebar uses a compact header: a 22-point title in the top strip and the count
            // just beneath it.
            if (_titleText != null && MinimalSidebar)
            {
                var rect = _titleText.GetComponent<RectTransform>();
                rect.offsetMin = new Vector2(20, -50);
                rect.offsetMax = new Vector2(-78, -18);
                _titleText.fontSize = 22;
            }
            else if (_titleText != null)
            {
                var rect = _titleText.GetComponent<RectTransform>();
                rect.offsetMin = new Vector2(24, -104);
                rect.offsetMax = new Vector2(-290, -72);
                _titleText.fontSize = 27;
            }

            if (_countText != null && MinimalSidebar)
            {
                var rect = _countText.GetComponent<RectTransform>();
                rect.offsetMin = new Vector2(22, -68);
                rect.offsetMax = new Vector2(-90, -50);
                _countText.fontSize = 10;
            }
            else if (_countText != null)
            {
                var rect = _countText.GetComponent<RectTransform>();
                rect.offsetMin = new Vector2(26, -144);
                rect.offsetMax = new Vector2(-230, -126);
                _countText.fontSize = 11;
            }

            // Keep the list flexed to the final header height above.
            if (_viewportRect != null)
            {
                // Top inset for each mode: 4 for flat, 72 below the sidebar header, 154 below the
                // full header.
                _viewportRect.offsetMax = new Vector2(-26, MinimalFlat ? -4 : (MinimalSidebar ? -72 : -154));
            }

            if (_scrollbarRect != null)
            {
                _scrollbarRect.offsetMax = new Vector2(-10, MinimalFlat ? -4 : (MinimalSidebar ? -72 : -154));
            }

            // Scale comes first, so that the placement, font and preview steps that follow see the
            // canvas at its final size.
            ApplyCanvasScale();
            ApplyPanelPlacement();
            UpdatePanelSurface();
            ApplyFlatFont();
            PositionPreview();
            // The overlay may still be hidden; Update applies the footer layout
            // once the drawer is visible and Screen.width is known.
            _footerLayoutScreenWidth = -1;
        }

        /// <summary>
        /// Switches the canvas between constant pixel size for the flat style and 1920×1080
        /// reference scaling for every other mode.
        /// </summary>
        private void ApplyCanvasScale()
        {
            if (_canvasScaler == null)
            {
                return;
            }

            if (MinimalFlat)
            {
                // Flat uses constant pixel size, so one canvas unit is one screen pixel.
                _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                _canvasScaler.scaleFactor = 1f;
            }
            else
            {
                // The reference settings match the ones BuildUi first set.
                _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                _canvasScaler.referenceResolution = new Vector2(1920f, 1080f);
                _canvasScaler.matchWidthOrHeight = 0.5f;
            }
            // Forces a layout pass now, so rect sizes read straight afterwards (the viewport width
            // in RefreshColumns, the canvas width in ApplyFooterLayout) reflect the new scale.
            Canvas.ForceUpdateCanvases();
        }

        /// <summary>
        /// Puts every Text under the canvas, inactive ones included, on the flat font in the flat
        /// style and on the regular font otherwise; texts already on that font are left as they
        /// are.
        /// </summary>
        private void ApplyFlatFont()
        {
            if (_canvasRoot == null)
            {
                return;
            }

            // A null target leaves every label unchanged.
            var target = MinimalFlat ? _flatFont : _font;
            if (target == null)
            {
                return;
            }

            // Passing true includes inactive objects, so hidden controls are also ready when they
            // reappear.
            var texts = _canvasRoot.GetComponentsInChildren<Text>(true);
            for (var i = 0; i < texts.Length; i++)
            {
                if (texts[i].font != target)
                {
                    texts[i].font = target;
                }
            }
        }

        /// <summary>
        /// Anchors the panel for the mode. Flat fills the canvas minus 24 units at the sides, 70 at
        /// the bottom and 14 at the top. The sidebar hangs from the left edge at 440 wide. The full
        /// drawer hangs from the right edge.
        /// </summary>
        private void ApplyPanelPlacement()
        {
            var rect = _panel == null ? null : _panel.GetComponent<RectTransform>();
            if (rect == null)
            {
                return;
            }

            // Flat returns early because its size comes from stretched anchors and offsets, not
            // from sizeDelta.
            if (MinimalFlat)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = new Vector2(24, 70);
                rect.offsetMax = new Vector2(-24, -14);
                return;
            }

            // 440 wide with 32 units off the top and bottom (−64), placed 24 units in from the
            // left edge.
            if (MinimalSidebar)
            {
                rect.anchorMin = new Vector2(0, 0);
                rect.anchorMax = new Vector2(0, 1);
                rect.pivot = new Vector2(0, 0.5f);
                rect.sizeDelta = new Vector2(MinimalPanelWidth, -64);
                rect.anchoredPosition = new Vector2(24, 0);
            }
            else
            {
                // The full drawer keeps the width ApplyLayout set and only restores the right-edge
                // anchoring.
                rect.anchorMin = new Vector2(1, 0);
                rect.anchorMax = new Vector2(1, 1);
                rect.pivot = new Vector2(1, 0.5f);
                rect.anchoredPosition = new Vector2(-16, 0);
            }
        }

        /// <summary>
        /// Picks the panel background for the mode: fully transparent in flat, and 93% opaque on
        /// light themes or 58% on dark ones in the sidebar. The full drawer uses PanelBaseColor as
        /// it is.
        /// </summary>
        private void UpdatePanelSurface()
        {
            var image = _panel == null ? null : _panel.GetComponent<Image>();
            if (image == null)
            {
                return;
            }

            Color color;
            // Flat keeps the RGB but zeroes the alpha, so only the columns and controls are drawn.
            if (MinimalFlat)
            {
                color = new Color(PanelBaseColor.r, PanelBaseColor.g, PanelBaseColor.b, 0f);
            }
            else if (MinimalSidebar)
            {
                color = new Color(PanelBaseColor.r, PanelBaseColor.g, PanelBaseColor.b, BenchTheme.IsLight ? 0.93f : 0.58f);
            }
            else
            {
                color = PanelBaseColor;
            }

            // When the image carries a theme tint, the base colour is handed to the tint instead
            // of being written to the image directly.
            var tint = image.GetComponent<BenchThemeTint>();
            if (tint != null)
            {
                tint.OriginalColor = color;
            }
            else
            {
                image.color = color;
            }
        }

        /// <summary>
        /// Transform.Find with a plain name searches direct children only, so this reaches the
        /// panel's own decorations and nothing deeper.
        /// </summary>
        private void SetPanelChildActive(string name, bool active)
        {
            var child = _panel == null ? null : _panel.transform.Find(name);
            if (child != null)
            {
                child.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Footer buttons are toggled through their registered root rects; an unregistered key is
        /// ignored.
        /// </summary>
        private void SetFooterActive(string key, bool active)
        {
            var rect = _footerButtonRects.TryGetValue(key, out var value) ? value : null;
            if (rect != null)
            {
                rect.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Advances to the next theme id, saves it, repaints the canvas and shows the theme name in
        /// the status line.
        /// </summary>
        private void CycleTheme()
        {
            var id = BenchTheme.NextId();
            BenchScanSettings.ColorTheme = id;
            BenchScanSettings.Save();
            ApplyTheme();
            // The Chinese full-drawer lights label includes the theme name, so it is rebuilt after
            // the change.
            UpdateLightsLabel();
            if (_statusText != null)
            {
                _statusText.text = L.ThemeStatus(id);
            }
            BenchScanPlugin.Log?.LogInfo("Drawer colour theme: " + id);
        }

        /// <summary>
        /// Flips the lights setting and saves it. ApplyTheme picks the matching ornament through
        /// CurrentOrnamentSprite, and ApplyLanguageTexts rewrites the lights label, whose text
        /// names the action for the new state.
        /// </summary>
        private void ToggleLights()
        {
            BenchScanSettings.LightsOn = !BenchScanSettings.LightsOn;
            BenchScanSettings.Save();
            ApplyTheme();
            // The theme name shown in the status line depends on both the theme id and the lights
            // setting.
            ApplyLanguageTexts();
            if (_statusText != null)
            {
                _statusText.text = L.ThemeStatus(BenchScanSettings.ColorTheme);
            }

            BenchScanPlugin.Log?.LogInfo("Lights: " + (BenchScanSettings.LightsOn ? "on" : "off") + ".");
        }

        // Re-paint every stored colour against the current theme. Anything created
        // before the change is re-painted too, because it tracks its own component.
        private void ApplyTheme()
        {
            if (_canvasRoot == null)
            {
                return;
            }

            // Sets the panel's base colour first, so the canvas-wide pass below works from the
            // current mode's value.
            UpdatePanelSurface();

            // BenchTheme.ApplyTo walks the canvas and repaints what it tracks; the steps after it
            // adjust things it does not cover.
            BenchTheme.ApplyTo(_canvasRoot.transform);
            UpdateOrnament();
            if (_ornamentImage != null)
            {
                _ornamentImage.color = BenchTheme.Current.Ornament;
            }

            var paper = _panel != null ? _panel.transform.Find("PaperShade") : null;
            if (paper != null)
            {
                var raw = paper.GetComponent<RawImage>();
                if (raw != null)
                {
                    raw.texture = BenchTheme.GetPaperTexture();
                    raw.color = new Color(1f, 1f, 1f, BenchTheme.Current.PaperOpacity);
                }
            }

            var theme = BenchTheme.Current;
            // Each text button's resting colour comes from its label's original colour mapped into
            // the theme, or the soft text colour when the label has no tint.
            foreach (var button in _canvasRoot.GetComponentsInChildren<BenchTextButton>(true))
            {
                var labelTint = button.Label != null ? button.Label.GetComponent<BenchThemeTint>() : null;
                var normal = labelTint != null ? BenchTheme.Map(labelTint.OriginalColor) : theme.TextSoft;
                // Flat on a light theme draws every button state in the theme's PaperTop colour,
                // with a 72% underline.
                if (MinimalFlat && BenchTheme.IsLight)
                {
                    var black = theme.PaperTop;
                    button.SetThemeColors(black, black, black, BenchTheme.WithAlpha(black, 0.72f));
                }
                else
                {
                    button.SetThemeColors(normal, theme.ButtonHover, theme.ButtonSelected, BenchTheme.WithAlpha(theme.Accent, 0.72f));
                }
            }

            // Hover rows get the outline at 26% and the hover wash at 10% of the theme colours,
            // then repaint their own state.
            foreach (var hover in _canvasRoot.GetComponentsInChildren<BenchRowHover>(true))
            {
                hover.OutlineColor = BenchTheme.WithAlpha(theme.Outline, 0.26f);
                hover.HoverTintColor = BenchTheme.WithAlpha(theme.Hover, 0.10f);
                hover.ApplyCurrentTheme(theme);
            }

            // The flat light-theme ink pass runs after the row repaint so that its colours win.
            if (MinimalFlat && BenchTheme.IsLight)
            {
                ApplyFlatLightInk(theme);
            }

            UpdateThemeSwatch();
            // Cached placeholders are destroyed and dropped, so the next preview generates them
            // again.
            foreach (var placeholder in _placeholderCache.Values)
            {
                Destroy(placeholder);
            }
            _placeholderCache.Clear();
        }

        /// <summary>
        /// With lights on, the hollow ornament is preferred; with lights off, the silk one. Each
        /// falls back to the other and then to the plain sprite.
        /// </summary>
        private Sprite CurrentOrnamentSprite => BenchScanSettings.LightsOn
            ? _ornamentHollowSprite ?? _ornamentSilkSprite ?? _ornamentSprite
            : _ornamentSilkSprite ?? _ornamentHollowSprite ?? _ornamentSprite;

        /// <summary>
        /// Only the sprite changes here; ApplyTheme sets the ornament colour right after calling
        /// this.
        /// </summary>
        private void UpdateOrnament()
        {
            if (_ornamentImage != null)
            {
                _ornamentImage.sprite = CurrentOrnamentSprite;
            }
        }

        /// <summary>
        /// Recolours every Text and Image under the panel to the theme's PaperTop colour while
        /// keeping each one's alpha. The panel's own background and both theme swatches are
        /// skipped, so the transparent surface and the swatch colours survive.
        /// </summary>
        private void ApplyFlatLightInk(BenchThemePalette theme)
        {
            if (_panel == null)
            {
                return;
            }

            // A text at alpha 0.46 keeps 0.46 and only takes the ink's RGB, so relative emphasis
            // is preserved.
            var ink = theme.PaperTop;
            var texts = _panel.GetComponentsInChildren<Text>(true);
            for (var i = 0; i < texts.Length; i++)
            {
                var text = texts[i];
                if (text == null)
                {
                    continue;
                }

                var color = text.color;
                text.color = new Color(ink.r, ink.g, ink.b, color.a);
            }

            var images = _panel.GetComponentsInChildren<Image>(true);
            for (var i = 0; i < images.Length; i++)
            {
                var image = images[i];
                // Skips the panel image itself and anything inside either swatch.
                if (image == null || image.gameObject == _panel || IsUnderThemeSwatch(image.transform))
                {
                    continue;
                }

                var color = image.color;
                image.color = new Color(ink.r, ink.g, ink.b, color.a);
            }

            // BenchRowHover repaints its own hover/current state after ApplyTheme; update
            // those component-owned references when the flat sublayer is the light one.
            var hovers = _panel.GetComponentsInChildren<BenchRowHover>(true);
            for (var i = 0; i < hovers.Length; i++)
            {
                var hover = hovers[i];
                // Only rows for the current bench carry the wash, bar and tag that need repainting
                // in ink.
                if (!hover.IsCurrent)
                {
                    continue;
                }

                if (hover.CurrentWash != null)
                {
                    var wash = hover.CurrentWash.GetComponent<Image>();
                    if (wash != null) wash.color = BenchTheme.WithAlpha(ink, 0.12f);
                }
                if (hover.CurrentBar != null)
                {
                    var bar = hover.CurrentBar.GetComponent<Image>();
                    if (bar != null) bar.color = BenchTheme.WithAlpha(ink, 0.62f);
                }
                if (hover.MainLabel != null) hover.MainLabel.color = ink;
                if (hover.SubLabel != null) hover.SubLabel.color = ink;
                if (hover.CurrentTag != null) hover.CurrentTag.color = ink;
                if (hover.MarkerImage != null) hover.MarkerImage.color = ink;
            }
        }

        /// <summary>
        /// Walks from the transform itself up through its parents and matches either swatch root by
        /// its object name.
        /// </summary>
        private static bool IsUnderThemeSwatch(Transform transform)
        {
            for (var current = transform; current != null; current = current.parent)
            {
                if (current.name == "ThemeSwatch" || current.name == "MinimalThemeSwatch")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Paints both swatches' halves, base and outline from the current palette.
        /// </summary>
        private void UpdateThemeSwatch()
        {
            // Returns before painting anything when the full swatch is missing, which also skips
            // the minimal swatch.
            if (_themeSwatch == null)
            {
                return;
            }

            var theme = BenchTheme.Current;
            if (_themeSwatchTop != null)
            {
                _themeSwatchTop.color = theme.SwatchTop;
            }

            if (_themeSwatchBottom != null)
            {
                _themeSwatchBottom.color = theme.SwatchBottom;
            }

            var image = _themeSwatch.GetComponent<Image>();
            if (image != null)
            {
                image.color = theme.SwatchBorder;
            }

            if (_themeSwatchOutline != null)
            {
                _themeSwatchOutline.effectColor = theme.SwatchBorder;
            }

            if (_minimalThemeSwatchTop != null)
            {
                _minimalThemeSwatchTop.color = theme.SwatchTop;
            }

            if (_minimalThemeSwatchBottom != null)
            {
                _minimalThemeSwatchBottom.color = theme.SwatchBottom;
            }

            if (_minimalThemeSwatch != null)
            {
                var minimalImage = _minimalThemeSwatch.GetComponent<Image>();
                if (minimalImage != null)
                {
                    minimalImage.color = theme.SwatchBorder;
                }
            }

            if (_minimalThemeSwatchOutline != null)
            {
                _minimalThemeSwatchOutline.effectColor = theme.SwatchBorder;
            }
        }

        /// <summary>
        /// Same structure as the full swatch: a 26×26 square in the top-right corner, 18 units in,
        /// shown only in minimal mode. Its halves get their colours from UpdateThemeSwatch.
        /// </summary>
        private void BuildMinimalThemeSwatch()
        {
            var go = NewRect("MinimalThemeSwatch", _panel.transform);
            _minimalThemeSwatch = go;
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 1);
            rect.anchorMax = new Vector2(1, 1);
            // It sits above the header row, in the corner, where the minimal layouts have no other
            // controls.
            rect.offsetMin = new Vector2(-44, -44);
            rect.offsetMax = new Vector2(-18, -18);
            var image = go.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = BenchTheme.Current.SwatchBorder;
            image.raycastTarget = true;
            _minimalThemeSwatchOutline = go.AddComponent<Outline>();
            _minimalThemeSwatchOutline.effectColor = BenchTheme.Current.SwatchBorder;
            _minimalThemeSwatchOutline.effectDistance = new Vector2(1f, -1f);
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(CycleTheme);

            var top = NewRect("MinimalThemeSwatchTop", go.transform);
            var topRect = top.GetComponent<RectTransform>();
            topRect.anchorMin = new Vector2(0, 0.5f);
            topRect.anchorMax = Vector2.one;
            topRect.offsetMin = new Vector2(3, 1);
            topRect.offsetMax = new Vector2(-3, -3);
            // The halves start with the sprite's default colour until ApplyTheme runs
            // UpdateThemeSwatch at the end of BuildUi.
            _minimalThemeSwatchTop = top.AddComponent<Image>();
            _minimalThemeSwatchTop.sprite = _whiteSprite;
            _minimalThemeSwatchTop.raycastTarget = false;

            var bottom = NewRect("MinimalThemeSwatchBottom", go.transform);
            var bottomRect = bottom.GetComponent<RectTransform>();
            bottomRect.anchorMin = Vector2.zero;
            bottomRect.anchorMax = new Vector2(1, 0.5f);
            bottomRect.offsetMin = new Vector2(3, 3);
            bottomRect.offsetMax = new Vector2(-3, -1);
            _minimalThemeSwatchBottom = bottom.AddComponent<Image>();
            _minimalThemeSwatchBottom.sprite = _whiteSprite;
            _minimalThemeSwatchBottom.raycastTarget = false;
        }

        /// <summary>
        /// Central show/hide. Opening saves the cursor, unlocks and shows it, refreshes placed
        /// benches in the scene and rebuilds the list. Closing restores the native pause menu,
        /// saves scroll positions, hides the preview and, unless restoreCursor is false, puts the
        /// cursor back.
        /// </summary>
        private void SetVisible(bool visible, bool restoreCursor = true)
        {
            _visible = visible;
            // _panel must exist here. Awake disables the component when its build fails, so Update
            // cannot reach this through CloseForGame in that state.
            _panel.SetActive(visible);
            if (!visible)
            {
                // Cleared before the restore, so Update stops fading the menu again on the next
                // frame.
                _nativePauseHidden = false;
                SetNativePauseContentVisible(true);
            }
            BenchScanPlugin.Log?.LogInfo("UI " + (visible ? "opened" : "closed") + ".");
            if (visible) {
                // The state is saved before the cursor is unlocked. A second open without a close
                // in between would save the drawer's own unlocked state instead.
                _previousLockMode = Cursor.lockState;
                _previousCursorVisible = Cursor.visible;
                _hasOpened = true;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Grid and columns fade the native pause menu, as in ApplyLayout.
                _nativePauseHidden = MinimalFlat ? false : (UiGrid || UiColumns);
                // Placed benches are brought up to date in the current scene first, so Refresh
                // lists them as they are now.
                if (PlacedBenchManager.Instance != null) {
                    PlacedBenchManager.Instance.RefreshInCurrentScene();
                }
                // Every open rebuilds the entries, so discoveries made since the last open appear.
                Refresh();
            } else if (_hasOpened) {
                RememberViewState();
                HidePreview();
                // Closes triggered by the game pass false, so the game's cursor settings are left
                // in place.
                if (restoreCursor) {
                    Cursor.lockState = _previousLockMode;
                    Cursor.visible = _previousCursorVisible;
                }
                _hasOpened = false;
            }

            // Listeners hear about every call, closes included.
            VisibilityChanged?.Invoke(visible);
        }

        /// <summary>
        /// Closes without restoring the cursor. It is used when the game leaves the pause menu and
        /// just before a warp starts.
        /// </summary>
        private void CloseForGame()
        {
            SetVisible(false, restoreCursor: false);
        }

        /// <summary>
        /// Flips the show-all setting, saves it and rebuilds the list with the new filter.
        /// </summary>
        private void ToggleShowAll()
        {
            _showAll = !_showAll;
            BenchScanSettings.ShowAll = _showAll;
            BenchScanSettings.Save();
            Refresh();
        }

        /// <summary>
        /// Fonts are rebuilt before Refresh, so the labels it creates pick up the new fonts through
        /// CreateText.
        /// </summary>
        private void ToggleLanguage()
        {
            BenchScanSettings.ToggleLanguage();
            RebuildFonts();
            ApplyLanguageTexts();
            Refresh();
        }

        /// <summary>
        /// Ignores unknown names and the layout already saved (compared ignoring case); otherwise
        /// switches, saves and rebuilds.
        /// </summary>
        private void SelectLayout(string layout)
        {
            if (layout != "list" && layout != "grid" && layout != "columns" || string.Equals(BenchScanSettings.Layout, layout, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The old layout's scroll position is captured first, because CaptureScrollPosition
            // picks its slot from the layout saved at the time it runs.
            RememberViewState();
            BenchScanSettings.Layout = layout;
            BenchScanSettings.Save();
            ApplyLayout();
            ApplyLanguageTexts();
            Refresh();
        }

        /// <summary>
        /// Applies the saved layout: panel width, which content container is active, scrollbar and
        /// scroll settings, the footer arrangement, native pause fading and panel placement. It
        /// runs before ApplyMinimalMode wherever both are called.
        /// </summary>
        private void ApplyLayout()
        {
            if (_panel == null)
            {
                return;
            }

            var grid = UiGrid;
            var columns = UiColumns;
            var alternate = grid || columns;
            var panelRect = _panel.GetComponent<RectTransform>();
            if (panelRect != null)
            {
                // Width by mode: minimal 440, columns 1500, grid 1100, list 560. The height is −64
                // in minimal mode and −80 otherwise, leaving that total as top and bottom margins.
                panelRect.sizeDelta = new Vector2(_minimalMode ? MinimalPanelWidth : columns ? ColumnsPanelWidth : grid ? GridPanelWidth : ListPanelWidth, _minimalMode ? -64 : -80);
            }

            SetPageControlsVisible(columns);

            if (_content != null)
            {
                // The list container is active only when neither the grid nor columns is used; its
                // stale size is cleared so the fitter recomputes it.
                _content.gameObject.SetActive(!alternate);
                _content.sizeDelta = Vector2.zero;
            }

            if (_gridContent != null)
            {
                _gridContent.gameObject.SetActive(grid);
                _gridContent.sizeDelta = Vector2.zero;
            }

            if (_columnsContent != null)
            {
                _columnsContent.gameObject.SetActive(columns);
                // The columns container goes back to the top-left; RefreshColumns may offset it
                // again to centre the columns in flat.
                _columnsContent.anchoredPosition = Vector2.zero;
            }

            if (_gridLayout != null)
            {
                _gridLayout.enabled = grid;
                // The column count is set to seven again every time, matching what BuildUi set.
                _gridLayout.constraintCount = 7;
            }

            if (_scrollbar != null)
            {
                // Columns use pages instead of scrolling, so the scrollbar is hidden there.
                _scrollbar.gameObject.SetActive(!columns);
            }

            if (_scroll != null)
            {
                // The ScrollRect follows whichever container is active.
                _scroll.content = grid ? _gridContent : columns ? _columnsContent : _content;
                _scroll.horizontal = false;
                // Vertical scrolling is off for columns, so the paged view stays fixed.
                _scroll.vertical = !columns;
                // Restores the saved position for the grid or list (1 means the top); columns
                // always start at the top.
                _scroll.verticalNormalizedPosition = columns ? 1f : grid ? BenchScanSettings.GridScroll : BenchScanSettings.ListScroll;
            }

            UpdatePageControls();
            UpdateLayoutSelector();
            // The wide, single-row footer is used for grid and columns; the list in the full
            // drawer gets the two-row footer.
            ApplyFooterLayout(alternate);

            // The native pause menu is faded only for the full drawer's grid and columns; it is
            // never faded in the minimal styles.
            _nativePauseHidden = MinimalFlat ? false : alternate;
            SetNativePauseContentVisible(!_nativePauseHidden);

            ApplyPanelPlacement();
            PositionPreview();
        }

        /// <summary>
        /// Shows or hides the previous and next buttons and the page indicator together.
        /// </summary>
        private void SetPageControlsVisible(bool visible)
        {
            if (_pagePrevLabel != null)
            {
                _pagePrevLabel.transform.parent.gameObject.SetActive(visible);
            }

            if (_pageNextLabel != null)
            {
                _pageNextLabel.transform.parent.gameObject.SetActive(visible);
            }

            if (_pageText != null)
            {
                _pageText.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Writes the page indicator and enables the buttons from the clamped page. For example,
        /// with a count of 3 and a stored page of 5, it shows page 3 of 3, with previous enabled
        /// and next disabled.
        /// </summary>
        private void UpdatePageControls()
        {
            // A count of 0 is treated as 1, so the clamp below always has a valid range.
            var count = Mathf.Max(1, _columnPageCount);
            var page = Mathf.Clamp(_columnPage, 0, count - 1);
            if (_pageText != null)
            {
                _pageText.text = L.PageIndicator(page + 1, count);
            }

            // Previous is enabled on any page but the first; next on any page but the last.
            SetPageButtonInteractable(_pagePrevLabel, page > 0);
            SetPageButtonInteractable(_pageNextLabel, page < count - 1);
        }

        /// <summary>
        /// Fades every CanvasRenderer under the UIManager to alpha 0, or back to the alphas
        /// captured when the fade began. It is skipped in scenes with no name or whose name starts
        /// with Pre_ or Menu, and when there is no UIManager or pause screen.
        /// </summary>
        private void SetNativePauseContentVisible(bool visible)
        {
            var scene = SceneManager.GetActiveScene();
            // In those scenes nothing is faded or restored, so a snapshot from elsewhere is left
            // untouched.
            if (!scene.IsValid() || string.IsNullOrEmpty(scene.name) || scene.name.StartsWith("Pre_", StringComparison.Ordinal) || scene.name.StartsWith("Menu", StringComparison.Ordinal))
            {
                return;
            }

            var manager = FindObjectOfType<UIManager>();
            var pauseScreen = manager == null ? null : manager.pauseMenuScreen;
            if (manager == null || pauseScreen == null)
            {
                return;
            }

            // A different UIManager transform invalidates the snapshot, since the saved renderers
            // belong to the old one.
            if (_nativePauseContainer != manager.transform)
            {
                _nativePauseContainer = manager.transform;
                _nativePauseRenderers = null;
                _nativePauseAlphas = null;
            }

            // The snapshot is taken on the first call of a fade and reused afterwards, so Update's
            // repeated fades keep the true originals. A show call with no snapshot captures the
            // current alphas and writes them straight back, which changes nothing.
            if (_nativePauseRenderers == null)
            {
                _nativePauseRenderers = new List<CanvasRenderer>();
                _nativePauseAlphas = new List<float>();
                foreach (var renderer in manager.GetComponentsInChildren<CanvasRenderer>(true))
                {
                    _nativePauseRenderers.Add(renderer);
                    _nativePauseAlphas.Add(renderer.GetAlpha());
                }
            }

            for (var i = 0; i < _nativePauseRenderers.Count; i++)
            {
                var renderer = _nativePauseRenderers[i];
                // Renderers destroyed since the capture compare equal to null and are skipped.
                if (renderer == null)
                {
                    continue;
                }

                // The index matches the alpha list, because both lists were filled together in one
                // loop.
                renderer.SetAlpha(visible ? _nativePauseAlphas[i] : 0f);
            }

            // After a restore the snapshot is dropped, so the next fade captures fresh alphas.
            if (visible)
            {
                _nativePauseRenderers = null;
                _nativePauseAlphas = null;
            }
        }

        /// <summary>
        /// Enables or disables a page button and sets its label to white when usable or to grey at
        /// 46% alpha when not. The colour goes through the theme tint when there is one and is then
        /// copied into the button's NormalColor, so its resting colour matches the label.
        /// </summary>
        private static void SetPageButtonInteractable(Text label, bool interactable)
        {
            if (label == null)
            {
                return;
            }

            var button = label.transform.parent.GetComponent<Button>();
            if (button != null)
            {
                button.interactable = interactable;
            }

            var textButton = label.transform.parent.GetComponent<BenchTextButton>();
            var tint = label.GetComponent<BenchThemeTint>();
            // These fixed colours are the untinted base; a theme tint maps them before display.
            var normal = interactable ? new Color(0.96f, 0.96f, 0.96f, 1f) : new Color(0.74f, 0.74f, 0.74f, 0.46f);
            if (tint != null)
            {
                tint.OriginalColor = normal;
                tint.Apply();
            }
            else
            {
                label.color = normal;
            }

            // The colour is read back from the label after the tint has applied it, so the button
            // stores the final value.
            if (textButton != null)
            {
                textButton.NormalColor = label.color;
            }
        }

        /// <summary>
        /// The previous and next buttons both go through ChangeColumnsPage, which clamps and
        /// ignores moves past either end.
        /// </summary>
        private void ColumnsPagePrevious()
        {
            ChangeColumnsPage(-1);
        }

        private void ColumnsPageNext()
        {
            ChangeColumnsPage(1);
        }

        /// <summary>
        /// Moves one page within the columns layout. For example, with 3 pages and the stored page
        /// at 2, +1 clamps back to 2, which equals the current page, so nothing is saved or
        /// rebuilt.
        /// </summary>
        private void ChangeColumnsPage(int delta)
        {
            // Ignored when columns are not showing; the page buttons are hidden then anyway.
            if (!UiColumns)
            {
                return;
            }

            var count = Mathf.Max(1, _columnPageCount);
            // Flat reads its own in-memory page; the full drawer reads the saved one.
            var current = MinimalFlat ? _minimalColumnPage : BenchScanSettings.ColumnsPage;
            // Clamped to 0 … count − 1 using the count from the last RefreshColumns.
            var next = Mathf.Clamp(current + delta, 0, count - 1);
            if (next == current)
            {
                return;
            }

            if (MinimalFlat)
            {
                // Temporary minimal-view state only; never writes the normal grid's flag.
                _minimalColumnPage = next;
            }
            else
            {
                // The full drawer's page is saved so that it survives reopening.
                BenchScanSettings.ColumnsPage = next;
                BenchScanSettings.Save();
            }
            Refresh();
        }

        /// <summary>
        /// Stores the clamped scroll position in the grid or list slot of BenchScanSettings without
        /// saving it to disk. Columns have no scroll position to keep.
        /// </summary>
        private void CaptureScrollPosition()
        {
            // In columns, and before the scroll view exists, there is nothing to capture.
            if (_scroll == null || UiColumns)
            {
                return;
            }

            // Clamped because an elastic or in-between value can leave the 0–1 range.
            var scroll = Mathf.Clamp01(_scroll.verticalNormalizedPosition);
            if (UiGrid)
            {
                BenchScanSettings.GridScroll = scroll;
            }
            else
            {
                BenchScanSettings.ListScroll = scroll;
            }
        }

        /// <summary>
        /// Captures the scroll position and writes every setting to disk; it is used on close and
        /// before a layout switch.
        /// </summary>
        private void RememberViewState()
        {
            CaptureScrollPosition();
            BenchScanSettings.Save();
        }

        /// <summary>
        /// Sets the saved scroll position now and again on the next frame; columns always go to the
        /// top.
        /// </summary>
        private void RestoreScrollPosition()
        {
            if (_scroll == null)
            {
                return;
            }

            // The target is chosen the same way ApplyLayout chooses it, so both agree.
            var target = UiColumns ? 1f : UiGrid ? BenchScanSettings.GridScroll : BenchScanSettings.ListScroll;
            _scroll.verticalNormalizedPosition = target;
            // The second write covers content whose size is not final until the following frame.
            StartCoroutine(RestoreScrollNextFrame(target));
        }

        private IEnumerator RestoreScrollNextFrame(float target)
        {
            // The grid's ContentSizeFitter can finish its first size pass one frame after Refresh.
            yield return null;
            // Skipped if the scroll view is gone or the drawer closed during the one-frame wait.
            if (_scroll != null && _visible)
            {
                _scroll.verticalNormalizedPosition = target;
            }
        }

        /// <summary>
        /// The preview is anchored to the canvas's bottom-right corner. In the full drawer it sits
        /// just left of the panel: with width 560 its right edge is at −588, 12 units clear of the
        /// panel's left edge at −576. Both minimal styles pin it 24 units in from the corner.
        /// </summary>
        private void PositionPreview()
        {
            if (_panel == null || _previewPanel == null)
            {
                return;
            }

            var panelRect = _panel.GetComponent<RectTransform>();
            var previewRect = _previewPanel.GetComponent<RectTransform>();
            if (panelRect == null || previewRect == null)
            {
                return;
            }

            // Flat gets the largest preview, 360×230; the sidebar gets 300×190.
            if (MinimalFlat)
            {
                previewRect.sizeDelta = new Vector2(360, 230);
                previewRect.anchoredPosition = new Vector2(-24, 24);
            }
            else if (MinimalSidebar)
            {
                previewRect.sizeDelta = new Vector2(300, 190);
                previewRect.anchoredPosition = new Vector2(-24, 24);
            }
            else
            {
                previewRect.sizeDelta = new Vector2(280, 180);
                // This reads the width ApplyLayout set, so it must run after ApplyLayout to follow
                // a layout change.
                previewRect.anchoredPosition = new Vector2(-(panelRect.sizeDelta.x + 28), 18);
            }
        }

        /// <summary>
        /// Sets the lights button's text and size from the lights setting, the language and the
        /// mode.
        /// </summary>
        private void UpdateLightsLabel()
        {
            if (_lightsLabel == null)
            {
                return;
            }

            // The button names the action; in the full Chinese drawer the current theme name follows it.
            var action = BenchScanSettings.LightsOn ? L.Gather : L.Bind;
            _lightsLabel.text = _minimalMode || !L.Zh ? action : action + "·" + L.ThemeName(BenchScanSettings.ColorTheme, BenchScanSettings.LightsOn);
            // Size 14 in flat, 10 in the sidebar and 13 in the full drawer; it is always bold.
            _lightsLabel.fontSize = MinimalFlat ? 14 : (_minimalMode ? 10 : 13);
            _lightsLabel.fontStyle = FontStyle.Bold;
        }

        /// <summary>
        /// Writes every localised label and the mode-dependent font sizes. Refresh calls it on
        /// every rebuild, so labels always follow the current settings. It also updates the layout
        /// selector and the page indicator.
        /// </summary>
        private void ApplyLanguageTexts()
        {
            UpdateLightsLabel();

            if (_titleText != null)
            {
                _titleText.text = _minimalMode ? L.MinimalTitle : L.Title;
                // Title size 22 in minimal mode, 27 in Chinese and 24 otherwise. The best-fit
                // maximum matches it, so best fit can only shrink the title.
                _titleText.fontSize = _minimalMode ? 22 : (L.Zh ? 27 : 24);
                _titleText.resizeTextForBestFit = true;
                _titleText.resizeTextMinSize = 15;
                _titleText.resizeTextMaxSize = _minimalMode ? 22 : (L.Zh ? 27 : 24);
            }

            if (_subtitleText != null)
            {
                _subtitleText.text = L.Subtitle;
                _subtitleText.fontSize = 10;
            }

            if (_hintText != null)
            {
                _hintText.text = L.Hint;
                _hintText.fontSize = 10;
            }

            if (_closeLabel != null)
            {
                _closeLabel.text = L.Close;
            }

            if (_languageLabel != null)
            {
                _languageLabel.text = L.LanguageButton;
            }

            if (_minimalLabel != null)
            {
                // This button names the mode it switches to.
                _minimalLabel.text = _minimalMode ? L.FullButton : L.MinimalButton;
                _minimalLabel.fontSize = MinimalFlat ? 14 : (_minimalMode ? 10 : 11);
            }

            if (_minimalStyleLabel != null)
            {
                // Likewise, the style button names the other minimal style.
                _minimalStyleLabel.text = MinimalFlat ? L.SidebarStyle : L.FlatStyle;
                _minimalStyleLabel.fontSize = MinimalFlat ? 14 : 10;
            }

            UpdateLightsLabel();
            if (_layoutListLabel != null)
            {
                _layoutListLabel.text = L.ListLayout;
                _layoutListLabel.fontSize = L.Zh ? 13 : 12;
            }

            if (_layoutGridLabel != null)
            {
                _layoutGridLabel.text = L.GridLayout;
                _layoutGridLabel.fontSize = L.Zh ? 13 : 12;
            }

            if (_layoutColumnsLabel != null)
            {
                _layoutColumnsLabel.text = L.ColumnsLayout;
                _layoutColumnsLabel.fontSize = L.Zh ? 13 : 12;
            }

            UpdateLayoutSelector();

            if (_languageLabel != null)
            {
                _languageLabel.fontSize = 10;
            }

            if (_pagePrevLabel != null)
            {
                // In flat the page buttons get arrow glyphs and a larger bold size to suit the
                // bottom-centred pager.
                _pagePrevLabel.text = MinimalFlat ? "‹ " + L.PrevPage : L.PrevPage;
                _pagePrevLabel.fontSize = MinimalFlat ? 17 : 10;
                _pagePrevLabel.fontStyle = MinimalFlat ? FontStyle.Bold : FontStyle.Normal;
            }

            if (_pageNextLabel != null)
            {
                _pageNextLabel.text = MinimalFlat ? L.NextPage + " ›" : L.NextPage;
                _pageNextLabel.fontSize = MinimalFlat ? 17 : 10;
                _pageNextLabel.fontStyle = MinimalFlat ? FontStyle.Bold : FontStyle.Normal;
            }

            if (_pageText != null)
            {
                _pageText.fontSize = MinimalFlat ? 18 : 11;
                _pageText.fontStyle = MinimalFlat ? FontStyle.Bold : FontStyle.Normal;
            }

            // The indicator text is rewritten here after the font changes above.
            UpdatePageControls();

            if (_toggleLabel != null)
            {
                _toggleLabel.text = _showAll ? L.HideUndiscovered : L.ShowAll;
            }

            if (_placeLabel != null)
            {
                // The place button reads Recall while a placed bench exists, and Place otherwise.
                _placeLabel.text = PlacedBenchManager.Instance != null && PlacedBenchManager.Instance.HasPlaced ? L.Recall : L.Place;
            }

            if (_tempWarpLabel != null)
            {
                _tempWarpLabel.text = L.TempWarp;
            }

            if (_previewLabel != null)
            {
                _previewLabel.text = _previewEnabled ? L.PreviewOn : L.PreviewOff;
            }

            UpdateConsoleLabel();

            // The command font size is 14 in flat, 12 in Chinese and 11 otherwise; the
            // temporary-warp and close labels use their own sizes below.
            var commandSize = MinimalFlat ? 14 : (L.Zh ? 12 : 11);
            if (_placeLabel != null)
            {
                _placeLabel.fontSize = commandSize;
            }

            if (_tempWarpLabel != null)
            {
                _tempWarpLabel.fontSize = MinimalFlat ? 14 : 11;
            }

            if (_toggleLabel != null)
            {
                _toggleLabel.fontSize = commandSize;
            }

            if (_previewLabel != null)
            {
                _previewLabel.fontSize = commandSize;
            }

            if (_consoleLabel != null)
            {
                _consoleLabel.fontSize = commandSize;
            }

            if (_closeLabel != null)
            {
                _closeLabel.fontSize = MinimalFlat ? 14 : (L.Zh ? 13 : 12);
            }
        }

        /// <summary>
        /// Warps to the temporary bench that PlacedBenchManager describes as an entry. When none
        /// exists, it writes a message to the status line and leaves the drawer open.
        /// </summary>
        private void WarpToPlacedBench()
        {
            var manager = PlacedBenchManager.Instance;
            if (manager == null || manager.Current == null)
            {
                if (_statusText != null)
                {
                    _statusText.text = L.NoPlacedBench;
                }

                return;
            }

            // ToEntry can still return null even when a bench is recorded; that case is treated
            // like no bench.
            var entry = manager.ToEntry();
            if (entry == null)
            {
                if (_statusText != null)
                {
                    _statusText.text = L.NoPlacedBench;
                }

                return;
            }

            // Once the warp starts, the drawer closes without restoring the cursor; a failed warp
            // leaves it open with its message on the status line.
            HidePreview();
            BenchScanPlugin.Log?.LogInfo($"Warping to placed bench {entry.Scene}/{entry.Marker}.");
            if (WarpService.WarpToPlacedBench(entry))
            {
                CloseForGame();
            }
            else if (_statusText != null)
            {
                _statusText.text = L.WarpFailed;
            }
        }

        /// <summary>
        /// Recalls the placed bench if there is one, otherwise places one at the hero. Refresh runs
        /// before the status is written, because Refresh overwrites the status text.
        /// </summary>
        private void PlaceOrRecall()
        {
            var manager = PlacedBenchManager.Instance;
            if (manager == null)
            {
                _statusText.text = L.PlaceService;
                return;
            }

            string message;
            // A recall reports success or a save failure; PlaceAtHero supplies its own message
            // through the out parameter.
            if (manager.HasPlaced)
            {
                message = manager.Recall() ? L.Recalled : L.PersistFailed;
            }
            else
            {
                manager.PlaceAtHero(out message);
            }

            // The rebuild shows or removes the placed bench and switches the place/recall label.
            Refresh();
            _statusText.text = message;
            BenchScanPlugin.Log?.LogInfo("Place/recall: " + message);
        }

        /// <summary>
        /// Rebuilds the visible entries from scratch. It saves the scroll position, hides the
        /// preview, destroys the children of all three containers, reapplies texts, asks
        /// FixedBenchTable for the entries, then fills the active layout. The count, status, scroll
        /// position and theme are set last.
        /// </summary>
        private void Refresh()
        {
            CaptureScrollPosition();
            HidePreview();
            // Destroy takes effect at the end of the frame, so the old children still exist while
            // the new ones are created.
            foreach (Transform child in _content)
            {
                Destroy(child.gameObject);
            }
            if (_gridContent != null)
            {
                foreach (Transform child in _gridContent)
                {
                    Destroy(child.gameObject);
                }
            }
            if (_columnsContent != null)
            {
                foreach (Transform child in _columnsContent)
                {
                    Destroy(child.gameObject);
                }
            }

            // Labels are refreshed before the entries are built.
            ApplyLanguageTexts();
            // The two out counts feed the count line, the status line and the choice of empty
            // message.
            var entries = FixedBenchTable.Instance.BuildVisible(_showAll, out var discoveredCount, out var spoilerCount);
            BenchScanPlugin.Log?.LogInfo($"UI refresh: showing {entries.Count}/{spoilerCount} benches, {discoveredCount} discovered, showAll={_showAll}, layout={UiLayout}.");
            if (_toggleLabel != null)
            {
                _toggleLabel.text = _showAll ? L.HideUndiscovered : L.ShowAll;
            }

            if (_placeLabel != null)
            {
                _placeLabel.text = PlacedBenchManager.Instance != null && PlacedBenchManager.Instance.HasPlaced ? L.Recall : L.Place;
            }

            if (_previewLabel != null)
            {
                _previewLabel.text = _previewEnabled ? L.PreviewOn : L.PreviewOff;
            }

            // Nothing to list: the empty message goes into the active container and the scroll
            // view returns to the top.
            if (entries.Count == 0)
            {
                var message = spoilerCount > 0 ? L.EmptyNoDiscovered : L.EmptyNone;
                // Columns reset to a single page with an explicit size, because the columns
                // container has no layout group to size it for the message.
                if (UiColumns && _columnsContent != null)
                {
                    _columnPage = 0;
                    _columnPageCount = 1;
                    _columnsContent.sizeDelta = new Vector2(1440, 150);
                }

                // The message is a text stretched across the container's top 70 units.
                CreateText(ActiveContent, "Empty", message, 15, new Color(0.70f, 0.75f, 0.82f), TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(1, 1), new Vector2(12, -70), new Vector2(-12, -12));
                _countText.text = spoilerCount > 0 ? L.CountDiscovered(discoveredCount, spoilerCount) : L.CountZero;
                _statusText.text = UiColumns ? L.ColumnsStatus : (spoilerCount > 0 ? L.StatusSpoiler(discoveredCount, spoilerCount) : L.StatusAuto);
                // The scroll view goes straight to the top, with no saved position to restore.
                _scroll.verticalNormalizedPosition = 1f;
                UpdatePageControls();
                ApplyTheme();
                return;
            }

            var areaCount = 0;
            var columns = UiColumns;
            // The grid is detected from the layout's enabled flag, which ApplyLayout keeps in step
            // with UiGrid.
            var grid = !columns && _gridLayout != null && _gridLayout.enabled;
            if (columns)
            {
                areaCount = RefreshColumns(entries);
            }
            else
            {
                var currentGroup = string.Empty;
                var benchIndex = 0;
                foreach (var entry in entries)
                {
                    // Groups are compared by their formatted label, so two raw areas that format
                    // to the same text share one header.
                    var group = FormatArea(entry.Area);
                    // A new header starts whenever the area differs from the previous entry's. For
                    // areas A, A, B, A this makes three headers and an area count of 3, so one
                    // header per area needs entries ordered by area.
                    if (group != currentGroup)
                    {
                        currentGroup = group;
                        areaCount++;
                        // The grid counts areas but draws no header rows; only the list gets them.
                        if (!grid)
                        {
                            CreateAreaHeader(group);
                        }
                    }

                    if (grid)
                    {
                        CreateBenchTile(entry, benchIndex++);
                    }
                    else
                    {
                        CreateBenchRow(entry, benchIndex++);
                    }
                }
            }

            // For columns, areaCount is the number of groups across all pages, not only the page
            // shown.
            _countText.text = L.CountAll(entries.Count, spoilerCount, areaCount);
            _statusText.text = columns ? L.ColumnsStatus : (grid ? L.GridModeStatus : (_showAll ? L.StatusShowAll(discoveredCount, spoilerCount) : L.StatusSpoiler(discoveredCount, spoilerCount)));
            // The scroll position is restored only after the new content exists, so the saved
            // value applies to its final height.
            RestoreScrollPosition();
            UpdatePageControls();
            // The theme is applied last, so every widget just created takes the current palette.
            ApplyTheme();
        }

        /// <summary>
        /// One column: the raw area key, its display label and its entries in listing order.
        /// </summary>
        private sealed class ColumnGroup
        {
            public string AreaKey;
            public string AreaLabel;
            public readonly List<BenchEntry> Entries = new List<BenchEntry>();
        }

        /// <summary>
        /// Groups entries by area (ignoring case, with an empty area as its own group) in order of
        /// first appearance, then lays out one page of up to ten groups as fixed-width columns
        /// placed by hand. Returns the total group count across all pages.
        /// </summary>
        private int RefreshColumns(List<BenchEntry> entries)
        {
            // Defaults for the full drawer: 136-wide columns, 40-unit headers and 36-unit rows
            // with 5-unit gaps. Flat overrides these below.
            var width = 136f;
            const float gap = 8f;
            const float pad = 6f;
            var headerHeight = 40f;
            var rowHeight = 36f;
            var rowGap = 5f;

            var groups = new List<ColumnGroup>();
            // The lookup ignores case, so areas whose names differ only in letter case share a
            // column.
            var byArea = new Dictionary<string, ColumnGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in entries)
            {
                // Null and empty areas share the empty key; FormatArea turns that key into the
                // unknown-area label.
                var key = string.IsNullOrEmpty(entry.Area) ? string.Empty : entry.Area;
                if (!byArea.TryGetValue(key, out var group))
                {
                    group = new ColumnGroup { AreaKey = key, AreaLabel = FormatArea(entry.Area) };
                    byArea[key] = group;
                    groups.Add(group);
                }

                group.Entries.Add(entry);
            }

            // Ceiling division: 23 groups give (23 + 9) / 10 = 3 pages, and a single group gives
            // 1.
            _columnPageCount = Mathf.Max(1, (groups.Count + ColumnsPerPage - 1) / ColumnsPerPage);
            var activePage = MinimalFlat ? _minimalColumnPage : BenchScanSettings.ColumnsPage;
            // The stored page is clamped to the pages that exist, so a page left beyond the end
            // after entries shrink is pulled back.
            _columnPage = Mathf.Clamp(activePage, 0, _columnPageCount - 1);
            // The clamped page is written back to memory for flat, or to the setting for the full
            // drawer; it is not saved to disk here.
            if (MinimalFlat)
            {
                _minimalColumnPage = _columnPage;
            }
            else
            {
                BenchScanSettings.ColumnsPage = _columnPage;
            }

            // Page 2 of 23 groups starts at group 20 and shows 3 columns.
            var first = _columnPage * ColumnsPerPage;
            var count = Mathf.Min(ColumnsPerPage, groups.Count - first);
            // Keeps the count from going negative.
            if (count < 0)
            {
                count = 0;
            }

            // The tallest column on this page sets the content height.
            var tallest = 0;
            for (var i = first; i < first + count; i++)
            {
                if (groups[i].Entries.Count > tallest)
                {
                    tallest = groups[i].Entries.Count;
                }
            }

            if (MinimalFlat)
            {
                // The flat drawer stretches its columns across the viewport width.
                headerHeight = 36f;
                rowHeight = 34f;
                rowGap = 4f;
                // For example, a 1872-wide viewport with 10 columns gives (1872 − 12 − 72) / 10 =
                // 178.8. Three columns would give about 615, which the clamp cuts to 230.
                width = Mathf.Clamp(((_viewportRect != null ? _viewportRect.rect.width : ColumnsPanelWidth) - pad * 2 - Mathf.Max(0, count - 1) * gap) / Mathf.Max(1, count), 140f, 230f);
            }

            // Each row advances by its height plus the gap: 41 in the full drawer, 38 in flat.
            var rowStep = rowHeight + rowGap;
            // For example, a tallest column of 8 entries in the full drawer gives 12 + 40 + 8×41 =
            // 380.
            var columnsHeight = pad * 2 + headerHeight + tallest * rowStep;
            // Ten full-drawer columns give 12 + 10×136 + 9×8 = 1444, inside the 1454-wide columns
            // viewport.
            var contentWidth = pad * 2 + count * width + Mathf.Max(0, count - 1) * gap;
            _columnsContent.sizeDelta = new Vector2(contentWidth, columnsHeight);
            // Flat centres narrower pages. For example, three 230-wide columns make 718, so the
            // content shifts right by (1872 − 718) / 2 = 577.
            var columnsLeft = MinimalFlat && _viewportRect != null ? Mathf.Max(0f, (_viewportRect.rect.width - contentWidth) * 0.5f) : 0f;
            _columnsContent.anchoredPosition = new Vector2(columnsLeft, 0);
            for (var page = 0; page < count; page++)
            {
                var group = groups[first + page];
                // Column x positions step by width plus gap, starting after the padding.
                var x = pad + page * (width + gap);

                // The full drawer draws a 1-unit divider centred in each gap, except after the
                // last column.
                if (!MinimalFlat && page < count - 1)
                {
                    var divider = NewRect("ColumnDivider_" + page, _columnsContent);
                    // Dividers run the full content height, so they span even the shorter columns.
                    SetTopLeft(divider, x + width + gap * 0.5f - 1f, 0, 1, columnsHeight);
                    var dividerImage = divider.AddComponent<Image>();
                    dividerImage.sprite = _whiteSprite;
                    dividerImage.color = new Color(0.62f, 0.54f, 0.42f, 0.075f);
                    dividerImage.raycastTarget = false;
                }

                // The header sits at y = pad, and the entries start directly below it.
                CreateColumnsAreaHeader(group.AreaLabel, x, width, pad, headerHeight);
                for (var y = 0; y < group.Entries.Count; y++)
                {
                    // Each entry's top is measured downward from the content's top-left corner.
                    var top = pad + headerHeight + y * rowStep;
                    CreateColumnBenchItem(group.Entries[y], x, top, width, rowHeight, y);
                }
            }

            UpdatePageControls();
            // The total across all pages, reported by Refresh as the area count.
            return groups.Count;
        }

        /// <summary>
        /// Builds one column header. The full drawer gets a diamond marker, a left-aligned best-fit
        /// label and an underline; flat gets a corner-marked frame and a bold, centred white label
        /// instead.
        /// </summary>
        private void CreateColumnsAreaHeader(string area, float x, float width, float top, float height)
        {
            var header = NewRect("Area_" + area, _columnsContent);
            SetTopLeft(header, x, top, width, height);

            var marker = NewRect("Marker", header.transform);
            var markerRect = marker.GetComponent<RectTransform>();
            markerRect.anchorMin = new Vector2(0, 0.5f);
            markerRect.anchorMax = new Vector2(0, 0.5f);
            markerRect.pivot = new Vector2(0.5f, 0.5f);
            markerRect.sizeDelta = new Vector2(4, 4);
            markerRect.anchoredPosition = new Vector2(7, 0);
            // A 4×4 square turned 45° draws as a small diamond.
            markerRect.localRotation = Quaternion.Euler(0, 0, 45);
            var markerImage = marker.AddComponent<Image>();
            markerImage.sprite = _whiteSprite;
            markerImage.color = new Color(0.78f, 0.64f, 0.39f, 0.68f);
            markerImage.raycastTarget = false;
            // The marker is built in every mode but shown only outside flat, as is the underline
            // further down.
            marker.SetActive(!MinimalFlat);
            if (MinimalFlat)
            {
                CreateAreaFrame(header.transform);
            }

            // The label is inset from the marker on the left in the full drawer; flat uses even
            // 10-unit insets so the centred text balances.
            var label = CreateText(header.transform, "Label", area, MinimalFlat ? 21 : 17, MinimalFlat ? Color.white : new Color(0.90f, 0.80f, 0.60f), MinimalFlat ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft, Vector2.zero, Vector2.one, MinimalFlat ? new Vector2(10, 2) : new Vector2(16, 2), new Vector2(-10, -2));
            label.fontStyle = MinimalFlat ? FontStyle.Bold : FontStyle.Normal;
            // Flat keeps a fixed size 21; the full drawer shrinks long names down to 9.
            label.resizeTextForBestFit = !MinimalFlat;
            label.resizeTextMinSize = 9;
            label.resizeTextMaxSize = 17;
            var line = NewRect("Line", header.transform);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 0);
            lineRect.anchorMax = new Vector2(1, 0);
            lineRect.offsetMin = new Vector2(0, 0);
            lineRect.offsetMax = new Vector2(0, 1);
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = _whiteSprite;
            lineImage.color = new Color(0.66f, 0.58f, 0.44f, 0.25f);
            lineImage.raycastTarget = false;

            // The underline is hidden in flat, where the frame outlines the header instead.
            line.SetActive(!MinimalFlat);
        }

        /// <summary>
        /// Builds the decorative box behind the flat pager: four edge lines, four corner diamonds
        /// and a larger diamond on the top edge. It starts hidden at zero size;
        /// PositionFlatPageControls sizes it and shows it.
        /// </summary>
        private void BuildFlatPageFrame()
        {
            var frame = NewRect("PageFrame", _panel.transform);
            var rect = frame.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.offsetMin = new Vector2(0, 0);
            rect.offsetMax = new Vector2(0, 0);
            _flatPageFrame = rect;

            var edge = new Color(0.92f, 0.92f, 0.92f, 0.38f);
            // The edge lines stop short of the corners (10 units on the horizontal edges, 8 on the
            // vertical), leaving room for the corner marks.
            AddFrameLine(frame.transform, "Top", new Vector2(0, 1), new Vector2(1, 1), new Vector2(10, -2), new Vector2(-10, -1), edge);
            AddFrameLine(frame.transform, "Bottom", new Vector2(0, 0), new Vector2(1, 0), new Vector2(10, 1), new Vector2(-10, 2), edge);
            AddFrameLine(frame.transform, "Left", new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 8), new Vector2(2, -8), edge);
            AddFrameLine(frame.transform, "Right", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-2, 8), new Vector2(-1, -8), edge);

            var marks = new Color(0.94f, 0.94f, 0.94f, 0.62f);
            // The corner diamonds sit 5 units in from each corner.
            AddFrameMark(frame.transform, "MarkTL", new Vector2(0, 1), new Vector2(5, -5), 4, marks);
            AddFrameMark(frame.transform, "MarkTR", new Vector2(1, 1), new Vector2(-5, -5), 4, marks);
            AddFrameMark(frame.transform, "MarkBL", new Vector2(0, 0), new Vector2(5, 5), 4, marks);
            AddFrameMark(frame.transform, "MarkBR", new Vector2(1, 0), new Vector2(-5, 5), 4, marks);
            AddFrameMark(frame.transform, "MarkTop", new Vector2(0.5f, 1), new Vector2(0, -1), 5, new Color(0.98f, 0.98f, 0.98f, 0.78f));
            // Hidden until the flat footer positions it.
            frame.SetActive(false);
        }

        /// <summary>
        /// Fills its parent with a frame: edge lines stopping 6 units short of each corner, a
        /// diamond at each corner, and larger diamonds centred on the top and bottom edges.
        /// </summary>
        private void CreateAreaFrame(Transform parent)
        {
            var frame = NewRect("Frame", parent);
            var rect = frame.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var edge = new Color(0.94f, 0.94f, 0.94f, 0.62f);
            // Lines are 1 unit thick, set 1 unit in from their edge.
            AddFrameLine(frame.transform, "Top", new Vector2(0, 1), new Vector2(1, 1), new Vector2(6, -2), new Vector2(-6, -1), edge);
            AddFrameLine(frame.transform, "Bottom", new Vector2(0, 0), new Vector2(1, 0), new Vector2(6, 1), new Vector2(-6, 2), edge);
            AddFrameLine(frame.transform, "Left", new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 6), new Vector2(2, -6), edge);
            AddFrameLine(frame.transform, "Right", new Vector2(1, 0), new Vector2(1, 1), new Vector2(-2, 6), new Vector2(-1, -6), edge);

            var corners = new Color(0.98f, 0.98f, 0.98f, 0.90f);
            // Corner diamonds are 5 units, 4 units in from each corner; the top diamond is 7 units
            // and fully opaque.
            AddFrameMark(frame.transform, "MarkTopLeft", new Vector2(0, 1), new Vector2(4, -4), 5, corners);
            AddFrameMark(frame.transform, "MarkTopRight", new Vector2(1, 1), new Vector2(-4, -4), 5, corners);
            AddFrameMark(frame.transform, "MarkBottomLeft", new Vector2(0, 0), new Vector2(4, 4), 5, corners);
            AddFrameMark(frame.transform, "MarkBottomRight", new Vector2(1, 0), new Vector2(-4, 4), 5, corners);
            AddFrameMark(frame.transform, "MarkTop", new Vector2(0.5f, 1), new Vector2(0, -1), 7, new Color(1f, 1f, 1f, 1f));
            AddFrameMark(frame.transform, "MarkBottom", new Vector2(0.5f, 0), new Vector2(0, 1), 5, new Color(0.9f, 0.9f, 0.9f, 0.72f));
        }

        /// <summary>
        /// Adds a raycast-blocking-free image stretched between the given anchors and offsets, used
        /// for thin rules.
        /// </summary>
        private void AddFrameLine(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
        {
            var line = NewRect(name, parent);
            var rect = line.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            var image = line.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = color;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Adds a square of the given size turned 45° so it draws as a diamond, centred at the
        /// given offset from a single anchor point.
        /// </summary>
        private void AddFrameMark(Transform parent, string name, Vector2 anchor, Vector2 position, float size, Color color)
        {
            var mark = NewRect(name, parent);
            var rect = mark.GetComponent<RectTransform>();
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = position;
            // The rotation is about the centred pivot, so the diamond stays centred on its
            // position.
            rect.localRotation = Quaternion.Euler(0, 0, 45);
            var image = mark.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = color;
            image.raycastTarget = false;
        }

        /// <summary>One bench inside a taxonomy column: a small marker, the bench name and,
        /// outside the flat drawer, a subtitle line.</summary>
        private void CreateColumnBenchItem(BenchEntry entry, float x, float top, float width, float height, int index)
        {
            // Objects are named Bench_ plus the entry key, and each item is placed by hand with
            // SetTopLeft.
            var row = NewRect("Bench_" + entry.Key, _columnsContent);
            SetTopLeft(row, x, top, width, height);
            var background = row.AddComponent<Image>();
            background.sprite = _whiteSprite;
            // A clear background is still the raycast target, so the whole cell responds to hover
            // and clicks.
            background.color = Color.clear;

            var wash = NewRect("HoverTint", row.transform);
            var washRect = wash.GetComponent<RectTransform>();
            washRect.anchorMin = Vector2.zero;
            washRect.anchorMax = Vector2.one;
            washRect.offsetMin = Vector2.zero;
            washRect.offsetMax = Vector2.zero;
            var washImage = wash.AddComponent<Image>();
            washImage.sprite = _whiteSprite;
            washImage.color = new Color(0.72f, 0.59f, 0.36f, 0.10f);
            washImage.raycastTarget = false;
            // The hover wash starts hidden; BenchRowHover switches it on while the pointer is over
            // the item.
            wash.SetActive(false);

            var button = row.AddComponent<Button>();
            var outline = row.AddComponent<Outline>();
            outline.effectColor = Color.clear;
            outline.effectDistance = new Vector2(1f, -1f);
            button.targetGraphic = background;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.84f, 0.52f, 1f);
            colors.pressedColor = new Color(0.86f, 0.66f, 0.34f, 1f);
            colors.selectedColor = new Color(1f, 0.90f, 0.64f, 1f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // A click hides the preview and starts the warp, then closes the drawer without
            // restoring the cursor; a failed warp leaves it open with its message on the status line.
            button.onClick.AddListener(() =>
            {
                HidePreview();
                if (WarpService.Warp(entry))
                {
                    CloseForGame();
                }
                else if (_statusText != null)
                {
                    _statusText.text = L.WarpFailed;
                }
            });

            // BenchRowHover drives the hover and current-bench states and calls ShowPreview and
            // HidePreview on enter and exit.
            var hover = row.AddComponent<BenchRowHover>();
            hover.Entry = entry;
            hover.OnEnter = ShowPreview;
            hover.OnExit = _ => HidePreview();
            hover.Outline = outline;
            hover.HoverTint = wash;
            // Marks the item when this bench is the player's respawn point.
            var current = IsCurrentBench(entry);
            hover.IsCurrent = current;
            AddCurrentHighlight(row, hover, withTag: false);
            var marker = NewRect("Accent", row.transform);
            var markerRect = marker.GetComponent<RectTransform>();
            markerRect.anchorMin = new Vector2(0, 0.5f);
            markerRect.anchorMax = new Vector2(0, 0.5f);
            markerRect.pivot = new Vector2(0.5f, 0.5f);
            // The current bench's diamond is larger (5 instead of 3) and sits 1 unit further in.
            markerRect.sizeDelta = new Vector2(current ? 5 : 3, current ? 5 : 3);
            markerRect.anchoredPosition = new Vector2(current ? 8 : 7, 0);
            markerRect.localRotation = Quaternion.Euler(0, 0, 45);
            var accent = marker.AddComponent<Image>();
            accent.sprite = _whiteSprite;
            // Marker colour: the selected colour for the current bench, a faint grey for fixed
            // benches not yet discovered, and gold otherwise.
            accent.color = current
                ? BenchTheme.Current.ButtonSelected
                : entry.Fixed && !entry.Discovered
                ? new Color(0.52f, 0.50f, 0.44f, 0.22f)
                : new Color(0.78f, 0.64f, 0.39f, 0.52f);
            accent.raycastTarget = false;
            // In flat, only the current bench shows its marker.
            marker.SetActive(!MinimalFlat | current);
            hover.MarkerImage = accent;

            var line = NewRect("Separator", row.transform);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 0);
            lineRect.anchorMax = new Vector2(1, 0);
            lineRect.offsetMin = new Vector2(0, 0);
            lineRect.offsetMax = new Vector2(0, 1);
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = _whiteSprite;
            lineImage.color = new Color(0.66f, 0.58f, 0.44f, 0.17f);
            lineImage.raycastTarget = false;
            line.SetActive(!MinimalFlat);

            // Subtitle: the current-bench label (empty in flat), or the compact subtitle, which is
            // empty for discovered fixed benches.
            var subtitle = current ? (MinimalFlat ? string.Empty : L.CurrentBench) : BenchSubtitle(entry, true);
            // With no subtitle the name fills the whole height; otherwise it takes the top 62% of
            // the item.
            var nameBottom = string.IsNullOrEmpty(subtitle) ? 0f : 0.38f;
            var nameColor = current
                ? BenchTheme.Current.ButtonSelected
                : MinimalFlat
                ? Color.white
                : entry.Fixed && !entry.Discovered ? new Color(0.76f, 0.72f, 0.64f) : new Color(0.95f, 0.91f, 0.82f);
            // Flat ignores the subtitle split and uses a larger 18-point name with a smaller left
            // inset.
            var name = CreateText(row.transform, "Main", L.Bench(entry.DisplayName), MinimalFlat ? 18 : 12, nameColor, TextAnchor.MiddleLeft, new Vector2(0, MinimalFlat ? 0f : nameBottom), new Vector2(1, 1), new Vector2(MinimalFlat ? 4 : 14, 0), new Vector2(-4, -2));
            name.fontStyle = MinimalFlat || current ? FontStyle.Bold : FontStyle.Normal;
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.resizeTextForBestFit = !MinimalFlat;
            name.resizeTextMinSize = 9;
            name.resizeTextMaxSize = MinimalFlat ? 18 : 12;

            // The subtitle line is drawn only outside flat.
            if (!MinimalFlat && !string.IsNullOrEmpty(subtitle))
            {
                var sub = CreateText(row.transform, "Sub", subtitle, 9, current ? BenchTheme.Current.ButtonSelected : (entry.Fixed && !entry.Discovered ? new Color(0.60f, 0.56f, 0.48f) : new Color(0.72f, 0.66f, 0.54f)), TextAnchor.MiddleLeft, new Vector2(0, 0f), new Vector2(1, 0.4f), new Vector2(14, 2), new Vector2(-4, 0));
                sub.raycastTarget = false;
                hover.SubLabel = sub;
            }

            hover.MainLabel = name;
        }

        /// <summary>
        /// Picks the line under a bench's name. Non-fixed entries show the placed-bench label, or
        /// their area, or failing that their marker. Fixed entries show nothing (compact) or a
        /// fixed-bench label when discovered, and an undiscovered label otherwise.
        /// </summary>
        private static string BenchSubtitle(BenchEntry entry, bool compact)
        {
            if (!entry.Fixed)
            {
                // A placed bench is recognised by its bench object name, compared ignoring case.
                if (string.Equals(entry.BenchObject, "BenchScan_PlacedBench", StringComparison.OrdinalIgnoreCase))
                {
                    return L.PlacedBenchName;
                }

                // Other non-fixed entries fall back to the raw marker when they have no area.
                return !string.IsNullOrEmpty(entry.Area) ? FormatArea(entry.Area) : entry.Marker;
            }

            // Compact callers get an empty string for discovered fixed benches, so no subtitle
            // line is drawn.
            if (entry.Discovered)
            {
                return compact ? string.Empty : L.FixedBench;
            }

            // Undiscovered fixed benches always get a line, short or long.
            return compact ? L.UndiscoveredOnly : L.FixedBenchUndiscovered;
        }

        /// <summary>
        /// Places an object by its top-left corner inside a top-left-anchored parent, with y
        /// growing downward: a top of 52 becomes an anchoredPosition y of −52.
        /// </summary>
        private static void SetTopLeft(GameObject go, float x, float top, float width, float height)
        {
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            // The negative y turns the downward top offset into Unity's upward-positive
            // coordinates.
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, height);
        }

        // Recognised by comparing scene+marker against the live respawn point, so it works
        // whether the player reached the bench themselves, warped here, or asked to be put here.
        private static bool IsCurrentBench(BenchEntry entry)
        {
            if (entry == null)
            {
                return false;
            }
            // False when there is no game, no player data, or no respawn scene or marker.
            var game = GameManager.instance;
            var data = game == null ? null : game.playerData;
            if (data == null || string.IsNullOrEmpty(data.respawnScene) || string.IsNullOrEmpty(data.respawnMarkerName))
            {
                return false;
            }
            // Scene and marker must both match, ignoring case.
            return string.Equals(entry.Scene, data.respawnScene, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Marker, data.respawnMarkerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Gives a row the current-bench treatment: a whole-row gold wash, a left
        /// bar, and optionally a tag pinned to the right. The state itself is driven by
        /// BenchRowHover so the highlight can never disagree with the row's resting state.</summary>
        private void AddCurrentHighlight(GameObject parent, BenchRowHover hover, bool withTag)
        {
            // Builds the current-bench wash and left bar hidden; BenchRowHover turns them on from
            // IsCurrent.
            var wash = NewRect("CurrentWash", parent.transform);
            var washRect = wash.GetComponent<RectTransform>();
            washRect.anchorMin = Vector2.zero;
            washRect.anchorMax = Vector2.one;
            washRect.offsetMin = Vector2.zero;
            washRect.offsetMax = Vector2.zero;
            var washImage = wash.AddComponent<Image>();
            washImage.sprite = _whiteSprite;
            washImage.color = new Color(0.78f, 0.64f, 0.39f, 0.10f);
            washImage.raycastTarget = false;
            // The wash and bar both start inactive, so a row that is not current never shows them.
            wash.SetActive(false);

            var bar = NewRect("CurrentBar", parent.transform);
            var barRect = bar.GetComponent<RectTransform>();
            barRect.anchorMin = new Vector2(0, 0);
            barRect.anchorMax = new Vector2(0, 1);
            barRect.offsetMin = new Vector2(0, 3);
            barRect.offsetMax = new Vector2(2, -3);
            var barImage = bar.AddComponent<Image>();
            barImage.sprite = _whiteSprite;
            barImage.color = new Color(0.78f, 0.64f, 0.39f, 0.72f);
            barImage.raycastTarget = false;
            bar.SetActive(false);

            // The hover component keeps these references so that ApplyFlatLightInk can recolour
            // them later.
            hover.CurrentWash = wash;
            hover.CurrentBar = bar;

            if (withTag)
            {
                // The optional tag sits in the lower-right corner of the row and also starts
                // hidden.
                var tag = CreateText(parent.transform, "CurrentTag", L.CurrentTag, 9, new Color(0.78f, 0.64f, 0.39f, 1f), TextAnchor.MiddleRight, new Vector2(1, 0), new Vector2(1, 0.36f), new Vector2(-6, 0), new Vector2(-46, 0));
                tag.raycastTarget = false;
                tag.gameObject.SetActive(false);
                hover.CurrentTag = tag;
            }
        }

        /// <summary>
        /// Turns a raw area key into a display label. Empty gives the unknown-area label. A name
        /// L.Area translates is used as it is. An all-caps key is title-cased, so "ABC_DEF" becomes
        /// "Abc Def". Anything else is returned unchanged.
        /// </summary>
        private static string FormatArea(string area)
        {
            if (string.IsNullOrEmpty(area))
            {
                return L.UnknownArea;
            }
            // L.Area returning its input unchanged is taken to mean there is no translated name.
            var named = L.Area(area);
            if (named != area)
            {
                return named;
            }
            // Only fully upper-case keys are reformatted, so mixed-case names keep their spelling.
            if (area == area.ToUpperInvariant())
            {
                var lower = area.Replace('_', ' ').ToLowerInvariant();
                return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(lower);
            }

            // Mixed-case keys with no translation pass through as they are.
            return area;
        }

        /// <summary>
        /// Adds a list-layout area header: a short rule, a muted label and an underline.
        /// </summary>
        private void CreateAreaHeader(string area)
        {
            var row = NewRect("Area_" + area, _content);
            // The LayoutElement fixes the height at 38 units (32 in minimal mode), so the vertical
            // layout gives every header the same size.
            var layout = row.AddComponent<LayoutElement>();
            var areaHeaderHeight = _minimalMode ? 32f : 38f;
            layout.preferredHeight = areaHeaderHeight;
            layout.minHeight = areaHeaderHeight;
            var marker = NewRect("Marker", row.transform);
            var markerRect = marker.GetComponent<RectTransform>();
            markerRect.anchorMin = new Vector2(0, 0.5f);
            markerRect.anchorMax = new Vector2(0, 0.5f);
            markerRect.pivot = new Vector2(0.5f, 0.5f);
            markerRect.sizeDelta = new Vector2(_minimalMode ? 12 : 16, 1);
            markerRect.anchoredPosition = new Vector2(_minimalMode ? 10 : 12, 0);
            var image = marker.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = new Color(0.72f, 0.60f, 0.42f, 0.46f);
            image.raycastTarget = false;
            // The label is inset past the short rule on the left.
            CreateText(row.transform, "Label", area, _minimalMode ? 15 : 18, new Color(0.70f, 0.59f, 0.42f), TextAnchor.MiddleLeft, Vector2.zero, Vector2.one, _minimalMode ? new Vector2(20, 2) : new Vector2(24, 2), new Vector2(-10, -2)).fontStyle = FontStyle.Normal;
            var line = NewRect("Line", row.transform);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 0);
            lineRect.anchorMax = new Vector2(1, 0);
            lineRect.offsetMin = new Vector2(0, 0);
            lineRect.offsetMax = new Vector2(0, 1);
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = _whiteSprite;
            lineImage.color = new Color(0.66f, 0.58f, 0.44f, 0.23f);
            lineImage.raycastTarget = false;
        }

        /// <summary>
        /// Adds a list row, 52 units tall (38 in minimal mode). The full drawer shows a name over a
        /// subtitle with a right-hand warp label; minimal mode shows only the name across the row.
        /// </summary>
        private void CreateBenchRow(BenchEntry entry, int index)
        {
            var row = NewRect("Bench_" + entry.Key, _content);
            // Min and preferred heights match, so the vertical layout never squeezes or stretches
            // the row.
            var layout = row.AddComponent<LayoutElement>();
            var benchRowHeight = _minimalMode ? 38f : 52f;
            layout.preferredHeight = benchRowHeight;
            layout.minHeight = benchRowHeight;
            var image = row.AddComponent<Image>();
            image.sprite = _whiteSprite;
            // The clear image is the row's raycast target and button graphic.
            image.color = Color.clear;
            var wash = NewRect("HoverTint", row.transform);
            var washRect = wash.GetComponent<RectTransform>();
            washRect.anchorMin = Vector2.zero;
            washRect.anchorMax = Vector2.one;
            washRect.offsetMin = Vector2.zero;
            washRect.offsetMax = Vector2.zero;
            var washImage = wash.AddComponent<Image>();
            washImage.sprite = _whiteSprite;
            washImage.color = new Color(0.72f, 0.59f, 0.36f, 0.10f);
            washImage.raycastTarget = false;
            wash.SetActive(false);
            var button = row.AddComponent<Button>();
            var outline = row.AddComponent<Outline>();
            outline.effectColor = Color.clear;
            outline.effectDistance = new Vector2(1f, -1f);
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.84f, 0.52f, 1f);
            colors.pressedColor = new Color(0.86f, 0.66f, 0.34f, 1f);
            colors.selectedColor = new Color(1f, 0.90f, 0.64f, 1f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            // Same click handling as the other entry views: hide the preview, warp, then close for
            // the game.
            button.onClick.AddListener(() =>
            {
                HidePreview();
                if (WarpService.Warp(entry))
                {
                    CloseForGame();
                }
                else if (_statusText != null)
                {
                    _statusText.text = L.WarpFailed;
                }
            });
            var hover = row.AddComponent<BenchRowHover>();
            hover.Entry = entry;
            hover.OnEnter = ShowPreview;
            hover.OnExit = _ => HidePreview();
            hover.Outline = outline;
            hover.HoverTint = wash;
            // The current-bench check uses the live respawn point, so it is re-evaluated on every
            // Refresh.
            var current = IsCurrentBench(entry);
            hover.IsCurrent = current;
            AddCurrentHighlight(row, hover, withTag: false);
            var marker = NewRect("Accent", row.transform);
            var markerRect = marker.GetComponent<RectTransform>();
            markerRect.anchorMin = new Vector2(0, 0.5f);
            markerRect.anchorMax = new Vector2(0, 0.5f);
            markerRect.pivot = new Vector2(0.5f, 0.5f);
            markerRect.sizeDelta = new Vector2(current ? 6 : 4, current ? 6 : 4);
            markerRect.anchoredPosition = new Vector2(current ? 12 : 11, 0);
            markerRect.localRotation = Quaternion.Euler(0, 0, 45);
            var accent = marker.AddComponent<Image>();
            accent.sprite = _whiteSprite;
            accent.color = current
                ? BenchTheme.Current.ButtonSelected
                : entry.Fixed && !entry.Discovered
                ? new Color(0.52f, 0.50f, 0.44f, 0.28f)
                : new Color(0.78f, 0.64f, 0.39f, 0.62f);
            accent.raycastTarget = false;
            // In minimal mode only the current bench shows its marker.
            marker.SetActive(!_minimalMode | current);
            hover.MarkerImage = accent;

            var line = NewRect("Separator", row.transform);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 0);
            lineRect.anchorMax = new Vector2(1, 0);
            lineRect.offsetMin = new Vector2(0, 0);
            lineRect.offsetMax = new Vector2(0, 1);
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = _whiteSprite;
            lineImage.color = new Color(0.66f, 0.58f, 0.44f, 0.18f);
            lineImage.raycastTarget = false;

            // The full drawer puts the name in the top 60%, leaving 78 units on the right for the
            // warp label; minimal mode centres it across the full row.
            var name = CreateText(row.transform, "Main", L.Bench(entry.DisplayName), _minimalMode ? 14 : 15, current ? BenchTheme.Current.ButtonSelected : (entry.Fixed && !entry.Discovered ? new Color(0.76f, 0.72f, 0.64f) : new Color(0.95f, 0.91f, 0.82f)), TextAnchor.MiddleLeft, _minimalMode ? Vector2.zero : new Vector2(0, 0.40f), _minimalMode ? Vector2.one : new Vector2(1, 1), _minimalMode ? new Vector2(22, 2) : new Vector2(26, 0), _minimalMode ? new Vector2(-18, -2) : new Vector2(-78, -4));
            name.fontStyle = current ? FontStyle.Bold : FontStyle.Normal;
            hover.MainLabel = name;
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.resizeTextForBestFit = true;
            name.resizeTextMinSize = 11;
            name.resizeTextMaxSize = _minimalMode ? 14 : 15;

            // The subtitle and warp label exist only in the full drawer.
            if (!_minimalMode)
            {
                var sub = CreateText(row.transform, "Sub", current ? L.CurrentBench : BenchSubtitle(entry, false), 10, current ? BenchTheme.Current.ButtonSelected : (entry.Fixed && !entry.Discovered ? new Color(0.60f, 0.56f, 0.48f) : new Color(0.72f, 0.66f, 0.54f)), TextAnchor.MiddleLeft, new Vector2(0, 0f), new Vector2(1, 0.46f), new Vector2(26, 5), new Vector2(-78, 0));
                sub.horizontalOverflow = HorizontalWrapMode.Wrap;
                sub.resizeTextForBestFit = true;
                sub.resizeTextMinSize = 9;
                sub.resizeTextMaxSize = 10;
                hover.SubLabel = sub;
                // The warp label lives in the row's last 64 units and lets its text overflow
                // horizontally rather than wrap.
                var action = CreateText(row.transform, "Action", L.Warp, 10, new Color(0.80f, 0.69f, 0.50f), TextAnchor.MiddleRight, new Vector2(1, 0), new Vector2(1, 1), new Vector2(-76, 0), new Vector2(-12, 0));
                action.raycastTarget = false;
                action.horizontalOverflow = HorizontalWrapMode.Overflow;
                action.resizeTextForBestFit = true;
                action.resizeTextMinSize = 8;
                action.resizeTextMaxSize = 11;
            }
        }

        /// <summary>
        /// Adds a grid tile. The GridLayoutGroup sizes it at 144×50, so no LayoutElement is needed;
        /// the name and subtitle are centred.
        /// </summary>
        private void CreateBenchTile(BenchEntry entry, int index)
        {
            // Tiles go into the grid container, whose layout places them in reading order.
            var row = NewRect("Bench_" + entry.Key, _gridContent);
            var image = row.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = Color.clear;
            var wash = NewRect("HoverTint", row.transform);
            var washRect = wash.GetComponent<RectTransform>();
            washRect.anchorMin = Vector2.zero;
            washRect.anchorMax = Vector2.one;
            washRect.offsetMin = Vector2.zero;
            washRect.offsetMax = Vector2.zero;
            var washImage = wash.AddComponent<Image>();
            washImage.sprite = _whiteSprite;
            washImage.color = new Color(0.72f, 0.59f, 0.36f, 0.10f);
            washImage.raycastTarget = false;
            wash.SetActive(false);
            var button = row.AddComponent<Button>();
            var outline = row.AddComponent<Outline>();
            outline.effectColor = Color.clear;
            outline.effectDistance = new Vector2(1f, -1f);
            button.targetGraphic = image;
            button.transition = Selectable.Transition.ColorTint;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.84f, 0.52f, 1f);
            colors.pressedColor = new Color(0.86f, 0.66f, 0.34f, 1f);
            colors.selectedColor = new Color(1f, 0.90f, 0.64f, 1f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;
            button.onClick.AddListener(() =>
            {
                HidePreview();
                if (WarpService.Warp(entry))
                {
                    CloseForGame();
                }
                else if (_statusText != null)
                {
                    _statusText.text = L.WarpFailed;
                }
            });
            var hover = row.AddComponent<BenchRowHover>();
            hover.Entry = entry;
            hover.OnEnter = ShowPreview;
            hover.OnExit = _ => HidePreview();
            hover.Outline = outline;
            hover.HoverTint = wash;
            var current = IsCurrentBench(entry);
            hover.IsCurrent = current;
            AddCurrentHighlight(row, hover, withTag: false);
            var marker = NewRect("Accent", row.transform);
            var markerRect = marker.GetComponent<RectTransform>();
            markerRect.anchorMin = new Vector2(0, 0.5f);
            markerRect.anchorMax = new Vector2(0, 0.5f);
            markerRect.pivot = new Vector2(0.5f, 0.5f);
            markerRect.sizeDelta = new Vector2(3, 3);
            markerRect.anchoredPosition = new Vector2(10, 0);
            markerRect.localRotation = Quaternion.Euler(0, 0, 45);
            var accent = marker.AddComponent<Image>();
            accent.sprite = _whiteSprite;
            accent.color = current
                ? BenchTheme.Current.ButtonSelected
                : entry.Fixed && !entry.Discovered
                ? new Color(0.52f, 0.50f, 0.44f, 0.24f)
                : new Color(0.78f, 0.64f, 0.39f, 0.52f);
            accent.raycastTarget = false;
            hover.MarkerImage = accent;

            var line = NewRect("Separator", row.transform);
            var lineRect = line.GetComponent<RectTransform>();
            lineRect.anchorMin = new Vector2(0, 0);
            lineRect.anchorMax = new Vector2(1, 0);
            lineRect.offsetMin = new Vector2(0, 0);
            lineRect.offsetMax = new Vector2(0, 1);
            var lineImage = line.AddComponent<Image>();
            lineImage.sprite = _whiteSprite;
            lineImage.color = new Color(0.66f, 0.58f, 0.44f, 0.17f);
            lineImage.raycastTarget = false;

            line.SetActive(!MinimalFlat);
            // The name fills the top 68% of the tile and shrinks down to size 9 to fit.
            var name = CreateText(row.transform, "Main", L.Bench(entry.DisplayName), 12, current ? BenchTheme.Current.ButtonSelected : (entry.Fixed && !entry.Discovered ? new Color(0.76f, 0.72f, 0.64f) : new Color(0.95f, 0.91f, 0.82f)), TextAnchor.MiddleCenter, new Vector2(0, 0.32f), new Vector2(1, 1), new Vector2(8, 0), new Vector2(-8, -2));
            name.fontStyle = MinimalFlat || current ? FontStyle.Bold : FontStyle.Normal;
            hover.MainLabel = name;
            name.horizontalOverflow = HorizontalWrapMode.Wrap;
            name.resizeTextForBestFit = !MinimalFlat;
            name.resizeTextMinSize = 9;
            name.resizeTextMaxSize = MinimalFlat ? 18 : 12;
            // The subtitle fills the bottom 34% and overflows horizontally rather than wrapping.
            var sub = CreateText(row.transform, "Sub", current ? L.CurrentBench : BenchSubtitle(entry, false), 9, current ? BenchTheme.Current.ButtonSelected : (entry.Fixed && !entry.Discovered ? new Color(0.60f, 0.56f, 0.48f) : new Color(0.72f, 0.66f, 0.54f)), TextAnchor.MiddleCenter, new Vector2(0, 0f), new Vector2(1, 0.34f), new Vector2(4, 2), new Vector2(-4, 0));
            sub.horizontalOverflow = HorizontalWrapMode.Overflow;
            sub.raycastTarget = false;
            hover.SubLabel = sub;
        }

        /// <summary>
        /// Public so that callers outside the drawer can toggle the console; the label follows the
        /// console's visibility afterwards.
        /// </summary>
        public void ToggleConsole()
        {
            var visible = ConsoleWindow.Toggle();
            UpdateConsoleLabel();
            BenchScanPlugin.Log?.LogInfo($"Console toggled: visible={visible}.");
        }

        /// <summary>
        /// The label names the action available: hide while the console shows, show otherwise.
        /// </summary>
        private void UpdateConsoleLabel()
        {
            if (_consoleLabel == null)
            {
                return;
            }

            _consoleLabel.text = ConsoleWindow.IsVisible ? L.ConsoleHide : L.ConsoleShow;
        }

        /// <summary>
        /// Flips the preview setting and saves it. Turning it off hides any preview; turning it on
        /// shows the preview for the entry still recorded as hovered, if any.
        /// </summary>
        private void TogglePreview()
        {
            _previewEnabled = !_previewEnabled;
            BenchScanSettings.PreviewEnabled = _previewEnabled;
            BenchScanSettings.Save();
            if (_previewLabel != null)
            {
                _previewLabel.text = _previewEnabled ? L.PreviewOn : L.PreviewOff;
            }

            // Turning it off returns right after hiding, so no preview can appear until it is
            // turned on again.
            if (!_previewEnabled)
            {
                HidePreview();
                return;
            }

            // A preview is shown again only when an entry is still recorded as hovered.
            if (_hoveredEntry != null)
            {
                ShowPreview(_hoveredEntry);
            }
        }

        /// <summary>
        /// Shows the preview for a hovered entry, using the cached screenshot when there is one and
        /// a generated placeholder with a hint otherwise.
        /// </summary>
        private void ShowPreview(BenchEntry entry)
        {
            if (!_visible || !_previewEnabled || entry == null || _previewPanel == null)
            {
                return;
            }

            // Fixed benches not yet discovered never get a preview.
            if (entry.Fixed && !entry.Discovered)
            {
                HidePreview();
                return;
            }

            _hoveredEntry = entry;
            // The cache may be absent; null then falls through to the placeholder.
            var cached = BenchPreviewCache.Instance?.GetTexture(entry);
            var placeholder = cached == null ? GetPlaceholder(entry) : null;
            _previewImage.texture = cached != null ? (Texture)cached : placeholder;
            _previewTitle.text = L.Bench(entry.DisplayName);
            _previewMeta.text = FormatArea(entry.Area);
            // The hint shows only over the placeholder, never over a real screenshot.
            _previewHint.gameObject.SetActive(cached == null);
            _previewHint.text = cached == null ? L.PreviewHint : string.Empty;
            _previewPanel.SetActive(true);
        }

        /// <summary>
        /// Also forgets the hovered entry, so TogglePreview has nothing to bring back.
        /// </summary>
        private void HidePreview()
        {
            _hoveredEntry = null;
            if (_previewPanel != null)
            {
                _previewPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Builds the hidden preview card on the canvas, beside the panel rather than inside it: a
        /// 280×180 dark card with faint top and bottom rules, a left edge, an image area on top,
        /// and title and meta lines at the bottom.
        /// </summary>
        private void BuildPreview(Transform canvas)
        {
            _previewPanel = NewRect("PreviewPanel", canvas);
            var rect = _previewPanel.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 0);
            rect.anchorMax = new Vector2(1, 0);
            rect.pivot = new Vector2(1, 0);
            rect.sizeDelta = new Vector2(280, 180);
            // The starting position matches the full list drawer; PositionPreview replaces it for
            // the current mode.
            rect.anchoredPosition = new Vector2(-(ListPanelWidth + 28f), 18);
            var image = _previewPanel.AddComponent<Image>();
            image.sprite = _whiteSprite;
            image.color = new Color(0.026f, 0.024f, 0.020f, 0.95f);
            image.raycastTarget = false;

            // Two 1-unit rules inset 8 units from the sides, one along each horizontal edge.
            foreach (var side in new[] { "Top", "Bottom" })
            {
                var rule = NewRect("PreviewRule" + side, _previewPanel.transform);
                var ruleRect = rule.GetComponent<RectTransform>();
                ruleRect.anchorMin = new Vector2(0, side == "Top" ? 1 : 0);
                ruleRect.anchorMax = new Vector2(1, side == "Top" ? 1 : 0);
                ruleRect.offsetMin = new Vector2(8, side == "Top" ? -1 : 0);
                ruleRect.offsetMax = new Vector2(-8, side == "Top" ? 0 : 1);
                var ruleImage = rule.AddComponent<Image>();
                ruleImage.sprite = _whiteSprite;
                ruleImage.color = new Color(0.72f, 0.62f, 0.45f, 0.22f);
                ruleImage.raycastTarget = false;
            }

            var edge = NewRect("PreviewEdge", _previewPanel.transform);
            var edgeRect = edge.GetComponent<RectTransform>();
            edgeRect.anchorMin = new Vector2(0, 0);
            edgeRect.anchorMax = new Vector2(0, 1);
            edgeRect.offsetMin = new Vector2(0, 0);
            edgeRect.offsetMax = new Vector2(1, 0);
            var edgeImage = edge.AddComponent<Image>();
            edgeImage.sprite = _whiteSprite;
            edgeImage.color = new Color(0.78f, 0.66f, 0.44f, 0.42f);
            edgeImage.raycastTarget = false;

            var shot = NewRect("Shot", _previewPanel.transform);
            var shotRect = shot.GetComponent<RectTransform>();
            shotRect.anchorMin = new Vector2(0, 1);
            shotRect.anchorMax = new Vector2(1, 1);
            // The image area is 130 units tall, the same height as the generated placeholder
            // texture.
            shotRect.offsetMin = new Vector2(8, -138);
            shotRect.offsetMax = new Vector2(-8, -8);
            _previewImage = shot.AddComponent<RawImage>();
            _previewImage.color = Color.white;
            _previewImage.raycastTarget = false;

            // Title and meta stack along the bottom 42 units under the image.
            _previewTitle = CreateText(_previewPanel.transform, "Title", string.Empty, 14, new Color(0.91f, 0.87f, 0.76f), TextAnchor.MiddleLeft, new Vector2(0, 0), new Vector2(1, 0), new Vector2(10, 22), new Vector2(-10, 42));
            _previewTitle.fontStyle = FontStyle.Normal;
            _previewMeta = CreateText(_previewPanel.transform, "Meta", string.Empty, 9, new Color(0.72f, 0.66f, 0.54f), TextAnchor.MiddleLeft, new Vector2(0, 0), new Vector2(1, 0), new Vector2(10, 5), new Vector2(-10, 21));
            // The hint shares the image area's rectangle, so it is drawn over the placeholder.
            _previewHint = CreateText(_previewPanel.transform, "Hint", L.PreviewHint, 11, new Color(0.67f, 0.61f, 0.49f), TextAnchor.MiddleCenter, new Vector2(0, 1), new Vector2(1, 1), new Vector2(8, -138), new Vector2(-8, -8));
            _previewPanel.SetActive(false);
        }

        /// <summary>
        /// Returns a cached or newly generated 280×130 placeholder: a tinted card whose colour
        /// comes from the entry key's hash, with a simple bench drawn in gold pixels.
        /// </summary>
        private Texture2D GetPlaceholder(BenchEntry entry)
        {
            // Destroyed textures compare equal to null and are generated again.
            if (_placeholderCache.TryGetValue(entry.Key, out var cached) && cached != null)
            {
                return cached;
            }

            var texture = new Texture2D(280, 130, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // The hue comes from the key's hash: a hash of 123456 gives 456 / 1000 = hue 0.456, at
            // fixed saturation 0.48 and value 0.65.
            var hue = Color.HSVToRGB((Math.Abs(entry.Key == null ? 0 : entry.Key.GetHashCode()) % 1000) / 1000f, 0.48f, 0.65f);
            for (var y = 0; y < texture.height; y++)
            {
                var v = y / (float)texture.height;
                for (var x = 0; x < texture.width; x++)
                {
                    // Horizontal vignette: 0.57 at the centre column, falling to 0.12 at both side
                    // edges.
                    var vignette = Mathf.Clamp01((1f - Math.Abs(x - texture.width * 0.5f) / (texture.width * 0.5f)) * 0.45f + 0.12f);
                    var color = new Color(0.055f + hue.r * vignette, 0.075f + hue.g * vignette, 0.095f + hue.b * vignette, 1f);
                    // Brightness rises from ×0.9 on the bottom row to about ×1.08 on the top row.
                    color *= 0.9f + v * 0.18f;
                    texture.SetPixel(x, y, color);
                }
            }

            // Simple line-art bench: seat, legs and backrest.
            var gold = new Color(0.78f, 0.66f, 0.42f, 1f);
            // The seat is two rows (54 and 55) spanning x 86–193; since row 0 is the bottom of a
            // texture, the legs below it sit lower on screen.
            for (var x = 86; x < 194; x++)
            {
                texture.SetPixel(x, 54, gold);
                texture.SetPixel(x, 55, gold);
            }

            // Legs are two pixels wide at x 92–93 and 187–188, in rows 40–53 under the seat.
            for (var y = 40; y < 54; y++)
            {
                texture.SetPixel(92, y, gold);
                texture.SetPixel(93, y, gold);
                texture.SetPixel(187, y, gold);
                texture.SetPixel(188, y, gold);
            }

            // The backrest rises from the seat's right end, at x 188–189, through rows 55–73.
            for (var y = 55; y < 74; y++)
            {
                texture.SetPixel(188, y, gold);
                texture.SetPixel(189, y, gold);
            }

            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            // Stored under the key, so the next hover reuses it until ApplyTheme clears the cache.
            _placeholderCache[entry.Key] = texture;
            return texture;
        }

        /// <summary>
        /// Creates an empty UI object with a RectTransform under the given parent.
        /// </summary>
        private static GameObject NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps local values, so the offsets set afterwards are
            // relative to the parent.
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Nudges a colour toward dark ink on light themes and toward cream on dark ones, keeping
        /// its alpha. It is applied once, when CreateText makes a label.
        /// </summary>
        private static Color ReadableTextColor(Color color)
        {
            // Lift text toward ink on light themes and toward cream on dark ones.
            var light = BenchTheme.IsLight;
            var target = light ? new Color(0.10f, 0.08f, 0.06f, color.a) : new Color(1f, 0.96f, 0.88f, color.a);
            // Light themes move 10% of the way, dark themes 22%. On a dark theme, (0.70, 0.59,
            // 0.42) becomes about (0.77, 0.67, 0.52).
            return Color.Lerp(color, target, light ? 0.1f : TextReadabilityLift);
        }

        /// <summary>
        /// Every label in the drawer is made here: anchored between the given corners, with
        /// wrapping, vertical truncation, raycasts off and the readability lift applied.
        /// </summary>
        private static Text CreateText(Transform parent, string name, string value, int size, Color color, TextAnchor alignment, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = NewRect(name, parent);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            var text = go.AddComponent<Text>();
            // The flat drawer's labels use the flat font; everything else keeps the
            // regular one. Labels created outside BenchListScreen fall back to the built-in font.
            var owner = parent.GetComponentInParent<BenchListScreen>();
            text.font = owner != null ? (owner.MinimalFlat ? owner._flatFont : owner._font) : null;
            if (text.font == null)
            {
                text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            text.fontSize = size;
            // The caller's colour is lifted here, so a label's starting colour is the lifted
            // value, not the exact one passed in.
            text.color = ReadableTextColor(color);
            text.alignment = alignment;
            text.text = value;
            // Labels never catch the pointer, so clicks and hovers reach the button or row behind
            // them.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            return text;
        }

        /// <summary>
        /// Records a footer button's root rect under a key. A null label is ignored, and
        /// registering a key again replaces the earlier rect.
        /// </summary>
        private void RegisterFooterButton(string key, Text label)
        {
            if (label == null)
            {
                return;
            }

            // The root is the label's parent, the object CreateButton made.
            var rect = label.transform.parent.GetComponent<RectTransform>();
            if (rect != null)
            {
                _footerButtonRects[key] = rect;
            }
        }

        /// <summary>
        /// Moves a registered footer button so that x1 to x2 and y1 to y2 are offsets from the
        /// panel's bottom-left corner.
        /// </summary>
        private void SetFooterButtonRect(string key, float x1, float x2, float y1, float y2)
        {
            var rect = _footerButtonRects.TryGetValue(key, out var value) ? value : null;
            if (rect == null)
            {
                return;
            }

            // Both anchors sit at the bottom-left corner, so the offsets define the rectangle
            // directly.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.offsetMin = new Vector2(x1, y1);
            rect.offsetMax = new Vector2(x2, y2);
        }

        /// <summary>
        /// Lays out the footer and the bottom insets of the viewport and scrollbar for the mode.
        /// Flat and the sidebar use fixed left-hand command buttons; the full drawer uses one row
        /// when wide and two rows otherwise.
        /// </summary>
        private void ApplyFooterLayout(bool wide)
        {
            if (_panel == null)
            {
                return;
            }

            // The width to lay out against. Flat at constant pixel size uses the screen width
            // minus the 48 units of side margin (1920 gives 1872); flat otherwise uses the canvas
            // width minus 48; every other mode uses the panel's sizeDelta width.
            var panelWidth = MinimalFlat && _canvasRoot != null
                ? (_canvasScaler != null && _canvasScaler.uiScaleMode == CanvasScaler.ScaleMode.ConstantPixelSize
                    ? Screen.width - 48f
                    : _canvasRoot.GetComponent<RectTransform>().rect.width - 48f)
                : _panel.GetComponent<RectTransform>().sizeDelta.x;
            // The viewport bottom sits 78 units up with the single-row footer and 128 with two
            // rows.
            var sidebarPad = wide ? 78f : 128f;
            // The page frame is hidden outside flat; flat shows it through
            // PositionFlatPageControls.
            if (_flatPageFrame != null && !MinimalFlat)
            {
                _flatPageFrame.gameObject.SetActive(false);
            }

            // Flat: the list stops 64 units up, the footer rule is hidden, three commands sit on
            // the left, the pager sits in the middle and the remaining buttons sit on the right.
            if (MinimalFlat)
            {
                if (_viewportRect != null)
                {
                    _viewportRect.offsetMin = new Vector2(16, 64);
                }

                if (_scrollbarRect != null)
                {
                    _scrollbarRect.offsetMin = new Vector2(-16, 64);
                }

                if (_footerLineRect != null)
                {
                    _footerLineRect.gameObject.SetActive(false);
                }

                // These three commands sit at fixed x positions from the left edge.
                SetFooterButtonRect("place", 16, 116, 14, 48);
                SetFooterButtonRect("tempwarp", 122, 242, 14, 48);
                SetFooterButtonRect("toggle", 248, 372, 14, 48);
                // The pager is centred on panelWidth / 2, so a wrong width would shift it off
                // centre.
                PositionFlatPageControls(panelWidth);
                PositionMinimalFooterButtons(panelWidth);
                return;
            }

            // Sidebar: the rule sits at 54–56 and every footer button is at a fixed x within the
            // 440-wide panel.
            if (MinimalSidebar)
            {
                if (_viewportRect != null)
                {
                    _viewportRect.offsetMin = new Vector2(20, 64);
                }

                if (_scrollbarRect != null)
                {
                    _scrollbarRect.offsetMin = new Vector2(-18, 64);
                }

                if (_footerLineRect != null)
                {
                    _footerLineRect.offsetMin = new Vector2(20, 54);
                    _footerLineRect.offsetMax = new Vector2(-20, 56);
                }

                // The commands are narrower here than in the full drawer, so all seven footer
                // buttons fit across 440 units.
                SetFooterButtonRect("place", 12, 82, 14, 48);
                SetFooterButtonRect("tempwarp", 86, 170, 14, 48);
                SetFooterButtonRect("toggle", 174, 262, 14, 48);

                PositionMinimalFooterButtons(panelWidth);
                return;
            }

            // The footer rule sits at 72 on one row or 104 on two, with the status text directly
            // above it (58–71 or 108–121).
            var viewportBottom = wide ? 72f : 104f;
            var footerLineY = wide ? 58f : 108f;
            var statusY = wide ? 71f : 121f;
            if (_viewportRect != null)
            {
                _viewportRect.offsetMin = new Vector2(20, sidebarPad);
            }

            if (_scrollbarRect != null)
            {
                _scrollbarRect.offsetMin = new Vector2(-18, sidebarPad);
            }

            if (_footerLineRect != null)
            {
                _footerLineRect.offsetMin = new Vector2(20, viewportBottom);
                _footerLineRect.offsetMax = new Vector2(-20, viewportBottom + 2f);
            }

            if (_statusText != null)
            {
                var statusRect = _statusText.GetComponent<RectTransform>();
                if (statusRect != null)
                {
                    statusRect.offsetMin = new Vector2(26, footerLineY);
                    statusRect.offsetMax = new Vector2(-26, statusY);
                }
            }

            // One row: the commands at fixed x positions up to 528, and close pinned to the right
            // edge.
            if (wide)
            {
                // All commands across one row.
                SetFooterButtonRect("place", 26, 134, 14, 58);
                SetFooterButtonRect("tempwarp", 140, 256, 14, 58);
                SetFooterButtonRect("toggle", 262, 368, 14, 58);
                SetFooterButtonRect("preview", 374, 444, 14, 58);
                SetFooterButtonRect("console", 450, 528, 14, 58);
                // For a 1100-wide grid panel, close spans 1018–1074.
                SetFooterButtonRect("close", panelWidth - 82, panelWidth - 26, 14, 58);
            }
            else
            {
                // Two rows keep every touch target readable.
                var left = 26f;
                // Two rows: three equal buttons per row between 26 units in from each edge, with
                // 10-unit gaps.
                var right = panelWidth - 26f;
                var gap = 10f;
                // For the 560 list panel, (534 − 26 − 20) / 3 = 162.7 per button, giving 26–188.7,
                // 198.7–361.3 and 371.3–534; the width never drops below 112.
                var width = Mathf.Max(112f, (right - left - gap * 2f) / 3f);
                SetFooterButtonRect("place", left, left + width, 62, 104);
                SetFooterButtonRect("tempwarp", left + width + gap, left + width * 2f + gap, 62, 104);
                SetFooterButtonRect("toggle", left + (width + gap) * 2f, left + width * 3f + gap * 2f, 62, 104);
                width = Mathf.Max(112f, (right - left - gap * 2f) / 3f);
                SetFooterButtonRect("preview", left, left + width, 12, 54);
                SetFooterButtonRect("console", left + width + gap, left + width * 2f + gap, 12, 54);
                SetFooterButtonRect("close", left + (width + gap) * 2f, left + width * 3f + gap * 2f, 12, 54);
            }
        }

        /// <summary>
        /// Returns the pager to the header row, left of the layout selector: previous at −400…−360,
        /// indicator at −354…−312 and next at −306…−266 from the top-right corner.
        /// </summary>
        private void PositionFullPageControls()
        {
            SetTopRightButtonRect(_pagePrevLabel, -400, -360, -104, -72);
            SetTopRightButtonRect(_pageNextLabel, -306, -266, -104, -72);
            if (_pageText != null)
            {
                var rect = _pageText.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(1, 1);
                rect.anchorMax = new Vector2(1, 1);
                rect.offsetMin = new Vector2(-354, -104);
                rect.offsetMax = new Vector2(-312, -72);
            }
        }

        /// <summary>
        /// Same as SetButtonRect but measured from the panel's top-right corner, so x and y are
        /// usually negative.
        /// </summary>
        private void SetTopRightButtonRect(Text label, float x1, float x2, float y1, float y2)
        {
            if (label == null)
            {
                return;
            }

            var rect = label.transform.parent.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1, 1);
            rect.anchorMax = new Vector2(1, 1);
            rect.offsetMin = new Vector2(x1, y1);
            rect.offsetMax = new Vector2(x2, y2);
        }

        /// <summary>
        /// Places the style, lights, minimal and close buttons in the footer. The sidebar puts them
        /// at fixed x positions 266–432; flat right-aligns them from panelWidth.
        /// </summary>
        private void PositionMinimalFooterButtons(float panelWidth)
        {
            if (MinimalSidebar)
            {
                // Four 40-unit buttons (34 for close) end at 432, 8 units short of the sidebar's
                // 440 width.
                SetButtonRect(_minimalStyleLabel, 266, 306, 14, 48);
                SetButtonRect(_lightsLabel, 310, 350, 14, 48);
                SetButtonRect(_minimalLabel, 354, 394, 14, 48);
                SetFooterButtonRect("close", 398, 432, 14, 48);
                return;
            }

            // For a panelWidth of 1872: lights 1604–1658, style 1682–1736, minimal 1742–1798 and
            // close 1804–1856.
            SetButtonRect(_lightsLabel, panelWidth - 268, panelWidth - 214, 14, 48);
            SetButtonRect(_minimalStyleLabel, panelWidth - 190, panelWidth - 136, 14, 48);
            SetButtonRect(_minimalLabel, panelWidth - 130, panelWidth - 74, 14, 48);
            SetFooterButtonRect("close", panelWidth - 68, panelWidth - 16, 14, 48);
        }

        /// <summary>
        /// The frame is 428 units wide around the centre, the previous and next buttons are 82 wide
        /// at 92–174 units either side, and the indicator is 172 wide in between.
        /// </summary>
        private void PositionFlatPageControls(float panelWidth)
        {
            // The flat page controls stay centered along the bottom edge.
            var center = panelWidth * 0.5f;
            // For a panelWidth of 1872, the centre is 936, so the frame spans 722–1150.
            if (_flatPageFrame != null)
            {
                _flatPageFrame.anchorMin = Vector2.zero;
                _flatPageFrame.anchorMax = Vector2.zero;
                _flatPageFrame.offsetMin = new Vector2(center - 214, 1);
                _flatPageFrame.offsetMax = new Vector2(center + 214, 59);
                _flatPageFrame.gameObject.SetActive(true);
            }

            // The buttons sit inside the frame's 1–59 height band, at 10–52.
            SetButtonRect(_pagePrevLabel, center - 174, center - 92, 10, 52);
            SetButtonRect(_pageNextLabel, center + 92, center + 174, 10, 52);
            if (_pageText != null)
            {
                var rect = _pageText.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.zero;
                rect.offsetMin = new Vector2(center - 86, 10);
                rect.offsetMax = new Vector2(center + 86, 52);
            }
        }

        /// <summary>
        /// Moves a button through its label to x1–x2 and y1–y2 measured from the panel's
        /// bottom-left corner; a null label is ignored.
        /// </summary>
        private void SetButtonRect(Text label, float x1, float x2, float y1, float y2)
        {
            if (label == null)
            {
                return;
            }

            var rect = label.transform.parent.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.offsetMin = new Vector2(x1, y1);
            rect.offsetMax = new Vector2(x2, y2);
        }

        /// <summary>
        /// Marks the segment matching UiLayout as selected. In minimal mode that is columns or
        /// list, but the selector is hidden there.
        /// </summary>
        private void UpdateLayoutSelector()
        {
            SetSegmentSelected(_layoutListLabel, string.Equals(UiLayout, "list", StringComparison.OrdinalIgnoreCase));
            SetSegmentSelected(_layoutGridLabel, string.Equals(UiLayout, "grid", StringComparison.OrdinalIgnoreCase));
            SetSegmentSelected(_layoutColumnsLabel, string.Equals(UiLayout, "columns", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Sets a segment's colours from the current theme and its selected state; a label without
        /// a BenchTextButton is just tinted directly.
        /// </summary>
        private static void SetSegmentSelected(Text label, bool selected)
        {
            if (label == null)
            {
                return;
            }

            var row = label.transform.parent.GetComponent<BenchTextButton>();
            if (row != null)
            {
                // The segmented top selector should match the page-control hierarchy:
                // quiet ash text, with ONLY the current segment carrying the gold.
                row.NormalColor = BenchTheme.Current.TextSoft;
                row.HoverColor = BenchTheme.Current.ButtonHover;
                row.SelectedColor = BenchTheme.Current.ButtonSelected;
                row.UnderlineColor = BenchTheme.WithAlpha(BenchTheme.Current.Accent, 0.72f);
                row.SetSelected(selected);
                return;
            }

            // The fallback colour uses the same two theme colours as the button path.
            label.color = selected ? BenchTheme.Current.ButtonSelected : BenchTheme.Current.TextSoft;
        }

        /// <summary>
        /// Builds a text button: a transparent clickable image, a centred label best-fitted between
        /// 7 and 17, and a hidden underline, with a BenchTextButton driving its colours. It returns
        /// the label rather than the button, so callers reach the root through
        /// label.transform.parent.
        /// </summary>
        private Text CreateButton(Transform parent, string label, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, UnityEngine.Events.UnityAction onClick, bool primary)
        {
            var go = NewRect("Button_" + label, parent);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            var image = go.AddComponent<Image>();
            image.sprite = _whiteSprite;
            // The clear image is only a raycast target; with transition None it never changes
            // colour itself.
            image.color = Color.clear;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(onClick);
            // Primary buttons get a brighter gold and size 12; the others get muted cream at size
            // 11.
            var normal = primary ? new Color(0.94f, 0.81f, 0.56f, 1f) : new Color(0.78f, 0.73f, 0.62f, 1f);
            var text = CreateText(go.transform, "Label", label, primary ? 12 : 11, normal, TextAnchor.MiddleCenter, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            text.raycastTarget = false;
            text.fontStyle = FontStyle.Normal;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit may shrink or grow the text within 7–17, so the button's size decides the
            // displayed size more than the starting size.
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 7;
            text.resizeTextMaxSize = 17;

            // The 1-unit underline, 3 units in from each side, starts hidden and clear;
            // BenchTextButton decides when and how it shows.
            var underline = NewRect("Underline", go.transform);
            var underlineRect = underline.GetComponent<RectTransform>();
            underlineRect.anchorMin = new Vector2(0, 0);
            underlineRect.anchorMax = new Vector2(1, 0);
            underlineRect.offsetMin = new Vector2(3, 1);
            underlineRect.offsetMax = new Vector2(-3, 2);
            var underlineImage = underline.AddComponent<Image>();
            underlineImage.sprite = _whiteSprite;
            underlineImage.color = Color.clear;
            underlineImage.raycastTarget = false;
            underline.SetActive(false);

            // The button component holds the label, the underline and its four state colours;
            // ApplyTheme and SetSegmentSelected overwrite the colours later.
            var row = go.AddComponent<BenchTextButton>();
            row.Label = text;
            row.Underline = underlineImage;
            row.NormalColor = normal;
            row.HoverColor = new Color(0.96f, 0.89f, 0.72f, 1f);
            row.SelectedColor = new Color(0.94f, 0.82f, 0.59f, 1f);
            row.UnderlineColor = new Color(0.78f, 0.64f, 0.40f, 0.62f);
            // Callers keep the label and reach the button through its parent.
            return text;
        }
    }
}
