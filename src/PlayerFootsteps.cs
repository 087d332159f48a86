/*
 * Plays one footstep sound per call: PlayStep checks that the CharacterController is enabled and
 * grounded, finds the capsule's bottom point and a volume multiplier, and hands them to a private
 * overload that the public PlayStepAt also uses. That overload casts a ray down from just above
 * the feet and keeps the nearest upward-facing hit that is not part of the player. ResolveProfile
 * turns that hit into a FootstepProfile, which supplies a clip, a pitch range and a volume. Sound
 * plays on a child AudioSource created in Awake. previousClip carries over between steps so the
 * profile can avoid a repeat.
 */
using UnityEngine;

/// <summary>
/// The first-person player's capsule feet emit exactly one configured
/// surface event per logical walking step.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CharacterController))]
public sealed class PlayerFootsteps : MonoBehaviour
{
    [SerializeField, Range(0f, 1f)] float volume = 1f;
    [SerializeField, Range(0f, 1f)] float crouchVolumeMultiplier = 0.4f;
    [SerializeField, Range(0f, 2f)] float sprintVolumeMultiplier = 1.15f;

    [Tooltip("Used on colliders without a FootstepSurface. Leave empty for silence.")]
    [SerializeField] FootstepProfile defaultProfile;

    [Tooltip("Include walkable environment layers. Trigger colliders are always ignored.")]
    [SerializeField] LayerMask groundMask = ~0;
    [SerializeField, Min(0.01f)] float groundProbeDistance = 0.35f;

    /// <summary>
    /// Reused buffer for RaycastNonAlloc, so a step allocates no hit array; hits beyond 32 are
    /// dropped.
    /// </summary>
    readonly RaycastHit[] groundHits = new RaycastHit[32];

    CharacterController controller;
    AudioSource source;
    /// <summary>
    /// Last clip played, passed to ChooseClip so it can avoid repeats; cleared in OnDisable.
    /// </summary>
    AudioClip previousClip;

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        // The audio lives on its own child object, which OnDestroy removes along with this
        // component.
        var go = new GameObject("Footstep audio");
        go.transform.SetParent(transform, false);
        source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f; // First-person movement is intentionally head-locked.
    }

    /// <summary>
    /// Nearest complete profile on the colliding object or one of its parents
    /// wins; otherwise the player-wide fallback is used.
    /// </summary>
    public FootstepProfile ResolveProfile(Collider ground)
    {
        // Walks from the collider up through each parent, so a surface on an ancestor can still
        // match; a null collider skips the loop and gets the fallback. A surface that is disabled
        // or has no profile is passed over.
        for (var t = ground == null ? null : ground.transform; t; t = t.parent)
        {
            var surface = t.GetComponent<FootstepSurface>();
            if (surface && surface.isActiveAndEnabled && surface.profile)
            {
                return surface.profile;
            }
        }
        return defaultProfile;
    }

    public void PlayStep(bool crouching, bool sprinting)
    {
        // Do not probe a missing, disabled or airborne controller.
        if (!isActiveAndEnabled || controller == null || !controller.enabled ||
            !controller.isGrounded)
        {
            return;
        }

        // Bottom of the capsule in world space; e.g. local center (0,1,0) and height 2 give local
        // (0,0,0).
        Vector3 feet = transform.TransformPoint(controller.center -
            Vector3.up * controller.height * 0.5f);
        // Crouching wins when both flags are set; plain walking uses 1.
        float volumeMultiplier = crouching
            ? crouchVolumeMultiplier
            : sprinting ? sprintVolumeMultiplier : 1f;
        // Ray start height above the feet, at least 0.15; e.g. skin width 0.08 at scale 2 gives
        // 0.21.
        float margin = Mathf.Max(0.15f, controller.skinWidth *
            Mathf.Abs(transform.lossyScale.y) + 0.05f);
        PlayStepAt(feet, volumeMultiplier, margin);
    }

    public void PlayStepAt(Vector3 feet, float volumeMultiplier)
    {
        // Public entry without the grounded checks, using a fixed lift of 0.2.
        PlayStepAt(feet, volumeMultiplier, 0.2f);
    }

    void PlayStepAt(Vector3 feet, float volumeMultiplier, float lift)
    {
        if (!isActiveAndEnabled || source == null)
        {
            return;
        }

        // The ray starts lift above the feet and runs lift plus the probe distance, so it reaches
        // groundProbeDistance below them.
        int hitCount = Physics.RaycastNonAlloc(feet + Vector3.up * lift, Vector3.down,
            groundHits, lift + groundProbeDistance, groundMask,
            QueryTriggerInteraction.Ignore);
        Collider ground = null;
        float nearest = float.PositiveInfinity;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = groundHits[i];
            // Skips the player's own colliders, downward-facing or near-vertical faces, and any
            // hit no closer than the best so far, picking the nearest itself.
            if (hit.collider.transform.IsChildOf(transform) || hit.normal.y < 0.1f ||
                hit.distance >= nearest)
            {
                continue;
            }
            nearest = hit.distance;
            ground = hit.collider;
        }
        if (ground == null)
        {
            return;
        }

        FootstepProfile profile = ResolveProfile(ground);
        if (!profile)
        {
            return;
        }
        // previousClip changes only once a clip is actually found.
        AudioClip clip = profile.ChooseClip(previousClip);
        if (!clip)
        {
            return;
        }

        previousClip = clip;
        // Both bounds are clamped to 0.1–3 and the maximum is kept at or above the minimum; e.g.
        // min 1.2 and max 0.9 give a fixed pitch of 1.2.
        source.pitch = Random.Range(
            Mathf.Clamp(profile.minimumPitch, 0.1f, 3f),
            Mathf.Clamp(profile.maximumPitch,
                Mathf.Clamp(profile.minimumPitch, 0.1f, 3f), 3f));
        // Profile, component and movement volumes multiply, then clamp to 0–1; e.g. 0.8 × 1 × 1.15
        // = 0.92.
        source.PlayOneShot(clip, Mathf.Clamp01(
            profile.volume * volume * volumeMultiplier));
    }

    void OnDisable()
    {
        // Cuts off any playing step and resets the repeat memory for the next enable.
        if (source != null) source.Stop();
        previousClip = null;
    }

    void OnDestroy()
    {
        if (source != null) Destroy(source.gameObject);
    }
}
