/*
 * On the player leaving the trigger, tells the story whether they exited on its local +z side.
 */
using UnityEngine;

namespace DontBuyMilk.Story
{

[DisallowMultipleComponent]
public sealed class ShopThreshold : MonoBehaviour
{
    [SerializeField] private BreadStory story;

    private void OnTriggerExit(Collider other)
    {
        if (other.TryGetComponent<PlayerController>(out var player))
            story.CrossShopThreshold(player, transform.InverseTransformPoint(player.transform.position).z > 0);
    }
}
}
