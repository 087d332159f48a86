using UnityEngine;

/// <summary>
/// Part that the player grabs with the left mouse button and moves by dragging, driven by
/// PlayerInteraction.
/// </summary>
public abstract class DragInteractionTarget : MonoBehaviour
{
    public enum MovementSound { DrawerPull, DrawerPush, DrawerClose }

    [Header("Movement sounds (empty for silence)")]
    [SerializeField] private AudioClip drawerPullSound;
    [SerializeField] private AudioClip drawerPushSound;
    [SerializeField] private AudioClip drawerCloseSound;

    private AudioSource movementSource;

    public abstract Collider InteractionCollider { get; }

    /// <summary>
    /// False means the mouse button does not keep the part: BeginGrab alone does the whole action.
    /// </summary>
    public virtual bool KeepsGrab => true;

    /// <summary>
    /// A disabled part is locked, and an inactive one cannot be reached.
    /// </summary>
    public bool CanInteract => isActiveAndEnabled;

    public abstract bool BeginGrab(Vector3 point);
    public abstract void Drag(Vector2 delta, Vector3 cameraForward, Vector3 cameraRight);
    public abstract void EndGrab();

    protected void PlayMovementSound(MovementSound sound)
    {
        AudioClip clip = sound switch
        {
            MovementSound.DrawerPull => drawerPullSound,
            MovementSound.DrawerPush => drawerPushSound,
            _ => drawerCloseSound
        };
        if (clip == null)
            return;
        // One spatial source on the part is made on first use and reused for every sound.
        if (movementSource == null)
            movementSource = AudioOcclusion.CreateSource(transform, "Movement audio", 1f);
        movementSource.PlayOneShot(clip);
    }
}
