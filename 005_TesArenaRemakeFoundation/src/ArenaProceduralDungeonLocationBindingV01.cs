namespace TesArenaRemake.Foundation;

/// <summary>
/// How one world location is bound to a procedurally built dungeon: its source slot and name,
/// destination map, seed and the records its layout comes from.
/// </summary>
public sealed class ArenaProceduralDungeonLocationBindingV01
{
    public string ArrivalAnchorId { get; set; } = "";
    public int AuthoredFlags { get; set; }
    public string BaseSourceRecordId { get; set; } = "";
    public string BindingId { get; set; } = "";
    public string DestinationMapId { get; set; } = "";
    public string DirectFootprintAuthority { get; set; } = "";
    public string FourLevelOverrideAuthority { get; set; } = "";
    public bool HasSecondBlockRow { get; set; }
    public uint InitialRngState { get; set; }
    public string LocationId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string SeedAuthority { get; set; } = "";
    public string SourceName { get; set; } = "";
    public int SourceSlot { get; set; }
    public string TemplateSourceRecordId { get; set; } = "";
    public int WorldX { get; set; }
    public int WorldY { get; set; }
}
