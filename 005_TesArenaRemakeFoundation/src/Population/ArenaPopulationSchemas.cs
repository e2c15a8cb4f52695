/*
 * Holds the schema tags for normalized population, entity, container, fixed content, fixed item
 * and encounter region data.
 */
namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// As public consts these strings are fixed into callers when built, so other assemblies keep the
/// old value until rebuilt.
/// </summary>
public static class ArenaPopulationSchemas
{
    public const string Population = "ARENA_NORMALIZED_POPULATION_PACKAGE_SCHEMA_V01";
    public const string Entity = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01";
    public const string Container = "ARENA_NORMALIZED_CONTAINER_INSTANCE_SCHEMA_V01";
    public const string FixedContent = "ARENA_NORMALIZED_FIXED_CONTENT_PACKAGE_SCHEMA_V01";
    public const string FixedItem = "ARENA_NORMALIZED_FIXED_ITEM_INSTANCE_SCHEMA_V01";
    public const string Encounter = "ARENA_NORMALIZED_ENCOUNTER_REGION_SCHEMA_V01";
}
