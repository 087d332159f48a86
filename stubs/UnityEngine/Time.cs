// Stand-in for Time of the Unity engine (not the engine): frame clock advanced by the engine's frame loop, scaled and unscaled.
using System;

namespace UnityEngine;

public static class Time
{
    internal const float FrameSeconds = 1f / 60f;
    internal static double timeExact, unscaledExact, fixedExact;
    internal static float frameDelta, unscaledDelta, scale = 1f, fixedStep = 0.02f;
    internal static int frames;
    internal static bool inFixedUpdate;

    public static float deltaTime => inFixedUpdate ? fixedStep : frameDelta;
    public static float fixedDeltaTime { get => fixedStep; set => fixedStep = Math.Max(value, 0.0001f); }
    public static float fixedTime => (float)fixedExact;
    public static int frameCount => frames;
    public static float time => (float)(inFixedUpdate ? fixedExact : timeExact);
    public static float timeScale { get => scale; set => scale = Math.Max(value, 0f); }
    public static float unscaledDeltaTime => unscaledDelta;
    public static float unscaledTime => (float)unscaledExact;
    public static double unscaledTimeAsDouble => unscaledExact;

    internal static void Reset()
    {
        timeExact = unscaledExact = fixedExact = 0;
        frameDelta = unscaledDelta = 0f;
        scale = 1f;
        fixedStep = 0.02f;
        frames = 0;
        inFixedUpdate = false;
    }

    internal static void BeginFrame()
    {
        frames++;
        // Every frame lasts exactly 1/60 s here, whatever real time passed; Unity measures the
        // time between frames.
        unscaledDelta = FrameSeconds;
        frameDelta = FrameSeconds * scale;
        unscaledExact += unscaledDelta;
        timeExact += frameDelta;
    }
}
