/*
 * Immutable snapshot of an automap view: map size, player cell and facing, pan and zoom, visible
 * cells, annotations and reveal counts.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Record equality compares both lists by reference, so copies with equal contents are unequal.
    /// </summary>
    public sealed record ArenaAutomapProjectionV02(
        string Schema,
        string MapId,
        string DisplayName,
        string LevelId,
        int LevelIndex,
        int MapWidth,
        int MapHeight,
        int PlayerCellX,
        int PlayerCellY,
        int PlayerFacing,
        float PanX,
        float PanY,
        float Zoom,
        IReadOnlyList<ArenaAutomapProjectionCellV02> VisibleCells,
        int RevealedCellCount,
        int HiddenWalkableCellCount,
        IReadOnlyList<ArenaAutomapAnnotationProjectionV02> Annotations,
        bool WildernessMode)
    {
        /// <summary>
        /// Set only through an object initializer or with-expression; left out of the constructor
        /// and deconstruction, yet still part of equality.
        /// </summary>
        public bool SettlementMode { get; init; }
    }
}
