/*
 * Brings a handheld scanner prefab out in front of the player camera and poses cloned arms that
 * hold it, all driven by one progress value from 0 to 1. Configure must run first: it finds the
 * camera and instantiates the device. Open captures the camera pose, hides the player's arm
 * renderers and builds the cloned arms. LateUpdate then moves progress up while open is requested
 * and back down after Close. Sample maps progress to device placement, camera view, arm poses,
 * overlay alpha and cursor. When progress returns to 0, Release restores everything and Stowed
 * fires; disabling the component does this at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DontBuyMilk.Story
{
    /// <summary>Handheld reveal and live-arm scanner presentation.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(220)]
    public sealed class MemoryScannerPresentation : MonoBehaviour
    {
        /// <summary>
        /// Parallel lists: entry i is a hidden arm renderer and the enabled state it had before
        /// Open, which Release puts back.
        /// </summary>
        private readonly List<Renderer> originals = new(); private readonly List<bool> originalEnabled = new();
        private PlayerController player; private BreadStoryView view; private Camera eye;
        private GameObject device; private Transform arms; private ScannerArm left, right;
        /// <summary>
        /// Camera pose captured at Open. Sample and PoseArm place everything as offsets from it, so
        /// later camera motion does not drag the rig.
        /// </summary>
        private Pose origin; private float originalFov, originalNear;
        /// <summary>
        /// requested sets the direction (opening or stowing), active stays true from Open until
        /// Release, and progress is the animation position.
        /// </summary>
        private float progress; private bool requested, active;
        public event Action Stowed;
        public bool IsActive => active; public bool IsReady => device != null && eye != null;
        public bool WantsOpen => requested; public float Progress => progress;

        public void Configure(PlayerController controller, BreadStoryView overlay)
        {
            player = controller; view = overlay; eye = player.GetComponentInChildren<Camera>();
            var prefab = Resources.Load<GameObject>("Scanner/MemoryScanner");
            // If the resource is missing, device stays null and Open returns without doing
            // anything.
            if (prefab != null) { device = Instantiate(prefab, transform); device.name = "Handheld memory scanner"; device.SetActive(false); }
        }
        public void Open()
        {
            // Reopening while still active, for example mid-stow after Close, only reverses
            // direction, keeping the current progress, origin and arms.
            if (active) { requested = true; return; }
            if (device == null || eye == null) return;
            // These are snapshotted before anything changes so Release can restore them.
            origin = new Pose(eye.transform.position, eye.transform.rotation); originalFov = eye.fieldOfView; originalNear = eye.nearClipPlane;
            // Near clip drops to at most .035 so the device close to the lens is not clipped; a
            // smaller existing value is kept.
            eye.nearClipPlane = Mathf.Min(originalNear, .035f); BuildArms(); requested = active = true; progress = 0; device.SetActive(true);
            // Sampling at 0 places everything in its start pose this frame instead of waiting for
            // LateUpdate.
            view.SetDeviceVisibility(0, false); Sample(0);
        }
        /// <summary>
        /// Only clears the request; LateUpdate performs the stow. The overlay keeps its alpha but
        /// loses interactivity.
        /// </summary>
        public void Close() { requested = false; view.SetDeviceVisibility(view.DeviceAlpha, false); }

        private void LateUpdate()
        {
            if (!active) return;
            // Unscaled time keeps this running while time scale is 0. A full open takes 1.35 s and
            // a full close 1.05 s; at 60 fps opening advances about .0123 per frame.
            progress = Mathf.MoveTowards(progress, requested ? 1 : 0, Time.unscaledDeltaTime / (requested ? 1.35f : 1.05f));
            Sample(progress);
            // Release clears active, so Stowed fires once per stow.
            if (!requested && progress <= 0) { Release(); Stowed?.Invoke(); }
        }

        private void Sample(float t)
        {
            // Overlapping eased sub-ranges: travel spans t .05–.60 and reveal spans .48–.91. At
            // t=.325, InverseLerp gives .5 and SmoothStep keeps .5, so travel is half done.
            float travel = Ease(.05f, .60f, t), reveal = Ease(.48f, .91f, t);
            var hand = new Vector3(.26f, -.67f, .10f); var held = new Vector3(.055f, -.17f, .60f);
            // Offsets are camera-local. The sine lifts the path by up to .025 at mid-travel, and
            // reveal slides it up to .045 left.
            var loc = Vector3.Lerp(hand, held, travel); loc.x -= .045f * reveal; loc.y += .025f * Mathf.Sin(travel * Mathf.PI);
            device.transform.SetPositionAndRotation(origin.position + origin.rotation * loc,
                origin.rotation * Quaternion.Slerp(Quaternion.Euler(35, -32, -23), Quaternion.identity, travel));
            // At full reveal the view shifts by this small forward-down offset and the field of
            // view narrows from the original to 45.
            var aim = new Vector3(.005f, -.035f, .14f) * reveal;
            player.SetScriptedView(new Pose(origin.position + origin.rotation * aim, origin.rotation), Mathf.Lerp(originalFov, 45, reveal), false);
            // Grip points are in device-local space, so the hands follow the moving device.
            PoseArm(right, 1, device.transform.TransformPoint(new Vector3(.088f, -.070f, .010f)), t);
            PoseArm(left, -1, device.transform.TransformPoint(new Vector3(-.075f, -.100f, .026f)), t);
            // The overlay fades in over t .79–1. Interaction and cursor turn on only when fully
            // open and still requested, so both are off while stowing.
            view.SetDeviceVisibility(Ease(.79f, 1, t), requested && t >= .999f);
            Cursor.visible = requested && t >= .999f;
        }

        private void PoseArm(ScannerArm arm, float side, Vector3 grip, float time)
        {
            if (arm is null) return;
            // side is +1 for the right arm and -1 for the left, mirroring every x offset.
            var shoulder = origin.position + origin.rotation * new Vector3(side * .19f, -.35f, .28f);
            var restHand = origin.position + origin.rotation * new Vector3(side * .27f, -.58f, .12f);
            // The right hand reaches the grip over t 0–.34 and the left over .21–.65, so the hands
            // take the device in turn. The same value drives finger curl.
            float adopt = Ease(side > 0 ? .00f : .21f, side > 0 ? .34f : .65f, time);
            var wrist = Vector3.Lerp(restHand, grip, adopt);
            arm.Pose(shoulder, wrist, origin.rotation * new Vector3(side, -.65f, -.30f), origin.rotation, side, adopt);
        }

        private void BuildArms()
        {
            arms = new GameObject("Scanner · Daniel arms").transform; arms.SetParent(transform, false);
            // Inactive children are included. Only renderers named exactly Arm_L or Arm_R are
            // cloned, hidden and recorded.
            foreach (var body in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (body.name != "Arm_L" && body.name != "Arm_R") continue;
                else { originals.Add(body); originalEnabled.Add(body.enabled);
                    var arm = new ScannerArm(body, arms, player.transform); body.enabled = false;
                    if (body.name == "Arm_L") left = arm; else right = arm; }
        }

        private void Release()
        {
            if (!active) return;
            active = requested = false; progress = 0;
            if (view != null) view.HideDevice(); if (device != null) device.SetActive(false); if (player != null) player.SetScriptedView(null, 0, false);
            if (eye != null) eye.nearClipPlane = originalNear;
            // Deactivating hides the arms at once, since Destroy takes effect only at the end of
            // the frame.
            if (arms != null) { arms.gameObject.SetActive(false); Destroy(arms.gameObject); }
            for (int i = 0; i < originals.Count; i++) if (originals[i] != null) originals[i].enabled = originalEnabled[i];
            originals.Clear(); originalEnabled.Clear(); left = right = null;
        }
        /// <summary>
        /// active is read before Release clears it, so Stowed fires only if a presentation was
        /// running.
        /// </summary>
        private void OnDisable() { bool was = active; Release(); if (was) Stowed?.Invoke(); }
        /// <summary>
        /// Returns 0 for t at or below a and 1 at or above b, with a smooth S-curve between.
        /// </summary>
        private static float Ease(float a, float b, float t) => Mathf.SmoothStep(0, 1, Mathf.InverseLerp(a, b, t));

        /// <summary>Cloned source renderer posed from Daniel's shoulder with a two-bone IK solve.</summary>
        private sealed class ScannerArm
        {
            private readonly Transform root, upper, forearm, hand;
            private readonly Quaternion upperRest, lowerRest, handRest;
            private readonly float upperLength, lowerLength;
            private readonly List<Transform> fingers = new(); private readonly List<Quaternion> fingerRest = new();
            private readonly Vector3 localHandUp, localPalmNormal;

            public ScannerArm(SkinnedMeshRenderer source, Transform parent, Transform playerRoot)
            {
                // Each Pose moves this root so the copied upper-arm bone lands on the requested
                // shoulder.
                root = new GameObject(source.name + " · scanner rig").transform; root.SetParent(parent, false);
                var renderer = new GameObject(source.name + " · scanner").AddComponent<SkinnedMeshRenderer>();
                renderer.transform.SetParent(root, false); renderer.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation); renderer.transform.localScale = source.transform.lossyScale;
                renderer.sharedMesh = source.sharedMesh; renderer.sharedMaterials = source.sharedMaterials; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // Bounds follow the bones every frame, so a mesh held near the camera is not
                // culled by stale bounds.
                renderer.updateWhenOffscreen = true;
                var map = new Dictionary<Transform, Transform>();
                // Copies the bone chain lazily, parents first, at the same world pose. Null or the
                // player root maps to the rig root, and the dictionary ensures shared ancestors
                // are copied once.
                Transform Map(Transform bone)
                {
                    if (bone == null || bone == playerRoot) return root;
                    if (map.TryGetValue(bone, out var existing)) return existing;
                    var copy = new GameObject(bone.name).transform; copy.SetParent(Map(bone.parent), false);
                    copy.SetPositionAndRotation(bone.position, bone.rotation); copy.localScale = bone.localScale; map.Add(bone, copy); return copy;
                }
                // Bones keep the source order, so the shared mesh's bone weights index the
                // matching copies.
                var bones = source.bones.Select(Map).ToArray(); renderer.bones = bones; renderer.rootBone = Map(source.rootBone);
                string side = source.name == "Arm_L" ? "Left" : "Right";
                upper = Array.Find(bones, b=>b.name == "mixamorig:"+side+"Arm"); forearm = Array.Find(bones, b=>b.name == "mixamorig:"+side+"ForeArm"); hand = Array.Find(bones, b=>b.name == "mixamorig:"+side+"Hand");
                // With any key bone missing, the clone stays hidden and Pose returns immediately.
                if (upper == null || forearm == null || hand == null) { renderer.enabled = false; return; }
                upperRest = upper.localRotation; lowerRest = forearm.localRotation; handRest = hand.localRotation;
                upperLength = Vector3.Distance(upper.position, forearm.position); lowerLength = Vector3.Distance(forearm.position, hand.position);
                var middle = Array.Find(bones, b=>b.name.EndsWith("HandMiddle1")); var index = Array.Find(bones, b=>b.name.EndsWith("HandIndex1")); var pinky = Array.Find(bones, b=>b.name.EndsWith("HandPinky1"));
                // Hand-local axes: up points toward the middle finger, and the palm normal is
                // perpendicular to it and to the index–pinky line, with fallbacks when fingers are
                // absent.
                localHandUp = middle != null ? hand.InverseTransformDirection((middle.position-hand.position).normalized) : Vector3.up;
                var across = index != null && pinky != null ? index.position-pinky.position : hand.right;
                localPalmNormal = hand.InverseTransformDirection(Vector3.Cross(hand.TransformDirection(localHandUp), across).normalized);
                // Only hand descendants that have children count as fingers, so leaf tip bones are
                // left alone.
                foreach (var bone in bones) if (bone.IsChildOf(hand) && bone != hand && bone.childCount > 0) { fingers.Add(bone); fingerRest.Add(bone.localRotation); }
            }
            public void Pose(Vector3 shoulder, Vector3 wrist, Vector3 hint, Quaternion view, float side, float grip)
            {
                if (upper == null || forearm == null || hand == null) return;
                // Rest rotations are restored first so each frame's solve does not build on the
                // last.
                upper.localRotation = upperRest; forearm.localRotation = lowerRest; hand.localRotation = handRest;
                root.position += shoulder - upper.position;
                // Reach is clamped inside the triangle limits with a .005 margin. With bones .28
                // and .25, len stays within .035–.525.
                var axis = (wrist - shoulder).normalized; float len = Mathf.Clamp(Vector3.Distance(shoulder, wrist), Mathf.Abs(upperLength-lowerLength)+.005f, upperLength+lowerLength-.005f);
                // Law of cosines: a is the elbow's distance along the shoulder–wrist axis and h
                // its offset from it. With both bones .3 and len .4, a=.2 and h≈.224.
                float a = (upperLength*upperLength - lowerLength*lowerLength + len*len) / (2*len), h = Mathf.Sqrt(Mathf.Max(0, upperLength*upperLength-a*a));
                // Projecting the hint off the axis chooses the side the elbow bends toward.
                var elbow = shoulder + axis*a + Vector3.ProjectOnPlane(hint, axis).normalized*h;
                upper.rotation = Quaternion.FromToRotation(forearm.position - shoulder, elbow - shoulder) * upper.rotation;
                // The forearm aims at the clamped target, not the raw wrist, so an out-of-reach
                // grip leaves the hand short of it.
                forearm.rotation = Quaternion.FromToRotation(hand.position - forearm.position, shoulder + axis*len - forearm.position) * forearm.rotation;
                var up = view * new Vector3(-side*.24f, 1, .10f).normalized; var palm = view * new Vector3(-side*.80f, 0, -.60f).normalized;
                // Maps the hand's own palm and up axes onto the desired view-relative palm and up
                // directions.
                hand.rotation = Quaternion.LookRotation(palm, up) * Quaternion.Inverse(Quaternion.LookRotation(localPalmNormal, localHandUp));
                // Curl about local x scales with grip: up to 18° for thumb bones and 42° for other
                // fingers.
                for (int i=0;i<fingers.Count;i++) fingers[i].localRotation = fingerRest[i] * Quaternion.Euler((fingers[i].name.Contains("Thumb")?18:42)*grip, 0, 0);
            }
        }
    }
}
