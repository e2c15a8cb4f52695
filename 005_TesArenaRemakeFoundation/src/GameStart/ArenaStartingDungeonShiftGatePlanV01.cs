namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Where the starting dungeon's shift gate leads: the homeland location chosen on first load, the
/// map and arrival anchor to load there, and the destination algorithm the dungeon exit records.
/// </summary>
public sealed class ArenaStartingDungeonShiftGatePlanV01
{
    public string TransitionId { get; set; } = "";
    public string DestinationAlgorithmId { get; set; } = "";
    public string DestinationLocationId { get; set; } = "";
    public string DestinationMapId { get; set; } = "";
    public string DestinationArrivalAnchorId { get; set; } = "";
    public string DestinationSourceName { get; set; } = "";
}
