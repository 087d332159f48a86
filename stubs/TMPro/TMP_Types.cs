// Stand-in for TextMeshPro's assets and data types of the Unity engine (not the engine): plain holders.
using UnityEngine;

namespace TMPro;

public abstract class TMP_Asset : ScriptableObject { }
public class TMP_FontAsset : TMP_Asset { }
public class TMP_SpriteAsset : TMP_Asset { }

public class TMP_Settings : ScriptableObject
{
    public static TMP_FontAsset defaultFontAsset { get; set; }
}

/// <summary>
/// Holds only characters and mesh colours; TextMeshPro's text info also holds words, lines, links
/// and pages.
/// </summary>
public class TMP_TextInfo
{
    public int characterCount;
    public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
}

public struct TMP_CharacterInfo
{
    public int index;
    public bool isVisible;
    public int materialReferenceIndex;
    public int vertexIndex;
    public TMP_Vertex vertex_BL, vertex_TL, vertex_TR, vertex_BR;
}

public struct TMP_MeshInfo
{
    public Color32[] colors32;
}

public struct TMP_Vertex
{
    public Color32 color;
}

public enum TMP_VertexDataUpdateFlags { Colors32 = 16 }
public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, MidlineLeft = 4097 }
public enum TextWrappingModes { NoWrap = 0 }
