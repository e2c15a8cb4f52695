using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Durable lossless world-topology records. The original CHND permit 64 and
    /// RDAT permit 8 byte counts are retained above actual links and blocks.
    /// </summary>
    public static class ArenaTransitionActivationPolicyV01
    {
        /// <summary>
        /// Fires on entering the contact cell, unlike ContactInteract, which needs an interaction.
        /// </summary>
        public const string ContactTriggerOnEnter = "CONTACT_TRIGGER_ON_ENTER";
        public const string ContactInteract = "CONTACT_INTERACT";

        /// <summary>
        /// Interior Building Target special linking, C0A00 gate, and C0AE8
        /// ANIM.ACT; record 4 is an in-game wall, not ordinary contact opening.
        /// </summary>
        public const string ForwardCollisionSpecialWall =
            "FORWARD_COLLISION_SPECIAL_WALL";
    }

    /// <summary>
    /// ReciprocalMarkerRequired expects a matching marker on the destination side.
    /// SourceValidOneWay accepts a link without one.
    /// </summary>
    public static class ArenaTransitionReciprocityPolicyV01
    {
        public const string ReciprocalMarkerRequired =
            "RECIPROCAL_MARKER_REQUIRED";

        /// <summary>
        /// MJCODE BLHALF appends a specified destination-local case after the
        /// translated source-map case. The five Wayrest ladder pairs are two
        /// deliberate one-way wall surfaces, not recovery and not a loading range.
        /// </summary>
        public const string SourceValidOneWay = "SOURCE_VALID_ONE_WAY";
    }
}
