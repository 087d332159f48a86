/*
 * Drives the House scene (and the City scene once) through the Play host with scripted input
 * commands such as waits, key presses, mouse moves and drags, and checks the result three ways: by
 * the log lines Play records (spoken lines, sounds, objectives, scene loads), by run values, and
 * by story objects fetched with Play.Story or Play.Find. Most tests start from Home, which merges
 * a progress preset into a prepared run before House loads. Stand warps the player and then tilts
 * the view before an interaction. The presets build on one another, and each test checks one
 * stretch of the home story, from waking through to the lift.
 */
using System;
using System.Linq;
using DontBuyMilk.Dialogue;
using DontBuyMilk.Host;
using DontBuyMilk.Story;
using TMPro;
using UnityEngine;
using Xunit;
using Chapter = DontBuyMilk.Story.BreadStory.Chapter;

namespace DontBuyMilk.Tests;

// The story at home (House; chapters Home and Landing) through the House scene and host commands. A step starts
// from a prepared run: the menu's reset clears it, the test sets its progress, then House loads over it.
public class HomeStoryTests
{
    /// <summary>
    /// Re-evaluated on every access rather than cached, so after a test starts a second Home the
    /// helpers read the player of the run that loaded last.
    /// </summary>
    static PlayerController Player => Play.Find<PlayerController>();
    static Vector3 Eye => Player.GameplayCamera.transform.position;
    /// <summary>
    /// These initializers run in textual order, which is why Packed and Awoken can read the arrays
    /// above them; reordering them would make Append run over null. Append returns a new sequence,
    /// so Photo itself stays three entries long.
    /// </summary>
    static readonly (string, object)[] Photo = { ("heardMother", true), ("hasMarketAddress", true), ("hasMotherPhoto", true) };
    /// <summary>
    /// 127 is 0b1111111, all seven keepsake bits set, so the count reads 7/7.
    /// </summary>
    static readonly (string, object)[] Packed = Photo.Append(("found", 127)).ToArray();
    /// <summary>
    /// Three smart-home attempts is the count after which the screen stays awake on reload, as the
    /// sleep test checks.
    /// </summary>
    static readonly (string, object)[] Awoken = Packed.Append(("triedExit", true)).Append(("smartAttempts", 3)).ToArray();

    /// <summary>
    /// Prepends awake = true so every step skips the wake-up, then waits one second for House to
    /// settle before the test acts.
    /// </summary>
    static Play Home(params (string field, object value)[] progress) =>
        Play.Prepared(Scenes.House, progress.Prepend(("awake", true)).ToArray()).Run("wait 1");

    // Stands at (x, z) facing yaw; pitch looks down by `down` mouse units (10 a degree).
    static void Stand(Play play, float x, float z, float yaw, int down = 0) { Player.WarpTo(new Vector3(x, 0f, z), yaw); play.Run($"mouse 0 {-down}", "wait 0.3"); }
    /// <summary>
    /// Passes each text as the failure message, so a failed run names the line that never appeared.
    /// </summary>
    static void Saw(Play play, params string[] texts) { foreach (string text in texts) Assert.True(play.Saw(text), text); }
    /// <summary>
    /// Compares only the most recent objective label, so an earlier label that once matched does
    /// not satisfy a later check.
    /// </summary>
    static void Objective(Play play, string text) => Assert.Equal("Objective Label: " + text, play.Lines.Last(l => l.StartsWith("Objective Label:")));

    [Fact]
    public void WakingOpensTheEyesAndEGetsDanielUpFromThePillow()
    {
        // Uses a plain Play instead of Home, so awake is not preset and the scene starts with the
        // wake-up.
        var play = new Play(Scenes.House).Run("wait 0.2");
        GameObject lid = Play.Find<RectTransform>("Upper eyelid").gameObject;
        Vector3 pillow = Play.Find<DialogueShot>("Pillow shot").transform.position;
        Assert.True(lid.activeSelf);
        Assert.True(Vector3.Distance(pillow, Eye) < 0.01f);
        play.Run("wait 6");
        Assert.False(lid.activeSelf);
        Saw(play, "Line: Новый день", "Line: Новый мир...", "Line: Нажми E, чтобы встать с кровати", "Objective Label: Встать с кровати.");
        play.Run("key E", "wait 1.2");   // the BedWakeAnimation: halfway up from the pillow
        // After 1.2 s the eye must sit strictly between the pillow and the standing height, with
        // 0.1 m of margin at each end, which shows the rise is animated rather than snapped.
        Assert.InRange(Eye.y, pillow.y + 0.1f, Player.StandingView.position.y - 0.1f);
        play.Run("wait 4");
        Assert.True(Vector3.Distance(Player.StandingView.position, Eye) < 0.01f);
        Saw(play, "Line: Так что там у нас, на повестке дня!");
        Objective(play, "Посмотреть новости");
    }

    [Fact]
    public void TheNewsPlaysOnTheScreenThenDanielWalksToThePhotoAndTakesIt()
    {
        var play = Home();
        var receiver = Play.Story<GameObject>("televisionAlien");
        var door = Play.Story<DragDoor>("bedroomDoor");
        // E starts the news, the objective the wake-up test left.
        play.Run("key E", "wait 2");
        Assert.True(receiver.activeSelf);
        play.Run("wait 33");
        var mouth = new MaterialPropertyBlock();
        receiver.GetComponent<Renderer>().GetPropertyBlock(mouth);
        Assert.True(mouth.values.Count > 0);   // TelevisionMouth drew its frames on the receiver's face
        Assert.False(receiver.activeSelf);
        Saw(play, "Line: Первое на нашей планете", "Line: Стоит целые 90", "Line: Какие 90 майндкоинов",
            "sound: Wood steps", "Line: Мам, я помню этот день.", "Line: Нажми E, чтобы взять фотографию");
        // After the news the player is walked to the photo; 0.2 m is the tolerance on that end
        // point.
        Assert.True(Vector3.Distance(new Vector3(-3.5f, 0f, -2.5f), Player.transform.position) < 0.2f);
        Objective(play, "Взять фотографию");
        play.Run("key E", "wait 3");
        Assert.True((bool)Play.RunValue("hasMotherPhoto"));
        Assert.False(Play.Story<GameObject>("paperPhoto").activeSelf);
        Assert.True(door.enabled && door.Angle < -90f);
        Objective(play, "Найдите что-нибудь ценное  0/7");
    }

    [Fact]
    public void EachKeepsakePlaysItsRecallAndTheCountReadsNOf7()
    {
        // With the photo held and no finds, the count starts at 0/7.
        var play = Home(Photo);
        var flashbacks = Play.Find<MilkFlashbacks>();
        bool Shown(string stage) => ((Transform)Play.Field(flashbacks, stage)).gameObject.activeSelf;
        Stand(play, -3.5f, -2.5f, 180f, 550);   // before keepsake 0's drawer, looking into it
        (string stage, float wait, Func<bool> there)[] stages =
        {
            ("summer", 13, () => Eye.z < -50f), ("winter", 16, () => Eye.x > 20f), ("albumShards", 5, () => true)
        };
        // Takes keepsakes 0, 1 and 2 in turn; the drag opens a drawer, E takes what is in it, and
        // each find must both show its flashback stage and move the eye there (summer far down z,
        // winter far along x).
        for (int i = 0; i < 3; i++)
        {
            // From the second keepsake on, strafing left for 0.65 s reaches the next drawer.
            if (i > 0) play.Run("key A 0.65", "wait 0.5");
            play.Run("drag 0 -200", "wait 1", "key E", "wait 1");
            Assert.True(Shown(stages[i].stage) && stages[i].there(), stages[i].stage);
            // Each wait is at least that flashback's length, after which its stage must be hidden
            // again and the count one higher.
            play.Run($"wait {stages[i].wait}");
            Assert.False(Shown(stages[i].stage));
            Objective(play, $"Найдите что-нибудь ценное  {i + 1}/7");
        }
        Saw(play, "sound: Camera shutter", "Line: Интересно...", "Line: Что это за девушка?", "sound: Album burst", "Line: М-мне плохо");
        Play.SetRun(("found", 63)); // 3, 4 and 5 found too: the glove is the last
        Stand(play, 2.5f, -2.5f, 180f, 550);
        play.Run("drag 0 -200", "wait 1", "key E", "wait 9");
        // At seven finds the objective switches to leaving the flat instead of reading 7/7.
        Saw(play, "Line: Старая перчатка.", "Line: Ну кажется, этого хватит?", "Line: Теплее моего ремня");
        Objective(play, "Выйти из квартиры.");
    }

    [Fact]
    public void TheFlatDoorWaitsForAllSevenThenTheSmartHomeWakesOnTheThirdTryAndOpensIt()
    {
        // 63 is 0b0111111: six keepsakes, so the door first answers with a refusal.
        var play = Home(Photo.Append(("found", 63)).ToArray());
        var door = Play.Story<DragDoor>("flatDoor");
        var lamp = Play.Story<Light>("partyLamp");
        Stand(play, 4f, 0f, 90f);
        play.Run("key E", "wait 2.2");
        Saw(play, "Line: Сначала соберусь.");
        Play.SetRun(("found", 127));
        play.Run("key E", "wait 2.2");
        Saw(play, "Line: Заперто.");
        Objective(play, "Вызови умный дом");
        // Locked means the drag door stays disabled and shut at angle 0.
        Assert.False(door.enabled || door.Angle != 0f);
        Stand(play, 4f, 2f, 90f);
        // Two presses at the panel raise smartAttempts to 2 without waking it; the third, below,
        // shows the faces and opens the talk.
        play.Run("key E", "wait 2.3", "key E", "wait 2.3");
        Assert.Equal(2, (int)Play.RunValue("smartAttempts"));
        Assert.False(play.Saw("Line: Ладно. Чего тебе?"));
        play.Run("key E", "wait 5", "key E", "wait 2");
        Saw(play, "Smart home face: -_o", "Smart home face: @_@", "Smart home face: O_O", "Line: У тебя под пальцем", "Line: Ладно. Чего тебе?");
        var pages = (GameObject)Play.Field(Play.Find<DialogueView>(), "pagination");
        Assert.True(pages.activeInHierarchy);  // six choices: two pages
        play.Run("key Digit2", "wait 0.5");     // the party: the lamp show
        Assert.True(lamp.enabled);
        // Finishes the lamp show, then goes through the next menu branch; the lamp must be off
        // again afterwards.
        play.Run("wait 5", "key E", "wait 6", "key Digit1", "wait 4", "key E", "wait 4");
        Assert.False(lamp.enabled);
        Saw(play, "Smart home face: ^_^", "Line: Холодильник отказался");
        play.Run("key Digit1", "wait 4");      // «Открой входную дверь.»
        Saw(play, "Line: Открываю.");
        Assert.False(pages.activeInHierarchy);  // the arrows go with the choices
        play.Run("key E", "wait 2");
        Assert.True(door.enabled && door.Angle > 90f);
        // Opening the flat door also advances the chapter to Landing.
        Assert.Equal(Chapter.Landing, (Chapter)Play.RunValue("chapter"));
        Objective(play, "Вызвать лифт");
    }

    [Fact]
    public void OnTheLandingTheLiftComesTakesTheAddressAndLeavesForTheCity()
    {
        // Starts directly on the landing with everything packed.
        var play = Home(Packed.Append(("chapter", Chapter.Landing)).ToArray());
        Stand(play, 9.6f, 0f, 0f);              // the lift landing, facing Тири
        play.Run("key E", "wait 3", "key Digit1", "wait 6");   // «Хочу купить кое-что с Земли.»
        Saw(play, "Line: О, опять куда-то собрался?", "Line: Земное молоко?");
        // That choice raises the attitude by one.
        Assert.Equal(1, (int)Play.RunValue("attitude"));
        play.Run("key Escape", "wait 1", "mouse 900 0", "wait 0.5", "key E", "wait 1");   // the lift doors: call it
        Objective(play, "Дождаться лифта");
        Assert.False(Play.Story<GameObject>("liftEye").activeSelf);
        play.Run("wait 6");
        Saw(play, "Line: Опять на нижний уровень?");
        Assert.True(Play.Story<GameObject>("liftEye").activeSelf);
        Objective(play, "Войти в лифт и назвать адрес");
        play.Run("key E", "wait 2");             // board
        // Boarding places the player inside the lift at x 12.
        Assert.True(Vector3.Distance(new Vector3(12f, 0f, 0f), Player.transform.position) < 0.1f);
        play.Run("key E", "wait 4", "key Digit1", "wait 6", "key E", "wait 3");
        Objective(play, "Поехать в город");
        play.Run("key Digit1", "wait 3", "key E", "wait 4");   // «Поехали.»
        Saw(play, "Line: Держись за поручень.", "scene: Vesper District");
        // The ride loads the city and advances the chapter to Street.
        Assert.Equal(Chapter.Street, (Chapter)Play.RunValue("chapter"));
        Objective(play, "Найти Глота на остановке и оплатить проезд.");
    }

    [Fact]
    public void TheBedroomDoorStaysShutUntilThePhoto()
    {
        var play = Home();
        var door = Play.Story<DragDoor>("bedroomDoor");
        Stand(play, -2f, 3f, 0f);
        // Before the photo the drag must not move the door at all.
        play.Run("key E", "wait 1", "drag -300 0", "wait 1");
        Saw(play, "Line: Так еще рано...");
        Assert.False(door.enabled || door.Angle != 0f);
        // A second Home replaces the run, so the door is looked up again from the new story rather
        // than reused.
        play = Home(Photo);
        door = Play.Story<DragDoor>("bedroomDoor");
        Stand(play, -2f, 3f, 0f);
        play.Run("key E", "wait 2");
        Assert.True(door.Angle < -90f);
    }

    [Fact]
    public void TheFridgeTalksOnTheFirstVisitThenOpensItsDoor()
    {
        var play = Home();
        var door = Play.Story<DragDoor>("fridgeDoor");
        Stand(play, 3f, 6.3f, 0f);
        // The first visit shows the fridge's eyes and talks while the door stays at 0.
        play.Run("key E", "wait 4");
        Assert.True(Play.Story<GameObject>("fridgeEyes").activeSelf);
        Saw(play, "Speaker: Холодильник", "Line: Закрой потом.");
        Assert.Equal(0f, door.Angle);
        play.Run("key E", "wait 2");
        Assert.True((bool)Play.RunValue("fridgeVisited") && door.Angle > 90f);
        // Another E swings the door back below 1 degree, and Single below shows the talk was not
        // replayed.
        play.Run("key E", "wait 2");             // later visits only swing the door
        Assert.True(door.Angle < 1f);
        Assert.Single(play.Lines, l => l.StartsWith("Line: Закрой потом."));
    }

    // A point with no role of its own plays its first conversation (Play's default variant): the cabin's rules.
    [Fact]
    public void APointWithoutARolePlaysItsDefaultConversation()
    {
        var play = new Play(Scenes.City).Run("wait 1");
        // The transit cabin is switched on by hand before the player stands at it.
        Play.Story<GameObject>("transitCabin").SetActive(true);
        Stand(play, 0f, 101.5f, 0f);
        play.Run("key E", "wait 2");
        Saw(play, "Speaker: Правила салона", "Line: Не кормить стены.");
    }

    // Rules: a keepsake before the photo is only a remark; a find sets bit 1 << index and the count reads the bits;
    // keepsakes found are hidden when the scene loads.
    [Fact]
    public void KeepsakesSetTheirOwnBitAndTheCountReadsTheBits()
    {
        // 0b1010000 sets bits 4 and 6, so keepsakes 4 and 6 count as found, and hasMotherPhoto is
        // left unset.
        var play = Home(("hasMarketAddress", true), ("found", 0b1010000));
        bool Shown(int i) => UnityEngine.Object.FindObjectsByType<MilkKeepsake>(FindObjectsSortMode.None).Any(k => k.name == MilkFlashbacks.ItemNames[i]);
        Assert.False(Shown(4) || Shown(6));
        Stand(play, -0.5f, -2.5f, 180f, 550);   // keepsake 3, the belt
        play.Run("drag 0 -200", "wait 1", "key E", "wait 2.5");
        Saw(play, "Line: Ремень. Вернусь к этому");
        // Before the photo, touching the belt is only a remark and leaves the bits unchanged.
        Assert.Equal(0b1010000, (int)Play.RunValue("found"));
        Assert.True(Shown(3));
        Play.SetRun(("hasMotherPhoto", true));
        play.Run("key E", "wait 8");
        // 1 << 3 is 8, so the belt adds 0b0001000; three bits are now set, hence 3/7.
        Assert.Equal(0b1011000, (int)Play.RunValue("found"));
        Saw(play, "Line: Мой старый ремень");
        Objective(play, "Найдите что-нибудь ценное  3/7");
    }

    // Rules: the screen sleeps until the locked door was tried; after three tries the smart home stays awake
    // (O_O on reload) and E opens its talk at once.
    [Fact]
    public void TheSmartHomeSleepsUntilTheDoorWasTriedAndStaysAwakeAfterThreeTries()
    {
        // Packed has no triedExit, so the panel answers that it sleeps and the attempts stay at 0.
        var play = Home(Packed);
        Stand(play, 4f, 2f, 90f);
        play.Run("key E", "wait 1");
        Saw(play, "Line: Экран спит.");
        Assert.Equal(0, (int)Play.RunValue("smartAttempts"));
        play = Home(Awoken);
        Assert.Equal("O_O", Play.Story<TMP_Text>("smartFace").text);
        Stand(play, 4f, 2f, 90f);
        play.Run("key E", "wait 2");
        Saw(play, "Line: Ладно. Чего тебе?");
        Assert.False(play.Saw("Line: Хей") || play.Saw("Line: У тебя под пальцем"));
    }

    // Rule: a point's Use does nothing while the story is busy (the news) or a conversation plays (the smart home's);
    // the fridge shows its eyes before anything else, so any slip shows.
    [Fact]
    public void UseIsRefusedWhileBusyOrInAConversation()
    {
        // Use is called directly on the point, bypassing E, while the news holds the story busy.
        var play = Home().Run("key E", "wait 1");   // the news
        Play.Find<BreadStoryPoint>("Fridge").Use();
        play.Run("wait 1");
        Assert.False(Play.Story<GameObject>("fridgeEyes").activeSelf || Play.Find<DialogueDirector>().IsPlaying);
        // The second case refuses Use while the smart home's conversation plays.
        play = Home(Awoken);
        Stand(play, 4f, 2f, 90f);
        play.Run("key E", "wait 1");
        Assert.True(Play.Find<DialogueDirector>().IsPlaying);
        Play.Find<BreadStoryPoint>("Fridge").Use();
        play.Run("wait 1");
        Assert.False(Play.Story<GameObject>("fridgeEyes").activeSelf);
    }
}
