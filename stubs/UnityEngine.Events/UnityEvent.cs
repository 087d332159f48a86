// Stand-in for UnityEvents of the Unity engine (not the engine): plain listener lists invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);

public abstract class UnityEventBase
{
    private protected readonly List<Delegate> calls = new();
    public void RemoveAllListeners() => calls.Clear();
}

public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => calls.Add(call);
    public void Invoke()
    {
        foreach (UnityAction call in calls.ToArray()) call();
    }
}

public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => calls.Add(call);
    internal void Invoke(T0 arg0)
    {
        foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
    }
}
