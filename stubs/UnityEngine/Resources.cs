// Stand-in for Resources of the Unity engine (not the engine): a blank placeholder of the asked type when Resources/<path>.* exists beside the built game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public static class Resources
{
    static readonly Dictionary<(Type, string), Object> loaded = new();

    public static T Load<T>(string path) where T : Object
    {
        if (loaded.TryGetValue((typeof(T), path), out var hit) && hit) return (T)hit;
        string full = Path.Combine(AppContext.BaseDirectory, "Resources", path), dir = Path.GetDirectoryName(full), file = Path.GetFileName(full);
        if (!Directory.Exists(dir) || Directory.GetFiles(dir, file + ".*").Length == 0) return null;
        Object asset = typeof(T) == typeof(GameObject) ? GameObject.Asset(file)
            : typeof(ScriptableObject).IsAssignableFrom(typeof(T)) ? ScriptableObject.CreateInstance(typeof(T))
            : Blank(typeof(T));
        asset.name = file;
        loaded[(typeof(T), path)] = asset;
        return (T)asset;
    }

    // The parameterless constructor, else the smallest one that isn't a copy constructor, given default arguments.
    static Object Blank(Type t)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var ctor = t.GetConstructors(all).OrderBy(c => c.GetParameters().Length)
            .FirstOrDefault(c => !c.GetParameters().Any(p => p.ParameterType.IsAssignableFrom(t)));
        if (ctor == null) return (Object)RuntimeHelpers.GetUninitializedObject(t);
        return (Object)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
    }

    internal static void Clear() => loaded.Clear();
}
