// Stand-in for UnityEngine's GameObject and PrimitiveType (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class GameObject : Object
{
    private readonly List<Component> components = new();
    private Transform tf;
    private bool activeFlag = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name) : this(name, true, typeof(Transform)) { }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type t in components) AddComponent(t);
    }

    internal GameObject(string name, bool active, Type transformType)
    {
        this.name = name;
        activeFlag = active;
        tf = (Transform)Activator.CreateInstance(transformType, true);
        Attach(tf);
    }

    internal List<Component> Components => components;

    public Transform transform => tf;
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => activeFlag;

    public bool activeInHierarchy
    {
        get
        {
            if (!this) return false;
            Transform p = tf.Parent;
            return activeFlag && (p is null || p.gameObject.activeInHierarchy);
        }
    }

    public Scene scene => new(!IsAsset && !EngineLoop.Unloading);

    // Marked with DontDestroyOnLoad.
    internal bool keptOnLoad;

    // Part of a prefab registered with Resources: an asset, not a scene object.
    internal bool IsAsset
    {
        get
        {
            Transform t = tf;
            while (t.Parent is not null) t = t.Parent;
            return Resources.IsRegistered(t.gameObject);
        }
    }

    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (activeFlag == value) return;
        bool was = activeInHierarchy;
        activeFlag = value;
        bool now = activeInHierarchy;
        if (was == now) return;
        if (now) EngineLoop.Activate(this);
        else EngineLoop.Deactivate(this);
    }

    internal void Attach(Component c)
    {
        c.Bind(this);
        components.Add(c);
        EngineLoop.Track(c);
    }

    internal void Detach(Component c) => components.Remove(c);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (typeof(Transform).IsAssignableFrom(componentType))
        {
            if (componentType.IsInstanceOfType(tf)) return tf;
            var replacement = (Transform)Activator.CreateInstance(componentType, true);
            replacement.TakeOver(tf);
            components.Remove(tf);
            EngineLoop.Untrack(tf);
            tf.MarkDestroyed();
            tf = replacement;
            components.Insert(0, replacement);
            replacement.Bind(this);
            EngineLoop.Track(replacement);
            return replacement;
        }
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.Wake(mb);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (c is T t && c) return t;
        return default;
    }

    public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component is not null;
    }

    public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        T mine = GetComponent<T>();
        if (mine is not null) return mine;
        foreach (Transform child in tf.Children)
        {
            T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
            if (found is not null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(found, includeInactive);
        return found.ToArray();
    }

    private void Collect<T>(List<T> found, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        found.AddRange(GetComponents<T>());
        foreach (Transform child in tf.Children) child.gameObject.Collect(found, includeInactive);
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (Transform t = tf; t is not null; t = t.Parent)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
            T found = t.gameObject.GetComponent<T>();
            if (found is not null) return found;
        }
        return default;
    }

    // A mesh of the shape's size, a renderer and the matching collider, as Unity builds them.
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        Vector3 size = type switch
        {
            PrimitiveType.Capsule or PrimitiveType.Cylinder => new Vector3(1f, 2f, 1f),
            PrimitiveType.Plane => new Vector3(10f, 0f, 10f),
            PrimitiveType.Quad => new Vector3(1f, 1f, 0f),
            _ => Vector3.one,
        };
        // The mesh holds only a name and bounds, with no vertices, normals or triangles, unlike
        // the built-in primitive meshes Unity supplies.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>();
        switch (type)
        {
            case PrimitiveType.Sphere:
                go.AddComponent<SphereCollider>();
                break;
            case PrimitiveType.Capsule or PrimitiveType.Cylinder:
                go.AddComponent<CapsuleCollider>();
                break;
            // Cube, Plane and Quad all get a BoxCollider sized to the mesh bounds here, whereas
            // Unity gives Plane and Quad a MeshCollider.
            default:
                go.AddComponent<BoxCollider>().size = size;
                break;
        }
        return go;
    }
}
