/*
 * Draws an interaction crosshair as a UI graphic whose mesh is built in code for each State, and
 * keeps a panel of key hints in the bottom-right corner of the canvas. SetState is the single
 * entry point: a state change marks the vertices dirty so OnPopulateMesh redraws, and its other
 * arguments show, hide, relabel and place the two hint rows. The hint objects are created on first
 * need under the canvas rather than under this object. For that reason OnDisable hides them and
 * OnDestroy destroys them by hand.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class InteractionReticle : MaskableGraphic
{
    public enum State { Hidden, Idle, Target, Grabbed }

    [SerializeField] private TMP_FontAsset hintFont;
    /// <summary>
    /// The serialized prompt text is only switched off in Awake; the hint rows replace it.
    /// </summary>
    [SerializeField, HideInInspector] private TMP_Text prompt;

    private static readonly Color32 Paper = new Color32(244, 229, 201, 255);
    private static readonly Color32 Ink = new Color32(30, 21, 29, 255);

    private State state = State.Idle;

    private const float KeyWidth = 52f;
    private const float RowHeight = 36f;
    /// <summary>
    /// A keycap width plus this gap gives the 64-pixel offset where each action label starts.
    /// </summary>
    private const float KeyGap = 12f;
    private const float RowGap = 8f;

    private RectTransform hints;
    private RectTransform interactRow;
    private RectTransform dragRow;
    private TMP_Text interactLabel;
    private TMP_Text dragLabel;

    protected override void Awake()
    {
        base.Awake();
        if (prompt != null)
            prompt.enabled = false;
    }

    public void SetState(State value, bool showInteraction = false,
        string dragAction = null, string interactionAction = null)
    {
        if (state != value)
        {
            state = value;
            SetVerticesDirty();
        }

        bool hasDrag = !string.IsNullOrEmpty(dragAction);
        // Hints appear only while this component is active and there is an interaction or a drag
        // to show.
        bool visible = isActiveAndEnabled && (showInteraction || hasDrag);
        if (visible && hints == null)
            CreateHints();
        // Still null here when CreateHints found no canvas, so nothing more can be done.
        if (hints == null)
            return;
        if (hints.gameObject.activeSelf != visible)
            hints.gameObject.SetActive(visible);
        if (!visible)
            return;

        if (interactRow.gameObject.activeSelf != showInteraction)
            interactRow.gameObject.SetActive(showInteraction);
        if (dragRow.gameObject.activeSelf != hasDrag)
            dragRow.gameObject.SetActive(hasDrag);
        if (showInteraction)
        {
            string text = string.IsNullOrEmpty(interactionAction) ? "Взаимодействие" : interactionAction;
            // The label is rewritten and the row resized only when the text changes, so calling
            // this every frame does not remeasure text.
            if (interactLabel.text != text)
            {
                interactLabel.text = text;
                FitRow(interactRow, interactLabel);
            }
        }

        if (hasDrag && dragLabel.text != dragAction)
        {
            dragLabel.text = dragAction;
            FitRow(dragRow, dragLabel);
        }

        // When both rows show, the interact row sits one row plus the gap (36 + 8 = 44) above the
        // drag row.
        interactRow.anchoredPosition = new Vector2(0f, hasDrag ? RowHeight + RowGap : 0f);
        // Both rows are pivoted at their right edge. Shifting the drag row by the width difference
        // lines up their left edges and keycaps: a 150-wide drag row under a 200-wide interact row
        // moves by -50 and spans -200 to -50.
        dragRow.anchoredPosition = new Vector2(
            showInteraction ? dragRow.sizeDelta.x - interactRow.sizeDelta.x : 0f, 0f);
    }

    private void CreateHints()
    {
        if (canvas == null)
            return;
        hints = CreateRect("Interaction hints", canvas.transform);
        // Anchor and pivot at the canvas's bottom-right corner, inset 40 left and 34 up; rows are
        // placed from that zero-size point.
        hints.anchorMin = hints.anchorMax = hints.pivot = new Vector2(1f, 0f);
        hints.anchoredPosition = new Vector2(-40f, 34f);
        hints.sizeDelta = Vector2.zero;
        interactRow = CreateRow("E", "Взаимодействие", out interactLabel);
        dragRow = CreateRow("ЛКМ", "Тянуть", out dragLabel);
    }

    private RectTransform CreateRow(string key, string action, out TMP_Text label)
    {
        RectTransform row = CreateRect(key + " hint", hints);
        row.anchorMin = row.anchorMax = row.pivot = new Vector2(1f, 0f);
        RectTransform cap = CreateRect("Keycap", row);
        // The keycap is fixed to the row's bottom-left, so the key sits at the row's left end and
        // the label fills the space to its right.
        cap.anchorMin = cap.anchorMax = Vector2.zero;
        cap.pivot = Vector2.zero;
        cap.anchoredPosition = Vector2.zero;
        cap.sizeDelta = new Vector2(KeyWidth, RowHeight);
        Image icon = cap.gameObject.AddComponent<Image>();
        icon.color = Paper;
        icon.raycastTarget = false;
        CreateText("Key", cap, key, Ink, 23f, TextAlignmentOptions.Center);
        label = CreateText("Action", row, action, Paper, 26f, TextAlignmentOptions.Left);
        label.rectTransform.offsetMin = new Vector2(64f, 0f);
        label.outlineColor = Ink;
        label.outlineWidth = 0.16f;
        FitRow(row, label);
        return row;
    }

    private TMP_Text CreateText(string name, Transform parent, string value,
        Color32 color, float size, TextAlignmentOptions alignment)
    {
        RectTransform rect = CreateRect(name, parent);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        TextMeshProUGUI text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.font = hintFont != null ? hintFont : TMP_Settings.defaultFontAsset;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        // No wrapping keeps each label on one line, so its preferred width is the full text width
        // that FitRow needs.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;
        text.text = value;
        return text;
    }

    private static RectTransform CreateRect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the new object's local layout values instead of converting a world
        // position.
        rect.SetParent(parent, false);
        return rect;
    }

    private static void FitRow(RectTransform row, TMP_Text label)
    {
        // Row width is 64 for the keycap and gap plus the label width rounded up, so text 120.3
        // wide gives a 185-wide row.
        row.sizeDelta = new Vector2(
            64f + Mathf.Ceil(label.GetPreferredValues(label.text).x), RowHeight);
    }

    protected override void OnDisable()
    {
        if (hints != null)
            hints.gameObject.SetActive(false);
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        if (hints != null)
            Destroy(hints.gameObject);
        base.OnDestroy();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        // Clearing first leaves Hidden with an empty mesh, so nothing is drawn.
        mesh.Clear();
        if (state == State.Hidden)
            return;

        Rect rect = rectTransform.rect;
        Vector2 center = rect.center;
        var outline = new Color32(19, 27, 28, 215);
        var foreground = state switch
        {
            State.Target => new Color32(154, 249, 205, 255),
            State.Grabbed => new Color32(255, 211, 127, 255),
            _ => new Color32(250, 247, 240, 230),
        };

        void Stroke(Vector2 local, Vector2 size)
        {
            // The outline quad is 1.65 larger and added first, so the foreground drawn over it
            // leaves a thin border.
            Quad(local, size + Vector2.one * 1.65f, outline);
            Quad(local, size, foreground);
        }

        void Diamond(float radius, Color32 tint)
        {
            int index = mesh.currentVertCount;
            // Four points at the ends of the two axes, wound in the same order as Quad, so Indices
            // can fill both shapes.
            Vertex(new Vector2(-radius, 0f), tint);
            Vertex(new Vector2(0f, radius), tint);
            Vertex(new Vector2(radius, 0f), tint);
            Vertex(new Vector2(0f, -radius), tint);
            Indices(index);
        }

        void Quad(Vector2 point, Vector2 size, Color32 tint)
        {
            int index = mesh.currentVertCount;
            Vector2 half = size * .5f;
            Vertex(point - half, tint);
            Vertex(point + new Vector2(-half.x, half.y), tint);
            Vertex(point + half, tint);
            Vertex(point + new Vector2(half.x, -half.y), tint);
            Indices(index);
        }

        void Vertex(Vector2 point, Color32 tint) =>
            mesh.AddVert(center + point, tint, Vector2.zero);

        void Indices(int index)
        {
            // Two triangles that share the first vertex fill the four-vertex shape.
            mesh.AddTriangle(index, index + 1, index + 2);
            mesh.AddTriangle(index, index + 2, index + 3);
        }

        if (state == State.Idle)
        {
            Diamond(3.8f, outline);
            Diamond(2.45f, foreground);
            return;
        }

        // Target and Grabbed draw four corner brackets, which close in tighter while grabbed.
        float offset = state == State.Grabbed ? 5.3f : 7.1f;
        float arm = state == State.Grabbed ? 4.2f : 5.1f;
        for (int sy = -1; sy <= 1; sy += 2)
        for (int sx = -1; sx <= 1; sx += 2)
        {
            // Each corner gets an L of two bars that meet at (offset, offset). For Target, 7.1 and
            // 5.1 give a horizontal bar centered at x = ±4.55 that spans about 2.0 to 7.1, and a
            // matching vertical bar at x = ±7.1.
            Stroke(new Vector2(sx * (offset - arm * .5f), sy * offset), new Vector2(arm, 1.6f));
            Stroke(new Vector2(sx * offset, sy * (offset - arm * .5f)), new Vector2(1.6f, arm));
        }

        Diamond(2.65f, outline);
        Diamond(1.55f, foreground);
    }
}
