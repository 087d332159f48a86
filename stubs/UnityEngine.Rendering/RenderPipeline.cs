// Stand-in for the render pipeline API of the Unity engine (not the engine): render requests are unsupported, nothing is drawn.
namespace UnityEngine.Rendering;

public abstract class RenderPipeline
{
    public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;
    public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
}

public enum ShadowCastingMode { Off = 0 }
