// Stand-in for Component of the Unity engine (not the engine): the owning object and component look-ups over the hierarchy.
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal static GameObject owner; // set while GameObject.Attach constructs a component
    internal GameObject go;

    public Component() => go = owner;

    public GameObject gameObject => go;
    public Transform transform => go?.tf;

    public T GetComponent<T>() => go.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);

    // Depth first from this object; inactive objects only when asked.
    public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(go, includeInactive);

    static T InChildren<T>(GameObject g, bool includeInactive)
    {
        if (!includeInactive && !g.activeInHierarchy) return default;
        foreach (var c in g.components) if (c is T t) return t;
        foreach (var ch in g.tf.children)
        {
            var found = InChildren<T>(ch.go, includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        AllInChildren(go, includeInactive, list);
        return list.ToArray();
    }

    internal static void AllInChildren<T>(GameObject g, bool includeInactive, List<T> into)
    {
        if (!includeInactive && !g.activeInHierarchy) return;
        foreach (var c in g.components) if (c is T t) into.Add(t);
        foreach (var ch in g.tf.children) AllInChildren(ch.go, includeInactive, into);
    }

    public T GetComponentInParent<T>()
    {
        for (var t = go.tf; t is not null; t = t.parentTf)
            if (t.go.activeInHierarchy && t.go.GetComponent<T>() is { } found) return found;
        return default;
    }
}
