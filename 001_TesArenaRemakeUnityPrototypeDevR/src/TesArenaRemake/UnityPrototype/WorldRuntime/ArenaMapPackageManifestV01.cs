using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// The manifest stored beside a map package: which map and location it is, its map family,
    /// counts of its structures (for example "automap_levels"), and the population, container,
    /// fixed item and loot references the loaded map must bind. JSON keys are snake_case.
    /// </summary>
    public sealed class ArenaMapPackageManifestV01
    {
        public string MapId { get; set; } = "";
        public string LocationId { get; set; } = "";
        public string MapFamily { get; set; } = "";
        public Dictionary<string, int> StructuralCounts { get; set; } = new Dictionary<string, int>(StringComparer.Ordinal);
        public List<string> PopulationReferences { get; set; } = new List<string>();
        public List<string> ContainerReferences { get; set; } = new List<string>();
        public List<string> FixedItemReferences { get; set; } = new List<string>();
        public List<string> LootReferences { get; set; } = new List<string>();
    }
}
