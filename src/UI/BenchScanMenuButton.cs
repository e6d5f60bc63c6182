/*
 * Routes submit and pointer clicks to OnActivate, and cancel to OnCancelAction. Each one is
 * ignored while IsInteractable is false, and an unset callback is skipped.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BenchScan.UI
{
    public class BenchScanMenuButton : MenuSelectable, ISubmitHandler, IPointerClickHandler, ICancelHandler
    {
        public Action OnActivate;
        public Action OnCancelAction;

        public void OnSubmit(BaseEventData eventData)
        {
            Activate();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Activate();
        }

        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through an
        /// ICancelHandler reference, as the event system calls it.
        /// </summary>
        void ICancelHandler.OnCancel(BaseEventData eventData)
        {
            if (IsInteractable()) OnCancelAction?.Invoke();
        }

        private void Activate()
        {
            if (!IsInteractable()) return;
            OnActivate?.Invoke();
        }
    }
}
