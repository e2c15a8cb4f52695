namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One window size the launcher offers, with its label and aspect ratio as shown.
/// </summary>
public sealed record ArenaLauncherResolutionV01(int Width, int Height, string AspectRatio)
{
    public string Label => Width + " x " + Height;
    /// <summary>The window (or exclusive display mode) size this entry asks for.</summary>
    public int OutputWidth => Width;
    public int OutputHeight => Height;
}
