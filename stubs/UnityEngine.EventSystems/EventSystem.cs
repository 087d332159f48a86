// Stand-in for the EventSystem of the Unity engine (not the engine): the current selection and the UI input module's keyboard part.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems;

public class EventSystem : UIBehaviour
{
    private static readonly List<EventSystem> systems = new();
    private GameObject selected;

    public static EventSystem current
    {
        get
        {
            systems.RemoveAll(s => s == null);
            return systems.Count > 0 ? systems[0] : null;
        }
        set
        {
            systems.Remove(value);
            if (value != null) systems.Insert(0, value);
        }
    }

    public GameObject currentSelectedGameObject => selected;
    // No select/deselect events are sent, so a selection never starts inside another.
    public bool alreadySelecting => false;

    public void SetSelectedGameObject(GameObject selected) => this.selected = selected;

    protected override void OnEnable()
    {
        if (!systems.Contains(this)) systems.Add(this);
    }

    protected override void OnDisable() => systems.Remove(this);

    // Keyboard navigation: W/S/A/D or arrows move the selection, Enter submits the selected Button.
    private void Update()
    {
        if (current != this || selected == null || !selected.activeInHierarchy) return;
        Keyboard k = Keyboard.current;
        int dx = (Down(k, Key.D, Key.RightArrow) ? 1 : 0) - (Down(k, Key.A, Key.LeftArrow) ? 1 : 0);
        int dy = (Down(k, Key.W, Key.UpArrow) ? 1 : 0) - (Down(k, Key.S, Key.DownArrow) ? 1 : 0);
        if (dx != 0 || dy != 0) Move(dy != 0 ? 0 : dx, dy);
        else if (k[Key.Enter].wasPressedThisFrame && selected.TryGetComponent(out Button button))
            button.OnSubmit(new BaseEventData(this));
    }

    private static bool Down(Keyboard k, Key a, Key b) => k[a].wasPressedThisFrame || k[b].wasPressedThisFrame;

    private void Move(int dx, int dy)
    {
        if (!selected.TryGetComponent(out Selectable from) || !from.isActiveAndEnabled) return;
        Navigation nav = from.navigation;
        Selectable to = nav.mode == Navigation.Mode.Explicit
            ? dy > 0 ? nav.selectOnUp : dy < 0 ? nav.selectOnDown : dx < 0 ? nav.selectOnLeft : nav.selectOnRight
            : Find(from, dx, dy);
        if (to != null) { if (to.isActiveAndEnabled) SetSelectedGameObject(to.gameObject); }
        else if (dy == 0 && from is Slider slider && slider.IsInteractable())
            slider.value += dx * (slider.maxValue - slider.minValue) * .1f;
    }

    // Automatic/Vertical/Horizontal: as Unity, the best-aligned nearest active interactable Selectable of the same
    // canvas in that direction, by rect centres; for up/down, ones at the same spot count by creation order (later = below).
    private static Selectable Find(Selectable from, int dx, int dy)
    {
        if ((from.navigation.mode & (dy != 0 ? Navigation.Mode.Vertical : Navigation.Mode.Horizontal)) == 0) return null;
        Canvas canvas = from.GetComponentInParent<Canvas>();
        Selectable[] all = Object.AllLive<Selectable>().ToArray();
        int at = System.Array.IndexOf(all, from);
        Vector2 dir = new(dx, dy), p = Center(from.transform);
        Selectable best = null;
        float bestScore = 0f;
        for (int i = 0; i < all.Length; i++)
        {
            Selectable s = all[i];
            if (s == from || !s.isActiveAndEnabled || !s.IsInteractable() || s.navigation.mode == Navigation.Mode.None
                || s.GetComponentInParent<Canvas>() != canvas) continue;
            Vector2 rel = Center(s.transform) - p;
            if (rel.sqrMagnitude < 1e-6f)
            {
                if (dy == 0) continue;
                rel = dir * ((i - at) * -dy);
            }
            float dot = dir.x * rel.x + dir.y * rel.y, score = dot / rel.sqrMagnitude;
            if (dot > 0f && score > bestScore) { best = s; bestScore = score; }
        }
        return best;
    }

    private static Vector2 Center(Transform t)
    {
        var (min, size) = Bounds(t);
        return min + size * .5f;
    }

    // A UI rect's lower-left corner and size in its root canvas (taken as 1920×1080), from anchors, pivot and offsets.
    private static (Vector2 min, Vector2 size) Bounds(Transform t)
    {
        if (t is not RectTransform r) return (t.position, Vector2.zero);
        if (r.parent is not RectTransform) return (Vector2.zero, new Vector2(1920f, 1080f));
        var (pmin, ps) = Bounds(r.parent);
        Vector2 a = r.anchorMin, b = r.anchorMax, p = r.pivot;
        var size = new Vector2((b.x - a.x) * ps.x + r.sizeDelta.x, (b.y - a.y) * ps.y + r.sizeDelta.y);
        var pivot = pmin + r.anchoredPosition + new Vector2((a.x + (b.x - a.x) * p.x) * ps.x, (a.y + (b.y - a.y) * p.y) * ps.y);
        return (pivot - new Vector2(p.x * size.x, p.y * size.y), size);
    }
}
