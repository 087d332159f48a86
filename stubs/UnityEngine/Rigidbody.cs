// Stand-in for the Rigidbody of the Unity engine (not the engine): holds its settings; MovePosition places the transform at once.
namespace UnityEngine;

public enum RigidbodyInterpolation { None, Interpolate }

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public RigidbodyInterpolation interpolation { get; set; }

    public void MovePosition(Vector3 position)
    {
        transform.position = position;
        Collider.Moved(transform);
    }
}
