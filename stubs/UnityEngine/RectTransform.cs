// Stand-in for RectTransform of the Unity engine (not the engine): plain anchor, pivot and size values, no layout pass.
namespace UnityEngine;

public sealed class RectTransform : Transform
{
    public Vector2 anchoredPosition { get; set; }
    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    // The edges relative to the anchors, as Unity derives them from position, size and pivot.
    public Vector2 offsetMin
    {
        get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
        set
        {
            Vector2 d = value - offsetMin;
            sizeDelta -= d;
            anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
        }
    }

    public Vector2 offsetMax
    {
        get => new(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
        set
        {
            Vector2 d = value - offsetMax;
            sizeDelta += d;
            anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
        }
    }

    public Rect rect => new(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

    internal void CopyRect(RectTransform f)
    {
        anchoredPosition = f.anchoredPosition; anchorMin = f.anchorMin; anchorMax = f.anchorMax;
        pivot = f.pivot; sizeDelta = f.sizeDelta;
    }
}
