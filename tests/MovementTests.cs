using System.Linq;
using DontBuyMilk.Host;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace DontBuyMilk.Tests;

// In House after waking Daniel stands at (-3, 0, 0) facing east, the TV 2 m ahead, the cursor captured.
public class MovementTests
{
    static Play Awake() => new Play().Run("button Play", "wait 6", "key E", "wait 6");
    static PlayerController Player => Play.Find<PlayerController>();
    static Vector3 At => Player.transform.position;
    static float Yaw => Player.transform.eulerAngles.y;
    static float Pitch => Mathf.DeltaAngle(0f, Player.GameplayCamera.transform.eulerAngles.x);

    // Runs the commands with another key held down too (the host presses one key at a time).
    static void With(Key key, Play play, params string[] commands)
    {
        InputState.SetKey(key, true);
        play.Run(commands);
        InputState.SetKey(key, false);
    }

    static void Near(float x, float z, Vector3 v) => Assert.True(Mathf.Abs(v.x - x) < 0.03f && Mathf.Abs(v.z - z) < 0.03f, v.ToString());
    static string[] Steps(Play play) => play.Lines.Where(l => l.StartsWith("sound: ") && (l.Contains(" steps ") || l.Contains("Footstep"))).ToArray();

    [Fact]
    public void WasdMoveWhereDanielFacesBackAndSideSlowerAndWallsStopHim()
    {
        var play = Awake().Run("key W 0.5");
        Near(2.2f, 0f, Player.Velocity);
        play.Run("key S 0.5");
        Near(-2.2f * 0.7f, 0f, Player.Velocity);
        play.Run("key D 0.5");   // his right: south
        Near(0f, -2.2f * 0.85f, Player.Velocity);
        play.Run("key A 0.6", "key W 3");
        Assert.Equal(-1.25f, At.x, 0.02f);   // the TV's face at -0.95, less his radius 0.3
        Near(0f, 0f, Player.Velocity);
    }

    [Fact]
    public void CrouchLowersTheEyeAndUnderTheLoftHeStaysDownUntilThereIsRoom()
    {
        var play = Awake();
        Player.WarpTo(new Vector3(-2f, 0f, 6.5f), -90f);   // the bedroom (its door opens later in the story)
        With(Key.C, play, "key W 1.5");                       // under the loft at 1.35 m
        Assert.Equal(1.15f, Player.Velocity.magnitude, 0.02f);
        play.Run("wait 1");
        Assert.True(Player.IsCrouching);
        Assert.Equal(0.85f, Player.GameplayCamera.transform.localPosition.y, 0.02f);
        play.Run("key S 1.5", "wait 1");
        Assert.False(Player.IsCrouching);
        Assert.Equal(1.7f, Player.GameplayCamera.transform.localPosition.y, 0.02f);
    }

    [Fact]
    public void SpaceJumpsToTheCeilingAndHeLandsOnTheFloor()
    {
        var play = Awake().Run("key Space");
        float top = 0f;
        for (int i = 0; i < 60; i++) { Engine.Step(); top = Mathf.Max(top, At.y); }
        Assert.InRange(top, 0.7f, 0.8f);   // 1.2 m jump, but the ceiling is 0.8 m above his 2 m head
        Assert.Equal(0f, At.y, 0.01f);
        Assert.True(Player.IsGrounded);
    }

    [Fact]
    public void TheMouseTurnsTheBodyAndPitchesOnlyTheCameraScaledBySensitivity()
    {
        var play = Awake().Run("mouse 500 0", "wait 0.5", "mouse 0 -2000", "wait 0.5");
        Assert.Equal(140f, Yaw, 0.5f);
        Assert.Equal(85f, Pitch, 0.5f);   // clamped
        Assert.Equal(0f, Player.transform.eulerAngles.x);
        play.Run("mouse 0 850", "key Escape", "button Settings", "slider Sensitivity 200", "button Back", "button Resume", "mouse 500 0", "wait 0.5");
        Assert.Equal(240f, Yaw, 0.5f);
        Assert.Equal(0f, Pitch, 0.5f);
        // A freed cursor (as focus loss leaves it) ignores the mouse; the capturing click doesn't turn on its frame.
        Cursor.lockState = CursorLockMode.None;
        play.Run("mouse 500 0");
        InputState.AddMouseDelta(new Vector2(500f, 0f));
        play.Run("click", "wait 0.5");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Equal(240f, Yaw, 0.5f);
    }

    [Fact]
    public void JumpIsBufferedJustBeforeLandingAndAllowedJustAfterLeavingALedge()
    {
        var play = Awake().Run("key Space");
        int air = 0;
        while (!Player.IsGrounded) { Engine.Step(); air++; }
        play.Run("wait 0.5");
        foreach (var (before, jumps) in new[] { (5, true), (12, false) })   // 0.08 s or 0.2 s before landing
        {
            play.Run("key Space");
            Engine.Step(air - before - 1);
            play.Run("key Space");
            Engine.Step(before + 3);
            Assert.Equal(jumps, At.y > 0.1f);
            play.Run("wait 1");
        }
        foreach (var (after, jumps) in new[] { (3, true), (9, false) })    // 0.05 s or 0.15 s off a cabinet, still falling
        {
            Player.WarpTo(new Vector3(-1.5f, 0.9f, -3.55f), 0f);
            play.Run("wait 0.5");
            InputState.SetKey(Key.W, true);
            while (Player.IsGrounded) Engine.Step();
            Engine.Step(after - 1);
            Assert.True(At.y > 0.1f);
            play.Run("key Space");
            InputState.SetKey(Key.W, false);
            Assert.Equal(jumps, Player.Velocity.y > 3f);
        }
    }

    [Fact]
    public void SprintIsOnlyForwardAndNotCrouched()
    {
        var play = Awake().Run("mouse -900 0", "wait 0.5");   // north, 3.6 m of room
        With(Key.LeftShift, play, "key W 0.5");
        Near(0f, 5.2f, Player.Velocity);
        With(Key.LeftShift, play, "key S 0.5");
        Near(0f, -2.2f * 0.7f, Player.Velocity);
        With(Key.LeftShift, play, "key D 0.5");
        Near(2.2f * 0.85f, 0f, Player.Velocity);
        InputState.SetKey(Key.C, true);
        With(Key.LeftShift, play, "key W 0.5");
        InputState.SetKey(Key.C, false);
        Near(0f, 1.15f, Player.Velocity);
    }

    [Fact]
    public void OneFootstepAStrideWalkingCrouchingOrSprintingAndNoneAgainstAWall()
    {
        var play = Awake();
        foreach (var (key, stride) in new (Key?, float)[] { (null, 0.95f), (Key.C, 0.65f), (Key.LeftShift, 1.65f) })
        {
            Player.WarpTo(new Vector3(-3f, 0f, -1.7f), 0f);   // north, 5.3 m of room
            play.Run("wait 0.5");
            int before = Steps(play).Length;
            if (key.HasValue) InputState.SetKey(key.Value, true);
            play.Run("key W 0.8");
            if (key.HasValue) InputState.SetKey(key.Value, false);
            Assert.Equal((int)((At.z + 1.7f) / stride), Steps(play).Length - before);
        }
        play.Run("key W 2", "wait 0.5");
        int blocked = Steps(play).Length;
        play.Run("key W 1");
        Assert.Equal(blocked, Steps(play).Length);
    }

    // Issue 6: from the wood of the main room into the tile of the kitchen, then the bedroom's bare floor (the default).
    [Fact]
    public void EachStepComesFromTheFloorsProfileOrTheDefault()
    {
        var play = Awake();
        Player.WarpTo(new Vector3(3f, 0f, 0f), 0f);
        play.Run("key W 3");   // to the fridge
        Player.WarpTo(new Vector3(-2f, 0f, 4.7f), 0f);
        play.Run("key W 1.5");
        string[] steps = Steps(play).Select(l => l.Substring(7, l.Length - 9)).ToArray();
        Assert.Equal(new[] { "Wood steps", "Tile steps", "Footstep" }, steps.Distinct());
        Assert.DoesNotContain(Steps(play).Zip(Steps(play).Skip(1)), p => p.First == p.Second);   // never one clip twice running
    }

    // Issue 7: strafing turns and sets back the armature, and DanielIKRig carries the hand targets along; the
    // over-the-shoulder shot of Глот's talk shows Daniel's head, hidden again once the talk is left.
    [Fact]
    public void TheRigFollowsTheBodyAndADialogueShotRevealsTheAvatar()
    {
        var play = Awake();
        Transform armature = Play.Find<Transform>("Armature"), hand = Play.Find<Transform>("Left Hand Target");
        Vector3 held = armature.InverseTransformPoint(hand.position);
        play.Run("key D 0.5");
        Assert.True(armature.localRotation.eulerAngles.y > 5f && armature.localPosition.z < -0.1f);
        Assert.Equal(0f, (armature.InverseTransformPoint(hand.position) - held).magnitude, 0.001f);

        play = new Play(Scenes.City).Run("wait 1");
        Renderer head = Play.Find<Renderer>("Head Mesh");
        Assert.True(head.forceRenderingOff);
        play.Run("key E", "wait 0.5");
        Assert.False(head.forceRenderingOff);
        play.Run("key Escape", "wait 1");
        Assert.True(head.forceRenderingOff);
    }
}
