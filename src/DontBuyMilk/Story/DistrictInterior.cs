using DontBuyMilk.Dialogue;
using UnityEngine;

namespace DontBuyMilk.Story
{
    // Interior anchors; entering and leaving are handed to BreadStory.
    public sealed class DistrictInterior : MonoBehaviour
    {
        [SerializeField] BreadStory story;
        [SerializeField] GameObject room;
        [SerializeField] Transform arrival, streetReturn;
        [SerializeField] DialogueActor resident;
        [SerializeField] string residentName;
        [SerializeField] DialogueAsset conversation;
        // Optional shade; while it is set, entering waits until the home lift can be walked to.
        [SerializeField] GameObject liftPassageShade;

        internal GameObject Room { get { return room; } }
        internal Transform Arrival { get { return arrival; } }
        internal Transform StreetReturn { get { return streetReturn; } }
        internal DialogueActor Resident { get { return resident; } }
        internal string ResidentName { get { return residentName; } }
        internal DialogueAsset Conversation { get { return conversation; } }

        public void Enter()
        {
            if (liftPassageShade == null || story.CanWalkToHomeLift) story.UseInterior(this, false);
        }

        // The shade is shown only while the home lift cannot be walked to.
        internal void RefreshLiftPassage()
        {
            if (liftPassageShade != null) liftPassageShade.SetActive(!story.CanWalkToHomeLift);
        }

        public void Leave() { story.UseInterior(this, true); }
        public void Speak() { story.TalkInside(this); }
        public void Inspect(string observation) { story.InspectInterior(this, observation); }
    }

    // Exits compare the player with the door-side plane and only fire once
    // the door has swung open past 50 degrees.
    [DisallowMultipleComponent]
    public sealed class DistrictThreshold : MonoBehaviour
    {
        [SerializeField] DistrictInterior destination;
        [SerializeField] DragDoor door;
        [SerializeField] bool toStreet;

        /// <summary>
        /// Wires the threshold from code instead of the inspector.
        /// </summary>
        public void Configure(DistrictInterior room, DragDoor leaf, bool exterior)
        {
            destination = room; door = leaf; toStreet = exterior;
        }

        void OnTriggerStay(Collider other)
        {
            // Abs lets the door count when swung either way.
            if (Mathf.Abs(door.Angle) < 50f || !other.TryGetComponent(out PlayerController player)) return;
            // Only a player who has actually crossed the threshold line is
            // moved; merely touching the wide doorway collider is not enough.
            if (Vector3.Dot(player.transform.position - transform.position, transform.forward) < -.15f) return;
            // Positions up to 0.15 m behind the plane still count as crossed.
            if (toStreet) destination.Leave(); else destination.Enter();
        }
    }

    // A small parallax effect that shifts toward a nearby player.
    public sealed class LiftWatch : MonoBehaviour
    {
        Transform target;
        Vector3 rest;
        /// <summary>
        /// The resting offset is taken when following starts.
        /// </summary>
        public void Follow(Transform player) { target = player; rest = transform.localPosition; }

        void LateUpdate()
        {
            // Does nothing while time is paused.
            if (target == null || Time.deltaTime == 0f) return;
            var local = transform.parent.InverseTransformPoint(target.position);
            // Reacts only within 6 m and when the player is no more than 0.25 m on the parent's +z
            // side. Otherwise it holds its current position.
            if (local.z > .25f || local.sqrMagnitude > 36f) return;
            // The 0.32 floor keeps the ratios bounded when the player is near the plane.
            var depth = Mathf.Max(.32f, Mathf.Abs(local.z));
            var horizontal = Mathf.Clamp(local.x / depth, -.88f, .88f);
            var vertical = Mathf.Clamp(local.y / depth, -.64f, .64f);
            // Shifts at most 0.40 m sideways and 0.12 m vertically, and pulls slightly back as it
            // moves.
            var goal = rest + new Vector3(horizontal * .45f, vertical * .18f, -(Mathf.Abs(horizontal) * .027f + Mathf.Abs(vertical) * .019f));
            transform.localPosition = Vector3.Lerp(transform.localPosition, goal, 1f - Mathf.Exp(-Time.deltaTime * 12f));
        }
    }
}
