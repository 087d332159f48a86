/*
 * Handles looking at, using, talking to and dragging things from the player's camera each frame.
 * Update first checks that interaction is possible at all. If not, it drops any grab and hides the
 * reticle. A held grab keeps being dragged while the left button stays down and the target stays
 * in range. Otherwise UpdateTarget raycasts from the screen center and acts on E or a click, in
 * the order Interactable, then dialogue, then grab, or else just updates the reticle. While it
 * holds a grab, the component may block the player's look input; ownsLookBlock records this so
 * Release undoes only its own block. The negative execution order runs Update before scripts at
 * the default order.
 */
using DontBuyMilk.Dialogue;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Keyboard-first interaction: E uses interactables or starts dialogue,
/// the left mouse button grabs and drags targets.
/// </summary>
[DefaultExecutionOrder(-100)]
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerController))]
public sealed class PlayerInteraction : MonoBehaviour
{
    [SerializeField, Min(0.1f)] float reach = 2.7f;
    [SerializeField] Camera view;
    [SerializeField] InteractionReticle reticle;

    [Tooltip("Solid geometry that can block the interaction ray, plus legacy door and dialogue targets.")]
    [SerializeField] LayerMask interactionMask = ~0;
    [Tooltip("Collider layers eligible for the Interactable component's E action.")]
    [SerializeField] LayerMask interactableLayers;

    PlayerController player;
    DragInteractionTarget grabbed;
    /// <summary>
    /// True only when this component turned look blocking on, so Release never clears a block set
    /// elsewhere.
    /// </summary>
    bool ownsLookBlock;

    void Reset()
    {
        // Editor Reset default: the layer named Interactable.
        interactableLayers = LayerMask.GetMask("Interactable");
    }

    void Awake()
    {
        player = GetComponent<PlayerController>();
        if (!view) view = GetComponentInChildren<Camera>(true);
        if (!reticle) reticle = GetComponentInChildren<InteractionReticle>(true);
    }

    void Update()
    {
        var mouse = Mouse.current;
        var keyboard = Keyboard.current;
        // Any of these ends interaction for the frame: no or disabled camera or player, no mouse,
        // an unfocused window, an unlocked cursor, paused time, or Escape this frame. Keyboard may
        // be null, and only the Escape test needs it.
        if (!view || !view.isActiveAndEnabled || !player.isActiveAndEnabled ||
            mouse is null || !Application.isFocused ||
            Cursor.lockState != CursorLockMode.Locked || Time.timeScale <= 0f ||
            (keyboard is not null && keyboard.escapeKey.wasPressedThisFrame))
        {
            Release();
            SetReticle(InteractionReticle.State.Hidden);
            return;
        }

        if (grabbed != null)
        {
            Collider col = grabbed.InteractionCollider;
            // Grab range is compared squared against the collider's closest point; e.g. reach 2.7
            // gives 3.3, so 10.89.
            float keep = reach + 0.6f;
            if (grabbed.CanInteract && mouse.leftButton.isPressed &&
                (col.ClosestPoint(view.transform.position) - view.transform.position).sqrMagnitude <= keep * keep)
            {
                // Returning here skips re-targeting while a drag continues.
                grabbed.Drag(mouse.delta.ReadValue(), view.transform.forward, view.transform.right);
                SetReticle(InteractionReticle.State.Grabbed, dragAction: "Тянуть");
                return;
            }
        }

        // Reached with no grab or a grab that failed a hold check, so it ends before a new target
        // is picked.
        Release();
        UpdateTarget(keyboard?.eKey.wasPressedThisFrame ?? false,
            mouse.leftButton.wasPressedThisFrame);
    }

    void UpdateTarget(bool usePressed, bool grabPressed)
    {
        DragInteractionTarget drag = null;
        DialogueConversation speaker = null;
        Interactable interactable = null;
        bool usable = false;
        Vector3 point = default;

        Ray ray = view.ViewportPointToRay(new Vector3(0.5f, 0.5f));
        // The ray hits both layer sets, so geometry in interactionMask can block an interactable
        // behind it.
        int mask = interactionMask.value | interactableLayers.value;
        if (Physics.Raycast(ray, out RaycastHit hit, reach, mask, QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            int layerBit = 1 << hit.collider.gameObject.layer;
            interactable = hit.collider.GetComponentInParent<Interactable>();
            // E use needs the hit layer in interactableLayers plus an interactable Interactable on
            // the collider or a parent.
            usable = (interactableLayers.value & layerBit) != 0 &&
                interactable != null && interactable.CanInteract;
            // Drag and dialogue targets count only on interactionMask layers; dialogue is looked
            // up only when no Interactable was found.
            if ((interactionMask.value & layerBit) != 0)
            {
                drag = hit.collider.GetComponentInParent<DragInteractionTarget>();
                if (drag != null && !drag.CanInteract) drag = null;
                if (interactable == null)
                {
                    speaker = hit.collider.GetComponentInParent<DialogueConversation>();
                }
            }
        }

        if (usable && usePressed)
        {
            SetReticle(InteractionReticle.State.Target);
            interactable.TryInteract();
            return;
        }

        bool dialogueUsable = speaker != null && speaker.CanPlay;
        if (dialogueUsable && usePressed && speaker.TryPlay())
        {
            SetReticle(InteractionReticle.State.Hidden);
            return;
        }
        // A target that begins a grab but does not keep it is never stored, so it gets no drag or
        // EndGrab later.
        if (drag != null && grabPressed && drag.BeginGrab(point) && drag.KeepsGrab)
        {
            grabbed = drag;
            ownsLookBlock = !player.IsLookInputBlocked;
            if (ownsLookBlock) player.SetLookInputBlocked(true);
            SetReticle(InteractionReticle.State.Grabbed, dragAction: "Тянуть");
            return;
        }

        bool hasPrompt = usable || dialogueUsable;
        // One label for held drags and another for one-off takes; null when nothing can be
        // dragged.
        string dragAction = drag != null ? drag.KeepsGrab ? "Тянуть" : "Взять" : null;
        // Target state when there is a prompt or a drag target, else Idle; the prompt text is the
        // Interactable's own, else a fixed dialogue label.
        SetReticle(hasPrompt || drag != null
                ? InteractionReticle.State.Target
                : InteractionReticle.State.Idle,
            hasPrompt, dragAction, usable ? interactable.Prompt : dialogueUsable ? "Поговорить" : null);
    }

    void Release()
    {
        if (grabbed != null) grabbed.EndGrab();
        grabbed = null;
        if (ownsLookBlock && player != null) player.SetLookInputBlocked(false);
        ownsLookBlock = false;
    }

    void SetReticle(InteractionReticle.State state, bool showInteraction = false,
        string dragAction = null, string interactionAction = null)
    {
        if (reticle != null) reticle.SetState(state, showInteraction, dragAction, interactionAction);
    }

    void OnApplicationFocus(bool focused)
    {
        // Losing focus takes the same release-and-hide path as disabling.
        if (!focused) OnDisable();
    }

    void OnDisable()
    {
        SuspendForDialogue();
    }

    /// <summary>
    /// Public way to end any grab and hide the reticle, the same as disabling.
    /// </summary>
    public void SuspendForDialogue()
    {
        Release();
        SetReticle(InteractionReticle.State.Hidden);
    }
}
