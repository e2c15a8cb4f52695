/*
 * Combines a population package with the fixed content of the same map into one plan, after two
 * checks: the map ids must match exactly (ordinal, case-sensitive), and no stable instance id may
 * repeat across actors, entities, containers and fixed items. The package's collections and the
 * fixed items go into the plan unchanged.
 */
using System;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.Foundation.Population
{
    /// <summary>
    /// Compiles a population package and the fixed content of the same map, as their JSON
    /// resources store them, into one plan.
    /// </summary>
    public static class ArenaPopulationCompilerV01
    {
        public static ArenaPopulationCompilationPlanV01 Compile(
            ArenaNormalizedPopulationPackageV01 package,
            ArenaNormalizedFixedContentPackageV01 fixedContent)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (fixedContent == null) throw new ArgumentNullException(nameof(fixedContent));
            if (!string.Equals(package.MapId, fixedContent.MapId, StringComparison.Ordinal))
                throw new InvalidOperationException("POPULATION_FIXED_CONTENT_MAP_MISMATCH");
            // One pooled id list lets a clash across kinds fail too, for example an actor "A1" and
            // a fixed item "A1".
            var ids = package.Actors.Select(value => value.StableInstanceId)
                .Concat(package.Entities.Select(value => value.StableInstanceId))
                .Concat(package.Containers.Select(value => value.StableInstanceId))
                .Concat(fixedContent.FixedItems.Select(value => value.StableInstanceId));
            // Ordinal grouping keeps "a1" and "A1" distinct; groups come in order of first
            // appearance, so the message names the earliest repeated id.
            var duplicate = ids.GroupBy(value => value, StringComparer.Ordinal).FirstOrDefault(value => value.Count() > 1);
            if (duplicate != null) throw new InvalidOperationException("POPULATION_STABLE_ID_DUPLICATE:" + duplicate.Key);
            return new ArenaPopulationCompilationPlanV01
            {
                MapId = package.MapId,
                LevelId = package.LevelId,
                Actors = package.Actors,
                Entities = package.Entities,
                Containers = package.Containers,
                FixedItems = fixedContent.FixedItems,
                EncounterRegions = package.EncounterRegions,
                ManualEntityPlacements = package.ManualEntityPlacements,
                MapSpecificCorrectiveBranches = package.MapSpecificCorrectiveBranches,
            };
        }
    }
}
