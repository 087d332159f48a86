// Stand-in for PlayerPrefs of the Unity engine (not the engine): typed key/value pairs kept in the file Engine.PrefsPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

public static class PlayerPrefs
{
    static Dictionary<string, object> data;
    static string loadedFrom;

    // Loaded on first use (and again when the engine points at another file).
    static Dictionary<string, object> Data
    {
        get
        {
            // Pointing Engine.PrefsPath at another file throws away values that were set but not
            // yet saved and reads the new file instead; Unity keeps a single store for each
            // product and has no such switch.
            if (data != null && loadedFrom == Engine.PrefsPath) return data;
            data = new();
            loadedFrom = Engine.PrefsPath;
            if (loadedFrom != null && File.Exists(loadedFrom))
                foreach (var line in File.ReadAllLines(loadedFrom))
                {
                    var p = line.Split('\t');
                    if (p.Length != 3) continue;
                    string key = Uri.UnescapeDataString(p[1]);
                    if (p[0] == "i" && int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) data[key] = i;
                    else if (p[0] == "f" && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) data[key] = f;
                }
            return data;
        }
    }

    public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
    public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
    public static void SetFloat(string key, float value) => Data[key] = value;
    public static void SetInt(string key, int value) => Data[key] = value;
    public static bool HasKey(string key) => Data.ContainsKey(key);

    public static void Save()
    {
        if (data == null || loadedFrom == null) return;
        string dir = Path.GetDirectoryName(Path.GetFullPath(loadedFrom));
        Directory.CreateDirectory(dir);
        File.WriteAllLines(loadedFrom, data.Select(kv => kv.Value is int i
            ? $"i\t{Uri.EscapeDataString(kv.Key)}\t{i.ToString(CultureInfo.InvariantCulture)}"
            : $"f\t{Uri.EscapeDataString(kv.Key)}\t{((float)kv.Value).ToString("R", CultureInfo.InvariantCulture)}"));
    }

    internal static void Unload() => data = null;
}
