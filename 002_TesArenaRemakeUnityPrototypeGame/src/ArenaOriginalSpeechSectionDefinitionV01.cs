using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// One voiced speech section of the original game (for example Ria's visions): the film it
    /// belongs to, the music under it and its voice clips in playing order. Deserialized from the
    /// speech registry JSON with the same snake_case keys as the clip definitions.
    /// </summary>
    public sealed class ArenaOriginalSpeechSectionDefinitionV01
    {
        [JsonPropertyName("section_id")]
        public string SectionId { get; set; } = "";

        [JsonPropertyName("speaker")]
        public string Speaker { get; set; } = "";

        [JsonPropertyName("film_source_name")]
        public string FilmSourceName { get; set; } = "";

        [JsonPropertyName("music_source_name")]
        public string MusicSourceName { get; set; } = "";

        [JsonPropertyName("decoded_duration_seconds")]
        public double DecodedDurationSeconds { get; set; }

        [JsonPropertyName("clips")]
        public List<ArenaOriginalSpeechClipDefinitionV01> Clips { get; set; } = new();

        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(SectionId))
                throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_ID_MISSING");
            if (Clips == null || Clips.Count == 0 || Clips.Any(clip => clip == null || string.IsNullOrWhiteSpace(clip.ClipName)))
                throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_CLIPS_MISSING:" + SectionId);
            if (Clips.Any(clip => clip.DecodedDurationSeconds <= 0) || DecodedDurationSeconds <= 0)
                throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_DURATION_INVALID:" + SectionId);
        }

        /// <summary>
        /// How long each of pageCount subtitle pages stays up. With one page per clip the pages
        /// follow the clips; otherwise the section's length is shared out evenly.
        /// </summary>
        public IReadOnlyList<double> ResolveSubtitleCueDurations(int pageCount)
        {
            if (pageCount <= 0) return Array.Empty<double>();
            if (Clips != null && Clips.Count == pageCount)
                return Clips.Select(clip => clip.DecodedDurationSeconds).ToArray();
            double total = DecodedDurationSeconds > 0
                ? DecodedDurationSeconds
                : Clips?.Sum(clip => clip.DecodedDurationSeconds) ?? 0.0;
            return Enumerable.Repeat(total / pageCount, pageCount).ToArray();
        }

        /// <summary>
        /// The cue shown after elapsed seconds: cues follow one another, and the last one stays up
        /// once all have run. No cues gives 0.
        /// </summary>
        public static int CueIndexAt(IReadOnlyList<double> cueDurations, double elapsedSeconds)
        {
            if (cueDurations == null || cueDurations.Count == 0) return 0;
            double end = 0.0;
            for (int index = 0; index < cueDurations.Count; index++)
            {
                end += Math.Max(0.0, cueDurations[index]);
                if (elapsedSeconds < end) return index;
            }
            return cueDurations.Count - 1;
        }
    }
}
