using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Source transition FUN_317B_0084 is a field-session restore that FUN_1000_28BC invokes while its
/// caller rewrites position/level bytes; this function does not write heading. Generating-back
/// paths are the only FUN_317B_04DC call paths and search for a nonzero ordinary-move byte. The
/// caller clears ordinary-move to zero immediately before invoking either transition primitive,
/// so a normal ACD level turn is structurally outside that search contract. ACD MOVPOS bit0/bit1
/// therefore capture, preserve through CITYLST/DUNGLST loading, and restore the same ds:614
/// heading over all 512 units. WHERE moves carry no heading word, save/load validates the inclusive 0..511
/// save-file domain (0..255 current PlayerPosition byte), and WHERE OBNDDATA carries no heading;
/// Random OBNDs are not producers.
/// </summary>
public static class ArenaRandomDungeonArrivalFacingRuntimeV01
{
    public const string RandomDungeonMapFamily = "RANDOM_DUNGEON_INSTANCE";
    public const string WorldTravelArrivalSuffix = ":arrival:WORLD_TRAVEL";
    public const string OriginalProgramSha256 =
        "212423c1ad1cd01739d5de2f6c9ce3950853571d4ac404ae1fa4978f7821fff3";
    /// <summary>
    /// The live and captured offsets pair with the copy directions named in Authority. Capture
    /// reads the live slot and restore writes it back.
    /// </summary>
    public const int LivePlayerHeadingDataOffset = 0xC3DA;
    public const int CapturedPlayerHeadingDataOffset = 0x0614;
    public const string CaptureFunction = "FUN_317b_04dc";
    public const string RestoreFunction = "FUN_317b_0084";
    public const string Authority =
        "ACD.UNPACKED.EXE:FUN_317B_04DC DS:C3DA_TO_DS:0614;" +
        "FUN_317B_0084 DS:0614_TO_DS:C3DA;" +
        "FUN_1000_28BC_NO_HEADING_WRITE";
    public const string PlayerStartCertification = "PASS_POSITION_SESSION_HEADING_CAPTURE_RESTORE";
    public const string ArrivalDisposition =
        "SOURCE_NEAREST_WALKABLE_CELL_TO_INCOMING_CONNECTOR_WITH_SESSION_HEADING_CAPTURE_RESTORE";

    public static bool RequiresIncomingHeadingPreservation(
        string? mapFamily,
        string? arrivalAnchorId,
        bool placePlayerAtArrival)
    {
        // All four conditions must hold. The suffix test is ordinal and case-sensitive, and a null
        // or blank anchor never qualifies.
        return placePlayerAtArrival &&
               string.Equals(mapFamily, RandomDungeonMapFamily, StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(arrivalAnchorId) &&
               arrivalAnchorId.EndsWith(WorldTravelArrivalSuffix, StringComparison.Ordinal);
    }

    public static int ResolveRequiredIncomingHeading(
        string? mapFamily,
        string? arrivalAnchorId,
        bool placePlayerAtArrival,
        int incomingHeading)
    {
        // Callers must check RequiresIncomingHeadingPreservation first. Calling this in any other
        // case throws instead of returning a default.
        if (!RequiresIncomingHeadingPreservation(mapFamily, arrivalAnchorId, placePlayerAtArrival))
        {
            throw new InvalidOperationException("RANDOM_DUNGEON_INCOMING_HEADING_POLICY_NOT_APPLICABLE");
        }
        // The bounds are inclusive, covering 512 heading units. Values outside them are rejected
        // instead of wrapped.
        if (incomingHeading is < 0 or > 511)
        {
            throw new InvalidOperationException("RANDOM_DUNGEON_INCOMING_HEADING_OUTSIDE_SOURCE_DOMAIN");
        }
        // The heading is returned unchanged, with no normalisation into another range.
        return incomingHeading;
    }
}

public readonly record struct ArenaMapPositionV01(int X, int Y);

public sealed record ArenaMapCellDestinationV01(
    string MapId,
    string LevelId,
    string CellId,
    int CellX,
    int CellY,
    ArenaMapPositionV01 ArrivalPoint);
