namespace TesArenaRemake.Foundation;

/// <summary>
/// One wilderness entrance that leads into an interior map.
/// </summary>
public sealed class ArenaWildernessInteriorEntranceV01
{
    public string DestinationMapId { get; set; } = "";
    public string EntranceId { get; set; } = "";
}
