using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Places an encounter's creatures around the player: each candidate cell is drawn from the
    /// source stream within a ring of two to five cells around the player's cell, and taken when
    /// the map accepts an actor there and no living actor or earlier placement holds it.
    /// Plain choices: the ring and the eight candidates per creature.
    /// </summary>
    public static class ArenaRandEncounterPlacementV01Runtime
    {
        public const int CellUnits = 128;
        public const int MinimumRingCells = 2;
        public const int MaximumRingCells = 5;
        public const int CandidatesPerCreature = 8;

        public static ArenaRandEncounterPlacementBatchV01 Place(
            int count,
            int playerX,
            int playerY,
            ISet<(int, int)> occupied,
            Func<int, int, bool> acceptsActor,
            ArenaRandEncounterRngV01 rng)
        {
            if (acceptsActor == null) throw new ArgumentNullException(nameof(acceptsActor));
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            var taken = occupied == null ? new HashSet<(int, int)>() : new HashSet<(int, int)>(occupied);
            var placements = new List<ArenaRandEncounterPlacementBatchV01.CellPlacement>();
            int playerCellX = playerX / CellUnits;
            int playerCellY = playerY / CellUnits;
            int span = MaximumRingCells * 2 + 1;
            for (int index = 0; index < count; index++)
            {
                for (int attempt = 0; attempt < CandidatesPerCreature; attempt++)
                {
                    int dx = rng.NextUInt16() % span - MaximumRingCells;
                    int dy = rng.NextUInt16() % span - MaximumRingCells;
                    if (Math.Max(Math.Abs(dx), Math.Abs(dy)) < MinimumRingCells) continue;
                    int x = playerCellX + dx;
                    int y = playerCellY + dy;
                    if (x < 0 || y < 0 || !acceptsActor(x, y) || !taken.Add((x, y))) continue;
                    placements.Add(new ArenaRandEncounterPlacementBatchV01.CellPlacement(x, y));
                    break;
                }
            }
            return new ArenaRandEncounterPlacementBatchV01(placements);
        }
    }
}
