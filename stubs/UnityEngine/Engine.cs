// Stand-in for the Unity engine's player loop (not the engine): the entry points the host and the tests use to load scenes, run frames and press input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class Engine
{
    public static event Action<string> Output;
    public static bool QuitRequested { get; set; }
    public static string PrefsPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

    internal static int hold; // > 0 while a scene or a clone is being built: Awake/OnEnable wait
    static bool initialized;

    internal static void Print(string line) => Output?.Invoke(line);

    // Destroys everything at once and starts over as a fresh run of the game.
    public static void Reset()
    {
        hold = 0;
        SceneManager.Reset();
        Object.pending.Clear();
        Coroutine.Clear();
        MonoBehaviour.Clear();
        Time.Reset();
        InputState.Reset();
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        AudioListener.pause = false;
        AudioListener.volume = 1f;
        Screen.Reset();
        PlayerPrefs.Unload();
        Resources.Clear();
        QuitRequested = false;
        initialized = true;
        RunInitializers();
    }

    static void EnsureStarted() { if (!initialized) Reset(); }

    public static void RegisterScene(string name, Action build) => SceneManager.scenes[name] = build;

    public static void LoadScene(string name)
    {
        EnsureStarted();
        SceneManager.Load(name);
    }

    public static void Step(int frames = 1)
    {
        EnsureStarted();
        for (int i = 0; i < frames; i++) Frame();
    }

    public static void Wait(float seconds) => Step((int)Math.Round(seconds * 60f));

    public static void DefineLayer(int index, string name) => LayerMask.SetName(index, name);

    static void Frame()
    {
        UnityEngine.UI.Graphic.PrintChanged(); // what changed between frames, before a scene swap
        InputState.BeginFrame();
        Time.BeginFrame();
        SceneManager.Update();
        MonoBehaviour.RunStarts();
        for (int steps = 0; Time.fixedExact + Time.fixedStep <= Time.timeExact + 1e-6; steps++)
        {
            // Unity limits this catch-up through Time.maximumDeltaTime instead; here at most eight
            // fixed steps run in one frame, and any time left over is dropped by moving the fixed
            // clock up to frame time.
            if (steps == 8) { Time.fixedExact = Time.timeExact; break; } // don't spiral after a huge timeScale
            Time.fixedExact += Time.fixedStep;
            Time.inFixedUpdate = true;
            try
            {
                MonoBehaviour.Run(m => m.FixedUpdate);
                Physics.Simulate();
            }
            finally { Time.inFixedUpdate = false; }
        }
        MonoBehaviour.Run(m => m.Update);
        Coroutine.RunAll();
        MonoBehaviour.Run(m => m.LateUpdate);
        Object.FlushDestroys();
        UnityEngine.UI.Graphic.PrintChanged();
        InputState.EndFrame();
    }

    // Input: each helper holds the control for its frames, then lets go.
    public static void Hold(Key[] keys, float seconds)
    {
        foreach (Key key in keys) InputState.SetKey(key, true);
        Step(Math.Max(1, (int)Math.Round(seconds * 60f)));
        foreach (Key key in keys) InputState.SetKey(key, false);
    }

    public static void MoveMouse(Vector2 delta)
    {
        InputState.AddMouseDelta(delta);
        Step();
    }

    public static void Click()
    {
        InputState.SetMouseButton(true);
        Step();
        InputState.SetMouseButton(false);
    }

    public static void Drag(Vector2 delta)
    {
        InputState.SetMouseButton(true);
        for (int i = 0; i < 30; i++)
        {
            InputState.AddMouseDelta(delta * (1f / 30f));
            Step();
        }
        InputState.SetMouseButton(false);
        Step();
    }

    public static void PressPad(string buttonName)
    {
        InputState.SetPadButton(buttonName, true);
        Step();
        InputState.SetPadButton(buttonName, false);
    }

    // [RuntimeInitializeOnLoadMethod] statics of the loaded assemblies that build on UnityEngine (and the ones they reference).
    static List<MethodInfo> initializers;
    static int scannedAssemblies;

    static void RunInitializers()
    {
        var loaded = AppDomain.CurrentDomain.GetAssemblies().ToList();
        if (initializers == null || loaded.Count != scannedAssemblies)
        {
            for (int i = 0; i < loaded.Count; i++)
            {
                if (!UsesEngine(loaded[i])) continue;
                foreach (var r in loaded[i].GetReferencedAssemblies())
                {
                    if (r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard" || r.Name == "mscorlib"
                        || loaded.Any(a => a.GetName().Name == r.Name)) continue;
                    try { loaded.Add(Assembly.Load(r)); } catch (Exception) { }
                }
            }
            scannedAssemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
            // Every method carrying RuntimeInitializeOnLoadMethod is gathered whatever load type
            // it names, and all of them run together on each Reset in the order found; Unity
            // instead runs each one once, at the stage its load type names.
            initializers = loaded.Where(UsesEngine).SelectMany(Types)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0)
                .ToList();
        }
        foreach (var m in initializers)
        {
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    static bool UsesEngine(Assembly a) => a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine");

    static IEnumerable<Type> Types(Assembly a)
    {
        try { return a.GetTypes(); }
        catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
    }
}
