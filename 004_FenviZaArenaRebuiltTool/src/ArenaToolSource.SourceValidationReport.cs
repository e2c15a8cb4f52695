// Repeat of SourceValidationReport in ArenaSourceValidator.cs; kept out of the build (see README).
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// JSON report of a source validation run, serialized under the snake_case names given by each
/// JsonPropertyName attribute.
/// </summary>
public sealed class SourceValidationReport
{
    /// <summary>
    /// Unlike the other strings, this one starts out set, to the constant that names this report's
    /// schema.
    /// </summary>
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } =
        "ARENA_REBUILT_0_9_0_SOURCE_VALIDATION_RESULTS_V01";
    /// <summary>
    /// Empty until set, so a report that is never filled serializes with an empty result rather
    /// than a pass or fail value.
    /// </summary>
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("source_directory")] public string SourceDirectory { get; set; } = string.Empty;
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    /// <summary>
    /// Counts default to zero and the flag to false; each expected count pairs with a valid count
    /// for the same kind of item.
    /// </summary>
    [JsonPropertyName("selected_files_expected")] public int SelectedFilesExpected { get; set; }
    [JsonPropertyName("selected_files_valid")] public int SelectedFilesValid { get; set; }
    [JsonPropertyName("bsa_records_expected")] public int BsaRecordsExpected { get; set; }
    [JsonPropertyName("bsa_records_valid")] public int BsaRecordsValid { get; set; }
    [JsonPropertyName("missing_files")] public int MissingFiles { get; set; }
    [JsonPropertyName("file_hash_mismatches")] public int FileHashMismatches { get; set; }
    [JsonPropertyName("file_size_mismatches")] public int FileSizeMismatches { get; set; }
    [JsonPropertyName("bsa_record_hash_mismatches")] public int BsaRecordHashMismatches { get; set; }
    [JsonPropertyName("bsa_record_bounds_failures")] public int BsaRecordBoundsFailures { get; set; }
    [JsonPropertyName("source_metadata_changed_during_validation")] public int SourceMetadataChangedDuringValidation { get; set; }
    /// <summary>
    /// Starts as an empty list, so it serializes as [] rather than null.
    /// </summary>
    [JsonPropertyName("issues")] public List<SourceValidationIssue> Issues { get; set; } = [];
}
