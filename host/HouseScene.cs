using DontBuyMilk.Building;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Story;
using UnityEngine;
using UnityEngine.Events;
using static DontBuyMilk.Host.SceneKit;
using Role = DontBuyMilk.Story.BreadStoryPoint.Role;

namespace DontBuyMilk.Host;

// Daniel's flat and the landing outside it (chapters Home, Landing, Final). Metres; the floor's top is y 0,
// ceilings at 2.8, +z north, yaw 0 faces north and 90 east; the camera is 1.7 above the feet.
// Main room  x -5..5, z -4..4 (wood steps). Bedroom x -5..1, z 4..8 (default steps), door x -2.6..-1.4 in the
//   wall z 4, a loft ceiling at y 1.35..1.45 over x -5..-3, z 6..8. Kitchen x 1..5, z 4..8 (tile steps), open at
//   x 2..4. Flat door x 5, z -0.6..0.6. Landing x 5..11, z -4..4; lift cabin x 11..13.5, z -1.25..1.25.
// Bed x -4.9..-3.7, z -1.1..1.1 (Bed); bedStart (-3, 0, 0) yaw 90, facing the TV (Mother) x -0.95..-0.65,
//   y 0.5..1.9, z -0.6..0.6, 2 m ahead. The news walks Daniel to photoStance (-3.5, 0, -2.5) yaw 180, facing the
//   photo (Photo) at (-3.5, 1.05, -3.7) on the first cabinet.
// Seven cabinets along the south wall at x -3.5 + i (keepsake i, 1 m apart: strafe with `key A 0.65`): drawer
//   front z -3.33 (slides 0.35 north), y 0.55..0.75, keepsake on the drawer under a top plate at y 0.86. From
//   (x, 0, -2.5) yaw 180 looking 55° down (`mouse 0 -230` after the photo walk, which leaves the view 30° down) the same view grabs the closed drawer
//   (`drag 0 -200` pulls it) and then hits the keepsake (E).
// Switches 1.3 high (look 22° down from 1 m): on the wall z 4 facing south the light switch (x -0.5, two ceiling
//   lamps) and the floor lamp's toggle (x 0.5, lamp at (-4.2, 0, 3.2)); the kitchen switch (4.5, 1.3, 4.12) facing
//   north, no links (finds the kitchen lamp). Fridge (Fridge) x 2.6..3.4, z 7.2..7.9, door hinged at x 2.6;
//   milk on the table (FinalBread) at (1.8, 0.9, 6.5). Smart home (News) at (4.92, 1.5, 2) facing west.
// Landing: homeLanding (9, 0, 0) yaw -90 facing the flat door; liftLanding (9.6, 0, 0) yaw 90 facing the lift doors (LiftRide)
//   at x 10.95, call button (Lift) at (10.87, 1.4, -1); Тири (Neighbor) at (9.8, 0, 2.6), yaw -120.
//   Cabin: liftCabin (12, 0, 0) yaw 90 facing the lift's eye (E talks) at (13.35, 1.6, 0).
// Memory stages far off: summer (0, 0, -60), winter (30, 0, -60).
public static class HouseScene
{
    public static void Build()
    {
        Gameplay g = BuildGameplay(new Vector3(-3f, 0f, 0f), 90f);
        BreadStory story = NewStory(g, true);
        var flat = new GameObject("Flat").AddComponent<ApartmentLayout>().transform;
        Transform landing = new GameObject("Landing").transform;

        // Floors (two with their own steps), walls and ceilings.
        Floor("Main room floor", new Rect(-5f, -4f, 10f, 8f), flat, Steps("Wood steps"));
        Floor("Bedroom floor", new Rect(-5f, 4f, 6f, 4f), flat);
        Floor("Kitchen floor", new Rect(1f, 4f, 4f, 4f), flat, Steps("Tile steps"));
        Floor("Ceiling", new Rect(-5f, -4f, 10f, 12f), flat, null, 2.8f);
        Floor("Loft", new Rect(-5f, 6f, 2f, 2f), flat, null, 1.35f);
        Wall(flat, -5, -4, 5, -4); Wall(flat, -5, -4, -5, 8); Wall(flat, -5, 8, 5, 8);
        Wall(flat, 5, -4, 5, -0.6f); Wall(flat, 5, 0.6f, 5, 8);
        Wall(flat, -5, 4, -2.6f, 4); Wall(flat, -1.4f, 4, 2, 4); Wall(flat, 4, 4, 5, 4); Wall(flat, 1, 4, 1, 8);
        Box("Landing floor", new Vector3(9.25f, -0.05f, 0f), new Vector3(8.5f, 0.1f, 8f), landing);
        Box("Landing ceiling", new Vector3(9.25f, 2.85f, 0f), new Vector3(8.5f, 0.1f, 8f), landing);
        Wall(landing, 5, -4, 11, -4); Wall(landing, 5, 4, 11, 4); Wall(landing, 11, -4, 11, -0.6f); Wall(landing, 11, 0.6f, 11, 4);
        Wall(landing, 11, 1.25f, 13.5f, 1.25f); Wall(landing, 11, -1.25f, 13.5f, -1.25f); Wall(landing, 13.5f, -1.25f, 13.5f, 1.25f);

        // Waking: the bed, where Daniel stands up and the pillow view he rises from.
        Set(story, "wake", Point(story, Role.Bed, "Bed", new Vector3(-4.3f, 0.25f, 0f), new Vector3(1.2f, 0.5f, 2.2f), flat, "Встать"));
        Set(story, "bedStart", Node("Bed start", new Vector3(-3f, 0f, 0f), null, 90f).transform);
        var pillow = Node("Pillow shot", new Vector3(-4.5f, 0.75f, 0f)).AddComponent<DialogueShot>();
        pillow.transform.rotation = Quaternion.Euler(-50f, 90f, 0f);
        pillow.fieldOfView = 60f;
        Set(story, "wakePillow", pillow);

        // The TV faces the bed (its set's +z points at the room); the receiver and the Earth screen sit on its glass.
        Transform tv = Node("Television", new Vector3(-0.8f, 0f, 0f), flat, -90f).transform;
        Point(story, Role.Mother, "TV", new Vector3(0f, 1.2f, 0f), new Vector3(1.2f, 1.4f, 0.3f), tv, "Смотреть телевизор");
        GameObject receiver = Shape("Television receiver", new Vector3(0f, 1.2f, 0.17f), new Vector3(0.9f, 0.6f, 0.02f), tv);
        receiver.GetComponent<Renderer>().sharedMaterial.mainTexture = new Texture2D(96, 72) { name = "Receiver face" }; // TelevisionMouth's size
        Set(story, "televisionAlien", receiver);
        Set(story, "portraitScreen", Shape("Earth screen", new Vector3(0f, 1.2f, 0.16f), new Vector3(0.9f, 0.6f, 0.02f), tv));
        foreach (string clip in new[] { "motherTuningCup", "motherTuningMemory", "motherTuningCall", "motherGreeting", "motherCupMessage" })
            Set(story, clip, Clip("Mother " + clip.Substring(6), 4f));
        Set(story, "televisionStatic", Clip("TV static", 2f));

        // The photo on the first cabinet, and where Daniel walks to take it.
        BreadStoryPoint photo = Point(story, Role.Photo, "Mother photo", new Vector3(-3.5f, 1.05f, -3.7f), new Vector3(0.2f, 0.3f, 0.04f), flat, "Взять фотографию");
        Set(story, "paperPhoto", photo.gameObject);
        Set(story, "motherPhotoInteraction", photo.GetComponent<Interactable>());
        Set(story, "photoFocus", Node("Photo focus", new Vector3(-3.5f, 1.05f, -3.68f)).transform);
        Set(story, "photoStance", Node("Photo stance", new Vector3(-3.5f, 0f, -2.5f), null, 180f).transform);

        // Seven cabinets, each with a drawer holding keepsake i.
        AudioClip pull = Clip("Drawer pull", 0.5f), push = Clip("Drawer push", 0.5f), shut = Clip("Drawer close", 0.4f);
        for (int i = 0; i < 7; i++)
        {
            float x = -3.5f + i;
            Box($"Cabinet {i + 1} top", new Vector3(x, 0.88f, -3.6f), new Vector3(0.7f, 0.04f, 0.56f), flat);
            GameObject drawer = Box($"Drawer {i + 1}", new Vector3(x, 0.65f, -3.58f), new Vector3(0.6f, 0.2f, 0.5f), flat);
            drawer.AddComponent<Rigidbody>();
            var slide = drawer.AddComponent<InteractionSlide>();
            slide.Configure(new Vector3(0f, 0f, 0.35f), null);
            Set(slide, "playDrawerSounds", true);
            Set(slide, "drawerPullSound", pull); Set(slide, "drawerPushSound", push); Set(slide, "drawerCloseSound", shut);
            GameObject item = Box(MilkFlashbacks.ItemNames[i], new Vector3(0f, 0.15f, 0.03f), new Vector3(0.4f, 0.1f, 0.2f), drawer.transform);
            var keepsake = item.AddComponent<MilkKeepsake>();
            Set(keepsake, "story", story); Set(keepsake, "index", i); Set(keepsake, "drawer", slide);
            Use(item, "Взять", keepsake.PickUp);
        }
        Set(story, "flashbacks", Flashbacks(story.gameObject));

        // Doors: the bedroom's (locked until the photo), the flat's (the FlatDoor point), the fridge's.
        DragDoor bedroom = Door("Bedroom door", new Vector3(-2.6f, 0f, 4f), new Vector3(0.6f, 1.05f, 0f), new Vector3(1.2f, 2.1f, 0.06f), flat, -100f);
        Use(bedroom.gameObject, "Открыть дверь", story.TryBedroomDoor);
        Set(story, "bedroomDoor", bedroom);
        DragDoor flatDoor = Door("Flat door", new Vector3(5f, 0f, -0.6f), new Vector3(0f, 1.05f, 0.6f), new Vector3(0.06f, 2.1f, 1.2f), flat, 100f);
        Point(story, Role.FlatDoor, flatDoor.gameObject, "Выйти");
        Set(story, "flatDoor", flatDoor);

        GameObject fridge = Box("Fridge", new Vector3(3f, 0.9f, 7.55f), new Vector3(0.8f, 1.8f, 0.7f), flat);
        Set(story, "fridgeDoor", Door("Fridge door", new Vector3(-0.4f, -0.9f, -0.38f), new Vector3(0.4f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.05f), fridge.transform, 100f));
        GameObject eyes = Shape("Fridge eyes", new Vector3(0f, 0.4f, -0.3f), new Vector3(0.3f, 0.08f, 0.02f), fridge.transform);
        eyes.SetActive(false);
        Set(story, "fridgeEyes", eyes);
        Point(story, Role.Fridge, fridge, "Открыть холодильник",
            Talk("Fridge talk", fridge.transform, g.director, "Холодильник", "Закрой потом. Молоко у меня кончилось ещё при прошлом владельце.", null, story.FinishFridge));

        // The kitchen table with the milk of the ending (shown once the memory is sold).
        Box("Kitchen table", new Vector3(1.8f, 0.375f, 6.5f), new Vector3(1f, 0.75f, 0.8f), flat);
        Set(story, "homeBread", Point(story, Role.FinalBread, "Earth milk", new Vector3(1.8f, 0.9f, 6.5f), new Vector3(0.12f, 0.3f, 0.12f), flat, "Попробовать молоко").gameObject);

        // The smart home's panel and face by the door, and the lamp its party lights.
        GameObject panel = Point(story, Role.News, "Smart home", new Vector3(4.92f, 1.5f, 2f), new Vector3(0.8f, 0.6f, 0.06f), flat, "Разбудить умный дом", -90f).gameObject;
        Set(story, "smartFace", Label("Smart home face", panel.transform));
        var party = Node("Party lamp", new Vector3(-2f, 2.5f, -2f), flat).AddComponent<Light>();
        party.enabled = false;
        Set(story, "partyLamp", party);

        // Lights: two ceiling lamps on one switch, a kitchen lamp found by the switch without links, a floor lamp toggle.
        Light[] ceiling = { Lamp("Ceiling lamp west", new Vector3(-2f, 2.6f, 0f), flat), Lamp("Ceiling lamp east", new Vector3(2f, 2.6f, 0f), flat) };
        Box("Light switch", new Vector3(-0.5f, 1.3f, 3.88f), new Vector3(0.1f, 0.15f, 0.04f), flat).AddComponent<ApartmentLightSwitch>().SetLinkedLights(ceiling);
        Lamp("Kitchen lamp", new Vector3(3f, 2.6f, 6f), flat);
        Box("Kitchen switch", new Vector3(4.5f, 1.3f, 4.12f), new Vector3(0.1f, 0.15f, 0.04f), flat).AddComponent<ApartmentLightSwitch>();
        GameObject floorLamp = Box("Floor lamp", new Vector3(-4.2f, 0.8f, 3.2f), new Vector3(0.3f, 1.6f, 0.3f), flat);
        GameObject bulb = Shape("Floor lamp bulb", new Vector3(0f, 0.85f, 0f), new Vector3(0.2f, 0.2f, 0.2f), floorLamp.transform);
        GameObject lampSwitch = Box("Lamp switch", new Vector3(0.5f, 1.3f, 3.88f), new Vector3(0.1f, 0.15f, 0.04f), flat);
        var toggle = lampSwitch.AddComponent<InteractionToggle>();
        Set(toggle, "activeWhenOn", new[] { bulb });
        Set(toggle, "lights", new[] { Lamp("Floor lamp light", new Vector3(0f, 0.9f, 0f), floorLamp.transform) });
        Set(toggle, "lever", Shape("Lever", new Vector3(0f, 0f, -0.03f), new Vector3(0.04f, 0.08f, 0.02f), lampSwitch.transform).transform);
        Use(lampSwitch, "Лампа", toggle.Toggle);

        // The landing: lift, its cabin and eye, the neighbour and his ending variants.
        Set(story, "homeLanding", Node("Home landing", new Vector3(9f, 0f, 0f), null, -90f).transform);
        Set(story, "liftLanding", Node("Lift landing", new Vector3(9.6f, 0f, 0f), null, 90f).transform);
        Set(story, "liftCabin", Node("Lift cabin", new Vector3(12f, 0f, 0f), null, 90f).transform);
        Set(story, "liftWait", 6f);
        Point(story, Role.Lift, "Lift button", new Vector3(10.87f, 1.4f, -1f), new Vector3(0.05f, 0.4f, 0.3f), landing, "Вызвать лифт");
        Point(story, Role.LiftRide, "Lift doors", new Vector3(10.95f, 1.05f, 0f), new Vector3(0.1f, 2.1f, 1.2f), landing, "Лифт");
        GameObject eye = Node("Lift eye", new Vector3(13.35f, 1.6f, 0f), landing, 90f);
        Box("Lift eye white", Vector3.zero, new Vector3(0.6f, 0.4f, 0.06f), eye.transform);
        Use(eye, "Говорить с лифтом", story.UseLiftCabin);
        Set(story, "liftEye", eye);
        Set(story, "liftPupil", Shape("Lift pupil", new Vector3(0f, 0f, -0.05f), new Vector3(0.15f, 0.15f, 0.02f), eye.transform).transform);

        GameObject tiri = Solid("Тири", new Vector3(9.8f, 0.9f, 2.6f), new Vector3(0.5f, 1.8f, 0.4f), landing, -120f);
        DialogueActor neighbor = Character(tiri, true);
        Point(story, Role.Neighbor, tiri, "Поговорить", null, null,
            Talk("Тири glad", tiri.transform, g.director, "Тири", "Вернулся! Заходи вечером, чайник уже стоит.", neighbor, () => story.ChangeAttitude(Role.Neighbor, 1)),
            Talk("Тири plain", tiri.transform, g.director, "Тири", "А, это ты. Молоко купил? Ну и хорошо.", neighbor, () => story.ChangeAttitude(Role.Neighbor, 0)),
            Talk("Тири cold", tiri.transform, g.director, "Тири", "Мне обязательно знать? Вот и мне не обязательно.", neighbor, () => story.ChangeAttitude(Role.Neighbor, -1)));
    }

    // --- Shared with CityScene ---

    internal static BreadStory NewStory(Gameplay g, bool apartment)
    {
        var node = new GameObject("Story");
        var view = node.AddComponent<BreadStoryView>();
        Set(view, "motherPortrait", new Texture2D(80, 100) { name = "Mother portrait" });
        var story = node.AddComponent<BreadStory>();
        Set(story, "apartment", apartment);
        Set(story, "player", g.player);
        Set(story, "director", g.director);
        Set(story, "view", view);
        Set(g.pause, "story", story);
        return story;
    }

    // A box turned by yaw about its centre.
    internal static GameObject Solid(string name, Vector3 center, Vector3 size, Transform parent, float yaw = 0f)
    {
        GameObject box = Box(name, center, size, parent);
        box.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        return box;
    }

    // A box seen but not touched.
    internal static GameObject Shape(string name, Vector3 center, Vector3 size, Transform parent)
    {
        GameObject box = Box(name, center, size, parent);
        box.GetComponent<BoxCollider>().enabled = false;
        return box;
    }

    // E on the target (its colliders go to the Interactable layer) runs the action, as a scene's onInteract listener.
    internal static Interactable Use(GameObject target, string prompt, UnityAction action)
    {
        if (!target.TryGetComponent(out Interactable interactable)) interactable = target.AddComponent<Interactable>();
        var onInteract = new UnityEvent();
        onInteract.AddListener(action);
        Set(interactable, "prompt", prompt);
        Set(interactable, "onInteract", onInteract);
        foreach (Collider collider in target.transform.GetComponentsInChildren<Collider>(true))
            collider.gameObject.layer = Scenes.InteractableLayer;
        return interactable;
    }

    internal static BreadStoryPoint Point(BreadStory story, Role role, GameObject target, string prompt, params DialogueConversation[] variants)
    {
        var point = target.AddComponent<BreadStoryPoint>();
        point.Configure(story, role, variants);
        Use(target, prompt, point.Use);
        return point;
    }

    internal static BreadStoryPoint Point(BreadStory story, Role role, string name, Vector3 center, Vector3 size, Transform parent, string prompt, float yaw = 0f)
        => Point(story, role, Solid(name, center, size, parent, yaw), prompt);

    // A hinge at `hinge` turning a leaf box; a positive angle swings the leaf's +x side toward -z.
    internal static DragDoor Door(string name, Vector3 hinge, Vector3 leafCenter, Vector3 leafSize, Transform parent, float openAngle)
    {
        GameObject node = Node(name, hinge, parent);
        Box(name + " leaf", leafCenter, leafSize, node.transform);
        var door = node.AddComponent<DragDoor>();
        Set(door, "openAngle", openAngle);
        return door;
    }

    // A 1.8 m figure box gets a head at 1.6 m, an Animator and, if asked, a 2D face on the head's +z side (its
    // voice, muffled by walls, is made by DialogueActor.Speak when it first speaks a clip).
    internal static DialogueActor Character(GameObject body, bool face)
    {
        var actor = body.AddComponent<DialogueActor>();
        actor.animator = body.AddComponent<Animator>();
        actor.head = Node("Head", new Vector3(0f, 0.7f, 0f), body.transform).transform;
        if (!face) return actor;
        actor.face = actor.head.gameObject.AddComponent<CharacterFace2D>();
        Renderer Part(string name, float x, float y) => Shape(name, new Vector3(x, y, 0.2f), new Vector3(0.06f, 0.03f, 0.01f), actor.head).GetComponent<Renderer>();
        actor.face.Configure(Part("Left eye", -0.06f, 0.03f), Part("Right eye", 0.06f, 0.03f), Part("Mouth", 0f, -0.07f),
            body.GetComponent<Renderer>(), Part("Left brow", -0.06f, 0.08f), Part("Right brow", 0.06f, 0.08f));
        return actor;
    }

    // A conversation in its plainest form: one line of the "npc" role, and a signal cue on leaving it.
    internal static DialogueConversation Talk(string name, Transform parent, DialogueDirector director, string speaker,
        string text, DialogueActor actor = null, UnityAction signal = null)
    {
        var conversation = Node(name, Vector3.zero, parent).AddComponent<DialogueConversation>();
        conversation.dialogue = Asset(name, text);
        conversation.director = director;
        conversation.actors.Add(new DialogueConversation.ActorBinding { id = "npc", displayName = speaker, actor = actor });
        if (signal == null) return conversation;
        conversation.dialogue.lines[0].onExit.Add(new DialogueAsset.Cue { kind = DialogueAsset.CueKind.Signal, actor = "", name = "done" });
        var binding = new DialogueConversation.SignalBinding { actor = "", name = "done" };
        binding.action.AddListener(signal);
        conversation.signals.Add(binding);
        return conversation;
    }

    internal static DialogueAsset Asset(string title, string text)
    {
        var asset = ScriptableObject.CreateInstance<DialogueAsset>();
        asset.name = asset.title = title;
        asset.entry = "line";
        asset.lines.Add(new DialogueAsset.Line { id = "line", speaker = "npc", text = text, animateMouth = true });
        return asset;
    }

    // A wall along an axis from (x0, z0) to (x1, z1), 0.2 thick, full height.
    internal static GameObject Wall(Transform parent, float x0, float z0, float x1, float z1)
    {
        GameObject wall = Box("Wall", new Vector3((x0 + x1) / 2f, 1.4f, (z0 + z1) / 2f),
            new Vector3(Mathf.Max(Mathf.Abs(x1 - x0), 0.2f), 2.8f, Mathf.Max(Mathf.Abs(z1 - z0), 0.2f)), parent);
        if (parent.TryGetComponent(out ApartmentLayout _))
        {
            var info = wall.AddComponent<ApartmentWall>();
            info.start = new Vector2(x0, z0); info.end = new Vector2(x1, z1); info.height = 2.8f; info.thickness = 0.2f;
        }
        return wall;
    }

    static void Floor(string name, Rect area, Transform flat, FootstepProfile steps = null, float elevation = 0f)
    {
        bool ceiling = elevation > 0f;
        GameObject floor = Box(name, new Vector3(area.center.x, ceiling ? elevation + 0.05f : -0.05f, area.center.y),
            new Vector3(area.width, 0.1f, area.height), flat);
        var info = floor.AddComponent<ApartmentFloor>();
        info.area = area; info.ceiling = ceiling; info.elevation = elevation;
        if (steps != null) floor.AddComponent<FootstepSurface>().profile = steps;
    }

    static FootstepProfile Steps(string name)
    {
        var steps = ScriptableObject.CreateInstance<FootstepProfile>();
        steps.name = name;
        Set(steps, "clips", new[] { Clip(name + " 1", 0.3f), Clip(name + " 2", 0.3f) });
        return steps;
    }

    static Light Lamp(string name, Vector3 position, Transform parent) => Node(name, position, parent).AddComponent<Light>();

    // The three memory stages, inactive until played: the summer meadow, the winter scarf, the album's shards.
    static MilkFlashbacks Flashbacks(GameObject story)
    {
        var flashbacks = story.AddComponent<MilkFlashbacks>();
        GameObject summer = Node("Summer memory", new Vector3(0f, 0f, -60f));
        Box("Meadow", new Vector3(0f, -0.05f, 0f), new Vector3(20f, 0.1f, 20f), summer.transform);
        GameObject girl = Box("Girl", new Vector3(0f, 0.6f, 0f), new Vector3(0.4f, 1.2f, 0.3f), summer.transform);
        var shots = new Transform[6];
        for (int i = 0; i < 6; i++)
        {
            float angle = (i * 18f - 45f) * Mathf.Deg2Rad;
            Transform shot = Node($"Summer shot {i + 1}", new Vector3(Mathf.Sin(angle) * 3f, 1.4f - i * 0.1f, -Mathf.Cos(angle) * 3f), summer.transform).transform;
            shot.rotation = Quaternion.LookRotation(girl.transform.position + Vector3.up * 0.4f - shot.position);
            shots[i] = shot;
        }
        Set(flashbacks, "summer", summer.transform);
        Set(flashbacks, "summerShots", shots);
        Set(flashbacks, "summerHead", Shape("Girl head", new Vector3(0f, 0.75f, 0f), new Vector3(0.25f, 0.25f, 0.25f), girl.transform).transform);

        GameObject winter = Node("Winter memory", new Vector3(30f, 0f, -60f));
        Box("Snow", new Vector3(0f, -0.05f, 0f), new Vector3(20f, 0.1f, 20f), winter.transform);
        Box("Her", new Vector3(0f, 0.85f, 0f), new Vector3(0.45f, 1.7f, 0.3f), winter.transform);
        Transform knot = Node("Scarf knot", new Vector3(0f, 1.45f, 0.2f), winter.transform).transform;
        Shape("Scarf", Vector3.zero, new Vector3(0.12f, 0.08f, 0.05f), knot);
        Transform wrist = Node("Wrist", new Vector3(0.15f, 1.2f, 0.3f), winter.transform).transform;
        Shape("Wool sleeve", Vector3.zero, new Vector3(0.08f, 0.08f, 0.2f), wrist);
        Shape("Her hand", new Vector3(0f, 0f, 0.12f), new Vector3(0.07f, 0.03f, 0.09f), wrist);
        Set(flashbacks, "winter", winter.transform);
        Set(flashbacks, "scarfKnot", knot);
        Set(flashbacks, "wrist", wrist);

        GameObject album = Node("Album shards", Vector3.zero);
        for (int i = 0; i < 8; i++) Shape($"Album page {i + 1}", Vector3.zero, new Vector3(0.2f, 0.15f, 0.01f), album.transform);
        Set(flashbacks, "albumShards", album.transform);
        Set(flashbacks, "shutterSound", Clip("Camera shutter", 0.4f));
        Set(flashbacks, "albumExplosionSound", Clip("Album burst", 1.5f));

        foreach (GameObject stage in new[] { summer, winter })
            foreach (Transform part in stage.transform.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = Scenes.MemorySceneLayer;
        summer.SetActive(false); winter.SetActive(false); album.SetActive(false);
        return flashbacks;
    }
}
