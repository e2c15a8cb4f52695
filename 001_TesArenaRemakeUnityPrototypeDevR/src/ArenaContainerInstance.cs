using System;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One container (chest, treasure pile, equipment remnant) of a compiled population plan. An
    /// empty RuntimeContents makes the container start empty.
    /// </summary>
    public sealed class ArenaContainerInstance
    {
        public string StableInstanceId { get; set; } = "";
        public string SourceRecordId { get; set; } = "";
        public string ContainerFamilyId { get; set; } = "";
        public int Level { get; set; }
        public ArenaPopulationCell Cell { get; set; }
        public ArenaPopulationSubcell SubcellPosition { get; set; }
        public float Elevation { get; set; }
        public string LootAuthorityStatus { get; set; } = "";
        /// <summary>Null when the container draws from no loot table.</summary>
        public string LootTableReference { get; set; }
        public string[] RuntimeContents { get; set; } = Array.Empty<string>();
        /// <summary>The inventory runtime that owns the contents ("CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02"); empty for none.</summary>
        public string InventoryBackend { get; set; } = "";
    }
}
