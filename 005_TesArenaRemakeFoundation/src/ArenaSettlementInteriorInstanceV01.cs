using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// One building interior of a settlement: its map and location ids, parent exterior, source MIF,
/// family and variant, entry anchor, entrances and the binding back to the exterior.
/// </summary>
public sealed class ArenaSettlementInteriorInstanceV01
{
    public List<string> EntranceTransitionIds { get; set; } = new();
    public string EntryArrivalAnchorId { get; set; } = "";
    public int EntryRawX { get; set; }
    public int EntryRawY { get; set; }
    public string InteriorFamily { get; set; } = "";
    public string InteriorLocationId { get; set; } = "";
    public string InteriorMapId { get; set; } = "";
    public int InteriorVariant { get; set; }
    public string ParentLocationId { get; set; } = "";
    public string ParentMapId { get; set; } = "";
    public ArenaSettlementInteriorReturnBindingV01 ReturnBinding { get; set; } = new();
    public string SourceMifName { get; set; } = "";
    public string SourceMifSha256 { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public int StartingLevelIndex { get; set; }
}
