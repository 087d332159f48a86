using UnityEngine;

/// <summary>
/// Gives this object's colliders, and those of its children, the footstep profile PlayerFootsteps
/// plays on them.
/// </summary>
[DisallowMultipleComponent]
public sealed class FootstepSurface : MonoBehaviour
{
    public FootstepProfile profile;
}
