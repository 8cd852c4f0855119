using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Map
{
    [HarmonyPatch]
    internal static class MapPinColors
    {
        internal static bool Set(Minimap.PinData pin, Color color) => false;
        internal static bool Remove(Minimap.PinData pin) => false;
    }
}
