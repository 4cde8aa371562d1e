// Stand-in for UnityEngine's Time, Screen and LayerMask (written from the plug-in's callers; not Unity's code).
using System;

namespace UnityEngine;

// Advanced only by EngineLoop.Step. During FixedUpdate, time and deltaTime read the fixed clock, as in Unity.
public static class Time
{
    private static double frameTime, fixedClock;
    private static float frameDelta;
    private static bool inFixed;

    public static float time => (float)(inFixed ? fixedClock : frameTime);
    public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
    public static float unscaledDeltaTime { get; private set; }
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static float timeScale { get; set; } = 1f;
    public static int frameCount { get; private set; }

    internal static double Now => frameTime;

    internal static void BeginFrame(float dt)
    {
        unscaledDeltaTime = dt;
        frameDelta = dt * timeScale;
        frameTime += frameDelta;
        frameCount++;
    }

    internal static bool BeginFixedStep()
    {
        inFixed = false;
        if (fixedDeltaTime <= 0f || fixedClock + fixedDeltaTime > frameTime + 1e-6) return false;
        fixedClock += fixedDeltaTime;
        inFixed = true;
        return true;
    }

    internal static void EndFixedSteps() => inFixed = false;
}

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080 and writable in this stub, whereas Unity's Screen.width and
    /// Screen.height are read-only and report the actual window.
    /// </summary>
    public static int width { get; set; } = 1920;
    public static int height { get; set; } = 1080;
}

public struct LayerMask
{
    // Unity's built-in layers and the game's layers the plug-in names.
    private static readonly string[] names = MakeNames();

    private static string[] MakeNames()
    {
        var n = new string[32];
        n[0] = "Default"; n[1] = "TransparentFX"; n[2] = "Ignore Raycast"; n[4] = "Water"; n[5] = "UI";
        n[8] = "Player"; n[9] = "PhysGrabObject"; n[10] = "PhysGrabObjectCart"; n[11] = "PhysGrabObjectHinge";
        n[12] = "StaticGrabObject"; n[13] = "Enemy";
        return n;
    }

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };

    /// <summary>
    /// Only the names filled in by MakeNames resolve and any other name gives -1, whereas Unity
    /// looks names up in the project's layer settings.
    /// </summary>
    public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(names, layerName);

    public static string LayerToName(int layer) => layer is >= 0 and < 32 ? names[layer] ?? "" : "";

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}
