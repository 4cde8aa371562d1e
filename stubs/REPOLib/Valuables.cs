// Stand-in for REPOLib.Modules' Valuables (written from the plug-in's callers; not REPOLib's code).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules;

public static class Valuables
{
    private static readonly List<PrefabRef> valuables = new List<PrefabRef>();

    // The registered level loot, in registration order.
    public static IReadOnlyList<PrefabRef> AllValuables => valuables;

    public static PrefabRef RegisterValuable(GameObject prefab)
    {
        if (!prefab) return null;
        PrefabRef reference = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
        if (reference != null) valuables.Add(reference);
        return reference;
    }

    public static GameObject SpawnValuable(PrefabRef prefab, Vector3 position, Quaternion rotation) =>
        NetworkPrefabs.Spawn(prefab?.Prefab, position, rotation);
}
