/*
 * Finds a string's position in a read-only list, or -1 when absent.
 */
namespace TesArenaRemake.UnityPrototype.GameStart;

internal static class ArenaAtlasReviewListExtensionsV01
{
    public static int IndexOf(this System.Collections.Generic.IReadOnlyList<string> values, string value)
    {
        // Ordinal forward scan; duplicates return the earliest index.
        for (int x = 0; x < values.Count; x++)
        if (string.Equals(values[x], value, System.StringComparison.Ordinal))
        {
            return x;
        }
        return -1;
    }
}
