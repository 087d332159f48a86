/*
 * Binds a dialogue asset's string ids to scene objects and starts the conversation through a
 * shared director. Playing only goes ahead when this component, the asset and the director are all
 * active and the director is idle. Disabling this component asks the director to cancel it. The
 * Find methods and InvokeSignal turn the asset's actor, target, shot and signal ids into scene
 * objects and actions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

namespace DontBuyMilk.Dialogue {
    [DisallowMultipleComponent] public sealed class DialogueConversation : MonoBehaviour {
        public DialogueAsset dialogue; public DialogueDirector director;
        [Serializable] public sealed class ActorBinding { public string id, displayName; public DialogueActor actor; }
        [Serializable] public sealed class TargetBinding { public string id; public Transform target; }
        [Serializable] public sealed class ShotBinding { public string id; public DialogueShot shot; }
        [Serializable] public sealed class SignalBinding { public string actor, name; public UnityEngine.Events.UnityEvent action = new UnityEngine.Events.UnityEvent(); }
        [Header("Scene bindings")] public List<ActorBinding> actors = new List<ActorBinding>();
        public List<TargetBinding> targets = new List<TargetBinding>(); public List<ShotBinding> shots = new List<ShotBinding>();
        public List<SignalBinding> signals = new List<SignalBinding>();
        public UnityEvent onFinished = new UnityEvent(), onCancelled = new UnityEvent();
        [Header("Optional keyboard shortcut"), SerializeField] Key activationKey = Key.None;
        /// <summary>
        /// The shortcut only fires when a key is set, the application has focus and a keyboard
        /// exists.
        /// </summary>
        void Update() { if (activationKey != Key.None && Application.isFocused && Keyboard.current != null && Keyboard.current[activationKey].wasPressedThisFrame) Play(); }
        public bool CanPlay => isActiveAndEnabled && dialogue != null && director != null && director.isActiveAndEnabled && !director.IsPlaying;
        public void Play() => TryPlay();
        /// <summary>
        /// Short-circuits, so the director is never asked while CanPlay is false.
        /// </summary>
        public bool TryPlay() => CanPlay && director.TryPlay(this);
        public void Cancel() { if (director != null) director.Cancel(this); }
        void OnDisable() => Cancel();
        public ActorBinding FindActor(string id) => string.IsNullOrEmpty(id) ? null : actors.Find(binding => binding.id == id);
        /// <summary>
        /// An actor id resolves to that actor's eye point. The extra != null check catches a
        /// destroyed actor, and then the lookup falls through to the plain target list.
        /// </summary>
        public Transform FindTarget(string id) => FindActor(id)?.actor is DialogueActor actor && actor != null ? actor.EyePoint : targets.Find(binding => binding.id == id)?.target;
        /// <summary>
        /// First matching binding wins, and a missing id returns null.
        /// </summary>
        public DialogueShot FindShot(string id) => shots.Find(binding => binding.id == id)?.shot;
        internal void InvokeSignal(string actor, string signal) {
            // Null and empty actor names compare equal, so conversation-wide cues match bindings
            // whose actor is left blank. A missing binding only logs a warning.
            var binding = signals.Find(item => (item.actor ?? "") == (actor ?? "") && item.name == signal);
            if (binding != null) binding.action.Invoke(); else Debug.LogWarning($"Dialogue signal '{actor}/{signal}' is missing on {name}.", this);
        }
    }
}
