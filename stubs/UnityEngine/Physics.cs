// Stand-in for UnityEngine's Physics, RaycastHit, Collision, ContactPoint and QueryTriggerInteraction (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider ? collider.transform : null;
    public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
}

public struct ContactPoint
{
    public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }

    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
}

// Built by the host or a test and handed to Physics.SendCollisionEnter.
public class Collision
{
    private Rigidbody body;

    public Collision() { }

    public Collision(Collider collider, Vector3 relativeVelocity, params ContactPoint[] contacts)
    {
        this.collider = collider;
        this.relativeVelocity = relativeVelocity;
        this.contacts = contacts;
    }

    public Collider collider { get; set; }
    public Rigidbody rigidbody { get => body ? body : collider ? collider.attachedRigidbody : null; set => body = value; }
    public GameObject gameObject => rigidbody ? rigidbody.gameObject : collider ? collider.gameObject : null;
    public Transform transform => gameObject ? gameObject.transform : null;
    public Vector3 relativeVelocity { get; set; }
    public Vector3 impulse { get; set; }
    /// <summary>
    /// The same array comes back on every read, so writing into it changes the collision itself,
    /// whereas Unity's contacts property returns a new array each time.
    /// </summary>
    public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
    public int contactCount => contacts.Length;
    public ContactPoint GetContact(int index) => contacts[index];
}

// Queries answered against the world bounds of enabled colliders on active scene objects. No simulation.
public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2;
    public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
    public const int AllLayers = ~0;

    private static readonly List<Collider> colliders = new();
    private static readonly HashSet<(Collider, Collider)> ignored = new();

    public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;

    internal static void Track(Collider c) => colliders.Add(c);
    internal static void Untrack(Collider c) => colliders.Remove(c);
    internal static void Prune() => ignored.RemoveWhere(p => !p.Item1 || !p.Item2);

    private static Collider[] Candidates(int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        return colliders.Where(c => c && c.enabled && (triggers || !c.isTrigger) && c.gameObject.activeInHierarchy
            && (layerMask & (1 << c.gameObject.layer)) != 0 && !c.gameObject.IsAsset).ToArray();
    }

    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        if (ignore) ignored.Add((collider1, collider2));
        else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
    }

    public static void SendCollisionEnter(GameObject target, Collision collision) => Send(target, "OnCollisionEnter", collision);
    public static void SendCollisionStay(GameObject target, Collision collision) => Send(target, "OnCollisionStay", collision);

    // Like Unity, collision messages reach disabled scripts too, but only on an active object.
    private static void Send(GameObject target, string message, Collision collision)
    {
        if (!target || !target.activeInHierarchy) return;
        foreach (MonoBehaviour b in target.GetComponents<MonoBehaviour>())
            if (b) EngineLoop.Send(b, message, collision);
    }

    // Slab test; a ray starting inside a box does not hit it, as in Unity.
    private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float dist, out Vector3 normal)
    {
        float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
        dist = 0f;
        normal = Vector3.zero;
        Vector3 min = b.min, max = b.max;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(d[i]) < 1e-12f)
            {
                if (o[i] < min[i] || o[i] > max[i]) return false;
                continue;
            }
            float a = (min[i] - o[i]) / d[i], c = (max[i] - o[i]) / d[i];
            if (a > c) (a, c) = (c, a);
            if (a > t0)
            {
                t0 = a;
                normal = Vector3.zero;
                normal[i] = d[i] > 0f ? -1f : 1f;
            }
            t1 = MathF.Min(t1, c);
        }
        if (t0 > t1 || t0 < 0f) return false;
        dist = t0;
        return true;
    }

    private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask,
        QueryTriggerInteraction q, bool startOverlaps)
    {
        var hits = new List<RaycastHit>();
        Vector3 d = direction.normalized;
        if (d == Vector3.zero) return hits;
        foreach (Collider c in Candidates(layerMask, q))
        {
            Bounds b = c.bounds;
            b.Expand(2f * radius);
            if (RayBox(origin, d, b, out float dist, out Vector3 n))
            {
                if (dist <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = dist, normal = n, point = origin + d * dist - n * radius });
            }
            else if (startOverlaps && radius > 0f && b.Contains(origin))
                hits.Add(new RaycastHit { collider = c, distance = 0f, normal = -d, point = Vector3.zero });
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    /// <summary>
    /// Hits come back sorted nearest first because Cast sorts them, whereas Unity's RaycastAll
    /// returns them in no set order.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

    public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Linecast(start, end, out _, layerMask, queryTriggerInteraction);

    public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);

    // A sphere that already overlaps a collider at the start does not report it, as in Unity.
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
        float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        List<RaycastHit> hits = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    // Colliders overlapping at the start come first with distance 0 and point zero, as in Unity.
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true).ToArray();

    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction)
            .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        Quaternion q = Quaternion.Dot(orientation, orientation) < 1e-12f ? Quaternion.identity : orientation;
        Vector3[] axes = { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
        Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
        return Candidates(layerMask, queryTriggerInteraction)
            .Where(c => BoxesOverlap(center, axes, halfExtents, c.bounds.center, world, c.bounds.extents)).ToArray();
    }

    public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        OverlapBox(center, halfExtents, orientation, layerMask, queryTriggerInteraction).Length > 0;

    public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Candidates(layerMask, queryTriggerInteraction)
            .Where(c => SegmentBoxDistance(point0, point1, c.bounds) <= radius).ToArray();

    // Separating-axis test between two oriented boxes.
    private static bool BoxesOverlap(Vector3 ca, Vector3[] ua, Vector3 ea, Vector3 cb, Vector3[] ub, Vector3 eb)
    {
        var tests = new List<Vector3>(ua.Concat(ub));
        foreach (Vector3 a in ua)
            foreach (Vector3 b in ub)
                tests.Add(Vector3.Cross(a, b));
        Vector3 between = cb - ca;
        foreach (Vector3 l in tests)
        {
            if (l.sqrMagnitude < 1e-10f) continue;
            float ra = 0f, rb = 0f;
            for (int i = 0; i < 3; i++)
            {
                ra += ea[i] * MathF.Abs(Vector3.Dot(ua[i], l));
                rb += eb[i] * MathF.Abs(Vector3.Dot(ub[i], l));
            }
            if (MathF.Abs(Vector3.Dot(between, l)) > ra + rb) return false;
        }
        return true;
    }

    // The distance to a box along a segment is convex, so a ternary search finds its minimum.
    private static float SegmentBoxDistance(Vector3 p0, Vector3 p1, Bounds b)
    {
        float Dist(float t)
        {
            Vector3 p = p0 + (p1 - p0) * t;
            return Vector3.Distance(b.ClosestPoint(p), p);
        }
        float lo = 0f, hi = 1f;
        for (int i = 0; i < 40; i++)
        {
            float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
            if (Dist(m1) <= Dist(m2)) hi = m2; else lo = m1;
        }
        return Dist((lo + hi) * 0.5f);
    }
}
