// Stand-in for small enums of the Unity engine (not the engine): only the members the game uses.
namespace UnityEngine;

public enum FindObjectsSortMode { None = 0 }
public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
public enum CursorLockMode { None = 0, Locked = 1 }
public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1, SubsystemRegistration = 4 }
