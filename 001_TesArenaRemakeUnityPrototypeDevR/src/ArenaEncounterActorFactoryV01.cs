/*
 * Validates an encounter registry and turns one encounter definition into hostile actors placed at
 * a spawn context's cells. ValidateRegistry checks record identities, counts, selector kinds and
 * the row indices in the level selector tables. Materialize builds one actor per cell and draws
 * each cardinal facing from a generator seeded with the context's prestate. It returns that
 * generator's final state and draw count so the caller can carry them forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Checks an encounter registry and turns one encounter row into its actors, one per placed
    /// cell. Each actor's facing is drawn from a generator seeded with the spawn's source poststate;
    /// that generator's poststate and draw count are handed back for the caller to commit.
    /// </summary>
    public static class ArenaEncounterActorFactoryV01
    {
        /// <summary>
        /// Throws InvalidDataException at the first broken rule, and most error codes end with the
        /// offending stable id or row so the failing entry can be found.
        /// </summary>
        public static void ValidateRegistry(ArenaSourceEncounterRegistryV02 registry)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (registry.Records == null || registry.Records.Length == 0) throw new InvalidDataException("ENCOUNTER_REGISTRY_RECORDS_REQUIRED");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in registry.Records)
            {
                // Stable ids must be non-blank and unique under ordinal, case-sensitive
                // comparison: if two records both use id "A", HashSet.Add returns false on the
                // second and it throws.
                if (record == null || string.IsNullOrWhiteSpace(record.StableId) || !ids.Add(record.StableId))
                    throw new InvalidDataException("ENCOUNTER_REGISTRY_RECORD_IDENTITY_INVALID");
                if (record.Count <= 0) throw new InvalidDataException("ENCOUNTER_REGISTRY_COUNT_INVALID:" + record.StableId);
                // Materialize maps every kind except HUMANOID_CLASS to a creature, so a kind
                // outside these two would otherwise pass quietly as a creature.
                if (record.SelectorKind != "CREATURE_CLASS" && record.SelectorKind != "HUMANOID_CLASS")
                    throw new InvalidDataException("ENCOUNTER_REGISTRY_SELECTOR_KIND_INVALID:" + record.StableId);
                if (string.IsNullOrWhiteSpace(record.ResolvedSelectorId)) throw new InvalidDataException("ENCOUNTER_REGISTRY_SELECTOR_UNRESOLVED:" + record.StableId);
            }
            // A null table list counts as no tables, but an empty table fails; each entry indexes
            // Records, so with 5 records only rows 0 to 4 pass.
            foreach (var table in registry.EncounterTableLevelSelectors ?? Array.Empty<int[]>())
            {
                if (table == null || table.Length == 0) throw new InvalidDataException("ENCOUNTER_REGISTRY_TABLE_EMPTY");
                foreach (int row in table)
                    if (row < 0 || row >= registry.Records.Length) throw new InvalidDataException("ENCOUNTER_REGISTRY_SELECTOR_ROW_INVALID:" + row);
            }
        }

        /// <summary>
        /// All actors share the definition's template and level, and each differs only in cell,
        /// subcell, elevation, facing and its two-digit index suffix.
        /// </summary>
        public static ArenaEncounterActorMaterializationV01 Materialize(ArenaSourceEncounterDefinitionV02 definition, ArenaEncounterSpawnContextV01 context)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (context == null) throw new ArgumentNullException(nameof(context));
            // The three arrays are read by the same index, so a shorter one would throw partway
            // through the loop; empty arrays give no actors and no draws.
            if (context.Cells.Length != context.SubcellPositions.Length || context.Cells.Length != context.Elevations.Length)
                throw new ArgumentException("Cells, subcells and elevations must line up.", nameof(context));
            var rng = new ArenaRuntimeRng(context.SourceRngPrestate);
            bool humanoid = definition.SelectorKind == "HUMANOID_CLASS";
            var actors = new List<ArenaActorInstance>(context.Cells.Length);
            for (int index = 0; index < context.Cells.Length; index++)
            {
                // Takes exactly one draw per actor, in cell order, and multiplies it by 90, so a
                // draw of 2 gives a facing of 180 degrees.
                int facing = rng.NextBelow(4) * 90;
                actors.Add(new ArenaActorInstance
                {
                    SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                    StableInstanceId = context.MapId + ":" + context.SpawnEventId + ":" + index.ToString("D2"),
                    SourceRecordId = definition.StableId,
                    MapId = context.MapId,
                    Level = context.MapLevelIndex,
                    Cell = context.Cells[index],
                    SubcellPosition = context.SubcellPositions[index],
                    Elevation = context.Elevations[index],
                    Disposition = "SOURCE_RANDOM_ENCOUNTER_ACTOR",
                    AuthorityProvenance = new[] { definition.AuthorityStatus, context.RngAuthorityStatus },
                    ActorTemplateId = definition.ResolvedSelectorId,
                    ActorKind = humanoid ? "HUMANOID_CLASS" : "CREATURE",
                    SourceActorLevel = definition.Level,
                    SourceActorLevelAuthority = "SOURCE_ENCOUNTER_ROW_LEVEL",
                    InitialFacingDegrees = facing,
                    InitialFacingAuthority = "SOURCE_ENCOUNTER_RNG_CARDINAL",
                    SpawnMode = "SOURCE_RANDOM_ENCOUNTER",
                    ActivationState = "ACTIVE_HOSTILE",
                    HostilityFaction = humanoid ? "HOSTILE_HUMANOID" : "HOSTILE_CREATURE",
                    PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                    RespawnAuthorityState = "DYNAMIC_ENCOUNTER_NO_RESPAWN"
                });
            }
            // The state and consumption count include every facing draw above, so three cells mean
            // three draws past the prestate.
            return new ArenaEncounterActorMaterializationV01(actors, rng.State, rng.ConsumptionCount);
        }
    }
}
