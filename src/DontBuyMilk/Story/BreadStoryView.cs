/*
 * Builds a screen-space overlay entirely from code when the component wakes: a scanner terminal
 * with five stacked action buttons, an optional interference layer, a memory flash with a
 * portrait, a full-screen black fade, two eyelid bars and a centred ending caption. Siblings are
 * created in that order, so each later layer draws over the earlier ones. Callers drive the view
 * through SetBlack, SetEyelids, ShowDevice, SetDeviceVisibility, HideDevice and SetInterference.
 * The objective line depends on three pieces of state: the objective text, the device session flag
 * and the Tuning flag. Each setter of these pushes the result again to the bound
 * StoryObjectiveHud.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DontBuyMilk.Story
{
    /// <summary>UGUI terminal, bounded eyelid transitions, memory flash and objective text.</summary>
    [DisallowMultipleComponent]
    public sealed class BreadStoryView : MonoBehaviour
    {
        /// <summary>
        /// Reports the session flag, not visibility: it stays true from ShowDevice until
        /// HideDevice, even while the terminal is faded to zero alpha.
        /// </summary>
        public bool DeviceOpen => deviceSession;

        /// <summary>
        /// Returns 0 before the terminal's CanvasGroup has been built.
        /// </summary>
        public float DeviceAlpha => terminal == null ? 0f : terminal.alpha;

        [SerializeField] private Texture2D motherPortrait;
        [SerializeField] private TMP_FontAsset font;

        private GameObject device;
        private GameObject memory;
        private StoryObjectiveHud objectiveHud;
        private TMP_Text heading;
        private TMP_Text description;
        private TMP_Text ending;
        private RectTransform upperLid;
        private RectTransform lowerLid;
        private Image black;
        private RawImage photo;
        private Button[] buttons;
        private TMP_Text[] labels;
        private CanvasGroup terminal;
        private TMP_FontAsset consoleFont;
        private TMP_Text terminalStatus;
        /// <summary>
        /// True between ShowDevice and HideDevice. It hides the objective and makes the terminal
        /// block raycasts during the session.
        /// </summary>
        private bool deviceSession;
        private bool tuning;
        private RawImage interference;
        private Material interferenceMaterial;
        /// <summary>
        /// The property ID is cached once so that SetInterference does not look up the shader
        /// property by name on each call.
        /// </summary>
        private static readonly int StrengthId = Shader.PropertyToID("_Strength");
        /// <summary>
        /// Never null, because SetObjective replaces null with an empty string. Empty text hides
        /// the objective HUD.
        /// </summary>
        private string objective = "";

        private void Awake()
        {
            // The root has zero size and no anchors. Content is positioned by the canvas and
            // scaler added below, and full-screen layers stretch their own anchors.
            RectTransform overlayTransform = Rect("Story Overlay", transform, Vector2.zero, Vector2.zero);
            Canvas overlay = overlayTransform.gameObject.AddComponent<Canvas>();
            overlay.renderMode = RenderMode.ScreenSpaceOverlay;
            overlay.sortingOrder = 94;
            CanvasScaler scaler = overlayTransform.gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Fixed sizes below, such as the 1600x900 memory panel, are in these reference units
            // and scale with the screen.
            scaler.referenceResolution = new Vector2(1600f, 900f);
            overlayTransform.gameObject.AddComponent<GraphicRaycaster>();

            BuildTerminal(overlayTransform);
            // HideDevice reads terminal and device, so it has to run after BuildTerminal has
            // created them. The terminal then starts closed and invisible.
            HideDevice();

            BuildInterference(overlayTransform);

            // A new RectTransform is anchored at its parent's centre, so this panel is centred at
            // the reference size rather than stretched.
            RectTransform memoryTransform = Rect("Memory flash", overlayTransform, Vector2.zero, new Vector2(1600f, 900f));
            memory = memoryTransform.gameObject;
            Image memoryImage = memory.AddComponent<Image>();
            memoryImage.color = new Color(.1f, .07f, .06f, .98f);
            memoryImage.raycastTarget = false;
            RawImage face = Rect("Remembered face", memoryTransform, Vector2.zero, new Vector2(398f, 498f)).gameObject.AddComponent<RawImage>();
            face.texture = motherPortrait;
            face.color = new Color(1f, .9f, .76f);
            face.raycastTarget = false;
            memory.SetActive(false);

            RectTransform transition = Rect("Transition", overlayTransform, Vector2.zero, Vector2.zero);
            // Anchors from zero to one with zero offsets make the fade cover the whole canvas at
            // any aspect ratio.
            transition.anchorMin = Vector2.zero; transition.anchorMax = Vector2.one;
            transition.offsetMin = transition.offsetMax = Vector2.zero;
            black = transition.gameObject.AddComponent<Image>();
            SetBlack(0f);

            upperLid = MakeLid("Upper eyelid", overlayTransform);
            lowerLid = MakeLid("Lower eyelid", overlayTransform);
            // At zero closure both lids are deactivated, so the view starts with open eyes.
            SetEyelids(0f);

            ending = Text("Ending", overlayTransform, Vector2.zero, new Vector2(1200f, 270f), 47f);
        }

        internal void BindObjective(StoryObjectiveHud hud)
        {
            objectiveHud = hud;
            // Any objective set before the HUD was bound is applied now.
            RefreshObjective();
        }

        public void SetObjective(string text)
        {
            objective = text ?? "";
            RefreshObjective();
        }

        private void RefreshObjective()
        {
            // The HUD is shown only when the text is non-empty, no device session is open and
            // tuning is off. Until a HUD is bound, changes are stored but not displayed.
            if (objectiveHud != null)
                objectiveHud.Apply(objective, objective.Length > 0 && !DeviceOpen && !Tuning);
        }

        public void SetBlack(float alpha)
        {
            black.color = new Color(0f, 0f, 0f, alpha);
            // The fade catches clicks only when it is more than faintly visible. At alpha 0.005
            // input still passes through; at 0.5 it is blocked.
            black.raycastTarget = alpha > .01f;
        }

        public void SetEyelids(float closure)
        {
            const float meetingLine = .37f;
            // Closure is not clamped. At 1 the upper lid's bottom edge is at 1 - 0.63 = 0.37 and
            // the lower lid's top is at 0.37, so they meet. At 0.5 they stop at 0.685 and 0.185,
            // leaving the middle of the screen open.
            upperLid.anchorMin = new Vector2(0f, 1f - (meetingLine + .26f) * closure);
            upperLid.anchorMax = Vector2.one;
            lowerLid.anchorMin = Vector2.zero;
            lowerLid.anchorMax = new Vector2(1f, meetingLine * closure);
            upperLid.gameObject.SetActive(closure > 0f);
            lowerLid.gameObject.SetActive(closure > 0f);
        }

        private static RectTransform MakeLid(string name, Transform canvas)
        {
            // The full-screen anchors are placeholders that SetEyelids overwrites. Zero offsets
            // mean the anchors alone set each lid's extent.
            RectTransform rectTransform = Stretch(name, canvas, Vector2.zero, Vector2.one);
            Image image = rectTransform.gameObject.AddComponent<Image>();
            image.color = Color.black;
            image.raycastTarget = false;
            return rectTransform;
        }

        public void ShowEnding(string text) => ending.text = text;

        public void ShowMemory(bool visible) => memory.SetActive(visible);

        public void ShowDevice(string title, string body, string action = null, Action run = null,
                               string second = null, Action alternative = null, bool portrait = false,
                               string third = null, Action thirdAction = null, string fourth = null,
                               Action fourthAction = null)
        {
            // Read before the flag is set, so the first opening can be told apart from swapping
            // content inside an open session.
            bool wasClosed = !deviceSession;
            deviceSession = true;
            RefreshObjective();
            device.SetActive(true);
            heading.text = title;
            description.text = body;
            // The photo needs both the request and an assigned texture. Without it, the
            // description widens from 0.75 to 0.94 and takes the space left for the frame at 0.79.
            photo.enabled = portrait && motherPortrait != null;
            description.rectTransform.anchorMax = new Vector2(photo.enabled ? .75f : .94f, .70f);
            // Each label and callback pair fills one of the first four buttons. A null or empty
            // label hides that button.
            SetButton(0, action, run);
            SetButton(1, second, alternative);
            SetButton(2, third, thirdAction);
            SetButton(3, fourth, fourthAction);
            // The fifth button is always shown and expects a BreadStory component on this same
            // GameObject.
            SetButton(4, "[TAB]  Убрать сканер", GetComponent<BreadStory>().CloseDevice);
            terminalStatus.text = "MN-07 / ЛОКАЛЬНЫЙ АРХИВ                         СОЕДИНЕНИЕ УСТАНОВЛЕНО";
            // A fresh session starts transparent and non-interactive, so the caller has to raise
            // it with SetDeviceVisibility. An already open session only has its content replaced
            // and focus moved to the first visible button.
            if (wasClosed)
                SetDeviceVisibility(0f, false);
            else
                SelectFirstAction();
        }

        public void SetDeviceVisibility(float alpha, bool interactive)
        {
            // Selection happens only on the change from non-interactive to interactive. Calling
            // this every frame during a fade therefore does not keep resetting the player's
            // choice.
            bool becomingInteractive = interactive && !terminal.interactable;
            terminal.alpha = alpha;
            terminal.interactable = interactive;
            // Raycast blocking follows the session, not interactivity, so a half-faded terminal
            // still stops clicks from reaching the UI beneath it.
            terminal.blocksRaycasts = deviceSession;
            if (becomingInteractive)
                SelectFirstAction();
        }

        public void HideDevice()
        {
            deviceSession = false;
            RefreshObjective();
            terminal.alpha = 0f;
            terminal.interactable = terminal.blocksRaycasts = false;
            device.SetActive(false);
        }

        private void SelectFirstAction()
        {
            // Focus cannot move without an EventSystem, and it should not land on a
            // non-interactive terminal.
            if (!terminal.interactable || EventSystem.current == null)
                return;
            // Buttons are checked top to bottom. The close button is always active during a
            // session, so some button gets focus.
            foreach (Button button in buttons)
                if (button.gameObject.activeSelf)
                {
                    EventSystem.current.SetSelectedGameObject(button.gameObject);
                    return;
                }
        }

        private void SetButton(int index, string label, Action callback)
        {
            Button button = buttons[index];
            // The buttons are reused between records, so old listeners are cleared first;
            // otherwise earlier actions would also run on click.
            button.onClick.RemoveAllListeners();
            button.gameObject.SetActive(!string.IsNullOrEmpty(label));
            labels[index].text = label ?? "";
            if (callback != null)
                button.onClick.AddListener(() => callback());
        }

        private void BuildTerminal(Transform canvas)
        {
            // If this resource is missing, ConsoleText falls back to the serialized font.
            consoleFont = Resources.Load<TMP_FontAsset>("Scanner/ConsoleFont");
            RectTransform root = Stretch("Scanner terminal", canvas, Vector2.zero, Vector2.one);
            device = root.gameObject;
            terminal = device.AddComponent<CanvasGroup>();
            Image terminalBackground = device.AddComponent<Image>();
            terminalBackground.color = new Color(.018f, .014f, .025f, 1f);

            const int lines = 110;
            // Each line is given zero height by its equal min and max anchors, then one unit of
            // height by sizeDelta. There are 110 of them, spaced 1/110 of the screen apart and
            // almost transparent, giving a faint scanline texture.
            for (int i = 0; i < lines; i++)
            {
                RectTransform line = Stretch("Phosphor line", root, new Vector2(0, i / (float)lines), new Vector2(1, i / (float)lines));
                line.sizeDelta = new Vector2(0f, 1f);
                Image image = line.gameObject.AddComponent<Image>();
                image.color = new Color(.69f, .46f, .88f, .007f);
                image.raycastTarget = false;
            }

            RectTransform margins = Stretch("Terminal margins", root, new Vector2(.075f, .09f), new Vector2(.925f, .91f));

            terminalStatus = ConsoleText("System status", margins, new Vector2(0f, .94f), new Vector2(1f, 1f), 16f);
            Rule(margins, new Vector2(0f, .91f), new Vector2(1f, .91f));

            TMP_Text archiveLabel = ConsoleText("Archive label", margins, new Vector2(0f, .80f), new Vector2(.33f, .88f), 15f);
            archiveLabel.text = "КАТАЛОГ / ВОСПОМИНАНИЯ";
            archiveLabel.color = new Color(.5f, .44f, .58f);
            // A vertical divider at 0.355 separates the button column, which ends at 0.32, from
            // the record column, which starts at 0.405.
            Rule(margins, new Vector2(.355f, .15f), new Vector2(.355f, .85f), true);

            heading = ConsoleText("Record title", margins, new Vector2(.405f, .75f), new Vector2(1f, .87f), 32f);
            heading.color = new Color(.83f, .7f, .95f);
            description = ConsoleText("Record contents", margins, new Vector2(.405f, .17f), new Vector2(.94f, .70f), 22f);
            description.lineSpacing = 14f;

            RectTransform frame = Stretch("Paper photograph", margins, new Vector2(.79f, .32f), new Vector2(.98f, .69f));
            RectTransform aspect = Stretch("Photograph aspect", frame, Vector2.zero, Vector2.one);
            photo = aspect.gameObject.AddComponent<RawImage>();
            photo.texture = motherPortrait;
            photo.color = new Color(.83f, .79f, .88f);
            photo.raycastTarget = false;
            AspectRatioFitter fitter = aspect.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Width over height of 0.8 keeps a 4:5 portrait shape inside whatever space the frame
            // has.
            fitter.aspectRatio = .8f;

            buttons = new Button[5];
            labels = new TMP_Text[5];
            for (int i = 0; i < buttons.Length; i++)
            {
                // Tops fall at 0.74, 0.605, 0.47, 0.335 and 0.2. Each button is 0.105 tall, so the
                // last one ends at 0.095, just above the rule at 0.075.
                float top = .74f - i * .135f;
                RectTransform rect = Stretch($"Terminal action {i}", margins, new Vector2(0f, top - .105f), new Vector2(.32f, top));
                Image image = rect.gameObject.AddComponent<Image>();
                image.color = Color.white;
                Button button = rect.gameObject.AddComponent<Button>();
                buttons[i] = button;
                button.targetGraphic = image;
                var colors = button.colors;
                // A zero alpha makes idle buttons invisible, so only the highlighted, selected or
                // pressed row shows a bar.
                colors.normalColor = new Color(.15f, .10f, .20f, 0);
                colors.highlightedColor = new Color(.22f, .15f, .29f, .60f);
                colors.selectedColor = new Color(.20f, .13f, .27f, .65f);
                colors.pressedColor = new Color(.35f, .22f, .46f, .80f);
                colors.fadeDuration = .12f;
                button.colors = colors;

                labels[i] = ConsoleText("Command", rect, new Vector2(.035f, .06f), new Vector2(.98f, .94f), 19f);
                labels[i].alignment = TextAlignmentOptions.Left;
                labels[i].enableAutoSizing = true;
                labels[i].fontSizeMin = 14f;
                labels[i].fontSizeMax = 19f;
                labels[i].color = new Color(.76f, .66f, .84f);
                Navigation navigation = button.navigation;
                // Vertical navigation lets the arrow keys named in the legend move between the
                // stacked buttons.
                navigation.mode = Navigation.Mode.Vertical;
                button.navigation = navigation;
            }

            Rule(margins, new Vector2(0f, .075f), new Vector2(1f, .075f));
            TMP_Text keys = ConsoleText("Keyboard legend", margins, Vector2.zero, new Vector2(1f, .055f), 15f);
            keys.text = "[ВВЕРХ / ВНИЗ] ВЫБОР     ENTER ОТКРЫТЬ                 TAB / ESC УБРАТЬ";
            keys.color = new Color(.5f, .44f, .58f);
        }

        private TMP_Text ConsoleText(string name, Transform parent,
                                     Vector2 min, Vector2 max, float size)
        {
            TextMeshProUGUI label = Stretch(name, parent, min, max).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = consoleFont != null ? consoleFont : font;
            label.fontSize = size;
            label.color = new Color(.65f, .61f, .70f);
            label.alignment = TextAlignmentOptions.TopLeft;
            label.raycastTarget = false;
            return label;
        }

        private static void Rule(Transform parent, Vector2 min, Vector2 max, bool vertical = false)
        {
            RectTransform rectTransform = Stretch("Terminal rule", parent, min, max);
            // The anchors collapse one axis, and sizeDelta then gives the rule a thickness of one
            // unit along that axis.
            rectTransform.sizeDelta = vertical ? new Vector2(1f, 0f) : new Vector2(0f, 1f);
            Image image = rectTransform.gameObject.AddComponent<Image>();
            image.color = new Color(.45f, .32f, .56f, .40f);
            image.raycastTarget = false;
        }

        private static RectTransform Stretch(string name, Transform parent, Vector2 min, Vector2 max)
        {
            RectTransform r = Rect(name, parent, Vector2.zero, Vector2.zero);
            r.anchorMin = min; r.anchorMax = max;
            // Zero offsets make the rect exactly fill the anchor box, so only the anchors decide
            // its size.
            r.offsetMin = r.offsetMax = Vector2.zero;
            return r;
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            // Passing false keeps the local values set on the next line rather than preserving a
            // world position.
            r.SetParent(parent, false);
            r.anchoredPosition = pos; r.sizeDelta = size;
            return r;
        }

        private TMP_Text Text(string name, Transform parent, Vector2 position, Vector2 size, float fontSize)
        {
            // Unlike ConsoleText, this label has a fixed size around a centred position and always
            // uses the serialized font.
            TextMeshProUGUI label = Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = font; label.fontSize = fontSize; label.color = new Color(.96f, .92f, .86f);
            label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false; label.text = "";
            return label;
        }

        internal bool Tuning
        {
            get => tuning;
            // The setter refreshes the HUD, because tuning is one of the conditions that hides the
            // objective.
            set { tuning = value; RefreshObjective(); }
        }

        /// <summary>
        /// Full-screen interference overlay; zero hides it. Inert when the shader
        /// could not be loaded.
        /// </summary>
        internal void SetInterference(float amount)
        {
            if (interference == null) return;
            // The clamped value goes to the shader, but the visibility test uses the raw amount.
            // An amount of 0.003 deactivates the layer, while 2 shows it at full strength 1.
            interferenceMaterial.SetFloat(StrengthId, Mathf.Clamp01(amount));
            interference.gameObject.SetActive(amount > .005f);
        }

        private void BuildInterference(Transform canvas)
        {
            Shader shader = Resources.Load<Shader>("MemoryInterference");
            // Without the shader, interference stays null and SetInterference does nothing.
            if (shader == null) return;
            RectTransform rectTransform = Stretch("Memory interference", canvas, Vector2.zero, Vector2.one);
            interference = rectTransform.gameObject.AddComponent<RawImage>();
            interference.texture = Texture2D.whiteTexture;
            interference.raycastTarget = false;
            // The view creates and owns its own material instance, which OnDestroy releases.
            interferenceMaterial = new Material(shader);
            interference.material = interferenceMaterial;
            rectTransform.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (interferenceMaterial != null) Destroy(interferenceMaterial);
        }
    }
}
