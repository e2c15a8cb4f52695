using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Pins the source manifest, runtime registry and target manifest by SHA-256 and sets the allowed
/// number of unresolved ids and hash mismatches (both must be zero).
/// </summary>
public sealed class PublicHydrationVerificationContract
{
    [JsonPropertyName("source_manifest_sha256")] public string SourceManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("runtime_registry_sha256")] public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    [JsonPropertyName("target_manifest_sha256")] public string TargetManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("unresolved_required_ids_allowed")] public int UnresolvedRequiredIdsAllowed { get; set; }
    [JsonPropertyName("normalized_hash_mismatches_allowed")] public int NormalizedHashMismatchesAllowed { get; set; }
}
