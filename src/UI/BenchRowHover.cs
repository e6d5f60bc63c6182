/*
 * Tracks pointer hover and UI selection for one picker row and recolours the row to match. The
 * pointer events also pass the row's entry to the OnEnter and OnExit callbacks. ApplyCurrentTheme
 * colours the current-bench decorations and labels from a palette, and stores the outline colour
 * that ApplyOutline shows when the row is neither hovered nor selected. IsCurrent must therefore
 * be set before ApplyCurrentTheme runs. Disabling the row clears both flags, so it reappears
 * unhighlighted.
 */
using System;
using BenchScan.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BenchScan.UI
{
    /// <summary>
    /// Hover behaviour for picker rows: an outline and tint on hover/selection,
    /// plus a highlight (wash, bar, tag and outline) on the current bench's row.
    /// </summary>
    public class BenchRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        public BenchEntry Entry;
        public Action<BenchEntry> OnEnter;
        public Action<BenchEntry> OnExit;
        public Outline Outline;
        public GameObject HoverTint;
        /// <summary>
        /// Changing this later has no visible effect until ApplyCurrentTheme runs again, because
        /// the current outline colour and decorations are computed there.
        /// </summary>
        public bool IsCurrent;
        public GameObject CurrentWash;
        public GameObject CurrentBar;
        public Text CurrentTag;
        public Text MainLabel;
        public Text SubLabel;
        public Image MarkerImage;
        public Color OutlineColor = new Color(0.78f, 0.64f, 0.39f, 0.26f);
        public Color HoverTintColor = new Color(0.72f, 0.59f, 0.36f, 0.10f);
        /// <summary>
        /// Fully transparent, so the outline effect draws nothing.
        /// </summary>
        private static readonly Color NormalOutline = new Color(0f, 0f, 0f, 0f);

        private bool _hovered;
        private bool _selected;
        /// <summary>
        /// Set only by ApplyCurrentTheme; it stays transparent until that has been called.
        /// </summary>
        private Color _currentOutlineColor = new Color(0f, 0f, 0f, 0f);

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            ApplyOutline();
            OnEnter?.Invoke(Entry);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            ApplyOutline();
            OnExit?.Invoke(Entry);
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            ApplyOutline();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            ApplyOutline();
        }

        /// <summary>
        /// Exit and deselect events may not arrive while the row is inactive, so both flags are
        /// cleared here to avoid a stale highlight on re-enable.
        /// </summary>
        private void OnDisable()
        {
            _hovered = false;
            _selected = false;
            ApplyOutline();
        }

        public void ApplyCurrentTheme(BenchThemePalette theme)
        {
            // A current row gets the accent colour at 30% alpha as its resting outline; other rows
            // get none.
            _currentOutlineColor = IsCurrent
                ? BenchTheme.WithAlpha(theme.Accent, 0.30f)
                : NormalOutline;
            if (CurrentWash != null)
            {
                var image = CurrentWash.GetComponent<Image>();
                if (image != null) image.color = BenchTheme.WithAlpha(theme.Accent, 0.15f);
                CurrentWash.SetActive(IsCurrent);
            }
            if (CurrentBar != null)
            {
                var image = CurrentBar.GetComponent<Image>();
                if (image != null) image.color = BenchTheme.WithAlpha(theme.Accent, 0.85f);
                CurrentBar.SetActive(IsCurrent);
            }
            if (CurrentTag != null)
            {
                CurrentTag.color = theme.ButtonHover;
                CurrentTag.gameObject.SetActive(IsCurrent);
            }
            // The marker is recoloured only on the current row; other rows keep whatever colour it
            // already had.
            if (MarkerImage != null && IsCurrent)
                MarkerImage.color = theme.ButtonHover;

            // Label colours are set here except for Aurum with lights off.
            if (!(theme.Id == "aurum" && !BenchScanSettings.LightsOn))
            {
                bool undiscovered = Entry != null && Entry.Fixed && !Entry.Discovered;
                if (MainLabel != null)
                    MainLabel.color = IsCurrent ? theme.ButtonHover : undiscovered ? theme.DisabledText : theme.Text;
                if (SubLabel != null)
                    SubLabel.color = IsCurrent ? theme.ButtonHover : undiscovered
                        ? BenchTheme.WithAlpha(theme.DisabledText, 0.82f) : theme.TextSoft;
            }
            // Reapplied so the newly computed resting outline shows at once, without waiting for a
            // hover change.
            ApplyOutline();
        }

        private void ApplyOutline()
        {
            // Hover or selection outranks the current-bench outline, so a hovered current row
            // shows OutlineColor.
            if (Outline != null)
                Outline.effectColor = _hovered || _selected
                    ? OutlineColor
                    : (IsCurrent ? _currentOutlineColor : NormalOutline);
            if (HoverTint != null)
            {
                var image = HoverTint.GetComponent<Image>();
                if (image != null) image.color = HoverTintColor;
                // SetActive is called only when the visible state actually changes.
                if (HoverTint.activeSelf != (_hovered || _selected)) HoverTint.SetActive(_hovered || _selected);
            }
        }
    }
}
