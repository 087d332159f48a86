// Stand-in for Screen of the Unity engine (not the engine): a fixed display with a plain list of resolutions.
namespace UnityEngine;

public struct Resolution
{
    public int width { get; set; }
    public int height { get; set; }
}

public static class Screen
{
    // A real display lists a size once per refresh rate, so sizes can repeat.
    static readonly (int w, int h)[] sizes = [(1280, 720), (1366, 768), (1600, 900), (1920, 1080), (1920, 1080), (2560, 1440)];

    public static Resolution[] resolutions => System.Array.ConvertAll(sizes, s => new Resolution { width = s.w, height = s.h });
    public static Resolution currentResolution => new() { width = width, height = height };
    public static int width { get; private set; } = 1920;
    public static int height { get; private set; } = 1080;
    public static bool fullScreen { get; set; } = true;

    public static void SetResolution(int width, int height, bool fullscreen)
    {
        Screen.width = width;
        Screen.height = height;
        fullScreen = fullscreen;
    }

    internal static void Reset() => SetResolution(1920, 1080, true);
}
