// Stand-in for REPOLib.Modules' NetworkPrefabs (written from the plug-in's callers; not REPOLib's code).
// Registered prefabs are inactive templates; spawning instantiates one, gives its PhotonView the data,
// then activates it (so Awake and Start see the data).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOLib.Modules;

public static class NetworkPrefabs
{
    private static readonly Dictionary<string, PrefabRef> prefabs = new Dictionary<string, PrefabRef>();

    // Every registered prefab by id ("Valuables/...", "Items/...").
    public static IReadOnlyDictionary<string, PrefabRef> AllPrefabs => prefabs;

    public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
    {
        if (string.IsNullOrEmpty(prefabId) || !prefab || prefabs.ContainsKey(prefabId)) return null;
        var reference = new PrefabRef(prefabId, prefab);
        prefabs[prefabId] = reference;
        return reference;
    }

    public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
        Spawn(prefab?.Prefab, position, rotation, data);

    internal static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, object[] data = null)
    {
        if (!prefab) return null;
        // The copy is made inactive, whatever the template's state, so nothing on it wakes before it is set up.
        bool wasActive = prefab.activeSelf;
        if (wasActive) prefab.SetActive(false);
        GameObject made;
        try { made = Object.Instantiate(prefab, position, rotation); }
        finally { if (wasActive) prefab.SetActive(true); }
        PhotonView view = made.GetComponent<PhotonView>();
        if (view) view.InstantiationData = data;
        made.SetActive(true);
        return made;
    }
}
