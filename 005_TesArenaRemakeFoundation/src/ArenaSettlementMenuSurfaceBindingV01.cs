namespace TesArenaRemake.Foundation;

/// <summary>
/// One building front of a settlement exterior that opens a menu (shop, inn, temple) rather than an
/// interior map.
/// </summary>
public sealed class ArenaSettlementMenuSurfaceBindingV01
{
    public string DispatchDisposition { get; set; } = "";
    public string InteriorFamily { get; set; } = "";
    public string InteriorMapId { get; set; } = "";
    public string ParentLocationId { get; set; } = "";
    public string ParentMapId { get; set; } = "";
    public string SurfaceBindingId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
