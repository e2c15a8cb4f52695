/*
 * Builds Unity objects for a compiled population plan under one generated root, which is parented
 * to the coordinate map root, and then manages the actors and citizens that are added, replaced or
 * removed at runtime. Plans come from two JSON text assets through the V01 compiler, or from a
 * normalized map package through the V02 compiler, built either in one call or spread over
 * coroutine frames. Every generation path creates actors, entities, containers and fixed items in
 * that order, then copies the plan's counts into the public counters and Result. Quest
 * projections, dynamic actors, transient guards and citizens all need GeneratedRoot to exist, and
 * they are tracked in ordinal-keyed dictionaries so they can be cleared without touching
 * plan-generated objects.
 */
using System.Collections;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Only one instance per GameObject is allowed, and RequireCoordinateMapRoot looks for
    /// NormalizedMapUnityGenerator on that same GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaPopulationCompilerRuntimeV01 : MonoBehaviour
    {
        /// <summary>
        /// The actor capsule is 0.36 units wide and 0.625 tall, and its centre sits at half the
        /// height.
        /// </summary>
        public const float PopulationCollisionRadius = 0.18f;
        public const float PopulationCollisionHeight = 0.625f;
        /// <summary>
        /// Half of PopulationCollisionHeight, so the capsule bottom is 0.3125 - 0.625 / 2 = 0 and
        /// rests exactly at the actor transform's origin, which MapLocalPosition places at the
        /// elevation.
        /// </summary>
        public const float PopulationCollisionCenterY = 0.3125f;

        /// <summary>
        /// Applies the shared capsule to any controller, including citizens' controllers. The
        /// controller is switched off while its dimensions change and then put back to its prior
        /// state, so a controller that was disabled stays disabled. A null controller throws before
        /// anything is touched.
        /// </summary>
        public static void ConfigurePopulationCollision(CharacterController controller)
        {
            if (controller == null) throw new System.ArgumentNullException("controller");
            bool wasEnabled = controller.enabled;
            if (wasEnabled) controller.enabled = false;
            controller.radius = PopulationCollisionRadius;
            controller.height = PopulationCollisionHeight;
            controller.center = new Vector3(0f, PopulationCollisionCenterY, 0f);
            // The step height of 0.25 is fixed here rather than derived from the capsule
            // constants.
            controller.stepOffset = 0.25f;
            if (wasEnabled) controller.enabled = true;
        }

        /// <summary>
        /// When left unassigned, Awake loads this from the active store, except when the
        /// direct-source runtime is active. Every creation method reads visuals and actor profiles
        /// from it.
        /// </summary>
        public ArenaPopulationAssetCatalogV01 AssetCatalog;
        /// <summary>
        /// Awake forces this to false when the direct-source runtime is active, so that mode never
        /// generates automatically.
        /// </summary>
        public bool GenerateOnAwake;
        /// <summary>
        /// Filled lazily by RequireCoordinateMapRoot from a sibling NormalizedMapUnityGenerator;
        /// every generated root and actor is positioned relative to it.
        /// </summary>
        public Transform CoordinateMapRoot;
        /// <summary>
        /// Set by generation and never cleared in this component. While it is non-null, another
        /// GeneratePlan or incremental generation throws, and every projection, dynamic, transient
        /// and reconcile call requires it.
        /// </summary>
        public Transform GeneratedRoot;
        /// <summary>
        /// Stays "NOT_RUN" until FinalizePlan or a reconcile runs. It becomes "PASS" only when the
        /// random-loot, manual-placement and corrective-branch counters are all zero, and "FAIL"
        /// otherwise.
        /// </summary>
        public string Result = "NOT_RUN";
        public string GeneratedMapId = "";
        public string GeneratedLevelId = "";
        /// <summary>
        /// Copied into every actor and citizen when it is created, and passed to ResetActor on
        /// reset. Changing it later does not affect objects that already exist.
        /// </summary>
        public bool SimulationStartsFrozen = true;
        /// <summary>
        /// Holds the sum of the plan, dynamic and transient actor counts. It is recomputed by each
        /// method that changes one of those counts, and citizens are counted separately.
        /// </summary>
        public int GeneratedActorCount;
        public int GeneratedEntityCount;
        /// <summary>
        /// Incremented in CreateEntity for each entity that got a textured quad. This class only
        /// ever increments it.
        /// </summary>
        public int GeneratedVisibleEntityCount;
        /// <summary>
        /// Incremented in CreateEntity for each entity placed as an empty GameObject because no
        /// visual resolved.
        /// </summary>
        public int GeneratedDeferredEntityPresentationCount;
        public int GeneratedContainerCount;
        public int GeneratedFixedItemCount;
        public int GeneratedEncounterRegionCount;
        public int RandomLootGenerationEvents;
        public int ManualEntityPlacements;
        public int StartingDungeonCorrectiveBranches;
        public int GeneratedDynamicActorCount;
        public int GeneratedTransientActorCount;
        public int GeneratedCitizenCount;
        /// <summary>
        /// The plan's actor count. It is the base of every recomputation of GeneratedActorCount, so
        /// plan-generated actors stay counted while dynamic and transient actors come and go.
        /// </summary>
        private int fixedGeneratedActorCount;
        /// <summary>
        /// Set by every generation and reconcile call. ProjectQuestActor reads its Actors to keep
        /// quest actors off the cells of plan actors on the same level.
        /// </summary>
        public ArenaPopulationCompilationPlanV01 LastCompilationPlan { get; private set; }
        public System.Collections.Generic.IReadOnlyDictionary<string, ArenaActorInstance> DynamicActorBlueprints => dynamicActorBlueprints;
        /// <summary>
        /// Holds the instance records behind actors made by CreateDynamicActors, keyed by stable
        /// ID. It is kept in step with dynamicActorObjects: both are added together, cleared
        /// together, and RemoveDynamicActor removes from both.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ArenaActorInstance> dynamicActorBlueprints =
            new System.Collections.Generic.Dictionary<string, ArenaActorInstance>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.Dictionary<string, GameObject> dynamicActorObjects =
            new System.Collections.Generic.Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds transient guard objects by stable ID. No blueprint is kept for them, unlike
        /// dynamic actors.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, GameObject> transientActorObjects =
            new System.Collections.Generic.Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        /// <summary>
        /// Holds transient citizens by stable citizen ID. ReplaceTransientCitizen swaps the value
        /// in place, so each ID maps to the current object only.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, GameObject> transientCitizenObjects =
            new System.Collections.Generic.Dictionary<string, GameObject>(System.StringComparer.Ordinal);
        /// <summary>
        /// With snake_case lower naming, a property such as MapId binds to the JSON key "map_id"
        /// when the V01 packages are deserialized.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };

        /// <summary>
        /// Runs the boot guard before anything else, so a component in an unready runtime throws
        /// immediately. In direct-source mode it neither loads a catalog nor generates. Otherwise
        /// it fills a missing catalog and generates only when asked to and no root exists yet.
        /// </summary>
        private void Awake()
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                GenerateOnAwake = false;
                return;
            }
            AssetCatalog ??= ArenaHydratedPopulationAssetsV01.LoadForActiveStore();
            if (GenerateOnAwake && GeneratedRoot == null) Generate();
        }

        [ContextMenu("Generate population V01")]
        public void Generate()
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (AssetCatalog?.PopulationPackage == null || AssetCatalog.FixedContentPackage == null)
                throw new System.InvalidOperationException("Population asset catalog packages are required.");
            var population = JsonSerializer.Deserialize<ArenaNormalizedPopulationPackageV01>(AssetCatalog.PopulationPackage.text, JsonOptions)
                ?? throw new System.InvalidOperationException("Population package deserialized to null.");
            var fixedContent = JsonSerializer.Deserialize<ArenaNormalizedFixedContentPackageV01>(AssetCatalog.FixedContentPackage.text, JsonOptions)
                ?? throw new System.InvalidOperationException("Fixed-content package deserialized to null.");
            var plan = ArenaPopulationCompilerV01.Compile(population, fixedContent);
            GeneratePlan(plan);
        }

        /// <summary>
        /// The synchronous V02 path. GeneratedLevelId is written before compiling, so a null level
        /// is stored as "" even if compilation or generation then throws. The boot guard runs
        /// inside GeneratePlan.
        /// </summary>
        public void GenerateFromNormalizedMap(ArenaNormalizedMapPackage package, string activeLevelId = null)
        {
            if (AssetCatalog == null) throw new System.InvalidOperationException("Population asset catalog is required.");
            GeneratedLevelId = activeLevelId ?? "";
            var plan = ArenaPopulationCompilerV02.Compile(package, activeLevelId);
            LastCompilationPlan = plan;
            GeneratePlan(plan);
        }

        /// <summary>
        /// Because this is an iterator, none of these checks run when the method is called; they
        /// run on the first MoveNext, normally when the coroutine first steps. The caller therefore
        /// sees invalid arguments or a missing catalog only at that point.
        /// </summary>
        public IEnumerator GenerateFromNormalizedMapIncrementally(
            ArenaNormalizedMapPackage package, string activeLevelId, int workBatchSize)
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (AssetCatalog == null) throw new System.InvalidOperationException("Population asset catalog is required.");
            if (workBatchSize <= 0) throw new System.ArgumentOutOfRangeException("workBatchSize");
            GeneratedLevelId = activeLevelId ?? "";

            // Compilation runs on the thread pool while the coroutine yields once per frame until
            // it is done. GetAwaiter().GetResult() rethrows a compile exception directly, not
            // wrapped in an AggregateException.
            var planTask = Task.Run(() => ArenaPopulationCompilerV02.Compile(package, activeLevelId));
            while (!planTask.IsCompleted) yield return null;
            var plan = planTask.GetAwaiter().GetResult();
            LastCompilationPlan = plan;
            // The root check comes after the compile, so an existing root is reported only once
            // the background work has finished.
            if (GeneratedRoot != null) throw new System.InvalidOperationException("Population compiler already owns a generated root.");
            var parent = RequireCoordinateMapRoot();
            var root = new GameObject("GENERATED_POPULATION__" + plan.MapId);
            root.transform.SetParent(parent, false);
            GeneratedRoot = root.transform;
            // One counter is shared across all four loops, so batches can span kinds. For example,
            // with a batch size of 2, three actors and one entity, the coroutine yields after
            // actor 2 and again after actor 3 plus entity 1.
            int work = 0;
            foreach (var actor in plan.Actors) { CreateActor(root.transform, actor); if (++work >= workBatchSize) { work = 0; yield return null; } }
            foreach (var entity in plan.Entities) { CreateEntity(root.transform, entity); if (++work >= workBatchSize) { work = 0; yield return null; } }
            foreach (var container in plan.Containers) { CreateContainer(root.transform, container); if (++work >= workBatchSize) { work = 0; yield return null; } }
            foreach (var item in plan.FixedItems) { CreateFixedItem(root.transform, item); if (++work >= workBatchSize) { work = 0; yield return null; } }
            // Counters and Result are updated only after every object exists, so they stay at
            // their old values while the coroutine is still spreading work over frames.
            FinalizePlan(plan);
        }

        /// <summary>
        /// Recompiles the package and rewrites loot bindings on container runtimes that already
        /// exist, without creating or destroying any object. It throws if any plan container has no
        /// matching Container-kind runtime, or if the number of container runtimes differs.
        /// </summary>
        public void ReconcileRuntimeBindingsFromNormalizedMap(
            ArenaNormalizedMapPackage package, string activeLevelId)
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (GeneratedRoot == null) throw new System.InvalidOperationException("Population compiler has no generated root to reconcile.");
            RequireCoordinateMapRoot();
            var plan = ArenaPopulationCompilerV02.Compile(package, activeLevelId);
            LastCompilationPlan = plan;
            // This covers every interaction runtime, including inactive ones, entities and
            // citizens. ToDictionary throws if any two of them share a stable ID.
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .ToDictionary(x => x.StableInstanceId, System.StringComparer.Ordinal);
            foreach (var container in plan.Containers)
            {
                // A runtime with the right ID but a different kind counts as missing.
                if (!existing.TryGetValue(container.StableInstanceId, out var runtime) ||
                    runtime.Kind != ArenaPopulationInteractionKind.Container)
                {
                    throw new System.InvalidOperationException(
                        "Source container runtime binding is missing: " + container.StableInstanceId);
                }
                runtime.SourceRecordId = container.SourceRecordId;
                runtime.LootAuthorityStatus = container.LootAuthorityStatus;
                runtime.LootTableReference = container.LootTableReference ?? "";
                // The backend flag becomes true only on an exact ordinal match with this backend
                // name; any other value, including null, sets it to false.
                runtime.InventoryBackendPresent = string.Equals(
                    container.InventoryBackend,
                    "CANONICAL_DETERMINISTIC_LOOT_RUNTIME_V02",
                    System.StringComparison.Ordinal);
            }
            // Every plan container was matched above, so equality here means there are no extra
            // container runtimes. For example, 5 plan containers against 6 container runtimes
            // throws.
            if (existing.Values.Count(x => x.Kind == ArenaPopulationInteractionKind.Container) != plan.Containers.Count)
                throw new System.InvalidOperationException("Generated container runtime count does not match normalized-map authority.");
            // The map ID is taken from the package identity, and the level is stored as given,
            // null included.
            GeneratedMapId = package.Identity.MapId;
            GeneratedLevelId = activeLevelId;
            fixedGeneratedActorCount = plan.Actors.Count;
            // Here the dynamic and transient actors that already exist are added back onto the new
            // plan count.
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
                ? "PASS"
                : "FAIL";
        }

        /// <summary>
        /// Places a quest item anchor and returns true once it exists, whether newly created or
        /// already present. It returns false without changing anything when the chosen level is not
        /// the level currently generated.
        /// </summary>
        public bool ProjectQuestItem(
            ArenaNormalizedMapPackage package,
            ArenaQuestItemSpawnRequestV01 request)
        {
            if (package == null) throw new System.ArgumentNullException("package");
            if (request == null) throw new System.ArgumentNullException("request");
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("QUEST_ITEM_POPULATION_RUNTIME_REQUIRED");
            // The request must name the same map as both the package and the generated population,
            // and all three item identities must be non-blank.
            if (!string.Equals(package.Identity.MapId, request.MapId, System.StringComparison.Ordinal) ||
                !string.Equals(GeneratedMapId, request.MapId, System.StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(request.StableItemId) ||
                string.IsNullOrWhiteSpace(request.SemanticItemId) ||
                string.IsNullOrWhiteSpace(request.SourceRecordId))
                throw new System.InvalidOperationException("QUEST_ITEM_PROJECTION_IDENTITY_MISMATCH");
            // The deepest level is chosen by the highest LevelIndex, whether or not it is
            // generated; First throws on an empty level list. Otherwise the generated level is
            // used, and Single throws unless exactly one level has that ID.
            var targetLevel = request.PreferDeepestReachableLevel
                ? package.Levels.OrderByDescending(x => x.LevelIndex).First()
                : package.Levels.Single(x => string.Equals(x.LevelId, GeneratedLevelId, System.StringComparison.Ordinal));
            // For example, if the deepest level has index 3 while level 1 is generated, nothing is
            // created and the method reports false.
            if (!string.Equals(GeneratedLevelId, targetLevel.LevelId, System.StringComparison.Ordinal)) return false;
            // All interaction kinds are searched. An existing object with this ID passes only as a
            // QuestItemAnchor holding the same semantic item; any other match throws.
            // SingleOrDefault throws if two objects share the ID.
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .SingleOrDefault(value => string.Equals(value.StableInstanceId, request.StableItemId, System.StringComparison.Ordinal));
            if (existing != null)
            {
                if (existing.Kind != ArenaPopulationInteractionKind.QuestItemAnchor ||
                    existing.ItemId != request.SemanticItemId)
                    throw new System.InvalidOperationException("QUEST_ITEM_PROJECTION_STABLE_ID_COLLISION");
                return true;
            }

            // Player starts, entrances and level transitions on the target level are collected as
            // bare (X, Y) cells. Transitions are wrapped as anchors only so that all three sources
            // share one shape before filtering.
            var reserved = package.PlayerStartAnchors
                .Concat(package.EntrancesAndExits.Select(value => new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION")))
                .Concat(package.LevelTransitions.Select(value => new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION")))
                .Where(value => string.Equals(value.LevelId, targetLevel.LevelId, System.StringComparison.Ordinal))
                .Select(value => (value.X, value.Y)).ToHashSet();
            var cell = SelectQuestProjectionCell(package, targetLevel, reserved, "QUEST_ITEM_DEEPEST_LEVEL_HAS_NO_DRY_REACHABLE_CELL");
            // This is the same rule as QuestProjectionElevation. A raised wall with both an offset
            // and a size lifts the item to its top; otherwise the floor elevation is used, or 0.
            // For example, offset 64 plus size 32 gives 96 / 128 = 0.75.
            var surface = package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == targetLevel.LevelId && value.X == cell.X && value.Y == cell.Y && value.Kind == "Raised");
            float elevation = surface?.OriginalVerticalOffsetArenaUnits is int off &&
                              surface.OriginalVerticalSizeArenaUnits is int size
                ? (off + size) / 128f
                : (package.FloorDescriptors.FirstOrDefault(value =>
                       value.LevelId == targetLevel.LevelId && value.X == cell.X && value.Y == cell.Y)
                   ?.FloorElevationArenaUnits ?? 0) / 128f;
            // The subcell of 0.5 centres the item in its cell. The quest-anchor RuntimeAction is
            // what makes CreateEntity fall back to the equipment visual and mark the interaction
            // as a QuestItemAnchor.
            var entity = new ArenaEntityInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = request.StableItemId,
                SourceRecordId = request.SourceRecordId,
                MapId = request.MapId,
                Level = targetLevel.LevelIndex,
                Cell = new ArenaPopulationCell { X = cell.X, Y = cell.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = 0.5f, Y = 0.5f },
                Elevation = elevation,
                Disposition = "GENERATED_SOURCE_QUEST_ITEM",
                AuthorityProvenance = new[] { "ARENA_QUEST_ITEM_DEEPEST_REACHABLE_LEVEL_V01", "ARENA_ARTIFACT_QUEST_SOURCE_PROJECTION_V01" },
                EntityTemplateId = "ARENA-ENTITY-QUEST-ITEM-RUNTIME-V01",
                SemanticRole = "QUEST_ITEM_RUNTIME_PROJECTION",
                SourceVisualId = request.SourceRecordId,
                PresentationDisposition = "SOURCE_ITEM_OR_ORIGINAL_EQUIPMENT_PICKUP_FALLBACK",
                ActivationState = "ACTIVE",
                PersistenceProfileId = "QUEST_RUNTIME_OWNED",
                RuntimeAction = "QUEST_ITEM_ANCHOR_INTERACTION_V01",
            };
            // CreateEntity returns nothing, so the new runtime is found again by its stable ID to
            // set the semantic item. Single throws if the ID is now present twice.
            CreateEntity(GeneratedRoot, entity);
            GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                .Single(value => value.StableInstanceId == request.StableItemId).ItemId = request.SemanticItemId;
            // After a projection, GeneratedEntityCount no longer equals the plan's entity count.
            GeneratedEntityCount++;
            return true;
        }

        /// <summary>
        /// Returns the runtime for a quest target creature on the generated level. It rebinds an
        /// existing actor with the same derived ID, or places a new one as a dynamic actor, so
        /// RemoveDynamicActor and ClearDynamicActors can take it away.
        /// </summary>
        public ArenaPopulationActorRuntime ProjectQuestActor(
            ArenaNormalizedMapPackage package,
            ArenaQuestActorSpawnRequestV01 request)
        {
            if (package == null) throw new System.ArgumentNullException("package");
            if (request == null) throw new System.ArgumentNullException("request");
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("QUEST_ACTOR_POPULATION_RUNTIME_REQUIRED");
            // Entity IDs must lie within 1 to 24, and only talk, escort and destroy objectives are
            // accepted; anything else fails the identity check.
            if (!string.Equals(package.Identity.MapId, request.MapId, System.StringComparison.Ordinal) ||
                !string.Equals(GeneratedMapId, request.MapId, System.StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(request.QuestId) ||
                string.IsNullOrWhiteSpace(request.StableActorId) ||
                request.OriginalEntityId < 1 ||
                request.OriginalEntityId > 24 ||
                request.ObjectiveKind is not (ArenaGeneratedQuestObjectiveKindV01.TalkTarget or ArenaGeneratedQuestObjectiveKindV01.EscortTarget or ArenaGeneratedQuestObjectiveKindV01.DestroyTarget))
                throw new System.InvalidOperationException("QUEST_ACTOR_PROJECTION_IDENTITY_MISMATCH");
            var targetLevel = package.Levels.Single(value => string.Equals(value.LevelId, GeneratedLevelId, System.StringComparison.Ordinal));
            // For map "M", level index 2 and actor "a", the ID is "M:L002:quest-actor:a". "D3"
            // pads the index to three digits, which matches the prefix that CreateDynamicActors
            // requires.
            var runtimeStableId = request.MapId + ":L" + targetLevel.LevelIndex.ToString("D3") + ":quest-actor:" + request.StableActorId;
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .SingleOrDefault(value => string.Equals(value.StableInstanceId, runtimeStableId, System.StringComparison.Ordinal));
            if (existing != null)
            {
                // A binding whose semantic actor or quest ID is blank accepts any request. A
                // non-blank value that differs from the request throws, so one ID cannot be bound
                // to two quests.
                var binding = existing.GetComponent<ArenaQuestActorProductBindingV01>() ?? existing.gameObject.AddComponent<ArenaQuestActorProductBindingV01>();
                if ((!string.IsNullOrWhiteSpace(binding.SemanticActorId) && !string.Equals(binding.SemanticActorId, request.StableActorId, System.StringComparison.Ordinal)) ||
                    (!string.IsNullOrWhiteSpace(binding.QuestId) && !string.Equals(binding.QuestId, request.QuestId, System.StringComparison.Ordinal)))
                    throw new System.InvalidOperationException("QUEST_ACTOR_PROJECTION_STABLE_ID_COLLISION");
                binding.Bind(request);
                return existing;
            }
            // Exactly one creature template must carry the requested class type ID; none or
            // several throws.
            var template = AssetCatalog.ReadActorTemplates().Single(value => string.Equals(value.ActorKind, "CREATURE", System.StringComparison.Ordinal) && value.OriginalClassTypeId == request.OriginalEntityId);
            var reserved = package.PlayerStartAnchors
                .Concat(package.EntrancesAndExits.Select(value => new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION")))
                .Concat(package.LevelTransitions.Select(value => new ArenaNormalizedAnchor(value.TransitionId, value.LevelId, value.X, value.Y, "TRANSITION")))
                .Concat((LastCompilationPlan?.Actors ?? System.Array.Empty<ArenaActorInstance>()).Where(value => value.Level == targetLevel.LevelIndex).Select(value => new ArenaNormalizedAnchor(value.StableInstanceId, targetLevel.LevelId, value.Cell.X, value.Cell.Y, "ACTOR")))
                .Where(value => string.Equals(value.LevelId, targetLevel.LevelId, System.StringComparison.Ordinal))
                .Select(value => (value.X, value.Y)).ToHashSet();
            var cell = SelectQuestProjectionCell(package, targetLevel, reserved, "QUEST_ACTOR_LEVEL_HAS_NO_DRY_REACHABLE_CELL");
            // A destroy objective makes the creature active and hostile. Talk and escort
            // objectives make it a non-hostile quest target. In every case it faces north and
            // never respawns.
            var instance = new ArenaActorInstance
            {
                SchemaId = "ARENA_NORMALIZED_ENTITY_INSTANCE_SCHEMA_V01",
                StableInstanceId = runtimeStableId,
                SourceRecordId = template.SourceFlatAssetId,
                MapId = request.MapId,
                Level = targetLevel.LevelIndex,
                Cell = new ArenaPopulationCell { X = cell.X, Y = cell.Y },
                SubcellPosition = new ArenaPopulationSubcell { X = 0.5f, Y = 0.5f },
                Elevation = QuestProjectionElevation(package,targetLevel.LevelId,cell.X,cell.Y),
                Disposition = "GENERATED_SOURCE_QUEST_TARGET_ACTOR",
                AuthorityProvenance = new[] { "ARENA_GENERATED_QUEST_TARGET_ACTOR_ADMISSION_V01", "ARENA_SOURCE_CREATURE_TEMPLATE_EXACT" },
                ActorTemplateId = template.StableId,
                ActorKind = "CREATURE",
                PresentationResolverId = "ARENA_CREATURE_DIRECTIONAL_PRESENTATION_V01",
                PresentationSourceAssetId = template.SourceFlatAssetId,
                PresentationAuthorityStatus = "SOURCE_RASTER_EXACT_P2_7_ACCEPTED",
                CombatGenerationProfileId = "ARENA_CREATURE_TABLE_COMBAT_PROFILE_V01",
                SourceActorLevelAuthority = "NOT_APPLICABLE_CREATURE_TABLE",
                CombatGenerationAuthorityStatus = "SOURCE_CREATURE_TABLE_EXACT_P2_7_ACCEPTED",
                InitialFacingDegrees = 0,
                InitialFacingAuthority = "DETERMINISTIC_NORTH_QUEST_ADMISSION",
                SpawnMode = "GENERATED_QUEST_TARGET",
                ActivationState = request.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.DestroyTarget ? "ACTIVE_HOSTILE" : "ACTIVE_QUEST_TARGET",
                HostilityFaction = request.ObjectiveKind == ArenaGeneratedQuestObjectiveKindV01.DestroyTarget ? "HOSTILE_CREATURE" : "QUEST_TARGET_NONHOSTILE",
                PersistenceProfileId = "ARENA-PERSISTENCE-ACTOR-V01",
                RespawnAuthorityState = "QUEST_STATE_OWNED_NO_RESPAWN",
                FixedEquipmentReferences = System.Array.Empty<string>(),
                GuaranteedDropReferences = System.Array.Empty<string>(),
            };
            // Going through CreateDynamicActors applies its ID ownership, collision and preflight
            // checks and registers the actor for later removal.
            var runtime = CreateDynamicActors(new[] { instance }).Single();
            runtime.gameObject.AddComponent<ArenaQuestActorProductBindingV01>().Bind(request);
            return runtime;
        }

        /// <summary>
        /// Returns false when the ID is not a dynamic actor, so plan actors and transient guards
        /// cannot be removed here. On success it destroys the object and recomputes both counters.
        /// </summary>
        public bool RemoveDynamicActor(string stableInstanceId)
        {
            if (string.IsNullOrWhiteSpace(stableInstanceId))
                throw new System.ArgumentException("Dynamic actor identity is required.", "stableInstanceId");
            if (!dynamicActorBlueprints.Remove(stableInstanceId)) return false;
            if (!dynamicActorObjects.Remove(stableInstanceId, out var removed))
                throw new System.InvalidOperationException("DYNAMIC_ACTOR_OBJECT_MISSING:" + stableInstanceId);
            DestroyOwnedObject(removed);
            GeneratedDynamicActorCount = dynamicActorBlueprints.Count;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount + GeneratedTransientActorCount;
            return true;
        }

        /// <summary>
        /// Picks a dry, walkable, unreserved cell in a reachable region of the level, as far as
        /// possible from the nearest reserved cell, and throws the given failure code when none
        /// qualifies.
        /// </summary>
        private static ArenaNormalizedCell SelectQuestProjectionCell(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            System.Collections.Generic.HashSet<(int X, int Y)> reserved,
            string failure)
        {
            var admittedRegions = package.TopologyGraph.Regions
                .Where(value => string.Equals(value.LevelId, level.LevelId, System.StringComparison.Ordinal) && value.ReachableWhenDoorsOpen)
                .Select(value => value.RegionId).ToHashSet(System.StringComparer.Ordinal);
            // When no region on the level is reachable with doors open, the largest region by cell
            // count is admitted instead, with ties broken by ordinal region ID.
            if (admittedRegions.Count == 0)
            {
                var entrance = package.TopologyGraph.Regions
                    .Where(value => string.Equals(value.LevelId, level.LevelId, System.StringComparison.Ordinal))
                    .OrderByDescending(value => value.CellCount).ThenBy(value => value.RegionId, System.StringComparer.Ordinal)
                    .Select(value => value.RegionId).FirstOrDefault();
                // A level with no regions at all adds nothing here, so the selection below finds
                // no cell and throws.
                if (!string.IsNullOrWhiteSpace(entrance)) admittedRegions.Add(entrance);
            }
            // A candidate must not be solid, must be walkable without doors, must not be walkable
            // when wet, must have an admitted region, and must not be reserved.
            return package.CellRegistry
                .Where(value => string.Equals(value.LevelId, level.LevelId, System.StringComparison.Ordinal) && !value.Solid &&
                                value.WalkableWithoutDoors && !value.WalkableWhenWet &&
                                value.RegionId != null && admittedRegions.Contains(value.RegionId) &&
                                !reserved.Contains((value.X, value.Y)))
                .OrderByDescending(value => reserved.Count == 0
                    ? 0
                    : reserved.Min(anchor => System.Math.Abs(anchor.X - value.X) + System.Math.Abs(anchor.Y - value.Y)))
                .ThenByDescending(value => value.Y).ThenByDescending(value => value.X)
                .FirstOrDefault() ?? throw new System.InvalidOperationException(failure);
        }
        /// <summary>
        /// Uses the top of a raised wall when it has both an offset and a size, otherwise the floor
        /// elevation, otherwise 0, converted at 128 Arena units per Unity unit. A floor elevation
        /// of 256 gives 2.0.
        /// </summary>
        private static float QuestProjectionElevation(ArenaNormalizedMapPackage package, string levelId, int x, int y)
        {
            var surface = package.WallDescriptors.FirstOrDefault(value =>
                value.LevelId == levelId && value.X == x && value.Y == y && value.Kind == "Raised");
            return (surface?.OriginalVerticalOffsetArenaUnits is int off &&
                    surface.OriginalVerticalSizeArenaUnits is int size
                ? off + size : package.FloorDescriptors.FirstOrDefault(value =>
                    value.LevelId == levelId && value.X == x && value.Y == y)?.FloorElevationArenaUnits ?? 0) / 128f;
        }

        /// <summary>
        /// Builds the whole plan in one frame. The plan is recorded before the root check, so
        /// LastCompilationPlan changes even when an existing root makes this call throw.
        /// </summary>
        private void GeneratePlan(ArenaPopulationCompilationPlanV01 plan)
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            LastCompilationPlan = plan;
            if (GeneratedRoot != null) throw new System.InvalidOperationException("Population compiler already owns a generated root.");
            var parent = RequireCoordinateMapRoot();
            var root = new GameObject("GENERATED_POPULATION__" + plan.MapId);
            // Passing false keeps the root's local transform at identity under the map root, so
            // every child position from MapLocalPosition is already map-local.
            root.transform.SetParent(parent, false);
            GeneratedRoot = root.transform;
            // The order is actors, then entities, containers and fixed items. An exception partway
            // through leaves the root and the objects made so far in place, with counters and
            // Result unchanged.
            foreach (var actor in plan.Actors) CreateActor(root.transform, actor);
            foreach (var entity in plan.Entities) CreateEntity(root.transform, entity);
            foreach (var container in plan.Containers) CreateContainer(root.transform, container);
            foreach (var item in plan.FixedItems) CreateFixedItem(root.transform, item);
            FinalizePlan(plan);
        }

        /// <summary>
        /// Copies the plan's identity and counts into the public fields. GeneratedActorCount here
        /// adds only transient actors onto the plan count.
        /// </summary>
        private void FinalizePlan(ArenaPopulationCompilationPlanV01 plan)
        {
            GeneratedMapId = plan.MapId;
            fixedGeneratedActorCount = plan.Actors.Count;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedTransientActorCount;
            GeneratedEntityCount = plan.Entities.Count;
            GeneratedContainerCount = plan.Containers.Count;
            GeneratedFixedItemCount = plan.FixedItems.Count;
            GeneratedEncounterRegionCount = plan.EncounterRegions.Count;
            RandomLootGenerationEvents = plan.RandomLootGenerationEvents;
            ManualEntityPlacements = plan.ManualEntityPlacements;
            StartingDungeonCorrectiveBranches = plan.MapSpecificCorrectiveBranches;
            // For example, a plan with one manual placement and no other events yields "FAIL".
            Result = RandomLootGenerationEvents == 0 &&
                     ManualEntityPlacements == 0 &&
                     StartingDungeonCorrectiveBranches == 0
                ? "PASS"
                : "FAIL";
        }

        /// <summary>
        /// Adds actors after generation as an all-or-nothing batch. It validates identities, checks
        /// collisions, then resolves every visual and profile before creating anything, and
        /// destroys what was made if a later creation throws. An empty batch returns an empty list
        /// and changes nothing.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ArenaPopulationActorRuntime> CreateDynamicActors(
            System.Collections.Generic.IEnumerable<ArenaActorInstance> instances)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("Dynamic actor generation requires an active population root and catalog.");
            // The input is enumerated exactly once, so a lazy sequence is not re-run by the checks
            // below.
            var values = instances?.ToArray() ?? throw new System.ArgumentNullException("instances");
            if (values.Length == 0) return System.Array.Empty<ArenaPopulationActorRuntime>();
            // Each ID must start with its map, level and a colon, and the map must be the
            // generated one. For example, map "M" at level 7 needs the prefix "M:L007:".
            if (values.Any(value => value == null || string.IsNullOrWhiteSpace(value.StableInstanceId) ||
                                   !string.Equals(value.MapId, GeneratedMapId, System.StringComparison.Ordinal) ||
                                   !value.StableInstanceId.StartsWith(value.MapId + ":L" + value.Level.ToString("D3") + ":", System.StringComparison.Ordinal)))
                throw new System.InvalidOperationException("Dynamic actor identity is not owned by the generated map and level.");
            if (values.Select(value => value.StableInstanceId).Distinct(System.StringComparer.Ordinal).Count() != values.Length)
                throw new System.InvalidOperationException("Dynamic actor batch contains duplicate stable IDs.");
            // Covers every actor runtime under the root, whether plan, transient or dynamic and
            // whether active or not, plus registered blueprints.
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .Select(value => value.StableInstanceId).ToHashSet(System.StringComparer.Ordinal);
            if (values.Any(value => existing.Contains(value.StableInstanceId) ||
                                    dynamicActorBlueprints.ContainsKey(value.StableInstanceId)))
                throw new System.InvalidOperationException("Dynamic actor stable ID collides with an existing actor.");

            // Preflight before creating any GameObject so invalid authority has no partial side effects.
            foreach (var instance in values)
            {
                string visualId = string.IsNullOrWhiteSpace(instance.PresentationSourceAssetId)
                    ? instance.SourceRecordId
                    : instance.PresentationSourceAssetId;
                var visual = AssetCatalog.Resolve(visualId);
                if (visual.Direction1.FirstOrDefault() == null)
                    throw new System.InvalidOperationException("Dynamic actor visual has no initial frame: " + instance.StableInstanceId);
                AssetCatalog.ResolveActorProfile(instance, visual.StableVisualId);
            }
            var created = new System.Collections.Generic.List<GameObject>(values.Length);
            // If one creation throws, the objects already made in this batch are destroyed and the
            // exception propagates, leaving both dictionaries untouched.
            try
            {
                foreach (var instance in values) created.Add(CreateActor(GeneratedRoot, instance));
            }
            catch
            {
                foreach (var value in created) DestroyOwnedObject(value);
                throw;
            }
            var runtimes = new System.Collections.Generic.List<ArenaPopulationActorRuntime>(values.Length);
            // created was filled in input order, so created[index] is the object for
            // values[index].
            for (int index = 0; index < values.Length; index++)
            {
                var instance = values[index];
                var root = created[index];
                dynamicActorBlueprints.Add(instance.StableInstanceId, instance);
                dynamicActorObjects.Add(instance.StableInstanceId, root);
                runtimes.Add(root.GetComponent<ArenaPopulationActorRuntime>());
            }
            GeneratedDynamicActorCount = dynamicActorBlueprints.Count;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount + GeneratedTransientActorCount;
            return runtimes;
        }

        /// <summary>
        /// Adds city guard actors that persist nothing. Unlike dynamic actors there is no preflight
        /// and no blueprint, so only the objects are tracked. A creation failure still rolls back
        /// the whole batch.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ArenaPopulationActorRuntime> CreateTransientActors(
            System.Collections.Generic.IEnumerable<ArenaActorInstance> instances)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("Transient actor generation requires an active population root and catalog.");
            var values = instances?.ToArray() ?? throw new System.ArgumentNullException("instances");
            if (values.Length == 0) return System.Array.Empty<ArenaPopulationActorRuntime>();
            if (values.Any(value =>
                   value == null || string.IsNullOrWhiteSpace(value.StableInstanceId) ||
                   !string.Equals(value.MapId, GeneratedMapId, System.StringComparison.Ordinal) ||
                   !value.StableInstanceId.StartsWith(value.MapId + ":L" + value.Level.ToString("D3") + ":citizen-guard:", System.StringComparison.Ordinal) ||
                   !string.Equals(value.PersistenceProfileId, "ARENA-PERSISTENCE-TRANSIENT-GUARD-NONE-V01", System.StringComparison.Ordinal)))
                throw new System.InvalidOperationException("Transient guard identity or persistence policy is invalid.");
            if (values.Select(value => value.StableInstanceId).Distinct(System.StringComparer.Ordinal).Count() != values.Length)
                throw new System.InvalidOperationException("Transient actor batch contains duplicate stable IDs.");
            var existing = GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true)
                .Select(value => value.StableInstanceId).ToHashSet(System.StringComparer.Ordinal);
            // Besides actors already under the root, this also checks tracked guards and dynamic
            // blueprints.
            if (values.Any(value => existing.Contains(value.StableInstanceId) ||
                                    transientActorObjects.ContainsKey(value.StableInstanceId) ||
                                    dynamicActorBlueprints.ContainsKey(value.StableInstanceId)))
                throw new System.InvalidOperationException("Transient actor stable ID collides with an existing actor.");
            var created = new System.Collections.Generic.List<GameObject>(values.Length);
            try
            {
                foreach (var instance in values) created.Add(CreateActor(GeneratedRoot, instance));
            }
            catch
            {
                foreach (var value in created) DestroyOwnedObject(value);
                throw;
            }
            var runtimes = new System.Collections.Generic.List<ArenaPopulationActorRuntime>(values.Length);
            for (int index = 0; index < values.Length; index++)
            {
                transientActorObjects.Add(values[index].StableInstanceId, created[index]);
                runtimes.Add(created[index].GetComponent<ArenaPopulationActorRuntime>());
            }
            GeneratedTransientActorCount = transientActorObjects.Count;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount + GeneratedTransientActorCount;
            return runtimes;
        }

        /// <summary>
        /// Creates citizens as a batch, each paired with the elevation at the same index. A failure
        /// destroys what this batch made. Citizens count only toward GeneratedCitizenCount, not
        /// GeneratedActorCount.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<ArenaCitizenRuntimeV01> CreateTransientCitizens(ArenaCitizenMaterializationV01 materialization)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("Transient citizen generation requires an active population root and catalog.");
            if (materialization == null) throw new System.ArgumentNullException("materialization");
            if (materialization.Citizens.Count != materialization.Elevations.Count)
                throw new System.InvalidOperationException("CITIZEN_ELEVATION_CARDINALITY_MISMATCH");
            if (materialization.Citizens.Select(value => value.Identity.StableCitizenId).Distinct(System.StringComparer.Ordinal).Count() != materialization.Citizens.Count)
                throw new System.InvalidOperationException("CITIZEN_STABLE_ID_DUPLICATE");
            // Only the map prefix and ":L" are checked here; the level digits after it are not. An
            // ID already tracked also fails this check.
            if (materialization.Citizens.Any(value => !value.Identity.StableCitizenId.StartsWith(GeneratedMapId + ":L", System.StringComparison.Ordinal) ||
                                                     transientCitizenObjects.ContainsKey(value.Identity.StableCitizenId)))
                throw new System.InvalidOperationException("CITIZEN_STABLE_ID_NOT_OWNED_BY_ACTIVE_MAP");
            var created = new System.Collections.Generic.List<GameObject>(materialization.Citizens.Count);
            try
            {
                for (int index = 0; index < materialization.Citizens.Count; index++)
                    created.Add(CreateCitizen(GeneratedRoot, materialization.Citizens[index], materialization.Elevations[index]));
            }
            catch
            {
                foreach (var value in created) DestroyOwnedObject(value);
                throw;
            }
            var runtimes = new System.Collections.Generic.List<ArenaCitizenRuntimeV01>(created.Count);
            for (int index = 0; index < created.Count; index++)
            {
                string id = materialization.Citizens[index].Identity.StableCitizenId;
                transientCitizenObjects.Add(id, created[index]);
                runtimes.Add(created[index].GetComponent<ArenaCitizenRuntimeV01>());
            }
            GeneratedCitizenCount = transientCitizenObjects.Count;
            return runtimes;
        }

        /// <summary>
        /// Builds the replacement before touching the old object. A failed creation leaves the old
        /// citizen tracked and in place; on success the entry is swapped and the old object
        /// destroyed, so the count does not change.
        /// </summary>
        public ArenaCitizenRuntimeV01 ReplaceTransientCitizen(
            ArenaCitizenStateV01 replacement, float elevation)
        {
            if (GeneratedRoot == null || AssetCatalog == null)
                throw new System.InvalidOperationException("Transient citizen replacement requires an active population root and catalog.");
            // The null check comes first, so a null replacement throws this code rather than
            // failing on Identity.
            if (replacement == null || string.IsNullOrWhiteSpace(replacement.Identity.StableCitizenId) ||
                !replacement.Identity.StableCitizenId.StartsWith(GeneratedMapId + ":L", System.StringComparison.Ordinal))
                throw new System.InvalidOperationException("CITIZEN_REPLACEMENT_IDENTITY_INVALID");
            string id = replacement.Identity.StableCitizenId;
            if (!transientCitizenObjects.TryGetValue(id, out var old))
                throw new System.InvalidOperationException("CITIZEN_REPLACEMENT_PREIMAGE_MISSING:" + id);
            GameObject created;
            try { created = CreateCitizen(GeneratedRoot, replacement, elevation); }
            catch { GeneratedCitizenCount = transientCitizenObjects.Count; throw; }
            transientCitizenObjects[id] = created;
            DestroyOwnedObject(old);
            GeneratedCitizenCount = transientCitizenObjects.Count;
            return created.GetComponent<ArenaCitizenRuntimeV01>();
        }

        /// <summary>
        /// Destroys and forgets every tracked citizen; plan entities of the citizen kind are not in
        /// this dictionary and stay.
        /// </summary>
        public void ClearTransientCitizens()
        {
            foreach (var value in transientCitizenObjects.Values) DestroyOwnedObject(value);
            transientCitizenObjects.Clear();
            GeneratedCitizenCount = 0;
        }

        /// <summary>
        /// Drops blueprints and objects together, so DynamicActorBlueprints is empty afterwards and
        /// the actor count falls back to plan plus transient actors.
        /// </summary>
        public void ClearDynamicActors()
        {
            foreach (var value in dynamicActorObjects.Values) DestroyOwnedObject(value);
            dynamicActorObjects.Clear();
            dynamicActorBlueprints.Clear();
            GeneratedDynamicActorCount = 0;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedTransientActorCount;
        }

        /// <summary>
        /// Also clears citizens through ClearTransientCitizens, which resets their own count. Only
        /// guards are subtracted from the actor total.
        /// </summary>
        public void ClearTransientRuntimeObjects()
        {
            foreach (var value in transientActorObjects.Values) DestroyOwnedObject(value);
            transientActorObjects.Clear();
            ClearTransientCitizens();
            GeneratedTransientActorCount = 0;
            GeneratedActorCount = fixedGeneratedActorCount + GeneratedDynamicActorCount;
        }

        /// <summary>
        /// Requires a generated root, removes every dynamic and transient object, then returns the
        /// remaining plan-generated actors and interactions to their start state.
        /// </summary>
        public void ResetGeneratedRuntimeState()
        {
            if (GeneratedRoot == null) throw new System.InvalidOperationException("Population compiler has no generated root to reset.");
            ClearDynamicActors();
            ClearTransientRuntimeObjects();
            // DestroyOwnedObject has already detached the removed objects from GeneratedRoot, so
            // this search finds only the actors that remain even though Unity's Destroy waits
            // until later in the frame.
            foreach (var runtime in GeneratedRoot.GetComponentsInChildren<ArenaPopulationActorRuntime>(true))
            {
                // Reactivates actors that were hidden during play, then resets each one with the
                // current frozen setting.
                runtime.gameObject.SetActive(true);
                runtime.ResetActor(SimulationStartsFrozen);
            }
            foreach (var interaction in GeneratedRoot.GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true))
                interaction.ResetInteraction();
            // Only the random loot counter is zeroed; the other counters and Result keep their
            // values.
            RandomLootGenerationEvents = 0;
        }

        /// <summary>
        /// Null is ignored. The object is deactivated and unparented immediately, because
        /// Object.Destroy takes effect only later in the frame; without this it would still be
        /// visible and found by GetComponentsInChildren until then.
        /// </summary>
        private static void DestroyOwnedObject(GameObject value)
        {
            if (value == null) return;
            value.SetActive(false);
            value.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(value);
        }

        /// <summary>
        /// Builds one actor: an inactive root at its map position, a billboard quad, optional
        /// hidden weapon and shield overlays, a collision capsule and an actor runtime filled from
        /// the instance and its resolved profile. The root is activated last.
        /// </summary>
        private GameObject CreateActor(Transform parent, ArenaActorInstance instance)
        {
            string visualId = string.IsNullOrWhiteSpace(instance.PresentationSourceAssetId) ? instance.SourceRecordId : instance.PresentationSourceAssetId;
            // The humanoid binding is used only for humanoid-class actors whose resolver ID
            // matches and whose authority status starts with the exact-selector prefix; in every
            // other case the catalog resolves the visual by ID.
            var humanoid = instance.ActorKind == "HUMANOID_CLASS" &&
                           instance.PresentationResolverId == "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01" &&
                           instance.PresentationAuthorityStatus.StartsWith("SOURCE_SELECTOR_EXACT", System.StringComparison.Ordinal)
                ? AssetCatalog.ResolveHumanoidPresentationRuntimeBinding(instance)
                : null;
            var visual = humanoid?.Anchor.Visual ?? AssetCatalog.Resolve(visualId);
            // The profile is resolved against the stable ID of the visual actually chosen, which
            // is the humanoid anchor's visual when a binding exists.
            var profile = AssetCatalog.ResolveActorProfile(instance, visual.StableVisualId);
            var initial = visual.Direction1.FirstOrDefault() ?? throw new System.InvalidOperationException(
                "Actor visual has no initial frame: " + instance.SourceRecordId);
            var actor = new GameObject("ENTITY__" + instance.StableInstanceId);
            actor.transform.SetParent(parent, false);
            actor.transform.localPosition = MapLocalPosition(instance.Cell, instance.SubcellPosition,
                instance.Elevation);
            // The root stays inactive while it is built. Unity runs Awake and OnEnable of
            // components added to an inactive object only when it is activated, so the runtime
            // sees all of the fields set below.
            actor.SetActive(false);
            var primary = CreateQuad(actor.transform, "VISUAL__" + instance.StableInstanceId,
                0f, 0f, 0f, initial, visual, sourceAnimated: true);
            primary.name = "VISUAL__" + instance.StableInstanceId;
            // The sorting orders stack the layers with the body at 0, the weapon at 1 and the
            // shield at 2; both overlays start hidden.
            primary.GetComponent<MeshRenderer>().sortingOrder = 0;
            GameObject weaponOverlay = null, shieldOverlay = null;
            var weaponBinding = humanoid?.AttackWeaponOverlay;
            if (weaponBinding != null)
            {
                var overlayInitial = weaponBinding.Visual.Direction1[0];
                weaponOverlay = CreateQuad(actor.transform, "WEAPON_OVERLAY__" + instance.StableInstanceId,
                    0f, 0f, 0f, overlayInitial, weaponBinding.Visual, sourceAnimated: true);
                weaponOverlay.GetComponent<MeshRenderer>().sortingOrder = 1;
                weaponOverlay.SetActive(false);
            }
            var shieldBinding = humanoid?.ShieldOverlay;
            if (shieldBinding != null)
            {
                var overlayInitial = shieldBinding.Visual.Direction1[0];
                shieldOverlay = CreateQuad(actor.transform, "SHIELD_OVERLAY__" + instance.StableInstanceId,
                    0f, 0f, 0f, overlayInitial, shieldBinding.Visual, sourceAnimated: true);
                shieldOverlay.GetComponent<MeshRenderer>().sortingOrder = 2;
                shieldOverlay.SetActive(false);
            }
            // The capsule is added after the quads, and CreateQuad has removed each quad's own
            // collider, so this controller is the actor's only collider.
            ConfigurePopulationCollision(actor.AddComponent<CharacterController>());
            var runtime = actor.AddComponent<ArenaPopulationActorRuntime>();
            runtime.CoordinateMapRoot = RequireCoordinateMapRoot();
            runtime.StableInstanceId = instance.StableInstanceId;
            runtime.SourceRecordId = instance.SourceRecordId;
            runtime.ActorTemplateId = instance.ActorTemplateId;
            runtime.ActivationState = instance.ActivationState;
            runtime.HostilityFaction = instance.HostilityFaction;
            runtime.SourceProfileBound = true;
            runtime.SourceSpeedRaw = profile.SpeedRaw;
            runtime.SourceMaximumHealth = profile.MaximumHealth;
            runtime.SourceDamageMinimumInclusive = profile.DamageMinimumInclusive;
            runtime.SourceDamageMaximumExclusive = profile.DamageMaximumExclusive;
            runtime.SourceOriginalDynamicActorType = profile.OriginalDynamicActorType;
            runtime.SourceExperienceReward = profile.SourceExperienceReward;
            runtime.SourceLevelRaw = profile.LevelRaw;
            runtime.SourceAgilityRaw = profile.AgilityRaw;
            runtime.SourceRaceId = profile.RaceId;
            runtime.SourceGeneratedEquipment = instance.FixedEquipmentItems;
            runtime.SourceGeneratedGoldAmount = instance.GeneratedGoldAmount;
            runtime.Visual = visual;
            runtime.PrimaryPresentationObject = primary;
            runtime.HumanoidPresentation = humanoid;
            runtime.HumanoidWeaponOverlayObject = weaponOverlay;
            runtime.HumanoidShieldOverlayObject = shieldOverlay;
            runtime.SimulationFrozen = SimulationStartsFrozen;
            // Projection starts while the root is still inactive and after every field is set, so
            // it works from the complete source profile.
            runtime.InitializeRuntimeProjection();
            actor.SetActive(true);
            return actor;
        }

        /// <summary>
        /// Builds one citizen. It is placed from raw Arena unit coordinates rather than a cell and
        /// subcell, and it has both its living and corpse visuals resolved up front. It carries a
        /// CitizenNpc interaction with no original entity index.
        /// </summary>
        private GameObject CreateCitizen(Transform parent, ArenaCitizenStateV01 state, float elevation)
        {
            var living = AssetCatalog.Resolve(state.Identity.PresentationSourceAssetId);
            var corpse = AssetCatalog.Resolve("DEADBODY.IMG");
            var initial = living.Direction1.FirstOrDefault() ?? throw new System.InvalidOperationException(
                "Citizen visual has no initial frame: " + state.Identity.PresentationSourceAssetId);
            var root = new GameObject("CITIZEN__" + state.Identity.StableCitizenId);
            root.transform.SetParent(parent, false);
            root.transform.localPosition = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityMapLocal(state.X, state.Y, elevation);
            // Deactivated during setup for the same reason as in CreateActor, so the citizen
            // runtime sees its state and visuals when it first becomes active.
            root.SetActive(false);
            var visual = CreateQuad(root.transform, "VISUAL__" + state.Identity.StableCitizenId, 0f, 0f, 0f, initial, living, sourceAnimated: true);
            visual.name = "VISUAL__" + state.Identity.StableCitizenId;
            ConfigurePopulationCollision(root.AddComponent<CharacterController>());
            var interaction = root.AddComponent<ArenaPopulationInteractionRuntime>();
            interaction.StableInstanceId = state.Identity.StableCitizenId;
            interaction.SourceRecordId = state.Identity.PresentationSourceAssetId;
            interaction.RuntimeAction = "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01";
            interaction.SemanticRole = "ORDINARY_TRANSIENT_CITIZEN";
            interaction.OriginalEntityIndex = -1;
            interaction.Kind = ArenaPopulationInteractionKind.CitizenNpc;
            var citizen = root.AddComponent<ArenaCitizenRuntimeV01>();
            citizen.CoordinateMapRoot = RequireCoordinateMapRoot();
            citizen.State = state;
            citizen.LivingVisual = living;
            citizen.CorpseVisual = corpse;
            citizen.SimulationFrozen = SimulationStartsFrozen;
            citizen.InitializeProjection();
            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Gives an entity a textured billboard when a visual resolves, or an empty placeholder at
        /// the same position when none does, and then attaches an interaction whose kind follows
        /// from the runtime action.
        /// </summary>
        private void CreateEntity(Transform parent, ArenaEntityInstance instance)
        {
            GameObject go;
            bool deferredQuestItem = string.Equals(instance.RuntimeAction, "QUEST_ITEM_ANCHOR_INTERACTION_V01", System.StringComparison.Ordinal);
            bool exists = AssetCatalog.TryResolve(instance.SourceRecordId, out var visual);
            // Quest item anchors without their own visual fall back to the "EQUIPMEN.IMG" visual.
            if ((!exists || visual == null) && deferredQuestItem)
                exists = AssetCatalog.TryResolve("EQUIPMEN.IMG", out visual);
            // A palace ruler anchor must have a visual; it is the only role here that throws
            // instead of getting a placeholder.
            if ((!exists || visual == null) && instance.SemanticRole == "PALACE_RULER_NPC_ANCHOR")
                throw new System.InvalidOperationException("PALACE_RULER_PRESENTATION_REQUIRED:" + instance.SourceRecordId);
            if (exists && visual != null)
            {
                var first = visual.Direction1.FirstOrDefault() ?? throw new System.InvalidOperationException(
                    "Source NPC visual has no frame: " + instance.SourceRecordId);
                var local = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
                // Only records supported by the fixed NPC animation runtime get animated height
                // and that animation component; others use the static height rule.
                bool fixedAnimated = ArenaFixedNpcAnimationRuntimeV01.Supports(instance.SourceRecordId);
                go = CreateQuad(parent, instance.StableInstanceId, local.x, local.y, local.z, first,
                    visual, sourceAnimated: fixedAnimated);
                if (fixedAnimated)
                {
                    var animation = go.AddComponent<ArenaFixedNpcAnimationRuntimeV01>();
                    animation.Initialize(go.GetComponent<MeshRenderer>(), visual, instance.SourceRecordId);
                }
                // The box is a trigger with a 0.1-deep face, so it detects overlaps without
                // blocking movement.
                var triggerCollider = go.AddComponent<BoxCollider>();
                triggerCollider.isTrigger = true;
                triggerCollider.size = new Vector3(0.6f, 1f, 0.1f);
                GeneratedVisibleEntityCount++;
            }
            else
            {
                go = new GameObject("ENTITY__" + instance.StableInstanceId);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = MapLocalPosition(instance.Cell, instance.SubcellPosition,
                    instance.Elevation);
                GeneratedDeferredEntityPresentationCount++;
            }
            var interaction = go.AddComponent<ArenaPopulationInteractionRuntime>();
            interaction.StableInstanceId = instance.StableInstanceId;
            interaction.SourceRecordId = instance.SourceRecordId;
            interaction.RuntimeAction = instance.RuntimeAction;
            interaction.SemanticRole = instance.SemanticRole;
            // Both the entity index and the item ID take the original entity index, with -1
            // standing for none.
            interaction.OriginalEntityIndex = instance.OriginalEntityIndex ?? -1;
            interaction.SourceLevelIndex = instance.Level;
            interaction.SourceCellX = instance.Cell.X;
            interaction.SourceCellY = instance.Cell.Y;
            interaction.SourceItemId = instance.OriginalEntityIndex ?? -1;
            // The kind is chosen in this order: quest anchor, then service NPC, then citizen, then
            // trigger hook. A service action whose role does not resolve falls through to
            // TriggerHook.
            if (deferredQuestItem)
            {
                interaction.Kind = ArenaPopulationInteractionKind.QuestItemAnchor;
                interaction.InventoryBackendPresent = true;
            }
            else if (string.Equals(instance.RuntimeAction, "SERVICE_INTERACTION_FOUNDATION_V01", System.StringComparison.Ordinal) &&
                     ArenaServiceNpcAuthorityV01.TryResolve(instance.SemanticRole, out var serviceBinding))
            {
                interaction.Kind = ArenaPopulationInteractionKind.ServiceNpc;
                interaction.ServiceFamily = serviceBinding.Family;
                interaction.ServiceProfileId = serviceBinding.ServiceProfileId;
            }
            else if (string.Equals(instance.RuntimeAction, "CITIZEN_DIALOGUE_PRODUCT_BRIDGE_V01", System.StringComparison.Ordinal))
                interaction.Kind = ArenaPopulationInteractionKind.CitizenNpc;
            else
                interaction.Kind = ArenaPopulationInteractionKind.TriggerHook;
        }

        /// <summary>
        /// Containers get a non-trigger box 1 by 1 by 0.1, so unlike entities and items they block
        /// movement. Treasure piles and equipment remnants are marked to hide once looted, and an
        /// empty RuntimeContents array marks the container empty from the start.
        /// </summary>
        private void CreateContainer(Transform parent, ArenaContainerInstance instance)
        {
            var visual = AssetCatalog.Resolve(instance.SourceRecordId);
            var tex = visual.Direction1.FirstOrDefault() ?? throw new System.InvalidOperationException(
                "Container visual has no frame: " + instance.SourceRecordId);
            var local = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
            var go = CreateQuad(parent, instance.StableInstanceId, local.x, local.y, local.z, tex, visual);
            var collider = go.AddComponent<BoxCollider>();
            collider.size = new Vector3(1f, 1f, 0.1f);
            var interaction = go.AddComponent<ArenaPopulationInteractionRuntime>();
            interaction.StableInstanceId = instance.StableInstanceId;
            interaction.SourceRecordId = instance.SourceRecordId;
            interaction.Kind = ArenaPopulationInteractionKind.Container;
            interaction.HideWhenLooted = instance.ContainerFamilyId is "ARENA-CONTAINER-TREASURE-PILE-V01" or "ARENA-CONTAINER-EQUIPMENT-REMNANT-V01";
            interaction.LootAuthorityStatus = instance.LootAuthorityStatus;
            interaction.LootTableReference = instance.LootTableReference ?? "";
            interaction.InventoryBackendPresent = true;
            interaction.IsEmpty = instance.RuntimeContents.Length == 0;
        }

        /// <summary>
        /// Fixed items get a small trigger sphere of radius 0.14 for pickup. A missing door key ID
        /// becomes -1.
        /// </summary>
        private void CreateFixedItem(Transform parent, ArenaFixedItemInstance instance)
        {
            var visual = AssetCatalog.Resolve(instance.SourceRecordId);
            var tex = visual.Direction1.FirstOrDefault() ?? throw new System.InvalidOperationException(
                "Fixed item visual has no frame: " + instance.SourceRecordId);
            var local = MapLocalPosition(instance.Cell, instance.SubcellPosition, instance.Elevation);
            var go = CreateQuad(parent, instance.StableInstanceId, local.x, local.y, local.z, tex, visual);
            var collider = go.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            collider.radius = 0.14f;
            var interaction = go.AddComponent<ArenaPopulationInteractionRuntime>();
            interaction.StableInstanceId = instance.StableInstanceId;
            interaction.SourceRecordId = instance.SourceRecordId;
            interaction.Kind = ArenaPopulationInteractionKind.FixedItem;
            interaction.InventoryBackendPresent = true;
            interaction.ItemId = instance.ItemId;
            interaction.DoorKeyId = instance.DoorKeyId ?? -1;
        }

        /// <summary>
        /// Creates a billboard quad whose bottom edge sits at bottomY. For example, a static
        /// 64-pixel-tall texture at WorldScale 1 is 0.5 units high and centred 0.25 above bottomY.
        /// </summary>
        private static GameObject CreateQuad(Transform parent, string id, float x, float bottomY, float z,
            Texture2D texture, ArenaPopulationVisualBindingV01 visual, bool sourceAnimated = false)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = "ENTITY__" + id;
            go.transform.SetParent(parent, false);
            // The primitive's built-in collider is removed so callers decide which collider, if
            // any, the object gets.
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            float width = ArenaPopulationVisualGeometryV01.Width(texture, visual);
            float height = sourceAnimated
                ? ArenaPopulationVisualGeometryV01.AnimatedHeight(texture, visual)
                : texture.height / 128f * visual.WorldScale;
            go.transform.localPosition = new Vector3(x, bottomY + height * 0.5f, z);
            go.transform.localScale = new Vector3(width, height, 1f);
            var renderer = go.GetComponent<MeshRenderer>();
            // The material is shared by reference. A texture is written into it only when it has
            // none, so the first texture assigned becomes the main texture for every quad that
            // shares that material.
            renderer.sharedMaterial = visual.BaseMaterial;
            if (visual.BaseMaterial != null && visual.BaseMaterial.mainTexture == null)
                visual.BaseMaterial.mainTexture = texture;
            go.AddComponent<ArenaPopulationBillboardRuntime>();
            return go;
        }

        /// <summary>
        /// Uses the assigned root, otherwise caches the generated root of a
        /// NormalizedMapUnityGenerator on this GameObject, and throws the error code when neither
        /// exists.
        /// </summary>
        private Transform RequireCoordinateMapRoot()
        {
            CoordinateMapRoot ??= GetComponent<NormalizedMapUnityGenerator>()?.GeneratedRoot;
            return CoordinateMapRoot ?? throw new System.InvalidOperationException(
                "POPULATION_COORDINATE_MAP_ROOT_REQUIRED");
        }

        /// <summary>
        /// Converts a canonical cell, its fractional subcell offset and an elevation into a
        /// position local to the coordinate map root.
        /// </summary>
        private static Vector3 MapLocalPosition(ArenaPopulationCell cell, ArenaPopulationSubcell subcell,
            float elevation) => ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityMapLocal(
                cell.X, cell.Y, subcell.X, subcell.Y, elevation);
    }
}
