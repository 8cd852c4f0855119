using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingQoL.Modules.Storage.Shared;

namespace VikingQoL.Modules.Storage.Extras;

/// <summary>
/// Locking a slot by clicking it: middle-click, or hold LockSlotHoldKey and left-click. In the
/// player's grid it locks the player's slot, in a player-built chest the chest's slot (for everyone).
/// Locked slots get a mark.
/// </summary>
[HarmonyPatch]
internal static class LockedSlotsUI
{
    private const string MarkName = "VikingQoL_Lock";

    // First, so the click neither picks the item up nor reaches the shared chest handling.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool OnSelectedItem(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
    {
        if (__instance.m_dragGo || !StorageConfig.LockSlotHoldKey.Value.IsPressed()) return true;
        return !Toggle(__instance, grid, pos);
    }

    /// <summary>True when the click locked or unlocked something.</summary>
    private static bool Toggle(InventoryGui gui, InventoryGrid grid, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = grid ? grid.GetInventory() : null;
        if (player == null || inventory == null) return false;

        if (inventory == player.GetInventory())
        {
            if (!LockedSlots.Enabled) return false;
            LockedSlots.Toggle(pos);
            return true;
        }

        Container chest = gui ? gui.m_currentContainer : null;
        if (chest == null || chest.GetInventory() != inventory || !ChestLocks.CanSet(chest)) return false;
        ChestLocks.Toggle(chest, pos);
        return true;
    }

    // Each redraw: the middle-click catcher on every slot, and the mark on the locked ones.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), HarmonyPostfix]
    private static void UpdateGui(InventoryGrid __instance)
    {
        Inventory inventory = __instance.GetInventory();
        Player player = Player.m_localPlayer;
        if (inventory == null || player == null) return;

        bool own = inventory == player.GetInventory();
        Container chest = InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null;
        if (!own && (chest == null || chest.GetInventory() != inventory)) chest = null;

        foreach (InventoryGrid.Element element in __instance.m_elements)
        {
            if (element.GetComponent<MiddleClick>() == null) element.gameObject.AddComponent<MiddleClick>();
            bool locked = own ? LockedSlots.IsLocked(element.Position) : chest != null && ChestLocks.EffectiveLocked(chest, element.Position);
            Transform mark = element.transform.Find(MarkName);
            if (mark == null && !locked) continue;
            (mark != null ? mark.gameObject : CreateMark(element.transform)).SetActive(locked);
        }
    }

    // A small orange corner on the slot.
    private static GameObject CreateMark(Transform slot)
    {
        var go = new GameObject(MarkName, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(slot, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
        rect.sizeDelta = new Vector2(12f, 12f);
        Image image = go.GetComponent<Image>();
        image.color = new Color(1f, 0.72f, 0.37f, 1f);
        image.raycastTarget = false;
        return go;
    }

    // The game's slots only answer left and right clicks; the middle click is read here.
    private sealed class MiddleClick : MonoBehaviour, IPointerClickHandler
    {
        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Middle || !StorageConfig.LockSlotMiddleClick.Value) return;
            var element = GetComponent<InventoryGrid.Element>();
            var gui = InventoryGui.instance;
            if (element == null || gui == null || gui.m_dragGo) return;
            Toggle(gui, GetComponentInParent<InventoryGrid>(), element.Position);
        }
    }
}
