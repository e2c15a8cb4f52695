/*
 * Maps a fixed set of authored map-family identifiers to immutable environment policy records,
 * held in one static table that is built once. Four private factories each fill in one category's
 * settings, so every family in a category gets the same values apart from its own identifier.
 * Resolve returns the table entry for a single identifier and throws a coded error when the
 * identifier is blank or unknown. RequireCompleteCoverage checks a whole batch of identifiers
 * before use and reports every unknown one in a single exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Resolved source-accepted environment policy for one authored map family.
    /// Downstream presentation never reinterprets raw WOR regions or map IDs independently.
    /// </summary>
    public sealed record ArenaMapEnvironmentPolicyV01(
        string MapFamilyId,
        ArenaMapEnvironmentCategoryV01 Category,
        string EnvironmentProfileId,
        bool GeneratePhysicalCeilings,
        string CameraClearPolicy,
        string SkyPolicy,
        string FogPolicy,
        string AmbientLightingPolicy,
        string DirectionalLightingPolicy,
        string PlayerLightPolicy,
        string WeatherHookPolicy,
        string WorldClockHookPolicy,
        string PerimeterPolicy)
    {
        /// <summary>
        /// True only for the two exterior categories; Dungeon, Interior and any other category
        /// value give false.
        /// </summary>
        public bool IsOutdoor => Category is
            ArenaMapEnvironmentCategoryV01.ExteriorSettlement or
            ArenaMapEnvironmentCategoryV01.ExteriorWilderness;
    }

    public static class ArenaMapEnvironmentContractV01
    {
        /// <summary>
        /// Each category factory below writes exactly one of these into EnvironmentProfileId, so
        /// all families in the same category share one profile id.
        /// </summary>
        public const string ExteriorSettlementProfileId = "ARENA_EXTERIOR_SETTLEMENT_ENVIRONMENT_V01";
        public const string ExteriorWildernessProfileId = "ARENA_EXTERIOR_WILDERNESS_ENVIRONMENT_V01";
        public const string DungeonProfileId = "ARENA_CLASSIC_DUNGEON_ENVIRONMENT_V01";
        public const string InteriorProfileId = "ARENA_CLASSIC_INTERIOR_ENVIRONMENT_V01";

        /// <summary>
        /// Keys are compared ordinally, so lookups are case-sensitive: "settlement_city" does not
        /// match "SETTLEMENT_CITY". Each factory receives the same string as its key, which keeps
        /// MapFamilyId equal to the key it is stored under.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, ArenaMapEnvironmentPolicyV01> Policies =
            new Dictionary<string, ArenaMapEnvironmentPolicyV01>(StringComparer.Ordinal)
            {
                ["FIXED_STARTING_DUNGEON"] = Dungeon("FIXED_STARTING_DUNGEON"),
                ["FIXED_STORY_DUNGEON"] = Dungeon("FIXED_STORY_DUNGEON"),
                ["RANDOM_DUNGEON_INSTANCE"] = Dungeon("RANDOM_DUNGEON_INSTANCE"),
                ["SETTLEMENT_CITY"] = ExteriorSettlement("SETTLEMENT_CITY"),
                ["SETTLEMENT_TOWN"] = ExteriorSettlement("SETTLEMENT_TOWN"),
                ["SETTLEMENT_VILLAGE"] = ExteriorSettlement("SETTLEMENT_VILLAGE"),
                ["WILDERNESS_COMPOSITION_BASE"] = ExteriorWilderness("WILDERNESS_COMPOSITION_BASE"),
                ["LOCATION_OWNED_PALACE_INTERIOR"] = Interior("LOCATION_OWNED_PALACE_INTERIOR"),
                ["LOCATION_OWNED_SERVICE_INTERIOR"] = Interior("LOCATION_OWNED_SERVICE_INTERIOR"),
            };

        /// <summary>
        /// Each read allocates a fresh array of the nine keys, so callers get a snapshot and cannot
        /// change the table through it.
        /// </summary>
        public static IReadOnlyCollection<string> KnownMapFamilies => Policies.Keys.ToArray();

        public static ArenaMapEnvironmentPolicyV01 Resolve(string mapFamilyId)
        {
            // Null, empty and whitespace-only ids are rejected before the lookup, so a null id
            // raises the coded InvalidOperationException rather than the ArgumentNullException
            // that TryGetValue would throw on a null key.
            if (string.IsNullOrWhiteSpace(mapFamilyId)
                || !Policies.TryGetValue(mapFamilyId, out var policy))
            {
                // The message is a stable code prefix followed by the raw id, with "<null>"
                // standing in for null; an unknown "CAVE" gives
                // "MAP_FAMILY_ENVIRONMENT_POLICY_UNRESOLVED:CAVE".
                throw new InvalidOperationException(
                    "MAP_FAMILY_ENVIRONMENT_POLICY_UNRESOLVED:" + (mapFamilyId ?? "<null>"));
            }

            return policy;
        }

        /// <summary>
        /// Unlike Resolve, this reports every unknown id at once rather than failing on the first.
        /// Blank entries are skipped rather than reported, so a list that holds only whitespace
        /// passes even though Resolve would reject each of its entries.
        /// </summary>
        public static void RequireCompleteCoverage(IEnumerable<string> mapFamilyIds)
        {
            if (mapFamilyIds is null)
            {
                throw new ArgumentNullException(nameof(mapFamilyIds));
            }

            // Duplicates collapse and the result is sorted ordinally, which keeps the message
            // stable: the input ["X", "SETTLEMENT_CITY", "B", "X"] yields missing ["B", "X"].
            var missing = mapFamilyIds
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(StringComparer.Ordinal)
                .Where(value => !Policies.ContainsKey(value))
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // An empty list, or one whose ids are all known, returns without effect.
            if (missing.Length > 0)
            {
                throw new InvalidOperationException(
                    "MAP_FAMILY_ENVIRONMENT_COVERAGE_INCOMPLETE:" +
                    string.Join(",", missing));
            }
        }

        /// <summary>
        /// Settlement and wilderness policies differ only in category and profile id. Both skip
        /// ceilings, clear to a skybox and disable the player light.
        /// </summary>
        private static ArenaMapEnvironmentPolicyV01 ExteriorSettlement(string mapFamilyId)
        {
            return new ArenaMapEnvironmentPolicyV01(
                mapFamilyId,
                ArenaMapEnvironmentCategoryV01.ExteriorSettlement,
                ExteriorSettlementProfileId,
                GeneratePhysicalCeilings: false,
                CameraClearPolicy: "SKYBOX",
                SkyPolicy: "BUILTIN_EXTERIOR_SKY_V01",
                FogPolicy: "EXTERIOR_CLEAR_DISTANCE_NO_UNPROVEN_WEATHER_FOG_V01",
                AmbientLightingPolicy: "ACCEPTED_EXTERIOR_BASELINE_AMBIENT_V01",
                DirectionalLightingPolicy: "ACCEPTED_EXTERIOR_BASELINE_SUN_V01",
                PlayerLightPolicy: "DISABLED_FOR_EXTERIOR_V01",
                WeatherHookPolicy: "BOUND_SOURCE_CONTENT_PENDING",
                WorldClockHookPolicy: "BOUND_CANONICAL_DAY_PHASE_V02",
                PerimeterPolicy: "SOURCE_GEOMETRY_ONLY");
        }

        /// <summary>
        /// Same values as ExteriorSettlement apart from the category and the profile id.
        /// </summary>
        private static ArenaMapEnvironmentPolicyV01 ExteriorWilderness(string mapFamilyId)
        {
            return new ArenaMapEnvironmentPolicyV01(
                mapFamilyId,
                ArenaMapEnvironmentCategoryV01.ExteriorWilderness,
                ExteriorWildernessProfileId,
                GeneratePhysicalCeilings: false,
                CameraClearPolicy: "SKYBOX",
                SkyPolicy: "BUILTIN_EXTERIOR_SKY_V01",
                FogPolicy: "EXTERIOR_CLEAR_DISTANCE_NO_UNPROVEN_WEATHER_FOG_V01",
                AmbientLightingPolicy: "ACCEPTED_EXTERIOR_BASELINE_AMBIENT_V01",
                DirectionalLightingPolicy: "ACCEPTED_EXTERIOR_BASELINE_SUN_V01",
                PlayerLightPolicy: "DISABLED_FOR_EXTERIOR_V01",
                WeatherHookPolicy: "BOUND_SOURCE_CONTENT_PENDING",
                WorldClockHookPolicy: "BOUND_CANONICAL_DAY_PHASE_V02",
                PerimeterPolicy: "SOURCE_GEOMETRY_ONLY");
        }

        /// <summary>
        /// Dungeon and interior policies differ only in category and profile id. Both generate
        /// ceilings, clear to a solid color and set sky, directional light, weather hook and clock
        /// hook to none or not applicable.
        /// </summary>
        private static ArenaMapEnvironmentPolicyV01 Dungeon(string mapFamilyId)
        {
            return new ArenaMapEnvironmentPolicyV01(
                mapFamilyId,
                ArenaMapEnvironmentCategoryV01.Dungeon,
                DungeonProfileId,
                GeneratePhysicalCeilings: true,
                CameraClearPolicy: "SOLID_COLOR",
                SkyPolicy: "NONE",
                FogPolicy: "CLASSIC_PLAYER_DISTANCE_DARKNESS_V01",
                AmbientLightingPolicy: "CLASSIC_INTERIOR_AMBIENT_V01",
                DirectionalLightingPolicy: "NONE",
                PlayerLightPolicy: "CLASSIC_PLAYER_DISTANCE_V01",
                WeatherHookPolicy: "NOT_APPLICABLE",
                WorldClockHookPolicy: "NOT_APPLICABLE",
                PerimeterPolicy: "SOURCE_GEOMETRY_ONLY");
        }

        /// <summary>
        /// Same values as Dungeon apart from the category and the profile id.
        /// </summary>
        private static ArenaMapEnvironmentPolicyV01 Interior(string mapFamilyId)
        {
            return new ArenaMapEnvironmentPolicyV01(
                mapFamilyId,
                ArenaMapEnvironmentCategoryV01.Interior,
                InteriorProfileId,
                GeneratePhysicalCeilings: true,
                CameraClearPolicy: "SOLID_COLOR",
                SkyPolicy: "NONE",
                FogPolicy: "CLASSIC_PLAYER_DISTANCE_DARKNESS_V01",
                AmbientLightingPolicy: "CLASSIC_INTERIOR_AMBIENT_V01",
                DirectionalLightingPolicy: "NONE",
                PlayerLightPolicy: "CLASSIC_PLAYER_DISTANCE_V01",
                WeatherHookPolicy: "NOT_APPLICABLE",
                WorldClockHookPolicy: "NOT_APPLICABLE",
                PerimeterPolicy: "SOURCE_GEOMETRY_ONLY");
        }
    }
}
