using System;
using TMPro;
using UnityEngine;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map
{
    // World clock line under the minimap. The game's own label is copied rather than built
    // from scratch, so it carries exactly the same font and material. It sits in the map
    // root's parent, outside the masked rectangle, which is what lets it hang below.
    internal static class Clock
    {
        private static readonly Color DayColor = new Color(1f, 0.86f, 0.50f);
        private static readonly Color NightColor = new Color(0.62f, 0.74f, 1f);

        /// <summary>
        /// Reused buffer, so corner lookups allocate nothing.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        private static TextMeshProUGUI _text;
        private static Minimap _map;
        private static float _next;
        /// <summary>
        /// After one exception the clock stays off for the rest of the session.
        /// </summary>
        private static bool _failed;

        internal static void Tick()
        {
            if (_failed)
                return;
            try
            {
                Minimap map = Minimap.instance;
                if (map == null || EnvMan.instance == null || ZNet.instance == null || Player.m_localPlayer == null
                    || !MapConfig.ClockEnabled.Value || !MapConfig.ShowClock.Value || !map.m_smallRoot.activeInHierarchy)
                {
                    Hide();
                    return;
                }
                // A new minimap instance needs a new label; the old one belonged to the previous
                // map.
                if (_text == null || _map != map)
                {
                    Create(map);
                    _next = 0f;
                }
                float now = Time.unscaledTime;
                // Updates once a second, but a hidden label is refreshed and shown at once.
                if (now < _next && _text.gameObject.activeSelf)
                    return;
                _next = now + 1f;
                Refresh();
                Place(map);
                if (!_text.gameObject.activeSelf)
                    _text.gameObject.SetActive(true);
            }
            catch (Exception ex)
            {
                _failed = true;
                Hide();
                Log.Warn($"Clock unavailable: {ex}");
            }
        }

        private static void Hide()
        {
            if (_text != null && _text.gameObject.activeSelf)
                _text.gameObject.SetActive(false);
        }

        private static void Create(Minimap map)
        {
            _map = map;
            TMP_Text source = map.m_biomeNameSmall;
            // A copy of the biome label, parented beside the minimap root rather than under the label.
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, map.m_smallRoot.transform.parent, false);
            go.name = "VikingQoL_Clock";
            _text = go.GetComponent<TextMeshProUGUI>();
            RectTransform rect = _text.rectTransform;
            // Centre anchors and a top pivot; the position itself is set in Place.
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(360, 30);
            _text.alignment = TextAlignmentOptions.Top;
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.enableAutoSizing = false;
            _text.fontSize = Mathf.Max(14f, source.fontSize * 0.85f);
            _text.raycastTarget = false;
            _text.text = "";
            go.SetActive(false);
            Log.Debug($"Clock label created (font size {_text.fontSize}, parent '{go.transform.parent.name}').");
        }

        private static void Place(Minimap map)
        {
            map.m_mapImageSmall.rectTransform.GetWorldCorners(Corners);
            // Corners 0 and 3 are the bottom-left and bottom-right, so this is the bottom centre.
            // With the top pivot, the label hangs 4 scaled units below.
            Vector3 mid = (Corners[0] + Corners[3]) * 0.5f;
            float scale = _text.rectTransform.lossyScale.y;
            _text.rectTransform.position = mid + new Vector3(0f, -4f * scale, 0f);
        }

        private static void Refresh()
        {
            EnvMan env = EnvMan.instance;
            double day = env.m_dayLengthSec;
            double fraction = ZNet.instance.GetTimeSeconds() % day / day;
            float cycle = Rescale((float)fraction);
            bool isNight = cycle <= 0.25f || cycle >= 0.75f;
            // There are 144 ten-minute slots. Capping at 143 keeps a cycle of 1.0 from showing
            // 24:00. Example: cycle 0.5 gives slot 72, which is 12:00.
            int minutes = Mathf.Min(143, (int)(cycle * 144f));
            int h = minutes / 6;
            // Slot 75 gives h 12 and m 30.
            int m = minutes % 6 * 10;
            string clock = MapConfig.Clock24Hour.Value
                ? $"{h:00}:{m:00}"
                : $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00} {(h < 12 ? "AM" : "PM")}";
            string content = $"Day {env.GetDay()} · {clock}";
            if (MapConfig.ShowNightCountdown.Value)
            {
                // Day runs from fraction 0.15 to 0.85 of the cycle, night from 0.85 to 1.15.
                double left = fraction < 0.15 ? 0.15 - fraction : fraction < 0.85 ? 0.85 - fraction : 1.15 - fraction;
                content += " · " + (isNight ? "day" : "night") + " in " + VikingQoL.Modules.Stations.StationTimers.Format((float)(left * day));
            }
            // Text and colour are only set when they change.
            if (_text.text != content)
                _text.text = content;
            Color color = isNight ? NightColor : DayColor;
            if (_text.color != color)
                _text.color = color;
        }

        // Maps the day fraction to clock time: 0.15-0.85 covers 06:00-18:00,
        // the remaining fractions cover the night hours.
        private static float Rescale(float fraction)
        {
            if (fraction >= 0.15f && fraction <= 0.85f)
                return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
            // Before 0.15 maps to 0-0.25, and after 0.85 maps to 0.75-1. Example: 0.925 gives 0.75
            // + 0.075/0.15*0.25 = 0.875, which is 21:00.
            return fraction < 0.5f ? fraction / 0.15f * 0.25f : 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
        }
    }
}
