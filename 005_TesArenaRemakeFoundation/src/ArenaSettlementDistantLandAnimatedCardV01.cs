using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// An animated distant-land card (a volcano): its frames and frame rate.
/// </summary>
public sealed class ArenaSettlementDistantLandAnimatedCardV01
{
    public int Angle512 { get; set; }
    public int FrameRate { get; set; }
    public List<string> FrameTextureIdentities { get; set; } = new();
    public int RadiusArenaUnits { get; set; }
    public string SourceFamilyId { get; set; } = "";
}
