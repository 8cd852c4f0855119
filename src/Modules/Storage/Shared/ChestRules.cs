using HarmonyLib;

namespace VikingQoL.Modules.Storage.Shared;

[HarmonyPatch]
internal static class ChestRules
{
    internal static bool IsPlayerChest(Container chest) => false;
    internal static bool IsShared(Container chest) => false;
    internal static bool IsVehicle(Container chest) => false;
}
