// Stand-in for the LayerMask of the Unity engine (not the engine): a bit mask over 32 named layers.
using System;

namespace UnityEngine;

public struct LayerMask
{
    static readonly string[] names = ["Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", .. new string[26]];

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int intVal) => new() { value = intVal };

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var name in layerNames)
            if (NameToLayer(name) is var layer and >= 0) mask |= 1 << layer;
        return mask;
    }

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(names, layerName);

    internal static void SetName(int layer, string name) => names[layer] = name;
}
