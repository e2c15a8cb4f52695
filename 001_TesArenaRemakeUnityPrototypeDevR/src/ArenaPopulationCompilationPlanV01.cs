using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// What the population compiler places on one map level: actors, entities, containers and
    /// fixed items, with the counters the runtime reports. The runtime builds GameObjects from it
    /// and keeps it as LastCompilationPlan.
    /// </summary>
    public sealed record ArenaPopulationCompilationPlanV01
    {
        public string MapId { get; init; } = "";
        public string LevelId { get; init; } = "";
        public IReadOnlyList<ArenaActorInstance> Actors { get; init; } = Array.Empty<ArenaActorInstance>();
        public IReadOnlyList<ArenaEntityInstance> Entities { get; init; } = Array.Empty<ArenaEntityInstance>();
        public IReadOnlyList<ArenaContainerInstance> Containers { get; init; } = Array.Empty<ArenaContainerInstance>();
        public IReadOnlyList<ArenaFixedItemInstance> FixedItems { get; init; } = Array.Empty<ArenaFixedItemInstance>();
        /// <summary>Ids of the level's random-encounter regions.</summary>
        public IReadOnlyList<string> EncounterRegions { get; init; } = Array.Empty<string>();
        public int RandomLootGenerationEvents { get; init; }
        public int ManualEntityPlacements { get; init; }
        public int MapSpecificCorrectiveBranches { get; init; }
    }
}
