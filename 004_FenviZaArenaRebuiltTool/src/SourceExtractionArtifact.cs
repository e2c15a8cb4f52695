using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// One file written by extract-source: what it is, the source item it came from, and its path,
/// size and hash under the output folder.
/// </summary>
public sealed class SourceExtractionArtifact
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("source_identity")] public string SourceIdentity { get; set; } = string.Empty;
    [JsonPropertyName("output_relative_path")] public string OutputRelativePath { get; set; } = string.Empty;
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = string.Empty;
}
