// Stand-in for the Input System devices of the Unity engine (not the engine): one keyboard, mouse and gamepad that always exist.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem;

public enum Key
{
    None = 0, Space = 1, Enter = 2, Tab = 3,
    A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    LeftShift = 51, RightShift = 52, LeftCtrl = 55, RightCtrl = 56,
    Escape = 60, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace,
}

public class InputDevice : InputControl { }

public class Keyboard : InputDevice
{
    private readonly KeyControl[] keys = new KeyControl[(int)Key.Backspace + 1];
    public static Keyboard current { get; } = new();

    private Keyboard()
    {
        foreach (Key key in Enum.GetValues<Key>()) keys[(int)key] = new KeyControl();
    }

    /// <summary>
    /// Only the keys listed above get a control: an unlisted value below Backspace gives null and a
    /// value above it throws, while the Input System has a control for every key it lists.
    /// </summary>
    public KeyControl this[Key key] => keys[(int)key];
    public KeyControl aKey => this[Key.A];
    public KeyControl cKey => this[Key.C];
    public KeyControl dKey => this[Key.D];
    public KeyControl eKey => this[Key.E];
    public KeyControl sKey => this[Key.S];
    public KeyControl wKey => this[Key.W];
    public KeyControl digit1Key => this[Key.Digit1];
    public KeyControl digit2Key => this[Key.Digit2];
    public KeyControl digit3Key => this[Key.Digit3];
    public KeyControl digit4Key => this[Key.Digit4];
    public KeyControl escapeKey => this[Key.Escape];
    public KeyControl spaceKey => this[Key.Space];
    public KeyControl tabKey => this[Key.Tab];
    public KeyControl leftShiftKey => this[Key.LeftShift];
    public KeyControl leftCtrlKey => this[Key.LeftCtrl];
    public KeyControl leftArrowKey => this[Key.LeftArrow];
    public KeyControl rightArrowKey => this[Key.RightArrow];
}

public class Pointer : InputDevice
{
    public DeltaControl delta { get; protected set; } = new();
}

public class Mouse : Pointer
{
    public static Mouse current { get; } = new();
    public ButtonControl leftButton { get; protected set; } = new();
    public DeltaControl scroll { get; protected set; } = new();
}

public class Gamepad : InputDevice
{
    public static Gamepad current { get; } = new();
    public ButtonControl buttonEast { get; protected set; } = new();
    public ButtonControl startButton { get; protected set; } = new();
}
