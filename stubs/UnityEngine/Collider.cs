// Stand-in for the colliders of the Unity engine (not the engine): world shapes that the plain physics queries test.
namespace UnityEngine;

public class Collider : Component
{
    public bool enabled { get; set { field = value; Reshape(); } } = true;
    public bool isTrigger { get; set; }

    public Vector3 ClosestPoint(Vector3 position) => World().Closest(position);

    Shape shape;
    int shapeStamp = -1;

    internal Shape World()
    {
        if (shapeStamp != Physics.Stamp) { shape = WorldAt(transform.position, transform.rotation); shapeStamp = Physics.Stamp; }
        return shape;
    }

    internal void Reshape() => shapeStamp = -1;

    // After a transform moves through physics: its colliders and its children's take the new pose.
    internal static void Moved(Transform t)
    {
        foreach (var c in t.GetComponentsInChildren<Collider>(true)) c.Reshape();
    }

    // The shape with the transform placed at position/rotation; a plain Collider counts as a unit box.
    internal virtual Shape WorldAt(Vector3 position, Quaternion rotation) => Shape.Box(position, rotation, transform.lossyScale * .5f);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set { field = value; Reshape(); } }
    public Vector3 size { get; set { field = value; Reshape(); } } = Vector3.one;

    internal override Shape WorldAt(Vector3 position, Quaternion rotation)
    {
        var scale = transform.lossyScale;
        return Shape.Box(position + rotation * Vector3.Scale(center, scale), rotation, Vector3.Scale(size * .5f, scale));
    }
}
