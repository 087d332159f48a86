// Stand-in for coroutine support of the Unity engine (not the engine): yield instructions and the scheduler that resumes coroutines after Update.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class AsyncOperation : YieldInstruction
{
    public bool isDone { get; internal set; }
}

public sealed class Coroutine : YieldInstruction
{
    static readonly List<Coroutine> all = new();

    internal MonoBehaviour owner;
    internal bool done;
    readonly Stack<IEnumerator> stack = new();
    object wait;
    int waitFrame;
    double waitUntil;

    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        var c = new Coroutine { owner = owner };
        c.stack.Push(routine);
        all.Add(c);
        c.Advance();
        return c;
    }

    internal static void StopAll(MonoBehaviour owner)
    {
        foreach (var c in all) if (c.owner == (object)owner) c.done = true;
    }

    internal static void Clear() => all.Clear();

    // Runs until the next yield that waits; nested IEnumerators run in place.
    void Advance()
    {
        while (!done && stack.Count > 0)
        {
            var e = stack.Peek();
            bool more;
            try { more = e.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex, owner); done = true; break; }
            if (done) break;
            if (!more) { stack.Pop(); continue; }
            var y = e.Current;
            if (y is IEnumerator inner) { stack.Push(inner); continue; }
            if (y is Coroutine { done: true } || y is AsyncOperation { isDone: true }) continue;
            wait = y;
            waitFrame = Time.frameCount;
            if (y is WaitForSeconds w) waitUntil = Time.timeExact + w.seconds - 1e-6;
            return;
        }
        done = true;
        foreach (var c in all.ToArray()) if (!c.done && c.wait == this) c.Advance(); // waiters resume at once
    }

    bool Ready => Time.frameCount > waitFrame && wait switch
    {
        WaitForSeconds => Time.timeExact >= waitUntil,
        Coroutine c => c.done,
        AsyncOperation op => op.isDone,
        _ => true,
    };

    // After Update: resume every coroutine whose wait is over (coroutines started this frame wait for the next).
    internal static void RunAll()
    {
        int n = all.Count;
        for (int i = 0; i < n; i++)
        {
            var c = all[i];
            if (c.done) continue;
            if (c.owner.destroyed) { c.done = true; continue; }
            if (c.Ready) c.Advance();
        }
        all.RemoveAll(c => c.done);
    }
}
