using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// Says whether a monster's own update code is running right now: every monster
/// type's Update, FixedUpdate and LateUpdate is wrapped to count in and out.
/// </summary>
internal static class EnemyScope
{
    /// <summary>
    /// Each thread keeps its own count, so work on other threads never reads as monster code.
    /// </summary>
    [ThreadStatic]
    private static int depth;

    /// <summary>
    /// A count rather than a flag, so nested monster updates stay active until the outermost one
    /// exits.
    /// </summary>
    internal static bool Active => depth > 0;

    /// <summary>Monster parts whose type names do not start with Enemy.</summary>
    private static readonly string[] Extra = { "Larva", "LarvaPimpleSpawner", "FloaterAttackLogic", "SlowWalkerAttack" };

    private static readonly string[] Methods = { "Update", "FixedUpdate", "LateUpdate" };

    /// <summary>Patched in code, not with attributes: the list of types is found at run time.</summary>
    internal static void PatchEnemyUpdates(Harmony harmony)
    {
        var enter = new HarmonyMethod(typeof(EnemyScope), nameof(Enter));
        var exit = new HarmonyMethod(typeof(EnemyScope), nameof(Exit));
        int count = 0;

        foreach (var type in typeof(Enemy).Assembly.GetTypes())
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type))
                continue;
            if (!type.Name.StartsWith("Enemy") && !Extra.Contains(type.Name))
                continue;

            foreach (string name in Methods)
            {
                // DeclaredOnly patches an inherited method once, on the type declaring it. Only
                // parameterless overloads match.
                var method = type.GetMethod(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                    null, Type.EmptyTypes, null);
                if (method == null || method.IsAbstract || method.ContainsGenericParameters)
                    continue;

                try
                {
                    // The finalizer runs even when the monster throws, so the count stays balanced.
                    harmony.Patch(method, prefix: enter, finalizer: exit);
                    count++;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug($"Skipped {type.Name}.{name}: {e.Message}");
                }
            }
        }

        Plugin.Log.LogDebug($"Watching {count} monster update methods.");
    }

    private static void Enter()
    {
        depth++;
    }

    private static Exception Exit(Exception __exception)
    {
        // Guarded so the count never goes negative if an exit arrives without its matching enter.
        if (depth > 0)
            depth--;
        // Returning the exception unchanged lets it propagate as before.
        return __exception;
    }
}
