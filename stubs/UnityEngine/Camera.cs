// Stand-in for the camera of the Unity engine (not the engine): holds its settings; viewport rays are real math; nothing renders.
namespace UnityEngine;

public sealed class Camera : Behaviour
{
    const float Aspect = 16f / 9f;
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = .3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public RenderTexture targetTexture { get; set; }

    // Copies the settings, the pose and the layer, as Unity does.
    public void CopyFrom(Camera other)
    {
        fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
        cullingMask = other.cullingMask; targetTexture = other.targetTexture;
        transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        gameObject.layer = other.gameObject.layer;
    }

    // The ray starts on the near plane and points from the camera through the viewport point.
    public Ray ViewportPointToRay(Vector3 pos)
    {
        float t = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
        var dir = transform.TransformDirection(new Vector3((pos.x * 2f - 1f) * t * Aspect, (pos.y * 2f - 1f) * t, 1f));
        return new Ray(transform.position + dir * nearClipPlane, dir.normalized);
    }
}
