// Stands in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony 2.4.3 lacks (written from the plug-in's callers; not HarmonyX's code).
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
