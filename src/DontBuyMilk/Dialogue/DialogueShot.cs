/*
 * A camera framing point whose rotation aims at an optional target each time it is read. When
 * selected in the editor, it draws its 16:9 frustum using that rotation.
 */
using UnityEngine;

namespace DontBuyMilk.Dialogue
{
    // Inspector-placed framing shot. The aim target may itself move; its
    // world-space centre is reassessed every frame.
    [DisallowMultipleComponent]
    public sealed class DialogueShot : MonoBehaviour
    {
        [Range(10f, 110f)]
        public float fieldOfView = 55f;

        [Tooltip("Optional moving target. Leave empty to use the transform's rotation.")]
        public Transform aimAt;

        public Quaternion Rotation
        {
            get
            {
                Vector3 direction = aimAt ? aimAt.position - transform.position : Vector3.zero;
                // If the target is missing or within 1 cm of the shot (squared 0.0001), the
                // transform's own rotation is used, which avoids a zero look direction.
                return direction.sqrMagnitude > 0.0001f
                    ? Quaternion.LookRotation(direction, transform.up)
                    : transform.rotation;
            }
        }

        private void OnDrawGizmosSelected()
        {
            Matrix4x4 previous = Gizmos.matrix;
            Gizmos.matrix = Matrix4x4.TRS(transform.position, Rotation, Vector3.one);
            Gizmos.color = new Color(0.94f, 0.73f, 0.37f);
            Gizmos.DrawFrustum(Vector3.zero, fieldOfView, 1f, .05f, 16f / 9f);
            // Restores the gizmo matrix so later gizmo drawing is not affected.
            Gizmos.matrix = previous;
        }
    }
}
