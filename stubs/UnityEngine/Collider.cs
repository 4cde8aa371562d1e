// Stand-in for UnityEngine's Collider, BoxCollider, SphereCollider, CapsuleCollider and PhysicsMaterial (written from the plug-in's callers; not Unity's code).
using System;

namespace UnityEngine;

public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

public class PhysicsMaterial : Object
{
    public PhysicsMaterial() { }
    public PhysicsMaterial(string name) => this.name = name;

    public float bounciness { get; set; }
    public float dynamicFriction { get; set; } = 0.6f;
    public float staticFriction { get; set; } = 0.6f;
    public PhysicsMaterialCombine bounceCombine { get; set; }
    public PhysicsMaterialCombine frictionCombine { get; set; }
}

public class Collider : Behaviour
{
    public bool isTrigger { get; set; }
    public PhysicsMaterial sharedMaterial { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

    // World-space axis-aligned bounds; empty while the collider is off, as in Unity.
    public Bounds bounds => enabled && gameObject.activeInHierarchy ? WorldBounds() : default;

    /// <summary>
    /// This stub clamps to the world bounds box, so for a sphere, a capsule or a rotated box the
    /// point can lie off the shape. Unity's ClosestPoint follows the collider's own shape.
    /// </summary>
    public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

    internal virtual Bounds WorldBounds() => new(transform.position, Vector3.zero);

    // The bounds of a local box after the transform's rotation and scale.
    private protected Bounds BoxBounds(Vector3 center, Vector3 size)
    {
        var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
            b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
        }
        return b;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds WorldBounds() => BoxBounds(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override Bounds WorldBounds()
    {
        Vector3 s = transform.lossyScale;
        float r = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
        return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * r));
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    // 0, 1, 2: the capsule's length runs along x, y or z.
    public int direction { get; set; } = 1;

    internal override Bounds WorldBounds()
    {
        Vector3 size = Vector3.one * (2f * radius);
        size[direction] = MathF.Max(height, 2f * radius);
        return BoxBounds(center, size);
    }
}
