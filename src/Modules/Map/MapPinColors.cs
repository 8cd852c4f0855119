using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Map
{
    // Our colours on the game's map pins. The game redraws its pins in the shared colour, so each
    // refresh paints ours again; a pin that lost its colour is painted back once.
    [HarmonyPatch]
    internal static class MapPinColors
    {
        /// <summary>
        /// Pins painted in our colour on every refresh. Pins in Restore have lost their colour and
        /// get painted white once, on the next refresh.
        /// </summary>
        private static readonly Dictionary<Minimap.PinData, Color> Colors = new Dictionary<Minimap.PinData, Color>();
        private static readonly HashSet<Minimap.PinData> Restore = new HashSet<Minimap.PinData>();

        // True if the colour changed: the caller asks the map to refresh.
        internal static bool Set(Minimap.PinData pin, Color color)
        {
            // Setting the same colour again returns false, so the caller doesn't ask for a redraw
            // it doesn't need.
            if (pin == null || (Colors.TryGetValue(pin, out Color had) && had == color))
                return false;
            Colors[pin] = color;
            // A pin coloured again before the next refresh must not then be painted back to white.
            Restore.Remove(pin);
            return true;
        }

        internal static bool Remove(Minimap.PinData pin)
        {
            if (pin == null || !Colors.Remove(pin))
                return false;
            // Returns false for a pin we never coloured, so no white repaint is queued for it.
            Restore.Add(pin);
            return true;
        }

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins)), HarmonyPostfix]
        private static void Paint(Minimap __instance)
        {
            foreach (Minimap.PinData pin in Restore)
                if (pin.m_iconElement != null)
                    pin.m_iconElement.color = Color.white;
            Restore.Clear();

            // Pins the map dropped are dropped here too.
            foreach (Minimap.PinData pin in new List<Minimap.PinData>(Colors.Keys))
                if (!__instance.m_pins.Contains(pin))
                    Colors.Remove(pin);
                else if (pin.m_iconElement != null)
                    pin.m_iconElement.color = Colors[pin];
        }

        // The map is gone (back to the menu): its pins and our marker images with it.
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnDestroy)), HarmonyPostfix]
        private static void MapDestroyed()
        {
            Colors.Clear();
            Restore.Clear();
            PlayerColorsMap.Forget();
        }
    }
}
