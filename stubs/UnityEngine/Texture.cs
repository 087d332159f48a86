// Stand-in for the textures of the Unity engine (not the engine): sizes and pixel arrays only.
namespace UnityEngine;

public class Texture : Object
{
    public int width { get; set; }
    public int height { get; set; }
}

public sealed class Texture2D : Texture
{
    static Texture2D white;
    Color32[] pixels;
    internal Texture2D(int width, int height)
    {
        this.width = width; this.height = height;
        pixels = new Color32[width * height];
    }
    public static Texture2D whiteTexture
    {
        get
        {
            if (white != null) return white;
            white = new Texture2D(4, 4) { name = "UnityWhite" };
            System.Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
            return white;
        }
    }
    public bool isReadable { get; private set; } = true;
    /// <summary>
    /// Reads pixels even when unreadable; Unity throws for a texture that is not readable.
    /// </summary>
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();
    public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
}

public class RenderTexture : Texture
{
    /// <summary>
    /// Always true here; in Unity it is false until the texture is created.
    /// </summary>
    public bool IsCreated() => true;
}
