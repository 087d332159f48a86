// Stand-in for the selectable UI controls of the Unity engine (not the engine): interactable state, navigation links, button clicks, slider values.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public struct ColorBlock
{
    public Color normalColor { get; set; }
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }
    public Color selectedColor { get; set; }
    public float fadeDuration { get; set; }
}

public struct Navigation
{
    [System.Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
    public Mode mode { get; set; }
    public Selectable selectOnUp { get; set; }
    public Selectable selectOnDown { get; set; }
    public Selectable selectOnLeft { get; set; }
    public Selectable selectOnRight { get; set; }
}

public class Selectable : UIBehaviour
{
    public bool interactable { get; set; } = true;
    public ColorBlock colors { get; set; }
    public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
    public Graphic targetGraphic { get; set; }

    // False also when an enabled parent CanvasGroup is not interactable.
    public bool IsInteractable()
    {
        if (!interactable) return false;
        for (Transform t = transform; t != null; t = t.parent)
            if (t.TryGetComponent(out CanvasGroup group) && group.enabled && !group.interactable) return false;
        return true;
    }
}

public class Button : Selectable
{
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; set; } = new();

    /// <summary>
    /// Only invokes onClick; Unity's button also plays its pressed colour transition on submit.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
    }
}

public class Slider : Selectable
{
    public class SliderEvent : UnityEvent<float> { }
    private float min, max = 1f, current;
    public SliderEvent onValueChanged { get; set; } = new();
    public float minValue { get => min; set { min = value; Set(current, true); } }
    public float maxValue { get => max; set { max = value; Set(current, true); } }
    public float value { get => current; set => Set(value, true); }
    public void SetValueWithoutNotify(float input) => Set(input, false);

    /// <summary>
    /// Clamps and notifies as Unity's slider does, but never rounds to whole numbers and moves no
    /// handle or fill.
    /// </summary>
    private void Set(float input, bool notify)
    {
        input = Mathf.Clamp(input, min, max);
        if (current == input) return;
        current = input;
        if (notify) onValueChanged.Invoke(input);
    }
}
