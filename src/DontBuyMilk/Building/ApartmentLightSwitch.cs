/*
 * Toggles lights when the player grabs the switch; as a drag target it reacts only to the start of
 * a grab. Explicitly linked lights switch together as one group. With none linked, the switch
 * searches its parent ApartmentLayout for the closest point or spot light within a radius and
 * caches it.
 */
using System;
using UnityEngine;
namespace DontBuyMilk.Building
{
    [DisallowMultipleComponent, RequireComponent(typeof(BoxCollider))]
    public sealed class ApartmentLightSwitch : DragInteractionTarget
    {
        [SerializeField] private Light[] linkedLights = Array.Empty<Light>();
        [SerializeField, Min(.1f)] private float autoLinkRadius = 4.5f;
        private BoxCollider hitbox;
        private Light nearestLight;

        public override Collider InteractionCollider => hitbox ? hitbox : hitbox = GetComponent<BoxCollider>();
        public override bool KeepsGrab => false;

        /// <summary>
        /// A null argument becomes an empty array, so the loops in BeginGrab never see a null
        /// array.
        /// </summary>
        public void SetLinkedLights(Light[] lights) => linkedLights = lights ?? Array.Empty<Light>();

        /// <summary>
        /// Runs the same toggle as a grab, passing the switch's own position because the grab point
        /// is not used.
        /// </summary>
        public void Toggle()
        {
            BeginGrab(transform.position);
        }

        public override bool BeginGrab(Vector3 point)
        {
            if (!CanInteract) return false;
            bool hasLinks = false, anyEnabled = false;
            foreach (Light candidate in linkedLights)
            {
                if (candidate == null) continue;
                hasLinks = true;
                // One lit light is enough for the whole group to count as on.
                anyEnabled |= candidate.enabled;
            }
            if (hasLinks)
            {
                foreach (Light candidate in linkedLights)
                    if (candidate != null) candidate.enabled = !anyEnabled;
                return true;
            }
            // The cached light is looked up again only when it is gone or inactive in the
            // hierarchy, not when it has merely moved out of range.
            if (nearestLight == null || !nearestLight.gameObject.activeInHierarchy)
                nearestLight = FindNearestLight();
            if (nearestLight == null) return false;
            nearestLight.enabled = !nearestLight.enabled;
            return true;
        }

        public override void Drag(Vector2 delta, Vector3 cameraForward, Vector3 cameraRight)
        {
        }

        public override void EndGrab()
        {
        }

        private Light FindNearestLight()
        {
            ApartmentLayout layout = GetComponentInParent<ApartmentLayout>();
            if (layout == null) return null;

            Light nearest = null;
            // Distances are compared squared to avoid square roots. With the default 4.5 radius
            // the limit is 20.25, and a light exactly on the radius is excluded because the test
            // is strict.
            float bestDistance = autoLinkRadius * autoLinkRadius;
            foreach (Light candidate in layout.GetComponentsInChildren<Light>())
            {
                if (candidate.type != LightType.Point && candidate.type != LightType.Spot) continue;
                float distance = (candidate.transform.position - transform.position).sqrMagnitude;
                // A light at the same distance as the current best does not replace it, so ties
                // keep the first one found.
                if (distance >= bestDistance) continue;
                nearest = candidate;
                bestDistance = distance;
            }
            return nearest;
        }

    }
}
