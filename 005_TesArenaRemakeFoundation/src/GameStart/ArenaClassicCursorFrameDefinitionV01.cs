namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One arrow cursor frame: its rectangle in the source image and which point of it is the
/// pointer's hot spot.
/// </summary>
public sealed record ArenaClassicCursorFrameDefinitionV01(int SourceX, int SourceY, int SourceWidth, int SourceHeight, ArenaClassicCursorPivotV01 Pivot);
