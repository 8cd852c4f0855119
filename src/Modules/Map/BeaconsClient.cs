/*
 * Draws the beacon table on the local client: a ping pin on the map, a vertical LineRenderer beam
 * and a floating distance label per beacon, all held per uid in Visuals. Tick drives everything.
 * It resets when the Minimap instance changes or disappears. It calls Sync when Beacons.Version
 * differs from the last value seen, or every half second. It resizes beams every 0.2 seconds and
 * repositions labels on every call. Sync compares each shown beacon with the table, destroys stale
 * ones and creates missing pins, beams and labels according to the settings. A prefix on the map's
 * middle click turns that click into placing or clearing the player's own beacon.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;

namespace VikingQoL.Modules.Map
{
    // Client side of beacons. While beacons are active, middle click on the map places or
    // clears the own beacon instead of running the vanilla ping.
    [HarmonyPatch]
    internal static class BeaconsClient
    {
        /// <summary>
        /// The beam starts this far below GroundTop.
        /// </summary>
        private const float BeamBelow = 2f;
        /// <summary>
        /// Height of the beam above GroundTop.
        /// </summary>
        private const float BeamHeight = 150f;
        /// <summary>
        /// Alpha at the base of the beam; Paint fades it to zero at the top.
        /// </summary>
        private const float BeamAlpha = 0.7f;

        private static readonly Color VanillaPingBlue = new Color(0.6f, 0.7f, 1f, 1f);

        /// <summary>
        /// Name and Pos are copies of the table entry, used to detect a move or rename. Color,
        /// Width and Meters cache the last applied values so Unity objects are only touched on
        /// change. Meters at -1 forces the first label text.
        /// </summary>
        private sealed class Shown
        {
            public string Name;
            public Vector3 Pos;
            public Minimap.PinData Pin;
            public GameObject Beam;
            public LineRenderer Line;
            public Color Color;
            public float Width;
            public GameObject Label;
            public TextMeshProUGUI LabelText;
            public Vector3 LabelPos;
            public int Meters = -1;
        }

        private static readonly Dictionary<long, Shown> Visuals = new Dictionary<long, Shown>();

        /// <summary>
        /// The minimap the current visuals belong to; a different instance triggers Forget.
        /// </summary>
        private static Minimap _map;
        private static float _nextSync;
        private static float _nextWidth;
        /// <summary>
        /// Version starts at zero and only grows, so -1 forces a Sync on the first Tick.
        /// </summary>
        private static int _syncedVersion = -1;

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick)), HarmonyPrefix]
        private static bool OnMapMiddleClick(Minimap __instance)
        {
            // Returning true lets the vanilla ping run.
            if (!Beacons.Active || Player.m_localPlayer == null)
                return true;
            try
            {
                __instance.HidePinTextInput(false);
                Vector3 world = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                Beacons.Entry mine;
                // A click within PinInteractRadius of the own beacon, measured on XZ, clears it. A
                // click anywhere else places or moves it.
                if (Beacons.TryGetMine(out mine) && Utils.DistanceXZ(world, mine.Pos) < __instance.PinInteractRadius)
                    Beacons.ClearMine();
                else
                    Beacons.Place(world);
                // False skips the vanilla ping handler.
                return false;
            }
            catch (Exception ex)
            {
                Log.Warn("Beacon click: " + ex.Message);
                // On error the vanilla ping still runs.
                return true;
            }
        }

        // The last map is gone. Drop everything that belonged to it.
        internal static void Forget()
        {
            foreach (Shown beacon in Visuals.Values)
            {
                DestroyBeam(beacon);
                DestroyLabel(beacon);
            }
            Visuals.Clear();
            _map = null;
            // Forces a full Sync once a map exists again.
            _syncedVersion = -1;
        }

        internal static void Tick()
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                // Forget runs only when there is something to drop.
                if (Visuals.Count > 0 || _map != null)
                    Forget();
                return;
            }
            // Without a local player the visuals stay as they are but are not updated.
            if (Player.m_localPlayer == null)
                return;
            if (map != _map)
            {
                Forget();
                _map = map;
            }

            float now = Time.unscaledTime;
            // A Version change syncs at once. The half-second timer also picks up changes that do
            // not bump Version, such as pin visibility, the beam setting or player colours.
            if (Beacons.Version != _syncedVersion || now >= _nextSync)
            {
                _syncedVersion = Beacons.Version;
                _nextSync = now + 0.5f;
                Sync(map);
            }
            if (now >= _nextWidth)
            {
                _nextWidth = now + 0.2f;
                UpdateWidths();
            }
            UpdateLabels();
        }

        private static void Sync(Minimap map)
        {
            bool active = Beacons.Active;
            // Pins are shown only while the map displays the ping icon type.
            bool pins = active && map.m_visibleIconTypes[(int)Minimap.PinType.Ping];
            bool beams = active && MapConfig.ShowBeacons.Value;

            // Keys are copied because entries are removed from Visuals inside the loop.
            foreach (long uid in new List<long>(Visuals.Keys))
            {
                Shown shown = Visuals[uid];
                Beacons.Entry wanted;
                // A moved or renamed beacon is torn down and rebuilt, since pin, beam and label
                // positions are fixed at creation.
                if (!active || !Beacons.Table.TryGetValue(uid, out wanted) || wanted.Pos != shown.Pos || wanted.Name != shown.Name)
                {
                    RemovePin(map, shown);
                    DestroyBeam(shown);
                    DestroyLabel(shown);
                    Visuals.Remove(uid);
                }
            }
            if (!active)
                return;

            foreach (KeyValuePair<long, Beacons.Entry> item in Beacons.Table)
            {
                Shown shown;
                if (!Visuals.TryGetValue(item.Key, out shown))
                {
                    shown = new Shown { Name = item.Value.Name, Pos = item.Value.Pos };
                    Visuals[item.Key] = shown;
                }

                // The colour is recomputed on each Sync but applied only where it differs.
                Color color = ColorOf(item.Key, shown.Name);

                if (pins && shown.Pin == null)
                {
                    // Vanilla ping pin type, not saved
                    shown.Pin = map.AddPin(shown.Pos, Minimap.PinType.Ping, shown.Name, false, false, 0L, default(Splatform.PlatformUserID));
                    shown.Pin.m_doubleSize = true;
                }
                else if (!pins && shown.Pin != null)
                    RemovePin(map, shown);
                // When MapPinColors.Set returns true, the map is told to redraw its pins.
                if (shown.Pin != null && MapPinColors.Set(shown.Pin, color))
                    map.m_pinUpdateRequired = true;

                if (beams && shown.Beam == null)
                    CreateBeam(shown, color);
                else if (!beams && shown.Beam != null)
                    DestroyBeam(shown);
                // The beam is repainted only when the colour changed.
                if (shown.Line != null && shown.Color != color)
                    Paint(shown, color);

                if (beams && shown.Label == null)
                    CreateLabel(shown, color);
                else if (!beams && shown.Label != null)
                    DestroyLabel(shown);
                if (shown.LabelText != null)
                    shown.LabelText.color = color;
            }
        }

        private static void CreateLabel(Shown shown, Color color)
        {
            // The game's own floating chat text, which never becomes a pin and never touches the server.
            Chat chat = Chat.instance;
            if (chat == null || chat.m_worldTextBase == null)
                return;
            GameObject label = UnityEngine.Object.Instantiate(chat.m_worldTextBase, chat.transform);
            label.SetActive(true);
            // Relies on the chat template having a child named "Text".
            shown.LabelText = label.transform.Find("Text").GetComponent<TextMeshProUGUI>();
            shown.LabelText.color = color;
            shown.Label = label;
            shown.Meters = -1;
            // Anchored 3 units above GroundTop, computed once at creation.
            shown.LabelPos = new Vector3(shown.Pos.x, GroundTop(shown.Pos) + 3f, shown.Pos.z);
        }

        private static void DestroyLabel(Shown shown)
        {
            if (shown.Label != null)
                UnityEngine.Object.Destroy(shown.Label);
            shown.Label = null;
            shown.LabelText = null;
        }

        private static void UpdateLabels()
        {
            Camera cam = Utils.GetMainCamera();
            Chat chat = Chat.instance;
            Player local = Player.m_localPlayer;
            if (cam == null || chat == null || local == null)
                return;
            // While the HUD is hidden by the user, the labels are hidden too.
            bool hidden = Hud.instance != null && Hud.instance.m_userHidden;
            foreach (Shown shown in Visuals.Values)
            {
                if (shown.Label == null)
                    continue;
                if (shown.Label.activeSelf == hidden)
                    shown.Label.SetActive(!hidden);
                if (hidden)
                    continue;
                // 3D distance from the player to the label point, rounded to whole metres. The
                // text is rebuilt only when this integer changes.
                int meters = Mathf.RoundToInt(Vector3.Distance(local.transform.position, shown.LabelPos));
                if (meters != shown.Meters)
                {
                    shown.Meters = meters;
                    shown.LabelText.text = shown.Name + ": BEACON · " + meters + " m";
                }
                Vector3 worldPos = shown.LabelPos;
                Vector3 screenPos = Utils.WorldToScreenPointScaled(cam, worldPos);
                // A negative z means the point is behind the camera.
                bool visible = screenPos.x >= 0f && screenPos.x <= Screen.width && screenPos.y >= 0f && screenPos.y <= Screen.height && screenPos.z >= 0f;
                if (!visible)
                {
                    // Behind or off screen: pin it to the left or right screen edge
                    Vector3 toLabel = worldPos - cam.transform.position;
                    // Left or right comes from which side of the camera's right axis the label
                    // lies.
                    bool left = Vector3.Dot(cam.transform.right, toLabel) < 0f;
                    Vector3 flat = toLabel;
                    flat.y = 0f;
                    Vector3 fwd = cam.transform.forward;
                    fwd.y = 0f;
                    fwd.Normalize();
                    fwd *= flat.magnitude;
                    // Projects a point straight ahead at the same horizontal distance and the
                    // label's height to get a plausible vertical position; x is then forced to an
                    // edge.
                    screenPos = Utils.WorldToScreenPointScaled(cam, cam.transform.position + fwd + Vector3.up * toLabel.y);
                    screenPos.x = left ? 0 : Screen.width;
                }
                screenPos = chat.ClampToScreenEdge(screenPos, (RectTransform)shown.Label.transform, true);
                // Depth is capped at 100.
                screenPos.z = Mathf.Min(screenPos.z, 100f);
                shown.Label.transform.position = screenPos;
            }
        }

        private static float GroundTop(Vector3 pos)
        {
            // Terrain height from the world generator, or the local player's height when it is
            // missing.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(pos.x, pos.z) : Player.m_localPlayer.transform.position.y;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The higher of ground and water, so a beacon over water starts at the surface.
            // Example: ground 22 and water 30 give 30.
            return Mathf.Max(ground, water);
        }

        private static Color ColorOf(long uid, string name)
        {
            // The player's colour when the colour module has one, otherwise the vanilla ping colour.
            Color color;
            return PlayerColors.Active && PlayerColors.TryGet(uid, name, out color) ? color : VanillaPingBlue;
        }

        private static void RemovePin(Minimap map, Shown shown)
        {
            if (shown.Pin == null)
                return;
            // The colour registration is dropped before the pin itself is removed.
            MapPinColors.Remove(shown.Pin);
            map.RemovePin(shown.Pin);
            shown.Pin = null;
        }

        // Beam material, built once from a built-in shader; stays null when none is found.
        private static Material _material;
        private static bool _noMaterial;

        private static Material BeamMaterial()
        {
            if (_material != null)
                return _material;
            // Remembers the failure so Shader.Find and the warning are not repeated on every beam.
            if (_noMaterial)
                return null;
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (shader == null)
            {
                _noMaterial = true;
                Log.Warn("Beacon beams unavailable: no suitable shader found. The map pins still work.");
                return null;
            }
            Material mat = new Material(shader);
            mat.name = "VikingQoL_Beam";
            _material = mat;
            Log.Info("Beacon beams use the '" + shader.name + "' shader.");
            return _material;
        }

        private static void CreateBeam(Shown shown, Color color)
        {
            Material mat = BeamMaterial();
            if (mat == null)
                return;
            Vector3 pos = shown.Pos;
            float top = GroundTop(pos);
            GameObject go = new GameObject("VikingQoL_Beacon");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(pos.x, top - BeamBelow, pos.z));
            line.SetPosition(1, new Vector3(pos.x, top + BeamHeight, pos.z));
            // View alignment turns the line's flat side toward the camera.
            line.alignment = LineAlignment.View;
            line.numCapVertices = 0;
            line.sharedMaterial = mat;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // A width of 1 is only a start; UpdateWidths below replaces it by distance.
            line.startWidth = line.endWidth = 1f;
            shown.Beam = go;
            shown.Line = line;
            shown.Width = 1f;
            Paint(shown, color);
            // Sync has already added this beacon to Visuals, so UpdateWidths includes the new
            // beam.
            UpdateWidths();
        }

        private static void Paint(Shown shown, Color color)
        {
            shown.Color = color;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new GradientColorKey[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(BeamAlpha, 0f), new GradientAlphaKey(0f, 1f) });
            // Same colour along the whole beam, with alpha going from BeamAlpha at the base to 0
            // at the top.
            shown.Line.colorGradient = gradient;
        }

        private static void DestroyBeam(Shown shown)
        {
            if (shown.Beam != null)
                UnityEngine.Object.Destroy(shown.Beam);
            shown.Beam = null;
            shown.Line = null;
        }

        private static void UpdateWidths()
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null)
                return;
            Vector3 cp = cam.transform.position;
            foreach (Shown shown in Visuals.Values)
            {
                if (shown.Line == null)
                    continue;
                Vector3 p = shown.Pos;
                // Horizontal distance only.
                float distance = Vector2.Distance(new Vector2(cp.x, cp.z), new Vector2(p.x, p.z));
                // 0.006 per metre, clamped to 0.4 to 5. Example: 100 m gives 0.6, 30 m gives 0.18
                // raised to 0.4, and 1000 m gives 6 lowered to 5.
                float width = Mathf.Clamp(distance * 0.006f, 0.4f, 5f);
                // Changes below 0.02 are skipped to avoid rewriting the width every pass.
                if (Mathf.Abs(width - shown.Width) < 0.02f)
                    continue;
                shown.Line.startWidth = shown.Line.endWidth = width;
                shown.Width = width;
            }
        }
    }
}
