using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// A runtime content id carried by a target, with the normalized hash it must have.
/// </summary>
public sealed class PublicHydrationRuntimeReference
{
    [JsonPropertyName("runtime_content_id")] public string RuntimeContentId { get; set; } = string.Empty;
    [JsonPropertyName("normalized_hash")] public string NormalizedHash { get; set; } = string.Empty;
}
