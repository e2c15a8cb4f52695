namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Where a full-screen cinematic frame is shown: like the classic screens, the 4:3 rectangle
/// centred in the client area.
/// </summary>
public readonly struct ArenaCinematicPresentationGeometryV01
{
    public ArenaViewportRectangleV01 ClientRect { get; }

    public ArenaCinematicPresentationGeometryV01(int clientWidth, int clientHeight)
    {
        ClientRect = new ArenaClassicViewportGeometryV01(clientWidth, clientHeight).ClientRect;
    }
}
