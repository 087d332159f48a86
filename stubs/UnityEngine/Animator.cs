// Stand-in for the animation system of the Unity engine (not the engine): an animator holds its parameters and the states it is given; nothing moves.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum HumanBodyBones { Head = 10 }

public enum AnimatorControllerParameterType { Trigger = 9 }

public class AnimatorControllerParameter
{
    public string name { get; set; }
    public int nameHash => Animator.StringToHash(name);
    public AnimatorControllerParameterType type { get; set; }
}

public class RuntimeAnimatorController : Object { }

public class Animator : Behaviour
{
    readonly Dictionary<int, float> floats = new();
    internal readonly HashSet<(int layer, int state)> states = new();
    internal readonly List<int> triggers = new();
    internal int currentState;
    public bool applyRootMotion { get; set; }
    public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    public AnimatorControllerParameter[] parameters { get; internal set; } = Array.Empty<AnimatorControllerParameter>();
    public bool isHuman { get; internal set; }
    public int layerCount { get; internal set; } = 1;

    // FNV-1a: a stable hash per name.
    public static int StringToHash(string name)
    {
        uint h = 2166136261;
        foreach (char c in name ?? "") h = (h ^ c) * 16777619;
        return (int)h;
    }

    internal void AddState(string name, int layer = 0) => states.Add((layer, StringToHash(name)));
    public bool HasState(int layerIndex, int stateID) => states.Contains((layerIndex, stateID));
    public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => currentState = stateHashName;

    public float GetFloat(int id) => floats.TryGetValue(id, out float v) ? v : 0f;
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public void SetFloat(int id, float value) => floats[id] = value;
    // Damped: moves toward the value by deltaTime / (dampTime + deltaTime).
    public void SetFloat(int id, float value, float dampTime, float deltaTime)
    {
        float current = GetFloat(id);
        SetFloat(id, dampTime + deltaTime > 0f ? current + (value - current) * deltaTime / (dampTime + deltaTime) : value);
    }
    public void SetTrigger(int id) => triggers.Add(id);
    public void SetTrigger(string name) => SetTrigger(StringToHash(name));

    // The descendant named like the bone ("Head"), an exact name first.
    public Transform GetBoneTransform(HumanBodyBones humanBoneId)
    {
        if (!isHuman) return null;
        string bone = humanBoneId.ToString();
        var all = GetComponentsInChildren<Transform>(true);
        return Array.Find(all, t => t.name == bone) ?? Array.Find(all, t => t.name.Contains(bone));
    }
}
