namespace TesArenaRemake.Foundation;

/// <summary>
/// One location row of the world graph input as the loader reads it.
/// </summary>
public sealed record ArenaWorldGraphLocationInputV01(
    string LocationId,
    string ProvinceId,
    int ProvinceIndex,
    int SourceSlot,
    string SourceName,
    string LocationClass,
    bool SourceActiveRequired,
    bool InitiallyRevealed,
    bool IsBootstrapLocation,
    string DestinationMapId,
    string ArrivalAnchorId,
    string Disposition);
