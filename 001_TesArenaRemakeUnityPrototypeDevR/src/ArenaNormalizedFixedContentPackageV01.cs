using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>The items a normalized map places itself, as its JSON resource stores them.</summary>
    public sealed class ArenaNormalizedFixedContentPackageV01
    {
        public string SchemaId { get; set; } = "";
        public string MapId { get; set; } = "";
        public ArenaFixedItemInstance[] FixedItems { get; set; } = Array.Empty<ArenaFixedItemInstance>();
    }
}
