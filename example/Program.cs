// The start: plays BepInEx and the game for the plug-in, and no more. BepInEx's part: load the
// plug-in only if its hard dependencies are loaded, on a GameObject of its own. The game's part:
// generate a level with one player and run a few seconds of frames. The plug-in's log is printed.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

// The plug-ins BepInEx has loaded before this one: REPOLib's stand-in.
string[] loaded = typeof(REPOLib.Modules.Items).Assembly.GetTypes()
    .Select(t => t.GetCustomAttribute<BepInPlugin>()).Where(p => p != null).Select(p => p.GUID).ToArray();
foreach (var dep in typeof(SCPItems.Plugin).GetCustomAttributes<BepInDependency>())
    if (dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !loaded.Contains(dep.DependencyGUID))
    {
        Console.WriteLine($"Skipping SCPItems: missing dependency {dep.DependencyGUID}");
        return 1;
    }

GameHost.Boot();
var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);   // BepInEx keeps its manager object across scene loads
manager.AddComponent<SCPItems.Plugin>();
GameHost.GenerateLevel(1);
EngineLoop.Run(6f);

int registered = ManualLogSource.Lines.Count(l => l.Contains("Registered "));
int failed = ManualLogSource.Lines.Count(l => l.Contains("Failed to build "));
Console.WriteLine($"{registered} registered, {failed} failed to build");
return failed == 0 ? 0 : 1;
