using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One item placed by the map itself (a key, a fixed pickup). DoorKeyId is null when the item
    /// opens no door.
    /// </summary>
    public sealed class ArenaFixedItemInstance
    {
        public string StableInstanceId { get; set; } = "";
        public string SourceRecordId { get; set; } = "";
        public string ItemId { get; set; } = "";
        public int? DoorKeyId { get; set; }
        public ArenaPopulationCell Cell { get; set; }
        public ArenaPopulationSubcell SubcellPosition { get; set; }
        public float Elevation { get; set; }
    }
}
