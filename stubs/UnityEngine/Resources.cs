// Stand-in for UnityEngine's Resources (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

// Answers from assets the game stand-in registers under their resource paths.
public static class Resources
{
    private static readonly List<(string path, Object asset)> registry = new();
    private static readonly HashSet<Object> assets = new();

    private static string Normalize(string path) => (path ?? "").Replace('\\', '/').Trim().Trim('/');

    // Publishes an asset (a template prefab, a preset) under a path; a registered GameObject and its children
    // are assets, not scene objects.
    public static void Register(string path, Object asset)
    {
        registry.Add((Normalize(path), asset));
        assets.Add(asset);
    }

    internal static bool IsRegistered(Object o) => assets.Contains(o);

    // An asset that is only pointed at, not loaded by path (a prefab another prefab holds).
    internal static void Keep(Object asset) => assets.Add(asset);

    private static IEnumerable<T> Matching<T>(Object asset) where T : Object
    {
        if (asset is T t) yield return t;
        else if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) && go.GetComponent(typeof(T)) is T c) yield return c;
    }

    public static T Load<T>(string path) where T : Object
    {
        string p = Normalize(path);
        for (int i = registry.Count - 1; i >= 0; i--)
            if (string.Equals(registry[i].path, p, StringComparison.OrdinalIgnoreCase) && registry[i].asset)
                foreach (T found in Matching<T>(registry[i].asset))
                    return found;
        return null;
    }

    public static Object Load(string path) => Load<Object>(path);

    public static T[] LoadAll<T>(string path) where T : Object
    {
        string folder = Normalize(path);
        return registry.Where(e => e.asset && (folder.Length == 0 || string.Equals(e.path, folder, StringComparison.OrdinalIgnoreCase)
                || e.path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase)))
            .SelectMany(e => Matching<T>(e.asset)).Distinct().ToArray();
    }

    // Every live object of the type: scene objects (active or not), assets and ScriptableObjects.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
}
