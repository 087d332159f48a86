/*
 * Sets the objective text, and toggles the object only when its active state differs from the
 * request.
 */
using TMPro;
using UnityEngine;

namespace DontBuyMilk.Story
{

[DisallowMultipleComponent]
public sealed class StoryObjectiveHud : MonoBehaviour
{
    [SerializeField] private TMP_Text label;
    internal void Apply(string text, bool visible)
    {
        label.text = text;
        if (gameObject.activeSelf != visible) gameObject.SetActive(visible);
    }
}

}
