/*
 * Serializable conversation data: an entry id and lines. Each line names a speaker role, text,
 * optional voice, camera settings, gaze requests and enter and exit cues, and points on through a
 * next id or a list of choices. Roles, shots and targets are plain string ids that the scene's
 * conversation component resolves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DontBuyMilk.Dialogue {
    [CreateAssetMenu(fileName = "Dialogue", menuName = "Dialogue/Conversation")]
    public sealed class DialogueAsset : ScriptableObject {
        public string title; public string entry; public List<Line> lines = new List<Line>();
        /// <summary>
        /// Null or empty ids return null; null lines are skipped, and with duplicate ids the first
        /// line wins.
        /// </summary>
        public Line Find(string id) => string.IsNullOrEmpty(id) ? null : lines.Find(line => line != null && line.id == id);

        public enum CueKind { Signal, AnimatorTrigger, AnimatorState }
        public enum CameraMode { Keep, Shot, Gameplay }
        public enum CameraTransition { Glide, Walk }
        [Serializable] public sealed class Cue {
            public CueKind kind; [Tooltip("Actor role. Leave blank for a conversation-wide signal.")] public string actor;
            [Tooltip("Signal name, Animator trigger, or full Animator state path.")] public string name;
            [Min(0)] public int layer; [Min(0)] public float fadeSeconds = .15f;
        }
        [Serializable] public sealed class Gaze {
            public string actor; [Tooltip("Actor role or scene target ID.")] public string target;
            [Range(0, 1)] public float weight = 1;
        }
        [Serializable] public sealed class Choice { [TextArea(1, 3)] public string text; public string next; public List<Cue> onSelected = new List<Cue>(); }
        [Serializable] public sealed class Line {
            [HideInInspector] public string id; public string label;
            [Tooltip("Role ID from the Dialogue Conversation on the scene.")] public string speaker;
            [TextArea(3, 10)] public string text; public AudioClip voice; public bool animateMouth;
            public CameraMode cameraMode; public string shot;
            [Tooltip("Walk adds a distance-based step rhythm and stops short of solid geometry.")] public CameraTransition cameraTransition;
            /// <summary>
            /// Id of the line that follows this one.
            /// </summary>
            public string next; [Min(0)] public float blendSeconds = .3f;
            public List<Gaze> gazes = new List<Gaze>();
            public List<Cue> onEnter = new List<Cue>(), onExit = new List<Cue>(); public List<Choice> choices = new List<Choice>();
        }
    }
}
