namespace TesArenaRemake.Foundation;

/// <summary>
/// One door of a normalized map level: its cell, kind, source word and the two regions it joins.
/// </summary>
public sealed record ArenaNormalizedDoor
{
    public string DoorId { get; set; } = "";
    public string DoorType { get; set; } = "";
    public string EndpointA { get; set; } = "";
    public string EndpointB { get; set; } = "";
    public string InitialState { get; set; } = "";
    public string LevelId { get; set; } = "";
    public string Orientation { get; set; } = "";
    public string OriginalSourceWord { get; set; } = "";
    public string PaletteId { get; set; } = "";
    public string RegionA { get; set; } = "";
    public string RegionB { get; set; } = "";
    public string TransparencyMode { get; set; } = "";
    public string VisualFamilyId { get; set; } = "";
    public int X { get; set; }
    public int Y { get; set; }
}
