/*
 * Parses colon-delimited destination ids into map-arrival, runtime-return and cell destination
 * records. It also resolves a cell destination against a normalized map package to a walkable
 * arrival cell and that cell's center in arena units. Every parser rejects malformed or
 * non-canonical ids with an InvalidOperationException whose message is a fixed code, so an
 * accepted id matches its parsed parts exactly. ResolveArrival takes a ParseCell result together
 * with the package for the same map and level. The persistent map state and return context compare
 * stored identity against a load plan or the world's map records and throw on mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// BEGIN_191D map transition destinations.  Runtime data chooses these
/// identities; no source slot, numeric modulo, or native D-pad branch appears.
/// </summary>
public static class ArenaMapTransitionDestinationRuntimeV01 {
    /// <summary>
    /// The marker must occur exactly once, not at index 0, and must be followed by at least one
    /// character. For example, "A:arrival:B" yields map id "A", and the whole string is kept as the
    /// arrival anchor id.
    /// </summary>
    public static ArenaMapArrivalDestinationV01 ParseMapArrival(string destinationId) {
        if (string.IsNullOrWhiteSpace(destinationId)) throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        var marker = destinationId.IndexOf(":arrival:", StringComparison.Ordinal);
        if (marker <= 0 || marker != destinationId.LastIndexOf(":arrival:", StringComparison.Ordinal)
            || marker + ":arrival:".Length >= destinationId.Length)
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_FORMAT_INVALID");
        var mapId = destinationId[..marker];
        if (!destinationId.StartsWith(mapId + ":arrival:", StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_MAP_ARRIVAL_DESTINATION_CANONICAL_ID_REQUIRED");
        return new(mapId, destinationId);
    }

    /// <summary>
    /// The marker must occur once, not at the start, and must have text after it.
    /// "P:runtime-return:I" yields parent "P" and interior "I". The later whitespace check also
    /// rejects halves made only of spaces, which the index tests alone let through.
    /// </summary>
    public static ArenaMapRuntimeReturnDestinationV01 ParseRuntimeReturn(string destinationId) {
        if (string.IsNullOrWhiteSpace(destinationId)) throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        var marker = destinationId.IndexOf(":runtime-return:", StringComparison.Ordinal);
        if (marker <= 0 || marker != destinationId.LastIndexOf(":runtime-return:", StringComparison.Ordinal)
            || marker + ":runtime-return:".Length >= destinationId.Length)
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_FORMAT_INVALID");
        var parentMapId = destinationId[..marker];
        var interiorMapId = destinationId[(marker + ":runtime-return:".Length)..];
        if (string.IsNullOrWhiteSpace(parentMapId) || string.IsNullOrWhiteSpace(interiorMapId))
            throw new InvalidOperationException("TRANSITION_RUNTIME_RETURN_DESTINATION_CANONICAL_ID_REQUIRED");
        return new(parentMapId, interiorMapId);
    }

    /// <summary>
    /// Uses the last ":cell:" and the last ":L" before it. The map id is everything before ":L",
    /// and the level id is everything before ":cell:". For example, "M:L1:cell:03:07" gives map
    /// "M", level "M:L1" and cell (3, 7).
    /// </summary>
    public static ArenaMapCellDestinationV01 ParseCell(string destinationId) {
        if (string.IsNullOrWhiteSpace(destinationId)) throw new InvalidOperationException("TRANSITION_DESTINATION_ID_REQUIRED");
        var marker = destinationId.LastIndexOf(":cell:", StringComparison.Ordinal);
        var levelMarker = marker < 0 ? -1 : destinationId.LastIndexOf(":L", marker, StringComparison.Ordinal);
        if (marker <= 0 || levelMarker <= 0 || levelMarker >= marker) throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_FORMAT_INVALID");
        var mapId = destinationId[..levelMarker];
        var levelId = destinationId[..marker];
        // Exactly two non-negative integer parts must follow ":cell:". Extra colons, signs that
        // parse to negatives, or non-numbers all fail here.
        var suffix = destinationId[(marker + ":cell:".Length)..].Split(':');
        if (suffix.Length != 2 || !int.TryParse(suffix[0], out var x) || !int.TryParse(suffix[1], out var y) || x < 0 || y < 0)
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_COORDINATES_INVALID");
        // The coordinates are re-rendered with two-digit padding and compared ordinally.
        // "M:L1:cell:3:7" or "M:L1:cell:+3:07" therefore parse as integers but fail as
        // non-canonical. Values of 100 or more render with three digits and still match.
        var canonical = $"{levelId}:cell:{x:D2}:{y:D2}";
        if (!string.Equals(destinationId, canonical, StringComparison.Ordinal))
            throw new InvalidOperationException("TRANSITION_CELL_DESTINATION_CANONICAL_ID_REQUIRED");
        var center = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(x, y);
        return new(mapId, levelId, destinationId, x, y, new(center.X, center.Y));
    }

    /// <summary>
    /// Checks that the package is for the destination's map and contains its level before touching
    /// cells. SingleOrDefault throws if the registry holds the nominal cell id more than once.
    /// </summary>
    public static ArenaMapTransitionArrivalV01 ResolveArrival(
        ArenaNormalizedMapPackage package, ArenaMapCellDestinationV01 destination) {
        if (package is null) throw new ArgumentNullException(nameof(package));
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        if (!string.Equals(package.Identity.MapId, destination.MapId, StringComparison.Ordinal)
            || !package.Levels.Any(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)))
            throw new InvalidOperationException("TRANSITION_ARRIVAL_PACKAGE_IDENTITY_MISMATCH");
        var nominal = package.CellRegistry.SingleOrDefault(value => string.Equals(value.CellId, destination.CellId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("TRANSITION_NOMINAL_CELL_NOT_FOUND");
        // When the nominal cell itself is walkable, it is the arrival cell and no neighbour search
        // runs.
        if (IsWalkable(nominal)) return Arrival(destination.CellId, nominal, "NOMINAL_TRANSITION_CELL_WALKABLE");
        // Collects walkable cells on the same level at Manhattan distance 1, meaning only the four
        // orthogonal neighbours. For a solid nominal cell at (5,5), only (5,4), (4,5), (6,5) and
        // (5,6) are candidates.
        var approaches = package.CellRegistry
            .Where(value => string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)
                && Math.Abs(value.X - destination.CellX) + Math.Abs(value.Y - destination.CellY) == 1
                && IsWalkable(value))
            .OrderBy(value => value.Y).ThenBy(value => value.X).ToArray();
        // Zero or several walkable neighbours is an error, and the message carries the nominal
        // cell id and the count. So the fallback applies only when exactly one approach exists,
        // for example only (6,5) open around (5,5).
        if (approaches.Length != 1)
            throw new InvalidOperationException($"TRANSITION_UNIQUE_WALKABLE_APPROACH_REQUIRED:{destination.CellId}:{approaches.Length}");
        return Arrival(destination.CellId, approaches[0], "SOURCE_TRIGGER_CELL_UNWALKABLE_UNIQUE_CARDINAL_APPROACH");
    }

    /// <summary>
    /// Solid cells never count. Otherwise a cell qualifies if it is walkable either without doors
    /// or with a door open, so the current door state is not consulted here.
    /// </summary>
    private static bool IsWalkable(ArenaNormalizedCell cell)
        => !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);
    /// <summary>
    /// Keeps the nominal id beside the chosen cell, so a result whose ArrivalCellId differs shows
    /// the neighbour fallback was used.
    /// </summary>
    private static ArenaMapTransitionArrivalV01 Arrival(string nominalCellId, ArenaNormalizedCell cell, string resolution) {
        var center = ArenaCoordinateBridgeV01.CanonicalCellCenterToArenaUnits(cell.X, cell.Y);
        return new(nominalCellId, cell.CellId, cell.X, cell.Y, new(center.X, center.Y), resolution);
    }
}

/// <summary>
/// ArrivalPoint is the arrival cell's center from the coordinate bridge. Resolution is one of the
/// two codes set in ResolveArrival.
/// </summary>
public sealed record ArenaMapTransitionArrivalV01(
    string NominalTransitionCellId, string ArrivalCellId, int ArrivalCellX, int ArrivalCellY,
    ArenaMapPositionV01 ArrivalPoint, string Resolution);
/// <summary>
/// ArrivalAnchorId holds the full destination id, not only the text after the marker.
/// </summary>
public sealed record ArenaMapArrivalDestinationV01(string MapId, string ArrivalAnchorId);
public sealed record ArenaMapRuntimeReturnDestinationV01(string ParentMapId, string InteriorMapId);

/// <summary>
/// BEGIN_191D per-game live presentation state.  Scene lifetime carries only
/// these explicit fields; no JSON global or static dictionary is authority.
/// </summary>
public sealed partial class ArenaPersistentMapStateV01 {
    public string MapId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public long GameSessionGenerationId { get; set; }
    public long WorldGenerationId { get; set; }
    public string PackageSha256 { get; set; } = "";
    public string PackageCompilerId { get; set; } = "";
    /// <summary>
    /// Defaults to a fixed compiler id, unlike the other identity strings, which start empty.
    /// </summary>
    public string PresentationCompilerId { get; set; } = "ARENA_MAP_PRESENTATION_COMPILER_V02";
    public string MapFamily { get; set; } = "";
    public string SourceMapMifName { get; set; } = "";
    public string SourceMapMifSha256 { get; set; } = "";
    public long MapGenerationId { get; set; }
    public string LastLevelId { get; set; } = "";
    public string LastArrivalAnchorId { get; set; } = "";
    public ArenaMapPositionV01 PlayerPosition { get; set; }
    public int PlayerFacing { get; set; }
    /// <summary>
    /// All keyed collections use ordinal comparison, so ids differing only in case are distinct
    /// entries.
    /// </summary>
    public Dictionary<string, bool> DoorOpenById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> DoorStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ActorStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> DynamicActorBlueprintById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> DynamicEntityBlueprintById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ContainerStateById { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ItemStateById { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ExploredCellIds { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Stores one byte-sized reveal grade per cell id, separate from the plain ExploredCellIds set.
    /// </summary>
    public Dictionary<string, byte> AutomapRevealGradeByCellId { get; set; } = new(StringComparer.Ordinal);
    public HashSet<string> ConsumedDescriptiveEventIds { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> TransitionStateById { get; set; } = new(StringComparer.Ordinal);
    /// <summary>
    /// The RNG state is stored together with its consumption count.
    /// </summary>
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public long NextEncounterEventSequence { get; set; }
    public bool Mode4Availability191D { get; set; }
    public Dictionary<string, string> TerrainMutationByKey { get; set; } = new(StringComparer.Ordinal);
    public long MutationSequence { get; set; }
    public bool IsLoaded { get; set; }
    /// <summary>
    /// Returns true when any entry has a null, empty or whitespace key or value. An empty
    /// dictionary is therefore valid.
    /// </summary>
    private static bool InvalidTextState(IReadOnlyDictionary<string, string> values)
        => values.Any(pair => string.IsNullOrWhiteSpace(pair.Key) || string.IsNullOrWhiteSpace(pair.Value));

    /// <summary>
    /// Runs stored-state validation first, then the source binding check, then an ordinal
    /// comparison of every identity string. The generation ids must also be equal. Any single
    /// difference throws the same identity-mismatch code.
    /// </summary>
    public void ValidateIdentity(ArenaProductionMapLoadPlanV01 plan) {
        ValidateStoredState();
        ValidateSourceBinding(plan);
        if (!string.Equals(MapId, plan.MapId, StringComparison.Ordinal)
            || !string.Equals(LocationId, plan.LocationId, StringComparison.Ordinal)
            || !string.Equals(PackageSha256, plan.PackageSha256, StringComparison.Ordinal)
            || !string.Equals(PackageCompilerId, plan.PackageCompilerId, StringComparison.Ordinal)
            || !string.Equals(PresentationCompilerId, plan.PresentationCompilerId, StringComparison.Ordinal)
            || !string.Equals(MapFamily, plan.MapFamily, StringComparison.Ordinal)
            || GameSessionGenerationId != plan.GameSessionGenerationId
            || WorldGenerationId != plan.WorldGenerationId)
            throw new InvalidOperationException("PERSISTENT_MAP_STATE_IDENTITY_MISMATCH");
    }

    public void ValidateSourceBinding(ArenaProductionMapLoadPlanV01 plan) {
        // Recovery of a rejected candidate legitimately leaves this identity
        // empty; it is never permission for a caller to adopt the candidate.
        if (SourceMapMifName.Length == 0) return;
        // With a non-empty stored name, both the MIF name and its hash must equal the plan's
        // exactly, using ordinal string equality.
        if (SourceMapMifName != plan.SourceMapMifName || SourceMapMifSha256 != plan.SourceMapMifSha256)
            throw new InvalidOperationException("PERSISTENT_MAP_SOURCE_BINDING_MISMATCH");
    }
}

/// <summary>
/// Holds a destination map id together with the source map, location, level, transition, position
/// and facing, plus the generation ids captured with them.
/// </summary>
public sealed class ArenaMapReturnContextV01 {
    public string DestinationMapId { get; set; } = "";
    public string SourceMapId { get; set; } = "";
    public string SourceLocationId { get; set; } = "";
    public string SourceLevelId { get; set; } = "";
    public string SourceTransitionId { get; set; } = "";
    public ArenaMapPositionV01 SourcePosition { get; set; }
    public int SourceFacing { get; set; }
    public bool PreserveCurrentFacingOnReturn { get; set; }
    public long GameSessionGenerationId { get; set; }
    public long WorldGenerationId { get; set; }
    /// <summary>
    /// Every source id must be non-blank and both generation ids must be positive. The source map
    /// must exist in world.Maps with the same location and generations. For example, a context
    /// captured at session generation 3 is rejected once that map's record reports 4.
    /// </summary>
    public void Validate(string expectedDestinationMapId, ArenaWorldRuntimeStateV01 world) {
        if (world is null) throw new ArgumentNullException(nameof(world));
        // The nominal destination is compiler algebra; arrival is resolved and
        // recorded by the corresponding ordered spawn action.  A return context
        // must bind the requested map plus concrete source identity.
        if (string.IsNullOrWhiteSpace(expectedDestinationMapId)
            || !string.Equals(DestinationMapId, expectedDestinationMapId, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(SourceMapId) || string.IsNullOrWhiteSpace(SourceLocationId)
            || string.IsNullOrWhiteSpace(SourceLevelId) || string.IsNullOrWhiteSpace(SourceTransitionId)
            || GameSessionGenerationId <= 0 || WorldGenerationId <= 0
            || !world.Maps.TryGetValue(SourceMapId, out var source)
            || !string.Equals(source.LocationId, SourceLocationId, StringComparison.Ordinal)
            || source.GameSessionGenerationId != GameSessionGenerationId
            || source.WorldGenerationId != WorldGenerationId)
            throw new InvalidOperationException("MAP_RETURN_CONTEXT_IDENTITY_INVALID");
    }
}
