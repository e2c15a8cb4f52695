/*
 * Places Arena's 320x200 logical screen inside a client area, using the rectangle from
 * ArenaClassicViewportGeometryV01. It then maps between logical coordinates and client pixels
 * through per-axis scales taken from that rectangle, so drawn rects and hit-tested points share
 * one mapping.
 */
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Maps client pixels to Arena's 320x200 logical screen.</summary>
public readonly struct ArenaClassicViewportV01
{
    public const int LogicalWidth = 320; public const int LogicalHeight = 200;
    public const float PhysicalAspect = 1.3333334f;
    public UnityEngine.Rect ClientRect { get; }
    /// <summary>
    /// Axes scale independently; for example, a 640x400 rect gives a scale of 2 on each axis.
    /// </summary>
    public float ScaleX => ClientRect.width / LogicalWidth;
    public float ScaleY => ClientRect.height / LogicalHeight;
    public ArenaClassicViewportV01(int clientWidth, int clientHeight)
    {
        TesArenaRemake.Foundation.GameStart.ArenaViewportRectangleV01 rectangle = new TesArenaRemake.Foundation.GameStart.ArenaClassicViewportGeometryV01(clientWidth, clientHeight).ClientRect;
        ClientRect = new UnityEngine.Rect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
    }

    public UnityEngine.Rect LogicalRect(float x, float y, float width, float height) => new(ClientRect.x + x * ScaleX, ClientRect.y + y * ScaleY, width * ScaleX, height * ScaleY);
    public bool TryClientToLogical(UnityEngine.Vector2 clientPoint, out UnityEngine.Vector2Int logical)
    {
        if (ClientRect.Contains(clientPoint))
        {
            // Floor then clamp keeps results within 0..319 and 0..199, even if float division
            // lands on the edge.
            logical = new(UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((clientPoint.x - ClientRect.x) / ScaleX), 0, LogicalWidth - 1), UnityEngine.Mathf.Clamp(UnityEngine.Mathf.FloorToInt((clientPoint.y - ClientRect.y) / ScaleY), 0, LogicalHeight - 1)); return true;
        }
        // Points outside the rect report -1,-1 and false.
        logical = new(-1, -1);
        return false;
    }
}
