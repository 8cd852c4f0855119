using BepInEx.Logging;

namespace VikingQoL.Core;

// Single static facade over the BepInEx log source - every module uses this instead of holding its own ManualLogSource
internal static class Log
{
    private static ManualLogSource _source;

    internal static void Init(ManualLogSource source) => _source = source;

    internal static void Info(string msg) => _source.LogInfo(msg);
    internal static void Warn(string msg) => _source.LogWarning(msg);
    internal static void Error(string msg) => _source.LogError(msg);

    internal static void Debug(string msg)
    {
        if (ModConfig.DebugLogging != null && ModConfig.DebugLogging.Value)
        {
            _source.LogInfo("[debug] " + msg);
        }
    }
}
