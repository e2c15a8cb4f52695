namespace TesArenaRemake.Foundation;

/// <summary>
/// One detail block copied into the settlement map: the macro cell it fills, where it lands and
/// the source it came from.
/// </summary>
public sealed record ArenaSettlementCompositeOverlayV01(
    int MacroX,
    int MacroY,
    int OriginX,
    int OriginY,
    int Width,
    int Height,
    string SourceMifName,
    string SourceSha256);
