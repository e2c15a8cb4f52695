using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The automap topology of one map, compiled once per map from its normalized package: for
/// each level its size and cells, each cell with whether it can be walked (dry or wet, with doors
/// open or not) and the transition standing on it, if any.
/// </summary>
public sealed class ArenaAutomapPackageV02
{
    public sealed class Cell
    {
        public string CellId { get; init; } = "";
        public int X { get; init; }
        public int Y { get; init; }
        public bool Solid { get; init; }
        public bool Walkable { get; init; }
        public bool Wet { get; init; }
        public bool Door { get; init; }
        /// <summary>The kind of the transition on the cell ("LEVEL_UP", "INTERIOR_EXIT" …), "" for none.</summary>
        public string TransitionKind { get; init; } = "";
    }

    public sealed class Level
    {
        public string LevelId { get; init; } = "";
        public int LevelIndex { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public IReadOnlyList<Cell> Cells { get; init; } = Array.Empty<Cell>();

        public Cell CellAt(int x, int y) => Cells.FirstOrDefault(value => value.X == x && value.Y == y);
    }

    public string MapId { get; init; } = "";
    public string MapFamily { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public IReadOnlyList<Level> Levels { get; init; } = Array.Empty<Level>();

    /// <summary>Exterior maps (settlements and the wilderness) draw their cells as exterior ground.</summary>
    public bool Exterior => MapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal)
        || MapFamily.StartsWith("WILDERNESS", StringComparison.Ordinal);

    public bool Wilderness => MapFamily.StartsWith("WILDERNESS", StringComparison.Ordinal);

    public bool Settlement => MapFamily.StartsWith("SETTLEMENT_", StringComparison.Ordinal);

    public Level RequireLevel(string levelId) =>
        Levels.FirstOrDefault(value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
        ?? throw new KeyNotFoundException("AUTOMAP_LEVEL_UNKNOWN:" + MapId + ":" + levelId);
}
