using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace VikingQoL.Modules.SettingsUI
{
    // Pointer enter drives the tooltip instead of querying every slider each frame.
    internal sealed class HoverCallback : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action Enter;
        internal Action Exit;

        /// <summary>
        /// Either action may be unset; that event is then ignored.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) { Enter?.Invoke(); }
        public void OnPointerExit(PointerEventData eventData) { Exit?.Invoke(); }
    }
}
