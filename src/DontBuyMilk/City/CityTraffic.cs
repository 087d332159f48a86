/*
 * Moves an object relative to its starting local position, either sliding along an offset and
 * wrapping, or tracing a loop while spinning about its vertical axis. All settings are read every
 * frame, so Configure can be called at any time.
 */
using UnityEngine;
namespace DontBuyMilk.City
{
    [DisallowMultipleComponent]
    public sealed class CityTraffic : MonoBehaviour
    {
        [SerializeField] private Vector3 offset;
        [SerializeField, Min(.1f)] private float period = 20f;
        [SerializeField, Range(0f, 1f)] private float phase;
        [SerializeField] private bool linearLoop;
        [SerializeField] private float spinDegreesPerSecond;
        private Vector3 origin;
        private Quaternion heading;
        private float elapsed;

        public void Configure(Vector3 travel, float duration, float startPhase, bool loop, float spin)
        {
            offset = travel;
            period = duration;
            phase = startPhase;
            linearLoop = loop;
            spinDegreesPerSecond = spin;
        }

        private void Awake()
        {
            origin = transform.localPosition;
            heading = transform.localRotation;
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            // Counts elapsed cycles. The period is floored at 0.1 because Configure bypasses the
            // inspector minimum.
            float time = elapsed / Mathf.Max(.1f, period) + phase;
            if (linearLoop)
            {
                // Subtracting the phase keeps the object at its origin on the first frame: with
                // phase 0.25 it slides to 0.75 of the offset, then jumps back to -0.25 and
                // continues.
                transform.localPosition = origin + offset * (Mathf.Repeat(time, 1f) - phase);
                return;
            }
            float angle = time * Mathf.PI * 2f;
            // X and Z trace an ellipse once per period while Y bobs twice per lap. With phase 0
            // the object starts at offset.x along X, not at its origin.
            transform.localPosition = origin + new Vector3(
                Mathf.Cos(angle) * offset.x,
                Mathf.Sin(angle * 2f) * offset.y,
                Mathf.Sin(angle) * offset.z);
            // Spin applies only in this loop mode, because the linear branch returns before it.
            transform.localRotation = heading * Quaternion.Euler(0f, elapsed * spinDegreesPerSecond, 0f);
        }
    }
}
