// Stand-in for Canvas of the Unity engine (not the engine): holds its settings; nothing is drawn.
namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay = 0 }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    public static void ForceUpdateCanvases() { }
}
