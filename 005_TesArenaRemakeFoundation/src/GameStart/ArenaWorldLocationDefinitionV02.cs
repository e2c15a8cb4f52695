namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One location of the world as the location registry lists it: province and slot, names, class,
/// world position, seed and the map and anchor travel arrives at.
/// </summary>
public sealed class ArenaWorldLocationDefinitionV02
{
    public bool Active { get; set; }
    public string ArrivalAnchorId { get; set; } = "";
    public int AuthoredFlags { get; set; }
    public string DestinationMapId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool HiddenCoordinateCandidate { get; set; }
    public bool IsBootstrapLocation { get; set; }
    public bool IsTravelDestination { get; set; }
    public ArenaWorldLocationClassV02 LocationClass { get; set; }
    public string LocationId { get; set; } = "";
    public string ProvinceId { get; set; } = "";
    public int ProvinceIndex { get; set; }
    public string QuestDisplayName { get; set; } = "";
    public string SourceName { get; set; } = "";
    public uint SourceSeed { get; set; }
    public int SourceSlot { get; set; }
    public int WorldX { get; set; }
    public int WorldY { get; set; }
}
