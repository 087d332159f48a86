/*
 * Runs branching conversations between the player and scene actors, plus one-off asides shown
 * outside a conversation. TryPlay blocks player input and frees the cursor, then Enter shows each
 * line through the view while it sets actor gazes, starts voices and may switch to a dialogue
 * camera. Continue, Choose or the keys read in Update step forward through Advance until Finish
 * ends the conversation. Finish may start a timed camera return that LateUpdate drives, and only
 * after it does CompleteFinish restore input, cursor and cameras and raise the finished or
 * cancelled event. Cues can end the conversation partway through a step, which is why `line` is
 * checked again after them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace DontBuyMilk.Dialogue
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(300)]
    public sealed class DialogueDirector : MonoBehaviour
    {
        [SerializeField] private DialogueView view;
        [SerializeField] private PlayerController player;
        [SerializeField] private Camera gameplayCamera;
        [SerializeField] private Camera dialogueCamera;
        [Tooltip("Optional first-person mesh group to show while the dialogue camera is active.")]
        [SerializeField] private GameObject showInShot;
        [SerializeField] private bool allowEscape = true;

        private DialogueConversation conversation;
        private DialogueAsset.Line line;
        /// <summary>
        /// Compared with Time.frameCount in Update so that keys pressed on the frame a line appears
        /// are not also taken as a choice or continue.
        /// </summary>
        private int lineEnteredFrame;
        private DialogueActor speaking;
        private DanielVoice danielVoice;
        private AlienVoiceBank alienVoices;
        private AudioSource foregroundVoice;
        private AudioSource asideVoice;
        /// <summary>
        /// True while Enter or Advance is running; Advance and TryPlay refuse to start while it is
        /// set, so cues cannot start a nested step.
        /// </summary>
        private bool changing;
        /// <summary>
        /// These four flags hold the player's state from before TryPlay, and CompleteFinish puts
        /// them back as they were instead of simply unblocking.
        /// </summary>
        private bool previousMovementBlock;
        private bool previousLookBlock;
        private bool previousCaptureBlock;
        private bool previousCursorVisible;
        /// <summary>
        /// Actors whose gaze this director has set; each line and Finish first call LookAt() with
        /// no target on all of them, then clear the set.
        /// </summary>
        private readonly HashSet<DialogueActor> looking = new();
        private CursorLockMode previousCursorLock;
        private DialogueShot shot;
        private bool usingDialogueCamera;
        private bool gameplayCameraWasEnabled;
        private DialogueAsset.CameraTransition transition;
        /// <summary>
        /// The camera position from the last frame before breathing sway is added, used to measure
        /// how far a walking transition moved in one frame.
        /// </summary>
        private Vector3 cameraBasePosition;
        /// <summary>
        /// Fixed buffer for SphereCastNonAlloc; when it fills up, LimitCameraTravel treats the path
        /// as blocked.
        /// </summary>
        private readonly RaycastHit[] cameraHits = new RaycastHit[24];
        private float breathTime;
        /// <summary>
        /// Horizontal distance walked in the current transition; each time it passes a multiple of
        /// the step length, a footstep plays.
        /// </summary>
        private float stepTravel;
        private float walkingWeight;
        private PlayerFootsteps footsteps;
        private DanielFirstPersonVisuals firstPersonVisuals;
        private bool shotObjectWasActive;
        [Header("Dialogue camera motion")]
        [SerializeField, Min(0f)] private float breathingDistance = 0.012f;
        [SerializeField, Min(0f)] private float breathingAngle = 0.38f;
        [SerializeField, Min(0.15f)] private float walkStepLength = 0.48f;
        [SerializeField, Range(0.04f, 0.3f)] private float cameraClearance = 0.13f;
        [SerializeField] private LayerMask walkObstacles = ~0;
        /// <summary>
        /// Base length of the glide back to the gameplay camera, scaled by distance in Finish; zero
        /// skips the glide and ends at once.
        /// </summary>
        [SerializeField, Min(0f)] private float returnBlendSeconds = 0.65f;
        /// <summary>
        /// Start pose for the blend in progress, taken when a camera change or the return begins.
        /// </summary>
        private Vector3 blendPosition;
        private Quaternion blendRotation;
        private float blendFov;
        private float blendElapsed;
        private float blendDuration;
        /// <summary>
        /// `returning` keeps IsPlaying true after the lines end, until the camera return has
        /// finished.
        /// </summary>
        private bool returning;
        private bool returnCompleted;
        private bool returnWithFade;
        /// <summary>
        /// Used as the length of each half of the fade-out and fade-in, and as the time the sway
        /// takes to ramp back in after a blend starts.
        /// </summary>
        private const float ReturnFadeHalfSeconds = 0.18f;

        /// <summary>
        /// Also true during the camera return, so no new conversation or aside can start until
        /// CompleteFinish runs.
        /// </summary>
        public bool IsPlaying => conversation != null || returning;
        internal char AsideSpeechCharacter => view != null && !IsPlaying ? view.AsideSpeechCharacter : '\0';

        /// <summary>
        /// Returns the voice clip length in seconds, or 0 when there is no clip or when a
        /// conversation is playing, in which case nothing is shown.
        /// </summary>
        internal float ShowAside(string speakerName, string text, bool alien = false, float revealSeconds = 0f,
            AudioClip voice = null, AudioSource spatialVoice = null)
        {
            if (IsPlaying || view == null) return 0f;
            StopSpeech();
            // The player character's fixed display name looks up a recorded line by its text;
            // alien speakers get a clip picked from the alien bank instead.
            if (voice == null && speakerName == "Даниэль") voice = FindDanielVoice(text);
            else if (voice == null && alien) voice = FindAlienVoice(speakerName, text, revealSeconds);
            // A caller-supplied active source plays the clip in 3D space and is borrowed until
            // StopSpeech; otherwise the clip plays on the shared 2D source.
            if (voice != null && spatialVoice != null && spatialVoice.isActiveAndEnabled)
            {
                asideVoice = spatialVoice;
                asideVoice.clip = voice;
                asideVoice.Play();
            }
            else if (voice != null) PlayForegroundVoice(voice);
            // With no reveal time given, alien text is revealed over the clip's length, so the
            // text and the voice end together.
            if (alien && revealSeconds <= 0f && voice != null) revealSeconds = voice.length;
            // The view gets no director here, unlike Enter, which passes this.
            view.Show(null, speakerName, new DialogueAsset.Line { text = text }, alien, revealSeconds);
            return voice != null ? voice.length : 0f;
        }

        internal void ClearAside()
        {
            if (IsPlaying || view == null) return;
            StopSpeech();
            view.Hide();
        }

        /// <summary>
        /// Returns false and changes nothing when this component is off, the game is paused (time
        /// scale zero), a conversation or return is running, the source is unusable, or the entry
        /// line is missing.
        /// </summary>
        public bool TryPlay(DialogueConversation source)
        {
            if (!isActiveAndEnabled || Time.timeScale <= 0f || changing || IsPlaying ||
                source == null || !source.isActiveAndEnabled || source.dialogue == null || view == null) return false;
            var entry = source.dialogue.Find(source.dialogue.entry);
            if (entry == null)
            {
                Debug.LogWarning($"Dialogue '{source.dialogue.name}' has no valid entry line.", source);
                return false;
            }

            // Any aside voice still playing is cut before the conversation takes over.
            StopSpeech();
            conversation = source;
            breathTime = 0f;
            footsteps = player != null ? player.GetComponent<PlayerFootsteps>() : null;
            // Found on the player including inactive children, for footsteps during walking shots
            // and for the first-person arms.
            firstPersonVisuals = player != null ? player.GetComponentInChildren<DanielFirstPersonVisuals>(true) : null;
            previousCursorLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            // Each block flag is read before it is set, so CompleteFinish can restore what the
            // caller had rather than forcing it off.
            if (player != null)
            {
                if (player.TryGetComponent(out PlayerInteraction interaction)) interaction.SuspendForDialogue();
                previousMovementBlock = player.IsMovementInputBlocked;
                previousLookBlock = player.IsLookInputBlocked;
                previousCaptureBlock = player.IsCursorCaptureBlocked;
                player.SetMovementInputBlocked(true);
                player.SetLookInputBlocked(true);
                player.SetCursorCaptureBlocked(true);
            }
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Entry cues run inside Enter with `changing` set; the finally clears it even if a cue
            // throws.
            changing = true;
            try { Enter(entry); }
            finally { changing = false; }
            return true;
        }

        /// <summary>
        /// The first press finishes a text reveal that is still running, if the view reports one;
        /// only a later press advances along the line's next, as index -1.
        /// </summary>
        public void Continue()
        {
            if (IsPlaying && !changing && view != null && view.RevealImmediately()) return;
            Advance(-1);
        }

        public void Choose(int choiceIndex)
        {
            if (choiceIndex >= 0) Advance(choiceIndex);
        }

        /// <summary>
        /// Ends without completing, so onCancelled fires; it does nothing when no line is active.
        /// </summary>
        public void Cancel() { Finish(false); }

        /// <summary>
        /// Cancels only if that conversation is the one playing.
        /// </summary>
        internal void Cancel(DialogueConversation source)
        {
            if (conversation == source) Cancel();
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // Input is ignored during the camera return, when the window is unfocused, and when
            // there is no keyboard.
            if (!IsPlaying || returning || !Application.isFocused || keyboard == null) return;
            if (allowEscape && keyboard.escapeKey.wasPressedThisFrame) { Cancel(); return; }
            if (Time.frameCount == lineEnteredFrame) return;
            // Keys 1 to 4 map to response indices 0 to 3.
            int hotkey = keyboard.digit1Key.wasPressedThisFrame ? 0 :
                keyboard.digit2Key.wasPressedThisFrame ? 1 :
                keyboard.digit3Key.wasPressedThisFrame ? 2 :
                keyboard.digit4Key.wasPressedThisFrame ? 3 : -1;
            if (view != null && hotkey >= 0 && view.TryChooseVisibleResponse(hotkey)) return;
            // E first tries the view's selected response; only if there is none does it continue.
            if (keyboard.eKey.wasPressedThisFrame && (view == null || !view.TrySubmitSelectedResponse())) Continue();
        }

        /// <summary>
        /// Index -1 is accepted only on a line without choices, and a choice index must be below
        /// the count. For a line with two choices, -1 and 2 are ignored and 1 takes the second
        /// choice.
        /// </summary>
        private void Advance(int index)
        {
            if (!IsPlaying || line == null || changing) return;
            var choices = line.choices;
            if (index == -1 ? choices.Count != 0 : index >= choices.Count) return;
            DialogueAsset.Choice choice = index >= 0 ? choices[index] : null;
            // The destination is read before the cues run, because cues can end the conversation
            // and clear `line`.
            string destination = choice != null ? choice.next : line.next;
            changing = true;
            try
            {
                if (choice != null) RunCues(choice.onSelected);
                // A choice cue may have ended the conversation.
                if (line == null) return;
                StopSpeech();
                RunCues(line.onExit);
                if (line == null) return;
                var next = conversation.dialogue.Find(destination);
                if (next != null) Enter(next);
                else
                {
                    // An empty destination ends the conversation as completed. A named destination
                    // that does not exist logs a warning and ends it as cancelled.
                    if (!string.IsNullOrEmpty(destination))
                        Debug.LogWarning($"Missing dialogue destination '{destination}'.", conversation);
                    Finish(string.IsNullOrEmpty(destination));
                }
            }
            finally { changing = false; }
        }

        private void Enter(DialogueAsset.Line next)
        {
            line = next;
            lineEnteredFrame = Time.frameCount;
            // Earlier gazes are reset before each line, so a gaze holds for only one line unless
            // that line sets it again.
            foreach (var actor in looking) if (actor != null) actor.LookAt();
            looking.Clear();
            // By default every non-player actor with a head looks at the gameplay camera; the
            // line's own gazes below override this for the actors they name.
            if (gameplayCamera != null)
            {
                foreach (var binding in conversation.actors)
                {
                    var actor = binding.actor;
                    if (actor == null || actor.head == null || IsPlayerRole(binding, binding.id)) continue;
                    actor.LookAt(gameplayCamera.transform);
                    looking.Add(actor);
                }
            }
            foreach (var gaze in next.gazes)
            {
                var actor = conversation.FindActor(gaze.actor)?.actor;
                if (actor == null) continue;
                actor.LookAt(conversation.FindTarget(gaze.target), gaze.weight);
                looking.Add(actor);
            }
            // The camera is changed for a line that asks for a non-gameplay mode, or while the
            // dialogue camera is active, so a Gameplay line snaps it back to the gameplay view.
            if (next.cameraMode != DialogueAsset.CameraMode.Gameplay || usingDialogueCamera) ChangeCamera(next);
            var speakerBinding = conversation.FindActor(next.speaker);
            var speakerActor = speakerBinding?.actor;
            bool danielSpeaks = IsPlayerRole(speakerBinding, next.speaker);
            // The binding's display name is used when it is set; otherwise the raw speaker id is
            // shown.
            string speakerName = !string.IsNullOrWhiteSpace(speakerBinding?.displayName) ? speakerBinding.displayName : next.speaker;
            if (danielSpeaks) speakerName = "Даниэль";
            // Any non-empty speaker that is not the player counts as alien for the view.
            bool alienSpeaks = !string.IsNullOrWhiteSpace(next.speaker) && !danielSpeaks;
            var voice = next.voice;
            if (danielSpeaks && voice == null) voice = FindDanielVoice(next.text);
            // A generated alien voice is used only when the line has no clip of its own and its
            // speaker id is not mother.
            bool useAlienReveal = voice == null && alienSpeaks && next.speaker != "mother";
            if (useAlienReveal) voice = FindAlienVoice(speakerName, next.text);
            // The player's voice goes on the 2D source. Otherwise the speaking actor plays it and
            // is remembered for StopSpeech. If the actor does not speak, a generated alien clip
            // falls back to the 2D source.
            if (danielSpeaks && voice != null) PlayForegroundVoice(voice);
            else if (speakerActor != null && speakerActor.isActiveAndEnabled && speakerActor.Speak(voice, next.animateMouth)) speaking = speakerActor;
            else if (useAlienReveal && voice != null) PlayForegroundVoice(voice);
            // The reveal time is the clip length only for generated alien voices; 0 is passed
            // otherwise.
            view.Show(this, speakerName, next, alienSpeaks,
                useAlienReveal && voice != null ? voice.length : 0f);
            // Entry cues run after the line is shown and may end the conversation at once.
            RunCues(next.onEnter);
        }

        /// <summary>
        /// A player role is one of three fixed ids, or any actor inside the player's hierarchy; the
        /// binding may be null.
        /// </summary>
        private bool IsPlayerRole(DialogueConversation.ActorBinding binding, string id) =>
            id is "artem" or "daniel" or "player" || player != null && binding?.actor != null &&
            binding.actor.transform.IsChildOf(player.transform);

        private AudioClip FindDanielVoice(string text)
        {
            // Loaded from Resources on first use; while the asset cannot be loaded, each call
            // tries again and returns null.
            if (danielVoice == null)
                danielVoice = Resources.Load<DanielVoice>("Dialogue/DanielVoice");
            return danielVoice != null ? danielVoice.Find(text) : null;
        }

        private AudioClip FindAlienVoice(string speaker, string text, float preferredSeconds = 0f)
        {
            if (alienVoices == null)
                alienVoices = Resources.Load<AlienVoiceBank>("Dialogue/AlienVoiceBank");
            return alienVoices != null ? alienVoices.Pick(speaker, text, preferredSeconds) : null;
        }

        /// <summary>
        /// Creates a non-spatial AudioSource on this object the first time and reuses it after
        /// that.
        /// </summary>
        private void PlayForegroundVoice(AudioClip clip)
        {
            if (foregroundVoice == null)
            {
                foregroundVoice = gameObject.AddComponent<AudioSource>();
                foregroundVoice.playOnAwake = false;
                foregroundVoice.spatialBlend = 0f;
            }
            foregroundVoice.clip = clip;
            foregroundVoice.Play();
        }

        private void RunCues(List<DialogueAsset.Cue> cues)
        {
            foreach (var cue in cues)
            {
                // A signal may have cancelled the conversation, which clears `line`; the rest of
                // the cues are then skipped.
                if (line == null) return;
                if (string.IsNullOrWhiteSpace(cue.name)) continue;
                if (cue.kind == DialogueAsset.CueKind.Signal)
                {
                    // A throwing signal handler is logged and ends the conversation as cancelled,
                    // not carried on.
                    try { conversation.InvokeSignal(cue.actor, cue.name); }
                    catch (Exception failure) { Debug.LogException(failure, this); Cancel(); }
                    continue;
                }
                var animator = conversation.FindActor(cue.actor)?.actor?.animator;
                // Animator cues are skipped without a warning when the actor, animator or
                // controller is missing or inactive.
                if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) continue;
                int hash = Animator.StringToHash(cue.name);
                if (cue.kind == DialogueAsset.CueKind.AnimatorTrigger)
                {
                    // A trigger is set only if the controller has a trigger parameter with that
                    // hash; otherwise a warning is logged.
                    if (Array.Exists(animator.parameters,
                        parameter => parameter.nameHash == hash && parameter.type == AnimatorControllerParameterType.Trigger))
                        animator.SetTrigger(hash);
                    else Debug.LogWarning($"Animator trigger '{cue.name}' is missing for '{cue.actor}'.", animator);
                }
                else if (cue.layer >= 0 && cue.layer < animator.layerCount && animator.HasState(cue.layer, hash))
                    animator.CrossFadeInFixedTime(hash, cue.fadeSeconds, cue.layer);
                else Debug.LogWarning($"Animator state '{cue.name}' is missing on layer {cue.layer}.", animator);
            }
        }

        /// <summary>
        /// The borrowed aside source is stopped, emptied and released. The owned 2D source is kept
        /// for reuse, and the speaking actor is told to stop.
        /// </summary>
        private void StopSpeech()
        {
            if (asideVoice != null)
            {
                asideVoice.Stop();
                asideVoice.clip = null;
                asideVoice = null;
            }
            if (foregroundVoice != null)
            {
                foregroundVoice.Stop();
                foregroundVoice.clip = null;
            }
            if (speaking != null) speaking.StopSpeaking();
            speaking = null;
        }

        private void Finish(bool completed)
        {
            // Clearing `line` first makes any second call, such as Cancel from a cue during this
            // one, return early.
            if (conversation == null || line == null) return;
            line = null;
            StopSpeech();
            foreach (var actor in looking) if (actor != null) actor.LookAt();
            looking.Clear();
            if (view != null) view.Hide();
            // Ends at once when this component is off, the dialogue camera is not in use, either
            // camera is missing, the gameplay camera was already off, or the return time is not
            // positive.
            if (!isActiveAndEnabled || !usingDialogueCamera || dialogueCamera == null || gameplayCamera == null ||
                !gameplayCameraWasEnabled || returnBlendSeconds <= 0f)
            {
                CompleteFinish(completed);
                return;
            }

            blendPosition = dialogueCamera.transform.position;
            blendRotation = dialogueCamera.transform.rotation;
            blendFov = dialogueCamera.fieldOfView;
            var target = gameplayCamera.transform;
            float distance = Vector3.Distance(blendPosition, target.position);
            // When the pose is already within 2.5 cm, 1 degree and 0.5 degrees of field of view of
            // the gameplay camera, there is nothing to glide, so it ends.
            if (distance < 0.025f && Quaternion.Angle(blendRotation, target.rotation) < 1f &&
                Mathf.Abs(blendFov - gameplayCamera.fieldOfView) < 0.5f)
            {
                CompleteFinish(completed);
                return;
            }
            returning = true;
            returnCompleted = completed;
            // If a sphere cast from the dialogue camera to the gameplay camera is blocked, the
            // return fades through the view instead of gliding through geometry.
            returnWithFade = ReturnPathBlocked(blendPosition, target.position);
            blendElapsed = 0f;
            // Distance scales the base time from 0.6x at 0 m to 1.4x at 3 m or more. With 0.65 s,
            // 1.5 m gives 0.65 s and 3 m gives 0.91 s.
            blendDuration = returnBlendSeconds * Mathf.Lerp(0.6f, 1.4f, Mathf.InverseLerp(0f, 3f, distance));
        }

        private void CompleteFinish(bool completed)
        {
            var finished = conversation;
            // The conversation is cleared and `returning` reset before the events fire, so
            // IsPlaying is already false inside the handlers.
            conversation = null;
            returning = returnWithFade = false;
            RestoreCamera();
            if (view != null) view.SetReturnFade(0f);
            if (player != null)
            {
                player.SetMovementInputBlocked(previousMovementBlock);
                player.SetLookInputBlocked(previousLookBlock);
                player.SetCursorCaptureBlocked(previousCaptureBlock);
                // With a player, it restores the cursor through the player; without one, it sets
                // the Cursor state directly.
                player.RestoreCursor(previousCursorLock, previousCursorVisible);
            }
            else
            {
                Cursor.lockState = previousCursorLock;
                Cursor.visible = previousCursorVisible;
            }
            if (finished == null) return;
            if (completed) finished.onFinished.Invoke();
            else finished.onCancelled.Invoke();
        }

        /// <summary>
        /// Does nothing unless there are two distinct cameras. A missing shot logs a warning and
        /// the camera then follows the gameplay camera.
        /// </summary>
        private void ChangeCamera(DialogueAsset.Line next)
        {
            if (gameplayCamera == null || dialogueCamera == null || gameplayCamera == dialogueCamera) return;
            bool wantsShot = next.cameraMode == DialogueAsset.CameraMode.Shot;
            var requestedShot = wantsShot ? conversation.FindShot(next.shot) : null;
            if (wantsShot && requestedShot == null)
                Debug.LogWarning($"Dialogue shot '{next.shot}' is missing.", conversation);

            // Each blend starts from whichever camera is rendering now, so shot-to-shot changes
            // continue from the current pose.
            var from = usingDialogueCamera ? dialogueCamera : gameplayCamera;
            blendPosition = from.transform.position;
            blendRotation = from.transform.rotation;
            blendFov = from.fieldOfView;
            // Gameplay lines snap back at once; other lines use the line's blend time, never below
            // zero.
            blendDuration = next.cameraMode == DialogueAsset.CameraMode.Gameplay ?
                0f : Mathf.Max(0f, next.blendSeconds);
            blendElapsed = 0f;
            shot = requestedShot;
            transition = next.cameraTransition;
            cameraBasePosition = blendPosition;
            stepTravel = walkingWeight = 0f;
            // On first use it saves the gameplay camera's enabled state, copies its settings to
            // the dialogue camera and swaps which camera renders.
            if (!usingDialogueCamera)
            {
                gameplayCameraWasEnabled = gameplayCamera.enabled;
                dialogueCamera.CopyFrom(gameplayCamera);
                gameplayCamera.enabled = false;
                dialogueCamera.enabled = true;
                usingDialogueCamera = true;
                // The mesh group's own state is saved only once, so RestoreCamera can put it back
                // after any number of shots.
                if (showInShot != null) shotObjectWasActive = showInShot.activeSelf;
            }
            // The first-person mesh group is shown only for shots; UpdateCamera turns it back once
            // a blend to a non-shot pose has finished.
            if (showInShot != null && shot != null) showInShot.SetActive(true);
            // Places the camera right away so no frame renders before it is positioned.
            UpdateCamera(0f);
        }

        /// <summary>
        /// Unscaled time keeps the camera blending and swaying while the time scale is zero.
        /// </summary>
        private void LateUpdate() { UpdateCamera(Time.unscaledDeltaTime); }

        /// <summary>
        /// Blends position, rotation and field of view from the start pose toward the shot, or
        /// toward the gameplay camera, with a smoothstep curve. A Walk transition caps speed, stops
        /// at obstacles and plays footsteps, and breathing and walking sway are added on top in
        /// camera-local space.
        /// </summary>
        private void UpdateCamera(float deltaTime)
        {
            if (returning) { UpdateReturn(deltaTime); return; }
            if (!usingDialogueCamera) return;
            if (dialogueCamera == null || gameplayCamera == null) { RestoreCamera(); return; }
            breathTime += deltaTime;
            blendElapsed += deltaTime;
            float alpha = blendDuration > 0f ? Mathf.Clamp01(blendElapsed / blendDuration) : 1f;
            if (shot == null && alpha >= 1f && showInShot != null && showInShot.activeSelf != shotObjectWasActive)
                showInShot.SetActive(shotObjectWasActive);
            var referenceCamera = shot != null ? shot.transform : gameplayCamera.transform;
            // A shot gives its own Rotation rather than its transform's rotation.
            var referenceRotation = shot != null ? shot.Rotation : referenceCamera.rotation;
            float referenceFov = shot != null ? shot.fieldOfView : gameplayCamera.fieldOfView;
            float eased = Mathf.SmoothStep(0f, 1f, alpha);
            var rotation = Quaternion.Slerp(blendRotation, referenceRotation, eased);
            var position = Vector3.Lerp(blendPosition, referenceCamera.position, eased);
            bool walking = transition == DialogueAsset.CameraTransition.Walk && blendDuration > 0f;
            if (walking)
            {
                // Speed is 1.6 times the straight distance over the blend time, so the walk can
                // arrive before the blend ends. For 4 m over 2 s that is 3.2 m/s, about 5 cm per
                // frame at 60 fps.
                float speed = Vector3.Distance(blendPosition, referenceCamera.position) * 1.6f / blendDuration;
                position = Vector3.MoveTowards(cameraBasePosition, position, speed * deltaTime);
                // Walking stops short of obstacles instead of passing through them.
                position = LimitCameraTravel(cameraBasePosition, position);
            }
            // Only horizontal movement counts toward steps and walking weight.
            var planarVelocity = position - cameraBasePosition;
            planarVelocity.y = 0f;
            float distanceMoved = walking ? planarVelocity.magnitude : 0f;
            cameraBasePosition = position;
            float previousStepTravel = stepTravel;
            stepTravel += distanceMoved;
            float stepLength = Mathf.Max(0.15f, walkStepLength);
            // A footstep plays each time the travel passes a multiple of the step length. With
            // 0.48 m, going from 0.45 to 0.50 crosses 0.48 and plays one, placed 1.65 m below the
            // camera.
            if (walking && deltaTime > 0f && Mathf.FloorToInt(stepTravel / stepLength) >
                Mathf.FloorToInt(previousStepTravel / stepLength) && footsteps != null)
                footsteps.PlayStepAt(position - Vector3.up * 1.65f, 0.6f);
            // Weight reaches 1 at 0.95 m/s or faster and moves toward the target at 5 units per
            // second, so the bob fades in and out smoothly.
            float speedForWeight = deltaTime > 0f ? Mathf.Clamp01(distanceMoved / (deltaTime * 0.95f)) : 0f;
            walkingWeight = Mathf.MoveTowards(walkingWeight, speedForWeight, deltaTime * 5f);
            // The phase advances by pi per step, so the squared sine dips once per step and the
            // sideways sine swings one way, then the other, on alternate steps.
            float walkPhase = stepTravel / stepLength * Mathf.PI;
            float breathPhase = breathTime * Mathf.PI * 0.65f;
            // Sway ramps in over 0.35 s from the conversation's start and again over 0.18 s after
            // each blend begins; breathTime is reset only in TryPlay.
            float blend = Mathf.Clamp01(breathTime / 0.35f) *
                (blendDuration > 0f ? Mathf.Clamp01(blendElapsed / ReturnFadeHalfSeconds) : 1f);
            var offset = new Vector3(Mathf.Sin(breathPhase * 0.71f) * breathingDistance * 0.36f,
                Mathf.Sin(breathPhase) * breathingDistance, 0f);
            offset += new Vector3(Mathf.Sin(walkPhase) * 0.019f,
                -Mathf.Sin(walkPhase) * Mathf.Sin(walkPhase) * 0.029f, 0f) * walkingWeight;
            var angles = new Vector3(Mathf.Sin(breathPhase) * breathingAngle,
                Mathf.Sin(breathPhase * 0.43f) * breathingAngle * 0.45f,
                Mathf.Cos(breathPhase * 0.72f) * breathingAngle * 0.5f - Mathf.Sin(walkPhase) * 0.55f * walkingWeight);
            dialogueCamera.transform.SetPositionAndRotation(position + rotation * (offset * blend),
                rotation * Quaternion.Euler(angles * blend));
            dialogueCamera.fieldOfView = Mathf.Lerp(blendFov, referenceFov, eased);
            if (firstPersonVisuals != null)
            {
                // The arms render through the dialogue camera when there is no shot, or while
                // walking within 0.8 m (0.64 squared) of the gameplay camera.
                bool gameplayShowsArms = shot == null || (walking &&
                    (position - gameplayCamera.transform.position).sqrMagnitude < 0.64f);
                firstPersonVisuals.SetAlternateOwner(gameplayShowsArms ? dialogueCamera : null);
            }
        }

        /// <summary>
        /// On the fade path it darkens over 0.18 s, switches cameras, then brightens over 0.18 s
        /// before finishing. On the glide path it moves toward the live gameplay pose and switches
        /// to a fade if the next step is blocked.
        /// </summary>
        private void UpdateReturn(float deltaTime)
        {
            // Without both cameras and the view there is nothing to blend, so it ends at once with
            // the stored result.
            if (dialogueCamera == null || gameplayCamera == null || view == null)
            {
                CompleteFinish(returnCompleted);
                return;
            }
            blendElapsed += deltaTime;
            if (returnWithFade)
            {
                float fade = blendElapsed / ReturnFadeHalfSeconds;
                if (usingDialogueCamera)
                {
                    view.SetReturnFade(Mathf.SmoothStep(0f, 1f, fade));
                    if (fade >= 1f)
                    {
                        RestoreCamera();
                        // Restarting the timer makes the same fraction count the fade-in after the
                        // camera switch.
                        blendElapsed = 0f;
                    }
                }
                else if (fade >= 1f) CompleteFinish(returnCompleted);
                else view.SetReturnFade(Mathf.SmoothStep(1f, 0f, fade));
                return;
            }

            var target = gameplayCamera.transform;
            // blendDuration is positive here, since Finish sets `returning` only when
            // returnBlendSeconds is above zero.
            float alpha = Mathf.Clamp01(blendElapsed / blendDuration);
            float eased = Mathf.SmoothStep(0f, 1f, alpha);
            var position = Vector3.Lerp(blendPosition, target.position, eased);
            // Checks the step from this frame's pose to the next one, so geometry that moves into
            // the path during the glide also triggers a fade.
            if (ReturnPathBlocked(dialogueCamera.transform.position, position))
            {
                returnWithFade = true;
                blendElapsed = 0f;
                return;
            }
            dialogueCamera.transform.SetPositionAndRotation(position,
                Quaternion.Slerp(blendRotation, target.rotation, eased));
            dialogueCamera.fieldOfView = Mathf.Lerp(blendFov, gameplayCamera.fieldOfView, eased);
            if (firstPersonVisuals != null)
            {
                // The arms stay on the dialogue camera only in the last 0.8 m of the return.
                bool gameplayShowsArms = (position - target.position).sqrMagnitude < 0.64f;
                firstPersonVisuals.SetAlternateOwner(gameplayShowsArms ? dialogueCamera : null);
            }
            if (alpha >= 1f) CompleteFinish(returnCompleted);
        }

        /// <summary>
        /// Counts as blocked when the limited travel stops more than 1 mm (0.000001 squared) short
        /// of the target.
        /// </summary>
        private bool ReturnPathBlocked(Vector3 from, Vector3 to) =>
            (LimitCameraTravel(from, to) - to).sqrMagnitude > 0.000001f;

        /// <summary>
        /// Sphere-casts with the clearance radius and returns the farthest point reached, 2.5 cm
        /// before the nearest hit and never behind the origin. Hits on the player's own colliders
        /// are ignored, moves under 0.1 mm pass, and a full hit buffer keeps the camera at the
        /// origin.
        /// </summary>
        private Vector3 LimitCameraTravel(Vector3 origin, Vector3 destination)
        {
            var delta = destination - origin;
            float distance = delta.magnitude;
            if (distance < 0.0001f) return destination;
            var direction = delta / distance;
            int hitCount = Physics.SphereCastNonAlloc(origin, cameraClearance, direction,
                cameraHits, distance, walkObstacles, QueryTriggerInteraction.Ignore);
            if (hitCount == cameraHits.Length) return origin;
            float travel = distance;
            for (int i = 0; i < hitCount; i++)
            {
                var hit = cameraHits[i];
                if (player == null || !hit.collider.transform.IsChildOf(player.transform))
                    travel = Mathf.Min(travel, Mathf.Max(0f, hit.distance - 0.025f));
            }
            return origin + direction * travel;
        }

        /// <summary>
        /// Guarded by usingDialogueCamera, so repeated calls do nothing. It puts back the saved
        /// enabled state of the gameplay camera and mesh group and hands the arms back.
        /// </summary>
        private void RestoreCamera()
        {
            if (!usingDialogueCamera) return;
            usingDialogueCamera = false;
            shot = null;
            if (firstPersonVisuals != null) firstPersonVisuals.SetAlternateOwner(null);
            if (dialogueCamera != null) dialogueCamera.enabled = false;
            if (showInShot != null) showInShot.SetActive(shotObjectWasActive);
            if (gameplayCamera != null) gameplayCamera.enabled = gameplayCameraWasEnabled;
        }

        private void OnDisable()
        {
            StopSpeech();
            // A return in progress ends with its stored result; otherwise any active conversation
            // is cancelled. Since the component is disabled at this point, Finish skips the glide
            // and ends at once.
            if (returning) { CompleteFinish(returnCompleted); return; }
            Cancel();
        }
    }
}
