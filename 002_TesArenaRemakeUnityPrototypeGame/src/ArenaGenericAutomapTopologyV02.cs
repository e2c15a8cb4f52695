/*
 * Builds and reads the automap of one map. Compile flattens a normalized map package into
 * per-level cells carrying walkable, wet, door and transition flags. Project walks one level's
 * cells, grades each from the persistent map state and picks its visual. TryRevealCurrentCell
 * writes into that same state: it adds to ExploredCellIds and to the grade map, and Project reads
 * both through RevealGrade. RecordVisitedLevel works only on a list the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The automap for any map: compiles a package's cells into an automap package, projects a
/// level of it as the automap shows it (reveal grades from the map's state, the player's cell,
/// pan, zoom and notes), reveals the cell the player stands on, and keeps the list of recently
/// visited levels.
/// </summary>
public static class ArenaGenericAutomapTopologyV02
{
    /// <summary>
    /// Schema tag stamped into every projection that Project returns.
    /// </summary>
    public const string ProjectionSchema = "ARENA_AUTOMAP_PROJECTION_V02";
    /// <summary>How many recently visited levels are kept, newest last.</summary>
    public const int RecentVisitedLevelCapacity = 16;
    /// <summary>
    /// Grade that TryRevealCurrentCell stores for a newly revealed cell, and the grade RevealGrade
    /// reports for an explored cell with no stored grade.
    /// </summary>
    private const byte FullyRevealed = 21;

    public sealed class RevealResult
    {
        public RevealResult(ArenaAutomapRevealStatusV02 status, string cellId)
        {
            Status = status; CellId = cellId ?? "";
        }

        public ArenaAutomapRevealStatusV02 Status { get; }
        public string CellId { get; }
        /// <summary>
        /// Only a fresh reveal counts as accepted; AlreadyRevealed, Nontraversable and
        /// OutsideTopology do not.
        /// </summary>
        public bool Accepted => Status == ArenaAutomapRevealStatusV02.Revealed;
    }

    public static ArenaAutomapPackageV02 Compile(ArenaNormalizedMapPackage package)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        // Indexes transition kinds by (level, X, Y). When several entries share a position the
        // first wins, and level transitions are concatenated ahead of entrances and exits. A null
        // kind becomes empty.
        var transitions = package.LevelTransitions.Concat(package.EntrancesAndExits)
            .GroupBy(value => (value.LevelId, value.X, value.Y))
            .ToDictionary(group => group.Key, group => group.First().Kind ?? "");
        // Builds one automap level per package level from the registry cells whose LevelId matches
        // ordinally. A cell with any walkable flag is Walkable; Wet and Door are set only when the
        // cell is not walkable without doors. Example: a cell walkable only when its door is open
        // gets Walkable and Door but not Wet.
        var levels = package.Levels.Select(level => new ArenaAutomapPackageV02.Level
        {
            LevelId = level.LevelId,
            LevelIndex = level.LevelIndex,
            Width = (int)Math.Ceiling((double)level.Width),
            Height = (int)Math.Ceiling((double)level.Height),
            Cells = package.CellRegistry
                .Where(cell => string.Equals(cell.LevelId, level.LevelId, StringComparison.Ordinal))
                .Select(cell => new ArenaAutomapPackageV02.Cell
                {
                    CellId = cell.CellId,
                    X = cell.X,
                    Y = cell.Y,
                    Solid = cell.Solid,
                    Walkable = cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen || cell.WalkableWhenWet,
                    Wet = cell.WalkableWhenWet && !cell.WalkableWithoutDoors,
                    Door = cell.WalkableWhenDoorOpen && !cell.WalkableWithoutDoors,
                    TransitionKind = transitions.TryGetValue((level.LevelId, cell.X, cell.Y), out string kind) ? kind : "",
                })
                .ToArray(),
        }).ToArray();
        return new ArenaAutomapPackageV02
        {
            MapId = package.Identity.MapId,
            MapFamily = package.Identity.MapFamily ?? "",
            DisplayName = package.Identity.DisplayName ?? "",
            Levels = levels,
        };
    }

    /// <summary>
    /// The level as the automap shows it. Cells take their reveal grade from the map state (an
    /// explored cell without a stored grade is fully revealed); a radius above zero keeps only
    /// the cells within that many cells of the player.
    /// </summary>
    public static ArenaAutomapProjectionV02 Project(ArenaNormalizedMapPackage package, ArenaAutomapPackageV02 automap,
        string levelId, ArenaPersistentMapStateV01 state, int playerArenaX, int playerArenaY, int playerFacing,
        float panX, float panY, float zoom, IReadOnlyList<ArenaAutomapAnnotationProjectionV02> annotations, int radius = 0)
    {
        if (automap == null) throw new ArgumentNullException(nameof(automap));
        if (state == null) throw new ArgumentNullException(nameof(state));
        var level = automap.RequireLevel(levelId);
        // The player position is converted from arena units to cell coordinates once; the radius
        // filter and the projection both use it.
        int playerX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaX);
        int playerY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(playerArenaY);
        var cells = new List<ArenaAutomapProjectionCellV02>();
        int revealed = 0, hiddenWalkable = 0;
        foreach (var cell in level.Cells)
        {
            // The radius test is a square, not a circle. With radius 2 and the player at cell
            // (10,10), cell (12,8) is kept and (13,10) is skipped. Skipped cells count in neither
            // total.
            if (radius > 0 && (Math.Abs(cell.X - playerX) > radius || Math.Abs(cell.Y - playerY) > radius)) continue;
            byte grade = RevealGrade(state, cell.CellId);
            // Cells with grade zero are hidden, and only the hidden walkable ones are counted, so
            // an unexplored solid cell adds to neither total.
            if (grade > 0) revealed++;
            else if (cell.Walkable) hiddenWalkable++;
            cells.Add(new ArenaAutomapProjectionCellV02(cell.X, cell.Y, Visual(automap, cell), grade, cell.TransitionKind, ""));
        }
        // A null package is accepted here, and then the automap's own display name is used.
        return new ArenaAutomapProjectionV02(
            ProjectionSchema, automap.MapId, package?.Identity.DisplayName ?? automap.DisplayName, level.LevelId,
            level.LevelIndex, level.Width, level.Height, playerX, playerY, playerFacing, panX, panY, zoom,
            cells, revealed, hiddenWalkable,
            annotations ?? Array.Empty<ArenaAutomapAnnotationProjectionV02>(), automap.Wilderness)
        {
            SettlementMode = automap.Settlement,
        };
    }

    /// <summary>
    /// Marks the player's cell explored. A point outside the level's cells, or on a cell that
    /// cannot be walked, is refused; a cell already explored is reported as such.
    /// </summary>
    public static RevealResult TryRevealCurrentCell(ArenaNormalizedMapPackage package, string levelId,
        ArenaPersistentMapStateV01 state, int arenaX, int arenaY)
    {
        if (package == null) throw new ArgumentNullException(nameof(package));
        if (state == null) throw new ArgumentNullException(nameof(state));
        int x = ArenaCoordinateBridgeV01.ArenaUnitsToCell(arenaX);
        int y = ArenaCoordinateBridgeV01.ArenaUnitsToCell(arenaY);
        // Scans the package's cell registry directly, matching the level ordinally and the exact
        // cell coordinates, so no compiled automap is needed.
        var cell = package.CellRegistry.FirstOrDefault(value =>
            string.Equals(value.LevelId, levelId, StringComparison.Ordinal) && value.X == x && value.Y == y);
        if (cell == null) return new RevealResult(ArenaAutomapRevealStatusV02.OutsideTopology, "");
        if (!cell.WalkableWithoutDoors && !cell.WalkableWhenDoorOpen && !cell.WalkableWhenWet)
            return new RevealResult(ArenaAutomapRevealStatusV02.Nontraversable, cell.CellId);
        // The set's Add doubles as the duplicate check. A second reveal of the same cell returns
        // AlreadyRevealed and leaves its stored grade as it is.
        if (!state.ExploredCellIds.Add(cell.CellId))
            return new RevealResult(ArenaAutomapRevealStatusV02.AlreadyRevealed, cell.CellId);
        state.AutomapRevealGradeByCellId[cell.CellId] = FullyRevealed;
        return new RevealResult(ArenaAutomapRevealStatusV02.Revealed, cell.CellId);
    }

    /// <summary>Appends a visited level, keeping only the most recent ones.</summary>
    public static void RecordVisitedLevel(IList<ArenaAutomapVisitedLevelV02> levels, string mapId, string levelId, long visitSequence)
    {
        if (levels == null) throw new ArgumentNullException(nameof(levels));
        // Appends the entry, then drops the oldest from the front until at most
        // RecentVisitedLevelCapacity remain; adding a 17th entry to a list of 16 drops index 0.
        // Null ids are stored as empty strings.
        levels.Add(new ArenaAutomapVisitedLevelV02 { MapId = mapId ?? "", LevelId = levelId ?? "", VisitSequence = visitSequence });
        while (levels.Count > RecentVisitedLevelCapacity) levels.RemoveAt(0);
    }

    /// <summary>
    /// A stored grade wins, even a zero one. Without a stored grade, an explored cell reads as
    /// FullyRevealed and any other cell as 0.
    /// </summary>
    private static byte RevealGrade(ArenaPersistentMapStateV01 state, string cellId)
    {
        if (state.AutomapRevealGradeByCellId != null && state.AutomapRevealGradeByCellId.TryGetValue(cellId, out byte grade)) return grade;
        return state.ExploredCellIds.Contains(cellId) ? FullyRevealed : (byte)0;
    }

    /// <summary>
    /// A transition cell takes a transition visual whatever its terrain. INTERIOR_EXIT and
    /// DUNGEON_EXIT share one, and any other non-empty kind gets the generic one; only cells
    /// without a transition reach the terrain checks.
    /// </summary>
    private static ArenaAutomapCellVisualV02 Visual(ArenaAutomapPackageV02 automap, ArenaAutomapPackageV02.Cell cell)
    {
        switch (cell.TransitionKind)
        {
            case "": break;
            case "LEVEL_UP": return ArenaAutomapCellVisualV02.RuntimeTransitionLevelUp;
            case "LEVEL_DOWN": return ArenaAutomapCellVisualV02.RuntimeTransitionLevelDown;
            case "INTERIOR_ENTER": return ArenaAutomapCellVisualV02.RuntimeTransitionEntrance;
            case "INTERIOR_EXIT":
            case "DUNGEON_EXIT": return ArenaAutomapCellVisualV02.RuntimeTransitionExit;
            default: return ArenaAutomapCellVisualV02.RuntimeTransition;
        }
        // Exterior maps tell only water from land. Interior cells are checked door first, then
        // walkable, then solid, so a door cell never shows as InteriorDecoded.
        if (automap.Exterior)
            return cell.Wet ? ArenaAutomapCellVisualV02.ExteriorWater : ArenaAutomapCellVisualV02.Exterior;
        if (cell.Door) return ArenaAutomapCellVisualV02.SelectableEmpty;
        if (cell.Walkable) return ArenaAutomapCellVisualV02.InteriorDecoded;
        return cell.Solid ? ArenaAutomapCellVisualV02.UndiscoveredBlocked : ArenaAutomapCellVisualV02.UndiscoveredPlain;
    }
}
