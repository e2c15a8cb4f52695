/*
 * Turns transition destination strings into typed records and decides where a player lands. Map
 * arrivals split at ":arrival:". Runtime returns split at ":runtime-return:" into parent and
 * interior ids. Cell destinations must be canonical, with a ":L" level segment before ":cell:" and
 * coordinates padded to two digits. ResolveArrival takes a parsed cell destination and a package
 * with the same map and level. It returns the nominal cell if it is walkable, otherwise its one
 * walkable cardinal neighbour. Every failure throws InvalidOperationException carrying a code
 * string.
 */
using System;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Immutable transition arrival resolution over the exact source-trigger cell.
/// </summary>
public sealed record ArenaMapTransitionArrivalV01(
    string NominalTransitionCellId,
    string ArrivalCellId,
    int ArrivalCellX,
    int ArrivalCellY,
    ArenaMapPositionV01 ArrivalPoint,
    string Resolution);

/// <summary>
/// Typed map-space arrival; this is never the general keyed-door destination language.
/// </summary>
public sealed record ArenaMapArrivalDestinationV01(string MapId, string ArrivalAnchorId);

/// <summary>
/// A non-generated runtime parent return; this is deliberately not package destination grammar.
/// </summary>
public sealed record ArenaMapRuntimeReturnDestinationV01(string ParentMapId, string InteriorMapId);

/// <summary>
/// Parses and resolves only the accepted authored transition language; door grammar is unchanged.
/// </summary>
public static class ArenaMapTransitionDestinationRuntimeV01
{
    /// <summary>
    /// Parses a map-owned <c>:arrival:</c> anchor; ordinary door destinations retain their prefix.
    /// </summary>
    public static ArenaMapArrivalDestinationV01 ParseMapArrival(string? destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        const string suffix = ":arrival:";
        int index = destinationId.IndexOf(suffix, StringComparison.Ordinal);
        // index <= 0 rejects a missing marker or an empty map id. The LastIndexOf comparison
        // rejects a second marker, and the length check rejects an empty anchor: "m:arrival:"
        // gives 1 + 9 = 10, which equals the length and throws.
        if (index <= 0 || index != destinationId.LastIndexOf(suffix, StringComparison.Ordinal) || index + suffix.Length >= destinationId.Length)
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_FORMAT_INVALID");
        string mapId = destinationId[..index];
        if (!destinationId.StartsWith($"{mapId}{suffix}", StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_CANONICAL_ID_REQUIRED");
        // The anchor id is the whole destination string, not just the text after the marker.
        return new(mapId, destinationId);
    }

    /// <summary>
    /// Parses an explicit runtime-return handle; it is not an authored parent package fact.
    /// </summary>
    public static ArenaMapRuntimeReturnDestinationV01 ParseRuntimeReturn(string? destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        const string suffix = ":runtime-return:";
        int index = destinationId.IndexOf(suffix, StringComparison.Ordinal);
        if (index <= 0 || index != destinationId.LastIndexOf(suffix, StringComparison.Ordinal) || index + suffix.Length >= destinationId.Length)
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_FORMAT_INVALID");
        string parent = destinationId[..index];
        // The interior id is everything after the marker, so it may itself contain colons.
        string interior = destinationId[(index + suffix.Length)..];
        // This catches whitespace-only parts, such as " :runtime-return:x", which pass the
        // position checks above.
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(interior))
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_CANONICAL_ID_REQUIRED");
        return new(parent, interior);
    }
    /// <summary>
    /// Validates an authored <c>:cell:xx:yy</c> identity; never scans for replacement cells.
    /// </summary>
    public static ArenaMapCellDestinationV01 ParseCell(string? destinationId)
    {
        if (string.IsNullOrWhiteSpace(destinationId))
            throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        // The last ":cell:" is used, so only the text after it is read as coordinates.
        int index = destinationId.LastIndexOf(":cell:", StringComparison.Ordinal);
        // This finds the nearest ":L" that ends at or before the cell marker. If there is no cell
        // marker, it stays -1 so the check below throws.
        int levelIndex = index < 0 ? -1 : destinationId.LastIndexOf(":L", index, StringComparison.Ordinal);
        if (index <= 0 || levelIndex <= 0 || levelIndex >= index)
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_FORMAT_INVALID");
        // For "town:L1:cell:03:07", levelIndex is 4 and index is 7, so levelId is "town" and mapId
        // is "town:L1".
        string levelId = destinationId[..levelIndex];
        string mapId = destinationId[..index];
        string[] coordinates = destinationId[(index + ":cell:".Length)..].Split(':');
        // The coordinate text must split into exactly two parts. int.TryParse accepts signs, so
        // negatives are rejected explicitly here.
        if (coordinates.Length != 2 || !int.TryParse(coordinates[0], out int cellX) || !int.TryParse(coordinates[1], out int cellY) || cellX < 0 || cellY < 0)
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_COORDINATES_INVALID");
        // Rebuilding with D2 padding forces one spelling: "3" or "+03" fails the comparison below
        // and only "03" passes. Values of 100 or more print as three digits.
        string canonical = $"{mapId}:cell:{cellX:D2}:{cellY:D2}";
        if (!string.Equals(destinationId, canonical, StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_CANONICAL_ID_REQUIRED");
        // The destination point is the centre of the named cell, in Arena units.
        ArenaCoordinateBridgePointV01 point = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cellX, cellY);
        return new(levelId, mapId, destinationId, cellX, cellY, new(point.X, point.Y));
    }

    /// <summary>
    /// Returns exactly the nominal walkable cell or one unique cardinal approach from an unwalkable source.
    /// </summary>
    public static ArenaMapTransitionArrivalV01 ResolveArrival(ArenaNormalizedMapPackage package, ArenaMapCellDestinationV01 destination)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        // The level must also exist in the package; matching the map id alone is not enough.
        if (!string.Equals(package.Identity.MapId, destination.MapId, StringComparison.Ordinal)
            || !package.Levels.Any(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)))
            throw new InvalidOperationException("TRANSITION_ARRIVAL_PACKAGE_IDENTITY_MISMATCH");
        // SingleOrDefault throws if the registry holds the same cell id more than once.
        ArenaNormalizedCell nominal = package.CellRegistry.SingleOrDefault(value => string.Equals(value.CellId, destination.CellId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("TRANSITION_NOMINAL_CELL_NOT_FOUND");
        if (IsWalkable(nominal)) return Arrival(destination.CellId, nominal, "NOMINAL_TRANSITION_CELL_WALKABLE");
        // A Manhattan distance of 1 selects only the four same-level orthogonal neighbours.
        // Sorting by Y then X only fixes the order, because exactly one match is required. For a
        // trigger at (5,5) with walkable (5,4) and (6,5), the count is 2 and the call throws with
        // ":2".
        ArenaNormalizedCell[] approaches = package.CellRegistry.Where(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)
            && Math.Abs(value.X - destination.CellX) + Math.Abs(value.Y - destination.CellY) == 1 && IsWalkable(value)).OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
        if (approaches.Length != 1)
            throw new InvalidOperationException($"TRANSITION_UNIQUE_WALKABLE_APPROACH_REQUIRED:{destination.CellId}:{approaches.Length}");
        return Arrival(destination.CellId, approaches[0], "SOURCE_TRIGGER_CELL_UNWALKABLE_UNIQUE_CARDINAL_APPROACH");
    }

    /// <summary>
    /// Solid cells never count as walkable. A cell that is only passable with an open door still
    /// counts.
    /// </summary>
    private static bool IsWalkable(ArenaNormalizedCell cell) => !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);

    private static ArenaMapTransitionArrivalV01 Arrival(string nominalCellId, ArenaNormalizedCell cell, string resolution)
    {
        // The position comes from the chosen arrival cell, while NominalTransitionCellId keeps the
        // trigger cell's id.
        ArenaCoordinateBridgePointV01 point = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.X, cell.Y);
        return new(nominalCellId, cell.CellId, cell.X, cell.Y, new(point.X, point.Y), resolution);
    }
}

/// <summary>
/// Typed destination facts resolved from one authored transition trigger.
/// </summary>
public sealed record ArenaMapCellDestinationV01(
    string LevelId,
    string MapId,
    string CellId,
    int CellX,
    int CellY,
    ArenaMapPositionV01 DestinationPoint);
