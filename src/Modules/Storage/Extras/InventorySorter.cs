using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingQoL.Modules.Storage.Extras;

/// <summary>
/// Sorts an inventory in place: equal stacks merge, then fill the free slots row by row. Rows above
/// firstRow and locked slots stay as they are, and a locked empty slot stays empty.
/// </summary>
internal static class InventorySorter
{
    internal static void Sort(Inventory inventory, SortMode mode, int firstRow, Func<Vector2i, bool> isLocked)
    {
        List<ItemDrop.ItemData> all = inventory.GetAllItems();
        List<ItemDrop.ItemData> moving = all.Where(i => i.m_gridPos.y >= firstRow && !isLocked(i.m_gridPos)).ToList();
        if (moving.Count == 0)
            return;

        // Sorted first, so the merge tops up the first stack of each kind.
        List<ItemDrop.ItemData> sorted = Order(moving, mode).ToList();
        var kept = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in sorted)
        {
            foreach (ItemDrop.ItemData stack in kept)
            {
                if (item.m_stack <= 0) break;
                if (!SameStack(stack, item) || stack.m_stack >= stack.m_shared.m_maxStackSize) continue;
                int n = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
                stack.m_stack += n;
                item.m_stack -= n;
            }
            if (item.m_stack > 0) kept.Add(item);
        }

        foreach (ItemDrop.ItemData item in moving) all.Remove(item);
        var taken = new HashSet<Vector2i>(all.Select(i => i.m_gridPos));
        int slot = firstRow * inventory.GetWidth();
        foreach (ItemDrop.ItemData item in kept)
        {
            Vector2i pos;
            do
            {
                pos = new Vector2i(slot % inventory.GetWidth(), slot / inventory.GetWidth());
                slot++;
            } while (taken.Contains(pos) || isLocked(pos));
            item.m_gridPos = pos;
            all.Add(item);
        }
        inventory.Changed();
    }

    internal static SortMode Next(SortMode mode) =>
        (SortMode)(((int)mode + 1) % Enum.GetValues(typeof(SortMode)).Length);

    private static IEnumerable<ItemDrop.ItemData> Order(IEnumerable<ItemDrop.ItemData> items, SortMode mode)
    {
        Func<ItemDrop.ItemData, string> name = i => Localization.instance.Localize(i.m_shared.m_name);
        IOrderedEnumerable<ItemDrop.ItemData> ordered = mode switch
        {
            SortMode.Type => items.OrderBy(i => i.m_shared.m_itemType).ThenBy(name, StringComparer.CurrentCultureIgnoreCase),
            // Heaviest first: what to leave behind when overloaded is at the top.
            SortMode.Weight => items.OrderByDescending(i => i.m_shared.m_weight).ThenBy(name, StringComparer.CurrentCultureIgnoreCase),
            _ => items.OrderBy(name, StringComparer.CurrentCultureIgnoreCase),
        };
        return ordered.ThenByDescending(i => i.m_quality).ThenByDescending(i => i.m_stack);
    }

    // Stacks the game would merge: same item, quality and world level, and the item stacks at all.
    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name
        && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
}
