using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DontBuyMilk.Host;

public static class Program
{
    public static void Main()
    {
        Scenes.Register();
        Engine.Output += Console.WriteLine;
        Engine.Reset();
        Engine.LoadScene(Scenes.Menu);
        Engine.Step(); // the first frame runs before the player can act
        string line;
        while (!Engine.QuitRequested && (line = Console.ReadLine()) != null && Run(line)) { }
    }

    // Runs one command line; false when it is `quit`.
    public static bool Run(string line)
    {
        string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0) return true;
        string rest = line.Trim().Substring(word[0].Length).Trim();
        float[] n = word.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
        bool numbers = !n.Any(float.IsNaN);
        switch (word[0].ToLowerInvariant())
        {
            case "quit": return false;
            case "key" when word.Length is 2 or 3 && Keys(word[1]) is { } keys && (word.Length == 2 || !float.IsNaN(n[1])):
                Engine.Hold(keys, word.Length == 2 ? 0 : n[1]); return true;
            case "mouse" when word.Length == 3 && numbers: Engine.MoveMouse(new Vector2(n[0], n[1])); return true;
            case "click" when word.Length == 1: Engine.Click(); return true;
            case "drag" when word.Length == 3 && numbers: Engine.Drag(new Vector2(n[0], n[1])); return true;
            case "pad" when word.Length == 2: Engine.PressPad(word[1]); return true;
            case "wait" when word.Length == 2 && numbers: Engine.Wait(n[0]); return true;
            case "button" when rest.Length > 0: ClickButton(rest); return true;
            case "slider" when word.Length >= 3 && !float.IsNaN(n[^1]): SetSlider(rest.Substring(0, rest.LastIndexOf(' ')).Trim(), n[^1]); return true;
        }
        Engine.Print($"host: unknown command \"{line.Trim()}\"");
        return true;
    }

    // One key, or several held together: `LeftShift+W`.
    static Key[] Keys(string names)
    {
        var keys = names.Split('+').Select(name => Enum.TryParse(name, true, out Key key) ? key : Key.None).ToArray();
        return keys.Contains(Key.None) ? null : keys;
    }

    static bool Is(string value, string text) => string.Equals(value?.Trim(), text, StringComparison.OrdinalIgnoreCase);

    static void ClickButton(string text)
    {
        var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None).FirstOrDefault(b =>
            b.isActiveAndEnabled && b.IsInteractable() && (Is(b.name, text)
                || Is(b.GetComponentInChildren<TMP_Text>()?.text, text) || Is(b.GetComponentInChildren<Text>()?.text, text)));
        if (button == null) { Engine.Print($"host: no active button \"{text}\""); return; }
        EventSystem.current?.SetSelectedGameObject(button.gameObject);
        button.onClick.Invoke();
        Engine.Step();
    }

    static void SetSlider(string name, float value)
    {
        var slider = Object.FindObjectsByType<Slider>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.isActiveAndEnabled && s.IsInteractable() && Is(s.name, name));
        if (slider == null) { Engine.Print($"host: no active slider \"{name}\""); return; }
        slider.value = value;
        Engine.Step();
    }
}
