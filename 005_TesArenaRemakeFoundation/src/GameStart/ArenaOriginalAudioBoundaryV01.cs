/*
 * Plain records, without methods, for System.Text.Json, each property mapped to a snake_case key
 * by JsonPropertyName. They describe audio assets, music contexts, sound tables of numbered
 * selectors, bindings from maps and levels to a source INF, and event triggers at map coordinates.
 * String properties start as "" and the list starts empty, so a missing key leaves an empty value
 * rather than null. An explicit JSON null still sets null.
 */
using System.Collections.Generic;
using System.Security;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// One record per asset, carrying both the source file's SHA-256 and that of its decoded
    /// output, plus the decoded length and duration.
    /// </summary>
    public sealed class ArenaOriginalAudioAssetV01
    {
        [JsonPropertyName("source_name")] public string SourceName { get; set; } = "";
        [JsonPropertyName("source_sha256")] public string SourceSha256 { get; set; } = "";
        [JsonPropertyName("decoded_sha256")] public string DecodedSha256 { get; set; } = "";
        [JsonPropertyName("decoded_length")] public long DecodedLength { get; set; }
        [JsonPropertyName("decoded_duration_seconds")] public double DecodedDurationSeconds { get; set; }
        [JsonPropertyName("decoded_name")] public string DecodedName { get; set; } = "";
        [JsonPropertyName("source_loop_policy")] public string SourceLoopPolicy { get; set; } = "";
        /// <summary>
        /// Nullable, so an absent or null key stays null and is distinguishable from a loop point
        /// at zero seconds.
        /// </summary>
        [JsonPropertyName("source_loop_start_seconds")] public double? SourceLoopStartSeconds { get; set; }
        [JsonPropertyName("source_loop_end_seconds")] public double? SourceLoopEndSeconds { get; set; }
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
        [JsonPropertyName("context_or_event")] public string ContextOrEvent { get; set; } = "";
        [JsonPropertyName("disposition")] public string Disposition { get; set; } = "";
    }

    /// <summary>
    /// Ties a context id to a source audio file and a resource name.
    /// </summary>
    public sealed class ArenaOriginalAudioMusicContextV01
    {
        [JsonPropertyName("context_id")] public string ContextId { get; set; } = "";
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
    }

    public sealed class ArenaOriginalAudioSoundSelectorV01
    {
        /// <summary>
        /// An int with no nullable form, so a missing key reads as 0.
        /// </summary>
        [JsonPropertyName("selector")] public int Selector { get; set; }
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
    }

    public sealed class ArenaOriginalAudioSoundTableV01
    {
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
        [JsonPropertyName("product_binding_disposition")] public string ProductBindingDisposition { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a table without "selectors" deserializes with zero entries.
        /// </summary>
        [JsonPropertyName("selectors")] public List<ArenaOriginalAudioSoundSelectorV01> Selectors { get; set; } = new List<ArenaOriginalAudioSoundSelectorV01>();
    }

    /// <summary>
    /// Names a map, its family and level, and the INF file with its hash.
    /// </summary>
    public sealed class ArenaOriginalAudioMapSoundTableBindingV01
    {
        [JsonPropertyName("map_id")] public string MapId { get; set; } = "";
        [JsonPropertyName("map_family")] public string MapFamily { get; set; } = "";
        [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
    }

    public sealed class ArenaOriginalAudioTriggerBindingV01
    {
        [JsonPropertyName("event_id")] public string EventId { get; set; } = "";
        [JsonPropertyName("map_id")] public string MapId { get; set; } = "";
        [JsonPropertyName("map_family")] public string MapFamily { get; set; } = "";
        [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
        /// <summary>
        /// Both coordinates default to 0 when absent, so (0,0) cannot be told apart from missing
        /// data.
        /// </summary>
        [JsonPropertyName("x")] public int X { get; set; }
        [JsonPropertyName("y")] public int Y { get; set; }
        /// <summary>
        /// An int, so a missing "source_selector" key also reads as 0.
        /// </summary>
        [JsonPropertyName("source_selector")] public int SourceSelector { get; set; }
        [JsonPropertyName("source_anchor_id")] public string SourceAnchorId { get; set; } = "";
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
        [JsonPropertyName("disposition")] public string Disposition { get; set; } = "";
    }
}
