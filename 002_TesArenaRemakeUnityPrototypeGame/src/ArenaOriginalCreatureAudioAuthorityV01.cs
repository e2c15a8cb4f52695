using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    /// <summary>
    /// Which original sound a creature template calls with, when a creature calls, and how loud a
    /// call is at a distance. The bindings are the validated audio registry's.
    /// </summary>
    public static class ArenaOriginalCreatureAudioAuthorityV01
    {
        /// <summary>Calls fade linearly to silence at this distance (the idle-call range).</summary>
        private const int AudibleDistance = 800;

        public static IReadOnlyDictionary<string, string> Bindings =>
            (ArenaOriginalAudioRegistryV01.Current?.Creatures ?? new List<ArenaOriginalAudioRegistryV01.CreatureBinding>())
                .Where(value => !string.IsNullOrWhiteSpace(value.ActorTemplateId) && !string.IsNullOrWhiteSpace(value.SourceAudio))
                .GroupBy(value => value.ActorTemplateId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First().SourceAudio, StringComparer.Ordinal);

        public static bool TrySourceFor(string actorTemplateId, out string source)
        {
            source = "";
            return !string.IsNullOrEmpty(actorTemplateId) && Bindings.TryGetValue(actorTemplateId, out source);
        }

        public static string SourceFor(string actorTemplateId)
        {
            if (TrySourceFor(actorTemplateId, out string source)) return source;
            throw new KeyNotFoundException("ORIGINAL_CREATURE_AUDIO_UNBOUND:" + actorTemplateId);
        }

        /// <summary>A living actor that enters a death state wails once.</summary>
        public static bool EmitsOnSourceRemovalTransition(ArenaAiState before, ArenaAiState after) =>
            !IsDeathState(before) && IsDeathState(after);

        /// <summary>An idle call plays when the 0..65535 roll is below the registry's threshold.</summary>
        public static bool EmitsOnSourceActorUpdate(int roll) =>
            roll >= 0 && roll < (ArenaOriginalAudioRegistryV01.Current?.CreatureIdleRollThreshold ?? 0);

        public static float DistanceGain(ArenaPoint2 actor, ArenaPoint2 listener)
        {
            if (actor == null || listener == null) return 0F;
            int distance = ArenaOriginalAiMath.ApproximateDistance(actor, listener);
            return Math.Clamp(1F - distance / (float)AudibleDistance, 0F, 1F);
        }

        private static bool IsDeathState(ArenaAiState state) =>
            state == ArenaAiState.Dead || state == ArenaAiState.DeathPending || state == ArenaAiState.DeathElapsed
            || state == ArenaAiState.CorpseOrRemnant || state == ArenaAiState.Removed;
    }
}
