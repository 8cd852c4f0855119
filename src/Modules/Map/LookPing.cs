using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Map
{
    [HarmonyPatch]
    internal static class LookPing
    {
        // "default" = middle mouse, "none" = off, else key names with optional modifiers first: LeftAlt+G.
        internal static bool TryParseKey(string text, out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            text = (text ?? "").Trim();
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                shortcut = new KeyboardShortcut(KeyCode.Mouse2);
                return true;
            }

            var keys = new List<KeyCode>();
            // The last key is the main key and the ones before it are modifiers: LeftAlt+G is G
            // held with LeftAlt.
            foreach (string part in text.Split('+'))
            {
                // Enum.TryParse takes plain numbers too; those aren't key names.
                string name = part.Trim();
                // Empty text or a trailing "+" leaves an empty part and fails. "1" fails, but
                // "Alpha1" parses.
                if (name.Length == 0 || char.IsDigit(name[0]) || !Enum.TryParse(name, true, out KeyCode key) || key == KeyCode.None)
                    return false;
                keys.Add(key);
            }

            // Split always yields at least one part, so keys is never empty here.
            shortcut = new KeyboardShortcut(keys[keys.Count - 1], keys.GetRange(0, keys.Count - 1).ToArray());
            return true;
        }

        private const float Reach = 1000f;
        private const float Step = 1f;

        // Our pings on their way through the game's ping RPC; each gets our duration when it arrives.
        private static readonly List<Vector3> Sent = new List<Vector3>();

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // The key may be middle mouse, which the hammer uses to remove pieces: not while building,
            // nor while a menu, the inventory, the map, chat or the console takes the input.
            if (player == null || !MapConfig.LookPingEnabled.Value || !MapConfig.LookPingKey.Value.IsDown()
                || !player.TakeInput() || player.InPlaceMode() || Chat.instance == null)
                return;

            Camera cam = Utils.GetMainCamera();
            if (cam == null || !TryGetLookPoint(cam.transform.position, cam.transform.forward, out Vector3 point))
                return;
            // The point is recorded before sending, so ShowPing can match it when the ping comes
            // back.
            Sent.Add(point);
            Chat.instance.SendPing(point);
        }

        // Where the view ray meets the ground; nothing when it looks at the sky.
        private static bool TryGetLookPoint(Vector3 from, Vector3 dir, out Vector3 point)
        {
            point = from;
            if (ZoneSystem.instance == null)
                return false;
            Vector3 last = from;
            // The ray is walked in 1 m steps up to 1000 m, so there are at most 1000 ground
            // queries.
            for (float d = Step; d <= Reach; d += Step)
            {
                Vector3 p = from + dir * d;
                if (ZoneSystem.instance.GetGroundHeight(p, out float ground) && p.y <= ground)
                {
                    // Between the last step above the ground and this one below it.
                    float above = last.y - ground, below = ground - p.y;
                    // If the last step was 0.3 m above the ground and this one 0.7 m below, the
                    // point lies 30 % of the way along the step.
                    point = last + (p - last) * (above / Mathf.Max(above + below, 0.0001f));
                    point.y = ground;
                    return true;
                }
                last = p;
            }
            return false;
        }

        // A ping we sent lasts as long as the server says.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.ShowPing)), HarmonyPostfix]
        private static void ShowPing(Minimap __instance, Vector3 point)
        {
            // Only a ping at a point we sent gets our duration; all others keep the game's.
            if (!Sent.Remove(point))
                return;
            // FindLast picks the newest ping pin at that point.
            Minimap.PinData pin = __instance.m_pins.FindLast(p => p.m_type == Minimap.PinType.Ping && p.m_pos == point);
            if (pin != null)
                pin.m_removeTime = Time.time + MapConfig.LookPingDuration.Value;
        }
    }
}
