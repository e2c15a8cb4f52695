/*
 * Keeps speech section definitions keyed by normalized id and fills them in one of two ways. Load
 * fills the dictionary from a single document and validates everything up front, with no resolver.
 * CreateOnDemand starts empty with a resolver, and Section then fetches, checks and caches each
 * section the first time its id is requested. Both ways share the same lookup, so a section
 * already resolved is served from the dictionary on later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The original game's voiced speech sections by id. Load reads them all from one registry
    /// JSON ({"sections": [...]}); CreateOnDemand reads each section's own JSON the first time it
    /// is asked for (direct-source mode).
    /// </summary>
    public sealed class ArenaOriginalSpeechRegistryV01
    {
        private sealed class RegistryDocument
        {
            [JsonPropertyName("sections")]
            public List<ArenaOriginalSpeechSectionDefinitionV01> Sections { get; set; } = new();
        }

        private readonly Dictionary<string, ArenaOriginalSpeechSectionDefinitionV01> sections = new(StringComparer.Ordinal);
        /// <summary>
        /// Null for a loaded registry; whether it is set decides how Section handles a miss and
        /// whether Validate accepts an empty registry.
        /// </summary>
        private readonly Func<string, string> sectionJsonResolver;

        private ArenaOriginalSpeechRegistryV01(Func<string, string> sectionJsonResolver)
        {
            this.sectionJsonResolver = sectionJsonResolver;
        }

        /// <summary>Sections known so far (all of them for a loaded registry).</summary>
        public IReadOnlyList<ArenaOriginalSpeechSectionDefinitionV01> Sections => sections.Values.ToArray();

        public static ArenaOriginalSpeechRegistryV01 Load(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("ORIGINAL_SPEECH_REGISTRY_EMPTY");
            // The JSON literal null deserializes to null and gets the same error as empty text.
            RegistryDocument document = JsonSerializer.Deserialize<RegistryDocument>(json)
                ?? throw new InvalidDataException("ORIGINAL_SPEECH_REGISTRY_EMPTY");
            var registry = new ArenaOriginalSpeechRegistryV01(null);
            // A "sections" key that is null counts as empty, and Validate then rejects the load as
            // empty.
            foreach (var section in document.Sections ?? new List<ArenaOriginalSpeechSectionDefinitionV01>())
            {
                if (section == null) throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_MISSING");
                // The id is rewritten in place before it is used as a key, so " 1400 " and "1400"
                // collide and raise the duplicate error.
                section.SectionId = NormalizeSectionId(section.SectionId);
                if (!registry.sections.TryAdd(section.SectionId, section))
                    throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_DUPLICATE:" + section.SectionId);
            }
            // Validation runs only after every section has been added, so one invalid section
            // rejects the whole load.
            registry.Validate();
            return registry;
        }

        public static ArenaOriginalSpeechRegistryV01 CreateOnDemand(Func<string, string> sectionJsonResolver) =>
            new(sectionJsonResolver ?? throw new ArgumentNullException(nameof(sectionJsonResolver)));

        /// <summary>Section ids compare trimmed and upper-case ("1400", " 1400 " and so on are one id).</summary>
        public static string NormalizeSectionId(string sectionId) => (sectionId ?? "").Trim().ToUpperInvariant();

        public ArenaOriginalSpeechSectionDefinitionV01 Section(string sectionId)
        {
            string id = NormalizeSectionId(sectionId);
            if (sections.TryGetValue(id, out var section)) return section;
            // A loaded registry has no resolver, so an id it does not hold fails immediately.
            if (sectionJsonResolver == null) throw new KeyNotFoundException("ORIGINAL_SPEECH_SECTION_UNKNOWN:" + id);
            // The resolver receives the normalized id; null or blank text is treated as an unknown
            // section.
            string json = sectionJsonResolver(id);
            if (string.IsNullOrWhiteSpace(json)) throw new KeyNotFoundException("ORIGINAL_SPEECH_SECTION_UNKNOWN:" + id);
            section = JsonSerializer.Deserialize<ArenaOriginalSpeechSectionDefinitionV01>(json)
                ?? throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_MISSING:" + id);
            section.SectionId = NormalizeSectionId(section.SectionId);
            // The fetched section's own id must normalize to the requested id: asking for " 1400"
            // passes a file whose id is "1400 ".
            if (!string.Equals(section.SectionId, id, StringComparison.Ordinal))
                throw new InvalidDataException("ORIGINAL_SPEECH_SECTION_ID_MISMATCH:" + id);
            section.Validate();
            // The section is cached only after it validates, so a section that fails is fetched
            // again on the next request.
            sections[id] = section;
            return section;
        }

        /// <summary>A loaded registry must hold at least one section; every section held must be valid.</summary>
        public void Validate()
        {
            // An on-demand registry may be empty; every section held is checked again each time.
            if (sectionJsonResolver == null && sections.Count == 0)
                throw new InvalidDataException("ORIGINAL_SPEECH_REGISTRY_EMPTY");
            foreach (var section in sections.Values) section.Validate();
        }
    }
}
