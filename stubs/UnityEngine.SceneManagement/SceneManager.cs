// Stand-in for scene management of the Unity engine (not the engine): scenes registered by name and built in code; an async load swaps them in a later frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement;

public struct Scene
{
    internal readonly int handle;
    internal Scene(int handle) => this.handle = handle;
    public bool isLoaded => handle != 0 && handle == SceneManager.loadedHandle;
}

public static class SceneManager
{
    internal static readonly Dictionary<string, Action> scenes = new();
    internal static int loadedHandle;
    static int lastHandle;
    static readonly Queue<(string name, AsyncOperation op, int frame)> queue = new();

    public static AsyncOperation LoadSceneAsync(string sceneName)
    {
        if (sceneName == null || !scenes.ContainsKey(sceneName))
        {
            Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings.");
            return null;
        }
        var op = new AsyncOperation();
        queue.Enqueue((sceneName, op, Time.frameCount));
        return op;
    }

    // Called early in each frame: one queued load requested in an earlier frame completes.
    internal static void Update()
    {
        if (queue.Count == 0 || queue.Peek().frame >= Time.frameCount) return;
        var (name, op, _) = queue.Dequeue();
        Load(name);
        op.isDone = true;
    }

    // Destroys the loaded scene's objects, then builds the next scene and wakes it once it is complete.
    internal static void Load(string name)
    {
        if (!scenes.TryGetValue(name, out var build)) throw new ArgumentException($"Scene '{name}' is not registered.");
        Unload();
        loadedHandle = ++lastHandle;
        Engine.Print("scene: " + name);
        Engine.hold++;
        try { build(); }
        finally { Engine.hold--; }
        GameObject.ActivatePending();
    }

    // Tears down every scene object (objects made during the teardown too).
    internal static void Unload()
    {
        loadedHandle = 0;
        for (int round = 0; GameObject.sceneObjects.Count > 0 && round < 10; round++)
            foreach (var g in GameObject.sceneObjects.ToArray())
                if (!g.destroyed && (round > 0 || g.tf.parentTf is null)) Object.DestroyNow(g);
        Object.pending.RemoveAll(o => o.destroyed);
    }

    internal static void Reset()
    {
        queue.Clear();
        Unload();
        loadedHandle = ++lastHandle; // an untitled scene for objects made before any load
    }
}
