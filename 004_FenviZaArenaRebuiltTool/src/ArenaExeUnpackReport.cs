using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Result of unpack-acd: the source executable's identity, whether it was PKLITE-packed and how it
/// was decoded, and the written load image.
/// </summary>
public sealed class ArenaExeUnpackReport
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = "ARENA_REBUILT_0_9_0_ACD_UNPACK_RESULTS_V01";
    [JsonPropertyName("result")] public string Result { get; set; } = string.Empty;
    [JsonPropertyName("source_path")] public string SourcePath { get; set; } = string.Empty;
    [JsonPropertyName("source_bytes")] public long SourceBytes { get; set; }
    [JsonPropertyName("source_sha256")] public string SourceSha256 { get; set; } = string.Empty;
    [JsonPropertyName("source_packed")] public bool SourcePacked { get; set; }
    [JsonPropertyName("decoder")] public string Decoder { get; set; } = string.Empty;
    [JsonPropertyName("output_path")] public string OutputPath { get; set; } = string.Empty;
    [JsonPropertyName("output_bytes")] public long OutputBytes { get; set; }
    [JsonPropertyName("output_sha256")] public string OutputSha256 { get; set; } = string.Empty;
}
