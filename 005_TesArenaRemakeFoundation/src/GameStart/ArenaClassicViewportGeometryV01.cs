using System;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The largest 4:3 rectangle that fits the client area, centred: the original 320x200 screen was
/// shown on a 4:3 display, so the bars left and right (or above and below) stay outside it.
/// </summary>
public readonly struct ArenaClassicViewportGeometryV01
{
    public const float PhysicalAspect = 4f / 3f;
    public ArenaViewportRectangleV01 ClientRect { get; }

    public ArenaClassicViewportGeometryV01(int clientWidth, int clientHeight)
    {
        int width = Math.Max(1, clientWidth), height = Math.Max(1, clientHeight);
        float fittedWidth = Math.Min(width, (float)Math.Floor(height * PhysicalAspect));
        float fittedHeight = Math.Min(height, (float)Math.Floor(fittedWidth / PhysicalAspect));
        ClientRect = new ArenaViewportRectangleV01(
            (float)Math.Floor((width - fittedWidth) * 0.5f),
            (float)Math.Floor((height - fittedHeight) * 0.5f),
            fittedWidth,
            fittedHeight);
    }

    /// <summary>
    /// Maps a rectangle in the original 320x200 logical screen into the fitted client rectangle.
    /// </summary>
    public ArenaViewportRectangleV01 LogicalRect(float x, float y, float width, float height)
    {
        float scaleX = ClientRect.Width / 320f, scaleY = ClientRect.Height / 200f;
        return new ArenaViewportRectangleV01(ClientRect.X + x * scaleX, ClientRect.Y + y * scaleY, width * scaleX, height * scaleY);
    }
}
