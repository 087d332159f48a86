using DontBuyMilk.Dialogue;
using UnityEngine;

namespace DontBuyMilk.Story
{
    /// <summary>
    /// A world station the player can approach. Its role and dialogue variants are
    /// supplied through Configure; interaction is routed to the story manager.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BreadStoryPoint : MonoBehaviour
    {
        public enum Role
        {
            Bed,
            Mother,
            Photo,
            Fridge,
            News,
            FlatDoor,
            Neighbor,
            Lift,
            LiftRide,
            Driver,
            Transport,
            Inspector,
            BakeryDoor,
            Baker,
            Scanner,
            ShopExit,
            HomeLift,
            FinalBread,
            StreetAd,
            CabinRules,
            DisplayBread,
            ReturnTransport,
            Stitcher,
            Medic,
            Conductor,
        }

        /// <summary>The role this station plays in the story.</summary>
        public Role PointRole => role;

        [SerializeField] private DialogueConversation[] conversations = System.Array.Empty<DialogueConversation>();
        [SerializeField] private BreadStory story;
        [SerializeField] private Role role;

        /// <summary>First bound conversation actor, searched beneath the station itself.</summary>
        internal DialogueActor Actor
        {
            // Prefers an actor bound in one of this station's own conversations that sits beneath
            // it, so actors elsewhere in the scene are skipped. If none is found, it falls back to
            // any actor in the hierarchy, and the result may be null.
            get
            {
                foreach (DialogueConversation conversation in conversations)
                    if (conversation != null)
                        foreach (DialogueConversation.ActorBinding binding in conversation.actors)
                            if (binding.actor != null && binding.actor.transform.IsChildOf(transform))
                                return binding.actor;
                return GetComponentInChildren<DialogueActor>();
            }
        }

        /// <summary>Routes the player's interaction request to the authoritative story manager.</summary>
        public void Use() => story.Use(this);

        /// <summary>
        /// Attitude is passed as +1 for friendly, 0 for neutral and -1 for rude, keyed by this
        /// station's role.
        /// </summary>
        public void Friendly() => story.ChangeAttitude(role, 1);

        public void Neutral() => story.ChangeAttitude(role, 0);

        public void Rude() => story.ChangeAttitude(role, -1);

        /// <summary>
        /// Out-of-range indices and empty slots return false instead of throwing. True means the
        /// conversation actually started.
        /// </summary>
        internal bool Play(int variant = 0)
        {
            return variant >= 0 && variant < conversations.Length && conversations[variant] != null &&
                   conversations[variant].TryPlay();
        }

        /// <summary>
        /// Replaces any inspector values wholesale, and the array is stored as given.
        /// </summary>
        public void Configure(BreadStory owner, Role kind, DialogueConversation[] variants)
        {
            story = owner;
            role = kind;
            conversations = variants;
        }
    }
}
