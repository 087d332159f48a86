using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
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

    // BreadStory's run is static, so it survives scene loads: a test prepares one, then loads its scene over the menu.
    static readonly FieldInfo RunField = typeof(BreadStory).GetField("run", BindingFlags.NonPublic | BindingFlags.Static);
    public static object RunValue(string field) => RunField.FieldType.GetField(field).GetValue(RunField.GetValue(null));

    public static void SetRun(params (string field, object value)[] values)
    {
        foreach (var (field, value) in values) RunField.FieldType.GetField(field).SetValue(RunField.GetValue(null), value);
    }

    // The scene loaded over the menu with a new run holding `progress` (none: the scene starts its own).
    public static Play Prepared(string scene, params (string field, object value)[] progress)
    {
        var play = new Play();
        RunField.SetValue(null, progress.Length == 0 ? null : Activator.CreateInstance(RunField.FieldType));
        SetRun(progress);
        Engine.LoadScene(scene);
        return play;
    }

    // A (private) field of a component, as SceneKit.Set sets one; Story reads the scene's BreadStory.
    public static object Field(object target, string field) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);
    public static T Story<T>(string field) => (T)Field(Find<BreadStory>(), field);

    public static T Find<T>(string name = null) where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).First(o => name == null || o.name == name);
}
