// Stand-in for ScriptableObject of the Unity engine (not the engine): data objects made with CreateInstance, serialized fields filled as Unity does.
using System;

namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    internal static ScriptableObject CreateInstance(Type type)
    {
        var s = (ScriptableObject)Activator.CreateInstance(type, true);
        Serializer.Fill(s);
        return s;
    }
}
