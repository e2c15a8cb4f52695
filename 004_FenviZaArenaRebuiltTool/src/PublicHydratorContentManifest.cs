using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// The targets the hydrator produces; each names the runtime content ids it carries.
/// </summary>
public sealed class PublicHydratorContentManifest
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("target_count")] public int TargetCount { get; set; }
    [JsonPropertyName("targets")] public List<PublicHydrationTarget> Targets { get; set; } = [];
}
