namespace VikingQoL.Modules.Storage;

// Sent over the wire as an int (ContainerService), so the order stays as it is.
internal enum SortMode
{
    Name,
    Type,
    Weight
}

// Cycled by the crafting window's Sort button, so the values stay 0..3.
internal enum RecipeSortMode
{
    /// <summary>
    /// Cycle wraps by the member count, so the values must run from 0 with no gaps.
    /// </summary>
    Original,
    Name,
    Type,
    Weight
}

internal enum ChestPeekStyle
{
    Icons,
    Text
}
