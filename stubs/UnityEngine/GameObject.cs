// Stand-in for GameObject of the Unity engine (not the engine): components, active state, layers, scenes, and the activation half of the lifecycle.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> sceneObjects = new(); // live scene objects in creation order
    internal static bool creatingAsset;

    internal readonly List<Component> components = new(); // [0] is the Transform
    internal Transform tf;
    internal int sceneHandle; // 0: an asset outside every scene
    bool activeFlag = true;

    public GameObject(string name) : this(name, Type.EmptyTypes) { }

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        tf = (Transform)Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform));
        if (!creatingAsset)
        {
            sceneHandle = SceneManager.loadedHandle;
            sceneObjects.Add(this);
            Changed();
        }
        foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
    }

    internal static GameObject Asset(string name)
    {
        creatingAsset = true;
        try { return new GameObject(name); } finally { creatingAsset = false; }
    }

    public Transform transform => tf;
    public int layer { get; set; }
    public Scene scene => new(sceneHandle);
    public bool activeSelf => activeFlag;
    public bool activeInHierarchy => activeFlag && (tf.parentTf is null || tf.parentTf.go.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeFlag == value) return;
        bool was = activeInHierarchy;
        activeFlag = value;
        if (was != activeInHierarchy) HierarchyActiveChanged(this, !was);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var g = new GameObject(type.ToString());
        var size = type == PrimitiveType.Cylinder ? new Vector3(1f, 2f, 1f) : Vector3.one;
        // The mesh is given only a name and bounds here, whereas Unity assigns the built-in
        // primitive mesh.
        g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
        g.AddComponent<MeshRenderer>();
        // Every primitive type gets a box collider here, while Unity gives a sphere a
        // SphereCollider and a cylinder a CapsuleCollider.
        g.AddComponent<BoxCollider>().size = size; // the primitive's bounds stand in for its collider
        return g;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    internal Component AddComponent(Type type)
    {
        if (type == typeof(Transform)) return tf;
        if (type == typeof(RectTransform)) { if (tf is not RectTransform) ReplaceTransform(); return tf; }
        if (type.IsDefined(typeof(DisallowMultipleComponent), true) && components.Exists(c => c.GetType() == type))
        {
            Debug.LogWarning($"The component {type.Name} can't be added to '{name}' because it already contains one.");
            return null;
        }
        foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var req in r.Types)
                if (req != null && !req.IsAbstract && GetComponent(req) is null) AddComponent(req);
        var c = Attach(type);
        Serializer.Fill(c);
        if (c is Behaviour b && Live && activeInHierarchy)
        {
            b.Awaken();
            if (activeInHierarchy) b.Enable();
        }
        return c;
    }

    // Creates the component on this object without lifecycle calls.
    internal Component Attach(Type type)
    {
        Component.owner = this;
        Component c;
        try { c = (Component)Activator.CreateInstance(type, true); } finally { Component.owner = null; }
        c.go = this;
        components.Add(c);
        if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
        Changed();
        return c;
    }

    void ReplaceTransform()
    {
        var old = tf;
        components.Remove(old);
        var r = (RectTransform)Attach(typeof(RectTransform));
        components.Remove(r);
        components.Insert(0, r);
        r.CopyLocal(old);
        r.parentTf = old.parentTf;
        if (old.parentTf is not null) old.parentTf.children[old.parentTf.children.IndexOf(old)] = r;
        r.children.AddRange(old.children);
        foreach (var ch in r.children) ch.parentTf = r;
        tf = r;
        old.destroyed = true;
    }

    public T GetComponent<T>()
    {
        foreach (var c in components) if (c is T t) return t;
        return default;
    }

    internal Component GetComponent(Type type)
    {
        foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

    // Calls a script message with one argument (or none when the method takes none) on every enabled MonoBehaviour.
    internal void SendToScripts(string method, object arg)
    {
        foreach (var c in components.ToArray())
            if (c is MonoBehaviour { enabledFlag: true, destroyed: false } mb)
                mb.Call(Messages.Find(mb.GetType(), method), arg);
    }

    internal static bool Live => Engine.hold == 0;

    internal static void HierarchyActiveChanged(GameObject g, bool nowActive)
    {
        if (nowActive) { if (Live && g.sceneHandle != 0) Activate(g); return; }
        var list = new List<Behaviour>();
        Component.AllInChildren(g, true, list);
        foreach (var b in list) b.Deactivate();
    }

    internal static void Activate(GameObject g)
    {
        var list = new List<Behaviour>();
        Component.AllInChildren(g, false, list);
        Activate(list);
    }

    // Awake then OnEnable per behaviour, in execution order (then creation order).
    internal static void Activate(List<Behaviour> list)
    {
        list.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.id.CompareTo(b.id));
        foreach (var b in list)
        {
            if (b.destroyed || !b.go.activeInHierarchy) continue;
            b.Awaken();
            if (b.go.activeInHierarchy) b.Enable();
        }
    }

    // Scene building defers activation; this wakes everything that is active and not yet awake.
    internal static void ActivatePending()
    {
        var list = new List<Behaviour>();
        foreach (var g in sceneObjects)
            if (g.activeInHierarchy)
                foreach (var c in g.components)
                    if (c is Behaviour b && (!b.awoken || b.enabledFlag && !b.running)) list.Add(b);
        Activate(list);
    }

    // OnDisable for the whole hierarchy, then OnDestroy per object.
    internal void DestroyHierarchy()
    {
        var list = new List<Behaviour>();
        Component.AllInChildren(this, true, list);
        foreach (var b in list) b.Deactivate();
        if (tf.parentTf is not null) { tf.parentTf.children.Remove(tf); tf.parentTf = null; }
        Teardown();
    }

    void Teardown()
    {
        foreach (var c in components.ToArray())
        {
            if (c is Behaviour b) b.Teardown();
            c.destroyed = true;
        }
        foreach (var ch in tf.children.ToArray()) ch.go.Teardown();
        destroyed = true;
        sceneObjects.Remove(this);
        Changed();
    }
}
