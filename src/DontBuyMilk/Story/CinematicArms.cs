/*
 * Builds a separate, posable pair of arms for cinematics. The constructor hides every renderer
 * under the player and clones the skinned meshes named Arm_L and Arm_R, with their bone chains,
 * into a new rig under the given parent. Each Pose call then solves one side as a two-bone reach.
 * The renderers' earlier enabled flags are kept, so Dispose can restore them after destroying the
 * rig; Visible only toggles the rig and leaves the avatar hidden.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Animations.Rigging;

namespace DontBuyMilk.Story
{
    sealed class CinematicArms : System.IDisposable
    {
        readonly PlayerController player;
        readonly Transform rig;
        readonly Arm left, right;
        readonly Renderer[] avatar;
        readonly bool[] enabledBefore;
        readonly int layer;

        /// <summary>
        /// A negative layer leaves the copies on the layer new objects get. Either arm stays null
        /// when its named mesh is absent or its upper arm, forearm and hand bones cannot be found
        /// by name.
        /// </summary>
        public CinematicArms(PlayerController player, Transform parent, int layer = -1)
        {
            this.player = player;
            this.layer  = layer;
            rig = new GameObject("Cinematic arm rig").transform;
            rig.SetParent(parent, false);

            avatar = player.GetComponentsInChildren<Renderer>(true);
            enabledBefore = new bool[avatar.Length];
            for (int i = 0; i < avatar.Length; i++)
            {
                var renderer = avatar[i];
                enabledBefore[i] = renderer.enabled;
                renderer.enabled = false;
                if (renderer is not SkinnedMeshRenderer body) continue;
                if (body.name == "Arm_L") left = CreateArm(body, "Left");
                else if (body.name == "Arm_R") right = CreateArm(body, "Right");
            }
        }

        public bool Visible { set => rig.gameObject.SetActive(value); }

        /// <summary>
        /// A negative side selects the left arm and anything else the right. A zero palm counts as
        /// unset, and null is returned when that arm was never built.
        /// </summary>
        public Transform Pose(float side, Vector3 shoulder, Vector3 wrist, Vector3 elbowHint, Vector3 fingers, float grip = 0.42f, Vector3 palm = default)
        {
            var arm = side < 0f ? left : right;
            if (arm == null) return null;
            arm.Pose(shoulder, wrist, elbowHint, fingers, grip, palm);
            return arm.Hand;
        }

        /// <summary>
        /// Destroy is deferred, so the rig is deactivated first to keep it from drawing alongside
        /// the restored renderers.
        /// </summary>
        public void Dispose()
        {
            if (rig != null)
            {
                rig.gameObject.SetActive(false);
                Object.Destroy(rig.gameObject);
            }
            for (int i = 0; i < avatar.Length; i++)
                if (avatar[i] != null) avatar[i].enabled = enabledBefore[i];
        }

        /// <summary>
        /// The copy shares the source mesh and materials but casts no shadow. If the hand chain is
        /// missing, the copy is disabled, left in the rig, and null is returned.
        /// </summary>
        Arm CreateArm(SkinnedMeshRenderer source, string side)
        {
            var arm = new GameObject(side + " arm rig").transform;
            arm.SetParent(rig, false);
            var copy = new GameObject(source.name).AddComponent<SkinnedMeshRenderer>();
            if (layer >= 0) copy.gameObject.layer = layer;
            copy.transform.SetParent(arm, false);
            copy.sharedMesh = source.sharedMesh;
            copy.sharedMaterials = source.sharedMaterials;
            copy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            copy.updateWhenOffscreen = true;

            var bones = new Dictionary<Transform, Transform>();
            var copiedBones = source.bones;
            for (int i = 0; i < copiedBones.Length; i++)
                copiedBones[i] = CopyBone(copiedBones[i], arm, bones);
            copy.bones = copiedBones;
            copy.rootBone = CopyBone(source.rootBone, arm, bones);
            var upper = System.Array.Find(copiedBones, bone => bone != null && bone.name == "mixamorig:" + side + "Arm");
            var lower = upper != null ? upper.Find("mixamorig:" + side + "ForeArm") : null;
            var hand = lower != null ? lower.Find("mixamorig:" + side + "Hand") : null;
            if (hand == null) { copy.enabled = false; return null; }
            return new Arm(arm, upper, lower, hand);
        }

        /// <summary>
        /// Copies a bone after its ancestors, memoising by source so shared parents are created
        /// once. The player's own transform is replaced by the arm root. Copies take the source's
        /// current world pose and local scale, and a chain that never reaches the player ends
        /// parented to the scene root.
        /// </summary>
        Transform CopyBone(Transform source, Transform armRoot, Dictionary<Transform, Transform> bones)
        {
            if (source == null) return null;
            if (bones.TryGetValue(source, out var copy)) return copy;
            var parent = source.parent == player.transform ? armRoot : CopyBone(source.parent, armRoot, bones);
            copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            copy.localScale = source.localScale;
            copy.SetPositionAndRotation(source.position, source.rotation);
            bones.Add(source, copy);
            return copy;
        }

        sealed class Arm
        {
            readonly Transform root, upper, forearm, hand;
            readonly Quaternion upperRest, forearmRest;
            readonly float upperLength, lowerLength;
            Quaternion wristPose;
            bool posed;
            readonly List<(Transform bone, Quaternion rest, Vector3 axis, float angle)> fingerJoints = new();

            public Arm(Transform root, Transform upper, Transform forearm, Transform hand)
            {
                this.root = root;
                this.upper = upper;
                this.forearm = forearm;
                this.hand = hand;
                upperRest = upper.localRotation;
                forearmRest = forearm.localRotation;
                upperLength = Vector3.Distance(upper.position, forearm.position);
                lowerLength = Vector3.Distance(forearm.position, hand.position);
                foreach (var bone in hand.GetComponentsInChildren<Transform>())
                {
                    if (bone == hand || bone.childCount == 0 || bone.name.Contains("Thumb") || !bone.name.Contains("Hand")) continue;
                    // The curl axis is perpendicular to the bone and the hand's forward; a bone
                    // parallel to forward yields a zero vector and is skipped. Names ending in 1
                    // curl up to 29 degrees, others 44.
                    var axis = Vector3.Cross(bone.GetChild(0).position - bone.position, hand.forward).normalized;
                    if (axis.sqrMagnitude > 0.1f)
                        fingerJoints.Add((bone, bone.localRotation, bone.InverseTransformDirection(axis), bone.name.EndsWith("1") ? 29f : 44f));
                }
            }

            public Transform Hand => hand;

            /// <summary>
            /// Each call starts again from the rest rotations, shifts the root so the upper bone
            /// sits on the shoulder, then places the elbow by the law of cosines. With upper 0.3,
            /// lower 0.25 and reach 0.4: along = (0.09 - 0.0625 + 0.16) / 0.8 = 0.234 and across =
            /// sqrt(0.09 - 0.055) = 0.187, which leaves the elbow 0.25 from the wrist.
            /// </summary>
            public void Pose(Vector3 shoulder, Vector3 wrist, Vector3 elbowHint, Vector3 fingers, float grip, Vector3 palm)
            {
                upper.localRotation = upperRest;
                forearm.localRotation = forearmRest;
                root.position += shoulder - upper.position;
                var reachDirection = (wrist - shoulder).normalized;
                if (reachDirection.sqrMagnitude < 0.1f) reachDirection = upper.up;
                // Clamping 5 mm inside the span of the two segments keeps the square root argument
                // non-negative. A target out of reach gets a nearly straight arm aimed at it, and
                // the wrist is later moved to that clamped point.
                var distance = Mathf.Clamp(Vector3.Distance(shoulder, wrist), Mathf.Abs(upperLength - lowerLength) + .005f, upperLength + lowerLength - .005f);
                var along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
                var across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
                var hint = Vector3.ProjectOnPlane(elbowHint, reachDirection);
                if (hint.sqrMagnitude < .001f)
                    hint = Vector3.ProjectOnPlane(root.right, reachDirection);
                var elbow = shoulder + reachDirection * along + hint.normalized * across;
                upper.rotation = Quaternion.FromToRotation(forearm.position - shoulder, elbow - shoulder) * upper.rotation;
                wrist = shoulder + reachDirection * distance;
                forearm.rotation = Quaternion.FromToRotation(hand.position - elbow, wrist - elbow) * forearm.rotation;

                var fingerLine = fingers.sqrMagnitude > .001f ? fingers.normalized : reachDirection;
                if (palm.sqrMagnitude > .001f) fingerLine = Vector3.RotateTowards((wrist - elbow).normalized, fingerLine, Mathf.Deg2Rad * 39f, 0f);
                // The palm direction, or straight down when unset, is flattened against the finger
                // line. Below 0.2 in length it falls back to the reversed reach, then to the elbow
                // hint; LookRotation then points the hand's forward at the palm, with the fingers
                // as up.
                var palmPlane = Vector3.ProjectOnPlane(palm.sqrMagnitude > .001f ? palm : Vector3.down, fingerLine);
                if (palmPlane.sqrMagnitude < .04f) palmPlane = Vector3.ProjectOnPlane(-reachDirection, fingerLine);
                if (palmPlane.sqrMagnitude < .001f) palmPlane = Vector3.ProjectOnPlane(hint, fingerLine);
                var target = Quaternion.LookRotation(palmPlane, fingerLine);
                // The first pose snaps into place; later ones ease with a frame-rate independent
                // factor, about 1 - exp(-22/60) = 0.31 per frame at 60 fps.
                wristPose = posed ? Quaternion.Slerp(wristPose, target, 1f - Mathf.Exp(-22f * Time.deltaTime)) : target;
                posed = true;
                hand.rotation = wristPose;
                // Curl is rebuilt from rest on every call, so grip is absolute: the default 0.42
                // gives about 12 degrees on joints ending in 1 and 18 on the others.
                foreach (var joint in fingerJoints)
                    joint.bone.localRotation = joint.rest * Quaternion.AngleAxis(joint.angle * Mathf.Clamp01(grip), joint.axis);
            }
        }
    }
}
