/*
 * Switches between on and off by activating listed objects, enabling lights and turning a lever by
 * leverTurn from its starting pose. Apply changes only the visuals; SetOn also fires onTurnedOn or
 * onTurnedOff. Awake calls Apply so the starting state is set without firing either event.
 */
using UnityEngine;
using UnityEngine.Events;

[AddComponentMenu("Interaction/Toggle State")]
[DisallowMultipleComponent]
public sealed class InteractionToggle : MonoBehaviour
{
    [SerializeField] private bool startsOn;
    [SerializeField] private GameObject[] activeWhenOn = System.Array.Empty<GameObject>();
    [SerializeField] private Light[] lights = System.Array.Empty<Light>();
    [SerializeField] private Transform lever;
    [SerializeField] private Vector3 leverTurn = new Vector3(20f, 0f, 0f);
    [SerializeField] private UnityEvent onTurnedOn = new UnityEvent();
    [SerializeField] private UnityEvent onTurnedOff = new UnityEvent();

    private Quaternion offRotation;
    public bool IsOn { get; private set; }

    private void Awake()
    {
        if (lever != null)
            offRotation = lever.localRotation;
        Apply(startsOn);
    }

    public void Toggle() => SetOn(!IsOn);
    public void TurnOn() => SetOn(true);
    public void TurnOff() => SetOn(false);

    public void SetOn(bool state)
    {
        // Setting the current state again does nothing and fires no event.
        if (IsOn == state)
            return;
        Apply(state);
        (state ? onTurnedOn : onTurnedOff).Invoke();
    }

    private void Apply(bool state)
    {
        IsOn = state;
        foreach (GameObject item in activeWhenOn)
            if (item != null && item != gameObject && !transform.IsChildOf(item.transform))
                item.SetActive(state);
        foreach (Light item in lights)
            if (item != null)
                item.enabled = state;
        if (lever != null)
            lever.localRotation = offRotation * (state ? Quaternion.Euler(leverTurn) : Quaternion.identity);
    }
}
