using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One expected record within the BSA archive: its position, length, decoding and expected SHA-256.
/// The JsonPropertyName attributes fix the snake_case keys, so renaming a property does not change
/// the file format.
/// </summary>
public sealed class BsaRecordRequirement
{
    [JsonPropertyName("record_index")] public int RecordIndex { get; set; }
    [JsonPropertyName("record_name")] public string RecordName { get; set; } = string.Empty;
    [JsonPropertyName("record_offset")] public long RecordOffset { get; set; }
    [JsonPropertyName("record_length")] public int RecordLength { get; set; }
    [JsonPropertyName("compressed")] public bool Compressed { get; set; }
    [JsonPropertyName("decoder_id")] public string DecoderId { get; set; } = string.Empty;
    [JsonPropertyName("domain")] public string Domain { get; set; } = string.Empty;
    [JsonPropertyName("source_record_id")] public string SourceRecordId { get; set; } = string.Empty;
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// Positional record, so its JSON keys come from the parameter names under JsonFile.Options rather
/// than from explicit attributes.
/// </summary>
public sealed record SourceCandidate(string DetectionMethod, string SubmittedPath,
    string ArenaDirectory, bool GlobalBsaPresent, string Status);

public sealed class SourceDiscoveryReport
{
    /// <summary>
    /// The schema id defaults on construction, so every serialized report carries it unless it is
    /// overwritten.
    /// </summary>
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } =
        "ARENA_REBUILT_0_9_0_SOURCE_DISCOVERY_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("candidate_count")] public int CandidateCount { get; set; }
    [JsonPropertyName("candidates")] public List<SourceCandidate> Candidates { get; set; } = [];
}

public sealed class SourceValidationIssue
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("identity")] public string Identity { get; set; } = string.Empty;
    [JsonPropertyName("expected")] public string Expected { get; set; } = string.Empty;
    [JsonPropertyName("actual")] public string Actual { get; set; } = string.Empty;
}

public sealed class ToolSelfTestReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } =
        "ARENA_REBUILT_0_9_0_TOOL_SELF_TEST_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("positive_validation")] public string PositiveValidation { get; set; } = string.Empty;
    [JsonPropertyName("negative_hash_rejection")] public string NegativeHashRejection { get; set; } = string.Empty;
    [JsonPropertyName("root_and_arena_directory_detection")] public string RootAndArenaDirectoryDetection { get; set; } = string.Empty;
    [JsonPropertyName("source_metadata_unchanged")] public string SourceMetadataUnchanged { get; set; } = string.Empty;
    /// <summary>
    /// Path of the test root kept after the self-test ends.
    /// </summary>
    [JsonPropertyName("retained_test_root")] public string RetainedTestRoot { get; set; } = string.Empty;
}
