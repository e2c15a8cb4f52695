/*
 * Builds and maintains the Unity scene objects for one map's population: actors, interactive
 * entities, containers, fixed items and transient citizens. A compilation plan comes either from
 * two JSON packages or from a normalized map package. The plan is turned into GameObjects under a
 * single generated root, which is parented to the coordinate map root. This happens in one pass or
 * spread over frames. Once that root exists, quest projections, dynamic actors and entities,
 * transient guards and citizens are added, replaced or removed by stable ID through ordinal
 * dictionaries, without rebuilding the fixed plan objects. The public counters and Result are
 * recomputed from the plan and those dictionaries after each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Unity refuses a second instance of this component on the same GameObject, so it has one
    /// GeneratedRoot and one set of tracking dictionaries.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaPopulationCompilerRuntimeV01 : MonoBehaviour
    {
        /// <summary>
        /// Supplies visuals, actor profiles and templates. Awake fills it from the active store
        /// when the inspector leaves it empty, and every generation path throws if it is still
        /// null.
        /// </summary>
        public ArenaPopulationAssetCatalogV01 AssetCatalog;
        /// <summary>
        /// Only read by Awake. Awake forces it off when the direct-source runtime is active.
        /// </summary>
        public bool GenerateOnAwake;
        /// <summary>
        /// Parent of the generated root. When unset, RequireCoordinateMapRoot fills it lazily from
        /// a NormalizedMapUnityGenerator on the same GameObject.
        /// </summary>
        public Transform CoordinateMapRoot;
        /// <summary>
        /// The one root this component owns. While it is set, GeneratePlan and the incremental path
        /// throw rather than build a second root. The dynamic, quest and transient methods all
        /// require it.
        /// </summary>
        public Transform GeneratedRoot;
        /// <summary>
        /// Holds fixedGeneratedActorCount plus the dynamic and transient actor counts. FinalizePlan
        /// omits the dynamic part, while the create, remove and clear methods and reconciliation
        /// add all three.
        /// </summary>
        public int GeneratedActorCount;
        public int GeneratedEntityCount;
        /// <summary>
        /// GeneratedVisibleEntityCount and GeneratedDeferredEntityPresentationCount only ever grow
        /// in CreateEntity, one or the other per entity, including quest projections. FinalizePlan
        /// does not recompute them.
        /// </summary>
        public int GeneratedVisibleEntityCount;
        public int GeneratedDeferredEntityPresentationCount;
        public int GeneratedContainerCount;
        public int GeneratedFixedItemCount;
        public int GeneratedEncounterRegionCount;
        /// <summary>
        /// These three values are copied from the plan. Result becomes PASS only when all three are
        /// zero. ResetGeneratedRuntimeState zeroes the random-loot value without recomputing
        /// Result.
        /// </summary>
        public int RandomLootGenerationEvents;
        public int ManualEntityPlacements;
        public int StartingDungeonCorrectiveBranches;
        /// <summary>
        /// The dynamic, transient and citizen counts are set from the sizes of their tracking
        /// dictionaries after each add, remove or clear.
        /// </summary>
        public int GeneratedDynamicActorCount;
        public int GeneratedTransientActorCount;
        public int GeneratedCitizenCount;
        /// <summary>
        /// These constants give a capsule 0.36 units wide and 0.625 tall. Its centre is at half the
        /// height, so the bottom of the capsule sits at the object's origin, which is the actor's
        /// feet.
        /// </summary>
        public const float PopulationCollisionRadius = 0.18f;
        public const float PopulationCollisionHeight = 0.625f;
        public const float PopulationCollisionCenterY = 0.3125f;
        /// <summary>
        /// Actor count of the current plan. It is the base that every recomputation of
        /// GeneratedActorCount adds the dynamic and transient counts to.
        /// </summary>
        private int fixedGeneratedActorCount;
        /// <summary>
        /// Applies the shared capsule to a controller used by actors and citizens. The controller
        /// is switched off for the edit and switched back on only if it was on before, so its
        /// enabled state is unchanged for the caller.
        /// </summary>
        public static void ConfigurePopulationCollision(CharacterController controller)
        {
            if (controller == null)
            {
                throw new ArgumentNullException(nameof(controller));
            }
            var enabled = controller.enabled;
            if (enabled)
            {
                controller.enabled = false;
            }
            // Keep a single narrow, feet-anchored limiter for all population
            // bodies.
            controller.radius = PopulationCollisionRadius;
            controller.height = PopulationCollisionHeight;
            controller.center = new(0f, PopulationCollisionCenterY, 0f);
            // The step offset of 0.25 stays below the 0.625 height, so the controller can climb
            // small ledges without exceeding its own size.
            controller.stepOffset = 0.25f;
            if (enabled)
            {
                controller.enabled = true;
            }
        }
        /// <summary>
        /// Snake-case naming maps a property such as MapId to the JSON key map_id. Both packages in
        /// Generate and the saved actor state in BindFixedHumanoidGeneration are read with these
        /// options.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        /// <summary>
        /// Set by every compile path. BindFixedHumanoidGeneration reuses it instead of recompiling,
        /// and SelectLegacyQuestProjectionCell reserves the cells of its actors, entities and
        /// containers.
        /// </summary>
        public ArenaPopulationCompilationPlanV01 LastCompilationPlan { get; private set; }
        /// <summary>
        /// Stays NOT_RUN until FinalizePlan or ReconcileRuntimeBindingsFromNormalizedMap sets it to
        /// PASS or FAIL.
        /// </summary>
        public string Result = "NOT_RUN";
        public string GeneratedMapId = "";
        public string GeneratedLevelId = "";
        /// <summary>
        /// Copied into every actor and citizen runtime at creation and passed to ResetActor, so new
        /// population begins frozen while this is true.
        /// </summary>
        public bool SimulationStartsFrozen = true;
        /// <summary>
        /// Each dynamic actor or entity has a blueprint and an owned GameObject under the same
        /// ordinal stable ID. Adds and removes keep the two dictionaries in step. Quest NPC
        /// projection finds its companion guard through the blueprint dictionary.
        /// </summary>
        private readonly Dictionary<string, ArenaActorInstance> dynamicActorBlueprints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> dynamicActorObjects = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ArenaEntityInstance> dynamicEntityBlueprints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> dynamicEntityObjects = new(StringComparer.Ordinal);
        /// <summary>
        /// Transient guards and citizens keep only their GameObjects. No blueprint is stored, so
        /// they are left out of occupancy checks and quest guard lookups.
        /// </summary>
        private readonly Dictionary<string, GameObject> transientActorObjects = new(StringComparer.Ordinal);
        private readonly Dictionary<string, GameObject> transientCitizenObjects = new(StringComparer.Ordinal);
        /// <summary>
        /// Read-only views, so callers can inspect dynamic blueprints but cannot add or remove them
        /// without going through the create and remove methods.
        /// </summary>
        public IReadOnlyDictionary<string, ArenaActorInstance> DynamicActorBlueprints => dynamicActorBlueprints;
        public IReadOnlyDictionary<string, ArenaEntityInstance> DynamicEntityBlueprints => dynamicEntityBlueprints;

        private void Awake()
        {
            TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01.RequireReady();
            // When the direct-source runtime owns the scene, generation here is switched off and
            // the catalog is not loaded.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                GenerateOnAwake = false;
                return;
            }
            AssetCatalog ??= ArenaHydratedPopulationAssetsV01.LoadForActiveStore();
            // Generation on awake runs only when no root exists yet, because GeneratePlan throws
            // if a root is already owned.
            if (GenerateOnAwake && GeneratedRoot == null)
            {
                Generate();
            }
        }

        /// <summary>
        /// The context-menu path compiles with the V01 compiler from the catalog's two JSON text
        /// assets, rather than from a normalized map package.
        /// </summary>
        [ContextMenu("Generate population V01")]
        public void Generate()
        {
            TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01.RequireReady();
            // Both the population and fixed-content packages are needed. If the catalog or either
            // asset is missing, it throws before any parsing.
            if (AssetCatalog?.PopulationPackage == null || AssetCatalog.FixedContentPackage == null)
            {
                throw new InvalidOperationException("Population asset catalog packages are required.");
            }
            // Deserialization that yields null, for example a JSON literal null, is turned into an
            // InvalidOperationException rather than passed to the compiler.
            var package = JsonSerializer.Deserialize<ArenaNormalizedPopulationPackageV01>(AssetCatalog.PopulationPackage.text, JsonOptions) ?? throw new InvalidOperationException("Population package deserialized to null.");
            var fixedContent = JsonSerializer.Deserialize<ArenaNormalizedFixedContentPackageV01>(AssetCatalog.FixedContentPackage.text, JsonOptions) ?? throw new InvalidOperationException("Fixed-content package deserialized to null.");
            var plan = ArenaPopulationCompilerV01.Compile(package, fixedContent);
            GeneratePlan(plan);
        }

        /// <summary>
        /// Synchronous V02 path. The level ID is recorded before compiling, so a null activeLevelId
        /// leaves GeneratedLevelId as an empty string even if the compile throws.
        /// </summary>
        public void GenerateFromNormalizedMap(ArenaNormalizedMapPackage package, string activeLevelId = null)
        {
            if (AssetCatalog == null)
            {
                throw new InvalidOperationException("Population asset catalog is required.");
            }
            GeneratedLevelId = activeLevelId ?? "";
            var plan = ArenaPopulationCompilerV02.Compile(package, activeLevelId);
            LastCompilationPlan = plan;
            GeneratePlan(plan);
        }

        /// <summary>
        /// Frame-spread version of GeneratePlan, meant to be run as a Unity coroutine. The V02
        /// compile runs on a thread-pool task, and object creation then yields after every
        /// workBatchSize objects.
        /// </summary>
        public System.Collections.IEnumerator GenerateFromNormalizedMapIncrementally(
            ArenaNormalizedMapPackage package,
            string activeLevelId,
            int workBatchSize)
        {
            TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (AssetCatalog == null)
            {
                throw new InvalidOperationException("Population asset catalog is required.");
            }
            if (workBatchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(workBatchSize));
            }
            GeneratedLevelId = activeLevelId ?? "";
            // Only the compile runs off the main thread. All GameObject work below runs on the
            // coroutine after the task completes.
            var planTask = Task.Run(() => ArenaPopulationCompilerV02.Compile(package, activeLevelId));
            while (!planTask.IsCompleted)
            {
                // Polls once per frame until the task finishes, so the frame loop is not blocked
                // during compilation.
                yield return null;
            }
            // GetResult rethrows the task's original exception, so a compile failure surfaces from
            // the coroutine itself instead of as an AggregateException.
            var plan = planTask.GetAwaiter().GetResult();
            LastCompilationPlan = plan;
            // The root check happens only after compiling, so a root created while the task ran
            // still stops a second build.
            if (GeneratedRoot != null)
            {
                throw new InvalidOperationException("Population compiler already owns a generated root.");
            }
            var coordinateRoot = RequireCoordinateMapRoot();
            var root = new GameObject("GENERATED_POPULATION__" + plan.MapId);
            root.transform.SetParent(coordinateRoot, false);
            GeneratedRoot = root.transform;
            // A single counter runs across all four loops. With a batch of 3, two actors and two
            // entities, the yield comes after the first entity, and the second entity starts the
            // next frame's batch.
            var work = 0;
            foreach (var actor in plan.Actors)
            {
                CreateActor(root.transform, actor);
                if (++work >= workBatchSize)
                {
                    work = 0;
                    yield return null;
                }
            }
            foreach (var entity in plan.Entities)
            {
                CreateEntity(root.transform, entity);
                if (++work >= workBatchSize)
                {
                    work = 0;
                    yield return null;
                }
            }
            foreach (var container in plan.Containers)
            {
                CreateContainer(root.transform, container);
                if (++work >= workBatchSize)
                {
                    work = 0;
                    yield return null;
                }
            }
            foreach (var fixedItem in plan.FixedItems)
            {
                CreateFixedItem(root.transform, fixedItem);
                if (++work >= workBatchSize)
                {
                    work = 0;
                    yield return null;
                }
            }
            // Counters and Result are updated only after the last object is created. Until then
            // they hold the values from the previous state.
            FinalizePlan(plan);
        }

        /// <summary>
        /// Rebuilds the fixed humanoid actors of the current plan with level-dependent combat
        /// inputs. These come from restored saved state or from the player's source level. It runs
        /// in three passes: build and check every replacement, confirm each runtime and its
        /// presentation resolve, and only then destroy and recreate the objects. A failure before
        /// the last pass leaves the scene untouched.
        /// </summary>
        public void BindFixedHumanoidGeneration(
            ArenaNormalizedMapPackage package,
            ArenaPersistentMapStateV01 persistent,
            bool restoreExistingState,
            byte playerSourceLevel)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("FIXED_HUMANOID_BINDING_ROOT_REQUIRED");
            }
            // Reuses the plan from the last compile when present. Otherwise it compiles against
            // the saved map state's last level.
            var plan = LastCompilationPlan ?? ArenaPopulationCompilerV02.Compile(package, persistent.LastLevelId);
            var replacements = new Dictionary<string, ArenaActorInstance>(StringComparer.Ordinal);
            // ToDictionary throws on a duplicate anchor ID. The indexer used below throws
            // KeyNotFoundException if a humanoid has no anchor with its stable ID.
            var anchorsById = package.NpcAnchors.ToDictionary(value => value.AnchorId, StringComparer.Ordinal);
            foreach (var humanoid in plan.Actors.Where(value => value.ActorKind == "HUMANOID_CLASS"))
            {
                ArenaHumanoidGenerationInputsV01 inputs;
                ArenaActorRuntimeStateV01 savedState = null;
                // Saved state is used only when restoring and only if an entry exists for this
                // actor. Otherwise it stays null and fresh inputs are resolved.
                if (restoreExistingState && persistent.ActorStateById.TryGetValue(humanoid.StableInstanceId, out var savedJson))
                {
                    savedState = JsonSerializer.Deserialize<ArenaActorRuntimeStateV01>(savedJson, JsonOptions)
                        ?? throw new InvalidOperationException(
                            "FIXED_HUMANOID_SAVED_STATE_EMPTY:" + humanoid.StableInstanceId);
                    // A saved record filed under one actor but naming another stops the whole bind
                    // before any object changes.
                    if (savedState.StableInstanceId != humanoid.StableInstanceId)
                    {
                        throw new InvalidOperationException(
                            "FIXED_HUMANOID_SAVED_ID_MISMATCH:" + humanoid.StableInstanceId);
                    }
                }
                if (savedState != null)
                {
                    // Older saved state without generation inputs is bounded to source level 1,
                    // with a seed derived from the stable ID. The same actor therefore always gets
                    // the same fallback.
                    inputs = savedState.HumanoidGenerationInputs ?? new ArenaHumanoidGenerationInputsV01(
                        humanoid.OriginalClassId.Value,
                        1,
                        ArenaHumanoidCombatProfileGeneratorV01.StableSeed(humanoid.StableInstanceId),
                        "SOURCE_CONSTRUCTOR_EXACT_FIXED_MAP_RECORD_LEVEL_FIELD_ABSENT_BOUNDED_TO_ONE");
                }
                else
                {
                    // New actors resolve their inputs from the class, the player's source level
                    // and the stable-ID seed, so the result is deterministic per actor.
                    inputs = ArenaHumanoidCombatProfileGeneratorV01.ResolveSourceSpawnRequest(
                        humanoid.OriginalClassId.Value,
                        playerSourceLevel,
                        ArenaHumanoidCombatProfileGeneratorV01.StableSeed(humanoid.StableInstanceId));
                }
                var replacement = ArenaPopulationCompilerV02.BuildHumanoidActor(
                    package,
                    anchorsById[humanoid.StableInstanceId],
                    inputs);
                // A replacement whose template differs from the saved one would no longer match
                // the restored state, so the bind stops here.
                if (savedState != null && savedState.TemplateId != replacement.ActorTemplateId)
                {
                    throw new InvalidOperationException(
                        "FIXED_HUMANOID_SAVED_TEMPLATE_MISMATCH:" + humanoid.StableInstanceId);
                }
                replacements.Add(humanoid.StableInstanceId, replacement);
            }
            // When the plan has no humanoids, nothing is rebuilt and LastCompilationPlan is left
            // as it was.
            if (replacements.Count == 0)
            {
                return;
            }
            // Indexes the live actor runtimes, inactive ones included, by stable ID. ToDictionary
            // throws if two share an ID.
            var runtimesByStableId = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .ToDictionary(value => value.StableInstanceId, StringComparer.Ordinal);
            // Validation pass. Presentation and profile resolution run here, so a catalog failure
            // throws before any existing object is destroyed.
            foreach (var replacement in replacements)
            {
                if (!runtimesByStableId.ContainsKey(replacement.Key))
                {
                    throw new InvalidOperationException(
                        "FIXED_HUMANOID_RUNTIME_MISSING:" + replacement.Key);
                }
                var binding = AssetCatalog.ResolveHumanoidPresentationRuntimeBinding(replacement.Value);
                AssetCatalog.ResolveActorProfile(
                    replacement.Value,
                    binding.Anchor.Visual.StableVisualId);
            }
            // DestroyOwnedObject detaches the old object at once, so the new actor can reuse the
            // same stable ID under GeneratedRoot.
            foreach (var replacement in replacements)
            {
                DestroyOwnedObject(runtimesByStableId[replacement.Key].gameObject);
                CreateActor(GeneratedRoot, replacement.Value);
            }
            // Stores a copy of the plan with the replaced humanoids swapped in by stable ID and
            // all other actors kept in order.
            LastCompilationPlan = plan with
            {
                Actors = plan.Actors.Select(value =>
                    replacements.TryGetValue(value.StableInstanceId, out var replacement)
                        ? replacement
                        : value).ToArray()
            };
        }

        /// <summary>
        /// Recompiles and writes container loot bindings onto the container runtimes that already
        /// exist, without creating or destroying objects. It then refreshes the counters and Result
        /// from the new plan.
        /// </summary>
        public void ReconcileRuntimeBindingsFromNormalizedMap(ArenaNormalizedMapPackage package, string activeLevelId)
        {
            TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (GeneratedRoot == null)
            {
                throw new InvalidOperationException("Population compiler has no generated root to reconcile.");
            }
            RequireCoordinateMapRoot();
            var plan = ArenaPopulationCompilerV02.Compile(package, activeLevelId);
            LastCompilationPlan = plan;
            // ToDictionary throws if two interaction runtimes share an ID. Citizens and items are
            // indexed here too, so the kind is checked for each plan container.
            var runtimesByStableId = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .ToDictionary(value => value.StableInstanceId, StringComparer.Ordinal);
            foreach (var container in plan.Containers)
            {
                if (!runtimesByStableId.TryGetValue(container.StableInstanceId, out var runtime) ||
                    runtime.Kind != ArenaPopulationInteractionKind.Container)
                {
                    throw new InvalidOperationException(
                        "Source container runtime binding is missing: " + container.StableInstanceId);
                }
                runtime.SourceRecordId = container.SourceRecordId;
                runtime.LootAuthorityStatus = container.LootAuthorityStatus;
                runtime.LootTableReference = container.LootTableReference ?? "";
                // The inventory backend counts as present only for this exact backend string,
                // compared ordinally. Any other value clears the flag.
                runtime.InventoryBackendPresent =
                    string.Equals(container.InventoryBackend, "CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02", StringComparison.Ordinal);
            }
            // Matching every plan container is not enough: the scene must also hold no extra
            // container runtimes. For example, five live containers against four in the plan fails
            // here.
            if (runtimesByStableId.Values.Count(value => value.Kind == ArenaPopulationInteractionKind.Container) != plan.Containers.Count)
            {
                throw new InvalidOperationException("Generated container runtime count does not match normalized-map authority.");
            }
            GeneratedMapId = package.Identity.MapId;
            GeneratedLevelId = activeLevelId;
            fixedGeneratedActorCount = plan.Actors.Count;
            // Unlike FinalizePlan, this sum includes dynamic actors, because those objects survive
            // reconciliation.
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount + GeneratedTransientActorCount;
            GeneratedEntityCount = plan.Entities.Count;
            GeneratedContainerCount = plan.Containers.Count;
            GeneratedFixedItemCount = plan.FixedItems.Count;
            GeneratedEncounterRegionCount = plan.EncounterRegions.Count;
            RandomLootGenerationEvents = plan.RandomLootGenerationEvents;
            ManualEntityPlacements = plan.ManualEntityPlacements;
            StartingDungeonCorrectiveBranches = plan.MapSpecificCorrectiveBranches;
            Result = RandomLootGenerationEvents == 0 &&
                     ManualEntityPlacements == 0 &&
                     StartingDungeonCorrectiveBranches == 0
                ? "PASS" : "FAIL";
        }

        /// <summary>
        /// Places a quest item as an interaction anchor on the active level. It returns true when
        /// the item exists in the scene and false when its target level is not the one currently
        /// generated. A second call with the same stable ID and item ID returns true without
        /// creating anything.
        /// </summary>
        public bool ProjectQuestItem(
            ArenaNormalizedMapPackage package,
            ArenaQuestItemSpawnRequestV01 request)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("QUEST_ITEM_POPULATION_RUNTIME_REQUIRED");
            }
            // The request must name both the package's map and the generated map, and it must
            // carry stable, semantic and source record IDs. Otherwise it is an identity mismatch.
            if (!string.Equals(package.Identity.MapId, request.MapId, StringComparison.Ordinal) ||
                !string.Equals(GeneratedMapId, request.MapId, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(request.StableItemId) ||
                string.IsNullOrWhiteSpace(request.SemanticItemId) ||
                string.IsNullOrWhiteSpace(request.SourceRecordId))
            {
                throw new InvalidOperationException("QUEST_ITEM_PROJECTION_IDENTITY_MISMATCH");
            }
            // A deepest-level request targets the level with the highest LevelIndex. Any other
            // request targets the generated level, and Single throws if that level is not in the
            // package.
            var targetLevel = request.PreferDeepestReachableLevel
                ? package.Levels.OrderByDescending(value => value.LevelIndex).First()
                : package.Levels.Single(value =>
                    string.Equals(value.LevelId, GeneratedLevelId, StringComparison.Ordinal));
            // When the request does not ask for the deepest level, targetLevel is the generated
            // level itself. This early return therefore only happens for deepest-level requests
            // while another level is active.
            if (!string.Equals(GeneratedLevelId, targetLevel.LevelId, StringComparison.Ordinal))
            {
                // The object is admitted into the deterministic source world.
                // Presentation materializes only while its containing local map is active.
                return false;
            }
            var runtimeItems = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true);
            // SingleOrDefault throws if more than one runtime carries the item's stable ID.
            var existingItem = runtimeItems.SingleOrDefault(value =>
                string.Equals(value.StableInstanceId, request.StableItemId, StringComparison.Ordinal));
            if (existingItem != null)
            {
                // Reusing the stable ID is accepted only for a quest item anchor holding the same
                // semantic item. Anything else is a collision.
                if (existingItem.Kind != ArenaPopulationInteractionKind.QuestItemAnchor ||
                    existingItem.ItemId != request.SemanticItemId)
                {
                    throw new InvalidOperationException("QUEST_ITEM_PROJECTION_STABLE_ID_COLLISION");
                }
                return true;
            }
            // Player starts and both transition lists on the target level are collected as
            // reserved coordinates. Only the non-deepest path passes them to the cell selector.
            var reserved = package.PlayerStartAnchors
                .Concat(package.EntrancesAndExits.Select(value =>
                    new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION", "", "", "", false, "")))
                .Concat(package.LevelTransitions.Select(value =>
                    new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION", "", "", "", false, "")))
                .Where(value => value.LevelId == targetLevel.LevelId)
                .Select(value => (value.X, value.Y))
                .ToHashSet();
            // Deepest-level items go to the last source trigger target. Others go to the free
            // reachable dry cell farthest from the reserved cells.
            var cell = request.PreferDeepestReachableLevel
                ? SelectArtifactQuestProjectionCell(package, targetLevel)
                : SelectQuestProjectionCell(
                    package,
                    targetLevel,
                    reserved,
                    "QUEST_ITEM_DEEPEST_LEVEL_HAS_NO_DRY_REACHABLE_CELL");
            var wall = package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == targetLevel.LevelId &&
                value.X == cell.X &&
                value.Y == cell.Y &&
                value.Kind == "Raised");
            // A raised wall with both vertical values puts the item on top of it. For example, an
            // offset of 64 and a size of 128 give 192 / 128 = 1.5. Otherwise the floor elevation
            // is used, or 0 when there is no floor descriptor, divided by the same 128.
            var elevation = wall?.OriginalVerticalOffsetArenaUnits is { } offset &&
                            wall.OriginalVerticalSizeArenaUnits is { } size
                ? (offset + size) / 128f
                : (package.FloorDescriptors.FirstOrDefault(value =>
                    value.LevelId == targetLevel.LevelId &&
                    value.X == cell.X &&
                    value.Y == cell.Y)?.FloorElevationArenaUnits ?? 0) / 128f;
            var entity = new ArenaEntityInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = request.StableItemId,
                SourceRecordId = request.SourceRecordId,
                MapId = request.MapId,
                Level = targetLevel.LevelIndex,
                Cell = new ArenaPopulationCell { X = cell.X, Y = cell.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = .5f, Y = .5f },
                Elevation = elevation,
                Disposition = "GENERATED_SOURCE_QUEST_ITEM",
                AuthorityProvenance = new[] {
                    "ARENA_QUEST_ITEM_DEEPEST_REACHABLE_LEVEL_V01",
                    "ARENA_ARTIFACT_QUEST_SOURCE_PROJECTION_V01" },
                EntityTemplateId = "ARENA-ENTITY-QUEST-ITEM-RUNTIME-V01",
                SemanticRole = "QUEST_ITEM_RUNTIME_PROJECTION",
                SourceVisualId = request.SourceRecordId,
                PresentationDisposition = "SOURCE_ITEM_OR_ORIGINAL_EQUIPMENT_PICKUP_FALLBACK",
                ActivationState = "ACTIVE",
                PersistenceProfileId = "QUEST_RUNTIME_OWNED",
                RuntimeAction = "QUEST_ITEM_ANCHOR_INTERACTION_V01"
            };
            // This runtime action makes CreateEntity require a visual and mark the object as a
            // quest item anchor with an inventory backend.
            CreateEntity(GeneratedRoot, entity);
            var interaction = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .Single(value => value.StableInstanceId == request.StableItemId);
            // CreateEntity never sets ItemId, so the semantic item is assigned here on the freshly
            // created runtime.
            interaction.ItemId = request.SemanticItemId;
            // Quest items are counted as entities but are not stored in the dynamic entity
            // dictionaries, so the dynamic clear and remove methods do not touch them.
            GeneratedEntityCount++;
            return true;
        }

        /// <summary>
        /// Creates or rebinds a quest actor on the generated level, which must be the level that
        /// IsOriginalPalaceQuestActorLevel accepts. With a humanoid class it builds a fugitive
        /// humanoid. Otherwise it builds a creature from the entity table, as a non-hostile target
        /// or a hostile guard. Objective targets get a product binding recording the request. A
        /// repeated request returns the existing runtime.
        /// </summary>
        public ArenaPopulationActorRuntime ProjectQuestActor(
            ArenaNormalizedMapPackage package,
            ArenaQuestActorSpawnRequestV01 request,
            byte? playerSourceLevel = null)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("QUEST_ACTOR_POPULATION_RUNTIME_REQUIRED");
            }
            // The class branch accepts classes 0 to 17 and only as a humanoid objective target.
            // Without a class, the creature entity ID must be between 1 and 24. In both cases the
            // objective kind must be one of the three listed values.
            if (!string.Equals(package.Identity.MapId, request.MapId, StringComparison.Ordinal)
                || !string.Equals(GeneratedMapId, request.MapId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(request.QuestId)
                || string.IsNullOrWhiteSpace(request.StableActorId)
                || (request.OriginalHumanoidClassId is { } classId
                    ? classId < 0
                      || classId > 17
                      || !request.IsObjectiveTarget
                      || request.ObjectiveKind
                          != ArenaGeneratedQuestObjectiveKindV01.ObjectiveTargetHumanoid
                    : request.OriginalEntityId < 1
                      || request.OriginalEntityId > 24)
                || (request.ObjectiveKind
                        is not ArenaGeneratedQuestObjectiveKindV01.ObjectiveTargetHumanoid
                        and not ArenaGeneratedQuestObjectiveKindV01.ObjectiveTargetNpc
                        and not ArenaGeneratedQuestObjectiveKindV01.MagicMisassignmentGuard))
            {
                throw new InvalidOperationException("QUEST_ACTOR_PROJECTION_IDENTITY_MISMATCH");
            }
            // The actor is always placed on the generated level. Single throws if the package does
            // not contain it.
            var actorLevel = package.Levels.Single(value =>
                string.Equals(value.LevelId, GeneratedLevelId, StringComparison.Ordinal));
            if (!ArenaPopulationCompilerV02.IsOriginalPalaceQuestActorLevel(
                    actorLevel.LevelIndex, package.Levels.Count))
            {
                throw new InvalidOperationException(
                    "QUEST_ACTOR_REQUIRES_ORIGINAL_BOTTOM_FLOOR");
            }
            // The ID encodes map, zero-padded level and actor ID. Map M, level 2 and actor A give
            // M:L002:quest-actor:A, and a humanoid request adds :FUGITIVE to the end.
            var runtimeStableId = request.MapId + ":L" + actorLevel.LevelIndex.ToString("D3") +
                                  ":quest-actor:" + request.StableActorId +
                                  (request.OriginalHumanoidClassId.HasValue ? ":FUGITIVE" : "");
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .SingleOrDefault(value => string.Equals(value.StableInstanceId, runtimeStableId, StringComparison.Ordinal));
            if (existing != null)
            {
                // A non-target request for an existing actor turns it into a hostile guard. Any
                // product binding left from an earlier request must belong to the same quest and
                // actor, and it is removed before the guard becomes hostile.
                if (!request.IsObjectiveTarget)
                {
                    var legacyBinding = existing.GetComponent<ArenaQuestActorProductBindingV01>();
                    if (legacyBinding != null)
                    {
                        if (legacyBinding.QuestId != request.QuestId ||
                            legacyBinding.SemanticActorId != request.StableActorId)
                        {
                            throw new InvalidOperationException(
                                "QUEST_GUARD_LEGACY_BINDING_COLLISION");
                        }
                        legacyBinding.ObjectiveCommitted = true;
                        // The component is disabled at once, because Destroy only takes effect at
                        // the end of the frame.
                        legacyBinding.enabled = false;
                        Destroy(legacyBinding);
                    }
                    existing.HostilityFaction = "HOSTILE_CREATURE";
                    existing.ActivationState = "ACTIVE_HOSTILE";
                    existing.FoundationState.HostileBehavior = true;
                    existing.FoundationState.ActiveHostileBehavior = true;
                    // The stored blueprint is switched to guard values too, so later reads of the
                    // blueprint show the same hostility as the live runtime.
                    if (dynamicActorBlueprints.TryGetValue(runtimeStableId, out var legacyBlueprint))
                    {
                        legacyBlueprint.HostilityFaction = "HOSTILE_CREATURE";
                        legacyBlueprint.Disposition = "GENERATED_SOURCE_QUEST_GUARD";
                        legacyBlueprint.SpawnMode = "GENERATED_QUEST_GUARD";
                        legacyBlueprint.ActivationState = "ACTIVE_HOSTILE";
                    }
                    return existing;
                }
                // An empty binding, or one already bound to this same quest and actor, is
                // accepted. Because && binds tighter than ||, either field holding a different
                // non-blank value is a collision.
                var binding = existing.GetComponent<ArenaQuestActorProductBindingV01>() ?? existing.gameObject.AddComponent<ArenaQuestActorProductBindingV01>();
                if (!string.IsNullOrWhiteSpace(binding.SemanticActorId) &&
                    !string.Equals(binding.SemanticActorId, request.StableActorId, StringComparison.Ordinal) ||
                    !string.IsNullOrWhiteSpace(binding.QuestId) &&
                    !string.Equals(binding.QuestId, request.QuestId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("QUEST_ACTOR_PROJECTION_STABLE_ID_COLLISION");
                }
                binding.Bind(request);
                return existing;
            }

            // Humanoids use the class template, for example class 5 gives
            // ARENA-HUMANOID-CLASS-005-V01. Creatures use the template for their entity ID.
            var legacyTemplate = request.OriginalHumanoidClassId is { } templateClassId
                ? AssetCatalog.RequireActorTemplate(
                    "ARENA-HUMANOID-CLASS-" +
                    templateClassId.ToString("D3") + "-V01")
                : AssetCatalog.RequireCreatureActorTemplate(request.OriginalEntityId);
            // Cells already taken by dynamic actors and entities on this level, so a new quest
            // actor does not land on one of them.
            var palaceOccupied = OriginalQuestProjectionOccupancy(
                actorLevel.LevelIndex);
            // For a humanoid, the 32-bit identity code is shifted left by four with its top four
            // bits wrapped to the bottom, so 0x10000001 becomes 0x00000011. Creatures pass the
            // code unchanged, and a missing code yields 0.
            var generatorIdentity = request.OriginalGeneratedIdentityCode is { } idCode
                ? (request.OriginalHumanoidClassId.HasValue
                    ? (idCode << 4) | (idCode >> 28)
                    : idCode)
                : 0U;
            // With an identity code, the compiler's palace target cell selection is used. Without
            // one, the legacy search picks the free reachable cell farthest from reserved cells.
            var cell = request.OriginalGeneratedIdentityCode.HasValue
                ? ArenaPopulationCompilerV02.SelectOriginalPalaceQuestTargetCell(
                    package, actorLevel, generatorIdentity, palaceOccupied)
                : SelectLegacyQuestProjectionCell(package, actorLevel, false);
            // Starts as a creature quest target. The humanoid branch below replaces this object
            // entirely, and the guard branch overwrites its role fields.
            var actor = new ArenaActorInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = runtimeStableId,
                SourceRecordId = legacyTemplate.SourceFlatAssetId,
                MapId = request.MapId,
                Level = actorLevel.LevelIndex,
                Cell = new ArenaPopulationCell { X = cell.X, Y = cell.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = .5f, Y = .5f },
                Elevation = QuestProjectionElevation(package, actorLevel.LevelId, cell.X, cell.Y),
                Disposition = "GENERATED_SOURCE_QUEST_TARGET_ACTOR",
                AuthorityProvenance = new[] {
                    "ARENA_GENERATED_QUEST_TARGET_ACTOR_ADMISSION_V01",
                    "ARENA_SOURCE_CREATURE_TEMPLATE_EXACT" },
                ActorTemplateId = legacyTemplate.StableId,
                ActorKind = "CREATURE",
                PresentationResolverId = "ARENA_CREATURE_DIRECTIONAL_PRESENTATION_V01",
                PresentationSourceAssetId = legacyTemplate.SourceFlatAssetId,
                PresentationAuthorityStatus = "SOURCE_RASTER_EXACT_P2_7_ACCEPTED",
                CombatGenerationProfileId = "ARENA_CREATURE_TABLE_COMBAT_PROFILE_V01",
                SourceActorLevelAuthority = "NOT_APPLICABLE_CREATURE_TABLE",
                CombatGenerationAuthorityStatus = "SOURCE_CREATURE_TABLE_EXACT_P2_7_ACCEPTED",
                InitialFacingDegrees = 0,
                InitialFacingAuthority = "DETERMINISTIC_NORTH_QUEST_ADMISSION",
                SpawnMode = "GENERATED_QUEST_TARGET",
                ActivationState = request.ObjectiveKind
                    == ArenaGeneratedQuestObjectiveKindV01.MagicMisassignmentGuard
                    ? "ACTIVE_HOSTILE" : "ACTIVE_QUEST_TARGET",
                HostilityFaction = request.ObjectiveKind
                    == ArenaGeneratedQuestObjectiveKindV01.MagicMisassignmentGuard
                    ? "HOSTILE_CREATURE" : "QUEST_TARGET_NONHOSTILE",
                PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                RespawnAuthorityState = "QUEST_STATE_OWNED_NO_RESPAWN",
                FixedEquipmentReferences = Array.Empty<string>(),
                GuaranteedDropReferences = Array.Empty<string>()
            };
            if (request.OriginalHumanoidClassId is { } classValue)
            {
                // A synthetic anchor for the fugitive, at the chosen cell and centred in it. Its
                // entity index is 55 plus the class, so class 5 gives 60.
                var anchor = new ArenaNormalizedAnchor(
                    runtimeStableId,
                    actorLevel.LevelId,
                    cell.X,
                    cell.Y,
                    "GENERATED_QUEST_FUGITIVE",
                    "HUMANOID_CLASS",
                    legacyTemplate.SourceFlatAssetId,
                    "ACD1.07_2000:B997_B9B7_CAPTURE_HUMAN_CLASS",
                    false,
                    "")
                {
                    OriginalEntityIndex = 55 + classValue,
                    SubcellX = .5,
                    SubcellY = .5
                };
                // A fugitive's combat inputs depend on the player's source level, so the call
                // fails without one. This check comes after the cell has been chosen but before
                // any object is created.
                if (!playerSourceLevel.HasValue)
                {
                    throw new InvalidOperationException(
                        "QUEST_HUMANOID_SOURCE_LEVEL_REQUIRED");
                }
                var resolvedInputs = ArenaHumanoidCombatProfileGeneratorV01.ResolveSourceSpawnRequest(
                    classValue,
                    playerSourceLevel.Value,
                    ArenaHumanoidCombatProfileGeneratorV01.StableSeed(runtimeStableId));
                // Copies the resolved inputs and changes only the level authority, which marks a
                // player source level of zero separately from nonzero levels.
                var inputs = resolvedInputs with
                {
                    LevelAuthority = playerSourceLevel.Value == 0
                        ? "SOURCE_QUEST_MAP_PLAYER_RECORD_ZERO_ORIGINAL_PRELUDE"
                        : "SOURCE_QUEST_MAP_PLAYER_RECORD_LEVEL_NONZERO"
                };
                actor = ArenaPopulationCompilerV02.BuildHumanoidActor(package, anchor, inputs);
                actor.Disposition = "GENERATED_SOURCE_QUEST_FUGITIVE";
                actor.SpawnMode = "GENERATED_QUEST_TARGET";
                actor.HostilityFaction = "HOSTILE_HUMANOID";
                actor.RespawnAuthorityState = "QUEST_STATE_OWNED_NO_RESPAWN";
            }
            else if (!request.IsObjectiveTarget)
            {
                actor.Disposition = "GENERATED_SOURCE_QUEST_GUARD";
                actor.SpawnMode = "GENERATED_QUEST_GUARD";
                actor.HostilityFaction = "HOSTILE_CREATURE";
                actor.ActivationState = "ACTIVE_HOSTILE";
            }
            // CreateDynamicActors checks identity, visual and profile, registers the blueprint and
            // object, and updates the actor counts.
            var created = CreateDynamicActors(new[] { actor }).Single();
            if (request.IsObjectiveTarget)
            {
                created.gameObject.AddComponent<ArenaQuestActorProductBindingV01>().Bind(request);
            }
            return created;
        }

        /// <summary>
        /// Places the rescue NPC for a quest next to its guard on the generated level. Static index
        /// 11 uses the prince visual and 12 the princess visual. The guard's quest-actor blueprint
        /// must already exist, so ProjectQuestActor has to run for the same actor ID first. An
        /// existing NPC with this stable ID is rebound and returned instead.
        /// </summary>
        public ArenaPopulationInteractionRuntime ProjectQuestNpc(
            ArenaNormalizedMapPackage package,
            ArenaQuestActorSpawnRequestV01 request)
        {
            if (package == null ||
                request == null ||
                GeneratedRoot == null ||
                AssetCatalog == null ||
                package.Identity.MapId != request.MapId ||
                GeneratedMapId != request.MapId ||
                string.IsNullOrWhiteSpace(request.QuestId) ||
                string.IsNullOrWhiteSpace(request.StableActorId) ||
                request.OriginalStaticEntityIndex is not (11 or 12) ||
                !request.IsObjectiveTarget ||
                request.ObjectiveKind !=
                    ArenaGeneratedQuestObjectiveKindV01.ObjectiveTargetNpc)
            {
                throw new InvalidOperationException("QUEST_NPC_PROJECTION_IDENTITY_MISMATCH");
            }
            var level = package.Levels.Single(value => value.LevelId == GeneratedLevelId);
            if (!ArenaPopulationCompilerV02.IsOriginalPalaceQuestActorLevel(
                    level.LevelIndex, package.Levels.Count))
            {
                throw new InvalidOperationException(
                    "QUEST_NPC_REQUIRES_ORIGINAL_BOTTOM_FLOOR");
            }
            // For map M, level 2 and actor A this gives M:L002:quest-npc:A. CreateDynamicEntities
            // requires exactly this prefix.
            var stableId = request.MapId + ":L" + level.LevelIndex.ToString("D3") +
                           ":quest-npc:" + request.StableActorId;
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .SingleOrDefault(value => value.StableInstanceId == stableId);
            if (existing != null)
            {
                var binding = existing.GetComponent<ArenaQuestActorProductBindingV01>()
                              ?? existing.gameObject.AddComponent<ArenaQuestActorProductBindingV01>();
                // An empty binding accepts the request. A bound one must have the same quest and
                // actor, or the call fails.
                if (!string.IsNullOrWhiteSpace(binding.QuestId) &&
                    (binding.QuestId != request.QuestId ||
                     binding.SemanticActorId != request.StableActorId))
                {
                    throw new InvalidOperationException("QUEST_NPC_BINDING_COLLISION");
                }
                binding.Bind(request);
                return existing;
            }
            // This is the guard's ID without the :FUGITIVE suffix, which only humanoid requests
            // add. The companion is therefore always a creature guard.
            var guardStableId = request.MapId + ":L" + level.LevelIndex.ToString("D3") +
                                ":quest-actor:" + request.StableActorId;
            if (!dynamicActorBlueprints.TryGetValue(guardStableId, out var companionGuard))
            {
                throw new InvalidOperationException("QUEST_NPC_ORIGINAL_GUARD_REQUIRED");
            }
            var palaceOccupied = OriginalQuestProjectionOccupancy(level.LevelIndex);
            // With an identity code, the rescue cell is chosen relative to the guard's cell.
            // Otherwise the legacy NPC search runs with its stricter reservations.
            var cell = request.OriginalGeneratedIdentityCode.HasValue
                ? ArenaPopulationCompilerV02.SelectOriginalPalaceRescueCell(
                    package, level, companionGuard.Cell, palaceOccupied)
                : SelectLegacyQuestProjectionCell(package, level, true);
            var sourceRecord = request.OriginalStaticEntityIndex == 11
                ? "PRINCE.IMG"
                : "PRINCESS.IMG";
            var entity = new ArenaEntityInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = stableId,
                SourceRecordId = sourceRecord,
                MapId = request.MapId,
                Level = level.LevelIndex,
                Cell = new ArenaPopulationCell { X = cell.X, Y = cell.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = .5f, Y = .5f },
                Elevation = QuestProjectionElevation(package, level.LevelId, cell.X, cell.Y),
                Disposition = "GENERATED_SOURCE_QUEST_CAPTIVE",
                EntityTemplateId = "ARENA-ENTITY-QUEST-CAPTIVE-NPC-V01",
                AuthorityProvenance = new[] {
                    "ACD1.07_2000:B9C1_B9F9",
                    "RD1_RD2_INF_11_12" },
                OriginalEntityIndex = request.OriginalStaticEntityIndex,
                SemanticRole = "QUEST_CAPTIVE_NPC_ANCHOR",
                SourceVisualId = sourceRecord,
                PresentationDisposition = "SOURCE_VISUAL_EXACT_STATIC_FRAME_ZERO",
                ActivationState = "ACTIVE",
                PersistenceProfileId = "QUEST_RUNTIME_OWNED",
                RuntimeAction = "ARENA_QUEST_RESCUE_NPC_INTERACTION_V01"
            };
            // CreateDynamicEntities throws unless the entity passes the captive-NPC registry check
            // and has a resolvable visual.
            var created = CreateDynamicEntities(new[] { entity }).Single();
            created.gameObject.AddComponent<ArenaQuestActorProductBindingV01>().Bind(request);
            return created;
        }

        /// <summary>
        /// Adds rescue NPC entities as tracked dynamic entities. Every candidate is checked first:
        /// schema, map, quest-npc ID prefix, uniqueness within the batch and against the scene and
        /// dictionaries, rescue action, registry role and visual frame. Objects are then created,
        /// and any already created are destroyed if one creation throws. Only after all succeed are
        /// blueprints and objects registered and the count raised.
        /// </summary>
        public IReadOnlyList<ArenaPopulationInteractionRuntime> CreateDynamicEntities(
            IEnumerable<ArenaEntityInstance> instances)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException(
                    "DYNAMIC_ENTITY_POPULATION_RUNTIME_REQUIRED");
            }
            var candidates = instances?.ToArray()
                             ?? throw new ArgumentNullException(nameof(instances));
            // Covers every interaction runtime under the root, including fixed entities,
            // containers, items and citizens, so a new ID cannot shadow any of them.
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .Select(value => value.StableInstanceId)
                .ToHashSet(StringComparer.Ordinal);
            if (candidates.Any(value => value == null))
            {
                throw new InvalidOperationException("DYNAMIC_ENTITY_NULL_BLUEPRINT");
            }
            if (candidates.Select(value => value.StableInstanceId).Distinct(StringComparer.Ordinal).Count()
                    != candidates.Length)
            {
                throw new InvalidOperationException("DYNAMIC_ENTITY_DUPLICATE_IDENTITY");
            }
            foreach (var instance in candidates)
            {
                // For map M and level 2 the prefix is M:L002:quest-npc:. The ID must also be
                // longer than the prefix, so a bare prefix is rejected.
                var expectedPrefix = GeneratedMapId + ":L" + instance.Level.ToString("D3") + ":quest-npc:";
                if (instance.SchemaId != "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01" ||
                    string.IsNullOrWhiteSpace(instance.StableInstanceId) ||
                    instance.Level < 0 ||
                    instance.MapId != GeneratedMapId ||
                    !instance.StableInstanceId.StartsWith(expectedPrefix, StringComparison.Ordinal) ||
                    instance.StableInstanceId.Length == expectedPrefix.Length ||
                    existing.Contains(instance.StableInstanceId) ||
                    dynamicEntityBlueprints.ContainsKey(instance.StableInstanceId) ||
                    instance.RuntimeAction != "ARENA_QUEST_RESCUE_NPC_INTERACTION_V01" ||
                    ArenaPopulationSourceRegistryV02.Resolve(
                        instance.SourceRecordId,
                        instance.OriginalEntityIndex).SemanticRole
                    != "QUEST_CAPTIVE_NPC_ANCHOR")
                {
                    throw new InvalidOperationException(
                        "DYNAMIC_ENTITY_SOURCE_IDENTITY_INVALID");
                }
                // A candidate passes only with a resolvable visual that has a first frame. Every
                // other outcome falls through to the throw below.
                if (AssetCatalog.TryResolve(instance.SourceRecordId, out var visual) &&
                    visual?.Direction1.FirstOrDefault() != null)
                {
                    continue;
                }
                throw new InvalidOperationException(
                    "QUEST_NPC_SOURCE_PRESENTATION_REQUIRED:" +
                    instance.SourceRecordId);
            }
            // The rollback destroys only the objects this batch created, so a partial failure
            // leaves the scene and dictionaries as they were.
            var created = new List<GameObject>();
            try
            {
                foreach (var instance in candidates)
                {
                    created.Add(CreateEntity(GeneratedRoot, instance));
                }
            }
            catch
            {
                foreach (var value in created)
                {
                    DestroyOwnedObject(value);
                }
                throw;
            }
            // Created objects line up with candidates by index, because creation follows candidate
            // order and any failure has already thrown.
            for (var index = 0; index < candidates.Length; index++)
            {
                dynamicEntityBlueprints.Add(candidates[index].StableInstanceId, candidates[index]);
                dynamicEntityObjects.Add(candidates[index].StableInstanceId, created[index]);
            }
            GeneratedEntityCount += created.Count;
            return created.Select(value => value.GetComponent<ArenaPopulationInteractionRuntime>()).ToArray();
        }

        /// <summary>
        /// Returns false for IDs that are not dynamic entities, including quest items and fixed
        /// plan entities, which this method never removes.
        /// </summary>
        public bool RemoveDynamicEntity(string stableId)
        {
            if (!dynamicEntityBlueprints.ContainsKey(stableId))
            {
                return false;
            }
            if (!dynamicEntityObjects.TryGetValue(stableId, out var owned))
            {
                throw new InvalidOperationException(
                    "DYNAMIC_ENTITY_OBJECT_MISSING:" + stableId);
            }
            dynamicEntityBlueprints.Remove(stableId);
            dynamicEntityObjects.Remove(stableId);
            DestroyOwnedObject(owned);
            // The count is clamped at zero so it cannot go negative.
            GeneratedEntityCount = Math.Max(0, GeneratedEntityCount - 1);
            return true;
        }

        public void ClearDynamicEntities()
        {
            foreach (var value in dynamicEntityObjects.Values)
            {
                DestroyOwnedObject(value);
            }
            // The count drops by the number of tracked blueprints, clamped at zero. Quest items
            // added by ProjectQuestItem stay counted.
            GeneratedEntityCount = Math.Max(
                0,
                GeneratedEntityCount - dynamicEntityBlueprints.Count);
            dynamicEntityObjects.Clear();
            dynamicEntityBlueprints.Clear();
        }

        /// <summary>
        /// Removes one dynamic actor and recomputes the actor counts. It returns false for IDs that
        /// were never dynamic, such as plan or transient actors.
        /// </summary>
        public bool RemoveDynamicActor(string stableInstanceId)
        {
            if (string.IsNullOrWhiteSpace(stableInstanceId))
            {
                throw new ArgumentException(
                    "Dynamic actor identity is required.",
                    nameof(stableInstanceId));
            }
            // The blueprint is removed first. If its object is then missing, the method throws
            // with the blueprint already gone.
            if (!dynamicActorBlueprints.Remove(stableInstanceId))
            {
                return false;
            }
            if (!dynamicActorObjects.Remove(stableInstanceId, out var owned))
            {
                throw new InvalidOperationException(
                    "DYNAMIC_ACTOR_OBJECT_MISSING:" + stableInstanceId);
            }
            DestroyOwnedObject(owned);
            GeneratedDynamicActorCount = dynamicActorBlueprints.Count;
            GeneratedActorCount = fixedGeneratedActorCount +
                                  GeneratedDynamicActorCount +
                                  GeneratedTransientActorCount;
            return true;
        }

        /// <summary>
        /// Fallback cell search for quest actors and NPCs that have no identity code. Reserved
        /// cells are player starts, transitions, every plan actor and every dynamic actor or entity
        /// on the level. NPC searches admit only entrance and exit transitions, and additionally
        /// reserve plan entities and containers.
        /// </summary>
        private ArenaNormalizedCell SelectLegacyQuestProjectionCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            bool npc)
        {
            var transitions = npc
                // TESIL admits npc_init_names from pc_init_pos and DUN_lvl_trans
                // arrays. Ordinary MNU/RND transitions are not supporting evidence.
                ? package.EntrancesAndExits
                : package.EntrancesAndExits.Concat(package.LevelTransitions);
            var reserved = package.PlayerStartAnchors
                .Where(value => value.LevelId == level.LevelId)
                .Select(value => (value.X, value.Y))
                .Concat(transitions
                    .Where(value => value.LevelId == level.LevelId)
                    .Select(value => (value.X, value.Y)))
                .ToHashSet();
            // Plan actors are reserved for both kinds of search. Without a last plan this adds
            // nothing.
            reserved.UnionWith((LastCompilationPlan?.Actors ?? Array.Empty<ArenaActorInstance>())
                .Where(value => value.Level == level.LevelIndex)
                .Select(value => (value.Cell.X, value.Cell.Y)));
            if (npc && LastCompilationPlan != null)
            {
                reserved.UnionWith(LastCompilationPlan.Entities
                    .Where(value => value.Level == level.LevelIndex)
                    .Select(value => (value.Cell.X, value.Cell.Y)));
                reserved.UnionWith(LastCompilationPlan.Containers
                    .Where(value => value.Level == level.LevelIndex)
                    .Select(value => (value.Cell.X, value.Cell.Y)));
            }
            // Fixed quest fixtures are occupied spatial authority. The erased
            // rescue NPC and guards both require a free walkable solution.
            reserved.UnionWith(OriginalQuestProjectionOccupancy(level.LevelIndex));
            return SelectQuestProjectionCell(
                package, level, reserved, npc
                    ? "QUEST_NPC_LEVEL_HAS_NO_DRY_REACHABLE_CELL"
                    : "QUEST_ACTOR_LEVEL_HAS_NO_DRY_REACHABLE_CELL");
        }

        /// <summary>
        /// Coordinates of every dynamic actor and entity blueprint on a level. Objects created
        /// outside the dynamic dictionaries, such as transient guards or quest items, are not
        /// included.
        /// </summary>
        private HashSet<(int X, int Y)> OriginalQuestProjectionOccupancy(int levelIndex) =>
            dynamicActorBlueprints.Values
                .Where(value => value.Level == levelIndex)
                .Select(value => (value.Cell.X, value.Cell.Y))
                .Concat(dynamicEntityBlueprints.Values
                    .Where(value => value.Level == levelIndex)
                    .Select(value => (value.Cell.X, value.Cell.Y)))
                .ToHashSet();

        /// <summary>
        /// Chooses a non-solid dry cell that is walkable without doors, belongs to an admitted
        /// region of the level and is not reserved. Throws with the given failure code when none
        /// exists.
        /// </summary>
        private static ArenaNormalizedCell SelectQuestProjectionCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            HashSet<(int X, int Y)> reserved,
            string failure)
        {
            // TESIL admits positions with IDGetDungeonType DT_DUNGEON and no
            // editor item. Startup scaffolding and doors are not minor dungeon
            // floor and must not receive source quest actors by guesswork.
            var admittedRegions = package.TopologyGraph.Regions
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                                value.ReachableWhenDoorsOpen)
                .Select(value => value.RegionId)
                .ToHashSet(StringComparer.Ordinal);
            if (admittedRegions.Count == 0)
            {
                // Without a reachable region, the largest explicit same-level
                // region is treated as the plain dungeon floor.
                var inferredRegion = package.TopologyGraph.Regions
                    .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal))
                    .OrderByDescending(value => value.CellCount)
                    .ThenBy(value => value.RegionId, StringComparer.Ordinal)
                    .Select(value => value.RegionId)
                    .FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(inferredRegion))
                {
                    admittedRegions.Add(inferredRegion);
                }
            }
            // Candidates are ranked by Manhattan distance to the nearest reserved cell, farthest
            // first, then by higher Y, then higher X. With (0,0) reserved, cells (3,1) and (2,2)
            // both score 4, and (2,2) wins on Y. With nothing reserved, every score is 0, so the
            // highest Y, then highest X, wins.
            return package.CellRegistry
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal) &&
                                !value.Solid && value.WalkableWithoutDoors && !value.WalkableWhenWet &&
                                value.RegionId != null && admittedRegions.Contains(value.RegionId) &&
                                !reserved.Contains((value.X, value.Y)))
                .OrderByDescending(value => reserved.Count == 0
                    ? 0
                    : reserved.Min(anchor => Math.Abs(anchor.X - value.X) + Math.Abs(anchor.Y - value.Y)))
                .ThenByDescending(value => value.Y)
                .ThenByDescending(value => value.X)
                .FirstOrDefault() ?? throw new InvalidOperationException(failure);
        }

        /// <summary>
        /// Places an artifact on the cell of the last trigger target of the level. The targets'
        /// source ordinals must be exactly 0 through n-1 in some order.
        /// </summary>
        private static ArenaNormalizedCell SelectArtifactQuestProjectionCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level)
        {
            var targets = package.InteractionDescriptors
                .Where(value => value.LevelId == level.LevelId && value.Kind == "TRIGGER_TARGET")
                .ToArray();
            // Ordinals 0, 1 and 2 pass. An empty set, a missing ordinal, or a gap or duplicate
            // such as 0 and 2 or 0, 0 and 1, throws.
            if (targets.Length == 0 || targets.Any(value => !value.OriginalSourceOrdinal.HasValue) ||
                !targets.Select(value => value.OriginalSourceOrdinal!.Value)
                    .OrderBy(value => value).SequenceEqual(Enumerable.Range(0, targets.Length)))
            {
                throw new InvalidOperationException(
                    "ARTIFACT_QUEST_ORIGINAL_TARGET_ORDER_REQUIRED");
            }
            // Preserve exactly one: the final source trigger occurrence.
            var target = targets.OrderBy(value => value.OriginalSourceOrdinal!.Value).Last();
            // SingleOrDefault throws if the registry lists the target cell twice, and a missing
            // cell throws the named failure.
            return package.CellRegistry.SingleOrDefault(cell =>
                cell.LevelId == level.LevelId && cell.X == target.X && cell.Y == target.Y)
                ?? throw new InvalidOperationException("ARTIFACT_QUEST_SOURCE_TARGET_CELL_MISSING");
        }

        /// <summary>
        /// Same elevation rule as in ProjectQuestItem: the top of a raised wall in arena units
        /// divided by 128, or else the floor elevation divided by 128, with 0 when neither exists.
        /// </summary>
        private static float QuestProjectionElevation(
            ArenaNormalizedMapPackage package,
            string levelId,
            int x,
            int y)
        {
            var wall = package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == levelId && value.X == x && value.Y == y && value.Kind == "Raised");
            if (wall?.OriginalVerticalOffsetArenaUnits is { } offset &&
                wall.OriginalVerticalSizeArenaUnits is { } size)
            {
                return (offset + size) / 128f;
            }
            return (package.FloorDescriptors.FirstOrDefault(value =>
                value.LevelId == levelId && value.X == x && value.Y == y)?.FloorElevationArenaUnits ?? 0) / 128f;
        }

        /// <summary>
        /// Synchronous build of a whole plan. Actors, entities, containers and fixed items are
        /// created in that order under a new root, then FinalizePlan updates counters and Result.
        /// </summary>
        private void GeneratePlan(ArenaPopulationCompilationPlanV01 plan)
        {
            TesArenaRemake.Foundation.GameStart.ArenaPublicRuntimeBootGuardV01.RequireReady();
            // The plan is stored before the root check, so a rejected second generation still
            // replaces LastCompilationPlan.
            LastCompilationPlan = plan;
            if (GeneratedRoot != null)
            {
                throw new InvalidOperationException("Population compiler already owns a generated root.");
            }
            var coordinateRoot = RequireCoordinateMapRoot();
            // The root is named after the map and parented without keeping world position, so plan
            // coordinates stay local to the coordinate map root.
            var root = new GameObject("GENERATED_POPULATION__" + plan.MapId);
            root.transform.SetParent(coordinateRoot, false);
            GeneratedRoot = root.transform;
            foreach (var actor in plan.Actors)
            {
                CreateActor(root.transform, actor);
            }
            foreach (var entity in plan.Entities)
            {
                CreateEntity(root.transform, entity);
            }
            foreach (var container in plan.Containers)
            {
                CreateContainer(root.transform, container);
            }
            foreach (var fixedItem in plan.FixedItems)
            {
                CreateFixedItem(root.transform, fixedItem);
            }
            FinalizePlan(plan);
        }

        /// <summary>
        /// Resets every plan-derived counter and Result after a full build. Visible and deferred
        /// entity counts are left as they are.
        /// </summary>
        private void FinalizePlan(ArenaPopulationCompilationPlanV01 plan)
        {
            GeneratedMapId = plan.MapId;
            fixedGeneratedActorCount = plan.Actors.Count;
            // Dynamic actors are left out of this sum.
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedTransientActorCount;
            GeneratedEntityCount = plan.Entities.Count;
            GeneratedContainerCount = plan.Containers.Count;
            GeneratedFixedItemCount = plan.FixedItems.Count;
            GeneratedEncounterRegionCount = plan.EncounterRegions.Count;
            RandomLootGenerationEvents = plan.RandomLootGenerationEvents;
            ManualEntityPlacements = plan.ManualEntityPlacements;
            StartingDungeonCorrectiveBranches = plan.MapSpecificCorrectiveBranches;
            Result = RandomLootGenerationEvents == 0 &&
                     ManualEntityPlacements == 0 &&
                     StartingDungeonCorrectiveBranches == 0
                ? "PASS" : "FAIL";
        }

        /// <summary>
        /// Adds actors that are tracked by stable ID and survive until removed or cleared.
        /// Identity, uniqueness, collision, visual frame and profile are all checked before any
        /// object is created, and a failing creation destroys the batch's objects before
        /// rethrowing. An empty batch returns an empty list without any checks.
        /// </summary>
        public IReadOnlyList<ArenaPopulationActorRuntime> CreateDynamicActors(
            IEnumerable<ArenaActorInstance> instances)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("Dynamic actor generation requires an active population root and catalog.");
            }
            var candidates = instances?.ToArray()
                             ?? throw new ArgumentNullException(nameof(instances));
            if (candidates.Length == 0)
            {
                return Array.Empty<ArenaPopulationActorRuntime>();
            }
            // Each ID must belong to the generated map and the actor's own level. For map M and
            // level 7 the ID must start with M:L007:.
            if (candidates.Any(value => value == null ||
                                        string.IsNullOrWhiteSpace(value.StableInstanceId) ||
                                        !string.Equals(value.MapId, GeneratedMapId, StringComparison.Ordinal) ||
                                        !value.StableInstanceId.StartsWith(
                                            value.MapId + ":L" + value.Level.ToString("D3") + ":",
                                            StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Dynamic actor identity is not owned by the generated map and level.");
            }
            if (candidates.Select(value => value.StableInstanceId).Distinct(StringComparer.Ordinal).Count()
                != candidates.Length)
            {
                throw new InvalidOperationException("Dynamic actor batch contains duplicate stable IDs.");
            }
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .Select(value => value.StableInstanceId)
                .ToHashSet(StringComparer.Ordinal);
            if (candidates.Any(value => existing.Contains(value.StableInstanceId) ||
                                        dynamicActorBlueprints.ContainsKey(value.StableInstanceId)))
            {
                throw new InvalidOperationException("Dynamic actor stable ID collides with an existing actor.");
            }
            // Resolving visuals and profiles up front means catalog failures throw before any
            // GameObject exists.
            foreach (var actor in candidates)
            {
                var sourceRecord = string.IsNullOrWhiteSpace(actor.PresentationSourceAssetId)
                    ? actor.SourceRecordId
                    : actor.PresentationSourceAssetId;
                var visual = AssetCatalog.Resolve(sourceRecord);
                if (visual.Direction1.FirstOrDefault() is null)
                {
                    throw new InvalidOperationException("Dynamic actor visual has no initial frame: " + actor.StableInstanceId);
                }
                AssetCatalog.ResolveActorProfile(actor, visual.StableVisualId);
            }
            var created = new List<GameObject>(candidates.Length);
            try
            {
                foreach (var actor in candidates)
                {
                    created.Add(CreateActor(GeneratedRoot, actor));
                }
            }
            catch
            {
                foreach (var value in created)
                {
                    DestroyOwnedObject(value);
                }
                throw;
            }
            var runtimes = new List<ArenaPopulationActorRuntime>(candidates.Length);
            // Registration follows candidate order, so created[index] is the object for
            // candidates[index].
            for (var index = 0; index < candidates.Length; index++)
            {
                var actor = candidates[index];
                var owned = created[index];
                dynamicActorBlueprints.Add(actor.StableInstanceId, actor);
                dynamicActorObjects.Add(actor.StableInstanceId, owned);
                runtimes.Add(owned.GetComponent<ArenaPopulationActorRuntime>());
            }
            GeneratedDynamicActorCount = dynamicActorBlueprints.Count;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount + GeneratedTransientActorCount;
            return runtimes;
        }

        /// <summary>
        /// Adds citizen guards tracked only by their GameObject. Each ID must carry the
        /// citizen-guard segment for its map and level and the no-persistence guard profile. The
        /// batch is checked and rolled back the same way as dynamic actors, but visuals are not
        /// pre-resolved, so a catalog failure surfaces during creation and triggers the rollback.
        /// </summary>
        public IReadOnlyList<ArenaPopulationActorRuntime> CreateTransientActors(
            IEnumerable<ArenaActorInstance> instances)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("Transient actor generation requires an active population root and catalog.");
            }
            var candidates = instances?.ToArray()
                             ?? throw new ArgumentNullException(nameof(instances));
            if (candidates.Length == 0)
            {
                return Array.Empty<ArenaPopulationActorRuntime>();
            }
            if (candidates.Any(value => value == null ||
                                        string.IsNullOrWhiteSpace(value.StableInstanceId) ||
                                        !string.Equals(value.MapId, GeneratedMapId, StringComparison.Ordinal) ||
                                        !value.StableInstanceId.StartsWith(
                                            value.MapId + ":L" + value.Level.ToString("D3") + ":citizen-guard:",
                                            StringComparison.Ordinal) ||
                                        !string.Equals(
                                            value.PersistenceProfileId,
                                            "ARENA-PERSISTENCE-TRANSIENT-GUARD-NONE-V01",
                                            StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("Transient guard identity or persistence policy is invalid.");
            }
            if (candidates.Select(value => value.StableInstanceId).Distinct(StringComparer.Ordinal).Count()
                != candidates.Length)
            {
                throw new InvalidOperationException("Transient actor batch contains duplicate stable IDs.");
            }
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .Select(value => value.StableInstanceId)
                .ToHashSet(StringComparer.Ordinal);
            // A transient ID may not match any live actor runtime, another transient guard or a
            // dynamic blueprint.
            if (candidates.Any(value => existing.Contains(value.StableInstanceId) ||
                                        transientActorObjects.ContainsKey(value.StableInstanceId) ||
                                        dynamicActorBlueprints.ContainsKey(value.StableInstanceId)))
            {
                throw new InvalidOperationException("Transient actor stable ID collides with an existing actor.");
            }
            var created = new List<GameObject>(candidates.Length);
            try
            {
                foreach (var actor in candidates)
                {
                    created.Add(CreateActor(GeneratedRoot, actor));
                }
            }
            catch
            {
                foreach (var value in created)
                {
                    DestroyOwnedObject(value);
                }
                throw;
            }
            var runtimes = new List<ArenaPopulationActorRuntime>(candidates.Length);
            for (var index = 0; index < candidates.Length; index++)
            {
                var actor = candidates[index];
                var owned = created[index];
                transientActorObjects.Add(actor.StableInstanceId, owned);
                runtimes.Add(owned.GetComponent<ArenaPopulationActorRuntime>());
            }
            GeneratedTransientActorCount = transientActorObjects.Count;
            GeneratedActorCount = fixedGeneratedActorCount +
                                  GeneratedDynamicActorCount +
                                  GeneratedTransientActorCount;
            return runtimes;
        }

        /// <summary>
        /// Creates citizen objects from a materialization whose citizens and elevations are paired
        /// by index. IDs must be unique, start with the generated map followed by :L, and not
        /// already exist. Objects are registered only after all are created, and a failure destroys
        /// the partial batch.
        /// </summary>
        public IReadOnlyList<ArenaCitizenRuntimeV01> CreateTransientCitizens(
            ArenaCitizenMaterializationV01 materialization)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("Transient citizen generation requires an active population root and catalog.");
            }
            if (materialization == null)
            {
                throw new ArgumentNullException(nameof(materialization));
            }
            // Citizen index i is placed at elevation index i, so the two lists must be the same
            // length.
            if (materialization.Citizens.Count != materialization.Elevations.Count)
            {
                throw new InvalidOperationException("CITIZEN_ELEVATION_CARDINALITY_MISMATCH");
            }
            if (materialization.Citizens.Select(value => value.Identity.StableCitizenId).Distinct(StringComparer.Ordinal).Count()
                != materialization.Citizens.Count)
            {
                throw new InvalidOperationException("CITIZEN_STABLE_ID_DUPLICATE");
            }
            if (materialization.Citizens.Any(value =>
                    !value.Identity.StableCitizenId.StartsWith(GeneratedMapId + ":L", StringComparison.Ordinal) ||
                    transientCitizenObjects.ContainsKey(value.Identity.StableCitizenId)))
            {
                throw new InvalidOperationException("CITIZEN_STABLE_ID_NOT_OWNED_BY_ACTIVE_MAP");
            }
            var created = new List<GameObject>(materialization.Citizens.Count);
            try
            {
                for (var index = 0; index < materialization.Citizens.Count; index++)
                {
                    created.Add(CreateCitizen(
                        GeneratedRoot,
                        materialization.Citizens[index],
                        materialization.Elevations[index]));
                }
            }
            catch
            {
                foreach (var value in created)
                {
                    DestroyOwnedObject(value);
                }
                throw;
            }
            var result = new List<ArenaCitizenRuntimeV01>(created.Count);
            for (var index = 0; index < created.Count; index++)
            {
                var stableId = materialization.Citizens[index].Identity.StableCitizenId;
                transientCitizenObjects.Add(stableId, created[index]);
                result.Add(created[index].GetComponent<ArenaCitizenRuntimeV01>());
            }
            GeneratedCitizenCount = transientCitizenObjects.Count;
            return result;
        }

        /// <summary>
        /// Swaps one live citizen for a new state. The replacement is created before the old object
        /// is destroyed, so a failed creation leaves the previous citizen in place and the
        /// dictionary unchanged.
        /// </summary>
        public ArenaCitizenRuntimeV01 ReplaceTransientCitizen(
            ArenaCitizenStateV01 replacement,
            float elevation)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
            {
                throw new InvalidOperationException("Transient citizen replacement requires an active population root and catalog.");
            }
            if (replacement == null ||
                string.IsNullOrWhiteSpace(replacement.Identity.StableCitizenId) ||
                !replacement.Identity.StableCitizenId.StartsWith(
                    GeneratedMapId + ":L",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("CITIZEN_REPLACEMENT_IDENTITY_INVALID");
            }
            var stableId = replacement.Identity.StableCitizenId;
            if (!transientCitizenObjects.TryGetValue(stableId, out var previous))
            {
                throw new InvalidOperationException(
                    "CITIZEN_REPLACEMENT_PREIMAGE_MISSING:" + stableId);
            }
            GameObject created;
            try
            {
                created = CreateCitizen(GeneratedRoot, replacement, elevation);
            }
            catch
            {
                GeneratedCitizenCount = transientCitizenObjects.Count;
                throw;
            }
            // The dictionary entry is overwritten rather than re-added, so the citizen count stays
            // the same.
            transientCitizenObjects[stableId] = created;
            DestroyOwnedObject(previous);
            GeneratedCitizenCount = transientCitizenObjects.Count;
            return created.GetComponent<ArenaCitizenRuntimeV01>();
        }

        public void ClearTransientCitizens()
        {
            foreach (var value in transientCitizenObjects.Values)
            {
                DestroyOwnedObject(value);
            }
            transientCitizenObjects.Clear();
            GeneratedCitizenCount = 0;
        }

        public void ClearDynamicActors()
        {
            foreach (var value in dynamicActorObjects.Values)
            {
                DestroyOwnedObject(value);
            }
            dynamicActorObjects.Clear();
            dynamicActorBlueprints.Clear();
            GeneratedDynamicActorCount = 0;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedTransientActorCount;
        }

        /// <summary>
        /// Clears transient guards and, through ClearTransientCitizens, all citizens, then
        /// recomputes the actor count without the transient part.
        /// </summary>
        public void ClearTransientRuntimeObjects()
        {
            foreach (var value in transientActorObjects.Values)
            {
                DestroyOwnedObject(value);
            }
            transientActorObjects.Clear();
            ClearTransientCitizens();
            GeneratedTransientActorCount = 0;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount;
        }

        /// <summary>
        /// Returns the generated population to its initial runtime state. Dynamic and transient
        /// objects are destroyed, every remaining actor is reactivated and reset with the frozen
        /// flag, and every interaction is reset.
        /// </summary>
        public void ResetGeneratedRuntimeState()
        {
            if (GeneratedRoot == null)
            {
                throw new InvalidOperationException("Population compiler has no generated root to reset.");
            }
            ClearDynamicActors();
            ClearDynamicEntities();
            ClearTransientRuntimeObjects();
            // The dynamic and transient objects were already detached by DestroyOwnedObject, so
            // only plan actors and other objects still under the root are reset.
            foreach (var actor in GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true))
            {
                actor.gameObject.SetActive(true);
                actor.ResetActor(SimulationStartsFrozen);
            }
            foreach (var interaction in GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true))
            {
                interaction.ResetInteraction();
            }
            RandomLootGenerationEvents = 0;
        }

        /// <summary>
        /// Destroys an object owned by this component. A null argument is ignored.
        /// </summary>
        private static void DestroyOwnedObject(GameObject value)
        {
            if (value == null)
            {
                return;
            }
            // Deactivate eagerly so a queued Unity destroy cannot mask absence
            // by returning a stale component to the next identity lookup.
            value.SetActive(false);
            // GetComponentsInChildren(true) also returns inactive children. Detaching the object
            // from GeneratedRoot is therefore what removes it from later stable-ID lookups before
            // Destroy completes.
            value.transform.SetParent(null, false);
            Destroy(value);
        }

        /// <summary>
        /// Builds one actor: a billboard quad for the visual, optional hidden weapon and shield
        /// overlays, a population capsule and a runtime filled from the catalog profile and the
        /// instance. The object stays inactive while its components are configured and is activated
        /// at the end.
        /// </summary>
        private GameObject CreateActor(Transform parent, ArenaActorInstance instance)
        {
            var sourceAssetId = string.IsNullOrWhiteSpace(instance.PresentationSourceAssetId)
                ? instance.SourceRecordId
                : instance.PresentationSourceAssetId;
            // Humanoid presentation, with its overlays, is used only when the kind, the resolver
            // ID and the authority-status prefix all match. Otherwise the visual is resolved from
            // the source asset.
            ArenaHumanoidPresentationRuntimeBindingV01 humanoidPresentation =
                string.Equals(instance.ActorKind, "HUMANOID_CLASS", StringComparison.Ordinal)
                && string.Equals(
                    instance.PresentationResolverId,
                    "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01",
                    StringComparison.Ordinal)
                && instance.PresentationAuthorityStatus.StartsWith(
                    "SOURCE_SELECTOR_EXACT",
                    StringComparison.Ordinal)
                    ? AssetCatalog.ResolveHumanoidPresentationRuntimeBinding(instance)
                    : null;
            var visual = humanoidPresentation?.Anchor.Visual ?? AssetCatalog.Resolve(sourceAssetId);
            var profile = AssetCatalog.ResolveActorProfile(instance, visual.StableVisualId);
            var visualTexture = visual.Direction1.FirstOrDefault()
                                ?? throw new InvalidOperationException("Actor visual has no initial frame: " + instance.SourceRecordId);
            var value = new GameObject("ENTITY__" + instance.StableInstanceId);
            value.transform.SetParent(parent, false);
            value.transform.localPosition = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
            // Components added to an inactive object do not run Awake until activation, so the
            // runtime fields below are set before the runtime first runs.
            value.SetActive(false);
            var visualObject = CreateQuad(value.transform, "VISUAL__" + instance.StableInstanceId, 0, 0, 0, visualTexture, visual, true);
            visualObject.name = "VISUAL__" + instance.StableInstanceId;
            // Sorting orders 0, 1 and 2 layer the body, then the weapon overlay, then the shield
            // overlay.
            visualObject.GetComponent<MeshRenderer>().sortingOrder = 0;
            GameObject weaponObject = null;
            GameObject shieldObject = null;
            var weaponBinding = humanoidPresentation?.AttackWeaponOverlay;
            if (weaponBinding != null)
            {
                var weaponTexture = weaponBinding.Visual.Direction1[0];
                weaponObject = CreateQuad(value.transform, "WEAPON_OVERLAY__" + instance.StableInstanceId, 0, 0, 0, weaponTexture, weaponBinding.Visual, true);
                weaponObject.GetComponent<MeshRenderer>().sortingOrder = 1;
                // Overlays start hidden. The actor runtime receives them below and controls when
                // they show.
                weaponObject.SetActive(false);
            }
            var shieldBinding = humanoidPresentation?.ShieldOverlay;
            if (shieldBinding != null)
            {
                var shieldTexture = shieldBinding.Visual.Direction1[0];
                shieldObject = CreateQuad(value.transform, "SHIELD_OVERLAY__" + instance.StableInstanceId, 0, 0, 0, shieldTexture, shieldBinding.Visual, true);
                shieldObject.GetComponent<MeshRenderer>().sortingOrder = 2;
                shieldObject.SetActive(false);
            }
            ConfigurePopulationCollision(value.AddComponent<CharacterController>());
            var runtime = value.AddComponent<ArenaPopulationActorRuntime>();
            runtime.CoordinateMapRoot = RequireCoordinateMapRoot();
            runtime.StableInstanceId = instance.StableInstanceId;
            runtime.SourceRecordId = instance.SourceRecordId;
            runtime.ActorTemplateId = instance.ActorTemplateId;
            runtime.ActivationState = instance.ActivationState;
            runtime.HostilityFaction = instance.HostilityFaction;
            runtime.SourceProfileBound = true;
            runtime.SourceSpeedRaw = profile.SpeedRaw;
            runtime.SourceMinimumHealth = profile.MinimumHealth;
            runtime.SourceMaximumHealth = profile.MaximumHealth;
            runtime.SourceDamageMinimumInclusive = profile.DamageMinimumInclusive;
            runtime.SourceDamageMaximumExclusive = profile.DamageMaximumExclusive;
            runtime.SourceOriginalDynamicActorType = profile.OriginalDynamicActorType;
            runtime.SourceExperienceReward = profile.SourceExperienceReward;
            runtime.SourceLevelRaw = profile.LevelRaw;
            runtime.SourceAgilityRaw = profile.AgilityRaw;
            runtime.SourceWillpowerRaw = profile.WillpowerRaw;
            runtime.SourceRaceId = profile.RaceId;
            runtime.SourceOriginalClassId = instance.OriginalClassId ?? -1;
            // Humanoid actors must carry class, level and RNG prestate. Reading .Value on a
            // missing value throws, which aborts creation.
            runtime.SourceHumanoidGenerationInputs = instance.ActorKind == "HUMANOID_CLASS"
                    ? new ArenaHumanoidGenerationInputsV01(
                        instance.OriginalClassId!.Value,
                        instance.SourceActorLevel!.Value,
                        instance.CombatGenerationRngPrestate!.Value,
                        instance.SourceActorLevelAuthority)
                    {
                        GenerationProfileId = instance.CombatGenerationProfileId
                    }
                    : null;
            runtime.SourceGeneratedEquipment = instance.FixedEquipmentItems;
            runtime.SourceGeneratedGoldAmount = instance.GeneratedGoldAmount;
            runtime.Visual = visual;
            runtime.PrimaryPresentationObject = visualObject;
            runtime.HumanoidPresentation = humanoidPresentation;
            runtime.HumanoidWeaponOverlayObject = weaponObject;
            runtime.HumanoidShieldOverlayObject = shieldObject;
            runtime.SimulationFrozen = SimulationStartsFrozen;
            runtime.InitializeRuntimeProjection();
            // Activation happens last, after every field is set, so the runtime starts with a
            // complete projection.
            value.SetActive(true);
            return value;
        }

        /// <summary>
        /// Builds a citizen at exact arena-unit coordinates instead of a cell and subcell. It holds
        /// a living and a corpse visual, a population capsule, a citizen-NPC interaction and a
        /// citizen runtime bound to the active map and level.
        /// </summary>
        private GameObject CreateCitizen(
            Transform parent,
            ArenaCitizenStateV01 state,
            float elevation)
        {
            var visual = AssetCatalog.Resolve(state.Identity.PresentationSourceAssetId);
            // The corpse visual is resolved from a fixed record up front, so a catalog without it
            // fails before the citizen object is created.
            var corpseVisual = AssetCatalog.Resolve("DEADBODY.IMG");
            var texture = visual.Direction1.FirstOrDefault()
                          ?? throw new InvalidOperationException(
                              "Citizen visual has no initial frame: " +
                              state.Identity.PresentationSourceAssetId);
            var value = new GameObject("CITIZEN__" + state.Identity.StableCitizenId);
            value.transform.SetParent(parent, false);
            value.transform.localPosition = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityMapLocal(
                state.X,
                state.Y,
                elevation);
            value.SetActive(false);
            var visualObject = CreateQuad(
                value.transform,
                "VISUAL__" + state.Identity.StableCitizenId,
                0,
                0,
                0,
                texture,
                visual,
                true);
            visualObject.name = "VISUAL__" + state.Identity.StableCitizenId;
            ConfigurePopulationCollision(value.AddComponent<CharacterController>());
            var interaction = value.AddComponent<ArenaPopulationInteractionRuntime>();
            interaction.StableInstanceId = state.Identity.StableCitizenId;
            interaction.SourceRecordId = state.Identity.PresentationSourceAssetId;
            interaction.RuntimeAction = "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01";
            interaction.SemanticRole = "ORDINARY_TRANSIENT_CITIZEN";
            interaction.OriginalEntityIndex = -1;
            interaction.Kind = ArenaPopulationInteractionKind.CitizenNpc;
            var runtime = value.AddComponent<ArenaCitizenRuntimeV01>();
            runtime.CoordinateMapRoot = RequireCoordinateMapRoot();
            runtime.State = state;
            runtime.ActiveMapId = GeneratedMapId;
            runtime.ActiveLevelId = GeneratedLevelId;
            runtime.LivingVisual = visual;
            runtime.CorpseVisual = corpseVisual;
            runtime.SimulationFrozen = SimulationStartsFrozen;
            runtime.InitializeProjection();
            value.SetActive(true);
            return value;
        }

        /// <summary>
        /// Creates an interaction entity. With a resolved visual it is a billboard quad with a
        /// trigger box and, for supported NPC records, an animation component. Without one it is an
        /// empty positioned object counted as deferred. Quest items, rescue NPCs and palace rulers
        /// must have a visual. The interaction kind is then chosen from the runtime action.
        /// </summary>
        private GameObject CreateEntity(Transform parent, ArenaEntityInstance instance)
        {
            var explicitItemSurface = string.Equals(
                instance.RuntimeAction,
                "QUEST_ITEM_ANCHOR_INTERACTION_V01",
                StringComparison.Ordinal);
            var resolved = AssetCatalog.TryResolve(instance.SourceRecordId, out var visual);
            if (!resolved || visual == null)
            {
                if (explicitItemSurface ||
                    instance.RuntimeAction ==
                        "ARENA_QUEST_RESCUE_NPC_INTERACTION_V01")
                {
                    throw new InvalidOperationException(
                        "QUEST_ITEM_PRESENTATION_REQUIRED:" +
                        instance.SourceRecordId);
                }
            }
            if (!resolved || visual == null)
            {
                if (instance.SemanticRole == "PALACE_RULER_NPC_ANCHOR")
                {
                    throw new InvalidOperationException(
                        "PALACE_RULER_PRESENTATION_REQUIRED:" +
                        instance.SourceRecordId);
                }
            }
            GameObject value;
            if (resolved && visual != null)
            {
                var texture = visual.Direction1.FirstOrDefault()
                              ?? throw new InvalidOperationException("Source NPC visual has no frame: " + instance.SourceRecordId);
                var position = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
                var sourceAnimatedNpc = ArenaFixedNpcAnimationRuntimeV01.Supports(instance.SourceRecordId);
                // Animated NPC records use the animated height unless the record keeps a fixed
                // sprite height. All others use the plain texture height.
                value = CreateQuad(parent, instance.StableInstanceId, position.x, position.y, position.z, texture, visual, sourceAnimatedNpc && !ArenaFixedNpcAnimationRuntimeV01.UsesFixedSpriteHeight(instance.SourceRecordId));
                if (sourceAnimatedNpc)
                {
                    value.AddComponent<ArenaFixedNpcAnimationRuntimeV01>().Initialize(value.GetComponent<MeshRenderer>(), visual, instance.SourceRecordId);
                }
                // The box size is in the quad's local space, so it scales with the sprite's width
                // and height.
                var collider = value.AddComponent<BoxCollider>();
                collider.isTrigger = true;
                collider.size = new(0.6f, 1f, .1f);
                GeneratedVisibleEntityCount++;
            }
            else
            {
                value = new GameObject("ENTITY__" + instance.StableInstanceId);
                value.transform.SetParent(parent, false);
                value.transform.localPosition = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
                GeneratedDeferredEntityPresentationCount++;
            }
            var runtime = value.AddComponent<ArenaPopulationInteractionRuntime>();
            runtime.StableInstanceId = instance.StableInstanceId;
            runtime.SourceRecordId = instance.SourceRecordId;
            runtime.RuntimeAction = instance.RuntimeAction;
            runtime.SemanticRole = instance.SemanticRole;
            runtime.OriginalEntityIndex = instance.OriginalEntityIndex ?? -1;
            runtime.SourceLevelIndex = instance.Level;
            runtime.SourceCellX = instance.Cell.X;
            runtime.SourceCellY = instance.Cell.Y;
            // SourceItemId receives the original entity index, and -1 when there is none, the same
            // as OriginalEntityIndex.
            runtime.SourceItemId = instance.OriginalEntityIndex ?? -1;
            // Kind is chosen in order: quest item anchor, then service NPC when the authority
            // resolves the role, then citizen NPC, and a trigger hook for everything else.
            if (explicitItemSurface)
            {
                runtime.Kind = ArenaPopulationInteractionKind.QuestItemAnchor;
                runtime.InventoryBackendPresent = true;
            }
            else if (string.Equals(instance.RuntimeAction, "SERVICE_INTERACTION_FOUNDATION_V01", StringComparison.Ordinal) &&
                     ArenaServiceNpcAuthorityV01.TryResolve(instance.SemanticRole, out var serviceNpc))
            {
                runtime.Kind = ArenaPopulationInteractionKind.ServiceNpc;
                runtime.ServiceFamily = serviceNpc.Family;
                runtime.ServiceProfileId = serviceNpc.ServiceProfileId;
            }
            else if (string.Equals(instance.RuntimeAction, "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01", StringComparison.Ordinal))
            {
                runtime.Kind = ArenaPopulationInteractionKind.CitizenNpc;
            }
            else
            {
                runtime.Kind = ArenaPopulationInteractionKind.TriggerHook;
            }
            return value;
        }

        /// <summary>
        /// Creates a container billboard with a unit box collider and a container runtime. Treasure
        /// piles and equipment remnants get a trigger collider and hide once looted. Other
        /// containers keep a solid collider.
        /// </summary>
        private void CreateContainer(Transform parent, ArenaContainerInstance instance)
        {
            var visual = AssetCatalog.Resolve(instance.SourceRecordId);
            var texture = visual.Direction1.FirstOrDefault()
                ?? throw new InvalidOperationException("Container visual has no frame: " + instance.SourceRecordId);
            var position = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
            var value = CreateQuad(parent, instance.StableInstanceId, position.x, position.y, position.z, texture, visual);
            var collider = value.AddComponent<BoxCollider>();
            collider.size = new(1, 1, .1f);
            var hiddenSourceTrigger = instance.ContainerFamilyId == "ARENA-CONTAINER-TREASURE-PILE-V01"
                || instance.ContainerFamilyId == "ARENA-CONTAINER-EQUIPMENT-REMNANT-V01";
            collider.isTrigger = hiddenSourceTrigger;
            var runtime = value.AddComponent<ArenaPopulationInteractionRuntime>();
            runtime.StableInstanceId = instance.StableInstanceId;
            runtime.SourceRecordId = instance.SourceRecordId;
            runtime.Kind = ArenaPopulationInteractionKind.Container;
            runtime.HideWhenLooted = hiddenSourceTrigger;
            runtime.LootAuthorityStatus = instance.LootAuthorityStatus;
            runtime.LootTableReference = instance.LootTableReference ?? "";
            runtime.InventoryBackendPresent = true;
            // A container starts empty only when its runtime contents array has no entries.
            runtime.IsEmpty = instance.RuntimeContents.Length == 0;
            // Closed chests receive a resolver for their open-chest visual. The record ID and
            // catalog are copied into locals, so the callback uses the values captured here.
            if (runtime.IsSourceClosedChest)
            {
                var openRecordId = runtime.OpenChestSourceRecordId;
                var catalog = AssetCatalog;
                runtime.BindSourceChestPresentation(() => catalog.Resolve(openRecordId));
            }
        }

        /// <summary>
        /// True only when a root exists and the fixed dropped-equipment record resolves to a visual
        /// with a first frame, which is what CreateDroppedEquipment needs.
        /// </summary>
        internal bool CanCreateDroppedEquipment =>
            GeneratedRoot != null && AssetCatalog != null &&
            AssetCatalog.TryResolve("EQUIPMEN.IMG#flat:8", out var source) &&
            source?.Direction1.FirstOrDefault() != null;

        /// <summary>
        /// Places a dropped item at arena-unit coordinates under the root, without a door key. The
        /// object is not added to GeneratedFixedItemCount or to any tracking dictionary.
        /// </summary>
        internal GameObject CreateDroppedEquipment(
            string stableId,
            string itemId,
            int x,
            int y,
            float elevation)
        {
            var root = GeneratedRoot ?? throw new InvalidOperationException("DROP_POPULATION_ROOT_MISSING");
            var local = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityMapLocal(x, y, elevation);
            return CreateFixedItem(
                root,
                stableId,
                "EQUIPMEN.IMG#flat:8",
                itemId,
                null,
                local);
        }

        private void CreateFixedItem(Transform parent, ArenaFixedItemInstance instance)
        {
            var position = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
            CreateFixedItem(
                parent,
                instance.StableInstanceId,
                instance.SourceRecordId,
                instance.ItemId,
                instance.DoorKeyId,
                position);
        }

        /// <summary>
        /// Shared builder for plan items and dropped equipment: a billboard quad with a small
        /// trigger sphere and a fixed-item runtime. A null door key is stored as -1.
        /// </summary>
        private GameObject CreateFixedItem(
            Transform parent,
            string stableId,
            string sourceRecord,
            string itemId,
            int? doorKeyId,
            Vector3 mapLocal)
        {
            var visual = AssetCatalog.Resolve(sourceRecord);
            var texture = visual.Direction1.FirstOrDefault()
                ?? throw new InvalidOperationException("Fixed item visual has no frame: " + sourceRecord);
            var value = CreateQuad(parent, stableId, mapLocal.x, mapLocal.y, mapLocal.z, texture, visual);
            var collider = value.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = 0.14f;
            var runtime = value.AddComponent<ArenaPopulationInteractionRuntime>();
            runtime.StableInstanceId = stableId;
            runtime.SourceRecordId = sourceRecord;
            runtime.Kind = ArenaPopulationInteractionKind.FixedItem;
            runtime.InventoryBackendPresent = true;
            runtime.ItemId = itemId;
            runtime.DoorKeyId = doorKeyId ?? -1;
            return value;
        }

        /// <summary>
        /// Creates a camera-facing quad whose bottom edge rests at bottomY. Width comes from the
        /// geometry helper, and height from either the animated height or the texture height
        /// divided by 128 and multiplied by the world scale. A 64-pixel texture at scale 1 gives
        /// height 0.5, so the centre sits at bottomY + 0.25.
        /// </summary>
        private static GameObject CreateQuad(Transform parent, string id, float x, float bottomY, float z, Texture2D texture, ArenaPopulationVisualBindingV01 visual, bool sourceAnimated = false)
        {
            var value = GameObject.CreatePrimitive(PrimitiveType.Quad);
            value.name = "ENTITY__" + id;
            value.transform.SetParent(parent, false);
            var builtInCollider = value.GetComponent<Collider>();
            // The primitive's built-in collider is disabled before Destroy because destruction is
            // deferred to the end of the frame. Callers add their own colliders afterwards.
            builtInCollider.enabled = false;
            UnityEngine.Object.Destroy(builtInCollider);
            var width = ArenaPopulationVisualGeometryV01.Width(texture, visual);
            var height = sourceAnimated
                ? ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, visual)
                : texture.height / 128f * visual.WorldScale;
            value.transform.localPosition = new(x, bottomY + height * .5f, z);
            value.transform.localScale = new(width, height, 1);
            value.GetComponent<MeshRenderer>().sharedMaterial = visual.BaseMaterial;
            // The base material is shared. If it has no texture yet, the first quad built with it
            // supplies one, and later quads leave it unchanged.
            if (visual.BaseMaterial != null && visual.BaseMaterial.mainTexture == null)
            {
                visual.BaseMaterial.mainTexture = texture;
            }
            value.AddComponent<ArenaPopulationBillboardRuntime>();
            return value;
        }

        /// <summary>
        /// Falls back to the generated root of a NormalizedMapUnityGenerator on the same
        /// GameObject, caches it, and throws if neither is available.
        /// </summary>
        private Transform RequireCoordinateMapRoot()
        {
            CoordinateMapRoot ??= GetComponent<NormalizedMapUnityGenerator>()?.GeneratedRoot;
            return CoordinateMapRoot ?? throw new InvalidOperationException("POPULATION_COORDINATE_MAP_ROOT_REQUIRED");
        }

        /// <summary>
        /// Converts a canonical cell, subcell fraction and elevation into a position local to the
        /// coordinate map root through the shared coordinate bridge.
        /// </summary>
        private static Vector3 MapLocalPosition(ArenaPopulationCell cell, ArenaPopulationSubcell subcell, float elevation) =>
            ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityMapLocal(cell.X, cell.Y, subcell.X, subcell.Y, elevation);
    }
}
