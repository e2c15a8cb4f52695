/*
 * Spawns random-encounter actors and transient street citizens for the active map. It keeps one
 * RNG stream in step across three places: the runtime state, the persistent map state and the rng
 * field. SpawnSourceEncounter selects an encounter, places its actors near the player on cells the
 * navigation cache accepts, and registers them with the population compiler. It then records their
 * state, corpse containers and blueprints in the persistent map, and commits the RNG last.
 * MaterializeTransientCitizens builds citizens for the current time band and can overlay citizens
 * handed off from the wilderness. ApplyWorldClockProjection rebuilds those citizens when the band
 * changes, or rebinds their visuals when the storm test flips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        /// <summary>
        /// Only eight encounter actors may be alive at once, and the definition's count is clipped
        /// to the free slots. For example, with 5 alive and a definition of 6, only 3 spawn.
        /// Selection uses the stored RPG level, or 0 when there is no RPG state.
        /// </summary>
        private ArenaRandEncounterProductSpawnResultV01 SpawnSourceEncounter(int encounterTableIndex, bool specialLevelFloorEnabled, ArenaRandEncounterRngV01 sourceRng)
        {
            if (!CanDispatchSourceEncounter) throw new InvalidOperationException("RAND_ENCOUNTER_ACTIVE_PRODUCT_RUNTIME_REQUIRED");
            var package = MapGenerator.LoadedPackage;
            var persistent = activePersistentMapState;
            int liveDynamic = LiveDynamicEncounterActorCount();
            int availableSlots = 8 - liveDynamic;
            if (availableSlots <= 0) throw new InvalidOperationException("RAND_ENCOUNTER_DYNAMIC_ACTOR_SLOTS_FULL");
            var selection = ArenaRandEncounterSelectorV01.Select(activePopulationCompiler.AssetCatalog.ReadEncounterRegistry(), encounterTableIndex, productRpgState?.StoredLevel ?? 0, specialLevelFloorEnabled, sourceRng);
            int count = Math.Min(selection.Definition.Count, availableSlots);
            var player = PlayerPoint();
            // The player position must lie in 0..65535 on both axes; anything outside throws
            // before any placement or RNG use.
            if (player.X < 0 || player.X > 65535 || player.Y < 0 || player.Y > 65535) throw new InvalidOperationException("RAND_ENCOUNTER_PLAYER_POSITION_OUTSIDE_SOURCE_DOMAIN");
            // Cells of living actors are collected so that placement avoids them; dead actors do
            // not block a cell.
            var occupied = actorRuntimes.Where(value => value.FoundationState.Alive).Select(value => (ArenaCoordinateBridgeV01.ArenaUnitsToCell(value.FoundationState.Position.X), ArenaCoordinateBridgeV01.ArenaUnitsToCell(value.FoundationState.Position.Y))).ToHashSet();
            var placements = ArenaRandEncounterPlacementV01Runtime.Place(count, player.X, player.Y, occupied, (x, y) => EncounterCellAcceptsActor(package, x, y), sourceRng);
            // Single throws unless exactly one level in the package matches the active level id.
            var level = package.Levels.Single(value => string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
            long eventSequence = persistent.NextEncounterEventSequence;
            // The sequence is zero-padded to ten digits, so sequence 42 gives
            // "source-event-0000000042".
            string eventId = "source-event-" + eventSequence.ToString("D10");
            // Each placed actor stands at the centre (.5, .5) of its cell, with elevation read
            // from the navigation cache.
            var context = new ArenaEncounterSpawnContextV01(activeMapId, level.LevelIndex, eventId, placements.Placements.Select(value => new ArenaPopulationCell { X = value.CellX, Y = value.CellY }).ToArray(), placements.Placements.Select(_ => new ArenaPopulationSubcell { X = .5f, Y = .5f }).ToArray(), placements.Placements.Select(value => EncounterSurfaceElevation(package, value.CellX, value.CellY)).ToArray(), sourceRng.State, "SOURCE_EXACT_SELECTOR_AND_PLACEMENT_RNG_POSTSTATE");
            var spawned = ArenaEncounterActorFactoryV01.Materialize(selection.Definition, context);
            // The post state adds the factory's constructor consumption to the selector and
            // placement count, and takes the factory's poststate as the new state.
            ulong postSelectionConsumptions = sourceRng.ConsumptionCount + spawned.ConstructorFullRngConsumptionCount;
            uint postSelectionState = spawned.ConstructorFullRngPoststate;
            activePopulationCompiler.CreateDynamicActors(spawned.Actors);
            // Bindings are refreshed first so that actorRuntimes already contains the new actors
            // when they are filtered below.
            RefreshActiveActorBindings();
            var newIds = spawned.Actors.Select(value => value.StableInstanceId).ToHashSet(StringComparer.Ordinal);
            foreach (var add in actorRuntimes.Where(value => newIds.Contains(value.StableInstanceId)))
            {
                state.Actors.Add(add.FoundationState);
                // Each new actor gets a restored or created corpse container, which is added to
                // the live item runtime and serialized beside the actor state.
                var container = RestoreOrCreateCorpseContainer(add, persistent, false);
                state.ItemRuntime.Containers.Add(container);
                persistent.ActorStateById[add.StableInstanceId] = System.Text.Json.JsonSerializer.Serialize(add.FoundationState, PersistentMapJsonOptions);
                persistent.ContainerStateById[container.StableInstanceId] = System.Text.Json.JsonSerializer.Serialize(container, PersistentMapJsonOptions);
            }
            // A blueprint is stored for every spawned actor, including any that did not appear in
            // actorRuntimes.
            foreach (var actor in spawned.Actors) persistent.DynamicActorBlueprintById[actor.StableInstanceId] = System.Text.Json.JsonSerializer.Serialize(actor, PersistentMapJsonOptions);
            // checked makes the sequence throw OverflowException instead of wrapping at
            // long.MaxValue.
            persistent.NextEncounterEventSequence = checked(eventSequence + 1L);
            // The RNG is written back and committed only after every spawn and persistence step
            // has succeeded.
            sourceRng.State = postSelectionState;
            sourceRng.ConsumptionCount = postSelectionConsumptions;
            CommitSourceEncounterRng(sourceRng, "SOURCE ENCOUNTER MATERIALIZED — " + spawned.Actors.Count + " ACTOR(S)");
            return new ArenaRandEncounterProductSpawnResultV01(eventSequence, selection, placements, spawned, postSelectionState, postSelectionConsumptions);
        }

        /// <summary>
        /// Counts blueprint ids that have a living actor runtime; dead or unbound blueprints free
        /// their slot. Returns 0 when there is no compiler.
        /// </summary>
        private int LiveDynamicEncounterActorCount()
        {
            if (activePopulationCompiler is null) return 0;
            return activePopulationCompiler.DynamicActorBlueprints.Keys.Count(id => actorRuntimes.Any(actor => string.Equals(actor.StableInstanceId, id, StringComparison.Ordinal) && actor.FoundationState.Alive));
        }

        /// <summary>
        /// Copies the RNG into state, persistent state and a rebuilt rng field. MutationSequence
        /// grows only when the state or consumption count actually differs.
        /// </summary>
        private void CommitSourceEncounterRng(ArenaRandEncounterRngV01 sourceRng, string status)
        {
            if (activePersistentMapState is null) throw new InvalidOperationException("RAND_ENCOUNTER_PERSISTENT_MAP_STATE_REQUIRED");
            bool changed = state.RngState != sourceRng.State || state.RngConsumptionCount != sourceRng.ConsumptionCount;
            state.RngState = sourceRng.State;
            state.RngConsumptionCount = sourceRng.ConsumptionCount;
            activePersistentMapState.RngState = sourceRng.State;
            activePersistentMapState.RngConsumptionCount = sourceRng.ConsumptionCount;
            if (changed) activePersistentMapState.MutationSequence++;
            rng = new ArenaRuntimeRng(sourceRng.State) { ConsumptionCount = sourceRng.ConsumptionCount };
            Status = status;
        }

        /// <summary>
        /// Uses the current world minutes and weather code. When the projection reports
        /// Unavailable, citizens are cleared and the RNG is left unchanged.
        /// </summary>
        private void MaterializeTransientCitizens(ArenaNormalizedMapPackage package, ArenaPersistentMapStateV01 persistent, ArenaPoint2 player, IReadOnlyList<ArenaCitizenStateV01> wildernessCitizenHandoff = null)
        {
            var projection = ArenaCitizenAuthorityV01.ProjectTimeBand(package.Identity.MapFamily, canonicalWorldMinutes);
            citizenTimeBand = projection.TimeBand;
            var mode = projection.GenerationMode;
            if (mode == ArenaCitizenGenerationModeV01.Unavailable)
            {
                citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
                return;
            }
            var level = package.Levels.Single(value => string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
            // Starts from the shared runtime RNG. Generate advances rngState, which is written
            // back to all three holders at the end.
            var rngState = new ArenaCitizenRngV01(state.RngState, state.RngConsumptionCount);
            var materialization = ArenaCitizenAuthorityV01.Generate(
                new ArenaCitizenPoolRequestV01(activeMapId, level.LevelIndex, mode, player.X, player.Y, level.Width, level.Height,
                    package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE", currentCitizenWeatherDisplayCode,
                    (x, y) => CitizenCellAcceptsActor(package, x, y),
                    (x, y) => EncounterSurfaceElevation(package, x, y)),
                rngState);
            // The wilderness handoff applies only in settlement mode, and only when it contains at
            // least one citizen.
            if (mode == ArenaCitizenGenerationModeV01.WorldMapSettlement && wildernessCitizenHandoff is not null && wildernessCitizenHandoff.Count > 0)
            {
                // Handoff citizens are matched to generated ones by pool ordinal; Single throws if
                // two handoff citizens share an ordinal.
                var handoffByOrdinal = wildernessCitizenHandoff
                    .GroupBy(value => value.Identity.PoolOrdinal)
                    .ToDictionary(value => value.Key, value => value.Single());
                var retainedCitizens = materialization.Citizens.Select(value => value.Clone()).ToArray();
                var retainedElevations = materialization.Elevations.ToArray();
                var occupied = new HashSet<(int X, int Y)>(retainedCitizens.Select(value => (value.X, value.Y)));
                for (int index = 0; index < retainedCitizens.Length; index++)
                {
                    if (!handoffByOrdinal.TryGetValue(retainedCitizens[index].Identity.PoolOrdinal, out var handoff)) continue;
                    // Coordinates are in units of 128 per cell, so X = 300 falls in cell 2.
                    int x = handoff.X / 128;
                    int y = handoff.Y / 128;
                    // A handoff is rejected outside the level bounds, at an approximate distance
                    // of 3072 or more from the player, or on a cell citizens cannot use. In those
                    // cases the generated citizen is kept.
                    if (handoff.X < 0 || handoff.Y < 0 || handoff.X >= level.Width * 128 ||
                        handoff.Y >= level.Height * 128 ||
                        ArenaCitizenAuthorityV01.ApproximateDistance(handoff.X, handoff.Y, player.X, player.Y) >= 3072 ||
                        !CitizenCellAcceptsActor(package, x, y))
                        continue;
                    // The generated citizen's spot is released before the handoff position is
                    // claimed. If that position is already taken, the old spot is restored and the
                    // generated citizen stays.
                    occupied.Remove((retainedCitizens[index].X, retainedCitizens[index].Y));
                    if (!occupied.Add((handoff.X, handoff.Y)))
                    {
                        occupied.Add((retainedCitizens[index].X, retainedCitizens[index].Y));
                        continue;
                    }
                    retainedCitizens[index] = handoff.Clone();
                    retainedElevations[index] = EncounterSurfaceElevation(package, x, y);
                }
                // The rebuilt materialization keeps the original RNG prestate, poststate and
                // counts, so the overlay does not alter RNG accounting.
                materialization = new ArenaCitizenMaterializationV01(retainedCitizens, retainedElevations, materialization.RngPrestate,
                    materialization.RngPoststate, materialization.RngConsumptionCount, materialization.RejectedPlacementCandidates);
            }
            // Runtimes are sorted by stable citizen id with ordinal comparison, which gives a
            // fixed order whatever order the compiler returns.
            citizenRuntimes = activePopulationCompiler.CreateTransientCitizens(materialization).OrderBy(value => value.StableCitizenId, StringComparer.Ordinal).ToArray();
            foreach (var citizen in citizenRuntimes) citizen.SetFrozen(SimulationFrozen);
            state.RngState = rngState.State;
            state.RngConsumptionCount = rngState.ConsumptionCount;
            persistent.RngState = rngState.State;
            persistent.RngConsumptionCount = rngState.ConsumptionCount;
            // Only a non-empty population counts as a persistent mutation, even though the RNG
            // fields are always rewritten.
            if (materialization.Citizens.Count > 0) persistent.MutationSequence++;
            rng = new ArenaRuntimeRng(rngState.State) { ConsumptionCount = rngState.ConsumptionCount };
        }

        public void ApplyWorldClockProjection(ArenaWorldClockProjectionV02 projection)
        {
            if (projection is null) throw new ArgumentNullException(nameof(projection));
            if (projection.WorldMinutes < 0)
                throw new ArgumentOutOfRangeException(nameof(projection));

            var weatherPresentation = projection.WeatherPresentation;
            // The storm test checks whether the low seven bits of the display code equal 2. Only a
            // change in that test's result counts; other weather changes do not.
            bool stormChanged = ((currentCitizenWeatherDisplayCode & 127) == 2) != ((weatherPresentation.DisplayCode & 127) == 2);
            currentCitizenWeatherDisplayCode = weatherPresentation.DisplayCode;
            // The weather code and minutes are stored even when no map is loaded, so that the next
            // materialization uses them.
            canonicalWorldMinutes = projection.WorldMinutes;

            var package = MapGenerator?.LoadedPackage;
            if (package is null || activePopulationCompiler == null || activePersistentMapState is null)
                return;
            var timeProjection = ArenaCitizenAuthorityV01.ProjectTimeBand(package.Identity.MapFamily, canonicalWorldMinutes);
            bool bandChanged = timeProjection.TimeBand != citizenTimeBand;
            citizenTimeBand = timeProjection.TimeBand;

            // A band change discards all citizens and returns early. Skipping the rebind is safe
            // because the new citizens are generated with the current weather code.
            if (bandChanged)
            {
                activePopulationCompiler.ClearTransientCitizens();
                citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
                // While the guard response owns the street, no citizens are regenerated and the
                // list stays empty.
                if (!guardResponseOwnsStreetPopulation)
                    MaterializeTransientCitizens(package, activePersistentMapState, PlayerPoint());
                return;
            }
            if (stormChanged)
            {
                RebindCitizenPresentationFamilies(package);
            }
        }

        /// <summary>
        /// Resolves a new presentation asset for each citizen from gender, climate and the current
        /// weather code. The identity, living visual and any interaction record id are updated to
        /// match. Nothing happens when there is no catalog or no citizens.
        /// </summary>
        private void RebindCitizenPresentationFamilies(ArenaNormalizedMapPackage package)
        {
            if (activePopulationCompiler?.AssetCatalog == null || citizenRuntimes.Length == 0)
                return;
            string climate = package.Identity.DistantLandProfile?.ClimateFamily ?? "TEMPERATE";
            foreach (var citizen in citizenRuntimes.Where(value => value != null))
            {
                string sourceAssetId = ArenaCitizenAuthorityV01.ResolvePresentationSource(citizen.State.Identity.Gender, climate, currentCitizenWeatherDisplayCode);
                citizen.State.Identity = citizen.State.Identity with { PresentationSourceAssetId = sourceAssetId };
                citizen.RebindLivingVisual(activePopulationCompiler.AssetCatalog.Resolve(sourceAssetId));
                var interaction = citizen.GetComponent<ArenaPopulationInteractionRuntime>();
                if (interaction != null) interaction.SourceRecordId = sourceAssetId;
            }
        }

        /// <summary>
        /// Guard responses are supported only for the three settlement families that
        /// SourceCityTypeIndex maps.
        /// </summary>
        public static bool SupportsSourceGuardResponse(string mapFamily)
        {
            return mapFamily == "SETTLEMENT_CITY" ||
                mapFamily == "SETTLEMENT_TOWN" ||
                mapFamily == "SETTLEMENT_VILLAGE";
        }

        /// <summary>
        /// Maps city to 0, town to 1 and village to 2. Any other family throws, so callers should
        /// check SupportsSourceGuardResponse first.
        /// </summary>
        private static int SourceCityTypeIndex(string mapFamily)
        {
            return mapFamily switch
            {
                "SETTLEMENT_CITY" => 0,
                "SETTLEMENT_TOWN" => 1,
                "SETTLEMENT_VILLAGE" => 2,
                _ => throw new InvalidOperationException("GUARD_CITY_TYPE_REQUIRED:" + mapFamily)
            };
        }

        private bool IsTransientGuard(ArenaPopulationActorRuntime actor)
        {
            return transientGuardIds.Contains(actor.StableInstanceId);
        }

        /// <summary>
        /// Strips the ":corpse" suffix and looks the rest up among the transient guard ids; for
        /// example, "g1:corpse" checks "g1".
        /// </summary>
        private bool IsTransientGuardContainer(string stableContainerId)
        {
            return stableContainerId.EndsWith(":corpse", StringComparison.Ordinal) &&
                transientGuardIds.Contains(stableContainerId[..^":corpse".Length]);
        }
        /// <summary>
        /// A cell accepts an actor when it is known and not solid, and is either walkable without
        /// doors or a door cell whose mapped door is currently open. Unknown cells and a missing
        /// MapGenerator reject.
        /// </summary>
        private bool EncounterCellAcceptsActor(ArenaNormalizedMapPackage package, int x, int y)
        {
            EnsureActorNavigationCache(package);
            if (!actorNavigationCells.TryGetValue((x, y), out var cell) || cell.Solid) return false;
            if (cell.WalkableWithoutDoors) return true;
            if (!cell.WalkableWhenDoorOpen || MapGenerator == null) return false;
            return actorDoorIdsByCell.TryGetValue((x, y), out string doorId) && actorDoorIndices.TryGetValue(doorId, out int doorIndex) && MapGenerator.IsDoorOpen(doorIndex);
        }

        /// <summary>
        /// Citizens also avoid any cell listed as liquid.
        /// </summary>
        private bool CitizenCellAcceptsActor(ArenaNormalizedMapPackage package, int x, int y)
        {
            if (!EncounterCellAcceptsActor(package, x, y)) return false;
            return !actorLiquidCells.ContainsKey((x, y));
        }

        /// <summary>
        /// Identical cells always pass. Otherwise both cells and the edge between them must be in
        /// the cache. OPEN edges pass, and CLOSED_OR_OPEN edges pass only when they name a door
        /// that is currently open.
        /// </summary>
        private bool CitizenCanTraverse(ArenaNormalizedMapPackage package, ArenaCoordinateBridgeCellV01 from, ArenaCoordinateBridgeCellV01 to)
        {
            if (from == to) return true;
            EnsureActorNavigationCache(package);
            if (!actorNavigationCells.TryGetValue((from.X, from.Y), out var fromCell) ||
                !actorNavigationCells.TryGetValue((to.X, to.Y), out var toCell) ||
                !actorNavigationEdges.TryGetValue(CanonicalTopologyEdgeKey(fromCell.CellId, toCell.CellId), out var edge))
                return false;
            if (string.Equals(edge.TraversalState, "OPEN", StringComparison.Ordinal)) return true;
            if (!string.Equals(edge.TraversalState, "CLOSED_OR_OPEN", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(edge.DoorId) || MapGenerator == null) return false;
            return actorDoorIndices.TryGetValue(edge.DoorId, out int doorIndex) && MapGenerator.IsDoorOpen(doorIndex);
        }
        /// <summary>
        /// Cells missing from the cache yield an elevation of 0.
        /// </summary>
        private float EncounterSurfaceElevation(ArenaNormalizedMapPackage package, int x, int y)
        {
            EnsureActorNavigationCache(package);
            return actorSurfaceElevations.GetValueOrDefault((x, y));
        }
        /// <summary>
        /// Seeds an empty persistent map from the live state, but only when restoring with all
        /// three persistent tables empty. The live actors must also exactly match, by count and id,
        /// the actors under the target population root. Actor entries use Add, which throws on
        /// duplicate ids, while containers and items overwrite.
        /// </summary>
        private void PreserveLegacyMapStateForMigration(Transform targetPopulationRoot, ArenaPersistentMapStateV01 persistent, bool restoreExistingState)
        {
            if (!restoreExistingState || persistent.ActorStateById.Count != 0 || persistent.ContainerStateById.Count != 0 || persistent.ItemStateById.Count != 0) return;
            var targetActors = targetPopulationRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true).Select(value => value.StableInstanceId).ToHashSet(StringComparer.Ordinal);
            if (targetActors.Count != state.Actors.Count || state.Actors.Any(value => !targetActors.Contains(value.StableInstanceId))) return;
            foreach (var actor in state.Actors) persistent.ActorStateById.Add(actor.StableInstanceId, System.Text.Json.JsonSerializer.Serialize(actor, PersistentMapJsonOptions));
            foreach (var container in state.ItemRuntime.Containers) persistent.ContainerStateById[container.StableInstanceId] = System.Text.Json.JsonSerializer.Serialize(container, PersistentMapJsonOptions);
            foreach (var item in state.ItemRuntime.WorldItems) persistent.ItemStateById[item.StableInstanceId] = System.Text.Json.JsonSerializer.Serialize(item, PersistentMapJsonOptions);
        }
    }
}
