/*
 * Plays one of three memory scenes chosen by index, wrapped in a caller-supplied fade coroutine.
 * The first two scenes narrow the gameplay camera to the memory layer. Each scene coroutine drives
 * the camera every frame through the player's scripted view and sets the black overlay and
 * interference on the BreadStoryView. Afterwards the stage is hidden, the camera mask and far
 * plane are restored, and scripted control is released. Summer blends between three pairs of
 * camera marks. Winter bends a rigged character's arms with two-bone IK while ribbon ends run to a
 * growing knot. Album shakes the camera inside orbiting shards placed at the player's view.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace DontBuyMilk.Story
{

/// <summary>Scripted memory scenes played through the gameplay camera.</summary>
public sealed class MilkFlashbacks : MonoBehaviour
{
    public static readonly string[] ItemNames = { "Фотоаппарат", "Ленточка", "Фотоальбом", "Ремень", "Песочная формочка", "Матрёшка", "Боксёрская перчатка" };
    [SerializeField] private Transform summer;
    [SerializeField] private Transform winter;
    [SerializeField] private Transform scarfKnot;
    [SerializeField] private Transform wrist;
    [SerializeField] private Transform albumShards;
    [SerializeField] private Transform[] summerShots;
    [SerializeField] private Transform summerHead;
    [SerializeField] private AudioClip shutterSound;
    [SerializeField] private AudioClip albumExplosionSound;

    public IEnumerator Play(int index, PlayerController player, System.Func<float, float, float, IEnumerator> fade)
    {
        yield return fade(0, 1, .30f);
        // Any index other than 0 or 1 plays the album scene.
        var stage = index == 0 ? summer : index == 1 ? winter : albumShards;

        var gameplayCamera = player.GameplayCamera;
        var previous = new Pose(gameplayCamera.transform.position, gameplayCamera.transform.rotation);
        int originalMask = gameplayCamera.cullingMask;
        float originalFar = gameplayCamera.farClipPlane;
        if (index < 2)
        {
            int memoryLayer = LayerMask.NameToLayer("Memory Scene");
            // The mask narrows only when the layer exists; the far plane is set either way.
            if (memoryLayer >= 0) gameplayCamera.cullingMask = 1 << memoryLayer;
            gameplayCamera.farClipPlane = 112;
        }
        // The shards are centred on the current view so they surround the camera.
        if (index == 2) stage.SetPositionAndRotation(previous.position, previous.rotation);
        stage.gameObject.SetActive(true);
        var view = GetComponent<BreadStoryView>();
        switch (index)
        {
            case 0: yield return PlaySummer(player, view); break;
            case 1: yield return PlayWinter(player, view); break;
            default: yield return PlayAlbum(player, view, previous); break;
        }
        // Full black hides the stage removal and camera restore until the fade back in.
        view.SetBlack(1);
        stage.gameObject.SetActive(false);
        gameplayCamera.cullingMask = originalMask;
        gameplayCamera.farClipPlane = originalFar;
        player.SetScriptedView(null);
        yield return fade(1, 0, .440f);
    }

    private IEnumerator PlaySummer(PlayerController player, BreadStoryView view)
    {
        // Exactly six marks are required, forming three from/to pairs; otherwise only the
        // surrounding fades play.
        if (summerShots == null || summerShots.Length != 6) yield break;
        var headRest = summerHead != null ? summerHead.localRotation : Quaternion.identity;
        float[] durations = { 2.45f, 1.75f, 2.65f };
        float[] focalLengths = { 53, 42, 39 };
        for (int shot = 0; shot < 3; shot++)
        {
            var from = summerShots[shot * 2];
            var to = summerShots[shot * 2 + 1];
            // The shutter sounds at the start of the third shot, at its starting mark.
            if (shot == 2 && shutterSound != null) AudioSource.PlayClipAtPoint(shutterSound, from.position, .72f);
            float elapsed = 0;
            while (elapsed < durations[shot])
            {
                float blend = Mathf.SmoothStep(0, 1, elapsed / durations[shot]);
                var position = Vector3.Lerp(from.position, to.position, blend);
                var rotation = Quaternion.Slerp(from.rotation, to.rotation, blend);
                player.SetScriptedView(new Pose(position, rotation), focalLengths[shot]);
                // The head turns from -9° to 11° during the second and third shots.
                if (summerHead != null && shot != 0)
                    summerHead.localRotation = headRest * Quaternion.Euler(0, Mathf.Lerp(-9f, 11f, blend), 0);
                // Shot one fades in over 0.48 s, and shot two stays clear.
                float fade = shot == 0 ? Mathf.Clamp01(1 - elapsed / .48f) : 0;
                // Shot three flashes black for 0.14 s, then darkens over its last 0.36 s; at 2.45
                // s of 2.65 the overlay is about 0.44.
                if (shot == 2) fade = Mathf.Max(Mathf.Clamp01(1 - elapsed / .14f), Mathf.Clamp01(1 - (durations[shot] - elapsed) / .36f));
                view.SetBlack(fade);
                yield return null;
                // Time advances after the yield, so each shot's first frame uses blend 0.
                elapsed += Time.deltaTime;
            }
        }
        if (summerHead != null) summerHead.localRotation = headRest;
    }

    private IEnumerator PlayWinter(PlayerController player, BreadStoryView view)
    {
        var pose = new WinterPose(winter, wrist);
        // The wrist prop's position and the knot's rotation are saved here and restored after the
        // loop.
        var originalWrist = wrist.localPosition;
        var knotRest = scarfKnot.localRotation;
        var arms = new CinematicArms(player, transform, LayerMask.NameToLayer("Memory Scene"));
        var fabric = scarfKnot.GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
        var leftEnd = CreateRibbonEnd("Left ribbon end", fabric);
        var rightEnd = CreateRibbonEnd("Right ribbon end", fabric);
        const float duration = 6.25f;
        for (float elapsed = 0; elapsed < duration; elapsed += Time.deltaTime)
        {
            // The knot builds over the first 3.8 s; the adjustment eases from 3.85 s to 5.35 s.
            float build = Mathf.SmoothStep(0, 1, elapsed / 3.80f);
            float adjust = Mathf.SmoothStep(0, 1, (elapsed - 3.85f) / 1.50f);
            // The camera sits at a chest point in the stage's local space that moves up and back
            // as the adjustment runs.
            var chest = winter.TransformPoint(new(-.11f + adjust * .09f, 1.43f + adjust * .075f, .23f - adjust * .19f));
            // With a ready rig, the arm reaches 6 cm in front of the wrist prop's rest, and the
            // prop follows the resulting hand.
            if (pose.IsReady) wrist.position = pose.Apply(winter.TransformPoint(originalWrist + new Vector3(0, 0, .060f)), elapsed);
            var focus = wrist.position + Vector3.up * .043f;
            var cameraPosition = chest;
            // The view moves from the knot toward a point ahead of the figure, stopping at 89% of
            // the way.
            var cameraRotation = Quaternion.LookRotation(Vector3.Lerp(focus, winter.TransformPoint(new(.065f, 1.52f, 1.58f)), adjust * .89f) - cameraPosition);
            player.SetScriptedView(new Pose(cameraPosition, cameraRotation), Mathf.Lerp(47, 44, adjust));
            var look = winter.forward;
            for (int side = -1; side <= 1; side += 2)
            {
                var shoulder = chest + winter.right * (.184f * side) - Vector3.up * .19f;
                // The sideways wave peaks mid-build: sin(π·0.5)·0.07 = 0.07 m.
                float wave = Mathf.Sin(build * Mathf.PI) * .07f;
                var end = focus + winter.right * (Mathf.Lerp(.20f, .035f, build) * side + wave) - look * Mathf.Lerp(.19f, .075f, build) - Vector3.up * .035f;
                var chestBend = shoulder + look * .16f - Vector3.up * .45f;
                // Once the knot is done, the hands drop toward a resting point below the chest.
                var target = Vector3.Lerp(end, chestBend, adjust);
                var direction = Vector3.Slerp(look, (focus - target).normalized, (1 - adjust) * .6f);
                var forearm = arms.Pose(side, shoulder, target, winter.right * side - Vector3.up, direction,
                    Mathf.Lerp(.41f, .19f, adjust), -winter.right * side * .68f - Vector3.up * .73f);
                var ribbon = side < 0 ? leftEnd : rightEnd;
                if (ribbon != null)
                {
                    // The ribbon ends vanish once the knot is 96% built.
                    ribbon.enabled = build < .96f;
                    var grip = forearm != null ? forearm.position + forearm.up * .077f + forearm.forward * .015f : target + direction * .077f;
                    var knot = focus + winter.right * (side * .026f);
                    ribbon.SetPosition(0, grip);
                    // The middle point sags 5.3 cm at the start and 1.8 cm when built.
                    ribbon.SetPosition(1, Vector3.Lerp(grip, knot, .53f) - Vector3.up * (.018f + .035f * (1 - build)));
                    ribbon.SetPosition(2, knot);
                }
            }
            // The knot grows from 0.63 to 1.07 scale while turning from -21° to 8°.
            scarfKnot.localScale = Vector3.one * Mathf.Lerp(.63f, 1.07f, build);
            scarfKnot.localRotation = knotRest * Quaternion.Euler(0, 0, Mathf.Lerp(-21, 8, build));
            view.SetBlack(Mathf.Max(Mathf.Clamp01(1 - elapsed / .48f), Mathf.Clamp01(1 - (duration - elapsed) / .38f)));
            yield return null;
        }
        arms.Dispose();
        if (leftEnd != null) Destroy(leftEnd.gameObject);
        if (rightEnd != null) Destroy(rightEnd.gameObject);
        wrist.localPosition = originalWrist;
        scarfKnot.localRotation = knotRest;
    }

    private LineRenderer CreateRibbonEnd(string name, Material fabric)
    {
        if (fabric == null) return null;
        // Sharing the knot's layer keeps the ribbons visible under the memory-only culling mask.
        var holder = new GameObject(name) { layer = scarfKnot.GetComponentInChildren<MeshRenderer>().gameObject.layer };
        holder.transform.SetParent(winter, false);
        var line = holder.AddComponent<LineRenderer>();
        line.sharedMaterial = fabric;
        line.positionCount = 3;
        line.startWidth = .015f;
        line.endWidth = .019f;
        line.numCornerVertices = 2;
        line.generateLightingData = true;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return line;
    }

    private sealed class WinterPose
    {
        private readonly Transform reachUpper, reachForearm, reachHand;
        private readonly Transform freeUpper, freeForearm, freeHand;
        private readonly Transform head;
        private readonly Quaternion headRest;
        /// <summary>
        /// Only the hands are checked; the upper arms and forearms are looked up alongside them.
        /// </summary>
        public bool IsReady => reachHand != null && freeHand != null;
        public WinterPose(Transform winter, Transform wrist)
        {
            var bones = winter.GetComponentsInChildren<Transform>(true);
            Transform FindBone(string name) => System.Array.Find(bones, bone => bone.name == "mixamorig:" + name);
            var left = FindBone("LeftArm");
            var right = FindBone("RightArm");
            if (left == null || right == null) return;
            // The upper arm nearer the wrist prop along x becomes the reaching arm.
            bool leftReaches = Mathf.Abs(left.position.x - wrist.position.x) < Mathf.Abs(right.position.x - wrist.position.x);
            string reach = leftReaches ? "Left" : "Right";
            string free = leftReaches ? "Right" : "Left";
            reachUpper = leftReaches ? left : right;
            reachForearm = FindBone(reach + "ForeArm");
            reachHand = FindBone(reach + "Hand");
            freeUpper = leftReaches ? right : left;
            freeForearm = FindBone(free + "ForeArm");
            freeHand = FindBone(free + "Hand");
            head = FindBone("Head");
            if (head != null) headRest = head.rotation;
            if (IsReady)
            {
                // The prop hand and sleeve are hidden so only the rig's hand shows.
                wrist.Find("Wool sleeve")?.gameObject.SetActive(false);
                wrist.Find("Her hand")?.gameObject.SetActive(false);
            }
        }

        /// <summary>Two-bone IK on Mixamo arms.</summary>
        public Vector3 Apply(Vector3 goal, float time)
        {
            var root = reachUpper.position;
            float upperLength = Vector3.Distance(root, reachForearm.position);
            float lowerLength = Vector3.Distance(reachForearm.position, reachHand.position);
            var straightAxis = (goal - root).normalized;
            // Keeping the distance 2 mm inside reach avoids a flat triangle; with arms of 0.3 and
            // 0.25, a goal 0.7 m away is treated as 0.548 m.
            float distance = Mathf.Clamp(Vector3.Distance(goal, root), Mathf.Abs(upperLength - lowerLength) + .002f, upperLength + lowerLength - .002f);
            // The law of cosines gives the elbow's distance along the root-to-goal axis; for 0.3,
            // 0.25 and 0.5 that is 0.2775, giving a height of about 0.114.
            float along = (distance * distance + upperLength * upperLength - lowerLength * lowerLength) / (2 * distance);
            float height = Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
            // The elbow bends downward, perpendicular to the reach axis.
            var bendHint = Vector3.ProjectOnPlane(Vector3.down, straightAxis).normalized;
            var elbow = root + straightAxis * along + bendHint * height;
            // The upper arm is aimed first because that moves the forearm before the forearm is
            // aimed.
            Aim(reachUpper, reachForearm, elbow - root); Aim(reachForearm, reachHand, root + straightAxis * distance - reachForearm.position);
            // The free arm hangs slightly outward, on the side away from the reaching arm.
            float side = Mathf.Sign(freeUpper.position.x - reachUpper.position.x);
            Aim(freeUpper, freeForearm, new(.14f * side, -1, .04f));
            Aim(freeForearm, freeHand, new(.025f * side, -1, -.21f));
            // The head tips from -12° to -3° between 2.8 s and 4.8 s, relative to its rest
            // rotation.
            if (head != null) head.rotation = Quaternion.AngleAxis(Mathf.Lerp(-12f, -3f, Mathf.Clamp01((time - 2.8f) / 2)), Vector3.right) * headRest;
            // Returns where the hand actually lands, which differs from the goal whenever the
            // distance was clamped.
            return reachHand.position;
        }
        private static void Aim(Transform joint, Transform next, Vector3 targetDirection)
            => joint.rotation = Quaternion.FromToRotation(next.position - joint.position, targetDirection) * joint.rotation;
    }

    private IEnumerator PlayAlbum(PlayerController player, BreadStoryView view, Pose previous)
    {
        if (albumExplosionSound != null) AudioSource.PlayClipAtPoint(albumExplosionSound, previous.position, .75f);
        for (float elapsed = 0; elapsed < 2.5f; elapsed += Time.deltaTime)
        {
            // The blast eases from 0.05 to 1 over 2.5 s.
            float blast = Mathf.SmoothStep(.05f, 1, elapsed / 2.5f);
            // Interference follows the blast but falls to zero in the last 0.4 s.
            view.SetInterference(blast * Mathf.SmoothStep(0, 1, (2.5f - elapsed) / .4f));
            var shake = new Vector3(Mathf.Sin(elapsed * 97), Mathf.Cos(elapsed * 62), Mathf.Sin(elapsed * 57)) * .095f * blast;
            var turn = Quaternion.Euler(Mathf.Sin(elapsed * 51) * 5, Mathf.Sin(elapsed * 37) * 10, Mathf.Sin(elapsed * 29) * 12);
            // The field of view swings ±12° around the standing value.
            player.SetScriptedView(new Pose(previous.position + shake, previous.rotation * turn), player.StandingFov + Mathf.Sin(elapsed * 12) * 12);
            for (int i = 0; i < albumShards.childCount; i++)
            {
                var shard = albumShards.GetChild(i);
                // Each shard starts 2.39996 rad past the previous one; even shards spin at 2.6
                // rad/s and odd ones at -3.2 rad/s.
                float angle = i * 2.39996f + elapsed * (i % 2 == 0 ? 2.6f : -3.2f);
                // The radius grows from 0.08 to 1.85, scaled by 0.5–1.1 depending on i mod 5; for
                // shard 3 the factor is 0.95.
                float radius = Mathf.Lerp(.08f, 1.85f, blast) * (.5f + i % 5 * .15f);
                // The depth ranges from 0.46 to 1.18 along local z, depending on i mod 7.
                shard.localPosition = new(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, .46f + i % 7 * .12f);
                shard.localRotation = Quaternion.Euler(elapsed * 49 + i * 21, elapsed * 30 + i * 13, i * 33 - elapsed * 70);
            }
            view.SetBlack(Mathf.Max(Mathf.Clamp01(1 - elapsed / .42f), Mathf.Clamp01(1 - (2.5f - elapsed) / .34f)));
            yield return null;
        }
        view.SetInterference(0);
    }
}

}
