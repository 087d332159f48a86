// Stand-in for the renderers of the Unity engine (not the engine): they hold materials, property blocks and bounds; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Renderer : Component
{
    Material[] materials = Array.Empty<Material>();
    Dictionary<int, object> block = new();
    Bounds? local;
    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; }
    public Material sharedMaterial
    {
        get => materials.Length > 0 ? materials[0] : null;
        set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
    }
    public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
    public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = new(block);
    public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new(properties.values);

    internal virtual Mesh BoundsMesh => TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
    internal virtual Transform BoundsSpace => transform;
    internal void ResetLocalBounds() => local = null;
    // The mesh's bounds unless set; a unit box without a mesh.
    public Bounds localBounds
    {
        get => local ?? (BoundsMesh is { } mesh ? mesh.bounds : new Bounds(Vector3.zero, new Vector3(1f, 1f, 1f)));
        set => local = value;
    }
    // World axis-aligned box around the transformed local box.
    public Bounds bounds
    {
        get
        {
            Bounds b = localBounds; Transform space = BoundsSpace;
            Vector3 c = b.center, e = b.extents, min = default, max = default;
            for (int i = 0; i < 8; i++)
            {
                var p = space.TransformPoint(new Vector3(c.x + ((i & 1) == 0 ? -e.x : e.x), c.y + ((i & 2) == 0 ? -e.y : e.y), c.z + ((i & 4) == 0 ? -e.z : e.z)));
                min = i == 0 ? p : Vector3.Min(min, p);
                max = i == 0 ? p : Vector3.Max(max, p);
            }
            return new Bounds((min + max) * .5f, max - min);
        }
    }
}

public class MeshRenderer : Renderer { }

public class SkinnedMeshRenderer : Renderer
{
    Mesh mesh;
    public Transform[] bones { get; set; } = Array.Empty<Transform>();
    public Transform rootBone { get; set; }
    /// <summary>
    /// This value is only stored: bounds here always come from localBounds in the rootBone or
    /// transform space, whereas Unity recomputes a skinned renderer's bounds from the skinned mesh
    /// when this is true.
    /// </summary>
    public bool updateWhenOffscreen { get; set; }
    // A new mesh brings its own bounds, as in Unity.
    public Mesh sharedMesh { get => mesh; set { mesh = value; ResetLocalBounds(); } }
    internal override Mesh BoundsMesh => mesh;
    internal override Transform BoundsSpace => rootBone != null ? rootBone : transform;
}

public sealed class LineRenderer : Renderer
{
    Vector3[] positions = Array.Empty<Vector3>();
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public int numCornerVertices { get; set; }
    public bool generateLightingData { get; set; }
    public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
    public void SetPosition(int index, Vector3 position) => positions[index] = position;
}
