namespace TesArenaRemake.Foundation;

/// <summary>
/// One @FLATS entry of an INF file: its index in file order, the upper-case filename and the item
/// id of a preceding *ITEM directive, with the F, S and Y modifiers of the line when present.
/// </summary>
public sealed record FlatEntryMetadata(int Index, string Filename, int? ItemId)
{
    public int? SourceFlatProperties { get; init; }
    public int? SourceLightIntensity { get; init; }
    public int? SourceYOffsetArenaUnits { get; init; }
    public bool SourceFilenamePrefixedWithMinus { get; init; }
}
