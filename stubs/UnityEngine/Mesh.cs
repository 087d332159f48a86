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
    internal Mesh() { }
    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
    public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
    public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
    public Bounds bounds { get; set; }
    public int subMeshCount { get; set; } = 1;
    // No triangles are kept: every sub-mesh is empty.
    public int[] GetTriangles(int submesh) =>
        submesh >= 0 && submesh < subMeshCount ? Array.Empty<int>() : throw new IndexOutOfRangeException();
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}
