namespace VikingQoL.Modules.Storage.Shared;

internal static class ChestPeekData
{
    internal sealed class Result
    {
    }

    internal static Result Get(Container chest) => null;
    internal static string TextOf(Result result) => "";
}
