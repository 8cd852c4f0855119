using System;

namespace VikingQoL.Modules.Storage.Extras;

internal static class InventorySorter
{
    internal static void Sort(Inventory inventory, SortMode mode, int firstRow, Func<Vector2i, bool> isLocked) { }
    internal static SortMode Next(SortMode mode) => mode;
}
