/*
 * Compiles one level of a normalized map package into a population plan, and holds helpers for
 * humanoid actors and palace quest placement. Compile picks the level, gathers its monster, NPC,
 * item and loot anchors sorted by anchor id, and resolves each through
 * ArenaPopulationSourceRegistryV02. The binding kind then routes the anchor into actors,
 * containers, fixed items or entities, and a blocking binding throws. Humanoid actors come from
 * the shared HumanoidActor, without generation inputs during Compile; BuildHumanoidActor rebuilds
 * one with inputs after a class check. FreeCells feeds both quest cell selectors, and
 * FloorElevation sets the height of every placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;

namespace TesArenaRemake.Foundation.Population
{
    /// <summary>
    /// Compiles the population of one level of a normalized map package. Every monster, NPC,
    /// item and loot anchor of the level is resolved through the source crosswalk
    /// (ArenaPopulationSourceRegistryV02) and becomes an actor, an entity, a container or a fixed
    /// item; the anchor id is the stable instance id. Containers draw from the package's loot
    /// table through the loot runtime (what the map loader's loot phase checks); fixed items get
    /// no item id here: the package names none. An anchor the crosswalk blocks stops the
    /// compile. Order follows anchor id, so the same package always gives the same plan.
    /// </summary>
    public static class ArenaPopulationCompilerV02
    {
        public const string CompilerId = "ARENA_POPULATION_COMPILER_V02";
        /// <summary>
        /// Stamped on actors and entities only; container and fixed item instances carry no schema
        /// id.
        /// </summary>
        public const string InstanceSchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01";

        public static ArenaPopulationCompilationPlanV01 Compile(ArenaNormalizedMapPackage package, string activeLevelId)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            // A null or empty level id takes the first level (First throws if the package has
            // none). Otherwise the id must match exactly one level ordinally: no match gives
            // POPULATION_LEVEL_NOT_IN_PACKAGE, and two levels with the same id make
            // SingleOrDefault throw.
            var level = string.IsNullOrEmpty(activeLevelId)
                ? package.Levels.First()
                : package.Levels.SingleOrDefault(value => string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                  ?? throw new InvalidOperationException("POPULATION_LEVEL_NOT_IN_PACKAGE:" + activeLevelId);
            var actors = new List<ArenaActorInstance>();
            var entities = new List<ArenaEntityInstance>();
            var containers = new List<ArenaContainerInstance>();
            var fixedItems = new List<ArenaFixedItemInstance>();
            // Sorting by anchor id ordinally makes the output independent of the order of the four
            // source lists. Under ordinal order "A10" comes before "A2" and upper case before
            // lower case; anchors with equal ids keep their concatenation order because OrderBy is
            // stable.
            var anchors = package.MonsterSpawnAnchors
                .Concat(package.NpcAnchors)
                .Concat(package.ItemAnchors)
                .Concat(package.LootAnchors)
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal))
                .OrderBy(value => value.AnchorId, StringComparer.Ordinal);
            foreach (var anchor in anchors)
            {
                // A negative index means the anchor has none, so Resolve sees null: -1 becomes
                // null, 60 stays 60, and a null index stays null because the lifted comparison
                // with 0 is false.
                int? entityIndex = anchor.OriginalEntityIndex < 0 ? null : anchor.OriginalEntityIndex;
                var binding = ArenaPopulationSourceRegistryV02.Resolve(anchor.SourceRecordId, entityIndex);
                var cell = new ArenaPopulationCell { X = anchor.X, Y = anchor.Y };
                // Subcell offsets are narrowed from double to float here, and the same happens in
                // HumanoidActor.
                var subcell = new ArenaPopulationSubcell { X = (float)anchor.SubcellX, Y = (float)anchor.SubcellY };
                // Looked up for every anchor, whatever its kind, so all four output lists carry a
                // floor height.
                float elevation = FloorElevation(package, level.LevelId, anchor.X, anchor.Y);
                switch (binding.Kind)
                {
                    // Monsters and special bosses get the same creature actor: hostile, facing
                    // north, never respawning. The source asset id also serves as the presentation
                    // asset id.
                    case ArenaPopulationAnchorKindV02.Monster:
                    case ArenaPopulationAnchorKindV02.SpecialBoss:
                        actors.Add(new ArenaActorInstance
                        {
                            SchemaId = InstanceSchemaId,
                            StableInstanceId = anchor.AnchorId,
                            SourceRecordId = binding.SourceAssetId,
                            MapId = package.Identity.MapId,
                            Level = level.LevelIndex,
                            Cell = cell,
                            SubcellPosition = subcell,
                            Elevation = elevation,
                            Disposition = "SOURCE_PLACED_CREATURE",
                            AuthorityProvenance = new[] { binding.Authority },
                            ActorTemplateId = binding.ActorTemplateId,
                            ActorKind = "CREATURE",
                            PresentationResolverId = "ARENA_CREATURE_DIRECTIONAL_PRESENTATION_V01",
                            PresentationSourceAssetId = binding.SourceAssetId,
                            PresentationAuthorityStatus = binding.AuthorityStatus,
                            CombatGenerationProfileId = "ARENA_CREATURE_TABLE_COMBAT_PROFILE_V01",
                            SourceActorLevelAuthority = "NOT_APPLICABLE_CREATURE_TABLE",
                            CombatGenerationAuthorityStatus = binding.AuthorityStatus,
                            InitialFacingAuthority = "DETERMINISTIC_NORTH_SOURCE_PLACEMENT",
                            SpawnMode = "SOURCE_PLACED",
                            ActivationState = "ACTIVE_HOSTILE",
                            HostilityFaction = "HOSTILE_CREATURE",
                            PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                            RespawnAuthorityState = "MAP_INSTANCE_NO_RESPAWN",
                        });
                        break;
                    // Because inputs are null, HumanoidActor leaves SourceActorLevel and
                    // CombatGenerationRngPrestate null and SourceActorLevelAuthority empty. It
                    // also reads the entity index with .Value, so this case needs an anchor that
                    // has one.
                    case ArenaPopulationAnchorKindV02.HumanoidActor:
                        // Class and level inputs are bound later (BindFixedHumanoidGeneration), from
                        // saved state or the player's source level.
                        actors.Add(HumanoidActor(package, anchor, binding, level.LevelIndex, elevation, null));
                        break;
                    // Corpses and containers become the same container record. The family comes
                    // from the binding's entity template id, and every container of the package
                    // shares the package identity's loot table reference.
                    case ArenaPopulationAnchorKindV02.Corpse:
                    case ArenaPopulationAnchorKindV02.Container:
                        containers.Add(new ArenaContainerInstance
                        {
                            StableInstanceId = anchor.AnchorId,
                            SourceRecordId = binding.SourceAssetId,
                            ContainerFamilyId = binding.EntityTemplateId,
                            Level = level.LevelIndex,
                            Cell = cell,
                            SubcellPosition = subcell,
                            Elevation = elevation,
                            LootAuthorityStatus = "SOURCE_PROVEN_ACD_LOCATION_LOOT",
                            LootTableReference = package.Identity.LootTableReference,
                            InventoryBackend = "CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02",
                        });
                        break;
                    // A fixed item records only identity and position; unlike the other kinds it
                    // gets no level index or map id here.
                    case ArenaPopulationAnchorKindV02.FixedItem:
                        fixedItems.Add(new ArenaFixedItemInstance
                        {
                            StableInstanceId = anchor.AnchorId,
                            SourceRecordId = binding.SourceAssetId,
                            Cell = cell,
                            SubcellPosition = subcell,
                            Elevation = elevation,
                        });
                        break;
                    // One blocked anchor aborts the whole compile, so no partial plan is returned;
                    // the message carries the anchor id and the binding's authority.
                    case ArenaPopulationAnchorKindV02.UnresolvedBlocking:
                        throw new InvalidOperationException("POPULATION_ANCHOR_BLOCKED:" + anchor.AnchorId + ":" + binding.Authority);
                    // Every other kind becomes an entity, including citizen and service NPCs. Only
                    // those two get a runtime action; the rest get an empty string.
                    // OriginalEntityIndex keeps the null that stood in for a negative index.
                    default:
                        entities.Add(new ArenaEntityInstance
                        {
                            SchemaId = InstanceSchemaId,
                            StableInstanceId = anchor.AnchorId,
                            SourceRecordId = binding.SourceAssetId,
                            MapId = package.Identity.MapId,
                            Level = level.LevelIndex,
                            Cell = cell,
                            SubcellPosition = subcell,
                            Elevation = elevation,
                            Disposition = "SOURCE_PLACED_ENTITY",
                            AuthorityProvenance = new[] { binding.Authority },
                            EntityTemplateId = binding.EntityTemplateId,
                            OriginalEntityIndex = entityIndex,
                            SemanticRole = binding.SemanticRole,
                            SourceVisualId = binding.SourceAssetId,
                            PresentationDisposition = binding.AuthorityStatus,
                            ActivationState = "ACTIVE",
                            PersistenceProfileId = "ARENA-PERSISTENCE-ENTITY-V01",
                            RuntimeAction = binding.Kind switch
                            {
                                ArenaPopulationAnchorKindV02.CitizenNpc => "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01",
                                ArenaPopulationAnchorKindV02.ServiceNpc => "SERVICE_INTERACTION_FOUNDATION_V01",
                                _ => "",
                            },
                        });
                        break;
                }
            }
            // Only the map, the level and the four lists are set. The plan's encounter regions,
            // manual placements and corrective branches, which V01 fills, are not assigned here.
            return new ArenaPopulationCompilationPlanV01
            {
                MapId = package.Identity.MapId,
                LevelId = level.LevelId,
                Actors = actors,
                Entities = entities,
                Containers = containers,
                FixedItems = fixedItems,
            };
        }

        /// <summary>
        /// The door key a defeated creature drops, by its stable instance id. The normalized
        /// package binds no key to any creature anchor (anchors carry no key field), so no creature
        /// of a compiled package drops one: the result is null for every id.
        /// </summary>
        public static int? ResolveCreatureDefeatKey(ArenaNormalizedMapPackage package, string stableInstanceId)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            // Arguments are still checked, so a blank id throws ArgumentException even though a
            // valid one always yields null.
            if (string.IsNullOrWhiteSpace(stableInstanceId)) throw new ArgumentException("Stable id is required.", nameof(stableInstanceId));
            return null;
        }

        /// <summary>
        /// The actor of a humanoid anchor with its class and generation inputs bound: class id is
        /// the anchor's entity index minus 55.
        /// </summary>
        public static ArenaActorInstance BuildHumanoidActor(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor,
            ArenaHumanoidGenerationInputsV01 inputs)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (anchor == null) throw new ArgumentNullException(nameof(anchor));
            if (inputs == null) throw new ArgumentNullException(nameof(inputs));
            // The raw index goes to Resolve here, without the negative-to-null mapping that
            // Compile applies.
            var binding = ArenaPopulationSourceRegistryV02.Resolve(anchor.SourceRecordId, anchor.OriginalEntityIndex);
            // Both the kind and the class must agree. For example, entity index 60 needs
            // inputs.OriginalClassId 5; a humanoid binding with class 4 throws
            // HUMANOID_ANCHOR_CLASS_MISMATCH.
            if (binding.Kind != ArenaPopulationAnchorKindV02.HumanoidActor || anchor.OriginalEntityIndex - 55 != inputs.OriginalClassId)
                throw new InvalidOperationException("HUMANOID_ANCHOR_CLASS_MISMATCH:" + anchor.AnchorId);
            // The anchor's level must appear exactly once in the package, or Single throws.
            var level = package.Levels.Single(value => string.Equals(value.LevelId, anchor.LevelId, StringComparison.Ordinal));
            // Elevation is taken from the anchor's own level, not from a level the caller chose.
            return HumanoidActor(package, anchor, binding, level.LevelIndex,
                FloorElevation(package, anchor.LevelId, anchor.X, anchor.Y), inputs);
        }

        /// <summary>Quest actors stand on the deepest level of a palace.</summary>
        public static bool IsOriginalPalaceQuestActorLevel(int levelIndex, int levelCount) =>
            levelCount > 0 && levelIndex == levelCount - 1;

        /// <summary>
        /// A free, walkable cell of the level for a quest target, chosen by the generated identity
        /// code among the free cells in cell id order.
        /// </summary>
        public static ArenaNormalizedCell SelectOriginalPalaceQuestTargetCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            uint generatorIdentity,
            ISet<(int X, int Y)> occupied)
        {
            // FreeCells throws when nothing is free, so the modulo below never divides by zero.
            var free = FreeCells(package, level, occupied);
            // The remainder indexes the free cells in cell id order: identity 7 with 3 free cells
            // picks index 1. The remainder is below the array length, so the cast to int cannot
            // overflow.
            return free[(int)(generatorIdentity % (uint)free.Length)];
        }

        /// <summary>The free walkable cell nearest to the guard that keeps the captive (cell id breaks ties).</summary>
        public static ArenaNormalizedCell SelectOriginalPalaceRescueCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            ArenaPopulationCell guardCell,
            ISet<(int X, int Y)> occupied)
        {
            if (guardCell == null) throw new ArgumentNullException(nameof(guardCell));
            // The guard's own cell is excluded, and the rest are ranked by Manhattan distance.
            // With the guard at (5,5), cells (5,7) and (6,6) both score 2, so the lower CellId
            // wins. If the guard's cell was the only free one, First throws.
            return FreeCells(package, level, occupied)
                .Where(value => value.X != guardCell.X || value.Y != guardCell.Y)
                .OrderBy(value => Math.Abs(value.X - guardCell.X) + Math.Abs(value.Y - guardCell.Y))
                .ThenBy(value => value.CellId, StringComparer.Ordinal)
                .First();
        }

        /// <summary>
        /// Shared by both quest selectors. A cell is free when it lies on the level, is walkable
        /// without doors, and its (X,Y) is not in occupied. The set holds no level id, so one
        /// occupied coordinate blocks that cell on whichever level is asked. A null set counts as
        /// empty, and sorting by cell id makes the result independent of registry order.
        /// </summary>
        private static ArenaNormalizedCell[] FreeCells(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            ISet<(int X, int Y)> occupied)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (level == null) throw new ArgumentNullException(nameof(level));
            var free = package.CellRegistry
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal)
                    && value.WalkableWithoutDoors
                    && (occupied == null || !occupied.Contains((value.X, value.Y))))
                .OrderBy(value => value.CellId, StringComparer.Ordinal)
                .ToArray();
            // Throwing here means callers never receive an empty array.
            if (free.Length == 0) throw new InvalidOperationException("QUEST_PROJECTION_NO_FREE_CELL:" + level.LevelId);
            return free;
        }

        /// <summary>
        /// Builds the humanoid actor for both Compile (inputs null) and BuildHumanoidActor (inputs
        /// checked). Entity index 58 gives class id 3; a missing index makes .Value throw.
        /// </summary>
        private static ArenaActorInstance HumanoidActor(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedAnchor anchor,
            ArenaPopulationSourceBindingV02 binding,
            int levelIndex,
            float elevation,
            ArenaHumanoidGenerationInputsV01 inputs)
        {
            // A class-backed humanoid anchor always carries its entity index (55 + class id).
            int classId = anchor.OriginalEntityIndex.Value - 55;
            // The null-conditional reads give null level and RNG prestate and an empty level
            // authority when no inputs are bound. The class code is derived from the same class
            // id.
            return new ArenaActorInstance
            {
                SchemaId = InstanceSchemaId,
                StableInstanceId = anchor.AnchorId,
                SourceRecordId = binding.SourceAssetId,
                MapId = package.Identity.MapId,
                Level = levelIndex,
                Cell = new ArenaPopulationCell { X = anchor.X, Y = anchor.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = (float)anchor.SubcellX, Y = (float)anchor.SubcellY },
                Elevation = elevation,
                Disposition = "SOURCE_PLACED_HUMANOID",
                AuthorityProvenance = new[] { binding.Authority },
                ActorTemplateId = binding.ActorTemplateId,
                ActorKind = "HUMANOID_CLASS",
                PresentationResolverId = "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01",
                PresentationSourceAssetId = binding.SourceAssetId,
                PresentationAuthorityStatus = binding.AuthorityStatus,
                CombatGenerationProfileId = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01",
                CombatGenerationAuthorityStatus = binding.AuthorityStatus,
                OriginalClassId = classId,
                OriginalClassCode = ArenaHumanoidPresentationResolverV01.FullClassCode(classId),
                SourceActorLevel = inputs?.SourceActorLevel,
                SourceActorLevelAuthority = inputs?.LevelAuthority ?? "",
                CombatGenerationRngPrestate = inputs?.RngPrestate,
                InitialFacingAuthority = "DETERMINISTIC_NORTH_SOURCE_PLACEMENT",
                SpawnMode = "SOURCE_PLACED",
                ActivationState = "ACTIVE_HOSTILE",
                HostilityFaction = "HOSTILE_HUMANOID",
                PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                RespawnAuthorityState = "MAP_INSTANCE_NO_RESPAWN",
            };
        }

        /// <summary>Floor height of a cell in map units (128 Arena units each); 0 without a floor descriptor.</summary>
        private static float FloorElevation(ArenaNormalizedMapPackage package, string levelId, int x, int y) =>
            (package.FloorDescriptors.FirstOrDefault(value =>
                string.Equals(value.LevelId, levelId, StringComparison.Ordinal) && value.X == x && value.Y == y)
                ?.FloorElevationArenaUnits ?? 0) / 128f;
    }
}
