using HarmonyLib;

namespace VikingQoL.Modules.Storage.Shared;

[HarmonyPatch]
internal static class ChestPeekIcons
{
    internal static bool Working => false;
    internal static void Tick() { }
}
