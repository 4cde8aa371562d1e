// Stand-in for REPOLib's PrefabRef (written from the plug-in's callers; not REPOLib's code).
// A handle on a registered prefab: the template itself, or a Resources path to load it from.
using UnityEngine;

public class PrefabRef
{
    private GameObject prefab;

    public PrefabRef()
    {
    }

    public PrefabRef(string resourcePath, GameObject prefab = null)
    {
        ResourcePath = resourcePath;
        this.prefab = prefab;
    }

    public string ResourcePath { get; set; }

    public GameObject Prefab
    {
        get => prefab ? prefab : ResourcePath != null ? Resources.Load<GameObject>(ResourcePath) : null;
        set => prefab = value;
    }

    public string PrefabName => prefab ? prefab.name : ResourcePath?.Substring(ResourcePath.LastIndexOf('/') + 1);

    public override string ToString() => ResourcePath;
}
