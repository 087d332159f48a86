// Stand-in for URP of the Unity engine (not the engine): only the single-camera request type the game builds.
namespace UnityEngine.Rendering.Universal;

public sealed class UniversalRenderPipeline : RenderPipeline
{
    public class SingleCameraRequest { public RenderTexture destination; }
}
