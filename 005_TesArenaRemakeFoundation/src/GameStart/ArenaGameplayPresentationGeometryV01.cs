using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.Foundation.GameStart;

// DRAFT ctor: C(int, int, ?); C(int, int, ArenaHudProfileV01)
public sealed class ArenaGameplayPresentationGeometryV01
{
    public bool TryClientToWorldLogical(float arg0, float arg1, out object arg2) { throw new NotImplementedException(); } // TODO {'bool': 1}
    public float ClassicScaleX { get; set; }
    public float ClassicScaleY { get; set; }
    public ArenaViewportRectangleV01 ClassicHudRect { get; set; }
    public bool HasClassicHudSideGutters { get; set; }
    public ArenaViewportRectangleV01 WorldRect { get; set; }
    public object WorldAspect { get; set; } // ??
    public object WorldFocalScale { get; set; } // ??
    public (float worldScaleY, float worldCenterY) FullscreenWorldProjectionCoefficients() { throw new NotImplementedException(); } // TODO {'(float worldScaleY, float worldCenterY)': 1}
    public bool ContainsClassicHud(float arg0, float arg1) { throw new NotImplementedException(); } // TODO {'bool': 2}
    public float ClientHeight { get; set; }
    public ArenaViewportRectangleV01 WorldLogicalRect(int arg0, int arg1, int arg2, int arg3) { throw new NotImplementedException(); } // TODO {'ArenaViewportRectangleV01': 3}
    public int ClientWidth { get; set; }
    public bool HasEnhancedHud { get; set; }
    public ArenaViewportRectangleV01 EnhancedSpellsRect { get; set; }
    public ArenaViewportRectangleV01 EnhancedMapRect { get; set; }
    public ArenaViewportRectangleV01 ClassicLogicalRect(int arg0, int arg1, float arg2, float arg3) { throw new NotImplementedException(); } // TODO {'ArenaViewportRectangleV01': 1}
    public float WorldVerticalFieldOfView(float arg0) { throw new NotImplementedException(); } // TODO {'float': 1}
    public bool TryClientToClassicLogical(float arg0, float arg1, out object arg2) { throw new NotImplementedException(); } // TODO {'bool': 1}
    public ArenaViewportRectangleV01 EnhancedVitalsRect { get; set; }
    public ArenaViewportRectangleV01 EnhancedActionsRect { get; set; }
    public ArenaViewportRectangleV01 EnhancedMessagesRect { get; set; }
}
