// Stand-in for the gizmos of the Unity engine (not the engine): plain values, nothing is drawn.
namespace UnityEngine;

public static class Gizmos
{
    public static Color color { get; set; } = Color.white;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
    public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
}
