// Plain stand-in for BepInEx: the log source, writing to standard output and keeping every line.
using System.Collections.Generic;

namespace BepInEx.Logging;

public class ManualLogSource
{
    // Every line written by any source, in order, for tests to read.
    public static List<string> History { get; } = new();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogInfo(object data) => Write("Info", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogError(object data) => Write("Error", data);

    private void Write(string level, object data)
    {
        string line = $"[{level,-7}:{SourceName}] {data}";
        lock (History)
        {
            History.Add(line);
            System.Console.Out.WriteLine(line);
        }
    }
}
