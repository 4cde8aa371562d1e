// Stand-in for BepInEx's BaseUnityPlugin and Paths (written from the plug-in's callers; not BepInEx's code).
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

public static class Paths
{
    private static string configPath;

    // Where plug-in .cfg files go; the host may set it (default: "config" under the current directory).
    public static string ConfigPath
    {
        get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "config");
        set => configPath = value;
    }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    private ManualLogSource logger;
    private ConfigFile config;

    private BepInPlugin Metadata =>
        (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
        ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");

    public ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);

    public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);
}
