// Stand-in for BepInEx.Logging's ManualLogSource (written from the plug-in's callers; not BepInEx's code).
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public class ManualLogSource
{
    // Every line logged by any source, in order; hosts and tests read and clear it.
    public static List<string> Lines { get; } = new List<string>();

    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogError(object data) => Write("Error", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogInfo(object data) => Write("Info", data);
    public void LogDebug(object data) => Write("Debug", data);

    private void Write(string level, object data)
    {
        string line = "[" + level + ":" + SourceName + "] " + data;
        Lines.Add(line);
        Console.Out.WriteLine(line);
    }
}
