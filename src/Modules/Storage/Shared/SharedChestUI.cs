using HarmonyLib;
using UnityEngine;

namespace VikingQoL.Modules.Storage.Shared;

/// <summary>
/// Makes the storage panel work on a chest that does not belong to the player when the chest has
/// been shared.
/// </summary>
[HarmonyPatch]
internal static class SharedChestUI
{
    /// <summary>
    /// The container being traded with when it is one the panel can work on but cannot modify
    /// directly: remote, not owned by this player, and marked as shared.
    /// </summary>
    private static Container RemoteChest(InventoryGui gui)
    {
        // A chest whose net view is no longer valid counts as not remote and is left to the game.
        var chest = gui.m_currentContainer;
        if (chest == null || !chest.m_nview.IsValid() || chest.IsOwner() || !ChestRules.IsShared(chest))
            return null;
        return chest;
    }

    /// <summary>Lets the container panel show for an owned chest or a shared one.</summary>
    internal static bool CanShow(Container chest)
    {
        // This stands in for the one IsOwner check in UpdateContainer, so owners still see the
        // panel exactly as before.
        return chest.IsOwner() || ChestRules.IsShared(chest);
    }

    /// <summary>
    /// Remembers the item being carried from a chest's inventory before Load replaces it. Used to
    /// locate the equal item once the load succeeds.
    /// </summary>
    internal static DragInfo CaptureDrag(Container chest)
    {
        var gui = InventoryGui.instance;
        if (gui == null || !gui.m_dragGo || gui.m_dragItem == null || gui.m_dragInventory != chest.GetInventory())
            return null;
        // Slot, name and quality are kept rather than the item reference, because Load replaces
        // the items.
        return new DragInfo { Pos = gui.m_dragItem.m_gridPos, Name = gui.m_dragItem.m_shared.m_name, Quality = gui.m_dragItem.m_quality };
    }

    internal static void RestoreDrag(Container chest, DragInfo drag)
    {
        var gui = InventoryGui.instance;
        if (drag == null || gui == null || gui.m_dragInventory != chest.GetInventory())
            return;

        var inv = chest.GetInventory();
        // If the carried reference survived the load, the drag is still valid and nothing changes.
        if (inv.ContainsItem(gui.m_dragItem))
            return;

        var inSlot = inv.GetItemAt(drag.Pos.x, drag.Pos.y);
        // Carry the matching item from the same slot; if nothing matching is there, drop the drag.
        if (inSlot != null && inSlot.m_shared.m_name == drag.Name && inSlot.m_quality == drag.Quality)
        {
            gui.m_dragItem = inSlot;
            // The reloaded stack can be smaller than the carried amount, so the amount is clamped.
            // Carrying 20 from a stack reloaded as 12 leaves 12 in hand.
            if (gui.m_dragAmount > inSlot.m_stack)
                gui.m_dragAmount = inSlot.m_stack;
        }
        else
            gui.SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// __state hands the DragInfo from this prefix to the postfix of the same Load call.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Load)), HarmonyPrefix]
    private static void LoadPrefix(Container __instance, out DragInfo __state) => __state = CaptureDrag(__instance);

    [HarmonyPatch(typeof(Container), nameof(Container.Load)), HarmonyPostfix]
    private static void LoadPostfix(Container __instance, bool __result, DragInfo __state)
    {
        // A failed load leaves the drag untouched; only a successful one gets it restored.
        if (__result)
            RestoreDrag(__instance, __state);
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer)), HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> UpdateContainer(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var isOwner = AccessTools.Method(typeof(Container), nameof(Container.IsOwner));
        var canShow = AccessTools.Method(typeof(SharedChestUI), nameof(CanShow));

        var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
        var calls = 0;
        foreach (var insn in code)
        {
            if (!insn.Calls(isOwner))
                continue;

            // The instance call becomes a static call that takes the Container as its only
            // argument. The chest already on the stack feeds CanShow, and the bool result sits
            // where IsOwner's did.
            insn.opcode = System.Reflection.Emit.OpCodes.Call;
            insn.operand = canShow;
            calls++;
        }

        // Exactly one IsOwner call is expected. Zero would leave shared chests hidden, and more
        // than one would loosen other ownership checks too. Throwing makes the patch fail instead
        // of applying a wrong rewrite.
        if (calls != 1)
            throw new System.InvalidOperationException($"expected 1 IsOwner check in UpdateContainer, found {calls}");
        return code;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)), HarmonyPrefix]
    private static bool OnSelectedItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var chest = RemoteChest(__instance);
        // With no local player, or while teleporting, the game handles the click itself.
        if (chest == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            return true;

        var chestInv = chest.GetInventory();
        var gridInv = grid.GetInventory();

        // Carry something, drop it on the chest or take it out of it.
        if (__instance.m_dragGo)
        {
            var from = __instance.m_dragInventory;
            var carried = __instance.m_dragItem;
            var amount = __instance.m_dragAmount;

            // Drags that neither start nor end in the chest are left to the game.
            if (from != chestInv && gridInv != chestInv)
                return true;

            // While a chest action is pending, the click is swallowed and the item stays in hand.
            if (ContainerService.Busy)
                return false;

            // Quest items can only rearrange within the container they came from.
            if ((carried.m_shared.m_questItem || (item != null && item.m_shared.m_questItem)) && from != gridInv)
                return false;

            // The carried item is gone from where it came from; drop the drag.
            if (!from.ContainsItem(carried))
            {
                __instance.SetupDragItem(null, null, 1);
                return false;
            }

            // Chest to chest rearranges the chest, chest to elsewhere takes to the player, and
            // anything else puts into the chest.
            if (from == chestInv && gridInv == chestInv)
                ChestActions.MoveWithin(chest, carried, amount, pos);
            else if (from == chestInv)
                ChestActions.TakeToPlayer(chest, carried, amount, pos);
            else
                ChestActions.PutFromPlayer(chest, carried, amount, pos);
            __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
            // The drag always ends here, because the chest contents are changed by ChestActions
            // and not by the game's own move.
            __instance.SetupDragItem(null, null, 1);
            __instance.IsSplitDropping = false;
            return false;
        }

        if (item == null)
            return true;

        // Moving a whole stack between the player's inventory and the chest.
        if (mod == InventoryGrid.Modifier.Move)
        {
            if (item.m_shared.m_questItem || ContainerService.Busy)
                return false;

            // A click in the chest's grid takes from it; a click in any other grid puts into it.
            if (gridInv == chestInv)
                ChestActions.TakeToPlayer(chest, item, item.m_stack);
            else
                ChestActions.PutFromPlayer(chest, item, item.m_stack);
            __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
            return false;
        }

        // Dropping a stack from the chest to the ground.
        if (mod == InventoryGrid.Modifier.Drop && gridInv == chestInv)
        {
            if (!ContainerService.Busy)
                ChestActions.TakeAndDrop(chest, item, item.m_stack);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Letting go of an item carried from a remote chest outside the panels takes it out of the
    /// chest and drops it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnDropOutside)), HarmonyPrefix]
    private static bool OnDropOutside(InventoryGui __instance)
    {
        var chest = RemoteChest(__instance);
        if (chest == null || !__instance.m_dragGo || __instance.m_dragInventory != chest.GetInventory())
            return true;

        // The item is dropped only if it is still in the chest. Either way the drag ends and the
        // game's handler is skipped.
        if (!ContainerService.Busy && __instance.m_dragInventory.ContainsItem(__instance.m_dragItem))
            ChestActions.TakeAndDrop(chest, __instance.m_dragItem, __instance.m_dragAmount);

        __instance.SetupDragItem(null, null, 1);
        __instance.IsSplitDropping = false;
        return false;
    }

    /// <summary>
    /// Right-clicking an item in a remote chest takes the whole stack to the player.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem)), HarmonyPrefix]
    private static bool OnRightClickItem(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        var chest = RemoteChest(__instance);
        if (chest == null || item == null || grid.GetInventory() != chest.GetInventory())
            return true;

        // Quest items and a busy chest still consume the click without moving anything.
        if (!ContainerService.Busy && !item.m_shared.m_questItem)
            ChestActions.TakeToPlayer(chest, item, item.m_stack);
        return false;
    }

    /// <summary>
    /// Take All on a remote chest goes through the chest actions.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll)), HarmonyPrefix]
    private static bool OnTakeAll(InventoryGui __instance)
    {
        var chest = RemoteChest(__instance);
        // With chest locks on, the owner's own player chest takes everything through them too.
        if (chest == null && ChestLocks.Enabled && ChestRules.IsPlayerChest(__instance.m_currentContainer)
                && __instance.m_currentContainer.IsOwner())
            chest = __instance.m_currentContainer;
        if (chest == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            return true;

        // The drag is cleared before the busy check, so this button always ends any drag.
        __instance.SetupDragItem(null, null, 1);
        if (!ContainerService.Busy)
            ChestActions.TakeAll(chest);
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnStackAll)), HarmonyPrefix]
    private static bool OnStackAll(InventoryGui __instance)
    {
        var chest = RemoteChest(__instance);
        if (chest == null || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            return true;

        __instance.SetupDragItem(null, null, 1);
        if (!ContainerService.Busy)
            ChestActions.PlaceStacks(chest);
        return false;
    }

    /// <summary>
    /// Stack All on a shared chest this player does not own puts the player's matching stacks
    /// into it through the chest actions.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.StackAll)), HarmonyPrefix]
    private static bool StackAll(Container __instance)
    {
        // Owners and unshared chests keep the game's own Stack All.
        if (__instance.IsOwner() || !ChestRules.IsShared(__instance) || Player.m_localPlayer == null)
            return true;

        if (!ContainerService.Busy)
            ChestActions.PlaceStacks(__instance);
        return false;
    }

    /// <summary>
    /// This identifies a carried item by slot, name and quality, since the item object does not
    /// survive a reload.
    /// </summary>
    internal sealed class DragInfo
    {
        public Vector2i Pos;
        public string Name;
        public int Quality;
    }
}
