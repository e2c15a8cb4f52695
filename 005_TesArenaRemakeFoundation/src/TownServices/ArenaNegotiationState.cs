using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.TownServices;

/// <summary>
/// One haggle in progress: the service mode and profile, the base and current prices, the
/// acceptable boundary, attempts left and whether it has ended.
/// </summary>
public sealed class ArenaNegotiationState
{
    public ushort AcceptableBoundary { get; set; }
    public short CounterofferSlope { get; set; }
    public ushort CurrentOffer { get; set; }
    public bool LargePriceScaled { get; set; }
    public ArenaServiceMode Mode { get; set; }
    public uint OriginalBasePrice { get; set; }
    public ArenaNegotiationProfile Profile { get; set; }
    public int RemainingAttempts { get; set; }
    public bool Terminal { get; set; }
}
