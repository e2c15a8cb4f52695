/*
 * Checks that asset records point at project paths under one fixed staged prefix, and derives
 * readable blocker and next-validation text for placeholder assets. The resolver turns backslashes
 * into forward slashes, rejects rooted or parent-traversing paths, and requires something after
 * the prefix; the Require variant throws instead of returning false. The policy takes the first
 * non-blank entry of a record's blocker or validation array, and otherwise falls back to the
 * placeholder class or to a fixed action for each class.
 */
using System;
using System.IO;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    /// <summary>
    /// Resolves only approved staged asset paths.
    /// </summary>
    public static class DevRoomAssetResolver
    {
        public const string ApprovedStagedAssetPrefix = "Assets/DevRoom/PrivateStagedAssets/";

        public static bool IsApprovedStagedProjectPath(string projectPath)
        {
            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return false;
            }

            // Slashes are normalized before any check, so
            // "Assets\DevRoom\PrivateStagedAssets\a.png" matches the forward-slash prefix under
            // ordinal comparison.
            var normalized = projectPath.Replace('\\', '/');
            // "../" and "/.." catch parent segments wherever they appear, so
            // "Assets/DevRoom/PrivateStagedAssets/../x" is rejected; any segment starting with
            // ".." is rejected too.
            if (Path.IsPathRooted(normalized) || normalized.Contains("../", StringComparison.Ordinal) || normalized.Contains("/..", StringComparison.Ordinal))
            {
                return false;
            }

            // The length test rejects the bare prefix itself, so a path must name something inside
            // the staged folder.
            return normalized.StartsWith(ApprovedStagedAssetPrefix, StringComparison.Ordinal) && normalized.Length > ApprovedStagedAssetPrefix.Length;
        }

        public static string RequireApprovedStagedProjectPath(DevRoomAssetRecord record)
        {
            if (!IsApprovedStagedProjectPath(record.staged_asset_project_path))
            {
                throw new InvalidDataException("Asset '" + record.asset_id + "' does not resolve to an approved staged project path.");
            }
            // Returns the same normalized form that passed the check, not the raw record value.
            return record.staged_asset_project_path.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Keeps placeholder classification distinct from the readable blocker and next validation.
    /// </summary>
    public static class DevRoomPlaceholderPolicy
    {
        public static DevRoomPlaceholderClass ParseClass(string value)
        {
            DevRoomPlaceholderClass parsed;
            // Matching is case-sensitive, and a null or unrecognized name throws instead of
            // defaulting.
            if (!Enum.TryParse(value, false, out parsed))
            {
                throw new InvalidDataException("Unknown Dev Room placeholder class '" + value + "'.");
            }
            return parsed;
        }

        public static string ExactBlocker(DevRoomAssetRecord record)
        {
            // Only the first entry is consulted: a blank first entry falls through even if later
            // entries have text.
            if (record.blocker_summary != null && record.blocker_summary.Length > 0 && !string.IsNullOrWhiteSpace(record.blocker_summary[0]))
            {
                return record.blocker_summary[0];
            }
            // The fallback returns the raw placeholder_class string unparsed, and "NONE" for
            // records that need no placeholder.
            return record.placeholder_required ? record.placeholder_class : "NONE";
        }

        public static string ExpectedNextValidation(DevRoomAssetRecord record)
        {
            if (record.validation_requirements != null && record.validation_requirements.Length > 0 && !string.IsNullOrWhiteSpace(record.validation_requirements[0]))
            {
                return record.validation_requirements[0];
            }

            // placeholder_required is not checked here, so any record without validation
            // requirements must carry a parseable class or this throws; parsed values with no
            // listed case yield "NONE".
            switch (ParseClass(record.placeholder_class))
            {
                case DevRoomPlaceholderClass.MISSING_UNITY_READY_ASSET:
                    return "CREATE_OR_APPROVE_UNITY_READY_DERIVATIVE";
                case DevRoomPlaceholderClass.MISSING_DECODED_ASSET:
                    return "DECODE_SOURCE_ASSET";
                case DevRoomPlaceholderClass.PRIVATE_SOURCE_ONLY:
                    return "CREATE_SOURCE_SAFE_DERIVATIVE";
                case DevRoomPlaceholderClass.FORMAT_BOUNDED:
                    return "RESOLVE_FORMAT_BOUNDARY";
                case DevRoomPlaceholderClass.RUNTIME_BEHAVIOR_REQUIRED:
                    return "VALIDATE_RUNTIME_BEHAVIOR";
                case DevRoomPlaceholderClass.RENDER_VALIDATION_REQUIRED:
                    return "RENDER_OUTPUT_AGAINST_ACCEPTED_AUTHORITY";
                case DevRoomPlaceholderClass.ANIMATION_VALIDATION_REQUIRED:
                    return "VALIDATE_FRAME_ORDER_RATE_AND_PIVOT";
                case DevRoomPlaceholderClass.AUDIO_VALIDATION_REQUIRED:
                    return "VALIDATE_AUDIO_DECODE_AND_PLAYBACK_BINDING";
                case DevRoomPlaceholderClass.MISSING_OR_BROKEN:
                    return "REPAIR_OR_RECLASSIFY_ASSET";
                default:
                    return "NONE";
            }
        }
    }
}
