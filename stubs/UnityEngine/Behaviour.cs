// Stand-in for Behaviour of the Unity engine (not the engine): the enabled switch and the lifecycle state the engine keeps per behaviour.
namespace UnityEngine;

public class Behaviour : Component
{
    internal bool enabledFlag = true, awoken, running;
    internal int order; // DefaultExecutionOrder

    public bool enabled
    {
        get => enabledFlag;
        set
        {
            if (enabledFlag == value) return;
            enabledFlag = value;
            if (!awoken || destroyed || !go.activeInHierarchy) return;
            if (value) Enable(); else Disable();
        }
    }

    public bool isActiveAndEnabled => running;

    internal void Awaken()
    {
        if (awoken || destroyed) return;
        awoken = true;
        if (this is MonoBehaviour m) m.Call(m.msgs.Awake);
    }

    internal void Enable()
    {
        if (running || destroyed || !enabledFlag) return;
        running = true;
        if (this is MonoBehaviour m) m.Call(m.msgs.OnEnable);
    }

    internal void Disable()
    {
        if (!running) return;
        running = false;
        if (this is MonoBehaviour m) m.Call(m.msgs.OnDisable);
    }

    // The object went inactive: coroutines end and the behaviour is disabled.
    internal void Deactivate()
    {
        if (this is MonoBehaviour m) Coroutine.StopAll(m);
        Disable();
    }

    internal void Teardown()
    {
        Deactivate();
        if (this is MonoBehaviour m)
        {
            if (awoken) m.Call(m.msgs.OnDestroy);
            MonoBehaviour.Unregister(m);
        }
    }
}
