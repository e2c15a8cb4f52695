/*
 * Holds the original game's audio bindings as deserialized JSON and answers lookups over them.
 * Load only deserializes. Validate fills null lists and checks music contexts, assets and sound
 * tables, and only when every check passes does it make the instance Current, which
 * ArenaOriginalAudioContextRuntimeV01 reads. Lookups chain: a map and level find a map sound table
 * binding, its SourceInf finds a sound table, and a selector number finds a resource name there.
 * Context and map ids compare ordinally; source and INF names ignore case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The original game's audio bindings, read from ARENA_ORIGINAL_AUDIO_REGISTRY_V01.json: the
    /// decoded assets, the music contexts, the sound tables (by INF and by map and level), the
    /// placed triggers, and the semantic-event, creature and pregame bindings the static audio
    /// authorities read. The last registry that passed Validate is the one those authorities use.
    /// </summary>
    public sealed class ArenaOriginalAudioRegistryV01
    {
        /// <summary>
        /// Maps an event id, with an optional selector, to a source audio name and a fallback
        /// source name; Validate does not inspect these entries.
        /// </summary>
        public sealed class SemanticEventBinding
        {
            [JsonPropertyName("event_id")] public string EventId { get; set; } = "";
            [JsonPropertyName("selector")] public int? Selector { get; set; }
            [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
            [JsonPropertyName("fallback_source_audio")] public string FallbackSourceAudio { get; set; } = "";
        }

        /// <summary>
        /// Pairs an actor template id with a source audio name.
        /// </summary>
        public sealed class CreatureBinding
        {
            [JsonPropertyName("actor_template_id")] public string ActorTemplateId { get; set; } = "";
            [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        }

        /// <summary>
        /// Links a pregame screen and owner to a music context id and a source audio name.
        /// </summary>
        public sealed class PregameCueBinding
        {
            [JsonPropertyName("screen")] public string Screen { get; set; } = "";
            [JsonPropertyName("owner_id")] public string OwnerId { get; set; } = "";
            [JsonPropertyName("context_id")] public string ContextId { get; set; } = "";
            [JsonPropertyName("source_audio")] public string SourceAudio { get; set; } = "";
        }

        /// <summary>
        /// Holds a door's source word, optional selectors for open, closing and closed, and a
        /// fallback source.
        /// </summary>
        public sealed class DoorBinding
        {
            [JsonPropertyName("source_word")] public string SourceWord { get; set; } = "";
            [JsonPropertyName("open_selector")] public int? OpenSelector { get; set; }
            [JsonPropertyName("closing_selector")] public int? ClosingSelector { get; set; }
            [JsonPropertyName("closed_selector")] public int? ClosedSelector { get; set; }
            [JsonPropertyName("fallback_source_audio")] public string FallbackSourceAudio { get; set; } = "";
        }

        /// <summary>
        /// One rule for ArenaOriginalAudioContextRuntimeV01, which tries rules in list order and
        /// takes the first match. An empty prefix matches every map family, and a null
        /// HostileCombat or empty Weather matches any state. SettlementJingle picks which of the
        /// two questions the rule answers.
        /// </summary>
        public sealed class ContextRule
        {
            [JsonPropertyName("map_family_prefix")] public string MapFamilyPrefix { get; set; } = "";
            [JsonPropertyName("hostile_combat")] public bool? HostileCombat { get; set; }
            [JsonPropertyName("weather")] public string Weather { get; set; } = "";
            [JsonPropertyName("settlement_jingle")] public bool SettlementJingle { get; set; }
            [JsonPropertyName("context_id")] public string ContextId { get; set; } = "";
        }

        [JsonPropertyName("lazy_structural")] public bool IsLazyStructural { get; set; }
        [JsonPropertyName("assets")] public List<ArenaOriginalAudioAssetV01> Assets { get; set; } = new List<ArenaOriginalAudioAssetV01>();
        [JsonPropertyName("music_contexts")] public List<ArenaOriginalAudioMusicContextV01> MusicContexts { get; set; } = new List<ArenaOriginalAudioMusicContextV01>();
        [JsonPropertyName("sound_tables")] public List<ArenaOriginalAudioSoundTableV01> SoundTables { get; set; } = new List<ArenaOriginalAudioSoundTableV01>();
        [JsonPropertyName("map_sound_tables")] public List<ArenaOriginalAudioMapSoundTableBindingV01> MapSoundTables { get; set; } = new List<ArenaOriginalAudioMapSoundTableBindingV01>();
        [JsonPropertyName("triggers")] public List<ArenaOriginalAudioTriggerBindingV01> Triggers { get; set; } = new List<ArenaOriginalAudioTriggerBindingV01>();
        [JsonPropertyName("semantic_events")] public List<SemanticEventBinding> SemanticEvents { get; set; } = new List<SemanticEventBinding>();
        [JsonPropertyName("creatures")] public List<CreatureBinding> Creatures { get; set; } = new List<CreatureBinding>();
        [JsonPropertyName("pregame_cues")] public List<PregameCueBinding> PregameCues { get; set; } = new List<PregameCueBinding>();
        [JsonPropertyName("doors")] public List<DoorBinding> Doors { get; set; } = new List<DoorBinding>();
        [JsonPropertyName("context_rules")] public List<ContextRule> ContextRules { get; set; } = new List<ContextRule>();
        /// <summary>An idle creature call plays when the 0..65535 roll is below this value.</summary>
        [JsonPropertyName("creature_idle_roll_threshold")] public int CreatureIdleRollThreshold { get; set; }

        /// <summary>The registry the static audio authorities read (the last one validated).</summary>
        internal static ArenaOriginalAudioRegistryV01 Current { get; private set; }

        /// <summary>
        /// Does not validate and does not make the result Current, so the static authorities see it
        /// only after Validate. Whitespace input and a JSON null both throw
        /// ORIGINAL_AUDIO_REGISTRY_EMPTY.
        /// </summary>
        public static ArenaOriginalAudioRegistryV01 Load(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("ORIGINAL_AUDIO_REGISTRY_EMPTY");
            return JsonSerializer.Deserialize<ArenaOriginalAudioRegistryV01>(json)
                ?? throw new InvalidDataException("ORIGINAL_AUDIO_REGISTRY_EMPTY");
        }

        public void Validate()
        {
            // Null lists from the JSON become empty lists first, so the lookups below can call
            // Find and Exists on them.
            Assets ??= new List<ArenaOriginalAudioAssetV01>();
            MusicContexts ??= new List<ArenaOriginalAudioMusicContextV01>();
            SoundTables ??= new List<ArenaOriginalAudioSoundTableV01>();
            MapSoundTables ??= new List<ArenaOriginalAudioMapSoundTableBindingV01>();
            Triggers ??= new List<ArenaOriginalAudioTriggerBindingV01>();
            SemanticEvents ??= new List<SemanticEventBinding>();
            Creatures ??= new List<CreatureBinding>();
            PregameCues ??= new List<PregameCueBinding>();
            Doors ??= new List<DoorBinding>();
            ContextRules ??= new List<ContextRule>();
            // Context ids must be unique under ordinal comparison. Two contexts both named X throw
            // ORIGINAL_AUDIO_MUSIC_CONTEXT_DUPLICATE:X, while x and X are distinct.
            var contexts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var context in MusicContexts)
            {
                if (context == null || string.IsNullOrWhiteSpace(context.ContextId) || string.IsNullOrWhiteSpace(context.ResourceName))
                    throw new InvalidDataException("ORIGINAL_AUDIO_MUSIC_CONTEXT_INVALID");
                if (!contexts.Add(context.ContextId))
                    throw new InvalidDataException("ORIGINAL_AUDIO_MUSIC_CONTEXT_DUPLICATE:" + context.ContextId);
            }
            // Assets need both a source name and a resource name; entries in the other binding
            // lists are not checked here.
            foreach (var asset in Assets)
            {
                if (asset == null || string.IsNullOrWhiteSpace(asset.SourceName) || string.IsNullOrWhiteSpace(asset.ResourceName))
                    throw new InvalidDataException("ORIGINAL_AUDIO_ASSET_INVALID");
            }
            foreach (var table in SoundTables)
            {
                if (table == null || string.IsNullOrWhiteSpace(table.SourceInf))
                    throw new InvalidDataException("ORIGINAL_AUDIO_SOUND_TABLE_INVALID");
                // A table with no selector list gets an empty one.
                table.Selectors ??= new List<ArenaOriginalAudioSoundSelectorV01>();
            }
            // Reached only when every check passed. A failing Validate throws before this line,
            // and the previous Current stays in place.
            Current = this;
        }

        /// <summary>
        /// Matches the context id exactly and ordinally. An unknown id throws, whereas HasContext
        /// only reports whether it is present.
        /// </summary>
        public string ResourceForContext(string contextId)
        {
            var context = MusicContexts.Find(value => string.Equals(value.ContextId, contextId, StringComparison.Ordinal));
            if (context == null) throw new KeyNotFoundException("ORIGINAL_AUDIO_MUSIC_CONTEXT_UNKNOWN:" + contextId);
            return context.ResourceName;
        }

        public bool HasContext(string contextId) =>
            MusicContexts.Exists(value => string.Equals(value.ContextId, contextId, StringComparison.Ordinal));

        /// <summary>Source names (for example "MUDSTEP.VOC") compare without regard to case.</summary>
        public string ResourceForSource(string sourceName)
        {
            if (TryResourceForSource(sourceName, out string resource)) return resource;
            throw new KeyNotFoundException("ORIGINAL_AUDIO_SOURCE_UNKNOWN:" + sourceName);
        }

        /// <summary>
        /// Takes the first asset whose source name matches ignoring case; on a miss the out value
        /// is empty and the result false.
        /// </summary>
        public bool TryResourceForSource(string sourceName, out string resource)
        {
            var asset = Assets.Find(value => string.Equals(value.SourceName, sourceName, StringComparison.OrdinalIgnoreCase));
            resource = asset?.ResourceName ?? "";
            return asset != null;
        }

        /// <summary>
        /// Two-step lookup: the binding for this exact map and level, then the table named by its
        /// SourceInf. The binding can come back non-null while the result is false, when no table
        /// matches that SourceInf.
        /// </summary>
        public bool TrySoundTableFor(string mapId, string levelId,
            out ArenaOriginalAudioMapSoundTableBindingV01 binding, out ArenaOriginalAudioSoundTableV01 table)
        {
            binding = MapSoundTables.Find(value =>
                string.Equals(value.MapId, mapId, StringComparison.Ordinal)
                && string.Equals(value.LevelId, levelId, StringComparison.Ordinal));
            table = null;
            return binding != null && TrySoundTableForSourceInf(binding.SourceInf, out table);
        }

        public bool TrySoundTableForSourceInf(string sourceInf, out ArenaOriginalAudioSoundTableV01 table)
        {
            // A null or empty INF name never matches.
            table = string.IsNullOrEmpty(sourceInf) ? null : SoundTables.Find(value =>
                string.Equals(value.SourceInf, sourceInf, StringComparison.OrdinalIgnoreCase));
            return table != null;
        }

        public bool TryResourceForSelector(string mapId, string levelId, int selector, out string resource)
        {
            resource = "";
            // Returns false if no table is bound to the map and level, or if the selector is not
            // in it; resource stays empty in both cases.
            return TrySoundTableFor(mapId, levelId, out _, out var table) && TrySelector(table, selector, out resource);
        }

        public bool TryResourceForSourceInfSelector(string sourceInf, int selector, out string resource)
        {
            resource = "";
            return TrySoundTableForSourceInf(sourceInf, out var table) && TrySelector(table, selector, out resource);
        }

        /// <summary>
        /// Uses the first entry with the selector number. An entry whose resource name is empty
        /// counts as a miss, so the result says whether a usable name was found.
        /// </summary>
        private static bool TrySelector(ArenaOriginalAudioSoundTableV01 table, int selector, out string resource)
        {
            var entry = table.Selectors?.Find(value => value.Selector == selector);
            resource = entry?.ResourceName ?? "";
            return resource.Length > 0;
        }

        /// <summary>
        /// The triggers placed on one cell. A map and level with no sound table binding cannot be
        /// resolved; a bound map answers with the cell's triggers, which may be none.
        /// </summary>
        public bool TryAt(string mapId, string levelId, int x, int y,
            out IReadOnlyList<ArenaOriginalAudioTriggerBindingV01> bindings)
        {
            // Whether a level is bound comes from MapSoundTables, not from Triggers. A bound level
            // with no triggers on the cell returns true with an empty array; an unbound one
            // returns false with an empty array.
            bindings = Array.Empty<ArenaOriginalAudioTriggerBindingV01>();
            bool bound = MapSoundTables.Exists(value =>
                string.Equals(value.MapId, mapId, StringComparison.Ordinal)
                && string.Equals(value.LevelId, levelId, StringComparison.Ordinal));
            if (!bound) return false;
            // Returns every trigger on the exact cell, in list order.
            bindings = Triggers.Where(value =>
                    string.Equals(value.MapId, mapId, StringComparison.Ordinal)
                    && string.Equals(value.LevelId, levelId, StringComparison.Ordinal)
                    && value.X == x && value.Y == y)
                .ToArray();
            return true;
        }
    }
}
