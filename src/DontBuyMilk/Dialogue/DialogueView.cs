/*
 * Shows one dialogue line at a time: the speaker, a body that fades in character by character, an
 * optional alien-glyph subtitle, and paged response buttons that fade in once the line is fully
 * shown. Show sets up a line and Update advances the reveal and the choice fade. RevealImmediately
 * ends the reveal early, the two Try methods pass the chosen index to the director, and Hide
 * closes the panel. Whether a director is attached decides the mode. With one, time is unscaled,
 * the continue button works and the earlier UI selection is restored on Hide. Without one, scaled
 * time drives the reveal and AsideSpeechCharacter reports the current character.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Text;

namespace DontBuyMilk.Dialogue
{
    // Visual-novel dialogue screen. Subtitles remain from start to end, while
    // response buttons fade in after the line.
    [DisallowMultipleComponent]
    public sealed class DialogueView : MonoBehaviour
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text speaker;
        [SerializeField] private TMP_Text body;
        [SerializeField, Min(32f)] private float maxLineHeight = 220f;
        [SerializeField] private ScrollRect bodyScroll;
        [SerializeField] private LayoutElement bodyHeight;
        [SerializeField] private Button continueButton;
        [SerializeField] private CanvasGroup choicesGroup;
        [SerializeField] private Button[] choiceButtons;
        [SerializeField] private TMP_Text[] choiceLabels;
        [SerializeField] private GameObject pagination;
        [SerializeField] private Button previousPage;
        [SerializeField] private Button nextPage;
        [Tooltip("Set to zero to show the whole line immediately.")]
        [SerializeField, Min(0f)] private float charactersPerSecond = 38f;
        [SerializeField, Min(.01f)] private float characterFadeSeconds = .12f;

        private DialogueDirector director;
        private DialogueAsset.Line line;
        private Image returnFade;
        private GameObject selectionBeforeDialogue;
        private int page;
        private float choiceFadeTime;
        private bool revealing;
        private float revealTime;
        private float characterInterval;
        private int translationEnd;
        private int revealCharacterCount;
        private TMP_SpriteAsset alienGlyphs;
        private const int AlienGlyphCount = 24;
        /// <summary>
        /// Responses accept input only after the reveal has ended and the fade has made the group
        /// interactable, which happens 0.1 seconds into the fade.
        /// </summary>
        private bool CanChoose
        {
            get { return !revealing && line != null && line.choices.Count > 0 && choicesGroup.interactable; }
        }

        private void Awake()
        {
            // If the asset is missing, Show falls back to plain text even for alien speech.
            alienGlyphs = Resources.Load<TMP_SpriteAsset>("Dialogue/AlienGlyphs");
            // Running on every text regeneration keeps unrevealed characters transparent when TMP
            // rebuilds the mesh mid-reveal; OnDestroy removes the handler.
            body.OnPreRenderText += ApplyReveal;
            continueButton.onClick.AddListener(() => director?.Continue());
            previousPage.onClick.AddListener(() => SetPage(page - 1));
            nextPage.onClick.AddListener(() => SetPage(page + 1));
            for (int slot = 0; slot < choiceButtons.Length; slot++)
            {
                // Each listener needs its own copy of the loop index; capturing slot directly
                // would give every button the final value.
                int captured = slot;
                choiceButtons[slot].onClick.AddListener(() => TryChooseVisibleResponse(captured));
            }
            // The hint copies the first label's font, so it is added only when a label exists.
            if (choiceLabels.Length > 0) AddChoiceHint();
            panel.SetActive(false);
        }

        private void AddChoiceHint()
        {
            // Because the hint is a child of the choices group on the same layer, it fades and
            // hides together with the responses.
            GameObject hintObject = new GameObject("Choice controls", typeof(RectTransform),
                typeof(TextMeshProUGUI), typeof(LayoutElement))
            {
                layer = choicesGroup.gameObject.layer
            };
            hintObject.transform.SetParent(choicesGroup.transform, false);
            hintObject.GetComponent<LayoutElement>().preferredHeight = 23f;
            TextMeshProUGUI hint = hintObject.GetComponent<TextMeshProUGUI>();
            hint.font = choiceLabels[0].font;
            hint.fontSize = 17f;
            hint.color = new Color32(202, 181, 215, 255);
            hint.alignment = TextAlignmentOptions.MidlineLeft;
            hint.text = "W/S — выбор   •   E / Enter — ответ";
            hint.raycastTarget = false;
        }

        private void OnDestroy()
        {
            body.OnPreRenderText -= ApplyReveal;
        }

        internal char AsideSpeechCharacter
        {
            get
            {
                if (director != null || !revealing || line == null) return '\0';
                // Indexes the source text at the current reveal rate: at 38 characters per second,
                // 0.5 seconds in gives index 19. Returns '\0' past the end, while a director is
                // attached, or when no reveal is running.
                int index = Mathf.FloorToInt(revealTime / characterInterval);
                return index < line.text.Length ? line.text[index] : '\0';
            }
        }

        internal void Show(DialogueDirector owner, string speakerName, DialogueAsset.Line next, bool alienSpeech,
            float revealSeconds = 0f)
        {
            // The selection is saved only when a director first takes over, so later lines in the
            // same conversation keep the selection from before the conversation began.
            if (owner && !director)
            {
                selectionBeforeDialogue = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            }
            director = owner;
            line = next;
            speaker.text = speakerName;
            speaker.gameObject.SetActive(!string.IsNullOrWhiteSpace(speakerName));
            revealing = charactersPerSecond > 0f && !string.IsNullOrWhiteSpace(next.text);
            revealTime = 0f;
            if (revealing)
            {
                characterInterval = 1f / charactersPerSecond;
            }
            translationEnd = int.MaxValue;
            bool useAlienGlyphs = alienSpeech && alienGlyphs && !string.IsNullOrWhiteSpace(next.text);
            // Rich text stays off for plain lines so tags typed in the line show literally;
            // noparse protects the translated part when it is on.
            body.richText = useAlienGlyphs;
            if (useAlienGlyphs)
            {
                body.spriteAsset = alienGlyphs;
                string translation = "<noparse>" + next.text + "</noparse>";
                // TMP character indices refer to positions in this source string, so characters at
                // or past this length belong to the glyph subtitle, which the reveal leaves at its
                // normal alpha.
                translationEnd = translation.Length;
                body.text = translation + "\n<size=76%><color=#BBA4E5>" + WriteAlienLine(next.text) + "</color></size>";
            }
            else body.text = next.text;
            panel.SetActive(true);
            bool hasChoices = next.choices.Count > 0;
            // With choices present, continue stays usable only while the line is still revealing;
            // RevealImmediately switches it off afterwards. Without a director it is never
            // enabled.
            continueButton.enabled = owner && (revealing || !hasChoices);
            choicesGroup.gameObject.SetActive(hasChoices);
            if (hasChoices)
            {
                choiceFadeTime = 0f;
                choicesGroup.alpha = 0f;
                choicesGroup.interactable = choicesGroup.blocksRaycasts = false;
                SetPage(0);
            }
            if (continueButton.enabled) Select(panel);

            // The first update makes preferredHeight reflect the new text; the second lays out the
            // new height before the scroll position is reset. For a preferred height of 300, the
            // box becomes 220 with the default cap and the rest scrolls.
            Canvas.ForceUpdateCanvases();
            bodyHeight.preferredHeight = Mathf.Clamp(body.preferredHeight + 8f, 8f, maxLineHeight);
            Canvas.ForceUpdateCanvases();
            bodyScroll.StopMovement();
            bodyScroll.verticalNormalizedPosition = 1f;   // always read from the line's beginning

            if (revealing)
            {
                body.ForceMeshUpdate();
                revealCharacterCount = 0;
                // Counts the glyphs before the subtitle; this count sets how long the reveal
                // lasts.
                while (revealCharacterCount < body.textInfo.characterCount &&
                    body.textInfo.characterInfo[revealCharacterCount].index < translationEnd)
                {
                    revealCharacterCount++;
                }
                // With no countable glyphs there is nothing to fade in, so the reveal ends at
                // once.
                if (revealCharacterCount == 0)
                {
                    RevealImmediately();
                }
                else if (revealSeconds > 0f && revealCharacterCount > 1)
                {
                    // Spreads the reveal over revealSeconds so the last glyph finishes fading at
                    // that time: 3 seconds, a 0.12 second fade and 25 glyphs give (3 - 0.12) / 24
                    // = 0.12 seconds per glyph. The 0.01 floor covers a revealSeconds shorter than
                    // the fade.
                    characterInterval = Mathf.Max(
                        .01f,
                        (revealSeconds - characterFadeSeconds) / (revealCharacterCount - 1));
                }
            }
        }

        // Alien subtitle: one glyph sprite per pair of letters, chosen
        // deterministically from those letters; spaces and punctuation are kept.
        private static string WriteAlienLine(string phrase)
        {
            // Letters and digits are folded into code in pairs. For "ab", code becomes 97 * 37 +
            // 98 = 3687 and Flush picks sprite (3687 + 2 * 7) % 24 = 5; a lone "a" gives (97 + 7)
            // % 24 = 8.
            var line = new StringBuilder();
            int code = 0, letters = 0;
            foreach (char c in phrase)
            {
                if (char.IsLetterOrDigit(c))
                {
                    code = code * 37 + char.ToLowerInvariant(c);
                    if (++letters == 2)
                    {
                        Flush(ref code, ref letters, line);
                    }
                }
                else
                {
                    // Any other character ends the pending pair: whitespace becomes a single
                    // space, listed punctuation is copied, and everything else is dropped.
                    Flush(ref code, ref letters, line);
                    if (char.IsWhiteSpace(c)) line.Append(' ');
                    else if (".,!?…:—".IndexOf(c) >= 0) line.Append(c);
                }
            }
            Flush(ref code, ref letters, line);
            return line.ToString();
        }

        private static void Flush(ref int code, ref int letters, StringBuilder line)
        {
            // Nothing is emitted for an empty pair, so runs of separators add no sprites.
            if (letters == 0) return;
            // tint=1 makes the sprite take the vertex color set by the surrounding color tag.
            line.Append("<sprite index=").Append((code + letters * 7) % AlienGlyphCount).Append(" tint=1>");
            code = 0;
            letters = 0;
        }

        private void Update()
        {
            if (line == null) return;

            if (revealing)
            {
                // With a director the reveal runs on unscaled time, so it keeps going while the
                // game is paused; asides follow scaled time.
                revealTime += director ? Time.unscaledDeltaTime : Time.deltaTime;
                // The last glyph starts after (count - 1) intervals and needs one more fade
                // length: 25 glyphs at 0.12 seconds with a 0.12 fade end at 3.0 seconds.
                float durationWithFade = (revealCharacterCount - 1) * characterInterval + characterFadeSeconds;
                if (revealTime >= durationWithFade)
                {
                    RevealImmediately();
                    return;
                }
                ApplyReveal(body.textInfo);
                // Only vertex colors are pushed, so the mesh is not rebuilt every frame.
                body.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
                return;
            }
            if (line.choices.Count == 0) return;

            if (choicesGroup.alpha < 1f)
            {
                // choiceFadeTime grows only after the reveal, because the revealing branch returns
                // earlier. The fade waits 0.1 seconds, then takes 0.22 seconds.
                choiceFadeTime += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01((choiceFadeTime - .10f) / .22f);
                choicesGroup.alpha = Mathf.SmoothStep(0f, 1f, progress);
                choicesGroup.interactable = choicesGroup.blocksRaycasts = progress > 0f;
            }

            EventSystem current = EventSystem.current;
            // While responses are choosable, a selection that leaves the response buttons is
            // pulled back to the first one each frame.
            if (CanChoose && choiceButtons.Length > 0 && current != null &&
                !SelectedResponseButton(current))
            {
                Select(choiceButtons[0].gameObject);
            }
        }

        internal bool TryChooseVisibleResponse(int slot)
        {
            if (!CanChoose || slot < 0 || slot >= choiceButtons.Length ||
                !choiceButtons[slot].isActiveAndEnabled || !choiceButtons[slot].IsInteractable())
            {
                return false;
            }
            // Maps the visible slot to the full choice list: with 4 buttons, slot 2 on page 1
            // chooses index 6.
            director.Choose(page * choiceButtons.Length + slot);
            return true;
        }

        internal bool TrySubmitSelectedResponse()
        {
            if (!CanChoose) return false;
            EventSystem system = EventSystem.current;
            Button selected = system != null ? SelectedResponseButton(system) : null;
            if (selected == null) return TryChooseVisibleResponse(0);
            // Submitting presses the button, whose click listener calls TryChooseVisibleResponse
            // for its slot. With nothing selected, the first slot is chosen instead.
            selected.OnSubmit(new BaseEventData(system));
            return true;
        }

        // The currently selected response button, or null when the selection is
        // not an active, interactable button inside the choices group.
        private Button SelectedResponseButton(EventSystem system)
        {
            GameObject selected = system.currentSelectedGameObject;
            if (selected == null || !selected.transform.IsChildOf(choicesGroup.transform) ||
                !selected.TryGetComponent(out Button button) || !button.isActiveAndEnabled ||
                !button.IsInteractable())
            {
                return null;
            }
            return button;
        }

        internal bool RevealImmediately()
        {
            if (!revealing) return false;
            // revealing is cleared before ForceMeshUpdate so that ApplyReveal, run from the text
            // rebuild, leaves the new mesh at full alpha.
            revealing = false;
            body.ForceMeshUpdate();
            if (line.choices.Count > 0)
            {
                continueButton.enabled = false;
                if (choiceButtons.Length > 0) Select(choiceButtons[0].gameObject);
            }
            return true;
        }

        private void ApplyReveal(TMP_TextInfo info)
        {
            if (!revealing) return;
            int glyphCount = Mathf.Min(info.characterCount, info.characterInfo.Length);
            for (int index = 0; index < glyphCount; index++)
            {
                TMP_CharacterInfo character = info.characterInfo[index];
                if (character.index >= translationEnd) break;
                // Invisible characters such as spaces still use up a time slot, because progress
                // is computed from the glyph index.
                if (!character.isVisible) continue;
                // Glyph n starts fading after n intervals and is fully shown one fade length
                // later. Mathf.SmoothStep clamps, so glyphs not yet started stay at 0 and finished
                // ones stay at 1.
                float progress = Mathf.SmoothStep(0f, 1f, (revealTime - index * characterInterval) / characterFadeSeconds);
                if (character.materialReferenceIndex >= info.meshInfo.Length) continue;
                Color32[] colors = info.meshInfo[character.materialReferenceIndex].colors32;
                int vertex = character.vertexIndex;
                if (colors == null || vertex + 3 >= colors.Length) continue;
                // Scales the alpha the text generator gave each corner, so colors with partial
                // alpha never exceed their own value.
                colors[vertex].a = (byte)(character.vertex_BL.color.a * progress);
                colors[vertex + 1].a = (byte)(character.vertex_TL.color.a * progress);
                colors[vertex + 2].a = (byte)(character.vertex_TR.color.a * progress);
                colors[vertex + 3].a = (byte)(character.vertex_BR.color.a * progress);
            }
        }


        internal void Hide()
        {
            // Selection is restored only if a director had been attached: to the saved object if
            // it is still active, otherwise to nothing.
            bool hadDirector = director;
            director = null;
            line = null;
            revealing = false;
            panel.SetActive(false);
            if (hadDirector)
            {
                Select(selectionBeforeDialogue && selectionBeforeDialogue.activeInHierarchy
                    ? selectionBeforeDialogue
                    : null);
            }
            selectionBeforeDialogue = null;
        }

        internal void SetReturnFade(float opacity)
        {
            if (!returnFade)
            {
                if (opacity <= 0f) return;
                returnFade = new GameObject("Dialogue Return Fade", typeof(RectTransform), typeof(Image))
                    .GetComponent<Image>();
                RectTransform rect = returnFade.rectTransform;
                // Stretched over this transform and excluded from raycasts, so it darkens the view
                // without blocking clicks.
                rect.SetParent(transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                returnFade.raycastTarget = false;
            }
            returnFade.color = new Color(0f, 0f, 0f, opacity);
            returnFade.enabled = opacity > 0f;
        }

        private void SetPage(int value)
        {
            if (line == null || line.choices.Count == 0 || choiceButtons.Length == 0) return;
            // The page count is the number of choices divided by the number of buttons, rounded
            // up: 7 choices over 3 buttons make 3 pages, the last with one visible button.
            int pageCount = ((line.choices.Count - 1) / choiceButtons.Length) + 1;
            page = Mathf.Clamp(value, 0, pageCount - 1);
            int first = page * choiceButtons.Length;
            int visible = Mathf.Min(choiceButtons.Length, line.choices.Count - first);
            pagination.SetActive(pageCount > 1);
            previousPage.interactable = page > 0;
            nextPage.interactable = page + 1 < pageCount;
            for (int slot = 0; slot < choiceButtons.Length; slot++)
            {
                Button button = choiceButtons[slot];
                // Slots past the last choice on this page are hidden, which also makes them fail
                // the checks in TryChooseVisibleResponse.
                button.gameObject.SetActive(slot < visible);
                if (slot >= visible) continue;
                int index = first + slot;
                choiceLabels[slot].text = $"{slot + 1}. {line.choices[index].text}";
                button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = slot > 0 ? choiceButtons[slot - 1] : null,
                    selectOnDown = slot + 1 < visible ? choiceButtons[slot + 1] :
                        nextPage.interactable ? nextPage : previousPage.interactable ? previousPage : null,
                };
            }
            // The early return guarantees at least one visible slot here, so visible - 1 is a
            // valid index.
            LinkPageButton(previousPage, nextPage, choiceButtons[visible - 1], false);
            LinkPageButton(nextPage, previousPage, choiceButtons[visible - 1], true);
            Select(choiceButtons[0].gameObject);
        }

        private static void LinkPageButton(Button button, Button other, Button above, bool right)
        {
            button.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = above,
                selectOnLeft = right && other.interactable ? other : null,
                selectOnRight = !right && other.interactable ? other : null,
            };
        }

        private static void Select(GameObject target)
        {
            EventSystem system = EventSystem.current;
            // alreadySelecting is checked so that a call made while the event system is already
            // changing selection does not start a nested change.
            if (system != null && !system.alreadySelecting) system.SetSelectedGameObject(target);
        }
    }
}
