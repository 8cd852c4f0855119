using HarmonyLib;

namespace VikingQoL.Modules.Storage.Extras;

[HarmonyPatch]
internal static class LockedSlots
{
    internal static bool IsLocked(ItemDrop.ItemData item) => false;
    internal static bool IsLocked(Vector2i position) => false;
    internal static string TooltipLine(ItemDrop.ItemData item) => "";
}
