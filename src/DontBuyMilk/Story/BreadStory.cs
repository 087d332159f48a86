/*
 * Runs one playthrough as a chapter state machine whose progress record is static, so it carries
 * across scene loads. Public and internal entry points, such as Use, the Try methods and the
 * interior and shop-threshold callbacks, first check the busy, modal and dialogue-playing flags.
 * They then start coroutines that block input with BeginModal and EndModal, frame the camera, and
 * show timed asides or conversations built at runtime. Afterwards they change run flags and call
 * Remind to rebuild the objective text. Conversation cues and after-finish actions chain the steps
 * together, for example opening the memory device or starting a ride. Found, spent and remaining
 * memories are held as bit masks indexed like the story titles.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DontBuyMilk.Dialogue;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DontBuyMilk.Story
{
    /// <summary>
    /// A scene-level quest state machine. Scene references live here, and this script remains
    /// the only progression authority.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BreadStory : MonoBehaviour
    {
        /// <summary>
        /// Bit mask with the low seven bits set, one per keepsake index 0 to 6 (binary 1111111 is
        /// 127). "found == AllKeepsakes" is the test that every keepsake has been collected.
        /// </summary>
        private const int AllKeepsakes = 127;
        /// <summary>
        /// The run advances Home, Landing, Street, Market, Bakery, Returning, Final, End. Crossing
        /// the shop threshold switches Market and Bakery both ways, and End blocks Use and the
        /// device.
        /// </summary>
        public enum Chapter { Home, Landing, Street, Market, Bakery, Returning, Final, End }
        /// <summary>
        /// Picks which one of the three city roots ShowCitySector leaves active; the others are
        /// switched off.
        /// </summary>
        private enum CitySector { Street, Cabin, Market }

        /// <summary>
        /// Progress record of one playthrough. It is held in the static run field, so its values
        /// survive scene loads until ResetRun clears the field.
        /// </summary>
        [System.Serializable]
        private sealed class Progress
        {
            public Chapter chapter;
            public bool awake;
            public bool heardMother;
            public bool hasMotherPhoto;
            public bool hasMarketAddress;
            public bool fridgeVisited;
            public bool liftReady;
            public bool fareRequested;
            public bool transitPaid;
            public bool permitRequested;
            public bool inspectionPassed;
            public bool priceQuoted;
            public bool saleRequested;
            public bool memorySold;
            public bool tasted;
            public bool shopRefusedMemory;
            /// <summary>
            /// Net sum of verdicts, each clamped to -1..1 and given at most once per role by
            /// ChangeAttitude. Its sign picks the neighbour's final line in Use and whether Credits
            /// plays the extra line.
            /// </summary>
            public int attitude;
            /// <summary>
            /// Bit i is set when keepsake i is picked up. Bits are only ever added, never cleared.
            /// </summary>
            public int found;
            /// <summary>
            /// Bit i is set when memory i is paid to a gate or refused by the shop.
            /// RemainingMemories subtracts these bits from found.
            /// </summary>
            public int spentMemories;
            /// <summary>
            /// Roles that already changed attitude; a role in this list is ignored by later
            /// ChangeAttitude calls.
            /// </summary>
            public List<BreadStoryPoint.Role> answered = new();
            /// <summary>
            /// Counts wake-up attempts up to three. At three the screen face stays startled and
            /// later uses open the conversation directly.
            /// </summary>
            public int smartAttempts;
            public bool triedExit;
            public bool liftCalled;
            public bool liftArrived;
            public bool returnedToStreet;
        }

        /// <summary>
        /// Scene names must match scenes in the build settings. Only the menu load is checked with
        /// CanStreamedLevelBeLoaded before it starts.
        /// </summary>
        private const string MenuScene = "Menu";
        private const string HouseScene = "House";
        private const string CityScene = "Vesper District";

        /// <summary>
        /// True in the apartment scene. A fresh run then starts at Home in bed; otherwise it starts
        /// at Street with the apartment gates already met (see NewProgress).
        /// </summary>
        [SerializeField] private bool apartment;
        [SerializeField] private PlayerController player;
        [SerializeField] private DialogueDirector director;
        [SerializeField] private BreadStoryView view;
        [SerializeField] private BreadStoryPoint wake;
        [SerializeField] private DialogueConversation fareAccepted;
        [SerializeField] private DialogueConversation permitAccepted;
        [SerializeField] private DialogueConversation saleComplete;
        [SerializeField] private DialogueConversation transitArrival;
        [SerializeField] private DragDoor flatDoor, bedroomDoor, fridgeDoor;
        [SerializeField] private Interactable motherPhotoInteraction;
        [SerializeField] private GameObject paperPhoto, homeBread, shopBread, photoOnCounter, portraitScreen;
        [SerializeField] private TMP_Text smartFace;
        [SerializeField] private GameObject televisionAlien;
        [SerializeField] private Light partyLamp;
        [SerializeField] private GameObject fridgeEyes;
        [SerializeField] private Transform photoFocus;
        [SerializeField] private Transform photoStance;
        [SerializeField] private Transform bedStart;
        [SerializeField] private DialogueShot wakePillow;
        [SerializeField] private Transform liftPupil;
        [SerializeField] private Transform liftCabin, liftLanding;
        [SerializeField] private GameObject liftEye;
        [SerializeField] private Transform homeLanding, streetStart, cabinStart, marketStart, returnStart;
        [SerializeField] private Transform transitWorm;
        [SerializeField] private AudioClip wormMouthSound;
        [SerializeField] private AudioClip wormInteriorSound;
        /// <summary>
        /// Seconds between calling the lift and its arrival. Only the last 3.5 seconds shake the
        /// camera near the landing.
        /// </summary>
        [SerializeField, Min(0)] private float liftWait = 30f;
        /// <summary>
        /// Length of the cabin ride. The ride shake fades in over the first 1.3 seconds and out
        /// over the last 2 seconds.
        /// </summary>
        [SerializeField, Min(0)] private float transitSeconds = 15f;
        [SerializeField] private MilkFlashbacks flashbacks;
        [Header("Earth receiver voice")]
        [SerializeField] private AudioClip motherTuningCup;
        [Header("Earth receiver voice")]
        [SerializeField] private AudioClip motherTuningMemory;
        [Header("Earth receiver voice")]
        [SerializeField] private AudioClip motherTuningCall;
        [SerializeField] private AudioClip motherGreeting;
        [SerializeField] private AudioClip motherCupMessage;
        [Header("Earth receiver static")]
        [SerializeField] private AudioClip televisionStatic;
        [SerializeField] private GameObject streetSector, transitCabin, marketSector;
        [SerializeField] private DragDoor shopDoor;
        [SerializeField] private GameObject milkShop, milkShopEntrance;
        [SerializeField] private DistrictInterior liftStationEntrance;

        /// <summary>
        /// Shared by every BreadStory instance and kept across scene loads, so the apartment and
        /// city scenes read and write the same progress.
        /// </summary>
        private static Progress run;
        /// <summary>
        /// Holds this instance's reference to the run. OnEnable uses it to restore run if the
        /// static field was cleared while this object lived.
        /// </summary>
        private Progress sceneProgress;
        private BedWakeAnimation bedWake;
        private MemoryScannerPresentation scanner;
        /// <summary>
        /// modal means BeginModal has blocked input. busy means a story coroutine owns the flow and
        /// new interactions are refused. loadingScene keeps pause off during a load. ridingTransit
        /// blocks a second ride, interiors and the shop threshold.
        /// </summary>
        private bool modal, busy, loadingScene, ridingTransit;
        /// <summary>
        /// Input and cursor state captured by BeginModal and restored by EndModal, so a modal step
        /// returns the player to exactly the state it interrupted.
        /// </summary>
        private bool previousMove, previousLook, previousCapture, previousCursorVisible;
        private CursorLockMode previousCursor;
        /// <summary>
        /// waitingToRise and waitingForPhoto are read by Update to map the E key onto WakeUp and
        /// TryPhoto. inLift records whether the last lift move placed the player in the cabin.
        /// </summary>
        private bool waitingToRise, waitingForPhoto, inLift;
        private DialogueConversation scriptedConversation;
        /// <summary>
        /// Cue bindings made by Speech while a conversation's lines are built. OpenConversation
        /// moves them into the runner, so lines must be built right before the conversation that
        /// uses them.
        /// </summary>
        private readonly List<DialogueConversation.SignalBinding> pendingSignals = new();
        /// <summary>
        /// Reused hit buffer for FrameClear. When a cast fills all 24 slots, the path counts as
        /// blocked because further hits may have been dropped.
        /// </summary>
        private readonly RaycastHit[] framingHits = new RaycastHit[24];
        /// <summary>
        /// Bumped whenever an aside is shown or replaced. A timed aside clears the display only if
        /// its own revision is still the latest, so it never erases a newer line.
        /// </summary>
        private int asideRevision;
        private const int MilkPrice = 90;
        /// <summary>
        /// afterScannerStow runs once when the device has finished stowing. directorAfterFinish
        /// runs once when the scripted conversation finishes and is dropped if the conversation is
        /// cancelled.
        /// </summary>
        private System.Action afterScannerStow, directorAfterFinish;
        private DialogueShot conversationShot;
        private TelevisionMouth televisionMouth;
        private AudioSource televisionVoice;
        private AudioLowPassFilter memoryMuffle;
        private Coroutine memoryInterference;
        private AudioSource wormMouthAudio;
        private AudioSource wormInteriorAudio;
        /// <summary>
        /// currentInterior is the room being visited, or null on the street. exterior is the sector
        /// hidden on entry so leaving reactivates the same one.
        /// </summary>
        private DistrictInterior currentInterior;
        private GameObject exterior;
        /// <summary>
        /// Memory titles indexed like the keepsake bits. In the trade list, the index
        /// Stories.Length (7) stands for the mother's memory, which has no title here.
        /// </summary>
        private static readonly string[] Stories =
        {
            "Девочка на солнечном лугу", "Ленточка на запястье", "Рассыпавшиеся страницы",
            "Ремень с первой работы", "Черепаха из песка", "Матрёшка на удачу", "Запах старого спортзала"
        };
        /// <summary>
        /// Shop refusal lines in the same index order as Stories; RefuseShopMemory reads the entry
        /// for the offered memory.
        /// </summary>
        private static readonly string[] ShopRefusals =
        {
            "Нет. Здесь я вижу только траву и свет. Без лица я не смогу найти, где это снято.",
            "Не подойдёт. В записи не осталось имени той, кому ты завязал ленту.",
            "Страницы накладываются друг на друга. Такой альбом я не возьму.",
            "Нет. На ремне нет ни клейма, ни номера мастерской.",
            "Не возьму. Черепаху видно, а берег, на котором ты её слепил, уже пропал.",
            "Не подойдёт. Самой маленькой матрёшки не хватает.",
            "Нет. На перчатке стёрлась нашивка, а по одному запаху я зал не найду."
        };
        /// <summary>
        /// Number of set bits in found, shown in the Home objective as a count out of seven.
        /// </summary>
        private int KeepsakeCount => CountBits(run.found);
        /// <summary>
        /// Keepsake names come from MilkFlashbacks, and InspectKeepsake bounds its index by this
        /// array's length.
        /// </summary>
        private string[] KeepsakeNames => MilkFlashbacks.ItemNames;

        /// <summary>
        /// Makes the scene objects match the shared run after a scene loads; called from Awake.
        /// </summary>
        private void SetUpMilkStory()
        {
            // The bedroom door only responds once the photo has been taken or the memory sold,
            // which matches the check in TryBedroomDoor.
            if (bedroomDoor != null) bedroomDoor.enabled = run.hasMotherPhoto || run.memorySold;
            if (motherPhotoInteraction != null) motherPhotoInteraction.SetInteractionEnabled(false);
            if (televisionAlien != null) televisionAlien.SetActive(false);
            // The screen face shows the startled look once three wake attempts have been made, so
            // a reload does not put the screen back to sleep.
            if (smartFace != null) smartFace.text = run.smartAttempts >= 3 ? "O_O" : "-_-";
            if (liftEye != null) liftEye.SetActive(run.liftArrived);
            // Adds a LiftWatch that makes the pupil follow the gameplay camera. This step needs
            // player to be assigned.
            if (liftPupil != null) liftPupil.gameObject.AddComponent<LiftWatch>().Follow(player.GameplayCamera.transform);
        }

        /// <summary>
        /// Opening wake-up in bed. The eyelid value flutters through several blinks between two
        /// asides, then the player may press E. busy drops here, but modal stays on: RiseFromBed
        /// ends the modal that Start began.
        /// </summary>
        private IEnumerator WakeSequence()
        {
            Cursor.visible = false;
            view.SetEyelids(1f);
            view.SetBlack(0f);
            yield return new WaitForSeconds(0.35f);
            yield return Blink(1f, 0.1f, 0.38f);
            yield return Blink(0.1f, 1f, 0.14f);
            yield return new WaitForSeconds(0.15f);
            yield return Blink(1f, 0f, 0.45f);
            yield return SayFor("Новый день", 1.25f);
            yield return Blink(0f, 1f, 0.12f);
            yield return Blink(1f, 0f, 0.32f);
            yield return SayFor("Новый мир...", 1.6f);
            // Update polls this flag and calls WakeUp on E. Clearing busy is needed because WakeUp
            // refuses to run while busy.
            waitingToRise = true;
            busy = false;
            SetPrompt("Нажми E, чтобы встать с кровати");
        }
        /// <summary>
        /// Eases the eyelid value with SmoothStep over the duration, then sets the exact end value,
        /// because the last frame can stop short of it. A zero duration skips the loop and just
        /// sets the end value.
        /// </summary>
        private IEnumerator Blink(float from, float to, float duration)
        {
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                view.SetEyelids(Mathf.SmoothStep(from, to, elapsed / duration));
                yield return null;
            }
            view.SetEyelids(to);
        }

        /// <summary>
        /// The door stays shut with a spoken remark until the photo is held or the memory sold;
        /// after that each use toggles it.
        /// </summary>
        public void TryBedroomDoor()
        {
            if (busy || modal || director.IsPlaying) return;
            if (!run.hasMotherPhoto && !run.memorySold) { StartCoroutine(Comment("Так еще рано...")); return; }
            if (bedroomDoor != null) bedroomDoor.Toggle();
        }

        /// <summary>
        /// Works only after WatchNews has armed waitingForPhoto and before the photo is taken, so
        /// repeated E presses start PickUpPhoto at most once.
        /// </summary>
        public void TryPhoto()
        {
            if (busy || director.IsPlaying || !waitingForPhoto || run.hasMotherPhoto) return;
            StartCoroutine(PickUpPhoto());
        }

        /// <summary>
        /// Three outcomes. In Final it tunes the receiver once the milk has been tasted. Before the
        /// market address is known it plays the news broadcast. Otherwise it only repeats the
        /// address.
        /// </summary>
        public void TryTelevision()
        {
            if (busy || modal || director.IsPlaying) return;
            if (run.chapter == Chapter.Final)
            {
                if (run.tasted) StartCoroutine(TuneEarthChannel());
                else Notify("Сначала попробую молоко. Потом наберу номер с квитанции.");
            }
            else if (!run.hasMarketAddress) StartCoroutine(WatchNews());
            else Notify("Архивный рынок. Нижний уровень Освара.");
        }

        /// <summary>
        /// Swaps the portrait screen to a runtime material using the receiver shader, copying the
        /// screen's texture. It frames the receiver, runs the tuning minigame and plays the stored
        /// voice lines. It then opens the reply conversation, whose completion hides the recording
        /// and calls FinishStory.
        /// </summary>
        private IEnumerator TuneEarthChannel()
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            Renderer screen = portraitScreen != null ? portraitScreen.GetComponent<Renderer>() : null;
            Material original = screen != null ? screen.sharedMaterial : null;
            // The shader has to sit in a Resources folder. If it or the screen's material is
            // missing, signal stays null, the screen is left as it is, and PlaySignalDial skips
            // its shader parameters.
            Shader shader = Resources.Load<Shader>("EarthReceiver");
            Material signal = original != null && shader != null ? new Material(shader) : null;
            if (signal != null)
            {
                signal.mainTexture = original.mainTexture;
                screen.sharedMaterial = signal;
            }
            try
            {
                if (portraitScreen != null) portraitScreen.SetActive(true);
                yield return FrameReceiver();
                yield return PlaySignalDial(signal);
                yield return SayFor("Земная станция. Сохранённое сообщение. Обратный канал открыт.", 3.4f,
                    "Приёмник", null, true);
                yield return SayFor("Даня? Это я. Если пропадёт связь, всё равно оставь сообщение. Я проверяю приёмник по воскресеньям.",
                    5.2f, "Голос с Земли", motherGreeting);
                yield return SayFor("Кружку с отколотой ручкой я убрала на верхнюю полку. Пока тебя нет, из неё никто не пьёт.",
                    4.8f, "Голос с Земли", motherCupMessage);
                yield return SayFor("До того как я отдал снимок, я сразу узнал бы маму. А теперь помню, как скрипит дверца шкафа, и даже голоса её не узнаю.",
                    5.7f);
            }
            finally
            {
                // Puts the original shared material back and destroys the runtime instance, so the
                // screen does not keep the tuning material after this sequence.
                if (signal != null)
                {
                    if (screen != null) screen.sharedMaterial = original;
                    Destroy(signal);
                }
            }
            // The modal and busy state are released before the reply conversation opens, because
            // FinishStory, run from its onComplete, returns early while busy is still set.
            player.SetScriptedView(null);
            EndModal();
            busy = false;
            OpenConversation("Ответ на Землю", new[]
            {
                Speech("reply", "npc", "Нажмите запись и оставьте сообщение для земной станции.", null, new[]
                {
                    Option("Ты моя мама?", "milk"),
                    Option("Расскажи, каким я был дома.", "home")
                }),
                Speech("milk", "player", "Ты моя мама? Сегодня утром я ещё знал, как ты смеёшься. Я отдал снимок. Теперь помню только, как мы ели пенку с ложки.", "sent"),
                Speech("home", "player", "Расскажи, каким я был дома. Я помню кухню. До того как отдал снимок, я помнил и тебя. Позвони мне в воскресенье. Начни с чего угодно.", "sent"),
                Speech("sent", "npc", "Сообщение записано. Доставка при следующем сеансе связи.")
            }, speakerName:"Приёмник",
                onComplete:() => { HideRecording(); FinishStory(); });
        }

        /// <summary>
        /// News broadcast, then walking to the photo. The news and photo flags are set only after
        /// the last aside, so the photo prompt appears only once the whole sequence has played.
        /// </summary>
        private IEnumerator WatchNews()
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            yield return PlayBroadcast();
            yield return SayFor("Какие 90 майндкоинов... Хотя, стоп!", 2.5f);
            yield return SayFor("Вроде как, в квартире было что-то — что мне дорого!", 2.8f);
            yield return SayFor("Мама всегда снимала пенку ложкой. Стоило ей отвернуться, я тут же её съедал.", 3.9f);
            // Without a photo focus point there is no walk; the scripted camera is released so the
            // next aside plays from the player's own view.
            if (photoFocus != null) yield return ApproachPhoto();
            else player.SetScriptedView(null);
            yield return SayFor("Мам, я помню этот день. Ты смеялась, потому что я опять держал фотоаппарат криво. Скоро увидимся.", 5f);
            // Both flags are set together, so TryTelevision afterwards only repeats the address
            // and Remind moves on to the photo objective.
            run.heardMother = run.hasMarketAddress = true;
            if (motherPhotoInteraction != null) motherPhotoInteraction.SetInteractionEnabled(true);
            waitingForPhoto = true;
            SetPrompt("Нажми E, чтобы взять фотографию");
            busy = false;
            Remind();
        }

        /// <summary>
        /// Turns the camera from its current pose toward target without moving it, while the field
        /// of view goes from standing to fov. A fov of 0 keeps the standing value during the blend.
        /// Example: over 0.55 s, at t = 0.275 the rotation is halfway along the SmoothStep curve.
        /// </summary>
        private IEnumerator FrameObject(Vector3 target, float duration, float fov = 0f)
        {
            Camera camera = player.GameplayCamera;
            Pose from = new Pose(camera.transform.position, camera.transform.rotation);
            Quaternion to = Quaternion.LookRotation(target - from.position);
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                player.SetScriptedView(new Pose(from.position, Quaternion.Slerp(from.rotation, to,
                    Mathf.SmoothStep(0f, 1f, t / duration))), Mathf.Lerp(player.StandingFov, fov > 0f ? fov : player.StandingFov, t / duration));
                yield return null;
            }
            player.SetScriptedView(new Pose(from.position, to), fov);
        }

        /// <summary>
        /// Bit test on found. For example, index 3 tests mask 8.
        /// </summary>
        public bool HasKeepsake(int index) => (run.found & (1 << index)) != 0;
        /// <summary>
        /// Collects a keepsake only at Home, for an index within the flashback names, and only
        /// once. Before the photo is taken the item stays in place with a remark. Otherwise the bit
        /// is set, the item hidden and the recall played.
        /// </summary>
        public void InspectKeepsake(int index, GameObject item)
        {
            if (busy || modal || director.IsPlaying || run.chapter != Chapter.Home || index < 0
                || index >= KeepsakeNames.Length || HasKeepsake(index)) return;
            if (!run.hasMotherPhoto) { StartCoroutine(Comment(KeepsakeNames[index] + ". Вернусь к этому чуть позже.")); return; }

            run.found |= 1 << index;
            item.SetActive(false);
            StartCoroutine(Recall(index));
        }

        /// <summary>
        /// Memory played for a collected keepsake. Only indices 0 to 2 have flashback clips. The
        /// objective is blanked during the scene, and Remind at the end restores it with the new
        /// count.
        /// </summary>
        private IEnumerator Recall(int index)
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            view.SetObjective("");
            if (flashbacks != null && index < 3)
                yield return flashbacks.Play(index, player, Fade);
            switch (index)
            {
                case 0:
                    yield return SayFor("Интересно... Кто эта девочка?", 2.3f);
                    yield return SayFor("Похоже, я не помню её...", 2.2f);
                    break;
                case 1:
                    yield return SayFor("Что-то... Что?", 1.6f);
                    yield return SayFor("Почему-то её черты лица мне не приходят в голову...", 3.1f);
                    yield return SayFor("Что это за девушка?", 1.8f);
                    yield return SayFor("Л-ладно...", 1.3f);
                    break;
                case 2:
                    yield return SayFor("М-мне плохо...", 2f);
                    break;
                case 3:
                    yield return SayFor("Мой старый ремень, который я носил на работу!", 2.8f);
                    yield return SayFor("Вот мой старина!", 1.6f);
                    yield return SayFor("Может ты и пригодишься сегодня!", 2.1f);
                    break;
                case 4:
                    yield return SayFor("Песочная формочка. Из неё выходили черепахи с вечной улыбкой.", 3.1f);
                    break;
                case 5:
                    yield return SayFor("Матрёшка. Самую маленькую я всегда убирал в карман на удачу.", 3.1f);
                    break;
                case 6:
                    yield return SayFor("Старая перчатка. До сих пор пахнет спортзалом и мандаринами.", 3.2f);
                    break;
            }
            // Checked after the item's own lines, so the closing remark plays only on the recall
            // that completes the set.
            if (run.found == AllKeepsakes)
            {
                yield return SayFor("Ну кажется, этого хватит?", 2f);
                yield return SayFor("Теплее моего ремня — нет уже ничего в этой квартире. Ха!", 3.1f);
            }
            EndModal();
            busy = false;
            Remind();
        }

        /// <summary>
        /// The screen only reacts at Home after a locked front door has been tried (triedExit).
        /// Each of the first three uses raises smartAttempts and plays a wake attempt. The third
        /// goes straight into the conversation, and later uses open it at the main hub.
        /// </summary>
        public void TrySmartHome()
        {
            if (busy || modal || director.IsPlaying || run.chapter != Chapter.Home) return;
            if (!run.triedExit) { Notify("Экран спит."); return; }
            // The pre-incremented value is captured, so the coroutine sees 1, 2 or 3 even if the
            // counter changes later.
            if (run.smartAttempts < 3) { int attempt = ++run.smartAttempts; StartCoroutine(WakeSmartHome(attempt)); }
            else SmartHomeConversation();
        }

        /// <summary>
        /// Plays one wake attempt; the attempt number picks the line, the reply and the face shown
        /// on the screen.
        /// </summary>
        private IEnumerator WakeSmartHome(int attempt)
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            yield return SayFor(attempt == 1 ? "Хей" : attempt == 2 ? "Ты живой?" : "ПРОСНИСЬ!", 1f);
            if (smartFace != null) smartFace.text = attempt == 1 ? "-_o" : attempt == 2 ? "@_@" : "O_O";
            yield return SayFor(attempt == 1 ? "Кхмпф" : attempt == 2 ? "Амхпф" : "ААААА", 1.05f,
                "Умный дом", alien:true);
            // After attempts 1 and 2 the face goes back to sleep. After attempt 3 it stays
            // startled into the conversation.
            if (smartFace != null && attempt < 3) smartFace.text = "-_-";
            EndModal();
            busy = false;
            if (attempt == 3) SmartHomeConversation(wokeNow:true);
        }

        /// <summary>
        /// Conversation hub. Topic branches lead back to "main". The door line's cue calls
        /// OpenFlatDoor, which moves the run from Home to Landing. wokeNow starts at the annoyed
        /// opening line instead of the hub.
        /// </summary>
        private void SmartHomeConversation(bool wokeNow = false)
        {
            OpenConversation("Умный дом", new[]
            {
                Speech("angry", "npc", "У тебя под пальцем есть кнопка громкости? Это был сон. Хороший. Впервые за девять обновлений.", "main"),
                Speech("main", "npc", "Ладно. Чего тебе?", null, new[]
                {
                    Option("Открой входную дверь.", "door"),
                    Option("Можем устроить праздник?", "party"),
                    Option("Ты вообще считаешь себя живым?", "life"),
                    Option("Почему здесь так мало знают о Земле?", "planet"),
                    Option("Расскажи про соседей.", "neighbors"),
                    Option("Поговорим позже.", "")
                }),
                Speech("door", "npc", "Открываю. Если встретишь лифт, не говори ему, что я спал.", null, cue:OpenFlatDoor),
                Speech("party", "npc", "Тогда считаю до трёх. Три! Танцуют все, кто подключён к квартирному щитку.", "party2", cue:()=>StartCoroutine(PartyLights())),
                Speech("party2", "npc", "Холодильник отказался танцевать. У него тяжёлый компрессор. Поставить эту песню на звонок?", null, new[]
                {
                    Option("Оставь её для следующего праздника.", "party3"),
                    Option("Береги соседей. Достаточно.", "party4")
                }),
                Speech("party3", "npc", "Сохранил в папку «Когда гости всё-таки придут».", "main"),
                Speech("party4", "npc", "Тири только что одобрительно постучал в стену. Я так это трактую.", "main"),
                Speech("life", "npc", "Я боюсь отключения света. Если это не жизнь, то очень старательная имитация.", "life2"),
                Speech("life2", "npc", "А тебе бывает страшно, когда забываешь что-то важное?", null, new[]
                {
                    Option("Да. Особенно лица.", "faces"),
                    Option("Иногда забыть даже легче.", "forget")
                }),
                Speech("faces", "npc", "Я бы записывал имена. Лица занимают слишком много места, а имя можно носить с собой.", "main"),
                Speech("forget", "npc", "Только смотри, что отдаёшь. Архив не ведёт корзину удалённых воспоминаний.", "main"),
                Speech("planet", "npc", "Тут всё из Освара выдают за привозное. А настоящее земное хранят как редкость.", "planet2"),
                Speech("planet2", "npc", "Лифт знает, где рынок. Скажи ему «нижний уровень Освара».", "main"),
                Speech("neighbors", "npc", "Тири слышит, когда ты поздно возвращаешься. Он ставит чайник через стенку.", "main")
            }, entry:wokeNow ? "angry" : "main", speakerName:"Умный дом");
        }

        /// <summary>
        /// Six alternating face and colour frames of 0.27 s, about 1.62 s in all. The lamp copies
        /// each colour, then the face is left startled with its original colour and the lamp
        /// switched off. Nothing happens without a face text.
        /// </summary>
        private IEnumerator PartyLights()
        {
            if (smartFace == null) yield break;
            Color original = smartFace.color;
            if (partyLamp != null) partyLamp.enabled = true;
            for (int i = 0; i < 6; i++)
            {
                smartFace.text = i % 2 == 0 ? "^_^" : "o_o";
                smartFace.color = i % 2 == 0 ? new Color(1f, 0.57f, 0.43f) : new Color(0.58f, 0.9f, 0.8f);
                if (partyLamp != null) partyLamp.color = smartFace.color;
                yield return new WaitForSeconds(0.27f);
            }
            smartFace.text = "O_O";
            smartFace.color = original;
            if (partyLamp != null) partyLamp.enabled = false;
        }

        /// <summary>
        /// Marks the lift as called and waits liftWait seconds. The neighbour point is found once
        /// by role. It may greet the player once after 2.6 s if the story is idle and the player is
        /// within sqrt(8), about 2.83 m. The lift then arrives and its eye appears.
        /// </summary>
        private IEnumerator WaitForLift()
        {
            run.liftCalled = true;
            Remind();
            BreadStoryPoint neighbor = System.Array.Find(Object.FindObjectsByType<BreadStoryPoint>(FindObjectsSortMode.None),
                point => point.PointRole == BreadStoryPoint.Role.Neighbor);
            bool greeted = false;
            for (float elapsed = 0f; elapsed < liftWait; elapsed += Time.deltaTime)
            {
                if (!greeted && elapsed > 2.6f && neighbor != null && !busy && !modal
                    && !director.IsPlaying
                    && (neighbor.transform.position - player.transform.position).sqrMagnitude < 8f)
                {
                    greeted = true;
                    Notify("Опять на нижний уровень? Что ты там ищешь?", "Тири", true);
                }
                // Goes from 0 to 1 over the last 3.5 s of the wait. Example: liftWait 30 at
                // elapsed 28.25 gives 1 - 1.75/3.5 = 0.5, so sin(0.5π) = 1 and the full 0.026
                // shake applies; earlier than 26.5 s it clamps to 0.
                float arrival = Mathf.Clamp01(1f - (liftWait - elapsed) / 3.5f);
                // The shake only applies outside the cabin and within sqrt(18), about 4.24 m, of
                // the landing marker.
                player.CinematicVibration = !inLift && liftLanding != null
                    && (liftLanding.position - player.transform.position).sqrMagnitude < 18f
                    ? Mathf.Sin(arrival * Mathf.PI) * 0.026f : 0f;
                yield return null;
            }
            // Cleared explicitly, because the loop's last value may be non-zero.
            player.CinematicVibration = 0f;
            run.liftArrived = true;
            if (liftEye != null) liftEye.SetActive(true);
            Remind();
        }

        /// <summary>
        /// Lift conversation. Entering the "ready" line runs AcceptLiftAddress, so it opens at
        /// "ready" once the address has been accepted. Departing and stepping out are queued in
        /// directorAfterFinish, so the fade starts only after the dialogue has closed.
        /// </summary>
        private void TalkToLift()
        {
            OpenConversation("Лифт", new[]
            {
                Speech("main", "npc", "Смотрю прямо на тебя. Это сканирование, у нас так вежливо. Тебе куда?", null, new[]
                {
                    Option("На архивный рынок. Нижний уровень Освара.", "address"),
                    Option("Почему ты так долго ехал?", "wait"),
                    Option("Тебе нравится смотреть на людей?", "eye"),
                    Option("Как там, наверху?", "upper"),
                    Option("Выйти на площадку.", "leave"),
                    Option("Я ещё подумаю.", "")
                }),
                Speech("address", "npc", "Архивный рынок. Мне до него не проложили шахту, высажу на остановке. Там найдёшь Глота.", "ready"),
                Speech("ready", "npc", "Маршрут записан. Скажи, когда ехать.", null, new[]
                {
                    Option("Поехали.", "depart"),
                    Option("Секунду, я ещё выйду.", "leave"),
                    Option("Обсудим кое-что ещё.", "main")
                }, AcceptLiftAddress),
                Speech("depart", "npc", "Держись за поручень. Я предупредил.", cue:()=>
                { directorAfterFinish = () => StartCoroutine(DepartLift()); }),
                Speech("leave", "npc", "Подожду здесь.", cue:()=>
                { directorAfterFinish = () => StartCoroutine(BoardLift(false)); }),
                Speech("wait", "npc", "Пропускал грузовую кабину. На этом тросе даже вежливость регулируется расписанием.", "main"),
                Speech("eye", "npc", "Иначе не поймёшь, зашёл пассажир или опять провезли горшок с фикусом.", "eye2"),
                Speech("eye2", "npc", "Фикус, кстати, всегда платит вовремя. Но с ним скучно.", "main"),
                Speech("upper", "npc", "Наверху ветер гнёт вывески. Внизу рынок гнёт цены. Мне спокойнее между этажами.", "main")
            }, entry:run.liftReady ? "ready" : "main", speakerName:"Лифт");
        }

        /// <summary>
        /// Only answers while the player is inside the cabin, as recorded by the last BoardLift.
        /// </summary>
        public void UseLiftCabin()
        {
            if (!inLift || busy || modal || director.IsPlaying) return;
            TalkToLift();
        }

        /// <summary>
        /// Moves between cabin and landing under a fade while the chapter stays Landing. Without
        /// both markers nothing moves, and boarding falls back to opening the lift conversation in
        /// place.
        /// </summary>
        private IEnumerator BoardLift(bool board)
        {
            if (liftCabin == null || liftLanding == null)
            {
                if (board) TalkToLift();
                yield break;
            }
            inLift = board;
            yield return Move(Chapter.Landing, board ? liftCabin : liftLanding);
        }

        /// <summary>
        /// Neighbour chat. Two friendly branches add +1 and the rude one adds -1. ChangeAttitude
        /// keeps only the first verdict, so whichever of these the player reaches first is the one
        /// that counts.
        /// </summary>
        private void TalkToNeighbor(DialogueActor neighbor)
        {
            OpenConversation("Тири", new[]
            {
                Speech("main", "npc", "О, опять куда-то собрался?", null, new[]
                {
                    Option("Хочу купить кое-что с Земли. А ты как?", "earth"),
                    Option("В магазин. Ненадолго.", "market"),
                    Option("Ты давно живёшь на этой планете?", "life"),
                    Option("У тебя всегда пахнет чаем. Какой завариваешь?", "tea"),
                    Option("Взял с собой фотографию мамы.", "face"),
                    Option("А тебе обязательно знать?", "rude"),
                    Option("Поговорим позже.", "")
                }),
                Speech("earth", "npc", "Земное молоко? Мой дядя хранит пустую бутылку. Говорит, она пахнет дождём.", "market", cue:()=>ChangeAttitude(BreadStoryPoint.Role.Neighbor, 1)),
                Speech("market", "npc", "Глот берёт истории за проезд. Дай ему такую, которую не жалко рассказать незнакомцу.", "main"),
                Speech("life", "npc", "С детства. Долго думал, что все миры серые. Потом кто-то привёз пакет с земной травой.", "life2"),
                Speech("life2", "npc", "Зелёную увидел всего раз. А запах помню лучше, чем дни рождения.", "main"),
                Speech("tea", "npc", "Здесь его называют крепким, но я кладу сахар. Если вернёшься поздно, заглядывай.", "main", cue:()=>ChangeAttitude(BreadStoryPoint.Role.Neighbor, 1)),
                Speech("face", "npc", "Тогда держи её во внутреннем кармане. Я свою первую фотографию носил у самого сердца. Всё боялся, что на улице её выдует из рук.", "main"),
                Speech("rude", "npc", "Нет. Просто приятно знать, что кто-то собирается вернуться.", "main", cue:()=>ChangeAttitude(BreadStoryPoint.Role.Neighbor, -1))
            }, speakerName:"Тири", actor:neighbor);
        }

        /// <summary>
        /// Holds busy for the two-second remark, so no other interaction starts over it.
        /// </summary>
        private IEnumerator Comment(string message)
        {
            busy = true;
            yield return SayFor(message, 2f);
            busy = false;
        }
        private void SetPrompt(string text)
        {
            // A new prompt deliberately replaces any older line. Without this the first prompt
            // remains on screen after its timer fires, even when the replacement is empty.
            asideRevision++;
            // An empty prompt clears the aside at once, and the revision bump stops any pending
            // SayFor from clearing whatever is shown next.
            if (text.Length == 0) director.ClearAside();
            else director.ShowAside("", text);
        }
        /// <summary>
        /// Fire-and-forget aside of about 3.15 s. It is skipped while a conversation plays, and it
        /// does not set busy, so the player can keep acting.
        /// </summary>
        private void Notify(string message, string speaker = "Даниэль", bool alien = false)
        {
            if (!director.IsPlaying) StartCoroutine(SayFor(message, 3.15f, speaker, alien:alien));
        }
        /// <summary>
        /// Shows a timed aside, then clears it only if no newer aside has replaced it. If the voice
        /// reports a spoken length, the wait covers it: for example, seconds 2 and spoken 3.4 wait
        /// 3.5 s.
        /// </summary>
        private IEnumerator SayFor(string message, float seconds, string speaker = "Даниэль",
            AudioClip voice = null, bool alien = false)
        {
            int revision = ++asideRevision;
            float spoken = director.ShowAside(speaker, message, alien, voice:voice);
            if (spoken > 0f) seconds = Mathf.Max(seconds, spoken + 0.1f);
            yield return new WaitForSeconds(seconds);
            if (revision == asideRevision) director.ClearAside();
        }


        /// <summary>
        /// Builds a fresh dialogue asset from lines and plays it on a child runner, which is
        /// created the first time and reused after that. It does nothing while another dialogue
        /// plays. The runner's finish listener runs directorAfterFinish once and clears it, and
        /// cancelling drops it.
        /// </summary>
        private void OpenConversation(string title, DialogueAsset.Line[] lines, string entry = null,
            string speakerName = "Ты", System.Action onComplete = null, DialogueActor actor = null)
        {
            if (director.IsPlaying) return;
            if (scriptedConversation == null)
            {
                GameObject runner = new GameObject("Story conversation");
                runner.transform.SetParent(transform, false);
                scriptedConversation = runner.AddComponent<DialogueConversation>();
                scriptedConversation.director = director;
                scriptedConversation.onFinished.AddListener(() => { System.Action next = directorAfterFinish;
                    directorAfterFinish = null; next?.Invoke(); });
                scriptedConversation.onCancelled.AddListener(() => directorAfterFinish = null);
            }
            // Each call creates a new asset instance, so the previous one is destroyed here;
            // OnDestroy frees the last one.
            if (scriptedConversation.dialogue != null) Destroy(scriptedConversation.dialogue);
            DialogueAsset asset = ScriptableObject.CreateInstance<DialogueAsset>();
            asset.title = title;
            // With no explicit entry, the first line's id is used, so callers that insert "main"
            // at index 0 make it the entry.
            asset.entry = entry ?? lines[0].id;
            asset.lines.AddRange(lines);
            scriptedConversation.dialogue = asset;
            scriptedConversation.actors.Clear();
            scriptedConversation.actors.Add(new DialogueConversation.ActorBinding
            { id = "player", displayName = "Ты" });
            scriptedConversation.actors.Add(new DialogueConversation.ActorBinding
            { id = "npc", displayName = speakerName, actor = actor });
            scriptedConversation.signals.Clear();
            // Cue bindings gathered by Speech go to this conversation and the queue is emptied for
            // the next one.
            scriptedConversation.signals.AddRange(pendingSignals); pendingSignals.Clear();
            AddConversationShot(actor, asset, scriptedConversation);
            // Set before play. A line cue that assigns directorAfterFinish while the conversation
            // runs replaces this value.
            directorAfterFinish = onComplete;
            scriptedConversation.TryPlay();
        }

        /// <summary>
        /// Builds one line. npc lines animate the mouth. A cue becomes a signal binding named after
        /// the line id, plus a matching onEnter cue, so it fires when the line is entered.
        /// </summary>
        private DialogueAsset.Line Speech(string id, string speaker, string message, string next = null,
            DialogueAsset.Choice[] choices = null, System.Action cue = null)
        {
            DialogueAsset.Line line = new DialogueAsset.Line
            { id = id, speaker = speaker, text = message, next = next,
              animateMouth = speaker == "npc" };
            if (choices != null) line.choices.AddRange(choices);
            if (cue != null)
            {
                DialogueConversation.SignalBinding binding = new DialogueConversation.SignalBinding
                { actor = "", name = id };
                binding.action.AddListener(() => cue());
                pendingSignals.Add(binding);
                line.onEnter.Add(new DialogueAsset.Cue { actor = "", name = id });
            }
            return line;
        }
        
        private static DialogueAsset.Choice Option(string label, string next) =>
            new DialogueAsset.Choice { text = label, next = next };

        /// <summary>
        /// Counts set bits by clearing the lowest one each pass. Example: 1011 becomes 1010, then
        /// 1000, then 0, giving 3.
        /// </summary>
        private static int CountBits(int bits)
        {
            int count = 0;
            while (bits != 0) { count++; bits &= bits - 1; }
            return count;
        }

        /// <summary>
        /// Broadcast on the receiver. The camera is placed at offsets in the receiver parent's
        /// rotation frame around the glass centre: a wide shot first, then a slow push on the
        /// second line. It then hides the receiver and frames the player.
        /// </summary>
        private IEnumerator PlayBroadcast()
        {
            Camera camera = player.GameplayCamera;
            Vector3 focus = camera.transform.position + camera.transform.forward;
            System.Action<float> closeShot = null;
            // The receiver model stays still; only its emissive glass reports the voice.
            if (televisionAlien != null && televisionAlien.TryGetComponent(out Renderer receiver))
            {
                televisionAlien.SetActive(true);
                televisionMouth ??= new TelevisionMouth(receiver);
                focus = receiver.bounds.center;
                Transform parent = televisionAlien.transform.parent;
                if (televisionVoice == null)
                {
                    televisionVoice = AudioOcclusion.CreateVoice(televisionAlien.transform);
                    televisionVoice.transform.position = focus;
                }
                Vector3 wide = focus + parent.rotation * new Vector3(0.69f, 0.47f, 1.53f);
                Vector3 close = focus + parent.rotation * new Vector3(0.16f, 0.33f, 0.94f);
                // If the wide spot is blocked, the current camera position is used. Close falls
                // back to wide, and push to close, so each shot always has some position.
                if (!BroadcastFrameClear(focus, wide)) wide = camera.transform.position;
                Vector3 aim = focus - Vector3.up * 0.12f;
                player.SetScriptedView(new Pose(wide, Quaternion.LookRotation(aim - wide)), 51f);
                if (!BroadcastFrameClear(focus, close)) close = wide;
                // Push point is 10% of the way from close toward the glass.
                Vector3 push = Vector3.Lerp(close, focus, 0.1f);
                if (!BroadcastFrameClear(focus, push)) push = close;
                // Receives the line's progress from 0 to 1 and eases the camera from close to push
                // at a fixed 43° field of view.
                closeShot = elapsed =>
                {
                    Vector3 position = Vector3.Lerp(close, push, Mathf.SmoothStep(0f, 1f, elapsed));
                    player.SetScriptedView(new Pose(position, Quaternion.LookRotation(focus - position)), 43f);
                };
            }
            yield return SayNewsLine("Первое на нашей планете настоящее земное молоко!", 3f);
            yield return SayNewsLine("Молоко — которое получено из земной коровы!", 2.7f, closeShot);
            yield return SayNewsLine("Стоит целые 90 майндкоинов!!!", 2.4f);
            if (televisionAlien != null) televisionAlien.SetActive(false);
            // Restore full Daniel only when close-up is done, and do it before the next aside.
            FrameDaniel(focus);
        }

        /// <summary>
        /// Speaks one news line through the receiver's spatial voice. The text reveal ends 0.48 s
        /// before the line's duration. Each frame the mouth follows the current character and the
        /// framing callback gets the progress. A '\0' at the end closes the mouth, and the callback
        /// is called with 1 so the shot finishes at its end pose.
        /// </summary>
        private IEnumerator SayNewsLine(string line, float duration, System.Action<float> frame = null)
        {
            int revision = ++asideRevision;
            if (televisionVoice != null) AudioOcclusion.Prepare(televisionVoice, televisionAlien.transform.parent);
            float spoken = director.ShowAside("Диктор", line, alien:true,
                revealSeconds:duration - 0.48f, spatialVoice:televisionVoice);
            if (spoken > 0f) duration = Mathf.Max(duration, spoken + 0.1f);
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                televisionMouth?.Speak(director.AsideSpeechCharacter);
                frame?.Invoke(elapsed / duration);
                yield return null;
            }
            televisionMouth?.Speak('\0');
            frame?.Invoke(1f);
            if (revision == asideRevision) director.ClearAside();
        }

        /// <summary>
        /// Turns the player to face subject, then tries a camera 0.63 m ahead, 0.98 m to one side
        /// and 0.08 m up, looking back at the player's view. The left side is tried first, then the
        /// right. If both are blocked, no scripted view is set here.
        /// </summary>
        private void FrameDaniel(Vector3 subject)
        {
            Vector3 position = player.StandingView.position;
            Vector3 forward = Vector3.ProjectOnPlane(subject - position, Vector3.up).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            player.FaceDirection(subject - position);
            foreach (float lean in new[] { -1f, 1f })
            {
                Vector3 candidate = position + forward * 0.63f + side * (lean * 0.98f)
                    + Vector3.up * 0.08f;
                if (!FrameClear(position, candidate)) continue;
                Quaternion aim = Quaternion.LookRotation(
                    position - Vector3.up * 0.16f - candidate);
                player.SetScriptedView(new Pose(candidate, aim), 53f, true);
                return;
            }
        }

        /// <summary>
        /// Sphere-casts from focus to camera. Hits on the player's own hierarchy are ignored and
        /// any other hit blocks the path. A buffer filled to capacity also counts as blocked.
        /// </summary>
        private bool FrameClear(Vector3 focus, Vector3 camera, float radius = 0.15f)
        {
            Vector3 delta = camera - focus;
            int count = Physics.SphereCastNonAlloc(focus, radius, delta.normalized, framingHits,
                delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++) if (!framingHits[i].transform.IsChildOf(player.transform)) return false;
            return count < framingHits.Length;
        }

        /// <summary>
        /// Walks the player to a spot in front of the photo: photoStance, or 0.87 m along the
        /// photo's flattened forward, kept at the player's height. If no route is planned, a fade
        /// and warp are used instead. Otherwise the player turns toward the first waypoint for 0.44
        /// s, then follows the route while looking at the photo.
        /// </summary>
        private IEnumerator ApproachPhoto()
        {
            CinematicWalk path = new CinematicWalk(player);
            Vector3 start = player.transform.position;
            Vector3 target = photoStance != null ? photoStance.position
                : photoFocus.position + Vector3.ProjectOnPlane(photoFocus.forward, Vector3.up).normalized * 0.87f;
            target = new Vector3(target.x, start.y, target.z);
            IReadOnlyList<Vector3> route = path.Plan(start, target);
            if (route == null)
            {
                yield return Fade(0f, 1f, 0.24f);
                player.WarpTo(target, player.transform.eulerAngles.y);
                player.FaceDirection(photoFocus.position - player.StandingView.position);
                player.SetScriptedView(null);
                yield return Fade(1f, 0f, 0.28f);
                yield break;
            }
            Vector3 viewPosition = player.StandingView.position;
            Vector3 firstLook = route[0] - start;
            // When the first waypoint is within about 0.28 m (squared 0.08), the turn aims at the
            // photo instead, because a very short vector gives an unstable direction.
            if (firstLook.sqrMagnitude < 0.08f) firstLook = photoFocus.position - viewPosition;
            Quaternion from = Quaternion.LookRotation(player.transform.forward);
            Quaternion to = Quaternion.LookRotation(firstLook);
            for (float t = 0f; t < 0.44f; t += Time.deltaTime)
            {
                player.FaceDirection(Quaternion.Slerp(from, to,
                    Mathf.SmoothStep(0f, 1f, t / 0.44f)) * Vector3.forward);
                yield return null;
            }
            player.FaceDirection(firstLook);
            player.SetScriptedView(null);
            yield return path.Follow(route, photoFocus.position);
        }

        /// <summary>
        /// Pick-up animation lasting 2.16 s. The camera approaches until 0.58 s, and the photo
        /// turns toward the viewer from 0.58 to 1.05 s. The hand drops from 1.5 s to about 2.12 s.
        /// Afterwards the photo counts as taken and the bedroom door opens.
        /// </summary>
        private IEnumerator PickUpPhoto()
        {
            waitingForPhoto = false;
            busy = true;
            SetPrompt("");
            Camera cinemaCamera = player.GameplayCamera;
            Pose startView = new Pose(cinemaCamera.transform.position, cinemaCamera.transform.rotation);
            Transform photo = paperPhoto != null ? paperPhoto.transform : photoFocus;
            // With neither a paper photo nor a focus point, the animation is skipped but the photo
            // is still taken.
            if (photo != null)
            {
                Vector3 photoPoint = photoFocus != null ? photoFocus.position : photo.position;
                Vector3 planar = Vector3.ProjectOnPlane(photoPoint - startView.position, Vector3.up);
                Vector3 forward = planar.normalized;
                Vector3 closer = photoPoint - forward * 0.43f + Vector3.up * 0.4f;
                CinematicArms arms = new CinematicArms(player, transform);
                Transform carried = null;
                const float MeetTime = 0.58f, TurnTime = 0.47f, DropTime = 0.62f, Total = 2.16f;
                Vector3 grip = photoPoint - forward * 0.032f
                    + startView.rotation * new Vector3(0.065f, -0.056f, 0f);
                Pose liftedFrom = new Pose(photo.position, photo.rotation);
                for (float elapsed = 0f; elapsed < Total; elapsed += Time.deltaTime)
                {
                    float approach = Mathf.SmoothStep(0f, 1f, elapsed / MeetTime);
                    float turn = Mathf.SmoothStep(0f, 1f, (elapsed - MeetTime) / TurnTime);
                    float drop = Mathf.SmoothStep(0f, 1f, (elapsed - 1.5f) / DropTime);
                    // The camera pulls back while the photo turns. At 1.05 s approach and turn are
                    // both 1, so the viewpoint sits 18% of the way from the start toward the close
                    // point.
                    Vector3 viewpoint = Vector3.Lerp(startView.position, closer, approach * (1f - turn * 0.82f));
                    Quaternion view = Quaternion.LookRotation(photoPoint - viewpoint);
                    player.SetScriptedView(new Pose(viewpoint, view), 58f);
                    Vector3 rightShoulder = viewpoint + view * new Vector3(0.18f, -0.195f, -0.04f);
                    Vector3 rightHandRest = viewpoint + view * new Vector3(0.25f, -0.47f, 0.3f);
                    // The right hand rises through the lower-right edge instead of passing over
                    // the face, lifts the photograph, turns it toward Daniel, and drops to trouser.
                    Vector3 lifted = viewpoint + view * new Vector3(0.045f, -0.2f, 0.53f);
                    Vector3 rightHand = Vector3.Lerp(Vector3.Lerp(liftedFrom.position, lifted, turn),
                        viewpoint + view * new Vector3(0.26f, -0.6f, 0.29f), drop);
                    Quaternion flip = Quaternion.LookRotation(view * -Vector3.forward, view * Vector3.up);
                    Quaternion held = Quaternion.Slerp(liftedFrom.rotation, flip, turn)
                        * Quaternion.Euler(34f * drop, 0f, -17f * drop);
                    Vector3 targetGrip = rightHand + view * new Vector3(0.115f, 0.048f, -0.018f);
                    Vector3 heldPosition = Vector3.Lerp(Vector3.Lerp(rightHandRest, grip, approach), targetGrip, turn);
                    arms.Pose(1, rightShoulder, heldPosition, view * new Vector3(0.9f, -1f, 0f),
                        Vector3.Slerp(forward, view * Vector3.up, turn * 0.68f), Mathf.Lerp(0.18f, 0.59f, turn));
                    arms.Pose(-1, viewpoint + view * new Vector3(-0.18f, -0.2f, -0.08f),
                        Vector3.Lerp(viewpoint + view * new Vector3(-0.31f, -0.48f, 0.12f),
                            rightHand + view * new Vector3(-0.104f, 0.027f, -0.01f), turn * (1f - drop)),
                        view * new Vector3(-1f, -1f, 0f), forward,
                        0.18f + 0.36f * turn * (1f - drop));
                    // At the meeting time the scene photo is hidden and a visual copy is carried
                    // in its place. The real prop is never moved, and the copy is destroyed when
                    // the animation ends.
                    if (elapsed >= MeetTime && carried == null)
                    {
                        carried = CopyPropVisual(photo);
                        photo.gameObject.SetActive(false);
                    }
                    if (carried != null) carried.SetPositionAndRotation(rightHand, held);
                    yield return null;
                }
                if (carried != null) Destroy(carried.gameObject);
                arms.Dispose();
            }
            TakePhoto();
            if (bedroomDoor != null) { bedroomDoor.enabled = true; bedroomDoor.Open(); }
            player.SetScriptedView(null);
            EndModal();
            busy = false;
        }

        /// <summary>
        /// Builds an unparented copy with one child per MeshRenderer that has a MeshFilter, sharing
        /// mesh and materials. The world lossyScale is used as local scale because the copy's root
        /// has unit scale.
        /// </summary>
        private static Transform CopyPropVisual(Transform prop)
        {
            Transform copy = new GameObject("Photo in hand").transform;
            copy.SetPositionAndRotation(prop.position, prop.rotation);
            foreach (MeshRenderer renderer in prop.GetComponentsInChildren<MeshRenderer>())
                if (renderer.TryGetComponent(out MeshFilter source))
                {
                    Transform part = new GameObject(renderer.name).transform;
                    part.SetParent(copy, false);
                    part.SetPositionAndRotation(renderer.transform.position, renderer.transform.rotation);
                    part.localScale = renderer.transform.lossyScale;
                    part.gameObject.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                    part.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                }
            return copy;
        }

        /// <summary>
        /// Close look at the shop bottle: it aims with a 39° field of view, speaks, then eases the
        /// field of view back over 0.36 s from the held pose. It does nothing after the sale.
        /// </summary>
        private IEnumerator InspectMilk(Transform bottle)
        {
            if (run.memorySold || bottle == null) yield break;
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            yield return FrameObject(bottle.position + Vector3.up * 0.16f, 0.55f, 39f);
            yield return SayFor("Красная крышка. Даже этикетка земная. Девяносто за одну бутылку...", 3.45f);
            Pose close = new Pose(player.GameplayCamera.transform.position,
                player.GameplayCamera.transform.rotation);
            for (float t = 0f; t < 0.36f; t += Time.deltaTime)
            {
                player.SetScriptedView(close, Mathf.Lerp(39f, player.StandingFov, t / 0.36f));
                yield return null;
            }
            player.SetScriptedView(null);
            EndModal();
            busy = false;
        }

        /// <summary>
        /// Builds an over-the-shoulder shot for the conversation's entry line when an actor is
        /// given. It only does so at a horizontal distance between 0.75 m and 3.4 m, and only if
        /// one side's camera position is clear. Shots are cleared first, so an unsuitable case
        /// keeps the ordinary camera.
        /// </summary>
        private void AddConversationShot(DialogueActor actor, DialogueAsset asset,
            DialogueConversation source)
        {
            source.shots.Clear();
            if (actor == null) return;
            Vector3 viewPoint = player.StandingView.position;
            Vector3 to = actor.EyePoint.position;
            Vector3 facing = Vector3.ProjectOnPlane(to - viewPoint, Vector3.up);
            // External conversations retain the ordinary camera. Only build this first-person
            // over-the-shoulder framing when Daniel and the resident are already a talking pair.
            if (facing.magnitude < 0.75f || facing.magnitude > 3.4f) return;
            facing.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            const float ShoulderDistance = 0.44f, LateralOffset = 0.75f, VerticalOffset = 0.12f;
            // Tries the left side (lean -1) first, then the right. The camera sits 0.44 m behind
            // the view, 0.75 m to the side and 0.12 m up.
            for (int lean = -1; lean <= 1; lean += 2)
            {
                Vector3 candidate = viewPoint - facing * ShoulderDistance
                    + right * (LateralOffset * lean) + Vector3.up * VerticalOffset;
                if (!FrameClear(viewPoint, candidate)) continue;
                if (conversationShot == null)
                {
                    GameObject runner = new GameObject("Conversation over shoulder");
                    runner.transform.SetParent(transform, false);
                    conversationShot = runner.AddComponent<DialogueShot>();
                }
                // Aims at a point 28% of the way from the actor's eye toward just below the
                // player's view, so both stay in frame.
                conversationShot.transform.SetPositionAndRotation(
                    candidate,
                    Quaternion.LookRotation(Vector3.Lerp(to, viewPoint - Vector3.up * 0.18f, 0.28f) - candidate));
                conversationShot.fieldOfView = 51f;
                source.shots.Add(new DialogueConversation.ShotBinding { id = "portrait", shot = conversationShot });
                // Only the entry line switches to the shot, blending in over 0.36 s.
                DialogueAsset.Line line = asset.Find(asset.entry);
                line.cameraMode = DialogueAsset.CameraMode.Shot;
                line.shot = "portrait"; line.blendSeconds = 0.36f;
                return;
            }
        }

        /// <summary>
        /// Lift departure: the camera shakes for 2.15 s with a sine that covers 0.8 of a half wave,
        /// then the city scene loads at the Street chapter.
        /// </summary>
        private IEnumerator DepartLift()
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            for (float t = 0f; t < 2.15f; t += Time.deltaTime)
            {
                player.CinematicVibration = Mathf.Sin(t / 2.15f * Mathf.PI * 0.8f) * 0.037f;
                yield return null;
            }
            player.CinematicVibration = 0f;
            yield return Load(CityScene, Chapter.Street);
        }

        /// <summary>
        /// True only once the homeward ride has returned the player to the street.
        /// </summary>
        internal bool CanWalkToHomeLift => run.chapter == Chapter.Returning && run.returnedToStreet;

        /// <summary>
        /// Needs all three roots. If any is missing, no sector changes.
        /// </summary>
        private void ShowCitySector(CitySector sector)
        {
            if (streetSector == null || transitCabin == null || marketSector == null) return;
            streetSector.SetActive(sector == CitySector.Street);
            transitCabin.SetActive(sector == CitySector.Cabin);
            marketSector.SetActive(sector == CitySector.Market);
        }

        /// <summary>
        /// The shop door opens only in Market or Bakery before the sale, and only after the
        /// inspection has been passed.
        /// </summary>
        private void UseShopDoor()
        {
            if (run.memorySold || (run.chapter != Chapter.Market && run.chapter != Chapter.Bakery)) return;
            if (!run.inspectionPassed) { Notify("Сначала надо поговорить с Куфом."); return; }
            if (shopDoor == null) return;
            shopDoor.enabled = true;
            shopDoor.Open();
        }

        /// <summary>
        /// The trigger matters only for the player, after inspection, outside a ride and before the
        /// return ride. Entering before the sale moves Market to Bakery. Leaving Bakery moves to
        /// Returning if sold and back to Market if not. Any other crossing returns without calling
        /// Remind.
        /// </summary>
        internal void CrossShopThreshold(PlayerController visitor, bool entering)
        {
            if (visitor != player || !run.inspectionPassed || ridingTransit || run.returnedToStreet) return;
            if (entering && run.chapter == Chapter.Market && !run.memorySold) run.chapter = Chapter.Bakery;
            else if (!entering && run.chapter == Chapter.Bakery)
            {
                run.chapter = run.memorySold ? Chapter.Returning : Chapter.Market;
                // After the sale the shop and its entrance are hidden, and the short memory
                // interference plays.
                if (run.memorySold) { HideMilkShop(); PlayMemoryInterference(false); }
            }
            else return;
            Remind();
        }

        private void HideMilkShop()
        {
            if (milkShop != null) milkShop.SetActive(false);
            if (milkShopEntrance != null) milkShopEntrance.SetActive(false);
        }

        /// <summary>
        /// Entering is allowed only when no interior is active, and leaving only from the current
        /// one. Entering also needs both city sectors and an interior active in the hierarchy.
        /// </summary>
        internal void UseInterior(DistrictInterior interior, bool leave = false)
        {
            if (busy || modal || director.IsPlaying || ridingTransit
                || (leave ? currentInterior != interior : currentInterior != null)) return;
            if (!leave && (streetSector == null || marketSector == null
                || !interior.gameObject.activeInHierarchy)) return;
            StartCoroutine(TransitionInterior(interior, leave));
        }

        /// <summary>
        /// Swaps between the street and a room under a fade, without releasing the cursor. On entry
        /// it records whichever of street or market was active, so leaving restores that same
        /// sector.
        /// </summary>
        private IEnumerator TransitionInterior(DistrictInterior interior, bool leave)
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:false);
            yield return Fade(0f, 1f, 0.35f);
            if (leave)
            {
                exterior.SetActive(true);
                MoveTo(interior.StreetReturn);
                interior.Room.SetActive(false);
                currentInterior = null;
                exterior = null;
            }
            else
            {
                exterior = streetSector.activeSelf ? streetSector : marketSector;
                exterior.SetActive(false);
                currentInterior = interior;
                interior.Room.SetActive(true);
                MoveTo(interior.Arrival);
            }
            yield return Fade(1f, 0f, 0.42f);
            EndModal();
            busy = false;
        }

        internal void InspectInterior(DistrictInterior interior, string observation)
        {
            if (busy || modal || director.IsPlaying || currentInterior != interior) return;
            Notify(observation);
        }

        /// <summary>
        /// Plays the interior's own dialogue through OpenConversation. A new runtime asset is built
        /// from its lines, so the runner's clean-up destroys that copy and not the interior's
        /// asset.
        /// </summary>
        internal void TalkInside(DistrictInterior interior)
        {
            if (busy || modal || director.IsPlaying || currentInterior != interior || interior.Conversation == null) return;
            DialogueActor resident = interior.Resident;
            if (resident != null && resident.animator != null) resident.animator.SetTrigger("Greet");
            DialogueAsset conversation = interior.Conversation;
            OpenConversation(conversation.title, conversation.lines.ToArray(), conversation.entry,
                interior.ResidentName, null, resident);
        }

        /// <summary>
        /// Found memories not yet spent. Example: found 127 and spent 9 (bits 0 and 3) leave 118.
        /// </summary>
        private int RemainingMemories => run.found & ~run.spentMemories;
        /// <summary>
        /// The mother's memory can be offered only in the shop, before the sale, while the photo is
        /// held and once every found memory has been spent.
        /// </summary>
        private bool CanOfferMotherMemory => run.chapter == Chapter.Bakery && !run.memorySold && run.hasMotherPhoto && RemainingMemories == 0;
        private bool HasMemory(int index) => index >= 0 && index < Stories.Length && (RemainingMemories & (1 << index)) != 0;
        /// <summary>
        /// Returns false for an absent or already spent memory, so a cue that fires twice spends it
        /// only once.
        /// </summary>
        private bool SpendMemory(int index) { if (!HasMemory(index)) return false; run.spentMemories |= 1 << index; return true; }

        /// <summary>
        /// Handles story-specific point roles and returns true when the use is consumed. Returning
        /// false lets Use apply its generic fallback; that happens for the neighbour, driver,
        /// inspector, shopkeeper and scanner roles outside their chapter.
        /// </summary>
        private bool UseMilkPoint(BreadStoryPoint point)
        {
            switch (point.PointRole)
            {
                case BreadStoryPoint.Role.Bed: WakeUp(); return true;
                case BreadStoryPoint.Role.Mother: TryTelevision(); return true;
                case BreadStoryPoint.Role.Photo: TryPhoto(); return true;
                case BreadStoryPoint.Role.News: TrySmartHome(); return true;
                case BreadStoryPoint.Role.FlatDoor:
                    // The front door opens in Final and toggles on the landing. At Home with all
                    // keepsakes it records the attempt, which unlocks the smart-home screen.
                    // Otherwise it only speaks.
                    if (run.chapter == Chapter.Final) OpenFlatDoor(); else if (run.chapter == Chapter.Landing && flatDoor != null) flatDoor.Toggle();
                    else if (run.chapter == Chapter.Home && run.found == AllKeepsakes) { run.triedExit = true; Remind(); StartCoroutine(Comment("Заперто. Похоже, нужно разбудить умный дом.")); }
                    else StartCoroutine(Comment("Сначала соберусь.")); return true;
                case BreadStoryPoint.Role.Neighbor: if (run.chapter == Chapter.Landing) { TalkToNeighbor(point.Actor); return true; } break;
                case BreadStoryPoint.Role.Lift:
                    // Outside Landing the use is consumed silently. The first use calls the lift,
                    // and after arrival a use boards it. Between the call and the arrival nothing
                    // happens.
                    if (run.chapter != Chapter.Landing) return true;
                    else if (!run.liftCalled) StartCoroutine(WaitForLift());
                    else if (run.liftArrived) StartCoroutine(BoardLift(true));
                    return true;
                case BreadStoryPoint.Role.LiftRide:
                    if (run.chapter != Chapter.Landing) return true;
                    else if (!run.liftCalled) StartCoroutine(WaitForLift());
                    else if (run.liftArrived) StartCoroutine(BoardLift(true));
                    return true;
                case BreadStoryPoint.Role.Driver: if (run.chapter == Chapter.Street) { TalkTrade(BreadStoryPoint.Role.Driver, point.Actor); return true; } break;
                case BreadStoryPoint.Role.Stitcher: case BreadStoryPoint.Role.Medic: case BreadStoryPoint.Role.Conductor:
                    TalkToResident(point); return true;
                case BreadStoryPoint.Role.Inspector: if (run.chapter == Chapter.Market) { TalkTrade(BreadStoryPoint.Role.Inspector, point.Actor); return true; } break;
                case BreadStoryPoint.Role.Baker: if (run.chapter == Chapter.Bakery) { TalkTrade(BreadStoryPoint.Role.Baker, point.Actor); return true; } break;
                case BreadStoryPoint.Role.Scanner: if (run.chapter == Chapter.Bakery) { TalkTrade(BreadStoryPoint.Role.Baker); return true; } break;
                case BreadStoryPoint.Role.StreetAd: Notify("Земное молоко в архивной лавке. Девяносто майндкоинов."); return true;
                case BreadStoryPoint.Role.DisplayBread:
                    // Inspects the child called "Earth milk bottle" if there is one, otherwise the
                    // display object itself.
                    if (!run.memorySold && shopBread != null)
                        StartCoroutine(InspectMilk(shopBread.transform.Find("Earth milk bottle")
                            ?? shopBread.transform));
                    return true;
                case BreadStoryPoint.Role.FinalBread:
                    // Two-line tasting scene. The second line's cue runs TasteBread, which allows
                    // the receiver to be tuned.
                    if (run.chapter == Chapter.Final && !run.tasted) OpenConversation("Земное молоко", new[]
                    {
                        Speech("taste", "player", "Холодное. И чуть сладкое. В той кухне мне подавали кружку тёплой. Лица я опять не вижу. Зато помню, что за кружкой не нужно было тянуться.", "ticket"),
                        Speech("ticket", "player", "На квитанции Паха есть номер канала. Попробую набрать его на телевизоре.", cue:TasteBread)
                    });
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Driver and inspector share one layout. Before payment there is an option whose cue
        /// queues the trade device after the conversation ends. A question branch leads back to
        /// "main". "main" is inserted at index 0 so it becomes the entry. The shopkeeper has its
        /// own conversation.
        /// </summary>
        private void TalkTrade(BreadStoryPoint.Role role, DialogueActor actor = null)
        {
            if (role == BreadStoryPoint.Role.Baker) { TalkToShopkeeper(actor); return; }
            bool driver = role == BreadStoryPoint.Role.Driver;
            string speaker = driver ? "Глот" : "Куф";
            var choices = new List<DialogueAsset.Choice>();
            var lines = new List<DialogueAsset.Line>();
            bool paid = driver ? run.transitPaid : run.inspectionPassed;
            string ask = driver
                ? "До рынка довезу. Деньгами меня рассчитывает станция, а к концу смены всё равно хочется хлеба. Расскажи, что на Земле люди делают руками. Или что-нибудь про лето."
                : "Перед рынком я спрашиваю каждого, за чем он пришёл. Одни говорят «бутылка», другие — «вчера». Мне нужно понять, что ты понесёшь обратно, если бутылка разобьётся.";
            if (paid)
                ask = driver ? "Проезд записан. Залезай, пока двери не закрылись."
                    : "Проходи к Паху. И не ставь бутылку на горячую плиту.";
            else
            {
                choices.Add(Option("Достать мыслительное устройство.", "scanner"));
                lines.Add(Speech("scanner", "player", "Сейчас найду запись.", cue:() =>
                { directorAfterFinish = () => OpenTradeDevice(role, actor); }));
            }
            choices.Add(Option(driver ? "Почему ты берёшь истории?" : "Что здесь запрещено?", "about"));
            choices.Add(Option("До встречи.", ""));
            lines.Add(Speech("about", "npc", driver ? "Смены длинные. Из кабины весь Освар одинаковый. А в чужих рассказах хоть меняются времена года. После них утром можно открыть окно и знать, чего ждёшь от воздуха." : "Живое с Земли вывозить нельзя. Зато вчера я подписал разрешение на дождь. Он шёл пять минут над чьим-то крыльцом. В накладной значилось: две пустые банки.", "main"));
            lines.Insert(0, Speech("main", "npc", ask, null, choices.ToArray()));
            OpenConversation(speaker, lines.ToArray(), null, speaker, null, actor);
        }

        /// <summary>
        /// Memories each gate accepts: the driver takes indices 0, 3, 4 and 6, and the inspector
        /// takes all but 2. No other role accepts any.
        /// </summary>
        private static bool Accepts(BreadStoryPoint.Role role, int index) =>
            role switch
            {
                BreadStoryPoint.Role.Driver => index is 0 or 3 or 4 or 6,
                BreadStoryPoint.Role.Inspector => index != 2,
                _ => false
            };

        /// <summary>
        /// After the sale only a closing line plays. Before it, the price comes from MilkPrice, and
        /// the device option queues OpenTradeDevice for the shop.
        /// </summary>
        private void TalkToShopkeeper(DialogueActor actor)
        {
            if (run.memorySold)
            {
                OpenConversation("Пах", new[]
                {
                    Speech("done", "npc", "Бутылка у тебя. Проверь квитанцию, когда вернёшься домой. Канал лучше открывать с домашнего приёмника.")
                }, speakerName:"Пах", actor:actor);
                return;
            }
            var choices = new List<DialogueAsset.Choice>();
            var lines = new List<DialogueAsset.Line>();
            choices.Add(Option("Достать мыслительное устройство.", "scanner"));
            lines.Add(Speech("scanner", "player", "Сейчас покажу, что у меня есть.", cue:() =>
            { directorAfterFinish = () => OpenTradeDevice(BreadStoryPoint.Role.Baker, actor); }));
            choices.Add(Option("Откуда у тебя молоко?", "about"));
            choices.Add(Option("Зачем тебе чужие воспоминания?", "warmth"));
            choices.Add(Option("Я ещё подумаю.", ""));
            lines.Add(Speech("about", "npc", "До нас долетел ящик с земной холодильной станции. Две бутылки треснули при посадке. Эта последняя.", "main"));
            lines.Add(Speech("warmth", "npc", "Человек приносит, как ему однажды придержали дверь. Другой покупает эту минуту, чтобы пережить ночь. Я сижу за прилавком между ними и пытаюсь не смотреть, у кого потом мёрзнут руки.", "warmth2"));
            lines.Add(Speech("warmth2", "npc", "Здесь говорят «хлеб насущный». У хлеба хотя бы видно, сколько отрезал. В счёте архива всё помещается в одно слово: принято.", "main"));
            lines.Insert(0, Speech("main", "npc", $"Одна бутылка. Земная корова, без подмены. Стоит {MilkPrice} майндкоинов. Если хочешь обменяться, покажи, что принёс.",
                null, choices.ToArray()));
            OpenConversation("Пах", lines.ToArray(), speakerName:"Пах", actor:actor);
        }

        /// <summary>
        /// Lists every unspent memory in index order. For the shop it appends the mother's record
        /// last while it can be offered. The list is built before TryBeginDevice, so a refused open
        /// leaves nothing queued.
        /// </summary>
        private void OpenTradeDevice(BreadStoryPoint.Role role, DialogueActor actor)
        {
            var available = new List<int>();
            // Trade records are explicit choices. The mother's memory is listed only once memory
            // trading is actually possible, and can never be obtained through scene discovery.
            for (int i = 0; i < Stories.Length; i++) if (HasMemory(i)) available.Add(i);
            if (role == BreadStoryPoint.Role.Baker && CanOfferMotherMemory) available.Add(Stories.Length);
            if (!TryBeginDevice()) return;
            DrawTradeRecords(role, actor, available, 0);
            scanner.Open();
        }

        /// <summary>
        /// Shows up to three records per page with a cycling next button. Example: 5 records give
        /// ceil(5/3) = 2 pages, and page 1 shows the records at positions 3 and 4. Unused slots
        /// keep null labels and actions.
        /// </summary>
        private void DrawTradeRecords(BreadStoryPoint.Role role, DialogueActor actor,
            List<int> records, int page)
        {
            // At least one page, so the modulo for the next page never divides by zero on an empty
            // list.
            int pages = Mathf.Max(1, Mathf.CeilToInt(records.Count / 3f));
            string[] labels = new string[3];
            System.Action[] actions = new System.Action[3];
            bool mother = false;
            for (int i = 0; i < 3 && page * 3 + i < records.Count; i++)
            {
                int index = records[page * 3 + i];
                bool motherRecord = index == Stories.Length;
                mother |= motherRecord;
                labels[i] = motherRecord ? "Последнее воспоминание о маме" : Stories[index];
                // The first chosen record is queued to run after the device stows. Further presses
                // are ignored while one is queued. index is a per-iteration local, so each button
                // keeps its own record.
                actions[i] = () => { if (afterScannerStow != null) return;
                    afterScannerStow = () => ResolveMemoryOffer(role, actor, index); CloseDevice(); };
            }
            view.ShowDevice("Выбор воспоминания",
                records.Count == 0 ? "В архиве пока нет записей." : $"Выбери, какую запись показать.  {page + 1} / {pages}",
                labels[0], actions[0], labels[1], actions[1], mother, labels[2], actions[2],
                pages > 1 ? "Следующая страница" : null, () => DrawTradeRecords(role, actor, records, (page + 1) % pages));
        }

        /// <summary>
        /// Runs after the device has stowed, so all state is checked again. The mother's record
        /// opens the photo offer only if it is still allowed. The shop refuses every other memory,
        /// and the gates react with acceptance or refusal.
        /// </summary>
        private void ResolveMemoryOffer(BreadStoryPoint.Role role, DialogueActor actor, int index)
        {
            if (role == BreadStoryPoint.Role.Baker && index == Stories.Length) { if (CanOfferMotherMemory) ShowMotherPhotoOffer(actor); return; }
            if (!HasMemory(index)) return;
            if (role == BreadStoryPoint.Role.Baker)
            {
                RefuseShopMemory(actor, index);
                return;
            }
            bool accepted = Accepts(role, index);
            string speaker = role == BreadStoryPoint.Role.Driver ? "Глот" : "Куф";
            string reaction = Reaction(role, index, accepted);
            // An accepted reply's cue pays the gate. A refused reply offers to reopen the device,
            // which is queued until this conversation ends.
            OpenConversation(speaker, new[]
            {
                accepted
                    ? Speech("reply", "npc", reaction, cue:() => AcceptTravelStory(role, index))
                    : Speech("reply", "npc", reaction, null, new[]
                    {
                        Option("Показать другую запись.", "again"),
                        Option("На этом всё.", "")
                    }),
                Speech("again", "player", "Посмотрю, что ещё есть.", cue:() =>
                { directorAfterFinish = () => OpenTradeDevice(role, actor); })
            }, speakerName:speaker, actor:actor);
        }

        /// <summary>
        /// The shop turns down an ordinary memory and its cue spends it, so it leaves the list. If
        /// it was the last one, a closing line about an empty archive follows. Otherwise only the
        /// first refusal adds a line noticing the vanished record. The device then reopens, and
        /// once nothing remains it may list the mother's record.
        /// </summary>
        private void RefuseShopMemory(DialogueActor actor, int index)
        {
            // Example: with remaining mask 32 (only bit 5) and index 5, the refused memory is the
            // last one left.
            bool refusesLastMemory = RemainingMemories == (1 << index);
            bool noticesVanishedRecord = !refusesLastMemory && !run.shopRefusedMemory;
            string noticedLine = refusesLastMemory ? "Пусто. Я даже не помню, что хотел показать следующим."
                : noticesVanishedRecord ? "Эта запись только что была здесь… Куда она делась?" : null;
            DialogueAsset.Line refusal = Speech("refused", "npc", ShopRefusals[index],
                noticedLine != null ? "noticed" : null, cue:() =>
                { if (!SpendMemory(index)) return; run.shopRefusedMemory = true;
                  PlayMemoryInterference(false); Remind(); });
            DialogueAsset.Line[] lines = noticedLine != null
                ? new[] { refusal, Speech("noticed", "player", noticedLine) }
                : new[] { refusal };
            OpenConversation("Пах", lines, onComplete:() => OpenTradeDevice(BreadStoryPoint.Role.Baker, actor),
                speakerName:"Пах", actor:actor);
        }

        /// <summary>
        /// Final offer. Only the exchange branch's cue completes the sale, and choosing to keep the
        /// memory ends the conversation with nothing changed.
        /// </summary>
        private void ShowMotherPhotoOffer(DialogueActor actor)
        {
            var lines = new List<DialogueAsset.Line>();
            lines.Add(Speech("photo", "npc", "Вот эту я приму. Здесь штамп земной лаборатории. А карандашом написано «маме». Почерк твой?", "doubt"));
            lines.Add(Speech("doubt", "player", "Мой. Это мама. Она попросила подписать снимок, а я сзади написал «маме», будто собирался ей его подарить. Так и увёз с собой.", "price"));
            lines.Add(Speech("price", "npc", "Это последнее воспоминание. Отдашь его — получишь бутылку и квитанцию с номером канала.",
                null, new[]
                {
                    Option("Отдать последнее воспоминание за молоко.", "exchange"),
                    Option("Пока оставлю его у себя.", "")
                }));
            lines.Add(Speech("exchange", "npc", "Бери. На обороте квитанции я отметил, как найти канал. Сначала попробуй молоко, потом включи приёмник.", "after", cue:ExchangeMotherPhoto));
            lines.Add(Speech("after", "player", "Подожди. Я ведь только что видел, как она смеётся. Пытаюсь вспомнить её лицо, и вижу только рамку.", "return"));
            lines.Add(Speech("return", "npc", "Обратный транспорт стоит там, где тебя высадили. Покажешь квитанцию, и тебя довезут до дома."));
            OpenConversation("Пах", lines.ToArray(), speakerName:"Пах", actor:actor);
        }

        /// <summary>
        /// The refusal text has a special line for index 2. Acceptance lines differ by gate, with
        /// special cases for index 1 at the inspector and index 4 at the driver.
        /// </summary>
        private static string Reaction(BreadStoryPoint.Role role, int index, bool accepted)
        {
            if (!accepted)
                return index == 2 ? "В этой записи куски идут в обратном порядке. Не буду её трогать." : "Хорошая история, но в дорогу я беру что-нибудь попроще. Есть другая?";
            if (role == BreadStoryPoint.Role.Inspector)
                return index == 1 ? "Ладно. Кто помнит, как завязывают узел на рукаве, тому я поверю. Оставь запись и проходи." : "Слышно, что ты там жил. Запись возьму за пропуск. Проходи.";
            return index == 4 ? "Черепаха из песка! Расскажу сменщику. Садись, мы в расчёте." : "Вот этого мне на смене и не хватало. Считай, за проезд заплачено.";
        }

        private void AcceptTravelStory(BreadStoryPoint.Role role, int index)
        {
            // Exactly one chosen, never-yet-spent travel memory pays each gate.
            if (!Accepts(role, index) || (role == BreadStoryPoint.Role.Driver ? run.transitPaid : run.inspectionPassed) || !SpendMemory(index)) return;
            if (role == BreadStoryPoint.Role.Driver) run.transitPaid = true; else run.inspectionPassed = true;
            Remind();
        }

        /// <summary>
        /// Checks the offer again, then drops the photo and records the sale. The shop bottle is
        /// hidden, the photo appears on the counter, and the strong interference starts.
        /// </summary>
        private void ExchangeMotherPhoto()
        {
            if (!CanOfferMotherMemory) return;
            run.hasMotherPhoto = false; run.memorySold = true;
            if (shopBread != null) shopBread.SetActive(false);
            if (photoOnCounter != null) photoOnCounter.SetActive(true);
            PlayMemoryInterference(true);
            Remind();
        }

        /// <summary>
        /// Restarts the interference decay. A final sale also adds a low-pass filter at 1050 Hz to
        /// the listener. That filter stays after the sale, and a later short interference sweeps it
        /// away.
        /// </summary>
        private void PlayMemoryInterference(bool finalSale)
        {
            if (memoryInterference != null) StopCoroutine(memoryInterference);
            if (finalSale)
            {
                AudioListener listener = player.GetComponentInChildren<AudioListener>();
                if (listener != null)
                {
                    memoryMuffle = listener.gameObject.AddComponent<AudioLowPassFilter>();
                    memoryMuffle.cutoffFrequency = 1050f;
                }
            }
            memoryInterference = StartCoroutine(DecayMemoryInterference(finalSale));
        }

        private IEnumerator DecayMemoryInterference(bool finalSale)
        {
            // The final sale runs 1.35 s from 0.95 down to 0.27 and keeps that residue. The short
            // version runs 0.75 s to 0, peaking at 0.8 while a filter exists and 0.58 otherwise.
            float duration = finalSale ? 1.35f : 0.75f;
            float peak = finalSale ? 0.95f : memoryMuffle != null ? 0.8f : 0.58f;
            float settled = finalSale ? 0.27f : 0f;
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                float blend = elapsed / duration;
                view.SetInterference(Mathf.SmoothStep(peak, settled, blend));
                if (!finalSale && memoryMuffle != null)
                    memoryMuffle.cutoffFrequency = Mathf.Lerp(1050f, 22000f, blend * blend);
                yield return null;
            }
            view.SetInterference(settled);
            if (!finalSale && memoryMuffle != null) { memoryMuffle.enabled = false; Destroy(memoryMuffle); memoryMuffle = null; }
            memoryInterference = null;
        }

        /// <summary>
        /// Inventory text: the receipt after the sale, each remaining memory, and the mother's
        /// memory while it can be offered. An empty list says either that nothing has been found
        /// yet or that the archive is empty.
        /// </summary>
        private void DrawKeepsakeInventory()
        {
            StringBuilder inventory = new StringBuilder();
            if (run.memorySold) inventory.AppendLine("Квитанция Паха с номером канала");
            for (int i = 0; i < Stories.Length; i++) if (HasMemory(i)) inventory.AppendLine(Stories[i]);
            if (CanOfferMotherMemory) inventory.AppendLine("Последнее воспоминание о маме");
            if (inventory.Length == 0) inventory.Append(run.found == 0 ? "Найденные предметы появятся здесь."
                : "В архиве нет воспоминаний.");
            view.ShowDevice("Вещи и воспоминания", inventory.ToString(), null, null, null, null,
                CanOfferMotherMemory);
        }

        /// <summary>
        /// Creates the mouth sound source the first time, then moves it to position and plays the
        /// clip there.
        /// </summary>
        private void PlayWormMouth(Vector3 position)
        {
            if (wormMouthSound == null) return;
            if (wormMouthAudio == null)
            {
                wormMouthAudio = AudioOcclusion.CreateSource(transform, "Worm mouth audio", 3f);
                wormMouthAudio.maxDistance = 25f;
                wormMouthAudio.clip = wormMouthSound;
            }
            wormMouthAudio.transform.position = position;
            wormMouthAudio.Play();
        }

        /// <summary>
        /// Non-spatial looping source on the cabin, created the first time and restarted for each
        /// ride.
        /// </summary>
        private void StartWormInteriorSound()
        {
            if (wormInteriorSound == null || transitCabin == null) return;
            if (wormInteriorAudio == null)
            {
                wormInteriorAudio = transitCabin.AddComponent<AudioSource>();
                wormInteriorAudio.playOnAwake = false;
                wormInteriorAudio.loop = true;
                wormInteriorAudio.spatialBlend = 0f;
                wormInteriorAudio.clip = wormInteriorSound;
            }
            wormInteriorAudio.Play();
        }

        /// <summary>
        /// Boarding cinematic at a stop. Without the jaw bones it only fades to black. Otherwise
        /// the worm comes up the path and opens its mouth, and the camera moves to the hinge. Then
        /// the mouth closes over the camera while the screen fades to black. Black is left on for
        /// Ride's sector swap.
        /// </summary>
        private IEnumerator SwallowAtStop(Transform stop, bool homeward)
        {
            Transform root = transitWorm != null ? transitWorm.Find("metarig") : null;
            Transform upper = root != null ? root.Find("jaw.upper") : null;
            Transform lower = root != null ? root.Find("jaw.lower") : null;
            if (upper == null || lower == null)
            {
                yield return Fade(0f, 1f, 0.55f);
                yield break;
            }
            var worm = new BoardingWorm(transitWorm, root.Find("spine.002"), upper, lower);
            try
            {
                // Hinge, inside and body points are fixed offsets from the stop, with one set for
                // each direction of travel.
                Vector3 hinge = stop.position + (homeward ? new Vector3(-2f, 0.37f, 1.6f)
                    : new Vector3(-2.4f, 0.3f, -0.12f));
                Vector3 inside = hinge + (homeward ? new Vector3(-18f, -0.18f, 0f)
                    : new Vector3(-6.2f, -0.18f, 33f));
                Vector3 body = hinge + (homeward ? new Vector3(-6f, -0.18f, 0f)
                    : new Vector3(-6.2f, -0.18f, 5.5f));
                Vector3 direction = Vector3.ProjectOnPlane(hinge - body, Vector3.up).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, direction);
                Vector3 closerLook = hinge - direction * 3.05f + side * 0.38f - Vector3.up * 0.12f;
                Vector3 lookDirection = Vector3.ProjectOnPlane(closerLook - body, Vector3.up).normalized;
                Camera camera = player.GameplayCamera;
                Pose playerView = new Pose(camera.transform.position, camera.transform.rotation);
                float playerFov = camera.fieldOfView;
                try
                {
                    worm.Sample(inside, (body - inside).normalized, 0f, 0f, 0f);
                    // If the path from the current camera to the hinge is blocked, the scene cuts
                    // there with a short fade instead of sweeping through geometry.
                    if (!FrameClear(playerView.position, hinge, 0.12f))
                    {
                        yield return Fade(0f, 1f, 0.18f);
                        playerView = new Pose(hinge, Quaternion.LookRotation(inside - hinge));
                        playerFov = 62f;
                        player.SetScriptedView(playerView, playerFov);
                        yield return Fade(1f, 0f, 0.24f);
                    }
                    bool opened = false;
                    for (float elapsed = 0f; elapsed < 2.3f; elapsed += Time.deltaTime)
                    {
                        float raw = elapsed / 2.3f;
                        float move = Mathf.SmoothStep(0f, 1f, raw);
                        Vector3 pathPoint = Vector3.Lerp(inside, body, move);
                        Vector3 look = Vector3.Lerp(body, closerLook, move);
                        Vector3 forward = Vector3.ProjectOnPlane(look - pathPoint, Vector3.up).normalized;
                        float stride = Mathf.Sin(raw * Mathf.PI);
                        // The vertical bob is 0.15 × stride × sin(12t). stride is sin(π·progress),
                        // so the bob is strongest mid-path and zero at both ends.
                        Vector3 position = Vector3.Lerp(pathPoint, look, move) + Vector3.up * (Mathf.Sin(elapsed * 12f) * 0.15f * stride);
                        // The mouth opens over the last 39% of the 2.3 s approach, from progress
                        // 0.61. The first frame with an opening plays the mouth sound once.
                        float gape = Mathf.SmoothStep(0f, 1f, (raw - 0.61f) / 0.39f);
                        worm.Sample(position, forward, elapsed, stride, gape);
                        if (!opened && gape > 0f)
                        {
                            opened = true;
                            PlayWormMouth(position);
                        }
                        if (wormMouthAudio != null && wormMouthAudio.isPlaying) wormMouthAudio.transform.position = position;
                        // The camera reaches the hinge in the first 0.58 s, then follows the
                        // worm's head.
                        float reveal = Mathf.SmoothStep(0f, 1f, elapsed / 0.58f);
                        Vector3 cameraPosition = Vector3.Lerp(playerView.position, hinge, reveal);
                        Quaternion cameraAim = Quaternion.LookRotation(position + forward * 0.7f - cameraPosition);
                        player.SetScriptedView(new Pose(cameraPosition,
                            Quaternion.Slerp(playerView.rotation, cameraAim, reveal)),
                            Mathf.Lerp(playerFov, 62f, reveal));
                        yield return null;
                    }

                    Quaternion worldLook = Quaternion.LookRotation(closerLook + lookDirection * 0.7f - hinge);
                    Quaternion forwardLook = Quaternion.LookRotation(-direction - Vector3.up * 0.14f);
                    bool closed = false;
                    for (float elapsed = 0f; elapsed < 0.7f; elapsed += Time.deltaTime)
                    {
                        float raw = elapsed / 0.7f;
                        float move = Mathf.SmoothStep(0f, 1f, raw);
                        // Over the 0.7 s close, the jaw shuts from progress 0.55 to 0.86, the view
                        // sinks and turns from 0.24 to 0.88, and black fades in from 0.43 to 0.71.
                        float shut = Mathf.SmoothStep(0f, 1f, (raw - 0.55f) / 0.31f);
                        Vector3 wormPosition = Vector3.Lerp(closerLook, hinge + direction * 0.38f - Vector3.up * 0.12f, move);
                        worm.Sample(wormPosition, Vector3.Slerp(lookDirection, direction, move), 2.3f + elapsed, 0f, 1f - shut);
                        if (!closed && shut > 0f)
                        {
                            closed = true;
                            PlayWormMouth(wormPosition);
                        }
                        if (wormMouthAudio != null && wormMouthAudio.isPlaying) wormMouthAudio.transform.position = wormPosition;
                        float turn = Mathf.SmoothStep(0f, 1f, (raw - 0.24f) / 0.64f);
                        Vector3 seatedPosition = hinge - direction * (0.95f * turn) - Vector3.up * (0.14f * turn);
                        Quaternion seatedLook = Quaternion.Slerp(worldLook, forwardLook, turn);
                        seatedLook *= Quaternion.Euler(0f, 0f, Mathf.Sin(raw * 18f) * 4f * turn);
                        player.SetScriptedView(new Pose(seatedPosition, seatedLook),
                            Mathf.Lerp(62f, 52f, turn));
                        view.SetBlack(Mathf.SmoothStep(0f, 1f, (raw - 0.43f) / 0.28f));
                        yield return null;
                    }
                    view.SetBlack(1f);
                }
                finally
                {
                    // The scripted view is always released here, and the outer finally puts the
                    // worm rig back in its rest pose.
                    player.SetScriptedView(null);
                }
            }
            finally
            {
                worm.Dispose();
            }
        }

        /// <summary>
        /// Glass centre from the receiver mesh bounds, else the portrait screen position, else a
        /// point one metre ahead of the player's view.
        /// </summary>
        private Vector3 TelevisionGlassCenter()
        {
            if (televisionAlien != null && televisionAlien.TryGetComponent(out MeshFilter source)
                && source.sharedMesh != null)
                return source.transform.TransformPoint(source.sharedMesh.bounds.center);
            if (portraitScreen != null) return portraitScreen.transform.position;
            return player.StandingView.position + player.transform.forward;
        }

        /// <summary>
        /// Frames the receiver. It tries a close eye point, then a wider one, and if both are
        /// blocked it only rotates the camera. If the straight path to the eye is blocked it cuts
        /// with a fade; otherwise it glides over 0.62 s to a 48° field of view.
        /// </summary>
        private IEnumerator FrameReceiver()
        {
            Vector3 glass = TelevisionGlassCenter();
            Transform parent = televisionAlien != null ? televisionAlien.transform.parent : null;
            if (parent == null)
            {
                yield return FrameObject(glass, 0.6f, 48f);
                yield break;
            }
            Transform playerCamera = player.GameplayCamera.transform;
            Pose start = new Pose(playerCamera.position, playerCamera.rotation);
            Vector3 subject = glass - Vector3.up * 0.055f;
            Vector3 eye = glass + parent.rotation * new Vector3(0.2f, 0.23f, 0.9f);
            if (!BroadcastFrameClear(glass, eye)) eye = glass + parent.rotation * new Vector3(0.69f, 0.47f, 1.53f);
            if (!BroadcastFrameClear(glass, eye)) { yield return FrameObject(subject, 0.6f, 48f); yield break; }
            Quaternion aim = Quaternion.LookRotation(subject - eye);
            if (!FrameClear(start.position, eye, 0.075f))
            {
                yield return Fade(0f, 1f, 0.16f);
                player.SetScriptedView(new Pose(eye, aim), 48f);
                yield return Fade(1f, 0f, 0.24f);
                yield break;
            }
            const float Duration = 0.62f;
            for (float elapsed = 0f; elapsed < Duration; elapsed += Time.deltaTime)
            {
                float blend = Mathf.SmoothStep(0f, 1f, elapsed / Duration);
                player.SetScriptedView(
                    new Pose(Vector3.Lerp(start.position, eye, blend), Quaternion.Slerp(start.rotation, aim, blend)),
                    Mathf.Lerp(player.StandingFov, 48f, blend));
                yield return null;
            }
            player.SetScriptedView(new Pose(eye, aim), 48f);
        }

        /// <summary>
        /// The cast stops 0.24 m in front of the screen along the viewing line, with a 0.07 m
        /// radius, so only obstructions between the camera and that point count.
        /// </summary>
        private bool BroadcastFrameClear(Vector3 screen, Vector3 camera)
        {
            const float MinimumWall = 0.24f;
            Vector3 normal = (camera - screen).normalized;
            Vector3 eye = screen + normal * MinimumWall;
            return FrameClear(camera, eye, 0.07f);
        }

        /// <summary>
        /// Public hooks, each of which sets one progress flag or door state and then updates the
        /// objective where it changes.
        /// </summary>
        public void HearMother()
        {
            run.heardMother = true;
            HideRecording();
            Remind();
        }

        public void HideRecording()
        {
            if (portraitScreen != null) portraitScreen.SetActive(false);
        }

        public void TakePhoto()
        {
            run.hasMotherPhoto = true;
            if (paperPhoto != null) paperPhoto.SetActive(false);
            Remind();
        }

        public void ReadNews() { run.hasMarketAddress = true; Remind(); }

        public void FinishFridge()
        {
            run.fridgeVisited = true;
            if (fridgeDoor != null) fridgeDoor.Open();
        }

        /// <summary>
        /// Opens the front door. Only at Home does it also advance the chapter to Landing.
        /// </summary>
        public void OpenFlatDoor()
        {
            if (flatDoor != null) { flatDoor.enabled = true; flatDoor.Open(); }
            if (run.chapter == Chapter.Home) run.chapter = Chapter.Landing;
            Remind();
        }

        public void AcceptLiftAddress() { run.liftReady = true; Remind(); }

        /// <summary>
        /// Records the request and opens the inventory device. It does nothing once the fare is
        /// paid.
        /// </summary>
        public void RequestFare()
        {
            if (run.transitPaid) return;
            run.fareRequested = true;
            OpenDevice();
        }

        public void RequestPermit()
        {
            if (run.inspectionPassed) return;
            run.permitRequested = true;
            OpenDevice();
        }

        public void QuotePrice() { run.priceQuoted = true; Remind(); }

        public void TasteBread() { run.tasted = true; Remind(); }

        public void FinishStory()
        {
            // The external call is already recorded. The final on-screen lines must wait until
            // Daniel has tasted the acquired milk and investigated its receipt.
            if (!run.memorySold || !run.tasted || busy) return;
            StartCoroutine(Credits());
        }
        /// <summary>
        /// Opens the inventory view. TryBeginDevice has already made the step modal, and
        /// DeviceStowed ends it.
        /// </summary>
        public void OpenDevice()
        {
            if (!TryBeginDevice()) return;
            DrawKeepsakeInventory();
            scanner.Open();
        }

        private bool TryBeginDevice()
        {
            // The device is refused during any story step, modal, dialogue or the ending. A
            // missing or unready scanner only produces a remark.
            if (busy || modal || director.IsPlaying || run.chapter == Chapter.End) return false;
            if (scanner == null || !scanner.IsReady) { Notify("Сканер недоступен.", "Даниэль", false); return false; }
            BeginModal(showCursor:false, releaseCursor:true);
            return true;
        }
        public void CloseDevice() { if (scanner.IsActive) scanner.Close(); }

        /// <summary>
        /// Ends the device's modal, then takes and clears the queued offer before running it, so
        /// that offer can queue another. It runs only if both this story and the scanner are still
        /// active and enabled.
        /// </summary>
        private void DeviceStowed()
        {
            EndModal();
            System.Action queuedOffer = afterScannerStow;
            afterScannerStow = null;
            if (isActiveAndEnabled && scanner.isActiveAndEnabled) queuedOffer?.Invoke();
        }

        /// <summary>
        /// Runs when play mode starts, before scenes load, so each session starts with no shared
        /// progress even when statics persist between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetRun() => run = null;

        public BreadStory.Chapter Stage => run.chapter;
        public bool HeardMother => run.heardMother;
        public bool HasMotherPhoto => run.hasMotherPhoto;
        public bool HasMarketAddress => run.hasMarketAddress;
        public bool TransitPaid => run.transitPaid;
        public bool InspectionPassed => run.inspectionPassed;
        public bool MemorySold => run.memorySold;
        /// <summary>
        /// Pause is off during loads, dialogue and the device. Otherwise it is allowed during story
        /// steps and prompts, or whenever cursor capture is not blocked.
        /// </summary>
        internal bool CanPause => !loadingScene && !director.IsPlaying && !scanner.IsActive
            && (busy || waitingToRise || waitingForPhoto || !player.IsCursorCaptureBlocked);

        private void OnDestroy()
        {
            // Removes the listener filter and rig or mouth helpers this object added, and destroys
            // the last runtime dialogue asset.
            if (memoryMuffle != null) Destroy(memoryMuffle);
            bedWake?.Dispose();
            televisionMouth?.Dispose();
            // Prepared scriptable conversations live on the story scene, not the shared director.
            if (scriptedConversation != null && scriptedConversation.dialogue != null)
                Destroy(scriptedConversation.dialogue);
        }

        private void Awake()
        {
            // The first story object of a session creates the shared progress, and later scenes
            // adopt it.
            sceneProgress = run ?? (run = NewProgress());
            view.BindObjective(player.GetComponentInChildren<StoryObjectiveHud>(true));
            // The device panel is drawn, scanned, and stowed by its own presentation component.
            scanner = GetComponent<MemoryScannerPresentation>();
            if (scanner == null) scanner = gameObject.AddComponent<MemoryScannerPresentation>();
            scanner.Configure(player, view);
            if (flatDoor != null) flatDoor.enabled = false;
            // Props are set from the run: the paper photo until taken or sold, the home bottle
            // only after the sale, and the shop bottle only before it.
            if (paperPhoto != null) paperPhoto.SetActive(!run.hasMotherPhoto && !run.memorySold);
            if (homeBread != null) homeBread.SetActive(run.memorySold);
            if (shopBread != null) shopBread.SetActive(!run.memorySold);
            if (photoOnCounter != null) photoOnCounter.SetActive(run.memorySold);
            // After the sale the shop stays hidden, unless the player is still inside it (Bakery).
            if (run.memorySold && run.chapter != Chapter.Bakery) HideMilkShop();

            HideRecording();
            if (fridgeEyes != null) fridgeEyes.SetActive(false);
            if (liftEye != null) liftEye.SetActive(false);
            SetUpMilkStory();
        }

        /// <summary>
        /// A fresh apartment run starts at Home with nothing found. A run started in the city is
        /// created at Street, holding all seven keepsakes, the photo and the address, so the city
        /// gates that need them work.
        /// </summary>
        private Progress NewProgress()
        {
            if (!apartment)
                // Entering the city scene directly is a development convenience: keep it stable
                // and start the street after the personal gates.
                return new Progress { chapter = Chapter.Street, found = AllKeepsakes,
                    hasMotherPhoto = true, hasMarketAddress = true };
            return new Progress();
        }

        private void OnEnable()
        {
            // Takes run, or this object's own progress if run was cleared, and only creates new
            // progress as a last resort.
            sceneProgress = run ??= sceneProgress ?? NewProgress();
            // Unsubscribing first prevents a double subscription when the component is disabled
            // and enabled again. Awake, which runs first, has already set scanner.
            if (scanner != null) { scanner.Stowed -= DeviceStowed; scanner.Stowed += DeviceStowed; }
        }

        /// <summary>
        /// Starts on a black screen with input blocked and waits one frame. A fresh apartment run
        /// puts the player in bed and plays the wake-up, leaving the modal for RiseFromBed. Final
        /// starts at the home landing and the city at the street start. Then it fades in.
        /// </summary>
        private IEnumerator Start()
        {
            busy = true;
            BeginModal(showCursor:true, releaseCursor:true);
            view.SetBlack(1f);
            yield return null;
            if (apartment && run.chapter == Chapter.Home && !run.awake)
            {
                view.SetObjective("Встать с кровати.");
                MoveTo(bedStart);
                if (wakePillow != null) bedWake = new BedWakeAnimation(player, wakePillow, transform);
                yield return WakeSequence();
                yield break;
            }
            if (apartment && run.chapter == Chapter.Final) MoveTo(homeLanding);
            else if (!apartment) { ShowCitySector(CitySector.Street); MoveTo(streetStart); }
            Remind();
            yield return Fade(1f, 0f, 0.52f);
            EndModal();
            busy = false;
        }

        private void Update()
        {
            // Does nothing while paused, unfocused or without a keyboard.
            if (Time.timeScale <= 0f || !Application.isFocused || Keyboard.current == null) return;
            // Pause, its true Settings return target and resume belong to the shared GameMenu.
            if (waitingToRise && Keyboard.current.eKey.wasPressedThisFrame) WakeUp();
            if (waitingForPhoto && Keyboard.current.eKey.wasPressedThisFrame) TryPhoto();

            if (busy || director.IsPlaying) return;
            // While the device is shown, Escape closes it and Tab toggles between open and stowed.
            // Tab is ignored while an offer is queued.
            if (scanner.IsActive)
            {
                if (Keyboard.current.escapeKey.wasPressedThisFrame) { CloseDevice(); return; }
                // Only allow a manual return to the inventory. A memory already placed on the
                // table is resumed by its own controller rather than discarded midway.
                if (afterScannerStow == null && Keyboard.current.tabKey.wasPressedThisFrame)
                {
                    if (scanner.WantsOpen) CloseDevice(); else scanner.Open();
                }
            }
            else if (Keyboard.current.tabKey.wasPressedThisFrame && run.chapter != Chapter.End) OpenDevice();
        }

        /// <summary>
        /// Shared gate for every story point. Story-specific roles go through UseMilkPoint, and the
        /// rest fall back to the role cases below or to the point's own playback.
        /// </summary>
        public void Use(BreadStoryPoint point)
        {
            if (busy || modal || director.IsPlaying || run.chapter == Chapter.End) return;
            if (UseMilkPoint(point)) return;
            switch (point.PointRole)
            {
                case BreadStoryPoint.Role.Fridge:
                    if (fridgeEyes != null) fridgeEyes.SetActive(true);
                    if (run.fridgeVisited) { if (fridgeDoor != null) fridgeDoor.Toggle(); }
                    else point.Play(0);
                    break;
                case BreadStoryPoint.Role.Neighbor:
                    // The attitude sign picks the neighbour clip: 2 if positive, 4 if negative, 3
                    // if zero.
                    if (run.chapter == Chapter.Final) point.Play(run.attitude > 0 ? 2 : run.attitude < 0 ? 4 : 3);
                    else Notify("Сначала соберусь дома.");
                    break;
                case BreadStoryPoint.Role.Transport:
                    // After the first ride the city remains readable while Daniel sits in the
                    // persistent cabin, so a second stop cannot substitute for his fare.
                    if (run.chapter == Chapter.Street && run.transitPaid && !ridingTransit)
                        StartCoroutine(Ride(point.transform, homeward:false));
                    else if (run.chapter == Chapter.Street && !run.transitPaid)
                        Notify("Нужно договориться с Глотом о проезде.");
                    break;
                case BreadStoryPoint.Role.Inspector:
                    if (run.chapter == Chapter.Street) Notify("На рынок нужно приехать с Глотом.");
                    break;
                case BreadStoryPoint.Role.BakeryDoor: UseShopDoor(); break;
                case BreadStoryPoint.Role.ReturnTransport:
                    // The return ride starts only after the sale and before the street return. In
                    // Market it reminds the player to visit the shop first.
                    if (run.chapter == Chapter.Returning && !run.returnedToStreet && !ridingTransit)
                        StartCoroutine(Ride(point.transform, homeward:true));
                    else if (run.chapter == Chapter.Market) Notify("Сначала зайду в лавку.");
                    break;
                case BreadStoryPoint.Role.HomeLift:
                    // Only after the homeward ride does this load the apartment scene in the Final
                    // chapter.
                    if (run.chapter == Chapter.Returning && run.returnedToStreet) StartCoroutine(Load(HouseScene, Chapter.Final));
                    else Notify("Сначала нужно купить молоко.");
                    break;
                default: point.Play(); break;
            }
        }

        public void ChangeAttitude(BreadStoryPoint.Role who, int delta)
        {
            // Changing your mind does not farm trust or fame: each requested NPC gives one verdict.
            if (run.answered.Contains(who)) return;
            run.answered.Add(who); run.attitude += Mathf.Clamp(delta, -1, 1);
        }

        /// <summary>
        /// Refused while busy, once awake, or if this object is inactive or its scene is not
        /// loaded. Clearing the prompt flag prevents a second start from the same key.
        /// </summary>
        public void WakeUp()
        {
            if (busy || run.awake || !isActiveAndEnabled || !gameObject.scene.isLoaded) return;
            waitingToRise = false;
            SetPrompt("");
            StartCoroutine(RiseFromBed());
        }

        // Let the optional eased bed/standing handoff finish before the story's normal dialogue.
        private IEnumerator RiseFromBed()
        {
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            if (bedWake != null)
            {
                // The time step is capped at 0.1 s, so a long frame cannot skip most of the 2.5 s
                // rise. The final sample at 1 ends in the standing pose.
                for (float elapsed = 0f; elapsed < 2.5f; elapsed += Mathf.Min(Time.deltaTime, 0.1f))
                {
                    bedWake.Sample(elapsed / 2.5f);
                    yield return null;
                }
                bedWake.Sample(1f);
                bedWake.Dispose();
                bedWake = null;
            }
            run.awake = true;
            yield return SayFor("Так что там у нас, на повестке дня!", 2.1f);
            EndModal();
            busy = false;
            Remind();
        }

        /// <summary>
        /// Drives the boarding worm's rig. The constructor records the root pose, the hinge offset
        /// of the upper jaw, the jaw rest rotations and a single-child spine chain. Sample poses
        /// them, and Dispose puts them all back.
        /// </summary>
        private sealed class BoardingWorm : System.IDisposable
        {
            private readonly Transform root, upper, lower;
            private readonly Pose rest;
            private readonly Vector3 hingeOffset, jawAxis;
            private readonly Quaternion upperRest, lowerRest;
            private readonly List<(Transform bone, Quaternion rest, Vector3 axis)> spine = new();
            public BoardingWorm(Transform root, Transform firstSpine, Transform upper, Transform lower)
            {
                this.root = root; this.upper = upper; this.lower = lower;
                rest = new Pose(root.position, root.rotation);
                hingeOffset = Quaternion.Inverse(rest.rotation) * (upper.position - rest.position);
                upperRest = upper.localRotation; lowerRest = lower.localRotation;
                jawAxis = upper.parent.InverseTransformDirection(root.forward);
                // The chain follows single-child bones from firstSpine and stops at the first
                // branch or leaf. Each bone sways around the root's forward axis in its parent's
                // space.
                for (Transform bone = firstSpine; bone != null && bone.childCount == 1; bone = bone.GetChild(0))
                    spine.Add((bone, bone.localRotation, bone.parent.InverseTransformDirection(root.forward)));
            }
            public void Sample(Vector3 hinge, Vector3 direction, float time, float stride, float gape)
            {
                Quaternion stable = Quaternion.LookRotation(direction) * Quaternion.Euler(0f, 90f, 0f);
                // The root is placed so that the upper jaw's recorded offset lands exactly on
                // hinge.
                root.SetPositionAndRotation(hinge - stable * hingeOffset, stable);
                // The jaws turn opposite ways around the same axis: at gape 1 the upper one turns
                // -42° and the lower one 46°.
                upper.localRotation = Quaternion.AngleAxis(-42f * gape, jawAxis) * upperRest;
                lower.localRotation = Quaternion.AngleAxis(46f * gape, jawAxis) * lowerRest;
                for (int i = 0; i < spine.Count; i++)
                {
                    var bone = spine[i];
                    // Each bone lags the previous one by 0.86 rad in phase, with an amplitude of
                    // 3.2° × stride, so the sway travels down the body and stops when stride is
                    // zero.
                    float wind = Mathf.Sin(time * 9f - i * 0.86f) * (3.2f * stride);
                    bone.bone.localRotation = Quaternion.AngleAxis(wind, bone.axis) * bone.rest;
                }
            }
            public void Dispose()
            {
                if (root == null) return;
                root.SetPositionAndRotation(rest.position, rest.rotation);
                upper.localRotation = upperRest; lower.localRotation = lowerRest;
                foreach (var bone in spine) bone.bone.localRotation = bone.rest;
            }
        }

        /// <summary>
        /// Tuning minigame. Three random targets are found in turn by steering a knob from 0.5 with
        /// the keys or the wheel. A target counts once the knob has stayed within 0.055 of it for
        /// 0.42 s. Each lock plays a decaying camera pulse and one voice fragment; after the third,
        /// the shader is marked stable.
        /// </summary>
        private IEnumerator PlaySignalDial(Material signal)
        {
            if (televisionAlien == null) yield break;
            using (TelevisionTuner tuner = new TelevisionTuner(televisionAlien.transform.parent,
                TelevisionGlassCenter(), televisionStatic))
            {
                view.Tuning = true;
                director.ShowAside("Даниэль", "Так, надо покрутить ручку. А как это?\nA / D или колёсико.");
                try
                {
                    Transform camera = player.GameplayCamera.transform;
                    Pose cameraPose = new Pose(camera.position, camera.rotation);
                    // Three heavily offset stations. Daniel searches between them with wheel/A/D
                    // input instead of being advanced by a cinematic loop.
                    float[] targets = { Random.Range(0.17f, 0.3f), Random.Range(0.69f, 0.83f),
                        Random.Range(0.4f, 0.53f) };
                    (string line, AudioClip clip)[] fragments =
                    {
                        ("…ты кружку опять у самого края оставил…", motherTuningCup),
                        ("…я всё пытаюсь вспомнить, каким ты уехал…", motherTuningMemory),
                        ("…Даня? Если слышишь, оставь мне хоть слово…", motherTuningCall)
                    };
                    float knob = 0.5f, knobVelocity = 0f;
                    for (int target = 0; target < targets.Length; target++)
                    {
                        float hold = 0f;
                        while (hold < 0.42f)
                        {
                            Keyboard keyboard = Keyboard.current;
                            float delta = Time.deltaTime;
                            float direction = 0f;
                            if (keyboard != null && Application.isFocused && delta > 0f)
                            {
                                if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) direction -= 1f;
                                if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) direction += 1f;
                            }
                            // Key input eases knob velocity toward ±0.29 per second, changing by
                            // at most 1.8 per second each second, so releasing a key slows the
                            // knob gradually.
                            knobVelocity = Mathf.MoveTowards(knobVelocity, direction * 0.29f, delta * 1.8f);
                            float scroll = delta > 0f && Application.isFocused && Mouse.current != null
                                ? Mouse.current.scroll.ReadValue().y : 0f;
                            // Track velocity, not each wheel impulse's edge, so high-resolution wheels
                            // decelerate normally.
                            knob = Mathf.Clamp01(knob + knobVelocity * delta + Mathf.Clamp(scroll / 120f, -2f, 2f) * 0.016f);
                            float distance = Mathf.Abs(knob - targets[target]);
                            // Clarity falls linearly from 1 on the target to 0 at a distance of
                            // 0.29. Example: knob 0.5 and target 0.25 give 1 - 0.25/0.29, about
                            // 0.14.
                            float clarity = Mathf.Clamp01(1f - distance / 0.29f);
                            // Moving out of range resets the hold, so the 0.42 s must be
                            // continuous.
                            hold = distance < 0.055f ? hold + delta : 0f;
                            tuner.Sample(knob, clarity, false);
                            if (signal != null) signal.SetFloat("_Reception", clarity);
                            yield return null;
                        }
                        // The recording is revealed only after the exact center is reached and held.
                        for (float elapsed = 0f; elapsed < 0.54f; elapsed += Time.deltaTime)
                        {
                            tuner.Sample(knob, 1f, true);
                            float pulse = Mathf.Exp(-elapsed * 6.4f);
                            // A small, decaying signal lock reads as instrument feedback, not a shake.
                            Vector3 lockOffset = cameraPose.rotation * new Vector3(
                                Mathf.Sin(elapsed * 65f), Mathf.Sin(elapsed * 43f), 0f) * (0.022f * pulse);
                            player.SetScriptedView(new Pose(cameraPose.position + lockOffset,
                                cameraPose.rotation * Quaternion.Euler(0f, 0f, Mathf.Sin(elapsed * 38f) * 2.1f * pulse)),
                                48f);
                            if (signal != null) signal.SetFloat("_Pulse", pulse);
                            yield return null;
                        }
                        player.SetScriptedView(cameraPose, 48f);
                        if (signal != null) { signal.SetFloat("_Pulse", 0f); signal.SetFloat("_Reception", 1f); }
                        yield return SayFor(fragments[target].line, 2.5f, "Голос в помехах",
                            fragments[target].clip);
                        knobVelocity = 0f;
                    }
                    if (signal != null) signal.SetFloat("_Stable", 1f);
                }
                finally { view.Tuning = false; }
            }
        }

        /// <summary>
        /// A ride runs in three steps. First comes boarding under a fade, then the cabin, where the
        /// player has control for transitSeconds. When the story is idle, a fade swaps in the
        /// destination sector and chapter. The arrival conversation plays only after the outbound
        /// ride.
        /// </summary>
        private IEnumerator Ride(Transform stop, bool homeward)
        {
            ridingTransit = true; busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            yield return SwallowAtStop(stop, homeward);
            ShowCitySector(CitySector.Cabin); MoveTo(cabinStart);
            StartWormInteriorSound();
            yield return Fade(1f, 0f, 0.55f);
            EndModal(); busy = false;
            view.SetObjective(homeward ? "Вернуться в жилой квартал." : "Доехать до архивного рынка.");
            for (float elapsed = 0f; elapsed < transitSeconds; elapsed += Time.deltaTime)
            {
                float envelope = Mathf.SmoothStep(0f, 1f, elapsed / 1.3f)
                    * (1f - Mathf.SmoothStep(0f, 1f, (elapsed - transitSeconds + 2f) / 2f));
                // sin raised to the ninth power, with negative values clamped to zero, gives short
                // spikes about every 1.26 s (2π/5).
                float cogStrike = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(elapsed * 5f)), 9f);
                player.CinematicVibration = envelope * (0.011f + cogStrike * 0.015f);
                yield return null;
            }
            player.CinematicVibration = 0f;
            // Let foreground dialogue and any paused time complete before the fade,
            // hand-off and chapter notice begin.
            while (director.IsPlaying || modal || Time.timeScale <= 0f) yield return null;
            busy = true;
            BeginModal(showCursor:false, releaseCursor:true);
            yield return Fade(0f, 1f, 0.45f);
            // The chapter and street-return flag change while the screen is black, so Remind after
            // the fade already shows the new objective.
            run.returnedToStreet = homeward;
            run.chapter = homeward ? Chapter.Returning : Chapter.Market;
            if (wormInteriorAudio != null) wormInteriorAudio.Stop();
            ShowCitySector(homeward ? CitySector.Street : CitySector.Market);
            MoveTo(homeward ? returnStart : marketStart);
            yield return Fade(1f, 0f, 0.45f);
            EndModal(); busy = false; ridingTransit = false; Remind();
            if (!homeward && transitArrival != null) transitArrival.Play();
        }

        /// <summary>
        /// Moves the player under a fade and sets the chapter while the screen is black.
        /// </summary>
        private IEnumerator Move(Chapter chapter, Transform destination)
        {
            busy = true;
            BeginModal();
            yield return Fade(0f, 1f, 0.45f);
            run.chapter = chapter;
            MoveTo(destination);
            yield return Fade(1f, 0f, 0.45f);
            EndModal(); busy = false; Remind();
        }

        /// <summary>
        /// Sets the chapter before loading, so the next scene's Awake and Start read it. busy and
        /// loadingScene stay set, because this object goes away with its scene.
        /// </summary>
        private IEnumerator Load(string scene, Chapter chapter)
        {
            loadingScene = busy = true;
            BeginModal();
            yield return Fade(0f, 1f, 0.58f);
            run.chapter = chapter;
            yield return SceneManager.LoadSceneAsync(scene);
        }

        /// <summary>
        /// Marks the End chapter, which blocks points and the device. A positive attitude adds a
        /// closing line, then two ending captions follow, then the menu scene loads if it is in the
        /// build.
        /// </summary>
        private IEnumerator Credits()
        {
            busy = true; run.chapter = Chapter.End;
            view.SetObjective("");
            BeginModal();
            if (run.attitude > 0) yield return SayFor("Я чай принёс.", 2f, "Тири", alien:true);
            yield return Fade(0f, 1f, 2f);
            view.ShowEnding("Сообщение отправлено.");
            yield return new WaitForSeconds(2.4f);
            view.ShowEnding("Земная станция примет сообщение в воскресенье.");
            yield return new WaitForSeconds(3.6f);
            if (!Application.CanStreamedLevelBeLoaded(MenuScene)) yield break;
            // Await the LOAD, not merely its start, so a queued menu load is still surfaced.
            AsyncOperation ending = SceneManager.LoadSceneAsync(MenuScene);
            // loadingScene is set only once a load has actually started, so CanPause stays false
            // while it runs.
            if (ending != null) { loadingScene = true; yield return ending; }
        }

        /// <summary>
        /// Linear fade of the black overlay from start to end, then it sets end exactly, because
        /// the last frame can stop short.
        /// </summary>
        private IEnumerator Fade(float start, float end, float duration)
        {
            for (float time = 0; time < duration; time += Time.deltaTime) { view.SetBlack(Mathf.Lerp(start, end, time / duration)); yield return null; }
            view.SetBlack(end);
        }

        /// <summary>
        /// Does nothing if already modal, so only the first caller's captured state is restored.
        /// releaseCursor false leaves the lock state alone, while visibility is still set.
        /// </summary>
        private void BeginModal(bool showCursor = true, bool releaseCursor = true)
        {
            if (modal) return;
            modal = true;
            // A new object pick must not reopen the E prompt until it has left this object once.
            if (player.TryGetComponent(out PlayerInteraction interaction)) interaction.SuspendForDialogue();
            previousMove = player.IsMovementInputBlocked;
            previousLook = player.IsLookInputBlocked;
            previousCapture = player.IsCursorCaptureBlocked;
            previousCursor = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            player.SetMovementInputBlocked(true);
            player.SetLookInputBlocked(true);
            player.SetCursorCaptureBlocked(true);
            // GameMenu is the only Time.timeScale owner, including the DialogueDirector's pause.
            if (releaseCursor) Cursor.lockState = CursorLockMode.None;
            Cursor.visible = showCursor;
        }
        /// <summary>
        /// Restores the blocks and cursor captured by the matching BeginModal; does nothing if not
        /// modal.
        /// </summary>
        private void EndModal()
        {
            if (!modal) return; modal = false;
            player.SetMovementInputBlocked(previousMove);
            player.SetLookInputBlocked(previousLook);
            player.SetCursorCaptureBlocked(previousCapture);
            // Do not reinterpret a menu/scanner ownership call as resume intent.
            player.RestoreCursor(previousCursor, previousCursorVisible);
        }

        /// <summary>
        /// Warps to the marker, using only its yaw. A null marker leaves the player where they are.
        /// </summary>
        private void MoveTo(Transform marker) { if (marker != null) player.WarpTo(marker.position, marker.eulerAngles.y); }

        /// <summary>
        /// Rebuilds the objective from the chapter and its flags, checked in story order. It also
        /// refreshes the lift station passage. Example: at Home, holding the photo, with found = 19
        /// (bits 0, 1 and 4) the item objective shows 3/7.
        /// </summary>
        public void Remind()
        {
            if (liftStationEntrance != null) liftStationEntrance.RefreshLiftPassage();
            view.SetObjective(
                run.chapter == Chapter.Home ? (!run.hasMarketAddress ? "Посмотреть новости"
                    : !run.hasMotherPhoto ? "Взять фотографию"
                    : run.found != AllKeepsakes ? $"Найдите что-нибудь ценное  {KeepsakeCount}/7"
                    : run.triedExit ? "Вызови умный дом" : "Выйти из квартиры.")
                // The lift is only on the housing landing, after the apartment door.
                : run.chapter == Chapter.Landing ? (!run.liftCalled ? "Вызвать лифт"
                    : !run.liftArrived ? "Дождаться лифта"
                    : !run.liftReady ? "Войти в лифт и назвать адрес"
                    : "Поехать в город")
                : run.chapter == Chapter.Street ? (!run.transitPaid
                    ? "Найти Глота на остановке и оплатить проезд."
                    : "Сесть в транспорт.")
                // The permit NPC stands by the outdoor approach; shopping occurs indoors.
                : run.chapter == Chapter.Market ? (!run.inspectionPassed
                    ? "Поговорить с Куфом у входа на рынок."
                    : "Войти в молочную лавку.")
                // Paid for the final purchase only AFTER every remaining new memory has been refused.
                : run.chapter == Chapter.Bakery ? (!run.memorySold
                    ? (RemainingMemories != 0
                        ? "Показать Паху оставшиеся воспоминания."
                        : "Показать Паху последнее воспоминание.") : "Выйти из лавки с молоком.")
                : run.chapter == Chapter.Returning ? (!run.returnedToStreet
                    ? "Сесть в обратный транспорт у места высадки."
                    : "Вернуться домой через жилой лифт.")
                // Until the milk is tasted there is nothing to act on.
                : run.chapter == Chapter.Final ? (!run.tasted
                    ? "Попробовать земное молоко."
                    : "Настроить телевизор на канал с квитанции.")
                : "");
        }

        /// <summary>
        /// Greets with the actor's animator, then opens a fixed conversation per role; the
        /// conductor uses the default branch. Each topic line leads back to "start".
        /// </summary>
        private void TalkToResident(BreadStoryPoint point)
        {
            DialogueActor actor = point.Actor;
            if (actor != null && actor.animator != null) actor.animator.SetTrigger("Greet");
            switch (point.PointRole)
            {
                case BreadStoryPoint.Role.Stitcher:
                    OpenConversation("Шов", new[]
                    {
                        Speech("start", "npc", "Осторожно, на земле выкройка. Это чехол для приёмника, который каждую ночь ждёт звонка. Я оставляю место под антенну и ещё немного — под надежду.", null, new[]
                        {
                            Option("Ты шьёшь на заказ?", "work"), Option("Где теперь остановка?", "stop"), Option("Что было на твоём снимке?", "photo")
                        }),
                        Speech("work", "npc", "Покупатели платят тёплыми минутами. За лучший чехол мне отдали полдень: кто-то сушил простыню, и она хлопала над двором, как белая рыба.", "work2"),
                        Speech("work2", "npc", "Я теперь могу вспомнить этот ветер. А человек, который его отдал, говорит, что простыни всегда сохли молча. Вот тебе и честная работа. С двух сторон нитка, а узел только у меня.", "start"),
                        Speech("stop", "npc", "Держись улицы, которая уходит от лифта влево. Пройди бюро грузов, потом последние фонари. Павильон увидишь у поворота, где дальше уже одни трубы.", "start"),
                        Speech("photo", "npc", "На моём снимке был человек в моём пальто. До сих пор не знаю, он одолжил его у меня или я так и не вернул ему его собственное.", "start")
                    }, speakerName:"Шов", actor:actor);
                    break;
                case BreadStoryPoint.Role.Medic:
                    OpenConversation("Сема", new[]
                    {
                        Speech("start", "npc", "После дороги у всех звенит в ушах. Иногда это транспорт. Иногда просто голос, которому внутри тебя стало тесно.", null, new[]
                        {
                            Option("Можно забыть родного человека?", "loss"), Option("Земное молоко правда помогает?", "milk"), Option("Где Пах?", "shop")
                        }),
                        Speech("loss", "npc", "Вчера ко мне пришёл мужчина. Забыл лицо сестры, а до сих пор обходит каждую лужу с её стороны. Тело держит обещания, о которых голова уже ничего не знает.", "loss2"),
                        Speech("loss2", "npc", "Когда смотришь на лицо на снимке, проверь, что делаешь руками. Может, расправляешь угол. Может, боишься закрыть ей глаза большим пальцем. Я бы начала с этого.", "start"),
                        Speech("milk", "npc", "Если продрог, поставь бутылку в тёплую воду. За некоторыми вещами тепло идёт само. Архив берёт плату именно за такие вещи.", "start"),
                        Speech("shop", "npc", "Вон дверь с жёлтым стеклом. Пах за прилавком, а Куф на площадке. Куф любит, когда его спрашивают, где он был до того, как стал Куфом.", "start")
                    }, speakerName:"Сема", actor:actor);
                    break;
                default:
                    OpenConversation("Клем", new[]
                    {
                        Speech("start", "npc", "Я встречаю здесь каждую машину. Иногда пассажир входит с полным карманом, а выходит с пустым. Глот говорит, что это проезд. А мне кажется, кто-то каждый раз теряет на сиденье немного дома.", null, new[]
                        {
                            Option("За что здесь берут истории?", "fare"), Option("Ты когда-нибудь отдавал свою?", "given"), Option("У тебя остались фотографии отца?", "photo"), Option("Пойду к Глоту.", "")
                        }),
                        Speech("fare", "npc", "За день у него набирается целая буханка. Одна корка — чей-то смех у открытого окна, другая — как пахли руки после работы. К ночи он один в кабине, жуёт этот хлеб и не засыпает.", "start"),
                        Speech("given", "npc", "Отдал, как отец клал ладонь на поручень, прежде чем войти. Мне казалось, это пустяк. Теперь каждый вечер придерживаю дверь и всё жду, что он пройдёт первым. Так я понял, что именно продал.", "start"),
                        Speech("photo", "npc", "Одна. Он там держится за поручень, а рукав закатан только с одной стороны. Не могу вспомнить, почему он так делал. Раньше мне и спрашивать было незачем.", "start")
                    }, speakerName:"Клем", actor:actor);
                    break;
            }
        }
    }
}
