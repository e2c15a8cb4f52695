/*
 * Immutable value pairing source and destination map IDs and block coordinates with a location ID
 * and a position.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.Foundation;

/// <summary>
/// As a positional record, two instances with equal members compare equal and hash alike.
/// </summary>
public sealed record ArenaWildernessWindowShiftV01(
    string SourceMapId,
    string DestinationMapId,
    string LocationId,
    int SourceBlockX,
    int SourceBlockY,
    int DestinationBlockX,
    int DestinationBlockY,
    ArenaMapPositionV01 WrappedPosition);
