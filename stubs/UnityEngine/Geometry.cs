// Stand-in for the geometry types of the Unity engine (not the engine): Rect, Bounds, Ray and Pose.
namespace UnityEngine;

public struct Rect
{
    public float x { get; set; }
    public float y { get; set; }
    public float width { get; set; }
    public float height { get; set; }
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public Vector2 center { get => new(x + width / 2f, y + height / 2f); set { x = value.x - width / 2f; y = value.y - height / 2f; } }
}

// Axis-aligned box.
public struct Bounds
{
    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
}

public struct Ray
{
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    public Vector3 origin { get; set; }
    public Vector3 direction { get; set => field = value.normalized; }
}

public struct Pose
{
    public Vector3 position;
    public Quaternion rotation;
    public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
}
