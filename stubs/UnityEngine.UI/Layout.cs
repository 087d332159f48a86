// Stand-in for the UI layout components of the Unity engine (not the engine): they hold their values; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public class LayoutElement : UIBehaviour
{
    public float preferredHeight { get; set; } = -1f;
}

public class ScrollRect : UIBehaviour
{
    public float verticalNormalizedPosition { get; set; }
    public void StopMovement() { }
}

public class AspectRatioFitter : UIBehaviour
{
    public enum AspectMode { FitInParent = 3 }
    public AspectMode aspectMode { get; set; }
    public float aspectRatio { get; set; } = 1f;
}

public class CanvasScaler : UIBehaviour
{
    public enum ScaleMode { ScaleWithScreenSize = 1 }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; }
}

public class GraphicRaycaster : BaseRaycaster { }
