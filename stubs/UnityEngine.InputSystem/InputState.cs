// Stand-in for the Input System's state updates of the Unity engine (not the engine): the host and tests press and release controls here.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

internal static class InputState
{
    private static Vector2 pendingDelta;

    public static void SetKey(Key key, bool down) => Keyboard.current[key].Set(down);
    public static void SetMouseButton(bool down) => Mouse.current.leftButton.Set(down);
    public static void AddMouseDelta(Vector2 delta) => pendingDelta += delta;

    public static void SetPadButton(string name, bool down)
    {
        Gamepad pad = Gamepad.current;
        (name switch
        {
            "buttonEast" => pad.buttonEast,
            "startButton" => pad.startButton,
            _ => throw new ArgumentException($"unknown gamepad button '{name}'"),
        }).Set(down);
    }

    // Start of a frame: controls take their current state (pressed if pressed since the last frame); the mouse delta is what moved since then.
    public static void BeginFrame()
    {
        foreach (ButtonControl button in ButtonControl.all) button.Latch();
        Mouse.current.delta.value = pendingDelta;
        pendingDelta = Vector2.zero;
    }

    public static void EndFrame() => Mouse.current.delta.value = Vector2.zero;

    public static void Reset()
    {
        foreach (ButtonControl button in ButtonControl.all) { button.Set(false); button.Latch(); button.Latch(); }
        pendingDelta = Mouse.current.delta.value = Mouse.current.scroll.value = Vector2.zero;
    }
}
