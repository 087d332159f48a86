using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Player options kept in PlayerPrefs: master volume, mouse sensitivity and the display mode.
/// Nothing saved means full volume, 100 % sensitivity and the screen's current mode.
/// </summary>
public static class GameSettings
{
    private const string VolumeKey = "Settings.MasterVolume";
    private const string SensitivityKey = "Settings.MouseSensitivity";
    private const string WidthKey = "Settings.ResolutionWidth";
    private const string HeightKey = "Settings.ResolutionHeight";
    private const string FullscreenKey = "Settings.Fullscreen";

    /// <summary>
    /// 0 to 1, applied to the listener as soon as it is set.
    /// </summary>
    public static float MasterVolume
    {
        get => PlayerPrefs.GetFloat(VolumeKey, 1f);
        set
        {
            PlayerPrefs.SetFloat(VolumeKey, value);
            AudioListener.volume = value;
        }
    }

    public static int MouseSensitivityPercent
    {
        get => PlayerPrefs.GetInt(SensitivityKey, 100);
        set => PlayerPrefs.SetInt(SensitivityKey, value);
    }

    public static bool Fullscreen =>
        PlayerPrefs.HasKey(FullscreenKey) ? PlayerPrefs.GetInt(FullscreenKey) != 0 : Screen.fullScreen;

    /// <summary>
    /// The display's sizes, each once. Screen.resolutions lists a size again for every refresh
    /// rate.
    /// </summary>
    public static Vector2Int[] GetResolutions()
    {
        var sizes = new List<Vector2Int>();
        foreach (Resolution mode in Screen.resolutions)
        {
            var size = new Vector2Int(mode.width, mode.height);
            if (!sizes.Contains(size))
                sizes.Add(size);
        }
        return sizes.ToArray();
    }

    /// <summary>
    /// The saved size, or the screen's current one when none is saved or the saved one is not
    /// among resolutions.
    /// </summary>
    public static Vector2Int GetSavedResolution(Vector2Int[] resolutions)
    {
        var current = new Vector2Int(Screen.currentResolution.width, Screen.currentResolution.height);
        var saved = new Vector2Int(PlayerPrefs.GetInt(WidthKey, current.x), PlayerPrefs.GetInt(HeightKey, current.y));
        return Array.IndexOf(resolutions, saved) >= 0 ? saved : current;
    }

    public static void SaveDisplay(Vector2Int resolution, bool fullscreen)
    {
        PlayerPrefs.SetInt(WidthKey, resolution.x);
        PlayerPrefs.SetInt(HeightKey, resolution.y);
        PlayerPrefs.SetInt(FullscreenKey, fullscreen ? 1 : 0);
        Screen.SetResolution(resolution.x, resolution.y, fullscreen);
    }

    /// <summary>
    /// Puts the saved volume and display mode back when the game starts.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplySaved()
    {
        AudioListener.volume = MasterVolume;
        if (!PlayerPrefs.HasKey(WidthKey))
            return;
        Vector2Int resolution = GetSavedResolution(GetResolutions());
        Screen.SetResolution(resolution.x, resolution.y, Fullscreen);
    }
}
