using System;
using System.Numerics;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Where the classic 320x200 screen, its HUD strip (rows 147 to 199) and the 320x147 world view
/// land in a client window. The classic screen keeps the original 4:3 display shape: it fills the
/// client height, is centred, and leaves side gutters on wider windows. Modern HUD profiles give
/// the world the whole window and show no classic HUD; the enhanced profiles split the HUD strip
/// into five panels (vitals, actions, messages, spells, map).
/// </summary>
public sealed class ArenaGameplayPresentationGeometryV01
{
    public const float ClassicWidth = 320f;
    public const float ClassicHeight = 200f;
    public const float ClassicHudTop = 147f;
    public const float ClassicWorldHeight = ClassicHudTop;

    public ArenaGameplayPresentationGeometryV01(int clientWidth, int clientHeight, ArenaHudProfileV01 hudProfile)
    {
        ClientWidth = Math.Max(1, clientWidth);
        ClientHeight = Math.Max(1, clientHeight);
        HudProfile = hudProfile;
        float canvasWidth = Math.Min(ClientWidth, ClientHeight * 4f / 3f);
        float canvasHeight = canvasWidth < ClientWidth ? ClientHeight : canvasWidth * 3f / 4f;
        CanvasLeft = (ClientWidth - canvasWidth) / 2f;
        CanvasTop = (ClientHeight - canvasHeight) / 2f;
        ClassicScaleX = canvasWidth / ClassicWidth;
        ClassicScaleY = canvasHeight / ClassicHeight;
        HasClassicHud = hudProfile is not (ArenaHudProfileV01.Modern or ArenaHudProfileV01.ModernMinimal or ArenaHudProfileV01.ModernEnhanced);
        HasEnhancedHud = hudProfile is ArenaHudProfileV01.ClassicEnhanced or ArenaHudProfileV01.ModernEnhanced;
        HasClassicHudSideGutters = HasClassicHud && canvasWidth < ClientWidth - 0.5f;
        ClassicHudRect = HasClassicHud ? ClassicLogicalRect(0, ClassicHudTop, ClassicWidth, ClassicHeight - ClassicHudTop) : new ArenaViewportRectangleV01(0, ClientHeight, ClientWidth, 0);
        WorldRect = HasClassicHud ? ClassicLogicalRect(0, 0, ClassicWidth, ClassicWorldHeight) : new ArenaViewportRectangleV01(0, 0, ClientWidth, ClientHeight);
        if (HasEnhancedHud)
        {
            var strip = HasClassicHud ? ClassicHudRect : new ArenaViewportRectangleV01(0, ClientHeight * 0.8f, ClientWidth, ClientHeight * 0.2f);
            float panel = strip.Width / 5f;
            EnhancedVitalsRect = new ArenaViewportRectangleV01(strip.X, strip.Y, panel, strip.Height);
            EnhancedActionsRect = new ArenaViewportRectangleV01(strip.X + panel, strip.Y, panel, strip.Height);
            EnhancedMessagesRect = new ArenaViewportRectangleV01(strip.X + 2 * panel, strip.Y, panel, strip.Height);
            EnhancedSpellsRect = new ArenaViewportRectangleV01(strip.X + 3 * panel, strip.Y, panel, strip.Height);
            EnhancedMapRect = new ArenaViewportRectangleV01(strip.X + 4 * panel, strip.Y, panel, strip.Height);
        }
    }

    public int ClientWidth { get; }
    public int ClientHeight { get; }
    public ArenaHudProfileV01 HudProfile { get; }
    public float CanvasLeft { get; }
    public float CanvasTop { get; }
    public float ClassicScaleX { get; }
    public float ClassicScaleY { get; }
    public bool HasClassicHud { get; }
    public bool HasClassicHudSideGutters { get; }
    public bool HasEnhancedHud { get; }
    public ArenaViewportRectangleV01 ClassicHudRect { get; }
    public ArenaViewportRectangleV01 WorldRect { get; }
    public ArenaViewportRectangleV01 EnhancedVitalsRect { get; }
    public ArenaViewportRectangleV01 EnhancedActionsRect { get; }
    public ArenaViewportRectangleV01 EnhancedMessagesRect { get; }
    public ArenaViewportRectangleV01 EnhancedSpellsRect { get; }
    public ArenaViewportRectangleV01 EnhancedMapRect { get; }

    /// <summary>
    /// Width over height of the world view on screen.
    /// </summary>
    public float WorldAspect => WorldRect.Width / Math.Max(1f, WorldRect.Height);

    /// <summary>
    /// The world view is projected at its own size, so no extra focal scaling applies.
    /// </summary>
    public float WorldFocalScale => 1f;

    /// <summary>
    /// A rectangle of the classic 320x200 screen in client coordinates.
    /// </summary>
    public ArenaViewportRectangleV01 ClassicLogicalRect(float x, float y, float width, float height)
    {
        return new ArenaViewportRectangleV01(CanvasLeft + x * ClassicScaleX, CanvasTop + y * ClassicScaleY, width * ClassicScaleX, height * ClassicScaleY);
    }

    /// <summary>
    /// A rectangle of the 320x147 world view in client coordinates.
    /// </summary>
    public ArenaViewportRectangleV01 WorldLogicalRect(float x, float y, float width, float height)
    {
        float sx = WorldRect.Width / ClassicWidth, sy = WorldRect.Height / ClassicWorldHeight;
        return new ArenaViewportRectangleV01(WorldRect.X + x * sx, WorldRect.Y + y * sy, width * sx, height * sy);
    }

    public bool TryClientToClassicLogical(float clientX, float clientY, out Vector2 logical)
    {
        logical = new Vector2((clientX - CanvasLeft) / ClassicScaleX, (clientY - CanvasTop) / ClassicScaleY);
        return logical.X >= 0 && logical.X < ClassicWidth && logical.Y >= 0 && logical.Y < ClassicHeight;
    }

    public bool TryClientToWorldLogical(float clientX, float clientY, out Vector2 logical)
    {
        logical = new Vector2((clientX - WorldRect.X) / WorldRect.Width * ClassicWidth, (clientY - WorldRect.Y) / WorldRect.Height * ClassicWorldHeight);
        return WorldRect.Contains(clientX, clientY);
    }

    /// <summary>
    /// True when the point lies on the classic HUD strip or on an enhanced panel.
    /// </summary>
    public bool ContainsClassicHud(float clientX, float clientY)
    {
        if (HasClassicHud && ClassicHudRect.Contains(clientX, clientY)) return true;
        return HasEnhancedHud && (EnhancedVitalsRect.Contains(clientX, clientY) || EnhancedActionsRect.Contains(clientX, clientY)
            || EnhancedMessagesRect.Contains(clientX, clientY) || EnhancedSpellsRect.Contains(clientX, clientY) || EnhancedMapRect.Contains(clientX, clientY));
    }

    /// <summary>
    /// For a camera that covers the whole window: the scale and offset of normalized device y
    /// that put the rendered world into the world view (y up, -1 at the bottom).
    /// </summary>
    public (float worldScaleY, float worldCenterY) FullscreenWorldProjectionCoefficients()
    {
        float scale = WorldRect.Height / ClientHeight;
        float center = 1f - 2f * (WorldRect.Y + WorldRect.Height / 2f) / ClientHeight;
        return (scale, center);
    }

    /// <summary>
    /// The vertical field of view the world view uses; the world keeps the gameplay value.
    /// </summary>
    public float WorldVerticalFieldOfView(float gameplayVerticalFieldOfView) => gameplayVerticalFieldOfView;
}
