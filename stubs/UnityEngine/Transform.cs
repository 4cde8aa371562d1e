// Stand-in for UnityEngine's Transform (written from the plug-in's callers; not Unity's code).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component
{
    private Vector3 pos;
    private Quaternion rot = Quaternion.identity;
    private Vector3 scale = Vector3.one;
    private Transform par;
    private readonly List<Transform> kids = new();

    public Transform() { }

    internal Transform Parent => par;
    internal List<Transform> Children => kids;

    public Vector3 localPosition { get => pos; set => pos = value; }
    public Quaternion localRotation { get => rot; set => rot = value.normalized; }
    public Vector3 localScale { get => scale; set => scale = value; }

    public Vector3 position
    {
        get => par is null ? pos : par.TransformPoint(pos);
        set => pos = par is null ? value : par.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => par is null ? rot : par.rotation * rot;
        set => rot = (par is null ? value : Quaternion.Inverse(par.rotation) * value).normalized;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 lossyScale => par is null ? scale : Vector3.Scale(par.lossyScale, scale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Transform parent { get => par; set => SetParent(value, true); }
    public int childCount => kids.Count;
    public Transform GetChild(int index) => kids[index];

    /// <summary>
    /// Root transforms always report 0 here, and SetSiblingIndex returns without moving them; in
    /// Unity, root objects also keep an order among the scene's roots, which both calls read and
    /// change.
    /// </summary>
    public int GetSiblingIndex() => par is null ? 0 : par.kids.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        if (par is null) return;
        par.kids.Remove(this);
        par.kids.Insert(Math.Clamp(index, 0, par.kids.Count), this);
    }

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t is not null; t = t.par)
            if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    // Direct children by name; "a/b" walks down one level per part.
    public Transform Find(string n)
    {
        Transform cur = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            cur = cur.kids.Find(k => k.gameObject.name == part);
            if (cur is null) return null;
        }
        return cur;
    }

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        if (p is not null && p.IsChildOf(this)) return;
        bool wasActive = gameObject.activeInHierarchy;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        Link(p);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            scale = p is null ? ws : Divide(ws, p.lossyScale);
        }
        bool nowActive = gameObject.activeInHierarchy;
        if (wasActive != nowActive)
        {
            if (nowActive) EngineLoop.Activate(gameObject);
            else EngineLoop.Deactivate(gameObject);
        }
    }

    internal void Link(Transform p)
    {
        par?.kids.Remove(this);
        par = p;
        p?.kids.Add(this);
    }

    internal void CopyLocal(Transform src)
    {
        pos = src.pos;
        rot = src.rot;
        scale = src.scale;
    }

    // Used when a RectTransform replaces the plain Transform.
    internal void TakeOver(Transform old)
    {
        CopyLocal(old);
        if (old.par is not null)
        {
            int i = old.par.kids.IndexOf(old);
            old.par.kids[i] = this;
            par = old.par;
        }
        foreach (Transform k in old.kids)
        {
            k.par = this;
            kids.Add(k);
        }
        old.kids.Clear();
        old.par = null;
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = pos + rot * Vector3.Scale(scale, p);
        return par is null ? v : par.TransformPoint(v);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = par is null ? p : par.InverseTransformPoint(p);
        return Divide(Quaternion.Inverse(rot) * (v - pos), scale);
    }

    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public Vector3 InverseTransformVector(Vector3 v)
    {
        Vector3 w = par is null ? v : par.InverseTransformVector(v);
        return Divide(Quaternion.Inverse(rot) * w, scale);
    }

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            Matrix4x4 m = Matrix4x4.TRS(pos, rot, scale);
            return par is null ? m : par.localToWorldMatrix * m;
        }
    }

    public Matrix4x4 worldToLocalMatrix
    {
        get
        {
            Matrix4x4 m = Matrix4x4.Scale(Divide(Vector3.one, scale)) * Matrix4x4.Rotate(Quaternion.Inverse(rot)) * Matrix4x4.Translate(-pos);
            return par is null ? m : m * par.worldToLocalMatrix;
        }
    }

    public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation = rot * Quaternion.Euler(xAngle, yAngle, zAngle);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}
