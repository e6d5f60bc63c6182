/*
 * Recolours a text label and shows or hides an underline from three flags: pointer hover,
 * event-system selection, and a selection pinned by code through SetSelected. Every flag change
 * and every theme change calls Apply, so the visuals always match the latest state.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BenchScan.UI
{
    /// <summary>
    /// Hover/selection feedback for BenchScan's custom text buttons.
    /// </summary>
    public class BenchTextButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        public Text Label;
        public Image Underline;
        public Color NormalColor = new Color(0.74f, 0.69f, 0.58f, 1f);
        public Color HoverColor = new Color(0.93f, 0.85f, 0.67f, 1f);
        public Color SelectedColor = new Color(0.93f, 0.82f, 0.61f, 1f);
        public Color UnderlineColor = new Color(0.78f, 0.64f, 0.40f, 0.72f);

        private bool _hovered;
        private bool _selected;
        /// <summary>
        /// Set only through SetSelected; unlike the other two flags, OnDisable leaves it unchanged.
        /// </summary>
        private bool _selectedPinned;

        public void SetSelected(bool selected)
        {
            // Repeated calls with the same value return early without recolouring.
            if (_selectedPinned == selected) return;
            _selectedPinned = selected;
            Apply();
        }

        public void SetThemeColors(Color normal, Color hover, Color selected, Color underline)
        {
            NormalColor = normal;
            HoverColor = hover;
            SelectedColor = selected;
            UnderlineColor = underline;
            Apply();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            Apply();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            Apply();
        }

        public void OnSelect(BaseEventData eventData)
        {
            _selected = true;
            Apply();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            _selected = false;
            Apply();
        }

        /// <summary>
        /// Only transient state is reset here; a pinned selection survives disable and shows again
        /// on re-enable.
        /// </summary>
        private void OnDisable()
        {
            _hovered = false;
            _selected = false;
            Apply();
        }

        private void Apply()
        {
            bool active = _hovered || _selected || _selectedPinned;
            if (Label != null)
                Label.color = _selectedPinned ? SelectedColor : active ? HoverColor : NormalColor;
            if (Underline != null)
            {
                // When inactive, the underline is cleared and its object deactivated.
                Underline.color = active ? UnderlineColor : Color.clear;
                Underline.gameObject.SetActive(active);
            }
        }
    }
}
