// Stand-in for Cursor of the Unity engine (not the engine): the lock state and visibility, held as plain values.
namespace UnityEngine;

public static class Cursor
{
    public static CursorLockMode lockState { get; set; }
    public static bool visible { get; set; } = true;
}
