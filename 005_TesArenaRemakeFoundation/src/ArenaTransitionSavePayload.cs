/*
 * String constants for transitions. One set says whether a transition needs a matching marker at
 * the other end or may be one-way; the other says how the player triggers it.
 */
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    public static class ArenaTransitionReciprocityPolicyV01
    {
        public const string ReciprocalMarkerRequired = "RECIPROCAL_MARKER_REQUIRED";
        public const string SourceValidOneWay = "SOURCE_VALID_ONE_WAY";
    }

    public static class ArenaTransitionActivationPolicyV01
    {
        public const string ContactTriggerOnEnter = "CONTACT_TRIGGER_ON_ENTER";
        public const string ContactInteract = "CONTACT_INTERACT";
        public const string ForwardCollisionSpecialWall = "FORWARD_COLLISION_SPECIAL_WALL";
    }

}
