/*
 * Holds the cells Place produced, in the order creatures were placed. Count can fall below the
 * requested number when all of a creature's candidates fail.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>The cells an encounter's creatures were placed in, in spawn order.</summary>
    public sealed class ArenaRandEncounterPlacementBatchV01
    {
        public sealed record CellPlacement(int CellX, int CellY);

        public IReadOnlyList<CellPlacement> Placements { get; }
        public int Count => Placements.Count;

        public ArenaRandEncounterPlacementBatchV01(IReadOnlyList<CellPlacement> placements)
        {
            // A null list becomes an empty one, so Placements and Count stay usable.
            Placements = placements ?? Array.Empty<CellPlacement>();
        }
    }
}
