using System.Text.Json.Serialization;

namespace FenviZa.ArenaRebuilt.Tool;

/// <summary>
/// Every runtime content id the game uses, with its counts; rows marked hydration_required are made
/// locally from the user's files, the others ship with the engine.
/// </summary>
public sealed class PublicRuntimeContentRegistry
{
    [JsonPropertyName("schema_id")] public string SchemaId { get; set; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("runtime_content_id_count")] public int RuntimeContentIdCount { get; set; }
    [JsonPropertyName("required_runtime_content_id_count")] public int RequiredRuntimeContentIdCount { get; set; }
    [JsonPropertyName("optional_runtime_content_id_count")] public int OptionalRuntimeContentIdCount { get; set; }
    [JsonPropertyName("rows")] public List<PublicRuntimeContentRow> Rows { get; set; } = [];
}
