using UnityEngine;

/// <summary>
/// Hinged leaf such as a door. It turns about the hinge's up axis between its closed pose and
/// openAngle, driven by a target angle. A disabled door is locked.
/// </summary>
[AddComponentMenu("Interaction/Hinged Door")]
[DisallowMultipleComponent]
public sealed class DragDoor : DragInteractionTarget
{
    [Tooltip("The transform that turns. Defaults to this one.")]
    [SerializeField] private Transform hinge;
    [Tooltip("Signed opening in degrees. The sign picks the way the door swings.")]
    [SerializeField, Range(-180f, 180f)] private float openAngle = 100f;
    [SerializeField, Min(.01f)] private float smoothTime = .12f;
    [SerializeField, Min(.0001f)] private float metresPerMousePixel = .004f;

    private Collider hitbox;
    private Quaternion closedRotation;
    private Vector3 grabPoint;
    private float angle;
    private float target;
    private float velocity;
    private bool grabbed;

    /// <summary>
    /// The collider is cached on first use, since this can be read before Awake. It may sit on
    /// the leaf below the hinge.
    /// </summary>
    public override Collider InteractionCollider =>
        hitbox != null ? hitbox : hitbox = GetComponentInChildren<Collider>();

    /// <summary>
    /// Current signed opening in degrees from the closed pose.
    /// </summary>
    public float Angle => angle;

    private void Awake()
    {
        if (hinge == null)
            hinge = transform;
        // The closed pose is the rotation the hinge has at Awake.
        closedRotation = hinge.localRotation;
    }

    public void Open() => target = openAngle;
    public void Toggle() => target = Mathf.Abs(target) > 5f ? 0f : openAngle;

    public override bool BeginGrab(Vector3 point)
    {
        if (!CanInteract || grabbed)
            return false;
        grabbed = true;
        // The grabbed point is kept in the hinge's space so it turns with the leaf.
        grabPoint = hinge.InverseTransformPoint(point);
        // A swing that is already under way stops where it is.
        target = angle;
        velocity = 0f;
        return true;
    }

    public override void Drag(Vector2 delta, Vector3 cameraForward, Vector3 cameraRight)
    {
        if (!grabbed)
            return;
        Vector3 world = (cameraForward * delta.y + cameraRight * delta.x) * metresPerMousePixel;
        // The grabbed point moves along the tangent of its circle round the hinge axis. Projecting
        // the mouse motion onto it and dividing by the squared radius gives radians: 0.1 m along
        // the tangent 1 m from the hinge turns the door by about 5.7 degrees.
        Vector3 tangent = Vector3.Cross(hinge.up, hinge.TransformPoint(grabPoint) - hinge.position);
        float turn = Vector3.Dot(world, tangent) / Mathf.Max(.0001f, tangent.sqrMagnitude) * Mathf.Rad2Deg;
        target = Mathf.Clamp(target + turn, Mathf.Min(0f, openAngle), Mathf.Max(0f, openAngle));
    }

    public override void EndGrab()
    {
        if (!grabbed)
            return;
        grabbed = false;
        target = angle;
        velocity = 0f;
    }

    private void Update()
    {
        if (Mathf.Abs(angle - target) < .01f)
            return;
        // Smoothed swing with a maximum speed of 360 degrees per second.
        angle = Mathf.SmoothDamp(angle, target, ref velocity, smoothTime, 360f, Time.deltaTime);
        hinge.localRotation = closedRotation * Quaternion.AngleAxis(angle, Vector3.up);
    }

    /// <summary>
    /// Releases any grab so a locked door does not keep following the mouse.
    /// </summary>
    private void OnDisable() => EndGrab();
}
