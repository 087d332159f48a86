// Stand-in for the lights of the Unity engine (not the engine): a light holds its values and lights nothing.
namespace UnityEngine;

public enum LightType { Spot = 0, Point = 2 }

public sealed class Light : Behaviour
{
    public Color color { get; set; } = Color.white;
    public LightType type { get; set; } = LightType.Point;
}
