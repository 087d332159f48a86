using UnityEngine;

/// <summary>
/// Keeps the parts of Daniel's avatar that would fill the eye, such as the head, out of the
/// player's own camera. Any other camera sees the whole avatar.
/// </summary>
[DisallowMultipleComponent]
public sealed class DanielFirstPersonVisuals : MonoBehaviour
{
    [Tooltip("Renderers the owner's camera does not see, such as the head and hair.")]
    [SerializeField] private Renderer[] hiddenFromOwner = System.Array.Empty<Renderer>();

    private Camera ownerCamera;
    private Camera alternateOwner;
    private bool revealToOwner;

    /// <summary>
    /// Shows the whole avatar to the owner's camera as well, for a scripted view.
    /// </summary>
    public bool RevealToOwner { set { revealToOwner = value; Apply(); } }

    /// <summary>
    /// A second camera that sees the avatar as the owner's camera does. Null clears it.
    /// </summary>
    public void SetAlternateOwner(Camera camera)
    {
        alternateOwner = camera;
        Apply();
    }

    private void Start() => ownerCamera = GetComponentInParent<PlayerController>().GameplayCamera;

    // Other code switches the cameras on and off, so the cut is checked every frame.
    private void LateUpdate() => Apply();

    private void Apply()
    {
        // One camera renders at a time. The avatar is cut while the owner's camera, or the camera
        // standing in for it, is the one in use.
        bool hidden = !revealToOwner &&
            (alternateOwner != null && alternateOwner.isActiveAndEnabled ||
             ownerCamera != null && ownerCamera.isActiveAndEnabled);
        foreach (Renderer part in hiddenFromOwner)
            if (part != null && part.forceRenderingOff != hidden)
                part.forceRenderingOff = hidden;
    }
}
