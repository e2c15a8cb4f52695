/*
 * Holds the identity of a map a transition left from (map, location, level, transition, position,
 * facing) plus session and world generation ids, and checks it against the live world state.
 * Validate throws if the destination differs from the expected one, a source id is blank, a
 * generation is not positive, or the source map is missing from the world or disagrees on location
 * or generations.
 */
using System;

namespace TesArenaRemake.Foundation.GameStart
{
    public sealed class ArenaMapReturnContextV01
    {
        public string DestinationMapId { get; set; } = "";
        public string SourceMapId { get; set; } = "";
        public string SourceLocationId { get; set; } = "";
        public string SourceLevelId { get; set; } = "";
        public string SourceTransitionId { get; set; } = "";
        public ArenaMapPositionV01? SourcePosition { get; set; }
        public int SourceFacing { get; set; }
        public long GameSessionGenerationId { get; set; }
        public long WorldGenerationId { get; set; }

        /// <summary>
        /// Success means returning without an exception; ordinal comparison makes "Town" and "town"
        /// a mismatch.
        /// </summary>
        public void Validate(string expectedDestinationMapId, ArenaWorldRuntimeStateV01 world)
        {
            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            // The || chain short-circuits, so sourceState is read only after TryGetValue finds it;
            // SourcePosition and SourceFacing go unchecked.
            if (string.IsNullOrWhiteSpace(expectedDestinationMapId) ||
                !string.Equals(
                    DestinationMapId,
                    expectedDestinationMapId,
                    StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(SourceMapId) ||
                string.IsNullOrWhiteSpace(SourceLocationId) ||
                string.IsNullOrWhiteSpace(SourceLevelId) ||
                string.IsNullOrWhiteSpace(SourceTransitionId) ||
                GameSessionGenerationId <= 0L ||
                WorldGenerationId <= 0L ||
                !world.Maps.TryGetValue(
                    SourceMapId,
                    out ArenaPersistentMapStateV01? sourceState) ||
                !string.Equals(
                    sourceState.LocationId,
                    SourceLocationId,
                    StringComparison.Ordinal) ||
                sourceState.GameSessionGenerationId != GameSessionGenerationId ||
                sourceState.WorldGenerationId != WorldGenerationId)
            {
                // Every failed check throws this same message.
                throw new InvalidOperationException("MAP_RETURN_CONTEXT_IDENTITY_INVALID");
            }
        }
    }
}
