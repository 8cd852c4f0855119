using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingQoL.Modules.SettingsUI
{
    // Large raw wheel deltas (one notch reported as 120) are scaled down to single steps.
    internal sealed class WheelScrollRect : ScrollRect
    {
        public override void OnScroll(PointerEventData data)
        {
            Vector2 raw = data.scrollDelta;
            // Deltas under 20 are taken as already in steps and pass unchanged. A delta of 240
            // becomes 2.
            if (Mathf.Abs(raw.y) >= 20f)
                data.scrollDelta = raw / 120f;
            base.OnScroll(data);
        }
    }
}
