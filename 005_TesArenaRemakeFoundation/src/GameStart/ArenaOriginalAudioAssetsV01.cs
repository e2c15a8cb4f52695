/*
 * Data classes for a catalog of audio assets. They cover decoded audio files with checksums and
 * loop points, music contexts, selector tables tied to a source INF file, and bindings of maps and
 * events to those tables. Every property has a fixed snake_case JSON name through
 * JsonPropertyName, so System.Text.Json uses these names whatever naming policy is configured.
 * String properties start as empty and Selectors starts as an empty list, so fields missing from
 * the JSON deserialize to empty values rather than null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// Each entry pairs a source file and its hash with the decoded output's name, hash, byte
    /// length and duration.
    /// </summary>
    public sealed class ArenaOriginalAudioAssetV01
    {
        [JsonPropertyName("source_name")] public string SourceName { get; set; } = "";
        [JsonPropertyName("source_sha256")] public string SourceSha256 { get; set; } = "";
        [JsonPropertyName("decoded_sha256")] public string DecodedSha256 { get; set; } = "";
        [JsonPropertyName("decoded_name")] public string DecodedName { get; set; } = "";
        [JsonPropertyName("decoded_length")] public long DecodedLength { get; set; }
        [JsonPropertyName("decoded_duration_seconds")] public double DecodedDurationSeconds { get; set; }
        /// <summary>
        /// These are nullable so that an absent loop point stays null and is not confused with a
        /// loop at 0 seconds.
        /// </summary>
        [JsonPropertyName("source_loop_start_seconds")] public double? SourceLoopStartSeconds { get; set; }
        [JsonPropertyName("source_loop_end_seconds")] public double? SourceLoopEndSeconds { get; set; }
        [JsonPropertyName("source_loop_policy")] public string SourceLoopPolicy { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
        [JsonPropertyName("channel")] public string Channel { get; set; } = "";
        [JsonPropertyName("context_or_event")] public string ContextOrEvent { get; set; } = "";
        [JsonPropertyName("disposition")] public string Disposition { get; set; } = "";
    }

    /// <summary>
    /// Connects a context id to a source audio name and a resource name.
    /// </summary>
    public sealed class ArenaOriginalAudioMusicContextV01
    {
        [JsonPropertyName("context_id")] public string ContextId { get; set; } = "";
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
    }

    /// <summary>
    /// Pairs an integer selector with a source audio name and a resource name.
    /// </summary>
    public sealed class ArenaOriginalAudioSoundSelectorV01
    {
        [JsonPropertyName("selector")] public int Selector { get; set; }
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
    }

    /// <summary>
    /// The INF name and its SHA-256 are stored together with the selectors taken from it.
    /// </summary>
    public sealed class ArenaOriginalAudioSoundTableV01
    {
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
        [JsonPropertyName("product_binding_disposition")]
        public string ProductBindingDisposition { get; set; } = "";
        /// <summary>
        /// Initialized to an empty list so that a missing "selectors" field leaves it empty rather
        /// than null.
        /// </summary>
        [JsonPropertyName("selectors")]
        public List<ArenaOriginalAudioSoundSelectorV01> Selectors { get; set; } = new();
    }

    /// <summary>
    /// Binds a map and level to a source INF and its hash, using the same field names as the sound
    /// table.
    /// </summary>
    public sealed class ArenaOriginalAudioMapSoundTableBindingV01
    {
        [JsonPropertyName("map_id")] public string MapId { get; set; } = "";
        [JsonPropertyName("map_family")] public string MapFamily { get; set; } = "";
        [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
    }

    /// <summary>
    /// A placed event combines a map, level, anchor id, integer x and y coordinates, and a selector
    /// with its INF, audio and resource names.
    /// </summary>
    public sealed class ArenaOriginalAudioTriggerBindingV01
    {
        [JsonPropertyName("event_id")] public string EventId { get; set; } = "";
        [JsonPropertyName("map_id")] public string MapId { get; set; } = "";
        [JsonPropertyName("map_family")] public string MapFamily { get; set; } = "";
        [JsonPropertyName("level_id")] public string LevelId { get; set; } = "";
        [JsonPropertyName("source_anchor_id")] public string SourceAnchorId { get; set; } = "";
        /// <summary>
        /// X, Y and SourceSelector are ints and default to 0 when absent from the JSON.
        /// </summary>
        [JsonPropertyName("x")] public int X { get; set; }
        [JsonPropertyName("y")] public int Y { get; set; }
        [JsonPropertyName("source_selector")] public int SourceSelector { get; set; }
        [JsonPropertyName("source_inf")] public string SourceInf { get; set; } = "";
        [JsonPropertyName("source_inf_sha256")] public string SourceInfSha256 { get; set; } = "";
        [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        [JsonPropertyName("resource_name")] public string ResourceName { get; set; } = "";
        [JsonPropertyName("disposition")] public string Disposition { get; set; } = "";
    }
}
