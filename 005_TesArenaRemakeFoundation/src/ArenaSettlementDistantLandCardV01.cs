namespace TesArenaRemake.Foundation;

/// <summary>
/// One static distant-land card around a settlement: its angle, radius, texture and transparency.
/// </summary>
public sealed class ArenaSettlementDistantLandCardV01
{
    public int Angle512 { get; set; }
    public int CardIndex { get; set; }
    public int RadiusArenaUnits { get; set; }
    public string TextureIdentity { get; set; } = "";
    public string TransparencyMode { get; set; } = "";
}
