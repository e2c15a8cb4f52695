using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Source-owned closed-chamber authority. These policies are not guesses:
    /// each value was promoted only from the exact door DFA/Interior script or is
    /// a deliberately closed sentinel. The later source normalizer validates the
    /// same row against the map-local record and CNTNR member before this visual
    /// runtime table is consulted.
    /// </summary>
    public static class ArenaBuildingAccessPolicyIdV01
    {
        // Podpf025 has zero I2V controls and an unsigned zero DFA lock sentinel.
        public const string SourceAlwaysOpen = "SOURCE_ALWAYS_OPEN";

        // Ordinary time lock, not Compendium/null-key special-access logic.
        public const string SourceDaytime0600To1800 =
            "SOURCE_DAYTIME_0600_TO_1800";
        /// <summary>
        /// Same 06:00 to 18:00 window as above, kept as a separate policy id.
        /// </summary>
        public const string SourceDaytimeEquipmentCalendar =
            "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";
        public const string SourceOrdinaryStaticLock =
            "SOURCE_ORDINARY_STATIC_LOCK";

        // Zero lock value, but SetRequiredKeyOnDoor selects requirement-key 32;
        // Empire 100 supplies only the initial persistent finding.
        public const string SourceKeyRequired = "SOURCE_KEY_REQUIRED";

        // Nonzero key selectors have no resolving authored key row; they remain
        // distinct from the temporary-building destination special IDs.
        public const string SourceSpecialRestricted =
            "SOURCE_SPECIAL_RESTRICTED";

        // Indexed-color sentinel; the source cannot interpret it as a lock.
        public const string SourceNonenterable = "SOURCE_NONENTERABLE";
    }

    /// <summary>
    /// Public closed-chamber outcome. It deliberately separates closed-for-now
    /// time policy from permanent currently-available-source invalidity.
    /// </summary>
    public static class ArenaBuildingAccessOutcomeV01
    {
        /// <summary>
        /// String values are the public outcome ids; changing one changes what callers compare
        /// against.
        /// </summary>
        public const string OpenAndEnterable = "OPEN_AND_ENTERABLE";
        /// <summary>
        /// Closed for now; the same door may open at another time.
        /// </summary>
        public const string ClosedByTimePolicy = "CLOSED_BY_TIME_POLICY";
        public const string OrdinaryLocked = "ORDINARY_LOCKED";
        public const string KeyRequired = "KEY_REQUIRED";
        public const string SpecialAccessRestricted = "SPECIAL_ACCESS_RESTRICTED";
        /// <summary>
        /// Permanent for the current source, unlike the time-based outcome.
        /// </summary>
        public const string NonenterableSourceStructure =
            "NONENTERABLE_SOURCE_STRUCTURE";
        /// <summary>
        /// Used when no policy resolves; access is refused rather than assumed.
        /// </summary>
        public const string UnresolvedFailClosed = "UNRESOLVED_FAIL_CLOSED";
    }
}
