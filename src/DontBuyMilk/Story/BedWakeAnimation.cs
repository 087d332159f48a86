/*
 * Drives a scripted first-person move from a pillow shot up to the player's standing view, with
 * cinematic arms posed on every sample. The constructor freezes the lying pose, derives a level
 * bed frame and two bed contact points, hides the arms and puts the view at the pillow. Each
 * Sample call blends the view and both arms from overlapping eased windows of time. Dispose hands
 * the view back and disposes the arms.
 */
using UnityEngine;
using DontBuyMilk.Dialogue;

namespace DontBuyMilk.Story
{
    // The player's side of waking from the bed: the view rises from the pillow
    // to the standing view while both arms reach to the bed and push him up.
    internal sealed class BedWakeAnimation : System.IDisposable
    {
        public const float Duration = 2.5f;

        private readonly PlayerController player;
        private readonly CinematicArms arms;
        private readonly Pose lying;
        private readonly float lyingFov;
        private readonly Vector3 bedForward;
        private readonly Vector3 bedRight;
        private readonly Vector3 leftContact;
        private readonly Vector3 rightContact;

        public BedWakeAnimation(PlayerController player, DialogueShot pillow, Transform parent)
        {
            this.player = player;
            lying = new Pose(pillow.transform.position, pillow.Rotation);
            lyingFov = pillow.fieldOfView;
            // Projecting onto the ground plane drops the pillow's pitch, so the bed frame stays
            // level.
            bedForward = Vector3.ProjectOnPlane(lying.rotation * Vector3.forward, Vector3.up).normalized;
            // In Unity's left-handed frame this cross product points right, so a side of -1 means
            // left.
            bedRight = Vector3.Cross(Vector3.up, bedForward);
            // The contacts depend on bedRight and bedForward, so they must be computed after both.
            leftContact = Contact(-1f);
            rightContact = Contact(1f);
            arms = new CinematicArms(player, parent, -1);
            arms.Visible = false;
            player.SetScriptedView(lying, lyingFov, false);
        }

        public void Sample(float time)
        {
            Pose standing = player.StandingView;
            // The windows overlap, so each phase starts before the last ends. At time 0.7, raise
            // is 1, rise is about 0.99 and settle is about 0.06.
            float raise = Ease(0f, 0.30f, time);
            float rise = Ease(0.25f, 0.73f, time);
            float settle = Ease(0.65f, 1f, time);
            Vector3 look = Vector3.ProjectOnPlane(standing.position - lying.position, Vector3.up);
            // The seated eye sits 48% of the level distance toward the standing view and 0.29
            // higher.
            Vector3 seated = lying.position + look * 0.48f + Vector3.up * 0.29f;
            // The slightly lifted lying point moves toward seated by rise, and that result moves
            // toward standing by settle.
            Vector3 position = Vector3.Lerp(Vector3.Lerp(lying.position + bedForward * (0.04f * raise)
                + Vector3.up * (0.045f * raise), seated, rise), standing.position, settle);
            Quaternion lyingLook = lying.rotation * Quaternion.Euler(39f * raise, 0f, -4f * raise);
            Quaternion seatedLook = Quaternion.LookRotation(look.normalized) * Quaternion.Euler(26f, 0f, 3f);
            Quaternion rotation = Quaternion.Slerp(Quaternion.Slerp(lyingLook, seatedLook, rise),
                standing.rotation, settle);
            player.SetScriptedView(new Pose(position, rotation),
                Mathf.Lerp(lyingFov, player.StandingFov, settle), false);
            // From 0.92 on, the arms are hidden.
            arms.Visible = time < 0.92f;
            PoseArm(-1f, time, position, rotation);
            PoseArm(1f, time, position, rotation);
        }

        private void PoseArm(float side, float time, Vector3 eye, Quaternion look)
        {
            Quaternion level = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(look * Vector3.forward, Vector3.up));
            // The shoulder follows only the level heading, while the ready point follows full
            // pitch.
            Vector3 shoulder = eye + level * new Vector3(side * 0.19f, -0.16f, 0.035f);
            Vector3 ready = eye + look * new Vector3(side * 0.25f, -0.49f, 0.16f);
            // The right arm starts at 0.01 and the left at 0.05, so the right arm leads.
            float emergence = Ease(side > 0f ? 0.01f : 0.05f, 0.26f, time);
            float grip = Ease(0.50f, 0.85f, time);
            // The hand reaches the contact point as emergence rises, then returns to ready as grip
            // goes to 1.
            Vector3 hand = Vector3.Lerp(ready, side < 0f ? leftContact : rightContact,
                emergence * (1f - grip));
            Vector3 anchor = look * new Vector3(side, Mathf.Lerp(0.22f, -0.85f, grip), -0.10f);
            Vector3 palm = Vector3.Slerp(bedForward, look * Vector3.down, grip);
            arms.Pose(side, shoulder, hand, anchor, palm, Mathf.Lerp(0.08f, 0.32f, grip), default(Vector3));
        }

        private Vector3 Contact(float side)
        {
            Vector3 point = lying.position + bedRight * (side * 0.16f) + bedForward * 0.39f
                - Vector3.up * 0.13f;
            // The ray starts 0.12 above the contact point and reaches 0.35, so it finds surfaces
            // down to 0.23 below it. A hit only lifts the point to 0.06 above the surface and
            // never lowers it. The default raycast mask covers every layer except layer 2.
            if (Physics.Raycast(point + Vector3.up * 0.12f, Vector3.down, out RaycastHit hit, 0.35f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) point.y = Mathf.Max(point.y, hit.point.y + 0.06f);
            return point;
        }

        /// <summary>
        /// InverseLerp clamps, so the result is 0 before start and 1 after end.
        /// </summary>
        private static float Ease(float start, float end, float t) => Mathf.SmoothStep(0f, 1f,
            Mathf.InverseLerp(start, end, t));

        public void Dispose()
        {
            // Passing null releases the scripted view.
            if (player != null) player.SetScriptedView(null, 0f, false);
            arms.Dispose();
        }
    }
}
