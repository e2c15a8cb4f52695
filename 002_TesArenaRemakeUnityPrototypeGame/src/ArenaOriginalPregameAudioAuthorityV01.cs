/*
 * Resolves the music for each pregame screen from the current audio registry. Validate checks each
 * cue's screen name against ArenaGameStartScreenV01, its context against the registry's contexts,
 * and a context-free source against the registry's resources. CueFor then finds the cue in Current
 * by screen name and returns Cue.Silent when there is no registry or no match.
 */
using System;
using System.IO;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// The music each pregame screen plays: a music context, or an owner with a source name, or
    /// silence. The bindings are the validated audio registry's, keyed by screen name.
    /// </summary>
    public static class ArenaOriginalPregameAudioAuthorityV01
    {
        public sealed class Cue
        {
            /// <summary>
            /// Shared result for screens without a binding; its empty context and source make
            /// IsSilent true.
            /// </summary>
            public static readonly Cue Silent = new Cue("", "", "");

            public Cue(string ownerId, string contextId, string sourceName)
            {
                OwnerId = ownerId ?? ""; ContextId = contextId ?? ""; SourceName = sourceName ?? "";
            }

            public string OwnerId { get; }
            public string ContextId { get; }
            public string SourceName { get; }
            /// <summary>
            /// Only context and source decide silence; an owner on its own does not make a cue
            /// audible.
            /// </summary>
            public bool IsSilent => ContextId.Length == 0 && SourceName.Length == 0;
        }

        public static void Validate(ArenaOriginalAudioRegistryV01 registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            foreach (var cue in registry.PregameCues)
            {
                // Parsing is case-sensitive, so a screen name must match its enum member's
                // spelling exactly.
                if (cue == null || !Enum.TryParse(cue.Screen, false, out ArenaGameStartScreenV01 _))
                    throw new InvalidDataException("ORIGINAL_PREGAME_AUDIO_SCREEN_UNKNOWN:" + cue?.Screen);
                if (cue.ContextId.Length > 0 && !registry.HasContext(cue.ContextId))
                    throw new InvalidDataException("ORIGINAL_PREGAME_AUDIO_CONTEXT_UNKNOWN:" + cue.ContextId);
                // A source used without a context must have an owner and a known resource; a cue
                // that has a context is not checked for its source here.
                if (cue.ContextId.Length == 0 && cue.SourceAudio.Length > 0
                    && (cue.OwnerId.Length == 0 || !registry.TryResourceForSource(cue.SourceAudio, out _)))
                    throw new InvalidDataException("ORIGINAL_PREGAME_AUDIO_SOURCE_INVALID:" + cue.Screen);
            }
        }

        public static Cue CueFor(ArenaGameStartScreenV01 screen)
        {
            var binding = ArenaOriginalAudioRegistryV01.Current?.PregameCues.Find(value =>
                string.Equals(value.Screen, screen.ToString(), StringComparison.Ordinal));
            if (binding == null) return Cue.Silent;
            // The owner falls back to the context id: OwnerId "" with ContextId "TITLE" gives
            // owner "TITLE".
            string owner = binding.OwnerId.Length > 0 ? binding.OwnerId : binding.ContextId;
            return new Cue(owner, binding.ContextId, binding.SourceAudio);
        }
    }
}
