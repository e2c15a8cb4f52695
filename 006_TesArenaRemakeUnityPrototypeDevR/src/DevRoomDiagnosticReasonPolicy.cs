/*
 * Derives diagnostic reasons for unresolved asset records and turns them into filter keys, labels
 * and status strings. Classify accepts only records flagged placeholder_required. It picks one
 * primary reason from the family and placeholder class, then adds secondary reasons that never
 * repeat the primary and are deduplicated and ordinally sorted. Filter strings are the reason enum
 * names plus ALL; RequireKnownFilter and FilterLabel reject anything else. The decoder,
 * runtime-behavior and lane helpers call Classify, so they throw for resolved records, while the
 * other state helpers only read placeholder_required.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    public static class DevRoomDiagnosticReasonPolicy
    {
        public const string AllFilter = "ALL";

        /// <summary>
        /// ALL followed by eleven reason names; it is the whitelist RequireKnownFilter checks
        /// against.
        /// </summary>
        public static readonly string[] OrderedFilters = new[]
        {
            AllFilter,
            nameof(DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE),
            nameof(DevRoomDiagnosticReason.NONVISUAL_METADATA),
            nameof(DevRoomDiagnosticReason.COLLISION_OR_INTERACTION_RECORD),
            nameof(DevRoomDiagnosticReason.DECODER_REQUIRED),
            nameof(DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED),
            nameof(DevRoomDiagnosticReason.RENDER_VALIDATION_REQUIRED),
            nameof(DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED),
            nameof(DevRoomDiagnosticReason.ANIMATION_VALIDATION_REQUIRED),
            nameof(DevRoomDiagnosticReason.AUDIO_VALIDATION_REQUIRED),
            nameof(DevRoomDiagnosticReason.PRIVATE_SOURCE_ONLY),
            nameof(DevRoomDiagnosticReason.MISSING_OR_BROKEN)
        };

        /// <summary>
        /// Throws ArgumentNullException for null and InvalidDataException for a record that needs
        /// no placeholder.
        /// </summary>
        public static DevRoomDiagnosticClassification Classify(DevRoomAssetRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            if (!record.placeholder_required)
            {
                throw new InvalidDataException($"Resolved record '{record.asset_id}' cannot receive an unresolved diagnostic reason.");
            }

            var placeholderClass = DevRoomPlaceholderPolicy.ParseClass(record.placeholder_class);
            var primary = PrimaryReason(record, placeholderClass);
            var secondary = new List<string>();

            // Interaction records always get COLLISION_OR_INTERACTION_RECORD as primary, so
            // NONVISUAL_METADATA and the class's own reason become secondary. With
            // MISSING_DECODED_ASSET the result is secondary DECODER_REQUIRED, NONVISUAL_METADATA,
            // SEMANTIC_VALIDATION_REQUIRED.
            if (string.Equals(record.family_id, "FAM-DATA-INTERACTION", StringComparison.Ordinal))
            {
                Add(secondary, DevRoomDiagnosticReason.NONVISUAL_METADATA, primary);
                Add(secondary, ReasonForPlaceholderClass(placeholderClass), primary);
            }
            else if (placeholderClass == DevRoomPlaceholderClass.RENDER_VALIDATION_REQUIRED)
            {
                // For a visual family the primary is UNVERIFIED_VISUAL_CANDIDATE, so render
                // validation is kept as secondary; for any other family it equals the primary and
                // Add drops it.
                Add(secondary, DevRoomDiagnosticReason.RENDER_VALIDATION_REQUIRED, primary);
            }

            if (primary == DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE ||
                primary == DevRoomDiagnosticReason.COLLISION_OR_INTERACTION_RECORD)
            {
                // Both of these primaries also get semantic validation as a secondary reason.
                Add(secondary, DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED, primary);
            }

            return new DevRoomDiagnosticClassification
            {
                primary_reason = primary.ToString(),
                secondary_reasons = secondary.Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray()
            };
        }

        /// <summary>
        /// ALL short-circuits before validation; any other filter, including null, must be a known
        /// filter or InvalidDataException is thrown.
        /// </summary>
        public static bool MatchesFilter(
            DevRoomDiagnosticClassification classification,
            string filter)
        {
            if (classification == null)
            {
                throw new ArgumentNullException(nameof(classification));
            }
            if (string.Equals(filter, AllFilter, StringComparison.Ordinal))
            {
                return true;
            }

            RequireKnownFilter(filter);
            return string.Equals(classification.primary_reason, filter, StringComparison.Ordinal) ||
                classification.secondary_reasons.Contains(filter, StringComparer.Ordinal);
        }

        /// <summary>
        /// Maps each known filter to its display text; ALL shows as itself, and anything else
        /// throws.
        /// </summary>
        public static string FilterLabel(string filter)
        {
            return filter switch
            {
                AllFilter => AllFilter,
                nameof(DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE) => "VISUAL CANDIDATES",
                nameof(DevRoomDiagnosticReason.NONVISUAL_METADATA) => "NONVISUAL METADATA",
                nameof(DevRoomDiagnosticReason.COLLISION_OR_INTERACTION_RECORD) => "COLLISION / INTERACTION",
                nameof(DevRoomDiagnosticReason.DECODER_REQUIRED) => "DECODER REQUIRED",
                nameof(DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED) => "RUNTIME BEHAVIOR REQUIRED",
                nameof(DevRoomDiagnosticReason.RENDER_VALIDATION_REQUIRED) => "RENDER VALIDATION",
                nameof(DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED) => "SEMANTIC VALIDATION",
                nameof(DevRoomDiagnosticReason.ANIMATION_VALIDATION_REQUIRED) => "ANIMATION",
                nameof(DevRoomDiagnosticReason.AUDIO_VALIDATION_REQUIRED) => "AUDIO",
                nameof(DevRoomDiagnosticReason.PRIVATE_SOURCE_ONLY) => "PRIVATE SOURCE",
                nameof(DevRoomDiagnosticReason.MISSING_OR_BROKEN) => "MISSING / BROKEN",
                _ => throw new InvalidDataException($"Unknown diagnostic filter '{filter}'.")
            };
        }

        /// <summary>
        /// Reports REQUIRED only when decoding is the primary reason; a secondary decoder reason
        /// still gives NOT_CURRENT_BLOCKER.
        /// </summary>
        public static string DecoderState(DevRoomAssetRecord record)
        {
            return Classify(record).primary_reason == nameof(DevRoomDiagnosticReason.DECODER_REQUIRED)
                ? "REQUIRED"
                : "NOT_CURRENT_BLOCKER";
        }

        /// <summary>
        /// Reads only the flag, so unlike the Classify-based helpers it accepts resolved records.
        /// </summary>
        public static string UnityReadyState(DevRoomAssetRecord record)
        {
            return record.placeholder_required ? "NOT_UNITY_READY" : "UNITY_READY";
        }

        public static string RuntimeBehaviorState(DevRoomAssetRecord record)
        {
            return Classify(record).primary_reason == nameof(DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED)
                ? "REQUIRED"
                : "NOT_CURRENT_BLOCKER";
        }

        public static string RenderState(DevRoomAssetRecord record)
        {
            return record.placeholder_required ? "NOT_VALIDATED" : "VALIDATED";
        }

        public static string SemanticState(DevRoomAssetRecord record)
        {
            return record.placeholder_required ? "UNVERIFIED" : "VERIFIED";
        }

        public static string PreviewAuthority(DevRoomAssetRecord record)
        {
            // UNVERIFIED needs both an unresolved record and a non-blank staged project path;
            // otherwise NONE.
            return record.placeholder_required && !string.IsNullOrWhiteSpace(record.staged_asset_project_path)
                ? "UNVERIFIED"
                : "NONE";
        }

        /// <summary>
        /// Chooses a lane from the primary reason alone. Render validation and missing-or-broken
        /// primaries fall through to the final RENDER VALIDATION return.
        /// </summary>
        public static string RecommendedFutureLane(DevRoomAssetRecord record)
        {
            var classification = Classify(record);
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.COLLISION_OR_INTERACTION_RECORD))
            {
                return "COLLISION / INTERACTION";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.DECODER_REQUIRED))
            {
                return "TEXTURE / SPRITE DECODING";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.ANIMATION_VALIDATION_REQUIRED))
            {
                return "ANIMATION";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.AUDIO_VALIDATION_REQUIRED))
            {
                return "AUDIO";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.PRIVATE_SOURCE_ONLY))
            {
                return "PRIVATE-SOURCE RESTRICTION";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED))
            {
                return "SEMANTIC RESEARCH";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED))
            {
                // Runtime lanes split on parent_group_id: actors, items, and everything else as
                // quest or data runtime.
                if (record.parent_group_id == "FAM-ACTOR")
                {
                    return "NPC / MONSTER RUNTIME";
                }
                return record.parent_group_id == "FAM-ITEM"
                    ? "ITEM / EQUIPMENT RUNTIME"
                    : "QUEST / DATA RUNTIME";
            }
            if (classification.primary_reason == nameof(DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE))
            {
                // Environment visuals route to geometry work; actor and item visuals route to
                // render validation.
                return record.parent_group_id == "FAM-ENV"
                    ? "MODEL / GEOMETRY REPRESENTATION"
                    : "RENDER VALIDATION";
            }
            return "RENDER VALIDATION";
        }

        public static void RequireKnownFilter(string filter)
        {
            // Exact ordinal match only: a lowercase or padded name is rejected with
            // InvalidDataException.
            if (!OrderedFilters.Contains(filter, StringComparer.Ordinal))
            {
                throw new InvalidDataException($"Unknown diagnostic filter '{filter}'.");
            }
        }

        private static DevRoomDiagnosticReason PrimaryReason(
            DevRoomAssetRecord record,
            DevRoomPlaceholderClass placeholderClass)
        {
            // The interaction family overrides the placeholder class entirely.
            if (string.Equals(record.family_id, "FAM-DATA-INTERACTION", StringComparison.Ordinal))
            {
                return DevRoomDiagnosticReason.COLLISION_OR_INTERACTION_RECORD;
            }

            return placeholderClass switch
            {
                DevRoomPlaceholderClass.MISSING_UNITY_READY_ASSET =>
                    DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE,
                DevRoomPlaceholderClass.MISSING_DECODED_ASSET =>
                    DevRoomDiagnosticReason.DECODER_REQUIRED,
                DevRoomPlaceholderClass.FORMAT_BOUNDED =>
                    DevRoomDiagnosticReason.DECODER_REQUIRED,
                DevRoomPlaceholderClass.PRIVATE_SOURCE_ONLY =>
                    DevRoomDiagnosticReason.PRIVATE_SOURCE_ONLY,
                DevRoomPlaceholderClass.RUNTIME_BEHAVIOR_REQUIRED =>
                    DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED,
                DevRoomPlaceholderClass.RENDER_VALIDATION_REQUIRED =>
                    IsVisualFamily(record)
                        ? DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE
                        : DevRoomDiagnosticReason.RENDER_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.ANIMATION_VALIDATION_REQUIRED =>
                    DevRoomDiagnosticReason.ANIMATION_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.AUDIO_VALIDATION_REQUIRED =>
                    DevRoomDiagnosticReason.AUDIO_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.MISSING_OR_BROKEN =>
                    DevRoomDiagnosticReason.MISSING_OR_BROKEN,
                _ => DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED
            };
        }

        /// <summary>
        /// Same mapping as PrimaryReason except render validation always maps to
        /// RENDER_VALIDATION_REQUIRED regardless of family; used only for interaction records'
        /// secondary reasons.
        /// </summary>
        private static DevRoomDiagnosticReason ReasonForPlaceholderClass(
            DevRoomPlaceholderClass placeholderClass)
        {
            return placeholderClass switch
            {
                DevRoomPlaceholderClass.MISSING_UNITY_READY_ASSET =>
                    DevRoomDiagnosticReason.UNVERIFIED_VISUAL_CANDIDATE,
                DevRoomPlaceholderClass.MISSING_DECODED_ASSET =>
                    DevRoomDiagnosticReason.DECODER_REQUIRED,
                DevRoomPlaceholderClass.FORMAT_BOUNDED =>
                    DevRoomDiagnosticReason.DECODER_REQUIRED,
                DevRoomPlaceholderClass.PRIVATE_SOURCE_ONLY =>
                    DevRoomDiagnosticReason.PRIVATE_SOURCE_ONLY,
                DevRoomPlaceholderClass.RUNTIME_BEHAVIOR_REQUIRED =>
                    DevRoomDiagnosticReason.RUNTIME_BEHAVIOR_REQUIRED,
                DevRoomPlaceholderClass.RENDER_VALIDATION_REQUIRED =>
                    DevRoomDiagnosticReason.RENDER_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.ANIMATION_VALIDATION_REQUIRED =>
                    DevRoomDiagnosticReason.ANIMATION_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.AUDIO_VALIDATION_REQUIRED =>
                    DevRoomDiagnosticReason.AUDIO_VALIDATION_REQUIRED,
                DevRoomPlaceholderClass.MISSING_OR_BROKEN =>
                    DevRoomDiagnosticReason.MISSING_OR_BROKEN,
                _ => DevRoomDiagnosticReason.SEMANTIC_VALIDATION_REQUIRED
            };
        }

        /// <summary>
        /// Ordinal match on parent_group_id for the three visual families.
        /// </summary>
        private static bool IsVisualFamily(DevRoomAssetRecord record)
        {
            return string.Equals(record.parent_group_id, "FAM-ENV", StringComparison.Ordinal) ||
                string.Equals(record.parent_group_id, "FAM-ACTOR", StringComparison.Ordinal) ||
                string.Equals(record.parent_group_id, "FAM-ITEM", StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds the reason's enum name unless it equals the primary, so a primary reason never also
        /// appears as secondary.
        /// </summary>
        private static void Add(
            ICollection<string> values,
            DevRoomDiagnosticReason reason,
            DevRoomDiagnosticReason primary)
        {
            if (reason != primary)
            {
                values.Add(reason.ToString());
            }
        }
    }
}
