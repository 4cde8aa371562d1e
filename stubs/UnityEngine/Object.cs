// Stand-in for UnityEngine's Object, ScriptableObject, HideFlags, FindObjectsSortMode and SerializeField (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
    DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61,
}

public enum FindObjectsSortMode { None, InstanceID }

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public class Object
{
    private static int lastId;
    private static readonly SortedDictionary<int, Object> live = new();

    private int id;
    private bool destroyed;
    private string objectName = "";

    public Object()
    {
        id = ++lastId;
        live[id] = this;
    }

    // Every object not yet destroyed, oldest first.
    internal static Object[] Live => live.Values.ToArray();

    public string name
    {
        get => this is Component c && c.gameObject is not null ? c.gameObject.name : objectName;
        set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else objectName = value; }
    }

    public HideFlags hideFlags { get; set; }

    internal void MarkDestroyed()
    {
        destroyed = true;
        live.Remove(id);
    }

    public static implicit operator bool(Object o) => o is not null && !o.destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool aAlive = a, bAlive = b;
        if (!aAlive || !bAlive) return !aAlive && !bAlive;
        return ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && destroyed);

    public override int GetHashCode() => id;

    public override string ToString() => $"{name} ({GetType().FullName})";

    public static void Destroy(Object obj, float t = 0f)
    {
        if (obj) EngineLoop.QueueDestroy(obj, t);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (obj) EngineLoop.DestroyNow(obj);
    }

    // A marked root object outlives scene loads: EngineLoop.ClearScene spares it.
    public static void DontDestroyOnLoad(Object target)
    {
        GameObject go = target as GameObject ?? (target as Component)?.gameObject;
        if (go) go.keptOnLoad = true;
    }

    public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

    /// <summary>
    /// The sort mode is ignored, so results always come in creation order, whereas Unity sorts by
    /// instance ID only for InstanceID and leaves the order unspecified for None.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

    // Like Unity: objects in the scene on active GameObjects (enabled or not), plus loaded non-scene objects;
    // never registered prefab assets or anything inactive.
    public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(o => o switch
    {
        GameObject go => go.activeInHierarchy && !go.IsAsset,
        Component c => c.gameObject is not null && c.gameObject.activeInHierarchy && !c.gameObject.IsAsset,
        _ => !Resources.IsRegistered(o),
    }).ToArray();

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null, null);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        (T)Clone(original, parent, worldPositionStays, null, null);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        (T)Clone(original, null, false, position, rotation);

    private static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is not GameObject && original is not Component)
        {
            // MemberwiseClone carries over every field, serialised or not, whereas Unity's
            // Instantiate of such an object copies only its serialised fields.
            var copy = (Object)original.MemberwiseClone();
            copy.id = ++lastId;
            live[copy.id] = copy;
            copy.objectName = original.objectName + "(Clone)";
            foreach (FieldInfo f in InstanceFields(copy.GetType()))
                f.SetValue(copy, CopyCollection(f.GetValue(copy), null));
            return copy;
        }

        GameObject source = original as GameObject ?? ((Component)original).gameObject;
        var map = new Dictionary<Object, Object>();
        GameObject root = CopyTree(source, map);
        root.name = source.name + "(Clone)";
        Transform t = root.transform, st = source.transform;
        if (parent is not null && !worldPositionStays)
        {
            t.Link(parent);
        }
        else
        {
            t.localPosition = position ?? st.position;
            t.localRotation = rotation ?? st.rotation;
            if (parent is not null)
            {
                t.localScale = st.lossyScale;
                t.SetParent(parent, true);
            }
        }
        foreach (Object made in map.Values)
            if (made is Component c && c is not Transform)
                foreach (FieldInfo f in InstanceFields(c.GetType()))
                    f.SetValue(c, Remap(f.GetValue(c), map));
        if (root.activeInHierarchy) EngineLoop.Activate(root);
        return map[original];
    }

    private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
    {
        var go = new GameObject(source.name, source.activeSelf, source.transform.GetType())
        {
            layer = source.layer, tag = source.tag,
        };
        map[source] = go;
        map[source.transform] = go.transform;
        go.transform.CopyLocal(source.transform);
        CopyFields(source.transform, go.transform);
        foreach (Component c in source.Components)
        {
            if (c is Transform || !c) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true);
            CopyFields(c, copy);
            if (c is Behaviour b) ((Behaviour)copy).SetEnabledSilently(b.enabled);
            go.Attach(copy);
            map[c] = copy;
        }
        foreach (Transform child in source.transform.Children)
            CopyTree(child.gameObject, map).transform.Link(go.transform);
        return go;
    }

    // Instance fields declared below the engine's own base classes, which the copy sets up itself.
    private static IEnumerable<FieldInfo> InstanceFields(Type type)
    {
        for (Type k = type; k is not null && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour)
             && k != typeof(MonoBehaviour) && k != typeof(Transform) && k != typeof(ScriptableObject); k = k.BaseType)
            foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                yield return f;
    }

    // Runtime listeners and unserialised collections (dictionaries, sets) are not copied, as in Unity: the copy
    // keeps the fresh ones its constructor made, or a fresh event. A [Serializable] class of the game's or the
    // plug-in's gets a copy of its own.
    private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    private static void CopyFields(Component from, Component to)
    {
        // Every instance field is copied, including private fields without SerializeField and
        // fields marked NonSerialized, whereas Unity's Instantiate copies only serialised fields
        // and leaves the rest as the new object's constructor and initialisers set them.
        foreach (FieldInfo f in InstanceFields(from.GetType()))
        {
            object v = f.GetValue(from);
            if (v is UnityEngine.Events.UnityEvent) v = Activator.CreateInstance(v.GetType());
            else if (v is IDictionary || v?.GetType().Name.StartsWith("HashSet") == true) continue;
            else if (v is not null and not Delegate && v.GetType().IsClass && v.GetType().Assembly != typeof(object).Assembly
                     && v.GetType().IsDefined(typeof(SerializableAttribute), false))
                v = CloneMethod.Invoke(v, null);
            f.SetValue(to, v);
        }
    }

    private static object Remap(object value, Dictionary<Object, Object> map) => value switch
    {
        Object o => map.TryGetValue(o, out Object mine) ? mine : o,
        _ => CopyCollection(value, map),
    };

    // Arrays and lists get their own copy, as serialised data does; elements inside the copied hierarchy are
    // pointed at their copies.
    private static object CopyCollection(object value, Dictionary<Object, Object> map)
    {
        if (value is Array arr && arr.Rank == 1)
        {
            var copy = (Array)arr.Clone();
            if (map is not null)
                for (int i = 0; i < copy.Length; i++)
                    if (copy.GetValue(i) is Object o && map.TryGetValue(o, out Object mine)) copy.SetValue(mine, i);
            return copy;
        }
        if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
        {
            var copy = (IList)Activator.CreateInstance(value.GetType());
            foreach (object e in list)
                copy.Add(map is not null && e is Object o && map.TryGetValue(o, out Object mine) ? mine : e);
            return copy;
        }
        return value;
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        EngineLoop.Send(so, "Awake");
        EngineLoop.Send(so, "OnEnable");
        return so;
    }
}
