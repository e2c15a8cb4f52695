using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Bootstrap;

/// <summary>
/// What validation, preparation and the prepared-state check report. Result is "PASS" or "FAIL";
/// a failure carries its reason in Error as "ExceptionType:CODE". The JsonPropertyName attributes
/// fix the snake_case keys the console modes print.
/// </summary>
internal sealed class DirectSourcePreparationReport
{
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("disposition")] public string Disposition { get; set; } = string.Empty;
    /// <summary>
    /// The string? properties start as null, unlike the empty-string ones, so a report printed
    /// before they are set shows them as null.
    /// </summary>
    [JsonPropertyName("prepared_state")] public string? PreparedState { get; set; }
    [JsonPropertyName("prepared_state_error")] public string? PreparedStateError { get; set; }
    [JsonPropertyName("package_root")] public string PackageRoot { get; set; } = string.Empty;
    [JsonPropertyName("runtime_root")] public string RuntimeRoot { get; set; } = string.Empty;
    [JsonPropertyName("original_source_root")] public string? OriginalSourceRoot { get; set; }
    [JsonPropertyName("external_source_root")] public string? ExternalSourceRoot { get; set; }
    [JsonPropertyName("on_demand_cache_root")] public string? OnDemandCacheRoot { get; set; }
    [JsonPropertyName("source_session_identity")] public string? SourceSessionIdentity { get; set; }
    [JsonPropertyName("source_files")] public int SourceFiles { get; set; }
    [JsonPropertyName("source_bytes")] public long SourceBytes { get; set; }
    /// <summary>
    /// Comparing expected with completed shows how far validation got before a failure.
    /// </summary>
    [JsonPropertyName("validation_checks_expected")] public int ValidationChecksExpected { get; set; }
    [JsonPropertyName("validation_checks_completed")] public int ValidationChecksCompleted { get; set; }
    [JsonPropertyName("total_milliseconds")] public long TotalMilliseconds { get; set; }
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    [JsonPropertyName("source_modified")] public bool SourceModified { get; set; }
    [JsonPropertyName("prehydrated_content_used")] public bool PrehydratedContentUsed { get; set; }
    [JsonPropertyName("permanently_deleted")] public int PermanentlyDeleted { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
