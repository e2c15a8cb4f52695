using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The eight attribute rows of the character creation screen, in attribute order, 8 pixels apart
/// from y 48. Values are drawn right-aligned at x 25 (13 wide); the UPDOWN arrows of a row stand
/// at x 38 (8 wide, 16 high): the upper half increases, the lower half decreases.
/// </summary>
public static class ArenaAttributeNativeRowRegistryV03
{
    public static IReadOnlyList<ArenaAttributeNativeRowV03> Rows { get; } = Enum.GetValues(typeof(ArenaAttributeIdV01))
        .Cast<ArenaAttributeIdV01>()
        .Select((id, row) =>
        {
            int y = (int)ArenaClassicUiResourcesV01.FirstAttributeArrowY + row * (int)ArenaClassicUiResourcesV01.AttributeRowPitch;
            int x = (int)ArenaClassicUiResourcesV01.AttributeArrowX;
            int width = (int)ArenaClassicUiResourcesV01.AttributeArrowWidth;
            int half = (int)ArenaClassicUiResourcesV01.AttributeArrowHeight / 2;
            return new ArenaAttributeNativeRowV03(id, id.ToString(), row,
                new ArenaNativeRectV01(25, y, 13, 8),
                new ArenaNativeRectV01(x, y, width, half),
                new ArenaNativeRectV01(x, y + half, width, half));
        })
        .ToArray();

    /// <summary>Every registry attribute must have a row and every row an attribute.</summary>
    public static void Validate(IReadOnlyCollection<string> attributes)
    {
        if (attributes == null) throw new ArgumentNullException(nameof(attributes));
        var names = new HashSet<string>(attributes, StringComparer.Ordinal);
        if (names.Count != Rows.Count || Rows.Any(row => !names.Contains(row.StableId)))
            throw new InvalidOperationException("ATTRIBUTE_NATIVE_ROWS_DO_NOT_MATCH_REGISTRY");
    }

    public static ArenaAttributeNativeRowV03 ByRow(int row)
    {
        if (row < 0 || row >= Rows.Count) throw new ArgumentOutOfRangeException(nameof(row));
        return Rows[row];
    }

    /// <summary>+1 or −1 when the point is on the active row's increase or decrease control, else 0.</summary>
    public static int AdjustmentDeltaAt(int activeRow, int x, int y)
    {
        if (activeRow < 0 || activeRow >= Rows.Count) return 0;
        var row = Rows[activeRow];
        if (Contains(row.PlusControlRectangle, x, y)) return 1;
        if (row.MinusControlRectangle is { } minus && Contains(minus, x, y)) return -1;
        return 0;
    }

    /// <summary>The row whose value or label band holds the point (x below the arrows), or −1.</summary>
    public static int SelectableRowAt(int x, int y)
    {
        foreach (var row in Rows)
        {
            var value = row.ValueRectangle;
            if (x >= 0 && x < value.X + value.Width && y >= value.Y && y < value.Y + value.Height) return row.SourceRowIndex;
        }
        return -1;
    }

    private static bool Contains(ArenaNativeRectV01 rectangle, int x, int y) =>
        x >= rectangle.X && x < rectangle.X + rectangle.Width && y >= rectangle.Y && y < rectangle.Y + rectangle.Height;
}
