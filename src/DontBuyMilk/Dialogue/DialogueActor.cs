/*
 * Drives a dialogue character's head gaze and voice playback. LookAt sets a target and weight.
 * Each LateUpdate, which runs after animation, computes a rotation that turns the head's forward
 * axis toward the target. That rotation is clamped to yaw and pitch limits around the facing
 * transform, smoothed over time and layered on the animated pose. The next Update puts the stored
 * pose back. With no explicit target, the head turns toward the player camera when it is close and
 * in front. Speak sends a clip to the face's speech source or to a fallback voice source, or only
 * moves the mouth.
 */
using UnityEngine;

namespace DontBuyMilk.Dialogue {
    [DisallowMultipleComponent, DefaultExecutionOrder(200)]
    public sealed class DialogueActor : MonoBehaviour {
        public Animator animator;
        public Transform head;
        [Tooltip("Forward axis of the head bone, in the bone's local space.")]
        public Vector3 headForward = Vector3.forward;
        [Tooltip("Defaults to the head. Assign an empty at eye height for more precise framing.")]
        public Transform eyePoint;
        public CharacterFace2D face;
        [SerializeField, Tooltip("Optional transform whose forward axis matches the model's chest direction.")] Transform facingReference;
        [Range(0,90)] public float yawLimit = 70;
        [Range(0,80)] public float pitchLimit = 40;
        [SerializeField, Min(0)] float nearbyPlayerLookRange = 0;
        [Min(.1f)] public float gazeResponse = 10;
        [SerializeField] AudioSource voiceSource;
        Transform gazeTarget, playerEyes;
        float gazeWeight;
        Quaternion basePose, appliedPose, gazeOffset = Quaternion.identity;
        bool hasAppliedPose;

        /// <summary>
        /// Fallback chain: explicit eye point, then head bone, then the actor's own transform.
        /// </summary>
        public Transform EyePoint => eyePoint != null ? eyePoint : (head != null ? head : transform);
        Transform Facing => facingReference != null ? facingReference : transform;
        void Reset() {
            animator = GetComponentInChildren<Animator>();
            face = GetComponentInChildren<CharacterFace2D>();
            // A head bone is only found on humanoid rigs; otherwise head stays unassigned and gaze
            // does nothing.
            if (animator != null && animator.isHuman) head = animator.GetBoneTransform(HumanBodyBones.Head);
            CalibrateForward();
        }
        [ContextMenu("Calibrate head forward from facing reference")] public void CalibrateForward() {
            // Stores the facing forward in the head's local space, so LateUpdate can later turn it
            // back into the direction the head currently points.
            if (head != null) headForward = head.InverseTransformDirection(Facing.forward);
        }
        /// <summary>
        /// A null target clears the explicit gaze, and the weight is clamped to 0..1.
        /// </summary>
        public void LookAt(Transform target = null, float weight = 1) { gazeTarget = target; gazeWeight = Mathf.Clamp01(weight); }
        void Start() {
            // The player camera is only looked up when the range is positive and a head exists;
            // otherwise playerEyes stays null and the player fallback never runs.
            if (nearbyPlayerLookRange <= 0 || head == null) return;
            var player = Object.FindFirstObjectByType<PlayerController>();
            var camera = player == null ? null : player.GetComponentInChildren<Camera>(true);
            if (camera != null) playerEyes = camera.transform;
        }
        /// <summary>
        /// Returns true when something started. The cases are tried in order: clip through the
        /// face, clip through this actor's own source, mouth animation alone; with none of them it
        /// returns false.
        /// </summary>
        internal bool Speak(AudioClip clip, bool moveMouth) {
            if (clip != null && face != null) {
                // Reuses the face's assigned source, else an AudioSource on the face object, else
                // a new voice created at the eye point.
                if (face.speechSource == null && !face.TryGetComponent(out face.speechSource)) face.speechSource = AudioOcclusion.CreateVoice(EyePoint);
                AudioOcclusion.Prepare(face.speechSource, transform);
                face.PlaySpeech(clip);
            }
            else if (clip != null) {
                if (voiceSource == null) voiceSource = AudioOcclusion.CreateVoice(EyePoint);
                AudioOcclusion.Prepare(voiceSource, transform);
                voiceSource.PlayOneShot(clip);
            }
            else if (moveMouth && face != null) face.SetTalking(true);
            else return false;
            return true;
        }
        internal void StopSpeaking() {
            if (face != null) face.StopSpeech();
            if (voiceSource != null) voiceSource.Stop();
        }
        void Update() { RestorePose(); }
        void LateUpdate() {
            if (head == null) return;
            Quaternion offset = Quaternion.identity;
            var facing = Facing;
            var toTarget = gazeTarget != null ? gazeTarget.position - head.position : Vector3.zero;
            float weight = gazeWeight;
            if (gazeTarget == null && playerEyes != null) {
                var toPlayer = playerEyes.position - head.position;
                // Squared lengths avoid a square root; with range 3 the player must be closer than
                // 3 units (sqrMagnitude under 9). A positive dot product means the player is in
                // front of the facing direction.
                if (toPlayer.sqrMagnitude < nearbyPlayerLookRange * nearbyPlayerLookRange && Vector3.Dot(toPlayer, facing.forward) > 0) {
                    toTarget = toPlayer;
                    weight = .85f;
                }
            }
            // The length guard skips normalizing a near-zero vector, for example a target at the
            // head's own position.
            if (weight > 0 && toTarget.sqrMagnitude > .0001f) {
                var local = facing.InverseTransformDirection(toTarget.normalized);
                // Yaw and pitch are measured in the facing frame. For local (0.707, 0, 0.707), yaw
                // is 45 degrees. Pitch is negated because a positive X rotation tilts forward
                // downward.
                float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
                float pitch = -Mathf.Asin(Mathf.Clamp(local.y, -1, 1)) * Mathf.Rad2Deg;
                var desired = facing.rotation * Quaternion.Euler(Mathf.Clamp(pitch, -pitchLimit, pitchLimit), Mathf.Clamp(yaw, -yawLimit, yawLimit), 0) * Vector3.forward;
                // Falls back to the bone's own forward if headForward is nearly zero.
                var current = head.TransformDirection(headForward.sqrMagnitude > .001f ? headForward.normalized : Vector3.forward);
                offset = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, desired), weight);
            }
            // Exponential smoothing that does not depend on frame rate. With response 10 at 60
            // fps, each frame closes 1 - e^(-0.167), about 15% of the gap. Unscaled time keeps the
            // gaze moving when time scale is zero.
            gazeOffset = Quaternion.Slerp(gazeOffset, offset, 1 - Mathf.Exp(-gazeResponse * Time.unscaledDeltaTime));
            // Below 0.05 degrees nothing is applied, and hasAppliedPose stays false, so the next
            // Update restores nothing.
            if (Quaternion.Angle(gazeOffset, Quaternion.identity) < .05f) return;
            // The animated pose is saved before the offset is added in world space; the result is
            // saved so RestorePose can check whether anything changed it since.
            basePose = head.localRotation;
            head.rotation = gazeOffset * head.rotation;
            appliedPose = head.localRotation;
            hasAppliedPose = true;
        }
        void RestorePose() {
            // Restores only if the head still holds the rotation written here; any newer rotation
            // from the animator or other code is kept.
            if (hasAppliedPose && head != null && Quaternion.Angle(head.localRotation, appliedPose) < .05f) head.localRotation = basePose;
            hasAppliedPose = false;
        }
        void OnDisable() { RestorePose(); gazeTarget = null; gazeOffset = Quaternion.identity; }
    }
}
