using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The distant land drawn around a settlement: its cards, generator draws and placement policy.
/// </summary>
public sealed class ArenaSettlementDistantLandProfileV01
{
    public string ClimateFamily { get; set; } = "";
    public int GeneratorDrawCount { get; set; }
    public string GeneratorIsolationPolicy { get; set; } = "";
    public ArenaSettlementDistantLandAnimatedCardV01 MorrowindVolcano { get; set; } = new();
    public string PlacementPolicy { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public uint SkySeed { get; set; }
    public int StaticCardCount { get; set; }
    public List<ArenaSettlementDistantLandCardV01> StaticCards { get; set; } = new();
    public string TransparencyMode { get; set; } = "";
}
