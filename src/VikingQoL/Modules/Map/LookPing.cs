using BepInEx.Configuration;
using HarmonyLib;

namespace VikingQoL.Modules.Map
{
    [HarmonyPatch]
    internal static class LookPing
    {
        internal static bool TryParseKey(string text, out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            return false;
        }

        internal static void Tick() { }
    }
}
