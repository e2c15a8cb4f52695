using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Written by the builder into the staged store as hydrated-materialization.json: the content ids
/// it produced, the files that hold them, and the hashes of the manifests it worked from.
/// </summary>
public sealed class HydratedMaterializationManifest
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_HYDRATED_MATERIALIZATION_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("transaction_id")] public string TransactionId { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("source_manifest_sha256")] public string SourceManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("runtime_registry_sha256")] public string RuntimeRegistrySha256 { get; set; } = string.Empty;
    [JsonPropertyName("target_manifest_sha256")] public string TargetManifestSha256 { get; set; } = string.Empty;
    [JsonPropertyName("runtime_content_items")] public List<HydratedRuntimeContentItem> RuntimeContentItems { get; set; } = [];
    [JsonPropertyName("artifacts")] public List<HydratedArtifact> Artifacts { get; set; } = [];
}
