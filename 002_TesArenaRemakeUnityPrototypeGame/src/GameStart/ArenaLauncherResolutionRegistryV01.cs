/*
 * Holds the fixed lists of window sizes and frame-rate limits the launcher offers, in the order
 * shown. Require turns a chosen width and height back into its registry entry and refuses any size
 * not in the list.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The window sizes and frame-rate limits the launcher offers. A negative limit means unlimited.
/// </summary>
public static class ArenaLauncherResolutionRegistryV01
{
    /// <summary>
    /// Entries run from smallest to largest, and each width and height pair appears only once, so a
    /// lookup matches at most one entry.
    /// </summary>
    public static IReadOnlyList<ArenaLauncherResolutionV01> Resolutions { get; } = new[]
    {
        new ArenaLauncherResolutionV01(320, 200, "16:10"),
        new ArenaLauncherResolutionV01(640, 400, "16:10"),
        new ArenaLauncherResolutionV01(640, 480, "4:3"),
        new ArenaLauncherResolutionV01(800, 600, "4:3"),
        new ArenaLauncherResolutionV01(960, 600, "16:10"),
        new ArenaLauncherResolutionV01(1024, 768, "4:3"),
        new ArenaLauncherResolutionV01(1152, 864, "4:3"),
        new ArenaLauncherResolutionV01(1280, 720, "16:9"),
        new ArenaLauncherResolutionV01(1280, 800, "16:10"),
        new ArenaLauncherResolutionV01(1280, 960, "4:3"),
        new ArenaLauncherResolutionV01(1280, 1024, "5:4"),
        new ArenaLauncherResolutionV01(1366, 768, "16:9"),
        new ArenaLauncherResolutionV01(1440, 900, "16:10"),
        new ArenaLauncherResolutionV01(1600, 900, "16:9"),
        new ArenaLauncherResolutionV01(1600, 1000, "16:10"),
        new ArenaLauncherResolutionV01(1600, 1200, "4:3"),
        new ArenaLauncherResolutionV01(1680, 1050, "16:10"),
        new ArenaLauncherResolutionV01(1920, 1080, "16:9"),
        new ArenaLauncherResolutionV01(1920, 1200, "16:10"),
        new ArenaLauncherResolutionV01(2560, 1080, "21:9"),
        new ArenaLauncherResolutionV01(2560, 1440, "16:9"),
        new ArenaLauncherResolutionV01(2560, 1600, "16:10"),
        new ArenaLauncherResolutionV01(3440, 1440, "21:9"),
        new ArenaLauncherResolutionV01(3840, 1600, "21:9"),
        new ArenaLauncherResolutionV01(3840, 2160, "16:9"),
    };

    /// <summary>
    /// The -1 entry is the unlimited choice; the others are frames per second.
    /// </summary>
    public static IReadOnlyList<int> FrameRateLimits { get; } = new[] { -1, 30, 60, 120 };

    /// <summary>
    /// The registry entry of exactly this size; a size the launcher does not offer is refused.
    /// </summary>
    public static ArenaLauncherResolutionV01 Require(int width, int height)
    {
        // A linear scan over both dimensions; the aspect-ratio label plays no part in the match.
        foreach (var resolution in Resolutions)
            if (resolution.Width == width && resolution.Height == height)
                return resolution;
        // The message carries the refused size, for example "LAUNCHER_RESOLUTION_NOT_OFFERED
        // 1000x700".
        throw new InvalidOperationException("LAUNCHER_RESOLUTION_NOT_OFFERED " + width + "x" + height);
    }
}
