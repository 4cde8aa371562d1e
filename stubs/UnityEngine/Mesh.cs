// Stand-in for UnityEngine's Mesh and MeshFilter (written from the plug-in's callers; not Unity's code).
using System;

namespace UnityEngine;

// Arrays go in and out as copies, as in Unity, so a copied Mesh never shares them.
public class Mesh : Object
{
    private Vector3[] verts = new Vector3[0];
    private Vector3[] norms = new Vector3[0];
    private Vector2[] uvs = new Vector2[0];
    private int[] tris = new int[0];

    public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])value.Clone(); }
    public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = (Vector2[])value.Clone(); }
    public Vector4[] tangents { get; private set; } = new Vector4[0];
    public Bounds bounds { get; set; }

    // Like Unity, indices past the vertex count leave the triangles as they were.
    public int[] triangles
    {
        get => (int[])tris.Clone();
        set { if (Array.TrueForAll(value, i => i >= 0 && i < verts.Length)) tris = (int[])value.Clone(); }
    }

    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        var b = new Bounds(verts[0], Vector3.zero);
        foreach (var v in verts) b.Encapsulate(v);
        bounds = b;
    }

    // Each vertex gets the normalised sum of its triangles' area-weighted face normals.
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            Vector3 face = Vector3.Cross(verts[tris[t + 1]] - verts[tris[t]], verts[tris[t + 2]] - verts[tris[t]]);
            for (int k = 0; k < 3; k++) n[tris[t + k]] += face;
        }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
        norms = n;
    }

    // Tangents follow the uv's u direction across each triangle, with w = 1.
    public void RecalculateTangents()
    {
        var acc = new Vector3[verts.Length];
        for (int t = 0; t + 2 < tris.Length && uvs.Length == verts.Length; t += 3)
        {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
            Vector2 d1 = uvs[b] - uvs[a], d2 = uvs[c] - uvs[a];
            float det = d1.x * d2.y - d2.x * d1.y;
            if (Mathf.Approximately(det, 0f)) continue;
            Vector3 u = (e1 * d2.y - e2 * d1.y) / det;
            acc[a] += u; acc[b] += u; acc[c] += u;
        }
        tangents = Array.ConvertAll(acc, v => { var n = v.normalized; return new Vector4(n.x, n.y, n.z, 1f); });
    }

    public void MarkDynamic() { }
}

public class MeshFilter : Component
{
    private Mesh own;

    public Mesh sharedMesh { get; set; }

    // The first read gives this filter its own copy of the shared mesh.
    public Mesh mesh
    {
        get
        {
            if (sharedMesh && sharedMesh != own) sharedMesh = own = Instantiate(sharedMesh);
            return sharedMesh;
        }
        set => sharedMesh = value;
    }
}
