namespace TesArenaRemake.Foundation;

/// <summary>
/// One ceiling surface of a normalized map level: its cell, texture and height.
/// </summary>
public sealed record ArenaNormalizedCeilingDescriptor
{
    public string BindingState { get; set; } = "";
    public int HeightArenaUnits { get; set; }
    public string LevelId { get; set; } = "";
    public string SurfaceId { get; set; } = "";
}
