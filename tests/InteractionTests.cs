using System.Linq;
using DontBuyMilk.Building;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Xunit;

namespace DontBuyMilk.Tests;

public class InteractionTests
{

    // House after waking: the cursor is captured and Daniel is free.
    static Play Awake() => new Play(Scenes.House).Run("wait 5.2", "key E", "wait 5");

    // Daniel's feet at `feet`, turned to `yaw` and looking `pitch` degrees down by mouse (0.1° a pixel at 100 %).
    static void Stand(Play play, Vector3 feet, float yaw, float pitch = 0f)
    {
        var player = Play.Find<PlayerController>();
        player.transform.position = feet;
        float turn = Mathf.DeltaAngle(player.transform.eulerAngles.y, yaw);
        float down = Mathf.DeltaAngle(0f, player.GameplayCamera.transform.localRotation.eulerAngles.x);
        play.Run($"mouse {Mathf.RoundToInt(turn * 10f)} {Mathf.RoundToInt((down - pitch) * 10f)}", "wait 0.3");
    }

    // The action on the reticle's E row, null while it is hidden.
    static string Prompt()
    {
        var reticle = Play.Find<InteractionReticle>();
        var row = (RectTransform)Play.Field(reticle, "interactRow");
        return row != null && row.gameObject.activeInHierarchy ? ((TMP_Text)Play.Field(reticle, "interactLabel")).text : null;
    }

    static readonly Vector3 LampSwitchStance = new(0.5f, 0f, 2.9f);

    [Fact]
    public void EUsesTheInteractableInReachThatTheReticleOffers()
    {
        var play = Awake();
        var toggle = Play.Find<InteractionToggle>();
        var use = toggle.GetComponent<Interactable>();
        Stand(play, LampSwitchStance, 0f, 22f);
        Assert.Equal("Лампа", Prompt());
        play.Run("key E");
        Assert.True(toggle.IsOn);

        Stand(play, LampSwitchStance - new Vector3(0f, 0f, 2f), 0f, 9f); // 3 m off, beyond reach 2.7
        Assert.Null(Prompt());
        play.Run("key E");
        Assert.True(toggle.IsOn);

        Stand(play, LampSwitchStance, 0f, 22f);
        var wall = SceneKit.Box("Blocker", new Vector3(0.5f, 1.5f, 3.4f), new Vector3(0.6f, 0.6f, 0.05f));
        play.Run("wait 0.1", "key E");
        Assert.Null(Prompt());
        Assert.True(toggle.IsOn);
        Object.Destroy(wall);

        SceneKit.Set(use, "useOnce", true);
        use.ResetUse();
        play.Run("wait 0.1", "key E", "wait 0.1", "key E");
        Assert.False(toggle.IsOn); // turned off by the first E only
        Assert.Null(Prompt());
        use.ResetUse();
        use.enabled = false;
        play.Run("key E");
        Assert.False(toggle.IsOn);
    }

    [Fact]
    public void ACharacterWithAConversationOffersATalkOnE()
    {
        var play = new Play(Scenes.City).Run("wait 1");
        Transform walker = Play.Find<DialogueConversation>("Pedestrian").transform;
        Stand(play, walker.position - new Vector3(1.8f, 0f, 0f), 90f); // in his way as he walks west
        Assert.Equal("Поговорить", Prompt());
        play.Run("key E", "wait 1");
        Assert.True(Play.Find<DialogueDirector>().IsPlaying);
        Assert.True(play.Saw("Не стой на дороге"));
    }

    // The third cabinet's drawer (keepsake 2) from in front of it, looking down at its front.
    static InteractionSlide AtDrawer(Play play)
    {
        Stand(play, new Vector3(-1.5f, 0f, -2.5f), 180f, 52f);
        return Play.Find<InteractionSlide>("Drawer 3");
    }

    [Fact]
    public void ADrawerIsDraggedOpenWithItsSoundsAndItsKeepsakeTakenOnlyThen()
    {
        var play = Awake();
        var drawer = AtDrawer(play);
        var keepsake = drawer.GetComponentInChildren<MilkKeepsake>();
        keepsake.PickUp();
        play.Run("wait 0.5");
        Assert.False(play.Saw("Вернусь к этому чуть позже."));

        play.Run("drag 0 -200", "wait 0.5");
        Assert.True(drawer.IsOpen);
        Assert.True(play.Saw("sound: Drawer pull"));
        Assert.False(Play.Find<PlayerController>().IsLookInputBlocked); // the button let go, so did the grab
        play.Run("key E", "wait 0.5");
        Assert.True(play.Saw("Фотоальбом. Вернусь к этому чуть позже."));

        play.Run("drag 0 400", "wait 0.5");
        Assert.False(drawer.IsOpen);
        Assert.True(play.Saw("sound: Drawer push") && play.Saw("sound: Drawer close"));
    }

    [Fact]
    public void AGrabHoldsUpToHalfAMetrePastReachAndADrawerStopsAtABox()
    {
        var play = Awake();
        var drawer = AtDrawer(play);
        var player = Play.Find<PlayerController>();
        InputState.SetMouseButton(true); // held across frames, as `drag` holds it
        play.Run("wait 0.1");
        Assert.True(player.IsLookInputBlocked);
        // The camera 3.0 m from the drawer's nearest point (reach 2.7 + 0.6 = 3.3): still held, still dragging.
        player.transform.position = new Vector3(-1.5f, 0f, -0.48f);
        play.Run("mouse 0 -60", "wait 0.3");
        Assert.True(player.IsLookInputBlocked);
        Assert.InRange((float)Play.Field(drawer, "progress"), 0.3f, 0.9f);
        player.transform.position = new Vector3(-1.5f, 0f, 0.1f); // 3.5 m: let go
        play.Run("wait 0.1");
        InputState.SetMouseButton(false);
        Assert.False(player.IsLookInputBlocked);
        Assert.Null(Play.Field(Play.Find<PlayerInteraction>(), "grabbed"));

        // Closed again, it opens only up to a box standing 0.1 m in front of it, unless told to ignore the box.
        drawer.Close();
        play.Run("wait 1");
        var box = SceneKit.Box("Crate", new Vector3(-1.5f, 0.65f, -3.13f), new Vector3(0.6f, 0.2f, 0.2f)).GetComponent<Collider>();
        drawer.Open();
        play.Run("wait 1");
        Assert.InRange(drawer.transform.position.z + 0.25f, -3.34f, -3.226f); // its front short of the box's -3.23
        drawer.Configure(new Vector3(0f, 0f, 0.35f), new[] { box });
        drawer.Open();
        play.Run("wait 1");
        Assert.True(drawer.IsOpen);
    }

    [Fact]
    public void TheBedroomDoorSwingsByTheStorysToggleAndByDragging()
    {
        var play = Awake();
        var door = Play.Find<DragDoor>("Bedroom door");
        Stand(play, new Vector3(-2f, 0f, 2.9f), 0f);
        play.Run("drag 0 200", "wait 0.5");
        Assert.Equal(0f, door.Angle); // locked until the photo: not grabbed, so the mouse turned the view up
        Assert.True(Play.Find<PlayerController>().GameplayCamera.transform.forward.y > 0.2f);

        Stand(play, new Vector3(-2f, 0f, 2.9f), 0f);
        var story = Play.Find<BreadStory>();
        story.TakePhoto();
        door.enabled = true; // as taking the photo unlocks it
        play.Run("key E", "wait 1");
        Assert.Equal(-100f, door.Angle, 0.5f);
        story.TryBedroomDoor(); // E's listener, with the leaf now out of sight
        play.Run("wait 1");
        Assert.Equal(0f, door.Angle, 0.5f);
        play.Run("drag 0 200", "wait 0.5");
        Assert.InRange(door.Angle, -100f, -50f);
    }

    [Fact]
    public void ADistrictDoorLetsDanielThroughOnlyOnceOpenPast50Degrees()
    {
        var play = new Play(Scenes.City).Run("wait 1");
        var player = Play.Find<PlayerController>();
        var door = Play.Find<DragDoor>("Lift station door");
        Play.Find<DistrictInterior>().Enter();
        play.Run("wait 1");
        Assert.True(player.transform.position.z > -5f); // the lobby opens only after the ride home
        Play.SetRun(("chapter", BreadStory.Chapter.Returning), ("returnedToStreet", true));
        Play.Find<BreadStory>().Remind();
        Stand(play, new Vector3(0f, 0f, -4f), 180f);
        play.Run("key W 1.5", "wait 1");
        Assert.True(player.transform.position.z > -5f); // the shut door stops him
        play.Run("drag 0 250", "key W 1.5", "wait 1.5");
        Assert.InRange(door.Angle, 50f, 100f);
        Assert.True(player.transform.position.z < -90f); // in the lobby

        // Leaving: standing past the lobby door's line, he goes out only once it has swung 50°.
        var exit = Play.Find<DragDoor>("Lobby door");
        var story = Play.Find<BreadStory>();
        player.transform.position = new Vector3(0f, 0f, -97.3f);
        play.Run("wait 1");
        Assert.False((bool)Play.Field(story, "busy"));
        exit.Open();
        for (int frame = 0; frame < 120 && !(bool)Play.Field(story, "busy"); frame++) play.Run("wait 0.017");
        Assert.InRange(Mathf.Abs(exit.Angle), 50f, 65f);
    }

    [Fact]
    public void ALightSwitchFlipsItsLinkedLampsTogetherOrTheNearestLamp()
    {
        var play = Awake();
        Light west = Play.Find<Light>("Ceiling lamp west"), east = Play.Find<Light>("Ceiling lamp east"), kitchen = Play.Find<Light>("Kitchen lamp");
        west.enabled = false;
        Stand(play, new Vector3(-0.5f, 0f, 2.9f), 0f, 22f);
        play.Run("click", "wait 0.1");
        Assert.False(west.enabled || east.enabled); // one was on: all go off
        play.Run("click", "wait 0.1");
        Assert.True(west.enabled && east.enabled);

        // No links: the nearest point or spot lamp of the flat within 4.5 m (the ceiling lamps are 5 m off).
        Stand(play, new Vector3(4.5f, 0f, 5.1f), 180f, 22f);
        kitchen.type = (LightType)1; // Unity's Directional, which the stand-in leaves unnamed
        play.Run("click", "wait 0.1");
        Assert.True(kitchen.enabled);
        kitchen.type = LightType.Spot;
        kitchen.transform.position += Vector3.up * 3f; // 4.9 m off
        play.Run("click", "wait 0.1");
        Assert.True(kitchen.enabled && east.enabled);
        kitchen.transform.position -= Vector3.up * 3f;
        play.Run("click", "wait 0.1");
        Assert.False(kitchen.enabled);
        Assert.True(east.enabled && west.enabled);
    }

    [Fact]
    public void TheLampToggleSwitchesItsPartsAndARepeatedStateFiresNothing()
    {
        var play = Awake();
        var toggle = Play.Find<InteractionToggle>();
        GameObject bulb = ((GameObject[])Play.Field(toggle, "activeWhenOn"))[0];
        Light light = ((Light[])Play.Field(toggle, "lights"))[0];
        Transform lever = (Transform)Play.Field(toggle, "lever");
        int on = 0, off = 0;
        ((UnityEvent)Play.Field(toggle, "onTurnedOn")).AddListener(() => on++);
        ((UnityEvent)Play.Field(toggle, "onTurnedOff")).AddListener(() => off++);
        Assert.False(bulb.activeSelf || light.enabled);

        Stand(play, LampSwitchStance, 0f, 22f);
        play.Run("key E");
        Assert.True(bulb.activeSelf && light.enabled);
        Assert.Equal(20f, lever.localRotation.eulerAngles.x, 0.01f);
        toggle.TurnOn();
        Assert.Equal((1, 0), (on, off));
        play.Run("wait 0.1", "key E");
        Assert.False(bulb.activeSelf || light.enabled);
        Assert.Equal(0f, lever.localRotation.eulerAngles.x, 0.01f);
        toggle.SetOn(false);
        Assert.Equal((1, 1), (on, off));
    }
}
