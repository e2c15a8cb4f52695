/*
 * JSON shape of one entry in the hydrator target manifest. In HydratedStoreVerifier its runtime
 * references supply the normalized hash each content id is pinned to; where targets repeat an id,
 * the first reference wins.
 */
using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One hydrated target: a store path ("Hydrated/...") or a registry binding ("Registry:NAME").
/// </summary>
public sealed class PublicHydrationTarget
{
    [JsonPropertyName("target_hydrated_content_id_path")] public string TargetHydratedContentIdPath { get; set; } = string.Empty;
    [JsonPropertyName("target_kind")] public string TargetKind { get; set; } = string.Empty;
    [JsonPropertyName("distribution_action")] public string DistributionAction { get; set; } = string.Empty;
    [JsonPropertyName("required")] public bool Required { get; set; }
    [JsonPropertyName("runtime_references")] public List<PublicHydrationRuntimeReference> RuntimeReferences { get; set; } = [];
}
