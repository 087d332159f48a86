// Stand-in for the Input System controls of the Unity engine (not the engine): values latched once per frame by InputState.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl { }

    public abstract class InputControl<TValue> : InputControl
    {
        internal TValue value;
        public TValue ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        internal static readonly List<ButtonControl> all = new();
        private bool down, edge, pressed;
        public ButtonControl() => all.Add(this);
        public bool isPressed => value >= .5f;
        public bool wasPressedThisFrame => pressed;

        // A press counts even when the control was let go and pressed again between two frames.
        internal void Set(bool down)
        {
            edge |= down && !this.down;
            this.down = down;
        }

        internal void Latch()
        {
            pressed = edge;
            edge = false;
            value = down ? 1f : 0f;
        }
    }

    public class KeyControl : ButtonControl { }
    public class Vector2Control : InputControl<Vector2> { }
    public class DeltaControl : Vector2Control { }
}
