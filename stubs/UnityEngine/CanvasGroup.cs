// Stand-in for CanvasGroup of the Unity engine (not the engine): alpha and the interactable flag its Selectables obey.
namespace UnityEngine;

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
}
