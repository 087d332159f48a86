// Stand-in for the meshes of the Unity engine (not the engine): a mesh holds its arrays and bounds.
using System;

namespace UnityEngine;

public struct BoneWeight
{
    public int boneIndex0 { get; set; }
    public int boneIndex1 { get; set; }
    public int boneIndex2 { get; set; }
    public int boneIndex3 { get; set; }
    public float weight0 { get; set; }
    public float weight1 { get; set; }
    public float weight2 { get; set; }
    public float weight3 { get; set; }
}

public sealed class Mesh : Object
{
    int[][] triangles = { Array.Empty<int>() };
    internal Mesh() { }
    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
    public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
    public Bounds bounds { get; set; }
    public int subMeshCount
    {
        get => triangles.Length;
        set { int old = triangles.Length; Array.Resize(ref triangles, value); for (int i = old; i < value; i++) triangles[i] = Array.Empty<int>(); }
    }
    public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();
    internal void SetTriangles(int[] indices, int submesh) => triangles[submesh] = indices;
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}
