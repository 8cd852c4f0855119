/*
 * Draws a text box at the left edge of the HUD while the local player is resting and no inventory,
 * map or menu is open. Tick decides visibility each time it is called. It builds the box lazily
 * under the current Hud and rebuilds the text at most once a second from ComfortInfo.Get and
 * ComfortInfo.TryGetTop. Refresh lays out rows in three columns, using position stops at 42% and
 * 56%, and then sizes the box to fit the text. Any exception hides the box and disables the panel
 * for the rest of the session.
 */
using System;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;

namespace VikingQoL.Modules.Base
{
    internal static class ComfortPanel
    {
        private const float Width = 300f;
        private const float Padding = 10f;
        /// <summary>
        /// Short keeps the first 18 characters and adds "...", so a 25-character name becomes at
        /// most 21 characters.
        /// </summary>
        private const int MaxNameLength = 20;

        private const string Dim = "#9A9184";
        private const string Full = "#A8E07A";

        private static RectTransform _box;
        private static TextMeshProUGUI _text;
        private static Hud _hud;
        /// <summary>
        /// Time of the next refresh; Create resets it to 0 so a new box is filled at once.
        /// </summary>
        private static float _next;
        private static bool _failed;

        internal static void Tick()
        {
            if (_failed) { return; }

            try
            {
                var player = Player.m_localPlayer;
                var resting = BaseConfig.ShowComfortPanel.Value
                    && Hud.instance != null
                    && player != null
                    && !player.IsDead()
                    && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting)
                    && !InventoryGui.IsVisible() && !Minimap.IsOpen() && !Menu.IsVisible();

                if (!resting) { Hide(); return; }
                // A new Hud instance means the old parent is gone, so the box is rebuilt under the
                // new one.
                if (_box == null || _hud != Hud.instance) { Create(Hud.instance); _next = 0f; }

                var now = Time.unscaledTime;
                // Also refreshes when the box is hidden, so it never reappears showing old
                // numbers.
                if (now >= _next || !_box.gameObject.activeSelf)
                {
                    _next = now + 1f;
                    Refresh(player);
                }

                // Activated only after Refresh, so the first visible frame already has its text
                // and height.
                if (!_box.gameObject.activeSelf) { _box.gameObject.SetActive(true); }
            }
            catch (Exception ex)
            {
                // Permanent: Tick returns at once from now on.
                _failed = true;
                Hide();
                Log.Warn("Comfort panel unavailable: " + ex);
            }
        }

        private static void Hide()
        {
            if (_box != null && _box.gameObject.activeSelf) { _box.gameObject.SetActive(false); }
        }

        // A dark box at the left edge of the HUD, with a copy of the hover text for its font.
        private static void Create(Hud hud)
        {
            _hud = hud;
            var go = new GameObject("VikingQoL_ComfortPanel", typeof(RectTransform), typeof(Image));
            _box = (RectTransform)go.transform;
            // Anchored and pivoted at the middle of the left edge, 24 units in, so it grows
            // equally up and down.
            _box.SetParent(hud.m_rootObject.transform, false);
            _box.anchorMin = _box.anchorMax = new Vector2(0f, 0.5f);
            _box.pivot = new Vector2(0f, 0.5f);
            _box.anchoredPosition = new Vector2(24f, 0f);
            // Placeholder height; Refresh sets the real one.
            _box.sizeDelta = new Vector2(Width, 100f);

            var background = go.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.55f);
            background.raycastTarget = false;

            // Cloning the hover name inherits its font and material without looking them up.
            var text = UnityEngine.Object.Instantiate(hud.m_hoverName.gameObject, _box, false);
            text.name = "Text";
            // Removes the clone's child objects so only the text component remains.
            foreach (Transform child in text.transform) { UnityEngine.Object.Destroy(child.gameObject); }

            _text = text.GetComponent<TextMeshProUGUI>();
            var rect = _text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0f, 1f);
            // Insets the text by Padding on every side, matching the Padding * 2 added to the
            // height in Refresh.
            rect.offsetMin = new Vector2(Padding, Padding);
            rect.offsetMax = new Vector2(-Padding, -Padding);
            _text.alignment = TextAlignmentOptions.TopLeft;

            // Rows must stay on one line, or the position stops would misalign the columns.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.enableAutoSizing = false;
            _text.fontSize = 16f;
            _text.lineSpacing = 0f;
            _text.raycastTarget = false;
            _text.color = Color.white;
            _text.text = "";

            // Stays hidden until Tick decides the player is resting.
            go.SetActive(false);
        }

        private static void Refresh(Player player)
        {
            var data = ComfortInfo.Get(player);

            var sb = new StringBuilder();
            // Header with the comfort level and the radius, then the base comfort.
            sb.Append($"<b>Comfort {player.GetComfortLevel()}</b><pos=72%><color={Dim}>{ComfortRange.Radius:0} m</color>\n");
            // Same base value as Result.Total starts from: 2 under a roof, 1 otherwise.
            sb.Append($"Base<pos=42%>{(data.Shelter ? 2 : 1)}\n");

            if (!data.Shelter)
            {
                sb.Append($"<color={Dim}>No roof: furniture doesn't count</color>");
            }
            else
            {
                // A group is listed when a piece of it counts or a buildable piece of it is known.
                foreach (var group in ComfortInfo.Groups)
                {
                    // A group is listed when either a counted piece or a known buildable one
                    // exists.
                    var hasBest = ComfortInfo.TryGetTop(group, out var best);
                    data.Best.TryGetValue(group, out var piece);
                    if (!hasBest && piece == null) { continue; }

                    var use = piece != null ? piece.GetComfort() : 0;
                    // Best is 3 and the current piece gives 2: "2/3" in white. It gives 3: "3/3"
                    // in green. A piece stronger than any buildable raises total to its own value.
                    var total = Math.Max(hasBest ? best : 0, use);

                    string color;
                    // Zero current comfort dims the row even when a piece is listed.
                    if (use <= 0) { color = Dim; }
                    else { color = use >= total ? Full : "#FFFFFF"; }

                    string name;
                    // A dash when nothing of the group counts; "(off)" when the counted piece
                    // gives nothing right now.
                    if (piece == null) { name = "-"; }
                    else { name = Short(ComfortInfo.Name(piece)) + (use <= 0 ? " (off)" : ""); }

                    sb.Append($"<color={color}>{ComfortInfo.GroupName(group)}<pos=42%>{use}/{total}<pos=56%>{name}</color>\n");
                }

                if (data.Other.Count > 0)
                {
                    // Sums the current comfort of all group None pieces, and names the first plus
                    // how many more, for example "Name +2" for three pieces.
                    var other = data.Other.Sum(p => p.GetComfort());
                    var name = Short(ComfortInfo.Name(data.Other[0])) + (data.Other.Count > 1 ? $" +{data.Other.Count - 1}" : "");
                    sb.Append($"Other<pos=42%>{other}<pos=56%>{name}\n");
                }
            }

            // Trimming the last newline keeps preferredHeight from including an empty line.
            _text.text = sb.ToString().TrimEnd('\n');
            _text.ForceMeshUpdate();
            // Height follows the rendered text, which is why ForceMeshUpdate runs first.
            _box.sizeDelta = new Vector2(Width, _text.preferredHeight + Padding * 2f);
        }

        private static string Short(string name)
        {
            // Cuts two characters short of the limit and trims trailing spaces before adding the
            // ellipsis.
            return name.Length <= MaxNameLength ? name : name.Substring(0, MaxNameLength - 2).TrimEnd() + "...";
        }
    }
}
