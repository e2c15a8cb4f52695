/*
 * Two sets of string constants: seven access policy identifiers and seven access outcomes. Nothing
 * here maps one set to the other. Because they are const, each value is compiled into every
 * assembly that uses it, so changing a string means rebuilding those assemblies too.
 */
namespace TesArenaRemake.Foundation
{
    public static class ArenaBuildingAccessPolicyIdV01
    {
        public const string SourceAlwaysOpen = "SOURCE_ALWAYS_OPEN";
        public const string SourceDaytime0600To1800 = "SOURCE_DAYTIME_0600_TO_1800";
        /// <summary>
        /// This string starts with the whole plain daytime identifier, so code that matched by
        /// prefix instead of equality would treat the two as the same.
        /// </summary>
        public const string SourceDaytimeEquipmentCalendar = "SOURCE_DAYTIME_0600_TO_1800_EQUIPMENT_CALENDAR";
        public const string SourceOrdinaryStaticLock = "SOURCE_ORDINARY_STATIC_LOCK";
        public const string SourceKeyRequired = "SOURCE_KEY_REQUIRED";
        public const string SourceSpecialRestricted = "SOURCE_SPECIAL_RESTRICTED";
        public const string SourceNonenterable = "SOURCE_NONENTERABLE";
    }

    public static class ArenaBuildingAccessOutcomeV01
    {
        public const string OpenAndEnterable = "OPEN_AND_ENTERABLE";
        public const string ClosedByTimePolicy = "CLOSED_BY_TIME_POLICY";
        public const string OrdinaryLocked = "ORDINARY_LOCKED";
        public const string KeyRequired = "KEY_REQUIRED";
        public const string SpecialAccessRestricted = "SPECIAL_ACCESS_RESTRICTED";
        public const string NonenterableSourceStructure = "NONENTERABLE_SOURCE_STRUCTURE";
        public const string UnresolvedFailClosed = "UNRESOLVED_FAIL_CLOSED";
    }
}
