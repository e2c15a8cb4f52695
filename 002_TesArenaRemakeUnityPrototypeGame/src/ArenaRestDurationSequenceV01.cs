using System.Globalization;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>The rest panel's typed duration.</summary>
public static class ArenaRestDurationSequenceV01
{
    /// <summary>
    /// Reads the hours typed into the rest panel: digits only, at least one hour. Anything else
    /// (empty, zero, signs or other characters) is refused.
    /// </summary>
    public static bool TryParseSourceEntry(string entry, out int hours)
    {
        hours = 0;
        if (string.IsNullOrEmpty(entry)) return false;
        foreach (char character in entry)
            if (character < '0' || character > '9') return false;
        return int.TryParse(entry, NumberStyles.None, CultureInfo.InvariantCulture, out hours) && hours > 0;
    }
}
