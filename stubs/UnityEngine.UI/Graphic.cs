// Stand-in for the UI graphics of the Unity engine (not the engine): they hold colour, material and mesh data; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public abstract class Graphic : UIBehaviour
{
    internal readonly VertexHelper mesh = new();
    public Color color { get; set; } = Color.white;
    public Material material { get; set; }
    public bool raycastTarget { get; set; } = true;
    public Canvas canvas => GetComponentInParent<Canvas>();
    public RectTransform rectTransform => transform as RectTransform;

    // Rebuilds the mesh at once (Unity does it at the next canvas update).
    public void SetVerticesDirty()
    {
        if (isActiveAndEnabled && rectTransform != null) OnPopulateMesh(mesh);
    }

    protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    protected override void OnDestroy() { }

    // A text prints when it appears and when it changes while it shows, once a frame with its final value.
    static readonly List<Graphic> changed = new();
    private bool shown;
    private string printed = "";
    internal virtual string shownText => null;
    protected override void OnEnable() { shown = true; Announce(); }
    protected override void OnDisable() { shown = false; printed = ""; }
    internal void Announce() { if (shown && !changed.Contains(this)) changed.Add(this); }

    internal static void PrintChanged()
    {
        foreach (Graphic g in changed)
            if (g != null && g.shown && g.shownText != g.printed)
            {
                g.printed = g.shownText ?? "";
                if (g.printed.Length > 0) Engine.Print($"{g.gameObject.name}: {g.printed}");
            }
        changed.Clear();
    }
}

public abstract class MaskableGraphic : Graphic
{
    protected override void OnDisable() => base.OnDisable();
}

public class Image : MaskableGraphic { }

public class RawImage : MaskableGraphic
{
    public Texture texture { get; set; }
}

public class Text : MaskableGraphic
{
    private string value = "";
    public string text
    {
        get => value;
        set
        {
            if (this.value == value) return;
            this.value = value;
            Announce();
        }
    }
    internal override string shownText => value;
}

public class VertexHelper
{
    internal readonly List<Vector3> positions = new();
    internal readonly List<Color32> colors = new();
    internal readonly List<int> triangles = new();
    public int currentVertCount => positions.Count;

    public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
    {
        positions.Add(position);
        colors.Add(color);
    }

    public void AddTriangle(int idx0, int idx1, int idx2) => triangles.AddRange(new[] { idx0, idx1, idx2 });

    public void Clear()
    {
        positions.Clear();
        colors.Clear();
        triangles.Clear();
    }
}
