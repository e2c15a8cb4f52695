using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One file in the hydrated store, by '/'-separated path relative to the store, with size and hash.
/// </summary>
public sealed class HydratedArtifact
{
    [JsonPropertyName("relative_path")] public string RelativePath { get; set; } = string.Empty;
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
}
