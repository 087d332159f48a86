/*
 * Hides itself at start if the story already holds this keepsake; on pick-up, asks the story to
 * inspect it only when no drawer is set or the drawer is open.
 */
using UnityEngine;

namespace DontBuyMilk.Story
{
[RequireComponent(typeof(Interactable))]
public sealed class MilkKeepsake : MonoBehaviour
{
    [SerializeField] private BreadStory story;
    [Range(0, 6)] [SerializeField] private int index;
    [SerializeField] private InteractionSlide drawer;

    private void Start() { if (story.HasKeepsake(index)) gameObject.SetActive(false); }
    public void PickUp()
    {
        if (drawer == null || drawer.IsOpen)
            story.InspectKeepsake(index, gameObject);
    }
}

}
