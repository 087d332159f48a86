using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DontBuyMilk.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DontBuyMilk.Tests;

// The start as a test drives it: the host's scenes, its commands, and what it prints.
sealed class Play
{
    public readonly List<string> Lines = new();
    static readonly string Prefs = Path.Combine(Path.GetTempPath(), $"DontBuyMilk.Tests.{Environment.ProcessId}.prefs");

    public Play(string scene = Scenes.Menu, bool freshPrefs = true)
    {
        if (freshPrefs) File.Delete(Prefs);
        Engine.PrefsPath = Prefs;
        Scenes.Register();
        Engine.Reset();
        Engine.Output -= Record;
        Engine.Output += Record;
        Engine.LoadScene(scene);
        Engine.Step();
    }

    void Record(string line) => Lines.Add(line);

    public Play Run(params string[] commands)
    {
        foreach (string command in commands) Program.Run(command);
        return this;
    }

    public bool Saw(string text) => Lines.Any(line => line.Contains(text));

    public static T Find<T>(string name = null) where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(o => name == null || o.name == name);
}
