/*
 * Adds a button at the top of the pause menu by cloning one of the menu's own buttons, swapping
 * its MenuSelectable for a BenchScanMenuButton and placing it first under the Controls container.
 * Start polls every 0.5 s of real time until Install succeeds. Update then keeps the row attached:
 * it rebuilds a missing row every 0.5 s, and while paused checks once a second, reinstalling if
 * the row sits under a different screen. Submitting the row toggles the BenchListScreen on the
 * same GameObject, whose VisibilityChanged event rewrites the row label. The button is also
 * appended to the menu's MenuButtonList entries through reflection so controller navigation
 * reaches it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BenchScan.UI
{
    /// <summary>
    /// Adds the Bench Scan entry as the first entry in the base game pause menu.
    /// Polling keeps the injected row present whenever the concrete pause screen
    /// is visible, and keeps its text synchronized with the overlay state.
    /// </summary>
    public class PauseMenuIntegration : MonoBehaviour
    {
        /// <summary>
        /// Panel component on the same GameObject, fetched in Start; if it is missing, Start logs
        /// an error and stops, TogglePanel does nothing and ApplyRowText shows the closed text.
        /// </summary>
        private BenchListScreen _screen;
        private Text _label;
        private TextMeshProUGUI _tmpLabel;
        /// <summary>
        /// The injected pause-menu button; Unity's null check also reports a destroyed row as null,
        /// which EnsureVisible uses to clear _installed and rebuild.
        /// </summary>
        private GameObject _row;
        /// <summary>
        /// Set only when Install runs to its end; it ends Start's polling loop and keeps Install
        /// from adding a second row.
        /// </summary>
        private bool _installed;
        /// <summary>
        /// Cleared whenever the game is not paused, so the diagnostics dump runs once per pause.
        /// </summary>
        private bool _loggedPauseDiagnostics;
        /// <summary>
        /// Next-run times for the throttles in Update; they use unscaled clocks, so the game's time
        /// scale does not affect them.
        /// </summary>
        private float _nextEnsure;
        private float _nextPreinstall;
        private float _nextUiProbe;
        /// <summary>
        /// Manager cached by Start or by Update's probe; a destroyed manager compares equal to
        /// null, which sends Update back to probing.
        /// </summary>
        private UIManager _ui;

        /// <summary>
        /// Read from L on every access, so the row text follows whatever L returns at that moment.
        /// </summary>
        private static string RowClosed => L.PauseClosed;
        private static string RowOpen => L.PauseOpen;

        private void Update()
        {
            // Without a cached manager, probe for one at most every 0.25 s and only in gameplay
            // scenes; the timer is set before the scene check, so menu scenes are throttled too.
            UIManager ui = _ui;
            if (ui == null)
            {
                if (Time.unscaledTime < _nextUiProbe) return;
                _nextUiProbe = Time.unscaledTime + 0.25f;
                if (!IsGameplayScene()) return;
                ui = UnityEngine.Object.FindObjectOfType<UIManager>();
                _ui = ui;
                if (ui == null) return;
            }
            else if (!IsGameplayScene())
            {
                return;
            }

            // While no row exists, try to build it every 0.5 s whether or not the game is paused,
            // so it is already in place when the pause menu first opens; FindActivePauseScreen can
            // return the configured screen even while it is inactive.
            if (_row == null && Time.realtimeSinceStartup >= _nextPreinstall)
            {
                _nextPreinstall = Time.realtimeSinceStartup + 0.5f;
                EnsureVisible(ui);
            }

            // Everything below runs only while paused.
            if (ui.uiState != GlobalEnums.UIState.PAUSED)
            {
                _loggedPauseDiagnostics = false;
                return;
            }

            // With KeepDrawerOpen set, the panel is reopened on any paused frame where it is ready
            // but hidden.
            if (_screen != null && _screen.IsReady
                && BenchScanSettings.KeepDrawerOpen && !_screen.IsVisible)
            {
                _screen.OpenPersistent();
            }

            if (!_loggedPauseDiagnostics)
            {
                _loggedPauseDiagnostics = true;
                DumpPauseDiagnostics(ui);
            }

            // While paused, the reattachment check runs at most once per second.
            if (Time.realtimeSinceStartup < _nextEnsure) return;
            _nextEnsure = Time.realtimeSinceStartup + 1f;

            EnsureVisible(ui);
        }

        private void DumpPauseDiagnostics(UIManager ui)
        {
            MenuScreen pause = ui.pauseMenuScreen;
            BenchScanPlugin.Log?.LogInfo(
                $"Pause diagnostics: uiState={ui.uiState}, pauseMenuScreen={(pause != null ? GetPath(pause.transform) : "<null>")}, " +
                $"active={(pause != null && pause.gameObject.activeInHierarchy)}, row={(_row != null ? GetPath(_row.transform) : "<null>")}.");
            MenuScreen[] screens = Resources.FindObjectsOfTypeAll<MenuScreen>();
            for (int i = 0; i < screens.Length; i++)
            {
                MenuScreen screen = screens[i];
                if (screen == null || !screen.gameObject.activeInHierarchy) continue;
                Transform controls = screen.transform.Find("Container/Controls");
                StringBuilder childNames = new StringBuilder();
                if (controls != null)
                {
                    for (int child = 0; child < controls.childCount; child++)
                    {
                        if (child > 0) childNames.Append(", ");
                        childNames.Append(controls.GetChild(child).name);
                    }
                }
                BenchScanPlugin.Log?.LogInfo(
                    $"Active MenuScreen: {GetPath(screen.transform)}, children={screen.transform.childCount}, " +
                    $"controls={(controls != null ? controls.childCount.ToString() : "<none>")} [{childNames}].");
            }
        }

        /// <summary>
        /// Returns the first active manager that has a pause screen, else the first active manager
        /// found, else whatever FindObjectOfType returns; FindObjectsOfTypeAll includes inactive
        /// objects and assets, so inactive candidates are skipped.
        /// </summary>
        private static UIManager FindGameplayUIManager()
        {
            UIManager fallback = null;
            UIManager[] managers = Resources.FindObjectsOfTypeAll<UIManager>();
            for (int i = 0; i < managers.Length; i++)
            {
                UIManager candidate = managers[i];
                if (candidate == null || !candidate.gameObject.activeInHierarchy) continue;
                if (candidate.pauseMenuScreen != null) return candidate;
                if (fallback == null) fallback = candidate;
            }
            return fallback ?? UnityEngine.Object.FindObjectOfType<UIManager>();
        }

        private static MenuScreen FindActivePauseScreen(UIManager ui)
        {
            // First choice is the configured pause screen, but only while it is active.
            MenuScreen configured = ui.pauseMenuScreen;
            if (configured != null && configured.gameObject.activeInHierarchy) return configured;

            // Next, any active screen whose full path contains "PauseMenu" or whose own name
            // contains "Pause", both case-insensitive.
            MenuScreen[] screens = Resources.FindObjectsOfTypeAll<MenuScreen>();
            for (int i = 0; i < screens.Length; i++)
            {
                MenuScreen screen = screens[i];
                if (screen == null || !screen.gameObject.activeInHierarchy) continue;
                if (GetPath(screen.transform).IndexOf("PauseMenu", StringComparison.OrdinalIgnoreCase) >= 0
                    || screen.name.IndexOf("Pause", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return screen;
                }
            }
            // Then the configured screen even when inactive; the path search below runs only when
            // no screen is configured, and null comes back if it also fails.
            if (configured != null) return configured;
            for (int i = 0; i < screens.Length; i++)
            {
                MenuScreen screen = screens[i];
                // An invalid scene rules out prefabs and other assets that FindObjectsOfTypeAll
                // also returns, leaving screens placed in loaded scenes.
                if (screen == null || !screen.gameObject.scene.IsValid()) continue;
                string path = GetPath(screen.transform);
                if (path.IndexOf("_UIManager/UICanvas/", StringComparison.OrdinalIgnoreCase) >= 0
                    && path.IndexOf("PauseMenu", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return screen;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps the row under the current pause screen: reactivates it if it was switched off,
        /// destroys and rebuilds it if it sits under a different screen, and builds it if it is
        /// missing.
        /// </summary>
        private void EnsureVisible(UIManager ui)
        {
            MenuScreen pauseScreen = FindActivePauseScreen(ui);
            if (pauseScreen == null) return;
            // A destroyed row reads as null, so _installed is cleared to let Install run again.
            if (_row == null) _installed = false;

            if (_row != null && _row.transform.IsChildOf(pauseScreen.transform))
            {
                if (!_row.activeSelf)
                {
                    _row.SetActive(true);
                    BenchScanPlugin.Log?.LogInfo("Pause menu row was inactive; reactivated.");
                }
                return;
            }

            if (_row != null)
            {
                BenchScanPlugin.Log?.LogWarning(
                    $"Pause menu row is not under the active screen; reinstalling. row={GetPath(_row.transform)}, screen={GetPath(pauseScreen.transform)}.");
                // DestroyImmediate removes the old row within this call, before Install clones a
                // new one into the new screen's Controls.
                UnityEngine.Object.DestroyImmediate(_row);
                _row = null;
                _installed = false;
            }

            if (!_installed)
            {
                Install(pauseScreen.transform);
            }
        }

        /// <summary>
        /// Builds a slash-separated path from the root down; a row X under Controls under a root
        /// Container gives "Container/Controls/X".
        /// </summary>
        private static string GetPath(Transform transform)
        {
            string path = transform.name;
            Transform parent = transform.parent;
            while (parent != null)
            {
                path = parent.name + "/" + path;
                parent = parent.parent;
            }
            return path;
        }

        /// <summary>
        /// Rejects invalid or unnamed scenes and any scene named Pre_Menu_Loader or starting with
        /// "Menu" or "Pre_"; the prefix checks are ordinal and case-sensitive, so "menu_x" still
        /// counts as gameplay.
        /// </summary>
        private static bool IsGameplayScene()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid()) return false;
            string name = scene.name;
            if (string.IsNullOrEmpty(name)) return false;
            return name != "Pre_Menu_Loader"
                && !name.StartsWith("Menu", StringComparison.Ordinal)
                && !name.StartsWith("Pre_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Coroutine: if the panel component exists, polls every 0.5 s of real time until Install
        /// succeeds, caching whichever manager it finds for Update; without the panel it logs and
        /// ends, leaving Update's own checks to run.
        /// </summary>
        private IEnumerator Start()
        {
            _screen = GetComponent<BenchListScreen>();
            if (_screen == null)
            {
                BenchScanPlugin.Log?.LogError("Pause menu integration: BenchListScreen missing.");
                yield break;
            }

            while (!_installed)
            {
                if (IsGameplayScene())
                {
                    UIManager ui = FindGameplayUIManager();
                    if (ui != null)
                    {
                        _ui = ui;
                        EnsureVisible(ui);
                        if (_installed) yield break;
                    }
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        private void Install(Transform pauseScreen)
        {
            if (_installed) return;
            try
            {
                // Prefers the Container/Controls path, otherwise takes the first Transform named
                // Controls anywhere under the screen, inactive ones included.
                Transform controls = pauseScreen.Find("Container/Controls");
                if (controls == null) controls = FindDeep(pauseScreen, "Controls");
                if (controls == null)
                {
                    BenchScanPlugin.Log?.LogError("Pause menu integration: Container/Controls not found.");
                    return;
                }

                // The clone source is OptionsButton, or ContinueButton when that is absent.
                Transform template = controls.Find("OptionsButton") ?? controls.Find("ContinueButton");
                if (template == null)
                {
                    BenchScanPlugin.Log?.LogError("Pause menu integration: no button template found.");
                    return;
                }

                GameObject row = UnityEngine.Object.Instantiate(template.gameObject, controls);
                row.name = "BenchScanButton";
                // Sibling index 0 makes the row the first child, which the Controls layout places
                // at the top.
                row.transform.SetSiblingIndex(0);
                row.transform.localScale = Vector3.one;
                row.SetActive(true);
                _row = row;

                MenuSelectable cloned = row.GetComponent<MenuSelectable>();
                if (cloned == null)
                {
                    BenchScanPlugin.Log?.LogError("Pause menu integration: template has no MenuSelectable.");
                    // Destroy is deferred to frame end, but _row is cleared at once so later
                    // checks treat the row as gone.
                    UnityEngine.Object.Destroy(row);
                    _row = null;
                    return;
                }

                // The template may carry a TextMeshPro label, a legacy Text label or both; each
                // one found is shown and set to the closed text, and the TMP one gets a fixed size
                // of 30 with auto sizing off.
                TextMeshProUGUI modernLabel = row.GetComponentInChildren<TextMeshProUGUI>(true);
                if (modernLabel != null)
                {
                    modernLabel.gameObject.SetActive(true);
                    modernLabel.text = RowClosed;
                    modernLabel.enableAutoSizing = false;
                    modernLabel.fontSize = 30f;
                    _tmpLabel = modernLabel;
                }
                Text legacyLabel = FindLabel(row);
                if (legacyLabel != null)
                {
                    legacyLabel.gameObject.SetActive(true);
                    if (_screen != null && _screen.UiFont != null) legacyLabel.font = _screen.UiFont;
                    legacyLabel.text = RowClosed;
                    _label = legacyLabel;
                }
                RectTransform rowRect = row.GetComponent<RectTransform>();
                CanvasGroup rowGroup = row.GetComponent<CanvasGroup>();
                BenchScanPlugin.Log?.LogInfo(
                    $"Pause menu row built: path={GetPath(row.transform)}, active={row.activeInHierarchy}, sibling={row.transform.GetSiblingIndex()}, " +
                    "size=" + (rowRect != null ? rowRect.rect.size.ToString() : "<no rect>") +
                    ", group=" + (rowGroup != null ? rowGroup.alpha.ToString() : "<none>") +
                    ", tmp=" + (modernLabel != null ? modernLabel.text : "<none>") +
                    ", legacy=" + (legacyLabel != null ? legacyLabel.text : "<none>") + ".");

                // Capture the template's Selectable and menu settings before the MenuSelectable is
                // destroyed, so the replacement keeps the same navigation, transitions, cursors,
                // sounds and vibration.
                Navigation navigation = cloned.navigation;
                Graphic targetGraphic = cloned.targetGraphic;
                Selectable.Transition transition = cloned.transition;
                ColorBlock colors = cloned.colors;
                SpriteState spriteState = cloned.spriteState;
                AnimationTriggers animationTriggers = cloned.animationTriggers;
                GlobalEnums.CancelAction cancelAction = cloned.cancelAction;
                Animator leftCursor = cloned.leftCursor;
                Animator rightCursor = cloned.rightCursor;
                Animator selectHighlight = cloned.selectHighlight;
                bool playSubmitSound = cloned.playSubmitSound;
                Animator descriptionText = cloned.descriptionText;
                VibrationDataAsset submitVibration = cloned.menuSubmitVibration;
                VibrationDataAsset cancelVibration = cloned.menuCancelVibration;

                // Must run while the MenuSelectable still exists, since it reads the flashEffect
                // field from it by reflection.
                DisableRowAnimationAndLocalization(row, cloned);
                cloned.enabled = false;
                // Removed immediately rather than at frame end, so the old component is gone
                // before the replacement is added.
                UnityEngine.Object.DestroyImmediate(cloned, true);

                BenchScanMenuButton button = row.AddComponent<BenchScanMenuButton>();
                button.navigation = navigation;
                button.targetGraphic = targetGraphic;
                button.transition = transition;
                button.colors = colors;
                button.spriteState = spriteState;
                button.animationTriggers = animationTriggers;
                button.cancelAction = cancelAction;
                button.leftCursor = leftCursor;
                button.rightCursor = rightCursor;
                button.selectHighlight = selectHighlight;
                button.playSubmitSound = playSubmitSound;
                button.descriptionText = descriptionText;
                button.menuSubmitVibration = submitVibration;
                button.menuCancelVibration = cancelVibration;
                button.interactable = true;
                // Submitting the row toggles the panel; cancel on it toggles the game's pause
                // state through HandleCancel.
                button.OnActivate = TogglePanel;
                button.OnCancelAction = HandleCancel;

                RectTransform controlsRect = controls as RectTransform;
                // Joining controller navigation is optional: if it throws, the row is kept and
                // still works with the mouse.
                try { AddToList(pauseScreen, button); }
                catch (Exception ex)
                {
                    BenchScanPlugin.Log?.LogWarning("Pause menu list injection skipped: " + ex.Message);
                }

                // Layout's first rebuild after an activation is frame-delayed.
                // Since the row exists before the next open, force the same
                // top + uniform-spacing placement the base menu will use.
                if (controlsRect != null)
                {
                    PrewarmRowLayout(controlsRect);
                    BenchScanPlugin.Log?.LogInfo(
                        "Pause row prewarmed: pos=" + (rowRect != null ? rowRect.anchoredPosition.ToString() : "<no rect>") +
                        ", controls=" + controlsRect.rect.size + ".");
                }

                // The label follows the panel from here on, starting with its current state; a
                // reinstall replaces the earlier subscription. _installed is set last, so an
                // exception anywhere above leaves it false and Start's loop keeps polling.
                _screen.VisibilityChanged -= OnVisibilityChanged;
                _screen.VisibilityChanged += OnVisibilityChanged;
                ApplyRowText();
                _installed = true;
                BenchScanPlugin.Log?.LogInfo("Pause menu row installed at the top of the pause menu.");
            }
            catch (Exception ex)
            {
                BenchScanPlugin.Log?.LogError($"Pause menu integration failed: {ex}");
            }
        }

        /// <summary>
        /// Reproduces a top-anchored VerticalLayoutGroup pass by hand: sums padding, each active
        /// child's preferred height (or its rect height when that is zero or less) and the gaps,
        /// then offsets the start by vertical alignment. Example: padding 10/10, spacing 5 and
        /// three 40-high children give total 150; in a 250-high rect available is 100, a middle
        /// alignment starts at 10 + 50 = 60, and the children's positions land at -80, -125 and
        /// -170.
        /// </summary>
        private static void PrewarmRowLayout(RectTransform controlsRect)
        {
            VerticalLayoutGroup group = controlsRect.GetComponent<VerticalLayoutGroup>();
            if (group == null)
            {
                // Without a VerticalLayoutGroup, fall back to Unity's immediate rebuild.
                LayoutRebuilder.ForceRebuildLayoutImmediate(controlsRect);
                return;
            }

            RectOffset padding = group.padding;
            float spacing = group.spacing;
            List<RectTransform> children = new List<RectTransform>();
            List<float> heights = new List<float>();
            float total = padding.top + padding.bottom;
            for (int i = 0; i < controlsRect.childCount; i++)
            {
                RectTransform child = controlsRect.GetChild(i) as RectTransform;
                // Inactive children and those marked ignoreLayout are skipped, as the layout group
                // would skip them.
                if (child == null || !child.gameObject.activeSelf) continue;
                LayoutElement element = child.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                float height = LayoutUtility.GetPreferredHeight(child);
                if (height <= 0) height = child.rect.height;
                children.Add(child);
                heights.Add(height);
                total += height;
            }
            // Stops here with no children, which also keeps the spacing count below from going to
            // -1.
            if (children.Count == 0) return;
            total += spacing * (children.Count - 1);

            float available = controlsRect.rect.height - total;
            TextAnchor align = group.childAlignment;
            // Upper alignments start at the top padding, middle ones take half the leftover height
            // and any lower one takes all of it; a negative leftover, when content is taller than
            // the rect, moves the start above the padding.
            float yCursor =
                (align == TextAnchor.UpperLeft || align == TextAnchor.UpperCenter || align == TextAnchor.UpperRight)
                    ? padding.top
                    : (align == TextAnchor.MiddleLeft || align == TextAnchor.MiddleCenter || align == TextAnchor.MiddleRight)
                        ? padding.top + available * 0.5f
                        : padding.top + available;

            for (int i = 0; i < children.Count; i++)
            {
                RectTransform child = children[i];
                Vector2 position = child.anchoredPosition;
                // Y anchors are pinned to the top edge so the negative offsets count down from it;
                // x anchors and x position stay as they were.
                child.anchorMin = new Vector2(child.anchorMin.x, 1f);
                child.anchorMax = new Vector2(child.anchorMax.x, 1f);
                child.anchoredPosition = new Vector2(position.x, -(yCursor + heights[i] * 0.5f));
                yCursor += heights[i] + spacing;
            }
        }

        /// <summary>
        /// Prefers the Text on a child named "Menu Button Text", otherwise the first Text anywhere
        /// in the row, inactive ones included; null when there is none.
        /// </summary>
        private static Text FindLabel(GameObject row)
        {
            Text[] texts = row.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i].gameObject.name == "Menu Button Text") return texts[i];
            }
            return row.GetComponentInChildren<Text>(true);
        }

        private static void DisableRowAnimationAndLocalization(GameObject row, MenuSelectable source)
        {
            // The template's flashEffect animator is switched off and hidden only when it lives on
            // a separate object, since deactivating the row itself would hide the button.
            FieldInfo flashField = source.GetType().GetField("flashEffect",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Animator flash = flashField?.GetValue(source) as Animator;
            if (flash != null && flash.gameObject != row)
            {
                flash.enabled = false;
                flash.gameObject.SetActive(false);
            }

            // Every Animator in the row is disabled; those on objects whose names contain "Flash"
            // are hidden as well.
            Animator[] animators = row.GetComponentsInChildren<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (animator == null) continue;
                animator.enabled = false;
                if (animator.gameObject.name.IndexOf("Flash", StringComparison.OrdinalIgnoreCase) >= 0)
                    animator.gameObject.SetActive(false);
            }

            Animation[] animations = row.GetComponentsInChildren<Animation>(true);
            for (int i = 0; i < animations.Length; i++)
            {
                if (animations[i] != null) animations[i].enabled = false;
            }

            // Matched by exact short type name, so these two components are disabled without
            // referencing their types.
            MonoBehaviour[] behaviours = row.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour == null) continue;
                string typeName = behaviour.GetType().Name;
                if (typeName == "AutoLocalizeTextUI" || typeName == "SetTextMeshProGameText")
                    behaviour.enabled = false;
            }
        }

        private static void AddToList(Transform pauseScreen, Selectable button)
        {
            // Looks for the list on the screen itself, then on any descendant, inactive ones
            // included.
            MenuButtonList list = pauseScreen.GetComponent<MenuButtonList>();
            if (list == null) list = pauseScreen.GetComponentInChildren<MenuButtonList>(true);
            if (list == null)
            {
                BenchScanPlugin.Log?.LogWarning("Pause menu integration: MenuButtonList not found; mouse still works.");
                return;
            }

            FieldInfo entriesField = typeof(MenuButtonList).GetField("entries",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // The entry type is taken from the existing array's element type, so the array can be
            // rebuilt without compile-time access to that type.
            Array oldArray = entriesField?.GetValue(list) as Array;
            Type entryType = oldArray?.GetType().GetElementType();
            if (entriesField == null || oldArray == null || entryType == null)
            {
                BenchScanPlugin.Log?.LogWarning(
                    "Pause menu integration: MenuButtonList.entries not accessible on " + GetPath(list.transform) +
                    $"; field={entriesField != null}, entries={oldArray != null}; mouse still works.");
                return;
            }

            // The entry is created with its non-public constructor allowed; SetEntryField silently
            // skips any field the type lacks.
            object locator = Activator.CreateInstance(entryType, true);
            SetEntryField(entryType, locator, "selectable", button);
            SetEntryField(entryType, locator, "condition", null);
            SetEntryField(entryType, locator, "alsoAffectParent", false);
            SetEntryField(entryType, locator, "forceEnable", true);

            // Old entries are kept except nulls, those without a selectable and any earlier
            // BenchScanMenuButton, so reinstalling leaves no stale entries; four entries including
            // one old row keep three, and the new array holds four.
            List<object> retained = new List<object>();
            for (int i = 0; i < oldArray.Length; i++)
            {
                object entry = oldArray.GetValue(i);
                if (entry == null) continue;
                Selectable selectable = GetEntrySelectable(entryType, entry);
                if (selectable == null || selectable is BenchScanMenuButton) continue;
                retained.Add(entry);
            }

            Array updated = Array.CreateInstance(entryType, retained.Count + 1);
            for (int i = 0; i < retained.Count; i++) updated.SetValue(retained[i], i);
            // The new entry goes last in the list even though the row is the first child visually.
            updated.SetValue(locator, retained.Count);
            entriesField.SetValue(list, updated);

            FieldInfo dirtyField = typeof(MenuButtonList).GetField("isDirty",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Flags the list as dirty and, only when the screen is active, runs SetupActive on it
            // right away.
            dirtyField?.SetValue(list, true);
            if (pauseScreen.gameObject.activeInHierarchy) list.SetupActive();
        }

        /// <summary>
        /// Tries a Selectable property first and falls back to a selectable field; returns null if
        /// neither exists or the value is not a Selectable.
        /// </summary>
        private static Selectable GetEntrySelectable(Type entryType, object entry)
        {
            PropertyInfo property = entryType.GetProperty("Selectable",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (property != null) return property.GetValue(entry) as Selectable;
            return entryType.GetField("selectable",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(entry) as Selectable;
        }

        private static void SetEntryField(Type entryType, object entry, string name, object value)
        {
            FieldInfo field = entryType.GetField(name,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            field?.SetValue(entry, value);
        }

        private void TogglePanel()
        {
            // Ignored until the panel reports ready; otherwise closes an open panel or opens it
            // through its pause-menu path.
            if (_screen == null || !_screen.IsReady) return;
            if (_screen.IsVisible) _screen.ClosePanel();
            else _screen.OpenFromPauseMenu();
        }

        /// <summary>
        /// The visibility argument is unused; ApplyRowText rereads IsVisible.
        /// </summary>
        private void OnVisibilityChanged(bool visible)
        {
            ApplyRowText();
        }

        private void ApplyRowText()
        {
            // Covers both label kinds, since either may be absent, and writes a label only when
            // its text differs.
            string text = _screen != null && _screen.IsVisible ? RowOpen : RowClosed;
            if (_label != null && _label.text != text) _label.text = text;
            if (_tmpLabel != null && _tmpLabel.text != text) _tmpLabel.text = text;
        }

        private void HandleCancel()
        {
            // Uses UIManager.instance rather than the cached _ui.
            UIManager ui = UIManager.instance;
            if (ui != null) ui.TogglePauseGame();
        }

        private void OnDestroy()
        {
            // Unhook the event so the panel no longer calls back into this destroyed component.
            if (_screen != null) _screen.VisibilityChanged -= OnVisibilityChanged;
        }

        /// <summary>
        /// Returns the first match in GetComponentsInChildren order, which includes the root itself
        /// and inactive objects; null when nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == name) return all[i];
            }
            return null;
        }
    }
}
