using HarmonyLib;

namespace VikingQoL.Modules.Storage.Extras;

[HarmonyPatch]
internal static class LockedSlotsUI
{
}
