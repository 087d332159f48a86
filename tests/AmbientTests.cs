/*
 * Drives loaded scenes through Play's scripted commands ("wait", "key", "drag") and checks the
 * ambient systems by what they leave behind: transform positions and yaws over time, animator
 * Speed floats, AudioSource volume and low-pass filter settings, material property block values
 * and the flat's grouped children. Load starts each test from a prepared scene one second in, and
 * Yaw and Block turn a transform or a renderer into a value that can be compared. The
 * frame-sampling tests count each sample as one 1/60 s step of the stub clock, so sample counts
 * convert straight to seconds. Two tests reach private static members of AudioOcclusion through
 * reflection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DontBuyMilk.Building;
using DontBuyMilk.City;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using UnityEngine;
using Xunit;

namespace DontBuyMilk.Tests;

// The ambient parts: traffic, the pedestrian, the lift's eye, voice occlusion, faces and the flat's layout.
public class AmbientTests
{
    /// <summary>
    /// Builds the scene with the given progress pairs and runs one second of frames before
    /// returning it, so every time asserted below counts from one second after the scene started.
    /// </summary>
    static Play Load(string scene, params (string field, object value)[] progress) => Play.Prepared(scene, progress).Run("wait 1");

    /// <summary>
    /// World yaw in degrees; checks that may cross the wrap at 360 compare it through
    /// Mathf.DeltaAngle.
    /// </summary>
    static float Yaw(Transform t) => t.rotation.eulerAngles.y;

    /// <summary>
    /// Copies the renderer's current property block into a fresh one and returns the raw value
    /// stored under the property's id; callers cast it to float or compare it with a Vector4.
    /// </summary>
    static object Block(Renderer renderer, string property)
    {
        var block = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(block);
        return block.values[Shader.PropertyToID(property)];
    }

    [Fact]
    public void TheVehicleCirclesItsOrbitAndSpins()
    {
        var play = Load(Scenes.City);
        Transform car = Play.Find<CityTraffic>().transform;
        Vector3 a = car.localPosition;
        float yaw = Yaw(car);
        play.Run("wait 3"); // a quarter of its 12 s round the 6 x 4 ellipse over (0, 8, 12), 30°/s spin
        Vector3 b = car.localPosition;
        // At angle θ the car sits at x = 6 cos θ, z = 12 + 4 sin θ; a quarter turn later x = −6
        // sin θ and z − 12 = 4 cos θ, which gives these two cross-checks on the unit circle.
        Assert.Equal(-(a.z - 12f) / 4f, b.x / 6f, 2);
        Assert.Equal(a.x / 6f, (b.z - 12f) / 4f, 2);
        // 30°/s × 3 s = 90°; DeltaAngle keeps the check right if the yaw wraps past 360.
        Assert.Equal(90f, Mathf.DeltaAngle(yaw, Yaw(car)), 1);
    }

    [Fact]
    public void TheLoopStartsAtItsOriginAndJumpsBackByTheWholeTravelAfterOneMinusPhase()
    {
        var play = Load(Scenes.City);
        var node = new GameObject("Loop car");
        node.transform.position = new Vector3(0f, 0f, 20f);
        // 8 m over 4 s is 2 m/s; with phase 0.25 the wrap comes after (1 − 0.25) × 4 = 3 s, at x
        // 6.
        node.AddComponent<CityTraffic>().Configure(new Vector3(8f, 0f, 0f), 4f, 0.25f, true, 30f);
        float X(string wait) { play.Run(wait); return node.transform.position.x; }
        Assert.Equal(1f, X("wait 0.5"), 2);   // 2 m/s from x 0, not from 0.25 × 8
        Assert.Equal(5.8f, X("wait 2.4"), 2);
        // 0.5 + 2.4 + 0.2 = 3.1 s: at 3 s it jumped back the full 8 m from 6 to −2, then moved 0.1
        // s × 2 m/s to −1.8.
        Assert.Equal(-1.8f, X("wait 0.2"), 2); // at 3 s it wrapped from +6 to -2
        // Although 30 is passed, the looping car keeps the identity rotation.
        Assert.Equal(Quaternion.identity, node.transform.rotation); // no spin on a loop
    }

    [Fact]
    public void ThePedestrianWalksItsFourMetresAndBackWithItsAnimator()
    {
        var play = Load(Scenes.City);
        var walker = Play.Find<CityPedestrian>().transform;
        var animator = walker.GetComponentInChildren<Animator>();
        play.Run("wait 2");
        // One second of Load plus two of wait is 3 s at 0.75 m/s from x 8, which gives 5.75; the 1
        // before the position is the decimal precision.
        Assert.Equal(8f - 0.75f * 3f, walker.position.x, 1);
        Assert.Equal(1f, animator.GetFloat("Speed"));
        play.Run("wait 3");
        // Four metres at 0.75 m/s take 5.33 s, so at 6 s it has stopped at x 4, within the 0.07 m
        // band.
        Assert.InRange(walker.position.x, 3.93f, 4.07f);
        Assert.Equal(0f, animator.GetFloat("Speed"));
        play.Run("wait 3");
        // At 9 s it has turned to yaw 90, facing +x, and is walking back.
        Assert.Equal(90f, Yaw(walker), 1);
        Assert.True(walker.position.x > 4.5f);
        Assert.Equal(1f, animator.GetFloat("Speed"));
    }

    [Fact]
    public void ThePedestrianPausesAtTheEndThenTurnsInPlaceAt210DegreesASecond()
    {
        var play = Load(Scenes.City);
        var walker = Play.Find<CityPedestrian>().transform;
        var animator = walker.GetComponentInChildren<Animator>();
        // Five seconds in, just before the 5.33 s arrival, so the samples catch the stop.
        play.Run("wait 4");
        var frames = new List<(float x, float yaw, float speed)>();
        for (int i = 0; i < 150; i++)
        {
            // The ranges below treat each sample as one 1/60 s frame, so 150 samples cover 2.5 s.
            play.Run("wait 0.0167");
            frames.Add((walker.position.x, Yaw(walker), animator.GetFloat("Speed")));
        }
        // stop is the first sample with Speed 0; turn is the first whose yaw has left 270, the
        // heading while walking toward −x.
        int stop = frames.FindIndex(f => f.speed == 0f), turn = frames.FindIndex(f => f.yaw != 270f);
        // go is the first sample after the stop where the walker has moved on in +x.
        int go = frames.FindIndex(stop, f => f.x > frames[stop].x);
        // 0.9 s × 60 = 54 frames, with a frame's slack either side.
        Assert.InRange(turn - stop, 53, 56); // 0.9 s still
        for (int i = stop + 1; i < frames.Count; i++)
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(frames[i - 1].yaw, frames[i].yaw)), 0f, 3.51f);
        // Through the pause and the whole turn, until go, he stays at the stop's x with Speed 0.
        Assert.All(frames.GetRange(stop, go - stop), f => Assert.Equal((frames[stop].x, 0f), (f.x, f.speed)));
        Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(frames[go].yaw, 90f)), 0f, 20f);
        // The frame before go is 20 ± 3.6° from 90 (one frame of turn), so walking starts on the
        // first frame within 20°, not later.
        Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(frames[go - 1].yaw, 90f)), 16.4f, 23.6f); // walks once within 20°
        Assert.Equal(1f, frames[go].speed);
    }

    [Fact]
    public void TheLiftsPupilFollowsDanielAcrossTheCabin()
    {
        var play = Load(Scenes.House, ("awake", true), ("chapter", BreadStory.Chapter.Landing), ("liftCalled", true), ("liftArrived", true));
        var player = Play.Find<PlayerController>();
        Transform pupil = Play.Find<Transform>("Lift eye").Find("Lift pupil");
        // Yaw 90 faces +x, toward the cabin at x 12.
        player.WarpTo(new Vector3(9.6f, 0f, 0f), 90f); // liftLanding
        play.Run("wait 0.2", "key E", "wait 2");
        // E at the landing moves him 2.4 m along x into the cabin.
        Assert.True(Vector3.Distance(new Vector3(12f, 0f, 0f), player.transform.position) < 0.01f); // liftCabin
        // The message argument prints the pupil position if the check fails.
        play.Run("key A 0.5", "wait 0.5"); // north: the eye's left (-x)
        Assert.True(pupil.localPosition.x < -0.15f, pupil.localPosition.ToString());
        // D for 1 s carries him past where A started, so the pupil must swing to the other side of
        // centre.
        play.Run("key D 1", "wait 0.5");
        Assert.True(pupil.localPosition.x > 0.15f, pupil.localPosition.ToString());
    }

    // Back from the market, the lobby with Ора's voiced line playing from her head (0, 1.6, -101.5) to Daniel's at (0, 1.7, -99).
    static (Play, AudioSource, AudioLowPassFilter) OraSpeaks()
    {
        // The chapter and returnedToStreet place the run after the ride home; Enter then puts him
        // in the lobby interior.
        var play = Load(Scenes.City, ("chapter", BreadStory.Chapter.Returning), ("returnedToStreet", true));
        Play.Find<DistrictInterior>().Enter();
        // E after 1.5 s starts Ора's voiced line; 0.3 s later it must be playing at volume 1, the
        // baseline that later ratios use.
        play.Run("wait 1.5", "key E", "wait 0.3");
        // The occlusion, the source and the filter sit on one object below the actor, so
        // GetComponent finds the other two from it.
        var occlusion = Play.Find<DialogueActor>("Ора").GetComponentInChildren<AudioOcclusion>();
        var voice = occlusion.GetComponent<AudioSource>();
        Assert.True(voice.isPlaying);
        Assert.Equal(1f, voice.volume);
        return (play, voice, occlusion.GetComponent<AudioLowPassFilter>());
    }

    [Fact]
    public void AVoiceBehindAWallIsMuffledAndClearsKeepingTheVolumeSetElsewhere()
    {
        var (play, voice, filter) = OraSpeaks();
        // Nothing stands between the two heads at first, so the filter is off.
        Assert.False(filter.enabled);
        var player = Play.Find<PlayerController>();
        player.WarpTo(new Vector3(0f, 0f, -3.5f), 180f); // the street: station and lobby walls between
        play.Run("wait 0.8");
        Assert.True(filter.enabled);
        // Fully blocked: cutoff 1200 Hz and volume 0.52 times the volume set on the source.
        Assert.Equal(1200f, filter.cutoffFrequency, 0);
        Assert.Equal(0.52f, voice.volume, 3);
        voice.volume = 0.5f;
        play.Run("wait 0.1");
        // 0.5 × 0.52 = 0.26: the occlusion scales a volume set from outside instead of replacing
        // it.
        Assert.Equal(0.26f, voice.volume, 3);
        player.WarpTo(new Vector3(0f, 0f, -99f), 180f);
        play.Run("wait 0.8");
        Assert.False(filter.enabled);
        Assert.Equal(22000f, filter.cutoffFrequency, 0);
        // Once clear, the filter is off, the cutoff is back at 22000 and the volume returns to the
        // outside 0.5, not to 1.
        Assert.Equal(0.5f, voice.volume, 3);

        // A voice readied while Ора is put away is not muffled by her own body once she is back.
        var ora = Play.Find<DialogueActor>("Ора");
        ora.gameObject.SetActive(false);
        // GetMethod returns null for a name it can't find, so a renamed method makes this call
        // throw.
        object Call(string method, params object[] args) => typeof(AudioOcclusion).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        // Both steps run while Ора is inactive; Prepare ties the pooled voice to her transform.
        var pooled = (AudioSource)Call("CreateVoice", ora.EyePoint);
        Call("Prepare", pooled, ora.transform);
        ora.gameObject.SetActive(true);
        pooled.clip = SceneKit.Clip("Ора voice", 4f);
        pooled.Play();
        play.Run("wait 0.3");
        // After 0.3 s of playing with Ора active again, her own body does not count as a wall.
        Assert.False(pooled.GetComponent<AudioLowPassFilter>().enabled);
    }

    [Fact]
    public void TheHeadRayWeighsHalfAndEachSideRayAQuarter()
    {
        var (play, voice, filter) = OraSpeaks();
        // Poles 1 m in front of the head; there the side rays run 0.144 m left and right of the middle one.
        GameObject Pole(float x) => SceneKit.Box("Pole", new Vector3(x, 1.5f, -100f), new Vector3(0.06f, 3f, 0.06f));
        void Muffled(float amount)
        {
            play.Run("wait 0.6");
            // The cutoff falls geometrically from 22000 to 1200 Hz as amount goes from 0 to 1
            // (22000 × √(1200/22000) ≈ 5138 Hz at 0.5, about 10632 Hz at 0.25), while the volume
            // falls linearly (0.76 at 0.5, 0.88 at 0.25).
            Assert.Equal(22000f * Mathf.Pow(1200f / 22000f, amount), filter.cutoffFrequency, 0);
            Assert.Equal(Mathf.Lerp(1f, 0.52f, amount), voice.volume, 3);
        }
        GameObject middle = Pole(0f);
        // Only the head ray is blocked: half.
        Muffled(0.5f);
        UnityEngine.Object.Destroy(middle);
        Pole(0.144f);
        // Only one side ray is blocked: a quarter.
        Muffled(0.25f);
        Pole(-0.144f);
        // Both side rays: 0.25 + 0.25.
        Muffled(0.5f);
        Pole(0f);
        // All three rays: 0.5 + 0.25 + 0.25 = 1.
        Muffled(1f);
    }

    [Fact]
    public void AFaceBlinksTalksFollowsItsGazeAndShowsExpressions()
    {
        var play = Load(Scenes.City);
        CharacterFace2D face = Play.Find<DialogueActor>("Глот").face;
        Renderer[] parts = face.FacialRenderers; // eyes, mouth, brows
        // E starts Глот's dialogue, which switches the mouth to Talking.
        play.Run("key E");
        Assert.Equal(CharacterFace2D.MouthControl.Talking, face.mouthControl);
        var eye = new List<float>();
        var mouth = new List<float>();
        for (int i = 0; i < 360; i++) // blinks come every 2.5 to 6 s
        {
            play.Run("wait 0.0167");
            // Eye and mouth _Frame are read every frame; 360 frames cover 6 s, the longest gap
            // between blinks.
            eye.Add((float)Block(parts[0], "_Frame"));
            mouth.Add((float)Block(parts[2], "_Frame"));
        }
        int shut = eye.FindIndex(f => f > 1.5f); // about 0.08 s into a 0.16 s blink
        // At most 351 keeps shut + 8 inside the 360 samples.
        Assert.InRange(shut, 0, 351);
        // Eight frames (0.13 s) after mid-blink is past the end of the 0.16 s blink, so the eye
        // frame is back at 0.
        Assert.Equal(0f, eye[shut + 8]);
        // While talking, the mouth frame peaks between 1 and 2.
        Assert.InRange(mouth.Max(), 1f, 2f);

        face.gaze = new Vector2(0.5f, -0.25f);
        play.Run("wait 0.1");
        // The Vector2 gaze is stored as a Vector4 with z and w at 0, the conversion the Vectors
        // stub defines.
        Assert.Equal(new Vector4(0.5f, -0.25f, 0f, 0f), Block(parts[1], "_Gaze"));
        face.SetExpression(CharacterFace2D.Expression.Surprised);
        // No wait here: SetExpression writes the blocks at once.
        Assert.Equal(2.72f, (float)Block(parts[2], "_Frame"), 3);
        Assert.Equal(1f, Block(parts[0], "_EyeWide"));
        Assert.Equal(1f, Block(parts[4], "_BrowRaise"));
    }

    [Fact]
    public void TheFlatListsItsWallsFloorsCeilingsAndProps()
    {
        Load(Scenes.House, ("awake", true));
        var flat = Play.Find<ApartmentLayout>();
        Assert.Equal(9, flat.Walls.Count());
        Assert.Equal(new[] { "Main room floor", "Bedroom floor", "Kitchen floor" }, flat.Floors.Select(f => f.name));
        Assert.Equal(new[] { "Ceiling", "Loft" }, flat.Ceilings.Select(f => f.name));
        string[] props = flat.Props.Select(p => p.name).ToArray();
        // 9 walls + 3 floors + 2 ceilings = 14, so every other child of the flat counts as a prop.
        Assert.Equal(flat.transform.childCount - 14, props.Length);
        Assert.Contains("Kitchen lamp", props);
        Assert.DoesNotContain("Wall", props);
    }
}
