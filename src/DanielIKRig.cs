using UnityEngine;

/// <summary>
/// Daniel's limb IK targets, on the avatar's Animator object. When PlayerController shifts the
/// armature to keep the torso behind the eye, the targets move with the body.
/// </summary>
[DisallowMultipleComponent]
public sealed class DanielIKRig : MonoBehaviour
{
    [Tooltip("Corrects the body in Update, before animation, instead of in LateUpdate.")]
    public bool prepareBodyBeforeAnimation;
    [SerializeField] private Transform[] targets = System.Array.Empty<Transform>();

    /// <summary>
    /// Each target keeps the position and rotation it had relative to the body before the body
    /// was moved: its pose in the old body space is put back through the body's new transform.
    /// </summary>
    public void ApplyBodyCorrection(Transform body, Matrix4x4 previousWorldToLocal, Quaternion previousWorldRotation)
    {
        Quaternion undo = Quaternion.Inverse(previousWorldRotation);
        foreach (Transform target in targets)
        {
            if (target == null)
                continue;
            Vector3 local = previousWorldToLocal.MultiplyPoint3x4(target.position);
            target.SetPositionAndRotation(body.TransformPoint(local), body.rotation * (undo * target.rotation));
        }
    }
}
