/*
 * Holds six strings in one immutable sealed record with value equality.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// Two instances with the same six strings compare equal.
/// </summary>
public sealed record ArenaWorldLocationGraphEdgeV01(
    string EdgeId,
    string EdgeKind,
    string SourceId,
    string DestinationId,
    string ArrivalAnchorId,
    string Disposition);
