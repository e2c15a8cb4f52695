/*
 * Lists six display modes as distinct values; Borderless and BorderlessFullscreen never compare
 * equal.
 */
namespace TesArenaRemake.Foundation.GameStart;

public enum ArenaLauncherDisplayModeV01
{
    Windowed,
    BorderlessFullscreen,
    ExclusiveFullscreen,
    Borderless,
    Exclusive,
    WindowedBorderless,
}
