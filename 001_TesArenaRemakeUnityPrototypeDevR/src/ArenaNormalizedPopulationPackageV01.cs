using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The population of one normalized map as its JSON resource stores it: the placed actors,
    /// entities and containers and the encounter regions.
    /// </summary>
    public sealed class ArenaNormalizedPopulationPackageV01
    {
        public string SchemaId { get; set; } = "";
        public string MapId { get; set; } = "";
        public string LevelId { get; set; } = "";
        public ArenaActorInstance[] Actors { get; set; } = Array.Empty<ArenaActorInstance>();
        public ArenaEntityInstance[] Entities { get; set; } = Array.Empty<ArenaEntityInstance>();
        public ArenaContainerInstance[] Containers { get; set; } = Array.Empty<ArenaContainerInstance>();
        public string[] EncounterRegions { get; set; } = Array.Empty<string>();
        public int ManualEntityPlacements { get; set; }
        public int MapSpecificCorrectiveBranches { get; set; }
    }
}
