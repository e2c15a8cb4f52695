using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// The hydration contract: how many runtime content ids must be resolved, and the pinned hashes of
/// the three manifests it is paired with (in Verification).
/// </summary>
public sealed class PublicContentHydrationRequirements
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("required_runtime_content_ids")] public int RequiredRuntimeContentIds { get; set; }
    [JsonPropertyName("hydrate_or_import_runtime_content_ids")] public int HydrateOrImportRuntimeContentIds { get; set; }
    [JsonPropertyName("engine_or_tds_runtime_content_ids")] public int EngineOrTdsRuntimeContentIds { get; set; }
    [JsonPropertyName("source_read_only")] public bool SourceReadOnly { get; set; }
    [JsonPropertyName("verification")] public PublicHydrationVerificationContract Verification { get; set; } = new();
}
