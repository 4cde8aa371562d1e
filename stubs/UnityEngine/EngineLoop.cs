// The frame step of this UnityEngine stand-in: Unity's player loop, messages and destroys (not Unity's code).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    private static readonly List<MonoBehaviour> behaviours = new();
    private static readonly List<Coroutine> routines = new();
    private static readonly List<(Object obj, double due)> pending = new();
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    private static int fixedSteps;

    internal static bool Unloading { get; private set; }

    // One frame: Start, FixedUpdate (once per fixed step due), Update, coroutines, LateUpdate, OnGUI, due destroys.
    public static void Step(float deltaTime = 0.02f)
    {
        Time.BeginFrame(deltaTime);
        MonoBehaviour[] frame = behaviours.ToArray();
        foreach (MonoBehaviour b in frame)
            if (Ticks(b) && !b.Started) RunStart(b);
        while (Time.BeginFixedStep())
        {
            Tick(frame, "FixedUpdate");
            fixedSteps++;
            Resume(r => r.Waiting is WaitForFixedUpdate && r.YieldFixedStep < fixedSteps);
        }
        Time.EndFixedSteps();
        Tick(frame, "Update");
        Resume(r => r.Waiting is not WaitForFixedUpdate && r.YieldFrame < Time.frameCount && Ready(r));
        Tick(frame, "LateUpdate");
        // OnGUI runs once per frame in this stub; Unity calls it several times a frame, once for
        // each GUI event such as layout and repaint.
        Tick(frame, "OnGUI");
        double now = Time.Now + 1e-6;
        var due = pending.Where(p => p.due <= now).ToList();
        pending.RemoveAll(p => p.due <= now);
        foreach (var (obj, _) in due)
            if (obj) DestroyNow(obj);
    }

    public static void Run(float seconds, float deltaTime = 0.02f)
    {
        int frames = (int)Math.Ceiling(seconds / deltaTime - 1e-4);
        for (int i = 0; i < frames; i++) Step(deltaTime);
    }

    // Destroys every scene object; registered assets, template holders marked DontSave and objects marked
    // DontDestroyOnLoad are kept.
    public static void ClearScene()
    {
        Unloading = true;
        try
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>())
                if (go && go.transform.Parent is null && !go.IsAsset && !go.keptOnLoad && (go.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                    DestroyNow(go);
            pending.RemoveAll(p => !p.obj);
            Physics.Prune();
        }
        finally
        {
            Unloading = false;
        }
    }

    private static bool Ticks(MonoBehaviour b) => b && b.IsOn && !b.gameObject.IsAsset;

    private static void Tick(MonoBehaviour[] frame, string message)
    {
        foreach (MonoBehaviour b in frame)
        {
            if (!Ticks(b)) continue;
            if (!b.Started) RunStart(b);
            if (Ticks(b)) Send(b, message);
        }
    }

    private static void RunStart(MonoBehaviour b)
    {
        b.Started = true;
        if (Send(b, "Start") is IEnumerator routine && b) StartCoroutine(b, routine);
    }

    internal static void Track(Component c)
    {
        if (c is MonoBehaviour b) behaviours.Add(b);
        else if (c is Collider col) Physics.Track(col);
    }

    internal static void Untrack(Component c)
    {
        if (c is MonoBehaviour b) behaviours.Remove(b);
        else if (c is Collider col) Physics.Untrack(col);
    }

    private static MethodInfo FindMessage(Type type, string name, bool withArg)
    {
        if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
        for (Type k = type; found is null && k is not null && k != typeof(MonoBehaviour) && k != typeof(ScriptableObject); k = k.BaseType)
            found = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract
                    && (m.GetParameters().Length == 0 || (withArg && m.GetParameters().Length == 1)))
                .OrderByDescending(m => m.GetParameters().Length).FirstOrDefault();
        return messages[(type, name)] = found;
    }

    // Calls a Unity message if the object's class has it. Exceptions are logged, as Unity does, and swallowed.
    internal static object Send(Object target, string message, object arg = null)
    {
        MethodInfo m = FindMessage(target.GetType(), message, arg is not null);
        if (m is null) return null;
        try
        {
            return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null);
        }
        catch (TargetInvocationException e)
        {
            Log(target, message, e.InnerException ?? e);
            return null;
        }
    }

    private static void Log(Object target, string where, Exception e) =>
        Console.Error.WriteLine($"[Unity] Exception in {target.GetType().Name}.{where} on '{target.name}': {e}");

    // Awake once, then OnEnable if enabled, on an object active in the hierarchy.
    internal static void Wake(MonoBehaviour b)
    {
        if (!b.Awoken)
        {
            b.Awoken = true;
            Send(b, "Awake");
        }
        if (b && b.enabled && !b.IsOn && b.gameObject.activeInHierarchy)
        {
            b.IsOn = true;
            Send(b, "OnEnable");
        }
    }

    private static void TurnOff(MonoBehaviour b)
    {
        StopAllCoroutines(b);
        if (!b.IsOn) return;
        b.IsOn = false;
        Send(b, "OnDisable");
    }

    internal static void EnabledChanged(MonoBehaviour b)
    {
        if (!b.Awoken || !b.gameObject.activeInHierarchy) return;
        if (b.enabled && !b.IsOn)
        {
            b.IsOn = true;
            Send(b, "OnEnable");
        }
        else if (!b.enabled && b.IsOn)
        {
            b.IsOn = false;
            Send(b, "OnDisable");
        }
    }

    // The object has just become active in the hierarchy: wake it and its active children.
    internal static void Activate(GameObject go)
    {
        foreach (Component c in go.Components.ToArray())
        {
            if (!go.activeInHierarchy) return;
            if (c is MonoBehaviour b && b) Wake(b);
        }
        foreach (Transform child in go.transform.Children.ToArray())
            if (child && child.gameObject.activeSelf && go.activeInHierarchy) Activate(child.gameObject);
    }

    // The object has just become inactive in the hierarchy.
    internal static void Deactivate(GameObject go)
    {
        foreach (Component c in go.Components.ToArray())
            if (c is MonoBehaviour b && b) TurnOff(b);
        foreach (Transform child in go.transform.Children.ToArray())
            if (child && child.gameObject.activeSelf) Deactivate(child.gameObject);
    }

    internal static void QueueDestroy(Object obj, float t) => pending.Add((obj, Time.Now + t));

    internal static void DestroyNow(Object obj)
    {
        switch (obj)
        {
            case GameObject go:
                DestroyTree(go);
                break;
            case Transform:
                Console.Error.WriteLine("[Unity] Destroying the Transform component is not allowed; destroy the GameObject instead.");
                break;
            case Component c:
                if (c is MonoBehaviour b)
                {
                    TurnOff(b);
                    if (b.Awoken) Send(b, "OnDestroy");
                }
                c.gameObject?.Detach(c);
                Untrack(c);
                c.MarkDestroyed();
                break;
            default:
                obj.MarkDestroyed();
                break;
        }
    }

    private static void DestroyTree(GameObject root)
    {
        var all = new List<GameObject>();
        void Collect(GameObject g)
        {
            all.Add(g);
            foreach (Transform child in g.transform.Children) Collect(child.gameObject);
        }
        Collect(root);
        var scripts = all.SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
        foreach (MonoBehaviour b in scripts) if (b) TurnOff(b);
        foreach (MonoBehaviour b in scripts) if (b && b.Awoken) Send(b, "OnDestroy");
        root.transform.Link(null);
        foreach (GameObject g in all)
        {
            foreach (Component c in g.Components)
            {
                Untrack(c);
                c.MarkDestroyed();
            }
            g.MarkDestroyed();
        }
    }

    // Runs the routine at once up to its first yield, as Unity does.
    internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine is null) throw new NullReferenceException("routine is null");
        if (!owner.gameObject.activeInHierarchy)
        {
            Console.Error.WriteLine($"[Unity] Coroutine couldn't be started because the game object '{owner.name}' is inactive!");
            return null;
        }
        var co = new Coroutine(owner);
        co.Stack.Push(routine);
        routines.Add(co);
        owner.Routines.Add(co);
        Advance(co);
        return co;
    }

    private static void StopAllCoroutines(MonoBehaviour b)
    {
        foreach (Coroutine co in b.Routines) co.Done = true;
        b.Routines.Clear();
    }

    private static void Finish(Coroutine co)
    {
        co.Done = true;
        co.Owner.Routines.Remove(co);
    }

    private static void Advance(Coroutine co)
    {
        co.YieldFrame = Time.frameCount;
        co.YieldFixedStep = fixedSteps;
        while (!co.Done)
        {
            IEnumerator top = co.Stack.Peek();
            bool more;
            try
            {
                more = top.MoveNext();
            }
            catch (Exception e)
            {
                Log(co.Owner, "coroutine", e);
                Finish(co);
                return;
            }
            if (!more)
            {
                co.Stack.Pop();
                if (co.Stack.Count == 0) Finish(co);
                continue;
            }
            object yielded = top.Current;
            if (yielded is IEnumerator nested)
            {
                co.Stack.Push(nested);
                continue;
            }
            co.Waiting = yielded;
            if (yielded is WaitForSeconds w) co.ResumeAt = Time.Now + w.Seconds;
            return;
        }
    }

    private static bool Ready(Coroutine co)
    {
        switch (co.Waiting)
        {
            case WaitForSeconds:
                return Time.Now + 1e-6 >= co.ResumeAt;
            case Coroutine other:
                return other.Done;
            case WaitUntil until:
                try
                {
                    return until.Predicate();
                }
                catch (Exception e)
                {
                    Log(co.Owner, "WaitUntil", e);
                    Finish(co);
                    return false;
                }
            default:
                return true;
        }
    }

    private static void Resume(Func<Coroutine, bool> due)
    {
        foreach (Coroutine co in routines.ToArray())
            if (!co.Done && due(co) && !co.Done) Advance(co);
        routines.RemoveAll(co => co.Done);
    }
}
