// Stand-in for Transform of the Unity engine (not the engine): the hierarchy and local/world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    internal Transform parentTf;
    internal readonly List<Transform> children = new();

    internal void CopyLocal(Transform from)
    {
        lp = from.lp; lr = from.lr; ls = from.ls;
        if (this is RectTransform r && from is RectTransform f) r.CopyRect(f);
    }

    public Transform parent { get => parentTf; set => SetParent(value, true); }
    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    /// <summary>
    /// Walks a copy of the children, so reparenting inside a foreach leaves it intact; Unity's
    /// enumerator reads the children by index as it goes.
    /// </summary>
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, parentTf)) return;
        for (var a = parent; a is not null; a = a.parentTf)
            if (ReferenceEquals(a, this)) { Debug.LogError($"Can't parent '{name}' under its own child."); return; }
        bool wasActive = go.activeInHierarchy;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        parentTf?.children.Remove(this);
        parentTf = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            ls = parent is null ? ws : Div(ws, parent.lossyScale);
        }
        if (wasActive != go.activeInHierarchy) GameObject.HierarchyActiveChanged(go, !wasActive);
    }

    public Transform Find(string n)
    {
        var cur = this;
        foreach (var part in n.Split('/'))
        {
            var next = cur.children.Find(c => c.name == part);
            if (next is null) return null;
            cur = next;
        }
        return cur;
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.parentTf) if (ReferenceEquals(t, parent)) return true;
        return false;
    }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }

    public Vector3 position
    {
        get => parentTf is null ? lp : parentTf.TransformPoint(lp);
        set => lp = parentTf is null ? value : parentTf.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTf is null ? lr : parentTf.rotation * lr;
        set => lr = parentTf is null ? value : Quaternion.Inverse(parentTf.rotation) * value;
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>
    /// Multiplies scales component by component and ignores parent rotation; Unity derives lossy
    /// scale from the full matrix, so rotated parents with non-uniform scale give other values
    /// there.
    /// </summary>
    public Vector3 lossyScale => parentTf is null ? ls : Vector3.Scale(parentTf.lossyScale, ls);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        for (var t = this; t is not null; t = t.parentTf) position = t.lp + t.lr * Vector3.Scale(t.ls, position);
        return position;
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        if (parentTf is not null) position = parentTf.InverseTransformPoint(position);
        return Div(Quaternion.Inverse(lr) * (position - lp), ls);
    }

    public Vector3 TransformVector(Vector3 vector)
    {
        for (var t = this; t is not null; t = t.parentTf) vector = t.lr * Vector3.Scale(t.ls, vector);
        return vector;
    }

    public Vector3 InverseTransformVector(Vector3 vector)
    {
        if (parentTf is not null) vector = parentTf.InverseTransformVector(vector);
        return Div(Quaternion.Inverse(lr) * vector, ls);
    }

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Matrix4x4 localToWorldMatrix
    {
        get
        {
            var m = Matrix4x4.TRS(lp, lr, ls);
            return parentTf is null ? m : parentTf.localToWorldMatrix * m;
        }
    }

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    static float Div(float a, float b) => b == 0f ? 0f : a / b;
    static Vector3 Div(Vector3 a, Vector3 b) => new(Div(a.x, b.x), Div(a.y, b.y), Div(a.z, b.z));
}
