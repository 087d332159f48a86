/*
 * Moves a kinematic part between its closed local position and closed + openOffset, with progress
 * 0 meaning closed and 1 meaning open. Open, Close, Toggle and dragging only change target.
 * FixedUpdate eases progress toward target, and before each step it tests the hit box at the new
 * position against the scene, stopping where it stands if it would push into something. While the
 * part moves it can play drawer sounds based on direction and distance.
 */
using System;
using UnityEngine;

[AddComponentMenu("Interaction/Sliding Part")]
[DisallowMultipleComponent]
[RequireComponent(typeof(BoxCollider), typeof(Rigidbody))]
public sealed class InteractionSlide : DragInteractionTarget
{
    [SerializeField] private bool playDrawerSounds;

    [SerializeField] private Vector3 openOffset = new Vector3(0f, 0f, .35f);
    [SerializeField, Min(.01f)] private float smoothTime = .09f;
    [SerializeField, Min(.0001f)] private float metresPerMousePixel = .004f;
    [SerializeField] private Collider[] ignoredColliders = Array.Empty<Collider>();

    private readonly Collider[] overlaps = new Collider[32];
    private Rigidbody body;
    private BoxCollider hitbox;
    private Vector3 closedPosition;
    private float progress;
    private float target;
    private float velocity;
    private bool grabbed;
    private bool soundClosed = true;
    private int soundDirection;
    private float strokeStart, lastMotionTime;
    private bool strokeSoundPlayed;

    public override Collider InteractionCollider =>
        hitbox != null ? hitbox : GetComponent<BoxCollider>();

    public bool IsOpen => progress > .67f;

    public void Configure(Vector3 travel, Collider[] ignore)
    {
        openOffset = travel;
        ignoredColliders = ignore ?? Array.Empty<Collider>();
    }

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        hitbox = GetComponent<BoxCollider>();
        body.isKinematic = true;
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        // The pose at Awake is taken as closed, so the part must start closed in the scene.
        closedPosition = transform.localPosition;
    }

    public void Open() => target = 1f;
    public void Close() => target = 0f;
    /// <summary>
    /// Any target above 0.05 counts as opening, so a toggle mid-way closes the part.
    /// </summary>
    public void Toggle() => target = target > .05f ? 0f : 1f;

    public override bool BeginGrab(Vector3 point)
    {
        // A zero-length openOffset cannot be dragged, and it would also make the axis projection
        // in Drag meaningless.
        if (!CanInteract || grabbed || openOffset.sqrMagnitude < .000001f)
            return false;
        grabbed = true;
        // Starting from the current progress keeps the grab from jumping toward an earlier Open or
        // Close target.
        target = progress;
        velocity = 0f;
        return true;
    }

    public override void Drag(Vector2 delta, Vector3 cameraForward, Vector3 cameraRight)
    {
        if (!grabbed)
            return;
        Vector3 worldAxis = transform.parent != null
            ? transform.parent.TransformVector(openOffset) : openOffset;
        // Mouse movement becomes a world displacement along the camera's forward and right
        // directions, at metresPerMousePixel per pixel.
        Vector3 world = (cameraForward * delta.y + cameraRight * delta.x) * metresPerMousePixel;
        // Projecting onto the travel axis and dividing by its squared length gives a fraction of
        // full travel. With a 0.35 m axis, 50 pixels straight along it is 0.2 m, and 0.2 × 0.35 /
        // 0.1225 ≈ 0.57 of the way.
        float requested = target + Vector3.Dot(world, worldAxis) /
            Mathf.Max(.0001f, worldAxis.sqrMagnitude);
        target = Mathf.Clamp01(requested);
    }

    public override void EndGrab()
    {
        if (!grabbed)
            return;
        grabbed = false;
        // On release the part settles where it is instead of finishing a drag that was still
        // catching up.
        target = progress;
        velocity = 0f;
    }

    private void FixedUpdate()
    {
        if (Mathf.Abs(progress - target) < .0001f)
            return;
        // Progress moves at most 12 units per second, which crosses the full travel in under a
        // tenth of a second.
        float next = Mathf.SmoothDamp(progress, target, ref velocity, smoothTime, 12f, Time.fixedDeltaTime);
        Vector3 local = closedPosition + openOffset * next;
        Vector3 world = transform.parent != null ? transform.parent.TransformPoint(local) : local;

        Transform boxTransform = hitbox.transform;
        // The box's current world center is moved by the same distance the transform is about to
        // move, giving the box at the new position.
        Vector3 center = boxTransform.TransformPoint(hitbox.center) + world - boxTransform.position;
        Vector3 scale = boxTransform.lossyScale;
        Vector3 half = Vector3.Scale(hitbox.size * .5f,
            new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        int count = Physics.OverlapBoxNonAlloc(center, half, overlaps, transform.rotation,
            ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider other = overlaps[i];
            // The part's own children, the listed colliders and contacts 4 mm deep or less do not
            // block it.
            if (other.transform.IsChildOf(transform) || Array.IndexOf(ignoredColliders, other) >= 0 ||
                !Physics.ComputePenetration(hitbox, world, transform.rotation,
                    other, other.transform.position, other.transform.rotation,
                    out _, out float depth) || depth <= .004f)
                continue;
            StopAtCurrentPosition();
            return;
        }

        // A full buffer may have left colliders unchecked, so the move counts as blocked.
        if (count == overlaps.Length)
        {
            StopAtCurrentPosition();
            return;
        }

        float previous = progress;
        progress = next;
        body.MovePosition(world);
        if (playDrawerSounds)
            UpdateMovementAudio(previous);
    }

    private void UpdateMovementAudio(float previous)
    {
        // The two thresholds add hysteresis: the part must pass 0.055 before reaching 0.02 again
        // plays the close sound.
        if (progress >= .055f)
            soundClosed = false;
        else if (!soundClosed && progress <= .02f)
        {
            soundClosed = true;
            PlayMovementSound(MovementSound.DrawerClose);
        }

        if (Mathf.Abs(progress - previous) < .0001f)
            return;
        int direction = progress > previous ? 1 : -1;
        float now = Time.fixedTime;
        // A new stroke starts when the direction flips or after a pause longer than 0.18 s.
        if (soundDirection != direction || now - lastMotionTime > .18f)
        {
            soundDirection = direction;
            strokeStart = previous;
            strokeSoundPlayed = false;
        }
        lastMotionTime = now;
        // Each stroke plays one pull or push sound once it has covered 0.025 of travel. A part
        // already back at the closed mark plays no push sound.
        if (strokeSoundPlayed || Mathf.Abs(progress - strokeStart) < .025f ||
            direction < 0 && soundClosed)
            return;
        strokeSoundPlayed = true;
        PlayMovementSound(direction > 0 ? MovementSound.DrawerPull : MovementSound.DrawerPush);
    }

    private void StopAtCurrentPosition()
    {
        target = progress;
        velocity = 0f;
    }

    /// <summary>
    /// Releases any grab so the part is not left marked as held.
    /// </summary>
    private void OnDisable() => EndGrab();
}
