/*
 * Lets another script trigger a UnityEvent through TryInteract, which refuses while the component
 * is inactive, switched off, or already used when useOnce is set. ResetUse makes a one-time object
 * usable again.
 */
using UnityEngine;
using UnityEngine.Events;

[AddComponentMenu("Interaction/Interactable")]
[DisallowMultipleComponent]
public sealed class Interactable : MonoBehaviour
{
    [SerializeField] private bool interactionEnabled = true;
    [Tooltip("Accept only one interaction until ResetUse is called.")]
    [SerializeField] private bool useOnce;
    [SerializeField] private string prompt;
    [SerializeField] private UnityEvent onInteract = new UnityEvent();

    private bool hasBeenUsed;

    public bool CanInteract => isActiveAndEnabled && interactionEnabled && (!useOnce || !hasBeenUsed);
    public string Prompt => prompt;

    public bool TryInteract()
    {
        if (!CanInteract)
            return false;

        // The flag is set before the event runs, so a listener that calls TryInteract again on a
        // one-time object is refused.
        hasBeenUsed = true;
        onInteract.Invoke();
        return true;
    }

    public void SetInteractionEnabled(bool value) => interactionEnabled = value;
    public void ResetUse() => hasBeenUsed = false;
}
