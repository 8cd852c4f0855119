using HarmonyLib;

namespace VikingQoL.Modules.Storage.Extras;

// While SearchBoxes.Typing, ZInput reads nothing: key and button presses meant for the game
// (hotkeys, movement, gamepad buttons) are swallowed while you type in a search box.
[HarmonyPatch]
internal static class SearchKeyBlock
{
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
    [HarmonyPrefix]
    private static bool GetButtonDown(ref bool __result) => Pass(ref __result);

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton))]
    [HarmonyPrefix]
    private static bool GetButton(ref bool __result) => Pass(ref __result);

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonUp))]
    [HarmonyPrefix]
    private static bool GetButtonUp(ref bool __result) => Pass(ref __result);

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown))]
    [HarmonyPrefix]
    private static bool GetKeyDown(ref bool __result) => Pass(ref __result);

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey))]
    [HarmonyPrefix]
    private static bool GetKey(ref bool __result) => Pass(ref __result);

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyUp))]
    [HarmonyPrefix]
    private static bool GetKeyUp(ref bool __result) => Pass(ref __result);

    private static bool Pass(ref bool result)
    {
        if (!SearchBoxes.Typing) return true;
        result = false;
        return false;
    }
}
