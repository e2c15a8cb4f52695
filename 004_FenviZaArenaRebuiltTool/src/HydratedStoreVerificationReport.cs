using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Result of checking a hydrated store against the runtime registry and target manifest. PASS
/// needs every hydrated content id resolved with its pinned normalized hash and every artifact file
/// present with its recorded size and hash. BLOCKED means no store is installed at all.
/// </summary>
public sealed class HydratedStoreVerificationReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATED_STORE_VERIFICATION_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("store_directory")] public string StoreDirectory { get; set; } = string.Empty;
    [JsonPropertyName("transaction_id")] public string TransactionId { get; set; } = string.Empty;
    [JsonPropertyName("expected_required_hydrated_content_ids")] public int ExpectedRequiredHydratedContentIds { get; set; }
    [JsonPropertyName("verified_required_hydrated_content_ids")] public int VerifiedRequiredHydratedContentIds { get; set; }
    [JsonPropertyName("unresolved_required_ids")] public int UnresolvedRequiredIds { get; set; }
    [JsonPropertyName("normalized_hash_mismatches")] public int NormalizedHashMismatches { get; set; }
    [JsonPropertyName("artifact_failures")] public int ArtifactFailures { get; set; }
    [JsonPropertyName("error")] public string Error { get; set; } = string.Empty;
}
