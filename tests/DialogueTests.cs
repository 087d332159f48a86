using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Host;
using UnityEngine;
using Xunit;
using Cue = DontBuyMilk.Dialogue.DialogueAsset.Cue;

namespace DontBuyMilk.Tests;

public class DialogueTests
{

    static Cue Signal(string name) => new() { kind = DialogueAsset.CueKind.Signal, actor = "", name = name };

    // Глот's talk (the street's first): reveal, E to complete then continue, a digit, W/S + Enter, and an empty
    // destination finishes it; his gaze, the camera and the player's blocks and cursor come back.
    [Fact]
    public void ATalkPlaysThroughItsChoicesToTheEnd()
    {
        const string ask = "Line: До рынка довезу.";
        var play = new Play(Scenes.City).Run("wait 1", "key E", "wait 0.5");
        var director = Play.Find<DialogueDirector>();
        var player = Play.Find<PlayerController>();
        var glot = Play.Find<DialogueActor>("Глот");
        Assert.True(player.IsMovementInputBlocked && player.IsLookInputBlocked && Cursor.visible);
        Assert.False(player.GameplayCamera.enabled);
        Assert.Equal(player.GameplayCamera.transform, Play.Field(glot, "gazeTarget"));

        play.Run("wait 5", "key Digit2", "wait 1", "key E"); // «Почему ты берёшь истории?»; E completes his answer
        Assert.True(play.Saw("Line: Смены длинные."));
        Assert.Single(play.Lines, l => l.StartsWith(ask));
        play.Run("key E", "wait 6");                          // and continues back to the question
        Assert.Equal(2, play.Lines.Count(l => l.StartsWith(ask)));

        play.Run("key S", "key S", "key Enter", "wait 1");   // «До встречи.» leads nowhere: the end
        Assert.False(director.IsPlaying);
        Assert.False(player.IsMovementInputBlocked || player.IsLookInputBlocked || player.IsCursorCaptureBlocked);
        Assert.True(player.GameplayCamera.enabled);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Null(Play.Field(glot, "gazeTarget"));
    }

    [Fact]
    public void EscapeCancelsATalkWithoutPausing()
    {
        var play = new Play(Scenes.City).Run("wait 1", "key E", "wait 0.5");
        var cancelled = false;
        Play.Find<DialogueConversation>("Story conversation").onCancelled.AddListener(() => cancelled = true);
        play.Run("key Escape", "wait 1");
        Assert.True(cancelled);
        Assert.False(Play.Find<DialogueDirector>().IsPlaying);
        Assert.Equal(1f, Time.timeScale);
        Assert.False(Play.Find<PlayerController>().IsMovementInputBlocked);
    }

    // The news is an aside: shown without a conversation, in the receiver's voice from the bank through the TV's
    // own source (not the director's), with a row of alien glyphs under the announcer's line, then cleared.
    [Fact]
    public void TheNewsIsAnAsideThatClears()
    {
        var play = new Play(Scenes.House);
        SceneKit.Set(Resources.Load<AlienVoiceBank>("Dialogue/AlienVoiceBank"), "clips", new[] { SceneKit.Clip("Alien voice", 2f) });
        play.Run("wait 6", "key E", "wait 8", "key E", "wait 1");
        var director = Play.Find<DialogueDirector>();
        Assert.True(play.Saw("Line: Первое на нашей планете настоящее земное молоко!\n◆◆◆ ◆ ◆◆◆ ◆◆◆◆ ◆◆◆◆◆ ◆◆◆ ◆◆◆!"));
        Assert.Contains("Line: Так что там у нас, на повестке дня!", play.Lines);   // Daniel's own: no glyphs
        Assert.True(play.Saw("sound: Alien voice"));
        Assert.False(director.IsPlaying);
        Assert.Null(director.GetComponent<AudioSource>());
        play.Run("wait 18");
        Assert.False(((GameObject)Play.Field(Play.Find<DialogueView>(), "panel")).activeSelf);
    }

    // The key that starts a talk (E on Глот) does not also complete its first line's reveal; the next press does.
    [Fact]
    public void HotkeysAreIgnoredOnTheEntryFrame()
    {
        var play = new Play(Scenes.City).Run("wait 1", "key E");
        var view = Play.Find<DialogueView>();
        Assert.True((bool)Play.Field(view, "revealing"));
        play.Run("key E");
        Assert.False((bool)Play.Field(view, "revealing"));
    }

    // An empty destination finishes (onFinished), a named but missing one warns and cancels (onCancelled); one
    // conversation at a time.
    [Fact]
    public void DestinationsFinishOrCancel()
    {
        var play = new Play(Scenes.City);
        var chat = Play.Find<DialogueConversation>("Pedestrian");
        var ends = new List<string>();
        chat.onFinished.AddListener(() => ends.Add("finished"));
        chat.onCancelled.AddListener(() => ends.Add("cancelled"));
        foreach (string next in new[] { "nowhere", "" })
        {
            chat.dialogue.lines[0].next = next;
            Assert.True(chat.TryPlay());
            Assert.False(chat.TryPlay());
            play.Run("wait 2", "key E", "wait 1");
        }
        Assert.Equal(new[] { "cancelled", "finished" }, ends);
        Assert.Single(play.Lines, l => l.Contains("Missing dialogue destination 'nowhere'"));
    }

    // A choice's cues, then the line's exit cues, then the next line's enter cues; animator cues reach the actor's
    // Animator; a signal nobody binds warns; a gaze given on one line is dropped when the line changes.
    [Fact]
    public void CuesRunInOrder()
    {
        var play = new Play(Scenes.City);
        var chat = Play.Find<DialogueConversation>("Pedestrian");
        DialogueActor stitcher = Play.Find<DialogueActor>("Шов"), conductor = Play.Find<DialogueActor>("Клем");
        Animator animator = stitcher.animator;
        animator.runtimeAnimatorController = new RuntimeAnimatorController();
        animator.parameters = new[] { new AnimatorControllerParameter { name = "Wave", type = AnimatorControllerParameterType.Trigger } };
        animator.AddState("Nod");
        chat.actors[0].actor = stitcher;
        chat.actors.Add(new DialogueConversation.ActorBinding { id = "player", actor = conductor });
        var seen = new List<string>();
        foreach (string name in new[] { "chosen", "exit", "enter" })
        {
            var binding = new DialogueConversation.SignalBinding { actor = "", name = name };
            binding.action.AddListener(() => seen.Add(name));
            chat.signals.Add(binding);
        }
        DialogueAsset.Line first = chat.dialogue.lines[0];
        first.gazes.Add(new DialogueAsset.Gaze { actor = "player", target = "npc" });
        first.choices.Add(new DialogueAsset.Choice { text = "Да", next = "second", onSelected = { Signal("chosen") } });
        first.onExit.Add(Signal("exit"));
        chat.dialogue.lines.Add(new DialogueAsset.Line { id = "second", speaker = "npc", text = "Ну?", onEnter =
        {
            Signal("enter"), new Cue { kind = DialogueAsset.CueKind.AnimatorTrigger, actor = "npc", name = "Wave" },
            new Cue { kind = DialogueAsset.CueKind.AnimatorState, actor = "npc", name = "Nod" }, Signal("unbound"),
        } });

        chat.Play();
        Assert.Equal(stitcher.EyePoint, Play.Field(conductor, "gazeTarget"));
        play.Run("key E", "wait 0.5", "key Digit1");
        Assert.Equal(new[] { "chosen", "exit", "enter" }, seen);
        Assert.Contains(Animator.StringToHash("Wave"), animator.triggers);
        Assert.Equal(Animator.StringToHash("Nod"), animator.currentState);
        Assert.True(play.Saw("Dialogue signal '/unbound' is missing"));
        Assert.Null(Play.Field(conductor, "gazeTarget"));
    }

    // A shot line frames its shot; a gameplay line after it comes back to Daniel's own view.
    [Fact]
    public void AGameplayLineAfterAShotReturnsToDanielsView()
    {
        var play = new Play(Scenes.City).Run("wait 1");
        var chat = Play.Find<DialogueConversation>("Pedestrian");
        var shot = new GameObject("Side shot").AddComponent<DialogueShot>();
        shot.transform.position = new Vector3(3f, 2f, 3f);
        chat.shots.Add(new DialogueConversation.ShotBinding { id = "side", shot = shot });
        DialogueAsset.Line first = chat.dialogue.lines[0];
        (first.cameraMode, first.shot, first.next) = (DialogueAsset.CameraMode.Shot, "side", "second");
        chat.dialogue.lines.Add(new DialogueAsset.Line { id = "second", speaker = "npc", text = "Ну?", cameraMode = DialogueAsset.CameraMode.Gameplay });
        var view = ((Camera)Play.Field(Play.Find<DialogueDirector>(), "dialogueCamera")).transform;
        Transform eyes = Play.Find<PlayerController>().GameplayCamera.transform;

        chat.Play();
        play.Run("wait 4");
        Assert.True(Vector3.Distance(shot.transform.position, view.position) < 0.05f);
        play.Run("key E", "wait 0.5");
        Assert.True(play.Saw("Line: Ну?"));
        Assert.True(Vector3.Distance(eyes.position, view.position) < 0.05f, view.position.ToString());
    }

    // The same speaker and line always get the same clip, the one nearest the line's spoken length (90 letters, 3 s).
    [Fact]
    public void AlienVoiceBankPicksTheSameClipForTheSameSpeakerAndLine()
    {
        var bank = ScriptableObject.CreateInstance<AlienVoiceBank>();
        SceneKit.Set(bank, "clips", new[] { SceneKit.Clip("1s", 1f), SceneKit.Clip("2.9s", 2.9f), SceneKit.Clip("3.1s", 3.1f), SceneKit.Clip("5s", 5f) });
        MethodInfo pick = typeof(AlienVoiceBank).GetMethod("Pick", BindingFlags.Instance | BindingFlags.NonPublic);
        AudioClip Pick(string speaker, string text) => (AudioClip)pick.Invoke(bank, new object[] { speaker, text, 0f });
        string line = new string('а', 90);
        AudioClip clip = Pick("Глот", line);
        Assert.Contains(clip.name, new[] { "2.9s", "3.1s" });
        for (int i = 0; i < 3; i++) Assert.Same(clip, Pick("Глот", line));
        Assert.Null(Pick("Глот", " "));
    }
}
