/*
 * Looks up semantic sound-event bindings in the current audio registry, and checks them when a
 * registry is loaded. Validate walks the registry it is given, while the Try methods read
 * ArenaOriginalAudioRegistryV01.Current at call time. When Current is null or the event id is
 * unknown, the Try methods return false with an empty or zero result. A binding that has a
 * selector counts as table-driven: TrySelectorFor reports it and TryDirectSourceFor declines it.
 * The fallback source is read whether or not a selector is set.
 */
using System;
using System.IO;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Semantic sound events ("PLAYER_FOOTSTEP", "ACTOR_BODY_FALL", "SWIMMING" …) and the original
    /// sound they stand for: a selector of the active sound table, a direct source, and the source
    /// used when no table is bound. The bindings are the validated audio registry's.
    /// </summary>
    public static class ArenaOriginalAudioSemanticEventV01
    {
        public static void Validate(ArenaOriginalAudioRegistryV01 registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            foreach (var binding in registry.SemanticEvents)
            {
                // A null binding or a blank id rejects the whole registry, not only that entry.
                if (binding == null || string.IsNullOrWhiteSpace(binding.EventId))
                    throw new InvalidDataException("ORIGINAL_AUDIO_SEMANTIC_EVENT_INVALID");
                // Each event must resolve to a selector or a direct source; a fallback source on
                // its own is not enough.
                if (!binding.Selector.HasValue && string.IsNullOrWhiteSpace(binding.SourceAudio))
                    throw new InvalidDataException("ORIGINAL_AUDIO_SEMANTIC_EVENT_UNBOUND:" + binding.EventId);
                // The direct and fallback sources are both checked when present, and each must map
                // to a registry resource; blank ones are skipped.
                foreach (string source in new[] { binding.SourceAudio, binding.FallbackSourceAudio })
                {
                    if (!string.IsNullOrWhiteSpace(source) && !registry.TryResourceForSource(source, out _))
                        throw new InvalidDataException("ORIGINAL_AUDIO_SEMANTIC_EVENT_SOURCE_UNKNOWN:" + binding.EventId + ":" + source);
                }
            }
        }

        public static bool TrySelectorFor(string eventId, out int selector)
        {
            var binding = Find(eventId);
            // With no binding or no selector, the out value is 0, so callers must rely on the
            // return value, not on the 0.
            selector = binding?.Selector ?? 0;
            return binding?.Selector != null;
        }

        public static bool TryDirectSourceFor(string eventId, out string source)
        {
            var binding = Find(eventId);
            source = binding?.SourceAudio ?? "";
            // Example: a binding with Selector 5 and SourceAudio "X" sets source to "X" but
            // returns false, because the selector takes precedence.
            return binding != null && !binding.Selector.HasValue && source.Length > 0;
        }

        public static bool TryFallbackSourceFor(string eventId, out string source)
        {
            // Answers from the fallback field alone, whatever the selector holds.
            source = Find(eventId)?.FallbackSourceAudio ?? "";
            return source.Length > 0;
        }

        /// <summary>The source a door selector plays when no sound table is bound.</summary>
        public static bool TryFallbackSourceForDoorSelector(int selector, out string source)
        {
            var registry = ArenaOriginalAudioRegistryV01.Current;
            // The first door in registry order whose open, closing or closed selector equals the
            // argument is used, so a selector shared by several doors takes the earliest door's
            // fallback.
            var door = registry?.Doors.Find(value =>
                value.OpenSelector == selector || value.ClosingSelector == selector || value.ClosedSelector == selector);
            source = door?.FallbackSourceAudio ?? "";
            return source.Length > 0;
        }

        /// <summary>
        /// Ids match ordinally and case-sensitively; when an id repeats, the first entry in list
        /// order is the one found.
        /// </summary>
        private static ArenaOriginalAudioRegistryV01.SemanticEventBinding Find(string eventId) =>
            ArenaOriginalAudioRegistryV01.Current?.SemanticEvents.Find(value =>
                string.Equals(value.EventId, eventId, StringComparison.Ordinal));
    }
}
