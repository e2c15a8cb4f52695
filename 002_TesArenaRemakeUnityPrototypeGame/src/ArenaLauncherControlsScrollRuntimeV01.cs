using System;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// First visible row of the launcher's control-binding list: the list shows a fixed number of
/// rows and never scrolls past its last full page.
/// </summary>
public static class ArenaLauncherControlsScrollRuntimeV01
{
    public static int MaximumOffset(int rowCount, int visibleRows) =>
        Math.Max(0, rowCount - Math.Max(1, visibleRows));

    public static int ClampOffset(int offset, int rowCount, int visibleRows) =>
        Math.Clamp(offset, 0, MaximumOffset(rowCount, visibleRows));

    /// <summary>
    /// Wheel up (positive delta) moves one row towards the top, wheel down one row towards the end.
    /// </summary>
    public static int ApplyMouseWheel(int offset, float wheelDelta, int rowCount, int visibleRows)
    {
        int step = wheelDelta > 0f ? -1 : wheelDelta < 0f ? 1 : 0;
        return ClampOffset(offset + step, rowCount, visibleRows);
    }
}
