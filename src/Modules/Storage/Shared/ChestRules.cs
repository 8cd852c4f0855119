using HarmonyLib;

namespace VikingQoL.Modules.Storage.Shared;

// Which chests are shared and who may open them. Runs wherever a chest's owner runs (server
// and clients), since the owner answers the open requests.
[HarmonyPatch]
internal static class ChestRules
{
    // A storage piece a player built: not a ship's or cart's cargo, not a grave. The creator is
    // read live, it's stamped after the chest wakes.
    internal static bool IsPlayerChest(Container chest)
    {
        if (!Valid(chest) || IsVehicle(chest) || IsGrave(chest)) return false;
        Piece piece = chest.GetComponent<Piece>();
        return piece != null && piece.IsPlacedByPlayer();
    }

    internal static bool IsShared(Container chest)
    {
        if (!Valid(chest) || !StorageConfig.SharedChestsEnabled.Value || IsGrave(chest)) return false;
        if (chest.GetComponentInParent<Ship>() != null) return StorageConfig.ShareShipCargo.Value;
        if (chest.GetComponentInParent<Vagon>() != null) return StorageConfig.ShareCartCargo.Value;
        return IsPlayerChest(chest) || StorageConfig.ShareWorldChests.Value;
    }

    internal static bool IsVehicle(Container chest)
        => Valid(chest) && (chest.GetComponentInParent<Ship>() != null || chest.GetComponentInParent<Vagon>() != null);

    // Graves stay vanilla.
    internal static bool IsGrave(Container chest) => chest.GetComponent<TombStone>() != null;

    private static bool Valid(Container chest) => chest && chest.m_nview != null && chest.m_nview.IsValid();

    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess)), HarmonyPrefix]
    private static bool IgnorePersonalLock(Container __instance, ref bool __result)
    {
        if (!StorageConfig.IgnorePersonalChestLock.Value || !IsPlayerChest(__instance)) return true;
        __result = true;
        return false;
    }

    // The ward check reads m_checkGuardStone; it's off while a chest is opened or hovered.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact)), HarmonyPrefix]
    private static void IgnoreWardOnOpen(Container __instance, out bool __state) => __state = SkipWard(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.Interact)), HarmonyFinalizer]
    private static void RestoreWardOnOpen(Container __instance, bool __state) => __instance.m_checkGuardStone |= __state;

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText)), HarmonyPrefix]
    private static void IgnoreWardOnHover(Container __instance, out bool __state) => __state = SkipWard(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText)), HarmonyFinalizer]
    private static void RestoreWardOnHover(Container __instance, bool __state) => __instance.m_checkGuardStone |= __state;

    private static bool SkipWard(Container chest)
    {
        if (!chest.m_checkGuardStone || !StorageConfig.IgnoreWardOnChests.Value || IsGrave(chest)) return false;
        chest.m_checkGuardStone = false;
        return true;
    }
}
