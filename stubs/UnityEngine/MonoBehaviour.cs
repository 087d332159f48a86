// Stand-in for MonoBehaviour of the Unity engine (not the engine): script messages found by name, the per-frame phases, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class MonoBehaviour : Behaviour
{
    internal readonly Messages msgs;
    internal bool started;

    public MonoBehaviour()
    {
        msgs = Messages.For(GetType());
        order = msgs.order;
    }

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) { Debug.LogError("StartCoroutine: routine is null"); return null; }
        if (destroyed || go == null || !go.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        return Coroutine.Start(this, routine);
    }

    public void StopCoroutine(Coroutine routine)
    {
        if (routine != null && routine.owner == this) routine.done = true;
    }

    public void StopAllCoroutines() => Coroutine.StopAll(this);

    internal object Call(Messages.Handler h, object arg = null)
    {
        if (h == null) return null;
        try { return h.method.Invoke(this, h.takesArg ? [arg] : null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, this); return null; }
    }

    // Every MonoBehaviour, kept sorted by execution order then creation order.
    static readonly List<MonoBehaviour> ordered = new();
    static MonoBehaviour[] buffer = new MonoBehaviour[256];
    /// <summary>
    /// Behaviours that share an execution order run in creation order here; Unity gives no such
    /// guarantee among them.
    /// </summary>
    static readonly Comparer<MonoBehaviour> byOrder =
        Comparer<MonoBehaviour>.Create((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.id.CompareTo(b.id));

    internal static void Register(MonoBehaviour m)
    {
        int i = ordered.BinarySearch(m, byOrder);
        if (i < 0) ordered.Insert(~i, m);
    }

    internal static void Unregister(MonoBehaviour m)
    {
        int i = ordered.BinarySearch(m, byOrder);
        if (i >= 0) ordered.RemoveAt(i);
    }

    internal static void Clear() => ordered.Clear();

    static int Snapshot()
    {
        if (buffer.Length < ordered.Count) buffer = new MonoBehaviour[ordered.Count * 2];
        ordered.CopyTo(buffer);
        return ordered.Count;
    }

    // Start runs once, before the behaviour's first FixedUpdate/Update; an IEnumerator Start runs as a coroutine.
    internal static void RunStarts()
    {
        int n = Snapshot();
        for (int i = 0; i < n; i++)
        {
            var m = buffer[i];
            if (!m.running || m.started || m.destroyed) continue;
            m.started = true;
            if (m.Call(m.msgs.Start) is IEnumerator routine) m.StartCoroutine(routine);
        }
    }

    internal static void Run(Func<Messages, Messages.Handler> message)
    {
        int n = Snapshot();
        for (int i = 0; i < n; i++)
        {
            var m = buffer[i];
            if (m.running && m.started && !m.destroyed && message(m.msgs) is { } h) m.Call(h);
        }
    }
}

// Script messages of one type, resolved once: the most derived declaration, public or not, including inherited ones.
internal sealed class Messages
{
    internal sealed class Handler(MethodInfo method)
    {
        internal readonly MethodInfo method = method;
        internal readonly bool takesArg = method.GetParameters().Length == 1;
    }

    internal Handler Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
    internal int order;

    static readonly Dictionary<Type, Messages> byType = new();
    static readonly Dictionary<(Type, string), Handler> byName = new();

    internal static Messages For(Type t)
    {
        if (byType.TryGetValue(t, out var m)) return m;
        return byType[t] = new Messages
        {
            Awake = Find(t, "Awake"), OnEnable = Find(t, "OnEnable"), Start = Find(t, "Start"),
            Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"), FixedUpdate = Find(t, "FixedUpdate"),
            OnDisable = Find(t, "OnDisable"), OnDestroy = Find(t, "OnDestroy"),
            order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
        };
    }

    internal static Handler Find(Type type, string name)
    {
        if (byName.TryGetValue((type, name), out var h)) return h;
        for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (mi.Name == name && !mi.IsAbstract && !mi.ContainsGenericParameters && mi.GetParameters().Length <= 1)
                    return byName[(type, name)] = new Handler(mi);
        return byName[(type, name)] = null;
    }
}
