/*
 * Drives a first-person player on a CharacterController. Each Update reads the keyboard and mouse
 * through the Input System, or a directed motion while input is blocked, then turns the body,
 * handles crouch, moves with gravity, coyote time and a jump buffer, and feeds the animator's
 * Speed parameter. LateUpdate places the child camera from that frame's results, adding landing
 * dip, footstep-driven bob and roll, scripted shake and a sprint field of view, unless a scripted
 * pose overrides it. The skinned body is turned and set back so the torso and a collar stay out of
 * view, and a limb rig is told about each armature shift. Public setters let other scripts block
 * movement, look or cursor capture, teleport the player, face a direction or take over the camera.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

[DisallowMultipleComponent]
[RequireComponent(typeof(CharacterController))]
[RequireComponent(typeof(PlayerFootsteps))]
public class PlayerController : MonoBehaviour
{
    [Header("Camera (direct child of the player)")]
    [SerializeField] private Camera playerCamera;

    [Header("Daniel animations")]
    [SerializeField] private Animator playerAnimator;
    /// <summary>
    /// Armature under the animator; each frame its rest local pose is restored and then offset by
    /// the body turn and clearance code.
    /// </summary>
    private Transform bodyArmature;
    /// <summary>
    /// Optional rig on the animator's object. Its prepareBodyBeforeAnimation flag moves body turn
    /// and clearance from LateUpdate into Update, and it receives each armature change through
    /// ApplyBodyCorrection.
    /// </summary>
    private DanielIKRig limbRig;
    /// <summary>
    /// Hips, spine and neck bones; the forward-most of them decides how far the armature is pushed
    /// behind the camera.
    /// </summary>
    private Transform[] torsoBones;
    private Vector3 bodyArmatureRestPosition;
    private Quaternion bodyArmatureRestRotation;
    /// <summary>
    /// Smoothed yaw in degrees added to the armature's rest rotation; bodyTurnVelocity is its
    /// SmoothDamp state.
    /// </summary>
    private float bodyTurnAngle;
    private float bodyTurnVelocity;
    private SkinnedMeshRenderer bodySkin;
    /// <summary>
    /// One entry per distinct vertex of the mesh's last submesh, in bind pose, skinned on the CPU
    /// for the collar check.
    /// </summary>
    private Vector3[] collarVertices;
    private BoneWeight[] collarWeights;
    /// <summary>
    /// Bone transforms and bind poses of the body mesh; skinMatrices holds their products and is
    /// rebuilt before each collar check.
    /// </summary>
    private Transform[] skinBones;
    private Matrix4x4[] skinBindposes;
    private Matrix4x4[] skinMatrices;
    /// <summary>
    /// Result buffer for the standing check; a query that fills all 32 slots counts as blocked.
    /// </summary>
    private readonly Collider[] standingObstructions = new Collider[32];

    [Header("Movement")]
    [SerializeField, Min(0f)] private float walkSpeed = 2.2f;
    [SerializeField, Min(0f)] private float sprintSpeed = 5.2f;
    [SerializeField, Min(0f)] private float crouchSpeed = 1.15f;
    /// <summary>
    /// Response times are SmoothDamp smooth times in seconds, so smaller values reach the target
    /// speed sooner.
    /// </summary>
    [SerializeField, Min(0.001f)] private float accelerationTime = 0.12f;
    [Tooltip("Speed transitions while moving. Releasing movement keys stops immediately on the ground.")]
    [SerializeField, Min(0.001f)] private float brakingTime = 0.09f;
    [SerializeField, Min(0.001f)] private float airControlTime = 0.3f;
    /// <summary>
    /// Scales only backward input; with 0.7, holding S at walk speed 2.2 gives 1.54 m/s.
    /// </summary>
    [SerializeField, Range(0.1f, 1f)] private float backwardSpeedMultiplier = 0.7f;
    [SerializeField, Range(0.1f, 1f)] private float strafeSpeedMultiplier = 0.85f;

    [Header("Jump")]
    [SerializeField, Min(0.01f)] private float jumpHeight = 1.2f;
    /// <summary>
    /// Gravity in m/s²; with the defaults the take-off speed is sqrt(2 × 22 × 1.2) ≈ 7.27 m/s.
    /// </summary>
    [SerializeField, Min(0.01f)] private float gravity = 22f;
    [Tooltip("How long jumping is allowed after leaving a ledge.")]
    [SerializeField, Min(0f)] private float coyoteTime = 0.12f;
    [Tooltip("Remembers a jump pressed shortly before landing.")]
    [SerializeField, Min(0f)] private float jumpBufferTime = 0.12f;
    [SerializeField, Min(0.1f)] private float terminalFallSpeed = 50f;

    [Header("Crouch (hold Ctrl or C)")]
    [SerializeField, Min(0.1f)] private float standingHeight = 2f;
    [SerializeField, Min(0.1f)] private float crouchingHeight = 1.15f;
    [SerializeField, Min(0.001f)] private float crouchSmoothTime = 0.14f;
    [Tooltip("Include all solid environment layers to prevent standing through ceilings.")]
    [SerializeField] private LayerMask standingObstructionMask = ~0;

    /// <summary>
    /// Degrees of turn per unit of mouse delta, before the settings percentage is applied.
    /// </summary>
    [SerializeField, Min(0f)] private float mouseSensitivity = 0.1f;
    [SerializeField, Min(0.001f)] private float lookSmoothTime = 0.045f;
    [SerializeField, Range(1f, 89f)] private float pitchLimit = 85f;

    [Header("Camera effects")]
    [SerializeField, Min(0f)] private float sprintFovBoost = 4f;
    [SerializeField, Min(0.001f)] private float cameraSmoothTime = 0.1f;
    /// <summary>
    /// Camera drop in metres for a hard landing; the applied dip grows with fall speed up to 10
    /// m/s.
    /// </summary>
    [SerializeField, Range(0f, 0.15f)] private float landingDip = 0.045f;

    [Header("Walking rhythm")]
    [SerializeField] private bool enableHeadBob = true;
    [Tooltip("Distance between consecutive footsteps, in metres.")]
    [SerializeField, Min(0.1f)] private float walkStepLength = 0.95f;
    [SerializeField, Min(0.1f)] private float sprintStepLength = 1.65f;
    [SerializeField, Min(0.1f)] private float crouchStepLength = 0.65f;
    [SerializeField, Range(0f, 0.06f)] private float verticalBobAmount = 0.025f;
    [SerializeField, Range(0f, 0.04f)] private float horizontalBobAmount = 0.014f;
    [SerializeField, Range(0f, 2f)] private float stepRollAngle = 0.45f;
    [SerializeField, Range(0f, 2f)] private float stepPitchAngle = 0.2f;
    [SerializeField, Range(0f, 3f)] private float strafeLeanAngle = 0.8f;
    [SerializeField, Range(0f, 2f)] private float sprintBobMultiplier = 1.4f;
    [SerializeField, Range(0f, 1f)] private float crouchBobMultiplier = 0.45f;
    [SerializeField, Min(0.001f)] private float stepSmoothTime = 0.09f;
    [SerializeField, Min(0f)] private float animationSmoothTime = 0.1f;
    [Header("Body turn when strafing (A / D)")]
    [SerializeField, Range(0f, 25f)] private float strafeBodyTurnAngle = 12f;
    [SerializeField, Min(0.001f)] private float bodyTurnSmoothTime = 0.14f;
    [Header("First-person body clearance")]
    [SerializeField, Min(0f)] private float eyeForwardOffset = 0.1f;
    /// <summary>
    /// Smallest backward offset of the armature, used when the torso already sits behind the
    /// camera.
    /// </summary>
    [SerializeField, Min(0f)] private float minimumBodySetback = 0.12f;
    [Tooltip("Keeps the animated chest surface behind the camera, including when running or crouching.")]
    [SerializeField, Min(0f)] private float bodyFrontClearance = 0.18f;
    private static readonly int AnimationSpeed = Animator.StringToHash("Speed");

    private CharacterController controller;
    private PlayerFootsteps footsteps;
    /// <summary>
    /// Controller center at full height; crouch offsets are measured from it so the capsule's
    /// bottom stays put.
    /// </summary>
    private Vector3 standingCenter;
    /// <summary>
    /// Camera local position at standing height after Awake's forward clamp; each LateUpdate starts
    /// from it.
    /// </summary>
    private Vector3 standingCameraPosition;
    /// <summary>
    /// When set, LateUpdate pins the camera to this pose and skips all gameplay camera work.
    /// </summary>
    private Pose? scriptedView;
    private float scriptedFov;
    /// <summary>
    /// Camera local rotation from Awake; pitch, step angles and shake are multiplied after it.
    /// </summary>
    private Quaternion cameraBaseRotation;
    private Vector3 horizontalVelocity;
    private Vector3 movementSmoothVelocity;
    private Vector3 headBobOffset;
    private Vector3 headBobSmoothVelocity;
    private Vector3 stepAngles;
    private Vector3 stepAngleSmoothVelocity;
    private Vector2 movementInput;
    private float speedSmoothVelocity;
    /// <summary>
    /// Phase in radians within [0, 2π); each multiple of π crossed is a footfall.
    /// </summary>
    private float stepPhase;
    /// <summary>
    /// Ground distance moved this frame, written in Update and consumed and cleared in LateUpdate.
    /// </summary>
    private float groundTravelDistance;
    /// <summary>
    /// Horizontal speed measured from the actual displacement of the last Move, not from the
    /// requested velocity.
    /// </summary>
    private float actualPlanarSpeed;
    private float actualStrafeSpeed;
    private float initialFov;
    private float initialStepOffset;
    /// <summary>
    /// Vertical speed in m/s; held at -2 while grounded so the controller stays pressed onto the
    /// ground.
    /// </summary>
    private float verticalVelocity;
    /// <summary>
    /// Look targets from mouse input; the body yaw and currentPitch chase them by SmoothDamp.
    /// </summary>
    private float targetYaw;
    private float targetPitch;
    private float currentPitch;
    private float yawSmoothVelocity;
    private float pitchSmoothVelocity;
    private float heightSmoothVelocity;
    private float fovSmoothVelocity;
    private float cameraDip;
    private float cameraDipVelocity;
    /// <summary>
    /// Set by a jump and cleared on landing, so the coyote window cannot grant a second jump.
    /// </summary>
    private bool jumpConsumed;
    private bool isCrouching;
    private bool isSprinting;
    private bool lookInputBlocked;
    private bool movementInputBlocked;
    private bool cursorCaptureBlocked;
    private Vector3 directedMotion;
    private DanielFirstPersonVisuals cinematicVisuals;
    private bool restoreLockedCursorOnFocus;
    /// <summary>
    /// Negative infinity makes the coyote and buffer checks fail until a real landing or press is
    /// recorded.
    /// </summary>
    private float lastGroundedTime = float.NegativeInfinity;
    private float lastJumpPressedTime = float.NegativeInfinity;
    /// <summary>
    /// Frame in which cursor capture was unblocked; Escape and click capture are ignored in that
    /// frame.
    /// </summary>
    private int captureRestoredFrame = -1;
    private float surfaceSpeedMultiplier = 1f;

    /// <summary>
    /// Uses the controller's grounded flag from its last Move, and false before the controller is
    /// cached.
    /// </summary>
    public bool IsGrounded => controller != null && controller.isGrounded;
    public bool IsCrouching => isCrouching;
    public Vector3 Velocity => controller != null ? controller.velocity : Vector3.zero;
    public bool IsMovementInputBlocked => movementInputBlocked;
    public bool IsLookInputBlocked => lookInputBlocked;
    public bool IsCursorCaptureBlocked => cursorCaptureBlocked;
    /// <summary>
    /// World pose of the camera at standing height with no pitch, bob or dip, based on the current
    /// player transform.
    /// </summary>
    public Pose StandingView => new Pose(
        transform.TransformPoint(standingCameraPosition),
        transform.rotation * cameraBaseRotation);
    public float StandingFov => initialFov;
    public Camera GameplayCamera => playerCamera;
    /// <summary>
    /// Shake amount read by LateUpdate; zero adds nothing to the camera position or angles.
    /// </summary>
    public float CinematicVibration { get; set; }

    /// <summary>
    /// A pose pins the camera to it now and every LateUpdate; null hands the camera back to
    /// gameplay. A non-positive field of view means the starting one. The body visuals component is
    /// looked up only when an avatar is requested and none is cached, and it is revealed only while
    /// a pose is set and showAvatar is true.
    /// </summary>
    public void SetScriptedView(Pose? pose, float fieldOfView = 0f, bool showAvatar = false)
    {
        scriptedView = pose;
        scriptedFov = fieldOfView > 0f ? fieldOfView : initialFov;
        if (showAvatar && cinematicVisuals == null) cinematicVisuals = GetComponentInChildren<DanielFirstPersonVisuals>(true);
        if (cinematicVisuals != null) cinematicVisuals.RevealToOwner = pose.HasValue && showAvatar;
        ApplyScriptedView();
    }

    public void SetSurfaceSpeedMultiplier(float multiplier)
    {
        // Example: 0.5 halves every move speed; values outside 0.1 to 1 are clamped.
        surfaceSpeedMultiplier = Mathf.Clamp(multiplier, 0.1f, 1f);
    }

    public void SetDirectedMotion(Vector3 direction)
    {
        // Longer vectors are cut to length 1; Update uses this only while movement is blocked and
        // its length is above 0.01.
        directedMotion = Vector3.ClampMagnitude(direction, 1f);
    }

    /// <summary>
    /// Example: direction (0, 1, 1) gives yaw 0 and pitch -45°, looking up, since positive X
    /// rotation tilts the camera down. Smoothing velocities are cleared and the body yaw is set at
    /// once, so there is no turn-in.
    /// </summary>
    public void FaceDirection(Vector3 direction)
    {
        targetYaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        targetPitch = currentPitch = -Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        yawSmoothVelocity = pitchSmoothVelocity = 0f;
        transform.rotation = Quaternion.Euler(0f, targetYaw, 0f);
    }

    private void ApplyScriptedView()
    {
        if (playerCamera == null || !scriptedView.HasValue) return;
        Pose target = scriptedView.Value;
        playerCamera.transform.SetPositionAndRotation(target.position, target.rotation);
        playerCamera.fieldOfView = scriptedFov;
    }

    public void SetMovementInputBlocked(bool blocked)
    {
        // Unblocking only clears the flag; blocking also drops held input, horizontal speed and
        // any buffered jump, so the player stops at once while gravity still applies.
        movementInputBlocked = blocked;
        if (!blocked) return;
        movementInput = Vector2.zero;
        horizontalVelocity = movementSmoothVelocity = Vector3.zero;
        lastJumpPressedTime = float.NegativeInfinity;
    }

    public void SetCursorCaptureBlocked(bool blocked)
    {
        if (cursorCaptureBlocked && !blocked) captureRestoredFrame = Time.frameCount;
        cursorCaptureBlocked = blocked;
    }

    public void SetLookInputBlocked(bool blocked)
    {
        // Repeated calls with the same value return here so look smoothing is not reset.
        if (lookInputBlocked == blocked) return;
        lookInputBlocked = blocked;
        // Keep the camera where it is when the shared look state is claimed or returned.
        targetYaw = transform.eulerAngles.y;
        targetPitch = currentPitch;
        yawSmoothVelocity = pitchSmoothVelocity = 0f;
    }

    /// <summary>
    /// Teleports and clears all motion, look smoothing and step state; pitch is levelled.
    /// </summary>
    public void WarpTo(Vector3 position, float yaw)
    {
        bool controllerWasEnabled = controller.enabled;
        // The controller is switched off around the transform write so the new position stands,
        // then its earlier enabled state is restored.
        controller.enabled = false;
        transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
        controller.enabled = controllerWasEnabled;
        targetYaw = yaw; targetPitch = currentPitch = 0f;
        yawSmoothVelocity = pitchSmoothVelocity = 0f;
        horizontalVelocity = movementSmoothVelocity = Vector3.zero;
        verticalVelocity = groundTravelDistance = actualPlanarSpeed = actualStrafeSpeed = 0f;
        headBobOffset = stepAngles = Vector3.zero;
        if (playerCamera != null) playerCamera.transform.localRotation = cameraBaseRotation;
    }

    /// <summary>
    /// Editor reset: sizes the capsule to standing height with its bottom at the pivot and picks
    /// the first child camera and animator.
    /// </summary>
    private void Reset()
    {
        CharacterController characterController = GetComponent<CharacterController>();
        characterController.height = standingHeight;
        characterController.radius = 0.3f;
        characterController.center = Vector3.up * (standingHeight * 0.5f);
        characterController.stepOffset = 0.3f;
        characterController.skinWidth = 0.03f;
        playerCamera = GetComponentInChildren<Camera>();
        playerAnimator = GetComponentInChildren<Animator>();
    }

    private void OnValidate()
    {
        CharacterController characterController = GetComponent<CharacterController>();
        // Minimum height is the capsule diameter plus 0.02; with radius 0.3 that is 0.62. Awake
        // calls this too, so runtime values keep the same limits.
        float minimumHeight = characterController != null
            ? characterController.radius * 2f + 0.02f
            : 0.1f;
        standingHeight = Mathf.Max(standingHeight, minimumHeight);
        crouchingHeight = Mathf.Clamp(crouchingHeight, minimumHeight, standingHeight);
        gravity = Mathf.Max(0.01f, gravity);
    }

    private void Awake()
    {
        controller = GetComponent<CharacterController>();
        footsteps = GetComponent<PlayerFootsteps>();
        if (playerAnimator == null) playerAnimator = GetComponentInChildren<Animator>();
        if (playerAnimator != null) playerAnimator.applyRootMotion = false;
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>();

        // Camera placement works in the player's local space, so any other parent disables the
        // component.
        if (playerCamera == null || playerCamera.transform.parent != transform)
        {
            Debug.LogError("PlayerController: add a Camera as a direct child of the player and assign it in the Inspector.", this);
            enabled = false;
            return;
        }

        OnValidate();
        standingCenter = controller.center;
        // Raises the center by half the height change so the capsule's bottom stays put; center y
        // 1 at height 1.8 becomes 1.1 at height 2, bottom still at 0.1.
        standingCenter.y += (standingHeight - controller.height) * 0.5f;
        controller.height = standingHeight;
        controller.center = standingCenter;
        // Zero minimum move distance lets tiny per-frame moves, such as slow crouch walking, still
        // be applied.
        controller.minMoveDistance = 0f;
        initialStepOffset = controller.stepOffset;
        standingCameraPosition = playerCamera.transform.localPosition;
        // The camera sits at least eyeForwardOffset ahead of the pivot but stays inside the
        // capsule by twice the near clip distance; radius 0.3 and near clip 0.01 allow up to 0.28.
        float maximumForwardOffset = Mathf.Max(0f, controller.radius - playerCamera.nearClipPlane * 2f);
        standingCameraPosition.z = Mathf.Clamp(
            Mathf.Max(standingCameraPosition.z, eyeForwardOffset),
            0f,
            maximumForwardOffset);
        playerCamera.transform.localPosition = standingCameraPosition;
        cameraBaseRotation = playerCamera.transform.localRotation;
        initialFov = playerCamera.fieldOfView;
        targetYaw = transform.eulerAngles.y;
        InitializeDanielBody();
    }

    /// <summary>
    /// Swaps the body mesh for one with an extra collar submesh, caches the collar's skinning data
    /// and the torso bones, then applies clearance once. It returns early if the hips bone, the
    /// body renderer or either resource is absent. The bodySkin and bodyArmature checks keep later
    /// calls from OnEnable from rebuilding the caches.
    /// </summary>
    private void InitializeDanielBody()
    {
        if (playerAnimator == null || playerAnimator.transform.Find("Armature/mixamorig:Hips") == null) return;
        limbRig = playerAnimator.GetComponent<DanielIKRig>();
        SkinnedMeshRenderer skin = null;
        foreach (var renderer in playerAnimator.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (renderer.name == "Body") { skin = renderer; break; }

        Mesh mesh = Resources.Load<Mesh>("Daniel/BodyClosedNeck");
        Material collar = Resources.Load<Material>("Daniel/NeckInterior");
        if (skin == null || mesh == null || collar == null) return;

        Material[] materials = skin.sharedMaterials;
        if (materials.Length == 0) return;
        // Each submesh but the last reuses the renderer's material at that index, or its last
        // material when there are fewer; the last submesh gets the collar material.
        Material[] replacement = new Material[mesh.subMeshCount];
        for (int i = 0; i < replacement.Length - 1; i++)
            replacement[i] = materials[Mathf.Min(i, materials.Length - 1)];
        replacement[replacement.Length - 1] = collar;
        // Local bounds are carried across the mesh swap so culling keeps the previous bounds.
        Bounds localBounds = skin.localBounds;
        skin.sharedMesh = mesh;
        skin.sharedMaterials = replacement;
        skin.localBounds = localBounds;
        if (bodySkin != skin)
        {
            bodySkin = skin;
            // A set of the last submesh's indices yields each collar vertex once, even when
            // triangles share it.
            var triangles = new System.Collections.Generic.HashSet<int>(
                mesh.GetTriangles(mesh.subMeshCount - 1));
            Vector3[] vertices = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            var collarVertices = new System.Collections.Generic.List<Vector3>();
            var collarWeights = new System.Collections.Generic.List<BoneWeight>();
            foreach (int index in triangles)
            {
                collarVertices.Add(vertices[index]);
                collarWeights.Add(weights[index]);
            }
            this.collarVertices = collarVertices.ToArray();
            this.collarWeights = collarWeights.ToArray();
            skinBones = skin.bones; skinBindposes = mesh.bindposes;
            skinMatrices = new Matrix4x4[skinBones.Length];
        }

        if (bodyArmature == null)
        {
            bodyArmature = playerAnimator.transform.Find("Armature");
            bodyArmatureRestPosition = bodyArmature.localPosition;
            bodyArmatureRestRotation = bodyArmature.localRotation;
            torsoBones = Array.FindAll(
                bodyArmature.GetComponentsInChildren<Transform>(true),
                bone => bone.name == "mixamorig:Hips" ||
                    bone.name == "mixamorig:Spine" ||
                    bone.name == "mixamorig:Spine1" ||
                    bone.name == "mixamorig:Spine2" ||
                    bone.name == "mixamorig:Neck");
        }
        UpdateBodyClearance();
    }

    /// <summary>
    /// Eases the turn toward A/D input times strafeBodyTurnAngle; holding D alone aims for +12°
    /// with the default.
    /// </summary>
    private void UpdateBodyTurn(float deltaTime)
    {
        // Strafing left sends the body to the right; strafing right sends it to the left.
        float target = movementInput.x * strafeBodyTurnAngle;
        bodyTurnAngle = Mathf.SmoothDamp(
            bodyTurnAngle, target, ref bodyTurnVelocity, bodyTurnSmoothTime,
            Mathf.Infinity, deltaTime);
    }

    private void UpdateBodyClearance()
    {
        // After the body-turn corrections, keep the entire torso behind/below the
        // first-person camera.
        if (bodyArmature == null || torsoBones == null || torsoBones.Length == 0) return;

        // Records the armature's world basis before resetting it, so the limb rig can compensate
        // for the net change of this call.
        Matrix4x4 previousToLocal = bodyArmature.worldToLocalMatrix;
        Quaternion previousWorldRotation = bodyArmature.rotation;
        bodyArmature.localPosition = bodyArmatureRestPosition;
        // Rest pose plus the current turn; the setback is measured from this pose, so corrections
        // never pile up across frames.
        bodyArmature.localRotation = Quaternion.Euler(0f, bodyTurnAngle, 0f) * bodyArmatureRestRotation;

        float furthestForward = float.NegativeInfinity;
        foreach (Transform bone in torsoBones)
        {
            float localZ = transform.InverseTransformPoint(bone.position).z;
            furthestForward = Mathf.Max(furthestForward, localZ);
        }
        // Example: forward-most bone at 0.15, clearance 0.18 and camera z 0.1 give 0.23, which
        // beats the 0.12 minimum, so the armature moves 0.23 back.
        float setback = Mathf.Max(
            minimumBodySetback,
            furthestForward + bodyFrontClearance - playerCamera.transform.localPosition.z);
        bodyArmature.localPosition = bodyArmatureRestPosition - Vector3.forward * setback;
        KeepCollarBelowView();
        if (limbRig != null) limbRig.ApplyBodyCorrection(bodyArmature, previousToLocal, previousWorldRotation);
    }

    /// <summary>
    /// Pushes the armature back along the player's forward axis until no skinned collar vertex
    /// shows above the lower edge of the view. It acts only when the camera's forward has a dot
    /// above 0.1 with the player's down, about 5.7° below level.
    /// </summary>
    private void KeepCollarBelowView()
    {
        if (collarVertices == null || Vector3.Dot(playerCamera.transform.forward, -transform.up) < .1f)
            return;
        // Each matrix maps a bind-pose vertex to world space through its bone.
        for (int i = 0; i < skinBones.Length; i++)
            skinMatrices[i] = skinBones[i].localToWorldMatrix * skinBindposes[i];
        // Tangent of half the vertical field of view plus 1°; at 60° this is tan 31° ≈ 0.60.
        float halfHeight = Mathf.Tan((playerCamera.fieldOfView * .5f + 1f) * Mathf.Deg2Rad);
        // Normal of the plane through the camera along the lower view edge; a point with a
        // positive dot lies above that edge, inside the view.
        Vector3 viewNormal = playerCamera.transform.up + playerCamera.transform.forward * halfHeight;
        // How much one metre of player-forward shift changes that dot; near zero the needed shift
        // would be huge, so it stops.
        float verticalProjection = Vector3.Dot(transform.forward, viewNormal);
        if (verticalProjection < .05f) return;

        float requiredDrop = 0f;
        for (int i = 0; i < collarVertices.Length; i++)
        {
            BoneWeight weight = collarWeights[i];
            Vector3 point = collarVertices[i];
            // Blends the four bone transforms by their weights, the usual linear skinning.
            Vector3 world =
                skinMatrices[weight.boneIndex0].MultiplyPoint3x4(point) * weight.weight0 +
                skinMatrices[weight.boneIndex1].MultiplyPoint3x4(point) * weight.weight1 +
                skinMatrices[weight.boneIndex2].MultiplyPoint3x4(point) * weight.weight2 +
                skinMatrices[weight.boneIndex3].MultiplyPoint3x4(point) * weight.weight3;
            Vector3 fromCamera = world - playerCamera.transform.position;
            if (Vector3.Dot(fromCamera, playerCamera.transform.forward) <= playerCamera.nearClipPlane)
                continue;
            // Dividing by verticalProjection turns height above the edge into a backward shift,
            // plus a 0.015 margin; the largest over all points wins.
            requiredDrop = Mathf.Max(requiredDrop, Vector3.Dot(fromCamera, viewNormal) / verticalProjection + .015f);
        }
        if (requiredDrop > 0f)
            bodyArmature.localPosition -= bodyArmature.parent.InverseTransformVector(transform.forward * requiredDrop);
    }

    /// <summary>
    /// On re-enable, rebuilds body state if needed, aligns look targets with the current facing and
    /// captures the cursor.
    /// </summary>
    private void OnEnable()
    {
        if (controller != null && playerCamera != null)
        {
            InitializeDanielBody();
            targetYaw = transform.eulerAngles.y;
            targetPitch = currentPitch;
            SetCursorLocked(true);
        }
    }

    private void Update()
    {
        // Nothing runs while time is stopped, cursor toggles included.
        if (Time.timeScale <= 0f) return;
        Keyboard keyboard = Keyboard.current;
        Mouse mouse = Mouse.current;
        bool newlyCaptured = false;

        // Escape and click capture are ignored while capture is blocked and in the frame it was
        // unblocked, so the input that closed an overlay does not also toggle the cursor.
        bool captureMayChange = !cursorCaptureBlocked && captureRestoredFrame != Time.frameCount;
        if (captureMayChange && keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            SetCursorLocked(false);
        else if (captureMayChange && Application.isFocused && Cursor.lockState != CursorLockMode.Locked &&
            mouse != null && mouse.leftButton.wasPressedThisFrame)
        {
            SetCursorLocked(true);
            // The click that captured the cursor is not also applied as look movement.
            newlyCaptured = true;
        }

        float deltaTime = Time.deltaTime;
        // A zero time step would divide by zero in UpdateMovement's speed measurements.
        if (deltaTime <= 0f || !controller.enabled) return;

        if (Application.isFocused && Cursor.lockState == CursorLockMode.Locked && !newlyCaptured && !lookInputBlocked)
            UpdateLook(mouse, deltaTime);

        Vector2 input = Vector2.zero;
        bool crouchHeld = false;
        bool sprintHeld = false;
        // Keys count only while focused, not blocked, and with the cursor captured or capture
        // handed to another script; otherwise any buffered jump is dropped.
        if (Application.isFocused && !movementInputBlocked && (Cursor.lockState == CursorLockMode.Locked || cursorCaptureBlocked) && keyboard != null)
        {
            input.x = (keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f);
            input.y = (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f);
            input = Vector2.ClampMagnitude(input, 1f);
            crouchHeld = keyboard.leftCtrlKey.isPressed || keyboard.cKey.isPressed;
            sprintHeld = keyboard.leftShiftKey.isPressed;
            if (keyboard.spaceKey.wasPressedThisFrame)
                lastJumpPressedTime = Time.time;
        }
        else lastJumpPressedTime = float.NegativeInfinity;
        // Directed motion stands in for keys while movement is blocked, converted to the player's
        // local right and forward axes.
        if (movementInputBlocked && directedMotion.sqrMagnitude > .0001f)
        {
            Vector3 localDirection = transform.InverseTransformDirection(directedMotion);
            input = new Vector2(localDirection.x, localDirection.z);
        }
        // Upward velocity after a jump keeps grounded false on the next frame even if the
        // controller still reports contact.
        bool grounded = controller.isGrounded && verticalVelocity <= 0f;
        movementInput = input;
        UpdateCrouch(crouchHeld, deltaTime);
        UpdateMovement(input, sprintHeld, grounded, deltaTime);
        UpdateAnimation(deltaTime);
        // Runs body turn and clearance here, before the animator evaluates, only when the rig asks
        // for it; otherwise LateUpdate runs them after animation.
        if (limbRig != null && limbRig.prepareBodyBeforeAnimation)
        {
            UpdateBodyTurn(deltaTime);
            UpdateBodyClearance();
        }
    }

    private void UpdateAnimation(float deltaTime)
    {
        if (playerAnimator == null || !playerAnimator.isActiveAndEnabled || playerAnimator.runtimeAnimatorController == null) return;
        // Travel, not input magnitude, keeps the feet from sliding while easing on/off.
        float animationSpeed = controller.isGrounded && actualPlanarSpeed > .05f ? actualPlanarSpeed : 0f;
        // Below 0.05 m/s or in the air the target is 0, damped over animationSmoothTime.
        playerAnimator.SetFloat(AnimationSpeed, animationSpeed, animationSmoothTime, deltaTime);
    }

    private void UpdateLook(Mouse mouse, float deltaTime)
    {
        // GameSettings supplies a percentage; at 100 the base sensitivity applies unchanged.
        float effectiveSensitivity = mouseSensitivity * (GameSettings.MouseSensitivityPercent / 100f);
        Vector2 mouseDelta = mouse != null
            ? mouse.delta.ReadValue() * effectiveSensitivity
            : Vector2.zero;

        // Yaw wraps into [0, 360) and pitch is clamped; moving the mouse up lowers targetPitch,
        // tilting the camera up.
        targetYaw = Mathf.Repeat(targetYaw + mouseDelta.x, 360f);
        targetPitch = Mathf.Clamp(targetPitch - mouseDelta.y, -pitchLimit, pitchLimit);

        // SmoothDampAngle takes the short way across the wrap, so 359° to 1° turns 2°, not 358°.
        float yaw = Mathf.SmoothDampAngle(
            transform.eulerAngles.y, targetYaw, ref yawSmoothVelocity,
            lookSmoothTime, Mathf.Infinity, deltaTime);
        currentPitch = Mathf.SmoothDamp(
            currentPitch, targetPitch, ref pitchSmoothVelocity,
            lookSmoothTime, Mathf.Infinity, deltaTime);
        // Yaw turns the whole player; pitch is only stored and applied to the camera in
        // LateUpdate.
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }


    private void UpdateCrouch(bool crouchHeld, float deltaTime)
    {
        // Standing room is checked only below full height, so under a low ceiling the player stays
        // crouched after releasing the key.
        bool mustStayLow = controller.height < standingHeight - 0.001f && !CanStand();
        float desiredHeight = (crouchHeld || mustStayLow)
            ? crouchingHeight : standingHeight;
        // Still counts as crouching while rising, until within 0.02 of full height.
        isCrouching = crouchHeld || mustStayLow
            || controller.height < standingHeight - 0.02f;
        float height = Mathf.SmoothDamp(
            controller.height, desiredHeight, ref heightSmoothVelocity,
            crouchSmoothTime, Mathf.Infinity, deltaTime);
        // Snaps within 1 mm so SmoothDamp's tail does not keep resizing the capsule.
        if (Mathf.Abs(height - desiredHeight) < 0.001f)
        {
            height = desiredHeight;
            heightSmoothVelocity = 0f;
        }
        if (!Mathf.Approximately(controller.height, height))
        {
            controller.height = height;
            // Center drops by half the height loss; from 2 to 1.15 it moves down 0.425.
            controller.center = standingCenter - Vector3.up * ((standingHeight - height) * 0.5f);
            controller.stepOffset = Mathf.Min(initialStepOffset, height * 0.5f);
        }
    }

    /// <summary>
    /// Tests whether a standing-size capsule at the player's position overlaps anything other than
    /// this controller or the player's own child colliders.
    /// </summary>
    private bool CanStand()
    {
        // The player GameObject's own scale drives its CharacterController, so
        // use the same world size here.
        Vector3 scale = transform.lossyScale;
        // The larger horizontal scale sizes the radius, as it does for a scaled capsule.
        float horizontalScale = Mathf.Max(
            Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        float scaledRadius = controller.radius * horizontalScale;
        float worldHeight = Mathf.Max(
            standingHeight * Mathf.Abs(scale.y), scaledRadius * 2f);
        Vector3 center = transform.TransformPoint(standingCenter);
        // At scale 1, height 2 and radius 0.3 the segment ends sit 0.7 above and below center, and
        // the radius shrinks by min(0.03, 0.075) to 0.27 so resting contacts do not count.
        Vector3 halfSegment = transform.up * (worldHeight * 0.5f - scaledRadius);
        float inset = Mathf.Min(
            controller.skinWidth * horizontalScale, scaledRadius * 0.25f);
        int count = Physics.OverlapCapsuleNonAlloc(
            center - halfSegment, center + halfSegment,
            Mathf.Max(0.001f, scaledRadius - inset), standingObstructions,
            standingObstructionMask, QueryTriggerInteraction.Ignore);
        if (count == standingObstructions.Length) return false;
        for (int i = 0; i < count; i++)
        {
            Collider hit = standingObstructions[i];
            if (hit != controller && !hit.transform.IsChildOf(transform)) return false;
        }
        return true;
    }

    /// <summary>
    /// Sets horizontal velocity from input and state, applies jump and gravity, moves the
    /// controller, then derives measured speeds and ground travel from the real displacement.
    /// </summary>
    private void UpdateMovement(
        Vector2 input, bool sprintHeld, bool grounded, float deltaTime)
    {
        if (grounded)
        {
            // Grounded frames refresh the coyote timer and allow a new jump.
            lastGroundedTime = Time.time;
            jumpConsumed = false;
            verticalVelocity = -2f;
        }

        isSprinting = sprintHeld && !isCrouching && input.y > 0f;
        float speed = isCrouching
            ? crouchSpeed
            : isSprinting ? sprintSpeed : walkSpeed;
        speed *= surfaceSpeedMultiplier;

        // Example: W+D clamped to (0.707, 0.707) with strafe multiplier 0.85 gives (0.601, 0,
        // 0.707), length about 0.93, so walking moves at about 2.04 m/s.
        Vector3 directionalInput = new Vector3(
            input.x * strafeSpeedMultiplier,
            0f,
            input.y * (input.y < 0f ? backwardSpeedMultiplier : 1f));
        Vector3 targetHorizontalVelocity =
            transform.TransformDirection(directionalInput) * speed;

        if (grounded)
        {
            movementSmoothVelocity = Vector3.zero;
            // On the ground, releasing input stops at once; with input, speed eases toward the
            // target by acceleration or braking time while direction follows input instantly.
            if (input.sqrMagnitude < 0.001f)
            {
                horizontalVelocity = Vector3.zero;
                speedSmoothVelocity = 0f;
            }
            else
            {
                float targetSpeed = targetHorizontalVelocity.magnitude;
                float currentSpeed = horizontalVelocity.magnitude;
                float responseTime = targetSpeed > currentSpeed
                    ? accelerationTime
                    : brakingTime;
                float smoothedSpeed = Mathf.SmoothDamp(
                    currentSpeed, targetSpeed, ref speedSmoothVelocity,
                    responseTime, Mathf.Infinity, deltaTime);
                horizontalVelocity = targetHorizontalVelocity.normalized * smoothedSpeed;
            }
        }
        else
        {
            speedSmoothVelocity = 0f;
            // In the air, input steers over airControlTime; without input, horizontal momentum is
            // kept.
            if (input.sqrMagnitude > 0.001f)
            {
                horizontalVelocity = Vector3.SmoothDamp(
                    horizontalVelocity, targetHorizontalVelocity,
                    ref movementSmoothVelocity, airControlTime,
                    Mathf.Infinity, deltaTime);
            }
            else movementSmoothVelocity = Vector3.zero;
        }

        // A jump needs ground within coyoteTime, a press within jumpBufferTime, no jump since
        // grounding, and no crouch.
        if (!jumpConsumed && !isCrouching && Time.time - lastGroundedTime <= coyoteTime &&
            Time.time - lastJumpPressedTime <= jumpBufferTime)
        {
            verticalVelocity = Mathf.Sqrt(2f * gravity * jumpHeight);
            lastJumpPressedTime = float.NegativeInfinity;
            jumpConsumed = true;
            // Marks this frame airborne for the ground-travel and landing checks below.
            grounded = false;
        }

        // Use the average vertical velocity across this frame. A plain
        // `v += gravity * dt; Move(v * dt)` is not jump-height preserving.
        float velocityBeforeGravity = verticalVelocity;
        verticalVelocity = Mathf.Max(
            verticalVelocity - gravity * deltaTime,
            -terminalFallSpeed);
        // Trapezoid step: with constant gravity this equals v0·t - g·t²/2 exactly, so the apex
        // stays at jumpHeight at any frame rate until the terminal cap acts.
        float verticalDisplacement = (velocityBeforeGravity + verticalVelocity)
            * 0.5f * deltaTime;

        Vector3 previousPosition = transform.position;
        CollisionFlags flags = controller.Move(
            horizontalVelocity * deltaTime + Vector3.up * verticalDisplacement);
        // Measure travel over the ground, not smoothed input. A blocked frame must
        // not keep running the arms on the spot.
        Vector3 actualHorizontalMovement = Vector3.ProjectOnPlane(
            transform.position - previousPosition, Vector3.up);
        // Speeds come from where the controller really went, so walls and slopes lower them.
        actualPlanarSpeed = actualHorizontalMovement.magnitude / deltaTime;
        actualStrafeSpeed = Vector3.Dot(actualHorizontalMovement / deltaTime, transform.right);
        // Ground travel counts only on grounded frames with floor contact and input.
        groundTravelDistance = grounded && (flags & CollisionFlags.Below) != 0 && input.sqrMagnitude > 0.001f
            ? actualHorizontalMovement.magnitude
            : 0f;

        if ((flags & CollisionFlags.Sides) != 0)
        {
            // After hitting a wall the stored velocity becomes what actually moved, so speed into
            // the wall cannot build up.
            horizontalVelocity = actualHorizontalMovement / deltaTime;
            movementSmoothVelocity = Vector3.zero;
            speedSmoothVelocity = 0f;
        }

        // CharacterController can report Above and Below simultaneously in
        // subtly concave geometry. Keep both guards independent: a landing
        // frame with upward contact still receives its grounded stick force.
        if ((flags & CollisionFlags.Above) != 0 && verticalVelocity > 0f)
            verticalVelocity = 0f;

        if ((flags & CollisionFlags.Below) != 0 && verticalVelocity < 0f)
        {
            // A fall faster than 3 m/s dips the camera; at 8 m/s with 0.045 dip it is -0.036, and
            // the full dip applies from 10 m/s.
            if (!grounded && velocityBeforeGravity < -3f)
                cameraDip = -landingDip * Mathf.Clamp01(-velocityBeforeGravity / 10f);
            // Landing restores the ground-stick speed and records ground time for the coyote
            // window.
            verticalVelocity = -2f;
            lastGroundedTime = Time.time;
            jumpConsumed = false;
        }
    }

    /// <summary>
    /// Builds the camera pose after movement; a scripted pose replaces all of it, body updates
    /// included.
    /// </summary>
    private void LateUpdate()
    {
        if (playerCamera == null) return;
        if (scriptedView.HasValue) { ApplyScriptedView(); return; }
        if (Time.deltaTime <= 0f) return;

        cameraDip = Mathf.SmoothDamp(
            cameraDip, 0f, ref cameraDipVelocity, cameraSmoothTime);
        UpdateWalkingRhythm(Time.deltaTime);

        Vector3 cameraPosition = standingCameraPosition;
        // The camera drops by as much as the capsule has shrunk.
        cameraPosition.y -= standingHeight - controller.height;
        cameraPosition.y += cameraDip;
        cameraPosition += headBobOffset;
        float shake = CinematicVibration;
        float time = Time.time;
        // Fixed-frequency sines scaled by CinematicVibration shake the position; further sines
        // below shake pitch and roll.
        cameraPosition += new Vector3(
            Mathf.Sin(time * 15.5f),
            Mathf.Sin(time * 24f) * 0.62f + Mathf.Sin(time * 5.8f) * 0.55f,
            0f) * shake;
        playerCamera.transform.localPosition = cameraPosition;
        playerCamera.transform.localRotation = cameraBaseRotation * Quaternion.Euler(
            currentPitch + stepAngles.x + Mathf.Sin(time * 16f) * shake * 18f, 0f,
            stepAngles.z + Mathf.Sin(time * 8.3f) * shake * 25f);

        // Fraction of sprint speed actually reached, only while sprinting on the ground; at full
        // sprint the field of view rises by sprintFovBoost.
        float sprintAmount = isSprinting && controller.isGrounded
            ? Mathf.Clamp01(actualPlanarSpeed / Mathf.Max(0.01f, sprintSpeed))
            : 0f;
        float targetFov = initialFov + sprintFovBoost * sprintAmount;
        playerCamera.fieldOfView = Mathf.SmoothDamp(
            playerCamera.fieldOfView, targetFov,
            ref fovSmoothVelocity, cameraSmoothTime);

        if (limbRig == null || !limbRig.prepareBodyBeforeAnimation)
        {
            UpdateBodyTurn(Time.deltaTime);
            UpdateBodyClearance();
        }
    }

    /// <summary>
    /// Advances the step phase from ground travel, plays a footstep at each multiple of π crossed,
    /// sets bob and angle targets and smooths toward them. It clears groundTravelDistance at the
    /// end so each Move is counted once.
    /// </summary>
    private void UpdateWalkingRhythm(float deltaTime)
    {
        Vector3 targetOffset = Vector3.zero;
        Vector3 targetAngles = Vector3.zero;
        // Steps advance only on grounded frames with real travel, measured speed above 0.1 m/s and
        // input held.
        bool consumedActualStep = controller.enabled && controller.isGrounded &&
            groundTravelDistance > 0.0001f && actualPlanarSpeed > 0.1f && movementInput.sqrMagnitude > 0.001f;

        if (consumedActualStep)
        {
            // Example: speed 3.7 between walk 2.2 and sprint 5.2 gives 0.5 and a step length of
            // 1.3.
            float sprintAmount = isCrouching || !isSprinting
                ? 0f
                : Mathf.InverseLerp(walkSpeed, Mathf.Max(walkSpeed + 0.01f, sprintSpeed), actualPlanarSpeed);
            float stepLength = isCrouching
                ? crouchStepLength
                : Mathf.Lerp(walkStepLength, sprintStepLength, sprintAmount);
            // Walking 0.1 m with 0.95 m steps adds about 0.33 radians.
            float nextPhase = stepPhase + groundTravelDistance / Mathf.Max(0.1f, stepLength)
                * Mathf.PI;
            int previousFootfall = Mathf.FloorToInt(stepPhase / Mathf.PI);
            int footfall = Mathf.FloorToInt(nextPhase / Mathf.PI);
            // Compared before wrapping, so crossing 2π plays a footstep just as crossing π does.
            if (footfall > previousFootfall && footsteps != null)
                footsteps.PlayStep(isCrouching, isSprinting);
            stepPhase = Mathf.Repeat(nextPhase, Mathf.PI * 2f);

            if (enableHeadBob)
            {
                float currentMaxSpeed = isCrouching ? crouchSpeed
                    : isSprinting ? sprintSpeed : walkSpeed;
                // Measured speed over the current mode's top speed, then scaled by the crouch or
                // sprint multiplier.
                float intensity = Mathf.Clamp01(
                    actualPlanarSpeed / Mathf.Max(0.01f, currentMaxSpeed));
                intensity *= isCrouching ? crouchBobMultiplier
                    : Mathf.Lerp(1f, sprintBobMultiplier, sprintAmount);

                float cadence = Mathf.Sin(stepPhase);
                float rooting = Mathf.Sin(stepPhase * 2f);
                // Side sway follows sin(phase) and switches side each step; the vertical term
                // -sin² is 0 at phase 0 and π and lowest, minus verticalBobAmount times intensity,
                // at π/2 and 3π/2.
                targetOffset.x = cadence * horizontalBobAmount * intensity;
                // With phase 0 being contact, vertical punctuation peaks at contact instead of momentary mid-air.
                targetOffset.y = -cadence * cadence * verticalBobAmount * intensity;
                // Pitch uses twice the phase, completing one cycle per step.
                targetAngles.x = rooting * stepPitchAngle * intensity;
                // Lean comes from measured sideways speed over walk speed, clamped to ±1, times
                // strafeLeanAngle.
                float strafeLean = Mathf.Clamp(
                    actualStrafeSpeed / Mathf.Max(.01f, walkSpeed), -1f, 1f) * strafeLeanAngle;
                targetAngles.z = -cadence * stepRollAngle * intensity - strafeLean;
            }
        }

        headBobOffset = Vector3.SmoothDamp(
            headBobOffset, targetOffset, ref headBobSmoothVelocity,
            stepSmoothTime, Mathf.Infinity, deltaTime);
        stepAngles = Vector3.SmoothDamp(
            stepAngles, targetAngles, ref stepAngleSmoothVelocity,
            stepSmoothTime, Mathf.Infinity, deltaTime);

        // Once stepping stops and both smoothed values have settled, all step state is zeroed.
        bool restFrame = !consumedActualStep && headBobOffset.sqrMagnitude < .00000001f &&
            stepAngles.sqrMagnitude < 0.0001f;
        if (restFrame)
        {
            // Fresh footsteps always begin left and with contact.
            stepPhase = 0f;
            headBobOffset = Vector3.zero;
            headBobSmoothVelocity = Vector3.zero;
            stepAngles = Vector3.zero;
            stepAngleSmoothVelocity = Vector3.zero;
        }
        groundTravelDistance = 0f;
    }

    /// <summary>
    /// Besides lock and visibility, aligns look targets with the current view and clears smoothing
    /// so the camera does not swing toward an old target.
    /// </summary>
    private void SetCursorLocked(bool locked)
    {
        Cursor.lockState = locked ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !locked;
        targetYaw = transform.eulerAngles.y;
        targetPitch = currentPitch;
        yawSmoothVelocity = 0f;
        pitchSmoothVelocity = 0f;
        // A Ctrl-click used to focus the window may have been detected just
        // after Update. Consume any stale jump edge at the hand-off.
        lastJumpPressedTime = float.NegativeInfinity;
    }

    public void RestoreCursor(CursorLockMode mode, bool visible)
    {
        // A lock request while the window is unfocused is deferred until focus returns; any other
        // request applies now and cancels a pending re-lock.
        restoreLockedCursorOnFocus = mode == CursorLockMode.Locked && !cursorCaptureBlocked && !Application.isFocused;
        // Alt+Tab can deliver application-focus loss before this script can observe
        // Escape. Restoring a menu state straight back to Locked would make the desktop
        // cursor disappear beneath that menu. Remember the captured state and re-lock
        // only when the player gives the game window focus again.
        if (!restoreLockedCursorOnFocus)
        {
            Cursor.lockState = mode;
            Cursor.visible = visible;
        }
    }

    private void OnApplicationFocus(bool focused)
    {
        if (!focused)
        {
            // The or-assignment keeps an earlier pending re-lock if focus is lost again before it
            // is used.
            restoreLockedCursorOnFocus |= Cursor.lockState == CursorLockMode.Locked && !cursorCaptureBlocked;
            SetCursorLocked(false);
            return;
        }
        // Regaining focus re-locks only if capture was held before and no other script has claimed
        // the cursor.
        if (restoreLockedCursorOnFocus && !cursorCaptureBlocked)
        {
            restoreLockedCursorOnFocus = false;
            SetCursorLocked(true);
        }
    }

    /// <summary>
    /// Returns the armature to rest, letting the limb rig undo its corrections, then clears motion,
    /// bob, dip and timers, unlocks the cursor and places the camera at its standing pose for the
    /// current height without bob or shake.
    /// </summary>
    private void OnDisable()
    {
        if (bodyArmature != null)
        {
            // Remove all clearance corrections through the same body-to-world basis.
            Matrix4x4 previousToLocal = bodyArmature.worldToLocalMatrix;
            Quaternion previousWorldRotation = bodyArmature.rotation;
            bodyArmature.localPosition = bodyArmatureRestPosition;
            bodyArmature.localRotation = bodyArmatureRestRotation;
            if (limbRig != null) limbRig.ApplyBodyCorrection(bodyArmature, previousToLocal, previousWorldRotation);
        }
        bodyTurnAngle = 0f; bodyTurnVelocity = 0f;
        // Cleared directly, without SetLookInputBlocked's target reset; OnEnable realigns the
        // targets.
        lookInputBlocked = false;

        SetCursorLocked(false);
        horizontalVelocity = Vector3.zero;
        movementSmoothVelocity = Vector3.zero;
        speedSmoothVelocity = 0f;
        movementInput = Vector2.zero;
        headBobOffset = Vector3.zero;
        headBobSmoothVelocity = Vector3.zero;
        stepAngles = Vector3.zero;
        stepAngleSmoothVelocity = Vector3.zero;
        groundTravelDistance = 0f;
        actualPlanarSpeed = 0f;
        actualStrafeSpeed = 0f;
        stepPhase = 0f;
        cameraDip = 0f;
        cameraDipVelocity = 0f;
        fovSmoothVelocity = 0f;
        lastGroundedTime = float.NegativeInfinity;
        isSprinting = false;

        // No damping is passed, so Speed drops to 0 at once.
        if (playerAnimator != null && playerAnimator.isActiveAndEnabled && playerAnimator.runtimeAnimatorController != null)
            playerAnimator.SetFloat(AnimationSpeed, 0f);

        // initialFov is set only once Awake completes, so this skips the restore when Awake
        // stopped early.
        if (playerCamera != null && initialFov > 0f)
        {
            playerCamera.fieldOfView = initialFov;
            Vector3 cameraPosition = standingCameraPosition;
            cameraPosition.y -= standingHeight - controller.height;
            playerCamera.transform.localPosition = cameraPosition;
            playerCamera.transform.localRotation = cameraBaseRotation * Quaternion.Euler(currentPitch, 0f, 0f);
        }
    }
}
