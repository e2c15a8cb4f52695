using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

public sealed record ArenaNormalizedSurfaceDescriptor
{
    public string BottomSurfaceBindingId { get; set; } = "";
    public bool ColliderEnabled { get; set; }
    public string Collision { get; set; } = "";
    public int? EdgeVerticalOffsetArenaUnits { get; set; }
    public int FloorElevationArenaUnits { get; set; }
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int? LiquidBottomElevationArenaUnits { get; set; }
    public string LiquidFamilyId { get; set; } = "";
    public string LiquidRegionId { get; set; } = "";
    public int LiquidSurfaceElevationArenaUnits { get; set; }
    public int? OriginalVerticalOffsetArenaUnits { get; set; }
    public int? OriginalVerticalSizeArenaUnits { get; set; }
    public string Role { get; set; } = "";
    public string SourceFacing { get; set; } = "";
    public string SourceHandedness { get; set; } = "";
    public string SurfaceAnimationFamilyId { get; set; } = "";
    public string SurfaceBindingId { get; set; } = "";
    public string SurfaceId { get; set; } = "";
    public string TopSurfaceBindingId { get; set; } = "";
    public int UpperBlockBaseTier { get; set; }
    public int? UpperBlockCount { get; set; }
    public int? VerticalSurfaceBottomArenaUnits { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
