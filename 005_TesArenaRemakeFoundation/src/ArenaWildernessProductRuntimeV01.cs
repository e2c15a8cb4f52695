using System;
using System.Globalization;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Wilderness windows. A window's map id is
/// "ARENA-MAP-WILDERNESS-WINDOW-V01:&lt;location id&gt;:&lt;block x&gt;:&lt;block y&gt;", the block
/// coordinates in the 63x63 block domain (0 to 62 on each axis) around the location.
/// </summary>
public static class ArenaWildernessProductRuntimeV01
{
    public const string MapIdPrefix = "ARENA-MAP-WILDERNESS-WINDOW-V01:";
    public const int BlockDomainSize = 63;

    public static string BuildMapId(string locationId, int blockX, int blockY)
    {
        if (string.IsNullOrWhiteSpace(locationId))
            throw new ArgumentException("WILDERNESS_LOCATION_ID_REQUIRED", nameof(locationId));
        if (!InDomain(blockX) || !InDomain(blockY))
            throw new ArgumentOutOfRangeException(nameof(blockX), "WILDERNESS_BLOCK_OUT_OF_RANGE");
        return MapIdPrefix + locationId + ":"
            + blockX.ToString(CultureInfo.InvariantCulture) + ":"
            + blockY.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// True only for an id that BuildMapId would produce; the location id is everything between
    /// the prefix and the last two ':' separated fields, so it may itself contain ':'.
    /// </summary>
    public static bool TryParseMapId(string mapId, out string locationId, out int blockX, out int blockY)
    {
        locationId = "";
        blockX = -1;
        blockY = -1;
        if (mapId == null || !mapId.StartsWith(MapIdPrefix, StringComparison.Ordinal))
            return false;
        string rest = mapId.Substring(MapIdPrefix.Length);
        int ySeparator = rest.LastIndexOf(':');
        if (ySeparator <= 0)
            return false;
        int xSeparator = rest.LastIndexOf(':', ySeparator - 1);
        if (xSeparator <= 0)
            return false;
        string location = rest.Substring(0, xSeparator);
        if (!TryParseBlock(rest.Substring(xSeparator + 1, ySeparator - xSeparator - 1), out int x)
            || !TryParseBlock(rest.Substring(ySeparator + 1), out int y)
            || string.IsNullOrWhiteSpace(location))
            return false;
        locationId = location;
        blockX = x;
        blockY = y;
        return true;
    }

    private static bool InDomain(int block) => block >= 0 && block < BlockDomainSize;

    private static bool TryParseBlock(string text, out int value)
    {
        // Only the plain decimal form BuildMapId writes is accepted (no sign, no leading zeros).
        value = -1;
        if (text.Length == 0 || (text.Length > 1 && text[0] == '0'))
            return false;
        foreach (char c in text)
        {
            if (c < '0' || c > '9') return false;
        }
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && InDomain(value);
    }
}
