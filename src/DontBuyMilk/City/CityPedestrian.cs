/*
 * Walks a character back and forth along a straight line from its spawn point, pausing at each end
 * and turning on the spot before it walks. It also drives the animator's Speed parameter: 0 while
 * standing and 1 while walking.
 */
using UnityEngine;
namespace DontBuyMilk.City
{
    [DisallowMultipleComponent]
    public sealed class CityPedestrian : MonoBehaviour
    {
        private static readonly int Speed = Animator.StringToHash("Speed");
        [SerializeField] private Animator animator;
        [SerializeField, Min(.1f)] private float distance = 4f;
        [SerializeField, Min(.1f)] private float metersPerSecond = .75f;

        private Vector3 start, end;
        private bool returning;
        private float wait;

        /// <summary>
        /// The distance is read only in Awake, so calling this after Awake changes the animator but
        /// not the walk length.
        /// </summary>
        public void Configure(Animator character, float meters)
        {
            animator = character;
            distance = meters;
        }

        private void Awake()
        {
            start = transform.position;
            end = start + transform.forward * distance;
            // A child animator model is reset to face the parent's forward, which is the walking
            // direction.
            if (animator && animator.transform.parent == transform)
                animator.transform.localRotation = Quaternion.identity;
        }

        private void Update()
        {
            if (wait > 0f) { wait -= Time.deltaTime; return; }

            Vector3 target = returning ? start : end;
            Vector3 towards = target - transform.position;
            // Arriving within about 7 cm (squared 0.005) flips the direction and starts a 0.9
            // second pause.
            if (towards.sqrMagnitude < .005f)
            {
                returning = !returning;
                wait = .9f;
                animator.SetFloat(Speed, 0f);
                return;
            }

            Quaternion heading = Quaternion.LookRotation(towards);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, heading, 210f * Time.deltaTime);
            // The character stands still while it is more than 20 degrees off course. At 210
            // degrees per second, a half turn at an end takes about 0.76 seconds before walking
            // resumes.
            if (Quaternion.Angle(transform.rotation, heading) > 20f)
            {
                animator.SetFloat(Speed, 0f);
                return;
            }
            transform.position = Vector3.MoveTowards(transform.position, target, metersPerSecond * Time.deltaTime);
            animator.SetFloat(Speed, 1f);
        }
    }
}
