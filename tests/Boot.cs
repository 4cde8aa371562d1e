// Loads the plug-in once per test run, as the example does (Awake patches the game, so only once),
// and clears the scene between tests.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SCPItems.Tests;

internal static class Boot
{
    internal static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "scpitems-tests-" + Environment.ProcessId);
    internal static string ConfigFile => Path.Combine(ConfigDir, SCPItems.Plugin.Guid + ".cfg");
    private static bool loaded;

    /// <summary>The plug-in, loaded with a settings file holding one value out of its range.</summary>
    internal static void Load()
    {
        if (loaded) return;
        loaded = true;
        Directory.CreateDirectory(ConfigDir);
        // The machines and pods a level may get at random are kept out; their tests ask for them.
        File.WriteAllText(ConfigFile, "[SCP-268]\nSeconds = 200\n" + string.Concat(new[] { "SCP-914", "SCP-1162", "SCP-294", "SCP-131" }
            .Select(s => "[" + s + "]\nChancePerLevel = 0\n")));
        Paths.ConfigPath = ConfigDir;
        GameHost.Boot();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);   // as BepInEx keeps its manager object
        manager.AddComponent<SCPItems.Plugin>();
    }

    /// <summary>A fresh scene with a generated level and <paramref name="players"/> players.</summary>
    internal static PlayerAvatar Level(int players = 1)
    {
        Load();
        // Each test draws the same random numbers whatever ran before it.
        UnityEngine.Random.InitState(1);
        EngineLoop.ClearScene();
        GameHost.GenerateLevel(players);
        EngineLoop.Step();
        return PlayerAvatar.instance;
    }
}
