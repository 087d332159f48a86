/*
 * Checks the pause menu that Escape opens in the House. While paused, time and audio stop and the
 * cursor is freed; Resume must restore the exact earlier time scale, audio and cursor state. Menu
 * asks for confirmation before loading the title, and the story refuses a pause during a
 * conversation or while a scene loads.
 */
using System.Linq;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DontBuyMilk.Tests;

public class PauseTests
{
    // In House after waking: the cursor is captured and the story lets the player be.
    static Play Awake() => new Play().Run("button Play", "wait 6", "key E", "wait 6");
    static bool Shows(string button) => Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Any(b => b.name == button);
    /// <summary>
    /// Paused holds only when all three are true: the time scale is zero, audio is paused, and a
    /// Resume button exists.
    /// </summary>
    static bool Paused => Time.timeScale == 0f && AudioListener.pause && Shows("Resume");

    [Fact]
    public void EscapePausesAndResumeRestoresExactlyWhatWasThere()
    {
        var play = Awake();
        var player = Play.Find<PlayerController>();
        Time.timeScale = 0.5f; // a slow motion the pause must give back, not a fixed 1
        play.Run("key Escape");
        Assert.True(Paused);
        // The player's own cursor capture is blocked for as long as the menu is open.
        Assert.Equal((CursorLockMode.None, true, true), (Cursor.lockState, Cursor.visible, player.IsCursorCaptureBlocked));
        play.Run("button Settings");
        Assert.True(Shows("Back") && !Shows("Resume"));
        play.Run("key Escape"); // back to the pause page, still paused
        Assert.True(Paused && !Shows("Back"));
        play.Run("button Settings", "button Back");
        Assert.True(Paused);
        // The expected state after Resume: the 0.5 time scale comes back, audio resumes, and the
        // cursor is locked and hidden with capture unblocked.
        var before = (0.5f, false, CursorLockMode.Locked, false, false);
        play.Run("button Resume");
        Assert.Equal(before, (Time.timeScale, AudioListener.pause, Cursor.lockState, Cursor.visible, player.IsCursorCaptureBlocked));
        play.Run("key Escape", "key Escape"); // Escape again closes it, and that Escape doesn't free the cursor too
        Assert.Equal(before, (Time.timeScale, AudioListener.pause, Cursor.lockState, Cursor.visible, player.IsCursorCaptureBlocked));
        Assert.False(Shows("Resume"));
    }

    [Fact]
    public void MenuAsksFirstThenLoadsTheTitleWithTimeAndAudioBack()
    {
        var play = Awake().Run("key Escape", "button Menu");
        Assert.True(Shows("Confirm") && !Shows("Resume"));
        // Escape on the confirm page goes back to the pause page and does not leave the pause.
        play.Run("key Escape");
        Assert.True(Paused && !Shows("Confirm"));
        play.Run("button Menu", "button Cancel");
        Assert.True(Paused && !Shows("Confirm"));
        play.Run("button Menu", "button Confirm", "wait 1");
        Assert.Equal("scene: Menu", play.Lines.Last(l => l.StartsWith("scene: ")));
        // The title gets a time scale of 1 and unpaused audio even though the pause had set 0, and
        // its cursor stays free.
        Assert.Equal((1f, false, CursorLockMode.None, true), (Time.timeScale, AudioListener.pause, Cursor.lockState, Cursor.visible));
    }

    [Fact]
    public void TheStoryRefusesAPauseDuringAConversationOrWhileLoading()
    {
        var play = Awake();
        // TryPlay returns true once the conversation has started.
        Assert.True(Play.Find<DialogueDirector>().TryPlay(Play.Find<DialogueConversation>("Fridge talk")));
        play.Run("key Escape"); // cancels the conversation instead
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Shows("Resume"));
        play.Run("wait 1");
        // The private loadingScene flag is set to stand for a scene load in progress, during which
        // Escape must not pause.
        SceneKit.Set(Play.Find<BreadStory>(), "loadingScene", true);
        play.Run("key Escape");
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Shows("Resume"));
    }
}
