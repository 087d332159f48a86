/*
 * Drives the title menu through the Play host by pressing buttons, keys and sliders, then checks
 * which buttons exist and what the settings labels say. The helpers below are shared by every
 * test: Shows tells one menu page from another by the names of the buttons present, Label reads a
 * control's "… Label" text, and Display reads the real screen state. Each test starts from a new
 * Play. Apart from the restart test, each also starts with fresh prefs, so earlier choices do not
 * carry over.
 */
using System;
using System.Linq;
using System.Reflection;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DontBuyMilk.Tests;

public class MenuTests
{
    /// <summary>
    /// Matches by GameObject name across every Button found in the scene.
    /// </summary>
    static bool Shows(string button) => UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b => b.name == button);
    static string Label(string name) => Play.Find<Text>(name + " Label").text;
    static (string, string, string, string) Labels() => (Label("Volume"), Label("Sensitivity"), Label("Fullscreen"), Label("Resolution"));
    static (int, int, bool) Display => (Screen.width, Screen.height, Screen.fullScreen);

    [Fact]
    public void PlayResetsTheRunLocksTheMenuAndLoadsTheHouseOnce()
    {
        var play = new Play();
        // A run is planted through reflection, so the test can later prove that Play replaced it
        // rather than reusing it. Passing true to CreateInstance allows a non-public constructor.
        FieldInfo run = typeof(BreadStory).GetField("run", BindingFlags.NonPublic | BindingFlags.Static);
        object old = Activator.CreateInstance(run.FieldType, true);
        run.SetValue(null, old);
        Button[] buttons = new[] { "Play", "Settings", "Quit" }.Select(Play.Find<Button>).ToArray();
        play.Run("button Play");
        Assert.True(play.Saw("Play Label: ЗАГРУЗКА"));
        Assert.All(buttons, b => Assert.False(b.interactable));
        // Calling onClick directly skips the interactable flag, so this checks that the handler
        // itself ignores the second press. Assert.Single then proves the House scene was loaded
        // only once.
        buttons[0].onClick.Invoke(); // a second press while the game loads
        play.Run("wait 1");
        Assert.Single(play.Lines, l => l == "scene: House");
        Assert.NotSame(old, run.GetValue(null));
    }

    [Fact]
    public void QuitAsksEveryBackWayReturnsAndConfirmQuits()
    {
        var play = new Play();
        // Quit is reopened on each pass. The back command is passed as the assert message, so a
        // failure names the way that broke.
        foreach (string back in new[] { "key Escape", "pad buttonEast", "button Cancel" })
        {
            play.Run("button Quit");
            Assert.True(Shows("Confirm") && !Shows("Play"));
            play.Run(back);
            Assert.True(Shows("Play") && !Shows("Confirm"), back);
        }
        play.Run("button Quit", "button Confirm");
        Assert.True(Engine.QuitRequested);
    }

    [Fact]
    public void SettingsReadAndWriteGameSettingsAndTheDisplayWaitsForApply()
    {
        var play = new Play();
        GameSettings.MasterVolume = 0.25f;
        GameSettings.MouseSensitivityPercent = 60;
        play.Run("button Settings");
        Assert.False(Shows("Play"));
        // The 25% and 60% labels reflect the values set before the page opened. A fullscreen 1920
        // × 1080 screen is the starting display.
        Assert.Equal(("25%", "60%", "ПОЛНЫЙ ЭКРАН", "1920 × 1080"), Labels());
        play.Run("slider Volume 40", "slider Sensitivity 180", "button Fullscreen", "button Next Resolution");
        // Volume and sensitivity take effect at once: AudioListener.volume is already 0.4.
        // Fullscreen and resolution only change their labels, and the screen itself waits for
        // Apply.
        Assert.Equal((0.4f, 0.4f, 180), (GameSettings.MasterVolume, AudioListener.volume, GameSettings.MouseSensitivityPercent));
        Assert.Equal(("40%", "180%", "В ОКНЕ", "2560 × 1440"), Labels());
        Assert.Equal((1920, 1080, true), Display);
        play.Run("button Apply");
        Assert.Equal((2560, 1440, false), Display);
        play.Run("button Back");
        Assert.True(Shows("Play") && !Shows("Back"));
        play.Run("button Settings", "key Escape");
        Assert.True(Shows("Play") && !Shows("Back"));
    }

    [Fact]
    public void ResolutionArrowsStepEachSizeOnceAndWrapBothWays()
    {
        var play = new Play().Run("button Settings");
        // Next past 2560 × 1440 wraps to 1280 × 720, and Previous from there wraps back.
        foreach (var (arrow, size) in new[] { ("Next", "2560 × 1440"), ("Next", "1280 × 720"), ("Previous", "2560 × 1440") })
        {
            play.Run($"button {arrow} Resolution");
            Assert.Equal(size, Label("Resolution"));
        }
    }

    [Fact]
    public void AnUnappliedDisplayChoiceIsDroppedOnReopening()
    {
        // Leaving with Back and no Apply throws away the toggled fullscreen and the earlier
        // resolution, so reopening shows the current display.
        new Play().Run("button Settings", "button Fullscreen", "button Previous Resolution", "button Back", "button Settings");
        Assert.Equal(("ПОЛНЫЙ ЭКРАН", "1920 × 1080"), (Label("Fullscreen"), Label("Resolution")));
        Assert.Equal((1920, 1080, true), Display);
    }

    // Issue 5: GameSettings keeps the choices across a restart and scales mouse look.
    [Fact]
    public void ChosenSettingsComeBackAfterARestartAndSensitivityScalesTheLook()
    {
        // This first run saves the settings. The second Play keeps the prefs file, so volume 0.4
        // and a windowed 1600 × 900 screen must be in place before the menu is touched.
        new Play().Run("button Settings", "slider Volume 40", "slider Sensitivity 200", "button Fullscreen",
            "button Previous Resolution", "button Apply", "button Back");
        var play = new Play(Scenes.Menu, freshPrefs: false);
        Assert.Equal((0.4f, (1600, 900, false)), (AudioListener.volume, Display));
        play.Run("button Settings");
        Assert.Equal(("40%", "200%", "В ОКНЕ", "1600 × 900"), Labels());
        play.Run("button Back", "button Play", "wait 6", "key E", "wait 6");
        Transform player = Play.Find<PlayerController>().transform;
        // DeltaAngle keeps the yaw change within ±180°, so crossing 0°/360° does not spoil the
        // measurement.
        float Turn()
        {
            float yaw = player.eulerAngles.y;
            play.Run("mouse 50 0", "wait 1");
            return Mathf.DeltaAngle(yaw, player.eulerAngles.y);
        }
        Assert.Equal(10f, Turn(), 0.1f); // 50 × 0.1° × 200 %
        // Setting the value in the middle of play applies to the very next move: 50 × 0.1° × 100 %
        // = 5°.
        GameSettings.MouseSensitivityPercent = 100;
        Assert.Equal(5f, Turn(), 0.1f);
    }
}
