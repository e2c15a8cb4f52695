using System;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Converts between the original game's Arena units, canonical map cells and Unity map-local
/// space. A cell is 128 Arena units and one Unity unit wide; Arena X runs along Unity X and Arena
/// Y along Unity Z. Cells are found by flooring, so negative units fall in negative cells.
/// </summary>
public static class ArenaCoordinateBridgeV01
{
    public const int ArenaUnitsPerCell = 128;

    public static int ArenaUnitsToCell(int arenaUnits)
    {
        return (int)Math.Floor(arenaUnits / (double)ArenaUnitsPerCell);
    }

    public static ArenaCoordinateBridgeCellV01 ArenaUnitsToCell(ArenaCoordinateBridgePointV01 point)
    {
        if (point == null) throw new ArgumentNullException(nameof(point));
        return new ArenaCoordinateBridgeCellV01(ArenaUnitsToCell(point.X), ArenaUnitsToCell(point.Y));
    }

    /// <summary>
    /// The position in cells, fractions included: 192 units is 1.5 cells.
    /// </summary>
    public static double ArenaUnitsToCanonicalCellCoordinate(int arenaUnits)
    {
        return arenaUnits / (double)ArenaUnitsPerCell;
    }

    /// <summary>
    /// The cell's centre in Arena units: cell 2 is units 256-383, centred on 320.
    /// </summary>
    public static int CanonicalCellCenterToArenaUnits(int cell)
    {
        return checked(cell * ArenaUnitsPerCell + ArenaUnitsPerCell / 2);
    }

    public static ArenaCoordinateBridgePointV01 CanonicalCellCenterToArenaUnits(int cellX, int cellY)
    {
        return new ArenaCoordinateBridgePointV01(CanonicalCellCenterToArenaUnits(cellX), CanonicalCellCenterToArenaUnits(cellY));
    }

    /// <summary>
    /// A point inside a cell given as fractions of the cell (0 at its low edge, 1 at its high
    /// edge), floored to whole Arena units.
    /// </summary>
    public static ArenaCoordinateBridgePointV01 CanonicalCellSubcellToArenaUnits(int cellX, int cellY, double subcellX, double subcellY)
    {
        RequireFinite(subcellX, nameof(subcellX));
        RequireFinite(subcellY, nameof(subcellY));
        return new ArenaCoordinateBridgePointV01(
            checked((int)Math.Floor((cellX + subcellX) * ArenaUnitsPerCell)),
            checked((int)Math.Floor((cellY + subcellY) * ArenaUnitsPerCell)));
    }

    public static double ArenaUnitsToUnityMapLocal(int arenaUnits)
    {
        return arenaUnits / (double)ArenaUnitsPerCell;
    }

    /// <summary>
    /// Map-local X and Z to Arena units, floored.
    /// </summary>
    public static ArenaCoordinateBridgePointV01 UnityMapLocalToArenaUnits(double mapLocalX, double mapLocalZ)
    {
        RequireFinite(mapLocalX, nameof(mapLocalX));
        RequireFinite(mapLocalZ, nameof(mapLocalZ));
        return new ArenaCoordinateBridgePointV01(
            checked((int)Math.Floor(mapLocalX * ArenaUnitsPerCell)),
            checked((int)Math.Floor(mapLocalZ * ArenaUnitsPerCell)));
    }

    public static ArenaCoordinateBridgeCellV01 UnityMapLocalToCell(double mapLocalX, double mapLocalZ)
    {
        return ArenaUnitsToCell(UnityMapLocalToArenaUnits(mapLocalX, mapLocalZ));
    }

    /// <summary>
    /// A normalized map package must use the bridge's cell size and name its origin and axes.
    /// </summary>
    public static void ValidatePackageCoordinateContract(int arenaUnitsPerCell, string origin, string xAxis, string yAxis)
    {
        if (arenaUnitsPerCell != ArenaUnitsPerCell)
            throw new InvalidOperationException("ARENA_COORDINATE_CONTRACT_UNITS_PER_CELL_MISMATCH:" + arenaUnitsPerCell);
        if (string.IsNullOrWhiteSpace(origin) || string.IsNullOrWhiteSpace(xAxis) || string.IsNullOrWhiteSpace(yAxis))
            throw new InvalidOperationException("ARENA_COORDINATE_CONTRACT_AXES_REQUIRED");
    }

    private static void RequireFinite(double value, string name)
    {
        if (double.IsNaN(value) || double.IsInfinity(value))
            throw new ArgumentOutOfRangeException(name, "ARENA_COORDINATE_BRIDGE_REQUIRES_FINITE_VALUE");
    }
}
