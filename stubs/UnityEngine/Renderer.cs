// Stand-in for UnityEngine's Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer and TrailRenderer (written from the plug-in's callers; not Unity's code). Nothing is drawn.
using System;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

public class Renderer : Component
{
    private Material[] mats = new Material[0];
    private MaterialPropertyBlock block;

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public bool receiveShadows { get; set; } = true;
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    /// <summary>
    /// Always false here, unlike Unity, where it is true while any camera sees the renderer, so
    /// code that waits to become visible never proceeds.
    /// </summary>
    public bool isVisible => false;

    // The arrays handed out and taken in are copies, as in Unity.
    public Material[] sharedMaterials
    {
        get => (Material[])mats.Clone();
        set => mats = value == null ? new Material[0] : (Material[])value.Clone();
    }

    public Material sharedMaterial
    {
        get => mats.Length > 0 ? mats[0] : null;
        set
        {
            var m = mats.Length > 0 ? (Material[])mats.Clone() : new Material[1];
            m[0] = value;
            mats = m;
        }
    }

    // Reading gives this renderer its own copy of each shared material, once.
    public Material[] materials
    {
        get
        {
            var m = (Material[])mats.Clone();
            for (int i = 0; i < m.Length; i++)
                if (m[i] && m[i].owner != this) m[i] = new Material(m[i]) { name = m[i].name + " (Instance)", owner = this };
            mats = m;
            return (Material[])m.Clone();
        }
        set => sharedMaterials = value;
    }

    public Material material
    {
        get
        {
            if (mats.Length == 0 || !mats[0] || mats[0].owner == this) return sharedMaterial;
            sharedMaterial = new Material(mats[0]) { name = mats[0].name + " (Instance)", owner = this };
            return mats[0];
        }
        set
        {
            if (value && value.owner == null) value.owner = this;
            sharedMaterial = value;
        }
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
    {
        block = new MaterialPropertyBlock();
        if (properties != null) foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
    }

    protected virtual Mesh BoundsMesh
    {
        get { var f = GetComponent<MeshFilter>(); return f ? f.sharedMesh : null; }
    }

    // World-space box around the mesh's local bounds; a point at the renderer without a mesh.
    public Bounds bounds
    {
        get
        {
            Mesh m = BoundsMesh;
            if (!m) return new Bounds(transform.position, Vector3.zero);
            Bounds lb = m.bounds;
            var b = new Bounds(transform.TransformPoint(lb.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                var c = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                b.Encapsulate(transform.TransformPoint(c));
            }
            return b;
        }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }

    protected override Mesh BoundsMesh => sharedMesh;
}

public class LineRenderer : Renderer
{
    private Vector3[] points = new Vector3[0];

    public bool useWorldSpace { get; set; } = true;
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public int numCapVertices { get; set; }
    public LineTextureMode textureMode { get; set; }

    public int positionCount
    {
        get => points.Length;
        set => Array.Resize(ref points, Math.Max(0, value));
    }

    public void SetPosition(int index, Vector3 position) => points[index] = position;
}

public class TrailRenderer : Renderer
{
    public float time { get; set; } = 5f;
    public float minVertexDistance { get; set; } = 0.1f;
    public float widthMultiplier { get; set; } = 1f;
    public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    public Gradient colorGradient { get; set; } = new Gradient();
    public LineTextureMode textureMode { get; set; }
    public bool emitting { get; set; } = true;

    // No trail points are laid down without rendering, so there is nothing to clear.
    public void Clear() { }
}
