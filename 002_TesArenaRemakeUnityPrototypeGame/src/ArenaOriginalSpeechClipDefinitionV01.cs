/*
 * Holds one speech clip's metadata and maps each property to a snake_case JSON key through
 * System.Text.Json attributes.
 */
using System.Text.Json.Serialization;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// String properties start as empty strings, so a key missing from the JSON leaves "" rather
    /// than null.
    /// </summary>
    public sealed class ArenaOriginalSpeechClipDefinitionV01
    {
        [JsonPropertyName("clip_name")]
        public string ClipName { get; set; } = "";

        [JsonPropertyName("source_name")]
        public string SourceName { get; set; } = "";

        [JsonPropertyName("source_sha256")]
        public string SourceSha256 { get; set; } = "";

        /// <summary>
        /// Numeric properties have no initializer and stay zero when their key is absent from the
        /// JSON.
        /// </summary>
        [JsonPropertyName("source_duration_seconds")]
        public double SourceDurationSeconds { get; set; }

        [JsonPropertyName("decoded_sha256")]
        public string DecodedSha256 { get; set; } = "";

        [JsonPropertyName("decoded_duration_seconds")]
        public double DecodedDurationSeconds { get; set; }

        [JsonPropertyName("decoded_sample_count")]
        public int DecodedSampleCount { get; set; }

        [JsonPropertyName("decoded_sample_rate")]
        public int DecodedSampleRate { get; set; }

        [JsonPropertyName("decoded_channels")]
        public int DecodedChannels { get; set; }

        [JsonPropertyName("resource_name")]
        public string ResourceName { get; set; } = "";
    }
}
