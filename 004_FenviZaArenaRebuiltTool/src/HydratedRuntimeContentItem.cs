using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One produced content id: its normalized hash, its target and the store files that hold it.
/// </summary>
public sealed class HydratedRuntimeContentItem
{
    [JsonPropertyName("runtime_content_id")] public string RuntimeContentId { get; set; } = string.Empty;
    [JsonPropertyName("normalized_hash")] public string NormalizedHash { get; set; } = string.Empty;
    [JsonPropertyName("target_hydrated_content_id_path")] public string TargetHydratedContentIdPath { get; set; } = string.Empty;
    [JsonPropertyName("artifact_relative_paths")] public List<string> ArtifactRelativePaths { get; set; } = [];
}
