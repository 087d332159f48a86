// Stand-in for UnityEngine.Object of the Unity engine (not the engine): Unity's null rules, names, Destroy at the end of the frame, Instantiate as a deep clone, object queries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine;

public class Object
{
    static int lastId;
    internal int id = ++lastId; // creation order
    internal bool destroyed, destroying;
    string objName = "";

    public string name
    {
        get => this is Component { go: not null } c ? c.go.objName : objName;
        set { if (this is Component { go: not null } c) c.go.objName = value; else objName = value; }
    }

    public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

    // As Unity: a destroyed object equals null; two live references compare by identity.
    public static bool operator ==(Object x, Object y) =>
        x is null ? y is null || y.destroyed : y is null ? x.destroyed : ReferenceEquals(x, y);
    public static bool operator !=(Object x, Object y) => !(x == y);
    public static implicit operator bool(Object exists) => exists is not null && !exists.destroyed;

    public static void Destroy(Object obj)
    {
        if (obj is null || obj.destroyed || obj.destroying) return;
        if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
        obj.destroying = true;
        pending.Add(obj);
    }

    internal static readonly List<Object> pending = new();

    internal static void FlushDestroys()
    {
        for (int round = 0; pending.Count > 0 && round < 100; round++)
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var o in batch) DestroyNow(o);
        }
    }

    internal static void DestroyNow(Object o)
    {
        if (o.destroyed) return;
        switch (o)
        {
            case GameObject g: g.DestroyHierarchy(); break;
            case Transform: break;
            case Component c:
                if (c is Behaviour b) b.Teardown();
                c.go.components.Remove(c);
                c.destroyed = true;
                Changed();
                break;
            default: o.destroyed = true; break;
        }
    }

    // Every live scene object of type T (active or not), cached until objects or components change.
    static int version;
    static readonly Dictionary<Type, (int version, Array items)> liveCache = new();
    internal static void Changed() => version++;

    internal static IEnumerable<T> AllLive<T>() where T : Object => Live<T>();

    static T[] Live<T>() where T : Object
    {
        if (liveCache.TryGetValue(typeof(T), out var hit) && hit.version == version) return (T[])hit.items;
        var found = new List<T>();
        foreach (var g in GameObject.sceneObjects)
        {
            if (g is T t) found.Add(t);
            else if (typeof(Component).IsAssignableFrom(typeof(T)))
                foreach (var c in g.components) if (c is T tc) found.Add(tc);
        }
        var items = found.ToArray();
        liveCache[typeof(T)] = (version, items);
        return items;
    }

    static bool Active(Object o) => o is GameObject g ? g.activeInHierarchy : o is Component c && c.go.activeInHierarchy;

    /// <summary>
    /// The sortMode argument is ignored: results always follow the scan order of the scene's
    /// objects and their components, while Unity sorts them by instance ID when asked for
    /// FindObjectsSortMode.InstanceID.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>().Where(Active).ToArray();
    public static T FindFirstObjectByType<T>() where T : Object => Live<T>().FirstOrDefault(Active);

    public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        if (original is GameObject || original is Component)
        {
            var source = original as GameObject ?? ((Component)(Object)original).go;
            Engine.hold++;
            GameObject clone;
            var pairs = new List<(Component from, Component to)>();
            try
            {
                clone = Shell(source, parent, map, pairs);
                foreach (var (from, to) in pairs) CopyFields(from, to, map, true);
                clone.name = source.name + "(Clone)";
            }
            finally { Engine.hold--; }
            if (GameObject.Live && clone.activeInHierarchy) GameObject.Activate(clone);
            return (T)map[original];
        }
        // Objects other than GameObjects and components, such as a ScriptableObject, get a
        // memberwise copy of every field, serialized or not, and the parent goes unused; Unity
        // copies only serialized data into such a clone.
        var copy = (Object)memberwiseClone.Invoke(original, null);
        copy.id = ++lastId;
        copy.destroying = false;
        CopyFields(original, copy, map, false);
        copy.name = original.name + "(Clone)";
        return (T)copy;
    }

    static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    // Builds the clone's objects and components (fields are copied once every one exists, so references remap).
    static GameObject Shell(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
    {
        var g = new GameObject(src.name, src.tf is RectTransform ? [typeof(RectTransform)] : []) { layer = src.layer };
        g.SetActive(src.activeSelf);
        map[src] = g;
        map[src.tf] = g.tf;
        g.tf.CopyLocal(src.tf);
        if (parent is not null) g.tf.SetParent(parent, false);
        foreach (var c in src.components.Skip(1))
        {
            var n = g.Attach(c.GetType());
            if (n is Behaviour nb) nb.enabledFlag = ((Behaviour)c).enabledFlag;
            map[c] = n;
            pairs.Add((c, n));
        }
        foreach (var child in src.tf.children.ToArray()) Shell(child.go, g.tf, map, pairs);
        return g;
    }

    // Stand-in types copy all their fields; game types copy what Unity serializes.
    static void CopyFields(object from, object to, Dictionary<object, object> map, bool serializedOnly)
    {
        foreach (var f in Fields(from.GetType()))
            if (!serializedOnly || f.DeclaringType.Assembly == typeof(Object).Assembly || Serializer.IsSerialized(f))
                f.SetValue(to, CloneValue(f.GetValue(from), map));
    }

    static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();

    // Instance fields of the type and its bases, stopping at the core classes.
    internal static FieldInfo[] Fields(Type t)
    {
        if (fieldCache.TryGetValue(t, out var fs)) return fs;
        var list = new List<FieldInfo>();
        for (var b = t; b != null && b != typeof(object) && !IsCore(b); b = b.BaseType)
            list.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return fieldCache[t] = list.ToArray();
    }

    static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
        || t == typeof(ScriptableObject) || t == typeof(Transform);

    static object CloneValue(object v, Dictionary<object, object> map)
    {
        switch (v)
        {
            case null: return null;
            case Object o: return map.TryGetValue(o, out var m) ? m : o;
            case string or Delegate: return v;
            case Array a when a.Rank == 1:
                if (a.GetType().GetElementType().IsValueType) return a.Clone();
                var na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) na.SetValue(CloneValue(a.GetValue(i), map), i);
                return na;
        }
        var t = v.GetType();
        if (t.IsValueType) return v;
        // An instance met twice is copied once, so two fields sharing one plain serializable
        // object still share a single copy in the clone; Unity's serializer gives each field a
        // separate copy.
        if (map.TryGetValue(v, out var done)) return done;
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            map[v] = list;
            foreach (var e in (IList)v) list.Add(CloneValue(e, map));
            return list;
        }
        // A reference to a class Unity would not serialize goes to the clone unchanged, so
        // original and clone share that object; Unity leaves such a field at the clone's own
        // initial value.
        if (!Serializer.IsSerializableClass(t) && v is not UnityEventBase) return v;
        var n = RuntimeHelpers.GetUninitializedObject(t);
        map[v] = n;
        foreach (var f in Fields(t)) f.SetValue(n, CloneValue(f.GetValue(v), map));
        return n;
    }
}

// Fills serialized fields a scene leaves empty the way Unity's serializer does.
internal static class Serializer
{
    static readonly Dictionary<Type, FieldInfo[]> cache = new();

    /// <summary>
    /// Only the field is checked, not its type, so a public Dictionary or delegate field counts as
    /// serialized here, though Unity skips fields of such types.
    /// </summary>
    internal static bool IsSerialized(FieldInfo f) =>
        !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
        && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

    internal static bool IsSerializableClass(Type t) =>
        t.IsClass && !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0 && t != typeof(string)
        && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null;

    internal static void Fill(object target) => Fill(target, new HashSet<Type>());

    static void Fill(object target, HashSet<Type> path)
    {
        var t = target.GetType();
        if (!cache.TryGetValue(t, out var fields))
            cache[t] = fields = Object.Fields(t).Where(IsSerialized).ToArray();
        foreach (var f in fields)
        {
            var ft = f.FieldType;
            var v = f.GetValue(target);
            if (v == null)
            {
                if (ft == typeof(string)) v = "";
                else if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) || typeof(UnityEventBase).IsAssignableFrom(ft) && !ft.IsAbstract)
                    v = Activator.CreateInstance(ft, true);
                else if (IsSerializableClass(ft) && !path.Contains(ft)) v = Activator.CreateInstance(ft, true);
                if (v == null) continue;
                f.SetValue(target, v);
            }
            var vt = v.GetType();
            if (IsSerializableClass(vt) && v is not UnityEventBase && path.Add(vt))
            {
                Fill(v, path);
                path.Remove(vt);
            }
        }
    }
}
