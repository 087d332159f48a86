// Stand-in for the shaders and materials of the Unity engine (not the engine): named shaders and stored properties, nothing is shaded.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class Shader : Object
{
    static readonly Dictionary<string, int> ids = new();
    internal Shader() { }
    /// <summary>
    /// Always returns a new shader carrying the given name, even when no such shader exists;
    /// Unity's Shader.Find returns null for a name it cannot find.
    /// </summary>
    public static Shader Find(string name) => new Shader { name = name };
    public static int PropertyToID(string name)
    {
        return ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }
}

public class Material : Object
{
    static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
    internal readonly Dictionary<int, object> values = new();
    internal Shader shader;
    internal Material() { }
    public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
    public Material(Material source) { shader = source.shader; name = source.name; values = new(source.values); }

    // The main texture is URP's _BaseMap.
    public Texture mainTexture { get => GetTexture(BaseMap); set => values[BaseMap] = value; }
    public Texture GetTexture(int nameID) => values.TryGetValue(nameID, out var v) ? v as Texture : null;
    public void SetColor(int nameID, Color value) => values[nameID] = value;
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<int, object> values = new();
    public void SetFloat(int nameID, float value) => values[nameID] = value;
    public void SetTexture(int nameID, Texture value) => values[nameID] = value;
    public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
}
