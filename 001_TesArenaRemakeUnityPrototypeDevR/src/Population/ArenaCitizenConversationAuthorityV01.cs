using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The fixed menus of a street conversation and the answer to "where is": the compass direction
/// and the approximate distance in cells from the player to the target, and whether the answer is
/// inscribed on the automap rather than only spoken. Positions are Arena units, 128 per cell.
/// </summary>
public static class ArenaCitizenConversationAuthorityV01
{
    /// <summary>Plain choice: targets farther than this many cells are inscribed on the map.</summary>
    public const int MapInscriptionDistanceCells = 16;

    /// <summary>Index 0 is a general rumour, 1 a work rumour and 2 is Back, as the rumour handler reads them.</summary>
    public static readonly IReadOnlyList<string> RumorChoices = new[] { "General", "Work", "Back" };

    public static readonly IReadOnlyList<string> AskAboutChoices = new[] { "Where is...", "Rumors...", "Back" };

    /// <summary>The wilderness offers at most one inn, one temple and one dungeon; each label is shown.</summary>
    public static readonly IReadOnlyList<string> WildernessWhereIsChoices = new[]
    {
        "Inn", "Temple", "Nearest Inn", "Nearest Temple", "Nearest Dungeon"
    };

    private static readonly string[] CompassPoints =
    {
        "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west"
    };

    public static bool WhereIsUsesMapInscription(int approximateDistanceCells)
    {
        return approximateDistanceCells > MapInscriptionDistanceCells;
    }

    /// <summary>
    /// One of eight compass points from the player to the target. -Y is north and +X is east, as
    /// on the map (a cell delta of -1 on Y is north). A target on the player's own spot is "here".
    /// </summary>
    public static string WhereIsDirection(int playerX, int playerY, int targetX, int targetY)
    {
        int dx = targetX - playerX;
        int dy = targetY - playerY;
        if (dx == 0 && dy == 0) return "here";
        double degrees = Math.Atan2(dx, -dy) * 180.0 / Math.PI;
        int sector = (int)Math.Round((degrees + 360.0) % 360.0 / 45.0) % 8;
        return CompassPoints[sector];
    }

    public static int WhereIsApproximateDistanceCells(int playerX, int playerY, int targetX, int targetY)
    {
        return ArenaCitizenAuthorityV01.ApproximateDistance(playerX, playerY, targetX, targetY) / ArenaCitizenAuthorityV01.CellUnits;
    }
}
