/*
 * Holds one surface of a normalized map level as settable properties with no logic of their own. A
 * new descriptor starts with every string empty, every plain int at zero and ColliderEnabled
 * false.
 */
namespace TesArenaRemake.Foundation;

/// <summary>
/// One floor or wall surface of a normalized map level: its cell, texture, heights and collision.
/// </summary>
public sealed record ArenaNormalizedSurfaceDescriptor
{
    public string BottomSurfaceBindingId { get; set; } = "";
    public bool ColliderEnabled { get; set; }
    public string Collision { get; set; } = "";
    /// <summary>
    /// This and the other int? properties start as null, so an unset value stays apart from zero;
    /// the plain int properties such as FloorElevationArenaUnits cannot show that difference.
    /// </summary>
    public int? EdgeVerticalOffsetArenaUnits { get; set; }
    public int FloorElevationArenaUnits { get; set; }
    public string Kind { get; set; } = "";
    public string LevelId { get; set; } = "";
    public int? LiquidBottomElevationArenaUnits { get; set; }
    public string LiquidFamilyId { get; set; } = "";
    public string LiquidRegionId { get; set; } = "";
    public int? LiquidSurfaceElevationArenaUnits { get; set; }
    public int? OriginalVerticalOffsetArenaUnits { get; set; }
    public int? OriginalVerticalSizeArenaUnits { get; set; }
    public string Role { get; set; } = "";
    public string SourceFacing { get; set; } = "";
    public string SourceHandedness { get; set; } = "";
    public string SurfaceAnimationFamilyId { get; set; } = "";
    public string SurfaceBindingId { get; set; } = "";
    public string SurfaceId { get; set; } = "";
    public string TopSurfaceBindingId { get; set; } = "";
    public int? UpperBlockBaseTier { get; set; }
    public int? UpperBlockCount { get; set; }
    public int? VerticalSurfaceBottomArenaUnits { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}
