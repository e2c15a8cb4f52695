using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One runtime content id: whether it is required, whether it is hydrated, and the normalized hash
/// and target path its hydrated form must have.
/// </summary>
public sealed class PublicRuntimeContentRow
{
    [JsonPropertyName("runtime_content_id")] public string RuntimeContentId { get; set; } = string.Empty;
    [JsonPropertyName("required_optional")] public string RequiredOptional { get; set; } = string.Empty;
    [JsonPropertyName("hydration_required")] public bool HydrationRequired { get; set; }
    [JsonPropertyName("distribution_action")] public string DistributionAction { get; set; } = string.Empty;
    [JsonPropertyName("domain")] public string Domain { get; set; } = string.Empty;
    [JsonPropertyName("normalized_hash")] public string NormalizedHash { get; set; } = string.Empty;
    [JsonPropertyName("target_hydrated_content_id_path")] public string TargetHydratedContentIdPath { get; set; } = string.Empty;
}
