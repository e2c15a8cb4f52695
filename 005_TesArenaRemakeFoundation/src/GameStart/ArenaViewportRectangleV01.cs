namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// A rectangle on the screen or in the classic 320x200 space: left, top, width and height.
/// </summary>
public readonly record struct ArenaViewportRectangleV01(float X, float Y, float Width, float Height)
{
    public bool Contains(float x, float y)
    {
        return x >= X && x < X + Width && y >= Y && y < Y + Height;
    }
}
