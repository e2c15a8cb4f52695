/*
 * Builds map content into hidden staging owners and then makes exactly one map live. The content
 * is either a normalized map package read from one of two package stores (regular and quest) or,
 * when the direct-source runtime is active, a product from its runtime map provider. A load
 * resolves the level and arrival, prepares a new generator and population compiler under an
 * inactive owner, and then commits it. The commit swaps which roots are active, writes persistent
 * state, places the player, and releases the departing generator. A failed commit is rolled back
 * from a JSON snapshot of the world state. The startup map lives on the component's own generator
 * and is adopted in place instead of being staged. After every commit the children of this
 * component must hold exactly one active generated root, one active population root and one active
 * environment profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// Loads normalized map packages into staged generator and population owners
    /// and commits exactly one of them as the active map.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaProductionMapLoaderV01 : MonoBehaviour
    {
        /// <summary>
        /// Catalog id that direct-source mode asks the runtime map provider for at startup, and the
        /// value BootstrapMapId reports while that mode is active.
        /// </summary>
        public const string DirectBootstrapMapId = "ARENA-MAP-STARTING-DUNGEON-0001";
        public const string RuntimeId = "ARENA_PRODUCTION_MAP_LOADER_V01";
        /// <summary>
        /// Size of each work step passed to the bootstrap generator and population compiler; every
        /// MoveNext of their enumerators counts as one batch.
        /// </summary>
        public const int DirectBootstrapWorkBatchSize = 8;
        /// <summary>
        /// After this many batches the bootstrap preparation yields a frame, so with a value of 2 a
        /// run of five steps yields after the second and fourth, then once more for the fifth.
        /// </summary>
        public const int DirectBootstrapMaxBatchesPerFrame = 2;
        /// <summary>
        /// Relative root given to the quest package store in Awake, and the key used to find an
        /// existing quest store among the children.
        /// </summary>
        public const string QuestPackageRelativeRoot = "ArenaQuestMapsV01";
        /// <summary>
        /// Prefix that routes a map id to QuestPackageStore instead of PackageStore; the match is
        /// ordinal and case-sensitive.
        /// </summary>
        public const string QuestMapIdPrefix = "ARENA-MAP-QUEST-";
        public const string QuestImperialPalaceMapId = "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
        public const string QuestImperialPalaceLocationId = "ARENA-LOCATION-IMPERIAL-PALACE";

        /// <summary>
        /// Shared snake_case options for manifest and package parsing and for the world-state
        /// snapshot round trip, so a clone reads back under the same property names it was written
        /// with.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        /// <summary>
        /// Hosts the startup map. It is also the template whose configuration is copied into every
        /// staged generator, so staging fails without it.
        /// </summary>
        public NormalizedMapUnityGenerator BootstrapGenerator;
        public ArenaPopulationCompilerRuntimeV01 BootstrapPopulationCompiler;
        /// <summary>
        /// Receives the active generator, population and persistent state on each commit, and
        /// supplies player state when the current map is captured.
        /// </summary>
        public ArenaStartingDungeonPlayableController PlayableController;
        public ArenaProductionMapPackageStoreV01 PackageStore;
        /// <summary>
        /// Separate store for quest maps; Awake rejects it if it is the same component as
        /// PackageStore.
        /// </summary>
        public ArenaProductionMapPackageStoreV01 QuestPackageStore;
        /// <summary>
        /// Transform moved onto the arrival floor; when null, PlacePlayer reports no placement, and
        /// the revalidation entry points throw.
        /// </summary>
        public Transform PlayerRoot;
        /// <summary>
        /// Serialized package and manifest text used for the bootstrap only when the direct-source
        /// runtime is inactive.
        /// </summary>
        public TextAsset BootstrapPackage;
        public TextAsset BootstrapManifest;
        /// <summary>
        /// The generator whose root is the live map. Awake starts it as BootstrapGenerator;
        /// UnloadCurrent and fail-closed retirement set it to null.
        /// </summary>
        public NormalizedMapUnityGenerator CurrentGenerator;
        public ArenaPopulationCompilerRuntimeV01 CurrentPopulationCompiler;
        /// <summary>
        /// Kept here so that generators built or restored later can be bound to the same sinks as
        /// the live one.
        /// </summary>
        private IArenaMapTransitionActivationSinkV01 transitionActivationSink;
        private IArenaWildernessGateActivationSinkV01 wildernessGateActivationSink;
        /// <summary>
        /// Cached direct-source bootstrap product. It is filled once by
        /// EnsureDirectBootstrapPackage and cleared only by fail-closed retirement, which forces a
        /// fresh provider lookup.
        /// </summary>
        private ArenaRuntimeMapProductV01 directBootstrapProduct;

        /// <summary>
        /// The setter pushes the new sink into the transition runtimes that already exist. Staged
        /// generators are bound from the field during preparation instead.
        /// </summary>
        public IArenaMapTransitionActivationSinkV01 TransitionActivationSink
        {
            get { return transitionActivationSink; }
            set
            {
                transitionActivationSink = value;
                if (CurrentGenerator != null)
                {
                    BindTransitionActivationSinks(CurrentGenerator, transitionActivationSink);
                }
                // The inequality keeps the bootstrap from being bound twice when it is also the
                // current map.
                if (BootstrapGenerator != null && BootstrapGenerator != CurrentGenerator)
                {
                    BindTransitionActivationSinks(BootstrapGenerator, transitionActivationSink);
                }
            }
        }

        /// <summary>
        /// Same rebinding as the transition sink, but it walks the wilderness gate components under
        /// each generated root.
        /// </summary>
        public IArenaWildernessGateActivationSinkV01 WildernessGateActivationSink
        {
            get { return wildernessGateActivationSink; }
            set
            {
                wildernessGateActivationSink = value;
                if (CurrentGenerator != null)
                {
                    BindWildernessGateActivationSinks(CurrentGenerator, wildernessGateActivationSink);
                }
                if (BootstrapGenerator != null && BootstrapGenerator != CurrentGenerator)
                {
                    BindWildernessGateActivationSinks(
                        BootstrapGenerator,
                        wildernessGateActivationSink);
                }
            }
        }

        /// <summary>
        /// Result of the last successful commit or adoption; retirement of an active bootstrap
        /// resets it to null.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LastResult;
        /// <summary>
        /// The same progress instance is mutated and republished throughout one preparation pass,
        /// so holders of the reference see its later stages too.
        /// </summary>
        public ArenaDirectBootstrapPreparationProgressV01 LastDirectBootstrapPreparation;
        public int CompletedLoads;
        public int CompletedUnloads;
        public int FailedLoads;
        /// <summary>
        /// Estimated object count of the live map; see EstimatedRuntimeObjectCount for the formula.
        /// </summary>
        public int RuntimeMapObjects;
        /// <summary>
        /// Count of active roots beyond the one expected; a commit throws unless this is zero.
        /// </summary>
        public int UnloadResidueCount;
        public string CurrentMapId = "";
        public string CurrentLocationId = "";
        public string CurrentLevelId = "";
        public string LastDevelopmentArrivalSupportRecord = "";

        /// <summary>
        /// In store mode this resolves the bootstrap package, which may parse the serialized text
        /// through the generator, so the getter throws when the bootstrap inputs are missing.
        /// </summary>
        public string BootstrapMapId
        {
            get
            {
                RequirePublicDirectSourceBoot();
                return ArenaDirectSourceRuntimeV01.Active
                    ? DirectBootstrapMapId
                    : ResolveBootstrapPackage().Identity.MapId;
            }
        }

        /// <summary>
        /// These three counts rescan every child component, including inactive ones, on each read.
        /// </summary>
        public int DevelopmentLifecycleGeneratedRootCount =>
            CountActiveGeneratedRoots();

        public int DevelopmentLifecyclePopulationOwnerCount =>
            CountActivePopulationRoots();

        public int DevelopmentLifecycleEnvironmentOwnerCount =>
            CountActiveEnvironmentProfiles();

        /// <summary>
        /// Reports the last load's result word; without one, an empty CurrentMapId reads as IDLE
        /// and any other value as ACTIVE_NO_RESULT.
        /// </summary>
        public string DevelopmentLifecycleLoaderState =>
            LastResult?.Result
            ?? (string.IsNullOrWhiteSpace(CurrentMapId) ? "IDLE" : "ACTIVE_NO_RESULT");

        /// <summary>
        /// Empty when the current generator's compiler is not the V02 type or has not yet built a
        /// plan.
        /// </summary>
        public string DevelopmentLifecycleEnvironmentPolicyIdentity =>
            (CurrentGenerator?.PresentationCompiler as ArenaMapPresentationCompilerV02)
                ?.LastPlan?.EnvironmentProfileId ?? "";

        /// <summary>
        /// Checks only that both roots exist and both halves reported PASS; whether they match the
        /// current product is checked separately by RequireDirectBootstrapPreparedIdentity.
        /// </summary>
        public bool DirectBootstrapReady =>
            BootstrapGenerator?.GeneratedRoot != null &&
            BootstrapPopulationCompiler?.GeneratedRoot != null &&
            string.Equals(
                BootstrapGenerator.LastReport?.Result,
                "PASS",
                StringComparison.Ordinal) &&
            string.Equals(
                BootstrapPopulationCompiler.Result,
                "PASS",
                StringComparison.Ordinal);

        /// <summary>
        /// Every public entry point passes through this boot guard before touching map state.
        /// </summary>
        private static void RequirePublicDirectSourceBoot()
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
        }

        /// <summary>
        /// Fills missing references from this GameObject. In store mode it also creates any missing
        /// stores, and it can generate the bootstrap synchronously when the hydrated store is
        /// active.
        /// </summary>
        private void Awake()
        {
            RequirePublicDirectSourceBoot();
            // The `is null` checks test only the C# reference, so a serialized reference to a
            // destroyed component is kept as it is. The quest-store check further down uses
            // Unity's overloaded equality instead.
            if (BootstrapGenerator is null)
            {
                BootstrapGenerator = GetComponent<NormalizedMapUnityGenerator>();
            }

            if (BootstrapPopulationCompiler is null)
            {
                BootstrapPopulationCompiler = GetComponent<ArenaPopulationCompilerRuntimeV01>();
            }

            if (PlayableController is null)
            {
                PlayableController = GetComponent<ArenaStartingDungeonPlayableController>();
            }
            // Registers this loader with the hydrated asset layer before any store or generation
            // work runs.
            ArenaHydratedMapAssetsV01.BindProductionLoader(this);

            // Package stores are used only outside direct-source mode; in that mode maps come from
            // the runtime map provider.
            if (!ArenaDirectSourceRuntimeV01.Active)
            {
                if (PackageStore is null)
                {
                    PackageStore = GetComponent<ArenaProductionMapPackageStoreV01>();
                }

                // Falls back to adding a new store component when none is found on this object.
                if (PackageStore is null)
                {
                    PackageStore = gameObject.AddComponent<ArenaProductionMapPackageStoreV01>();
                }

                if (QuestPackageStore is null)
                {
                    // Searches inactive children too, skips the main store, and accepts only a
                    // store whose relative root already names the quest folder.
                    QuestPackageStore = GetComponentsInChildren<ArenaProductionMapPackageStoreV01>(true)
                        .FirstOrDefault(value => value != PackageStore &&
                            string.Equals(
                                value.RelativeRoot,
                                QuestPackageRelativeRoot,
                                StringComparison.Ordinal));
                }

                if (QuestPackageStore == null)
                {
                    // Creates a dedicated child owner for the quest store; SetParent with false
                    // keeps the new object's local transform unchanged.
                    GameObject questStoreOwner = new GameObject(
                        "RUNTIME_QUEST_MAP_PACKAGE_STORE_V01");
                    questStoreOwner.transform.SetParent(transform, false);
                    QuestPackageStore = questStoreOwner
                        .AddComponent<ArenaProductionMapPackageStoreV01>();
                }

                // An inspector assignment could point both fields at one component; sharing it
                // would mix quest and regular maps in one root.
                if (QuestPackageStore == PackageStore)
                {
                    throw new InvalidOperationException(
                        "QUEST_MAP_PACKAGE_STORE_MUST_BE_INDEPENDENT");
                }

                // Forces the quest root even on a store that was assigned in the inspector with a
                // different root.
                QuestPackageStore.RelativeRoot = QuestPackageRelativeRoot;
            }

            // Defaulting the current owners to the bootstrap lets the sink setters and
            // CaptureCurrentState act on the startup map before any explicit load.
            if (CurrentGenerator is null)
            {
                CurrentGenerator = BootstrapGenerator;
            }

            if (CurrentPopulationCompiler is null)
            {
                CurrentPopulationCompiler = BootstrapPopulationCompiler;
            }

            // Generates the bootstrap synchronously only in hydrated store mode, and only when one
            // of the two roots is still missing.
            if (ArenaRuntimeContentRootV01.HydratedStoreActive &&
                !ArenaDirectSourceRuntimeV01.Active &&
                (BootstrapGenerator?.GeneratedRoot == null ||
                 BootstrapPopulationCompiler?.GeneratedRoot == null))
            {
                EnsureHydratedBootstrapGenerated();
            }

            // Population placement is resolved against the map root, so the link is refreshed
            // whenever the map root exists.
            if (BootstrapPopulationCompiler != null && BootstrapGenerator?.GeneratedRoot != null)
            {
                BootstrapPopulationCompiler.CoordinateMapRoot = BootstrapGenerator.GeneratedRoot;
            }
        }

        /// <summary>
        /// Generates the bootstrap map and population synchronously from the resolved package. Each
        /// half is built only if its root is missing, and the method throws unless both end in
        /// PASS.
        /// </summary>
        private void EnsureHydratedBootstrapGenerated()
        {
            EnsureDirectBootstrapPackage();
            // A cached direct product replaces the serialized package and manifest as input, so
            // those assets are then not required.
            bool directProductBootstrap = directBootstrapProduct != null;
            if (BootstrapGenerator == null || BootstrapPopulationCompiler == null ||
                (!directProductBootstrap &&
                 (BootstrapPackage == null || BootstrapManifest == null)))
            {
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_GENERATION_INPUTS_REQUIRED");
            }
            // A population root without a map root has nothing to position against, so that state
            // is rejected before any work.
            if (BootstrapGenerator.GeneratedRoot == null &&
                BootstrapPopulationCompiler.GeneratedRoot != null)
            {
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_WITHOUT_MAP_ROOT");
            }
            // In direct mode, automatic generation is switched off so the components cannot build
            // on their own, and the asset layer is bound to this generator.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                BootstrapGenerator.GenerateOnAwake = false;
                BootstrapPopulationCompiler.GenerateOnAwake = false;
                ArenaHydratedMapAssetsV01.BindGenerator(BootstrapGenerator);
            }

            ArenaNormalizedMapPackage package = ResolveBootstrapPackage();
            string packageJson = ResolveBootstrapPackageJson();
            // Single throws unless the package marks exactly one level as the starting level.
            string activeLevelId = package.Levels.Single(value => value.IsStartingLevel).LevelId;
            if (BootstrapGenerator.GeneratedRoot == null)
            {
                NormalizedMapGenerationReport generationReport = BootstrapGenerator
                    .GeneratePackage(package, packageJson, activeLevelId);
                if (!string.Equals(
                        generationReport.Result,
                        "PASS",
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "HYDRATED_BOOTSTRAP_MAP_GENERATION_FAILED:" + generationReport.Result);
                }
            }
            // The population catalog must come from the active hydrated store; a null result
            // aborts before population generation.
            BootstrapPopulationCompiler.AssetCatalog =
                ArenaHydratedPopulationAssetsV01.LoadForActiveStore()
                ?? throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_CATALOG_REQUIRED");
            BootstrapPopulationCompiler.CoordinateMapRoot = BootstrapGenerator.GeneratedRoot;
            if (BootstrapPopulationCompiler.GeneratedRoot == null)
            {
                BootstrapPopulationCompiler.GenerateFromNormalizedMap(package, activeLevelId);
            }
            // The result is checked even when the population root already existed, so an earlier
            // failed build is reported here too.
            if (!string.Equals(
                    BootstrapPopulationCompiler.Result,
                    "PASS",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_GENERATION_FAILED:"
                    + BootstrapPopulationCompiler.Result);
            }
        }

        /// <summary>
        /// A JSON literal null deserializes to a null reference, and that case is turned into an
        /// exception here.
        /// </summary>
        public static ArenaMapPackageManifestV01 ParseManifest(string json)
        {
            return JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(
                       json,
                       JsonOptions)
                   ?? throw new InvalidOperationException("Map package manifest deserialized to null.");
        }

        public static ArenaNormalizedMapPackage ParsePackage(string json)
        {
            return JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(json, JsonOptions)
                   ?? throw new InvalidOperationException(
                       "Normalized map package deserialized to null.");
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text and writes them as lowercase hex: 32 bytes become 64
        /// characters, and a byte of 10 becomes "0a". This is the only form ResolvePackageSha256
        /// accepts.
        /// </summary>
        public static string PackageSha256(string json)
        {
            using var sha = SHA256.Create();
            byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Blank ids never match. The comparison reads BootstrapMapId, so it runs the boot guard
        /// and may resolve the bootstrap package.
        /// </summary>
        public bool IsBootstrapMap(string mapId)
        {
            return !string.IsNullOrWhiteSpace(mapId) &&
                string.Equals(mapId, BootstrapMapId, StringComparison.Ordinal);
        }

        public static bool IsQuestMap(string mapId) =>
            !string.IsNullOrWhiteSpace(mapId) &&
            mapId.StartsWith(QuestMapIdPrefix, StringComparison.Ordinal);

        /// <summary>
        /// In direct mode the provider alone decides, so the bootstrap shortcut below is reached
        /// only in store mode.
        /// </summary>
        public bool HasRegisteredMap(string mapId)
        {
            RequirePublicDirectSourceBoot();
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                return ArenaDirectSourceRuntimeV01.RuntimeMapProvider.CanProvide(mapId);
            }
            if (IsBootstrapMap(mapId))
            {
                return true;
            }

            // Quest ids go to the quest store and all other ids to the main store; a missing store
            // reports false instead of throwing.
            ArenaProductionMapPackageStoreV01 store = IsQuestMap(mapId)
                ? QuestPackageStore
                : PackageStore;
            return store != null && store.HasMap(mapId);
        }

        /// <summary>
        /// Loads a registered map at its starting level and places the player at the named
        /// arrival anchor; installing the simulation requires the complete runtime bindings.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LoadRegisteredMap(
            ArenaWorldRuntimeStateV01 world,
            string mapId,
            string arrivalAnchorId,
            long sessionId,
            long worldInstanceGenerationId,
            long mapGenerationId,
            bool restoreExistingState,
            bool installSimulation)
        {
            // Forwards with the starting level, no explicit point and placement on; the
            // installSimulation flag becomes requireCompleteRuntimeBindings.
            return LoadRegisteredMap(world, mapId, null, arrivalAnchorId, null, sessionId,
                worldInstanceGenerationId, mapGenerationId, restoreExistingState, true, installSimulation);
        }

        /// <summary>
        /// Resolves which level and arrival to use, builds a load request, and then runs the
        /// direct-product or stored-package load. Any validation failure throws before staging
        /// begins.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LoadRegisteredMap(
            ArenaWorldRuntimeStateV01 world,
            string mapId,
            string requestedLevelId,
            string requestedArrivalId,
            ArenaMapPositionV01? explicitArrivalPoint,
            long gameSessionGenerationId,
            long worldGenerationId,
            long mapGenerationId,
            bool restoreExistingState,
            bool placePlayerAtArrival,
            bool requireCompleteRuntimeBindings = true,
            string suppressTransitionCellIdOverride = null,
            IReadOnlyDictionary<string, string> initialTerrainMutations = null)
        {
            RequirePublicDirectSourceBoot();
            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            // The bootstrap takes its own path: the requested level, arrival id and suppression
            // override are not forwarded, and an explicit point is rejected.
            if (IsBootstrapMap(mapId))
            {
                if (explicitArrivalPoint != null)
                {
                    throw new InvalidOperationException(
                        "BOOTSTRAP_EXPLICIT_CELL_ROUTE_NOT_SUPPORTED");
                }

                return AdoptBootstrap(
                    world,
                    gameSessionGenerationId,
                    worldGenerationId,
                    mapGenerationId,
                    restoreExistingState,
                    placePlayerAtArrival,
                    initialTerrainMutations: initialTerrainMutations);
            }

            // Activation also binds and validates the atomic map-content product.
            // Serialized V01 packages continue through the existing persistent store.
            ArenaRuntimeMapProductV01 directProduct = null;
            // These four values are filled by exactly one of the two branches below; the direct
            // branch also keeps the product for the final dispatch.
            ArenaNormalizedMapPackage package;
            ArenaMapPackageManifestV01 manifest;
            string packageJson;
            string packageSha256;
            // Trace markers bracket product generation so that a failure is recorded at this
            // stage.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                ArenaSettlementTransitionTraceV01.Enter(
                    "04 DESTINATION_MAP_PRODUCT_GENERATION");
                directProduct = RequireDirectMapProduct(mapId, activateAssets: true, world: world);
                package = directProduct.Package;
                manifest = directProduct.Manifest;
                packageJson = directProduct.CanonicalPackageJson;
                // With empty JSON, the product hash is returned only if it is 64 lowercase hex
                // characters; any other value throws.
                packageSha256 = ResolvePackageSha256("", directProduct.PackageSha256);
                ArenaSettlementTransitionTraceV01.BindDestination(mapId);
                ArenaSettlementTransitionTraceV01.Pass(
                    "04 DESTINATION_MAP_PRODUCT_GENERATION");
            }
            else
            {
            // Quest map ids are read from the quest store; a missing store throws with a message
            // naming which store was absent.
            ArenaProductionMapPackageStoreV01 mapStore = IsQuestMap(mapId)
                ? QuestPackageStore
                : PackageStore;
            if (mapStore == null)
            {
                throw new InvalidOperationException(
                    IsQuestMap(mapId)
                        ? "QUEST_MAP_PACKAGE_STORE_REQUIRED"
                        : "PRODUCTION_MAP_PACKAGE_STORE_REQUIRED");
            }

            // The stored entry is checked against the parsed content: map id, location, a
            // recomputed hash, level ids in package order, and arrival anchor ids compared after
            // ordinal sorting, so their order does not matter but duplicates do.
            ArenaProductionMapPackagePayloadV01 storedPayload = mapStore.Load(mapId);
            package = ParsePackage(storedPayload.PackageJson);
            manifest = ParseManifest(storedPayload.ManifestJson);
            packageJson = storedPayload.PackageJson;
            packageSha256 = storedPayload.Entry.PackageSha256;
            if (!string.Equals(
                    storedPayload.Entry.MapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    storedPayload.Entry.LocationId,
                    manifest.LocationId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    storedPayload.Entry.PackageSha256,
                    PackageSha256(storedPayload.PackageJson),
                    StringComparison.Ordinal) ||
                !storedPayload.Entry.LevelIds.SequenceEqual(package.Levels.Select(value =>
                    value.LevelId), StringComparer.Ordinal) ||
                !storedPayload.Entry.ArrivalAnchorIds.OrderBy(value => value, StringComparer.Ordinal)
                    .SequenceEqual(package.PlayerStartAnchors.Select(value => value.AnchorId)
                        .OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal))
            {
                throw new InvalidOperationException(
                    "MAP_PACKAGE_STORE_CONTENT_IDENTITY_MISMATCH:" + mapId);
            }
            }

            // A blank requested level falls back to the package's single starting level.
            string levelId = string.IsNullOrWhiteSpace(requestedLevelId)
                ? package.Levels.Single(value => value.IsStartingLevel).LevelId
                : requestedLevelId;
            string arrivalId = requestedArrivalId ?? "";
            string suppressedTransitionCellId = suppressTransitionCellIdOverride ?? "";
            // An override must name a cell on this same map and resolved level, so it cannot
            // suppress a transition elsewhere.
            if (suppressedTransitionCellId.Length != 0)
            {
                ArenaMapCellDestinationV01 suppressedDestination =
                    ArenaMapTransitionDestinationRuntimeV01.ParseCell(suppressedTransitionCellId);
                if (!string.Equals(
                        suppressedDestination.MapId,
                        mapId,
                        StringComparison.Ordinal) ||
                    !string.Equals(
                        suppressedDestination.LevelId,
                        levelId,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_TRANSITION_SUPPRESSION_IDENTITY_MISMATCH");
                }
            }
            // Restoring without placement resumes the saved level and position. The arrival id
            // becomes the registry cell that contains the saved point, and Single throws if no
            // cell or several cells match it.
            if (restoreExistingState &&
                !placePlayerAtArrival &&
                world.Maps.TryGetValue(mapId, out ArenaPersistentMapStateV01 persistent))
            {
                levelId = persistent.LastLevelId;
                explicitArrivalPoint = persistent.PlayerPosition;
                int savedCellX = ArenaCoordinateBridgeV01
                    .ArenaUnitsToCell(persistent.PlayerPosition.X);
                int savedCellY = ArenaCoordinateBridgeV01
                    .ArenaUnitsToCell(persistent.PlayerPosition.Y);
                arrivalId = package.CellRegistry.Single(value =>
                    string.Equals(value.LevelId, levelId, StringComparison.Ordinal) &&
                    value.X == savedCellX &&
                    value.Y == savedCellY).CellId;
            }
            // An arrival id containing ":cell:" names a destination cell. It must belong to this
            // map and level, and it is resolved into the arrival cell and an exact point.
            if (placePlayerAtArrival &&
                explicitArrivalPoint == null &&
                arrivalId.Contains(":cell:", StringComparison.Ordinal))
            {
                ArenaMapCellDestinationV01 destination =
                    ArenaMapTransitionDestinationRuntimeV01.ParseCell(arrivalId);
                if (!string.Equals(destination.MapId, mapId, StringComparison.Ordinal) ||
                    !string.Equals(destination.LevelId, levelId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_TRANSITION_DESTINATION_MISMATCH");
                }
                ArenaMapTransitionArrivalV01 arrival =
                    ArenaMapTransitionDestinationRuntimeV01.ResolveArrival(package, destination);
                // Without an explicit override, a transition at the destination cell
                // is suppressed so the arrival is not treated as a new crossing.
                if (suppressedTransitionCellId.Length == 0 &&
                    package.LevelTransitions.Any(value =>
                        string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal) &&
                        value.X == destination.CellX &&
                        value.Y == destination.CellY))
                {
                    suppressedTransitionCellId = destination.CellId;
                }
                // From here on the request carries the resolved arrival cell and point, not the
                // raw destination id.
                arrivalId = arrival.ArrivalCellId;
                explicitArrivalPoint = arrival.ArrivalPoint;
            }
            // With no arrival named, the level must have exactly one player start anchor; zero or
            // two or more anchors throw.
            if (string.IsNullOrWhiteSpace(arrivalId) &&
                explicitArrivalPoint == null)
            {
                ArenaNormalizedAnchor[] arrivals = package.PlayerStartAnchors
                    .Where(value => string.Equals(
                        value.LevelId,
                        levelId,
                        StringComparison.Ordinal))
                    .ToArray();
                if (arrivals.Length != 1)
                {
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_ARRIVAL_REQUIRED");
                }
                arrivalId = arrivals[0].AnchorId;
            }
            // The request uses the package's own map id, which the checks above have tied to the
            // requested id.
            var request = new ArenaProductionMapLoadRequestV01(
                package.Identity.MapId,
                manifest.LocationId,
                levelId,
                arrivalId,
                packageSha256,
                gameSessionGenerationId,
                worldGenerationId,
                mapGenerationId,
                restoreExistingState,
                placePlayerAtArrival,
                explicitArrivalPoint,
                suppressedTransitionCellId)
            {
                InitialTerrainMutations = initialTerrainMutations
            };
            if (directProduct != null)
            {
                // The closed product supplies the source/manifest instances and
                // canonical bytes used for the rest of the load.
                return LoadVerifiedRuntimeMapProduct(
                    directProduct,
                    world,
                    request,
                    requireCompleteRuntimeBindings);
            }
            // The stored-package path hands over the raw JSON so that preparation can recompute
            // its hash.
            return LoadPackage(
                package,
                manifest,
                packageJson,
                world,
                request,
                requireCompleteRuntimeBindings);
        }

        /// <summary>
        /// Read-only lookup. Direct mode does not activate assets here, and store mode verifies
        /// only the map id and hash, not the location, levels or anchors.
        /// </summary>
        public ArenaNormalizedMapPackage RequireRegisteredMapPackage(
            string mapId,
            ArenaWorldRuntimeStateV01 world = null)
        {
            RequirePublicDirectSourceBoot();
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                return RequireDirectMapProduct(mapId, activateAssets: false, world: world)
                    .Package;
            }
            ArenaProductionMapPackageStoreV01 store = IsQuestMap(mapId)
                ? QuestPackageStore
                : PackageStore;
            if (store == null)
            {
                throw new InvalidOperationException(
                    IsQuestMap(mapId)
                        ? "QUEST_MAP_PACKAGE_STORE_REQUIRED"
                        : "PRODUCTION_MAP_PACKAGE_STORE_REQUIRED");
            }

            ArenaProductionMapPackagePayloadV01 storedPayload = store.Load(mapId);
            ArenaNormalizedMapPackage storedPackage = ParsePackage(storedPayload.PackageJson);
            if (!string.Equals(storedPayload.Entry.MapId, storedPackage.Identity.MapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    storedPayload.Entry.PackageSha256,
                    PackageSha256(storedPayload.PackageJson),
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "MAP_PACKAGE_STORE_CONTENT_IDENTITY_MISMATCH:" + mapId);
            }
            return storedPackage;
        }

        /// <summary>
        /// Fetches a product from the provider, or rechecks a given one through RequireMatching. It
        /// then requires the requested map id on the product, package and manifest, the current
        /// source session, and one family across all three.
        /// </summary>
        private static ArenaRuntimeMapProductV01 RequireDirectMapProduct(
            string mapId,
            bool activateAssets,
            ArenaWorldRuntimeStateV01 world = null,
            ArenaRuntimeMapProductV01 matchingProduct = null)
        {
            IArenaRuntimeMapProviderV01 provider =
                ArenaDirectSourceRuntimeV01.RuntimeMapProvider;
            ArenaRuntimeMapProductV01 product = matchingProduct != null
                ? ArenaRuntimeMapPersistenceV01.RequireMatching(provider, matchingProduct)
                : ArenaRuntimeMapPersistenceV01.Require(provider, mapId, world);
            if (!string.Equals(product.MapId, mapId, StringComparison.Ordinal) ||
                !string.Equals(
                    product.Package.Identity.MapId,
                    mapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    product.Manifest.MapId,
                    mapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    product.SourceSessionIdentity,
                    ArenaDirectSourceRuntimeV01.SourceSessionIdentity,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    product.MapFamily,
                    product.Package.Identity.MapFamily,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    product.MapFamily,
                    product.Manifest.MapFamily,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "DIRECT_RUNTIME_MAP_PRODUCT_IDENTITY_MISMATCH:" + mapId);
            }
            // The result is discarded; the call only rejects a hash that is not 64 lowercase hex
            // characters.
            _ = ResolvePackageSha256("", product.PackageSha256);
            // Assets are activated only when the caller is about to build from the product.
            if (activateAssets)
            {
                ArenaHydratedMapAssetsV01.ActivateMapProduct(product);
            }
            return product;
        }

        /// <summary>
        /// Synchronous version of product loading: it plans the level, runs staging to completion
        /// in one call, and then commits. The commit builds the plan again and checks it against
        /// the staged result.
        /// </summary>
        private ArenaProductionMapLoadResultUnityV01 LoadVerifiedRuntimeMapProduct(
            ArenaRuntimeMapProductV01 product,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request,
            bool requireCompleteRuntimeBindings)
        {
            ArenaProductionMapLoadPlanV01 finalPlan =
                ArenaProductionMapLoaderRuntimeV01.Prepare(
                    product.Package,
                    product.Manifest,
                    request,
                    world);
            ArenaPreparedProductionMapUnityV01 prepared = null;
            IEnumerator preparation = PrepareVerifiedRuntimeMapProductIncrementally(
                product,
                finalPlan.LevelId,
                requireCompleteRuntimeBindings,
                int.MaxValue,
                value => prepared = value);
            // Because the batch size is int.MaxValue, each step does all its work, and the empty
            // loop just runs the enumerator to its end.
            while (preparation.MoveNext()) { }
            return CommitPreparedPackage(
                prepared ?? throw new InvalidOperationException(
                    "MAP_PREPARATION_DID_NOT_COMPLETE"),
                world,
                request);
        }

        /// <summary>
        /// Makes the already generated bootstrap roots the live map instead of staging new ones. It
        /// computes level and arrival, checks bindings, swaps roots under rollback protection, and
        /// places the player.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 AdoptBootstrap(
            ArenaWorldRuntimeStateV01 world,
            long gameSessionGenerationId,
            long worldGenerationId,
            long mapGenerationId,
            bool restoreExistingState,
            bool placePlayerAtArrival,
            bool enableControllerAfterBind = true,
            ArenaMapPositionV01? explicitArrivalPoint = null,
            IReadOnlyDictionary<string, string> initialTerrainMutations = null)
        {
            RequirePublicDirectSourceBoot();
            // In direct mode this caches the product that the package, manifest and hash resolvers
            // below read from.
            EnsureDirectBootstrapPackage();
            if (BootstrapGenerator == null ||
                BootstrapPopulationCompiler == null ||
                (directBootstrapProduct == null &&
                (BootstrapPackage == null || BootstrapManifest == null)))
            {
                throw new InvalidOperationException(
                    "Production bootstrap map package, manifest, generator, and population compiler are required.");
            }
            if (ArenaDirectSourceRuntimeV01.Active &&
                (BootstrapGenerator.GeneratedRoot == null ||
                 BootstrapPopulationCompiler.GeneratedRoot == null))
            {
                // Active direct source must use the incremental preparation path;
                // the synchronous generator is never used here.
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_INCREMENTAL_PREPARATION_REQUIRED");
            }
            // Population coordinates need a generated map root, so a missing root throws before
            // any state changes.
            BootstrapPopulationCompiler.CoordinateMapRoot = BootstrapGenerator.GeneratedRoot
                ?? throw new InvalidOperationException(
                    "BOOTSTRAP_COORDINATE_MAP_ROOT_REQUIRED");

            ArenaNormalizedMapPackage package = ResolveBootstrapPackage();
            ArenaMapPackageManifestV01 manifest = ResolveBootstrapManifest();
            // A fresh adoption clears leftover runtime state on both halves; a restore keeps it so
            // it can be reapplied.
            if (!restoreExistingState)
            {
                BootstrapGenerator.ResetGeneratedState();
                BootstrapPopulationCompiler.ResetGeneratedRuntimeState();
            }

            ArenaPersistentMapStateV01 priorState = null;
            // Restoring needs both the flag and a saved entry for this map; without one the
            // starting level and its single anchor are used, and Single throws unless exactly one
            // anchor exists.
            bool restoring = restoreExistingState &&
                world.Maps.TryGetValue(package.Identity.MapId, out priorState);
            string levelId = restoring
                ? priorState.LastLevelId
                : package.Levels.Single(value => value.IsStartingLevel).LevelId;
            string arrivalId = restoring
                ? priorState.LastArrivalAnchorId
                : package.PlayerStartAnchors.Single(value => value.LevelId == levelId).AnchorId;
            // An explicit point is accepted only for a fresh load that places the player.
            if (explicitArrivalPoint != null)
            {
                if (restoreExistingState || !placePlayerAtArrival)
                {
                    throw new InvalidOperationException(
                        "BOOTSTRAP_EXPLICIT_ARRIVAL_REQUIRES_FRESH_PLACEMENT");
                }
            }
            // A restore without placement whose saved arrival was a cell id resumes at the saved
            // position; otherwise the caller's point, if any, is used.
            ArenaMapPositionV01? resolvedExplicitArrivalPoint =
                restoring &&
                    !placePlayerAtArrival &&
                    arrivalId.Contains(":cell:", StringComparison.Ordinal)
                ? priorState.PlayerPosition
                : explicitArrivalPoint;
            // The exact point is converted to a registry cell on the level, and that cell id
            // becomes the arrival id.
            if (resolvedExplicitArrivalPoint != null)
            {
                ArenaMapPositionV01 exactPoint = resolvedExplicitArrivalPoint.Value;
                int cellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(exactPoint.X);
                int cellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(exactPoint.Y);
                arrivalId = package.CellRegistry.SingleOrDefault(value =>
                        value.LevelId == levelId &&
                        value.X == cellX &&
                        value.Y == cellY)?.CellId
                    ?? throw new InvalidOperationException(
                        "MAP_LOAD_EXPLICIT_ARRIVAL_CELL_NOT_FOUND");
            }

            var request = new ArenaProductionMapLoadRequestV01(
                package.Identity.MapId,
                manifest.LocationId,
                levelId,
                arrivalId,
                ResolveBootstrapPackageSha256(),
                gameSessionGenerationId,
                worldGenerationId,
                mapGenerationId,
                restoreExistingState,
                placePlayerAtArrival,
                resolvedExplicitArrivalPoint)
            {
                InitialTerrainMutations = initialTerrainMutations
            };
            // Building the plan validates the request against the package and world state before
            // anything is switched.
            ArenaProductionMapLoadPlanV01 plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                package,
                manifest,
                request,
                world);
            // Only the V02 presentation compiler exposes the map family setting and the
            // environment plan used below.
            var mapGenerator = BootstrapGenerator.PresentationCompiler as ArenaMapPresentationCompilerV02;
            if (mapGenerator is null)
            {
                throw new InvalidOperationException(
                    "Production bootstrap must use presentation compiler V02.");
            }

            mapGenerator.MapFamilyId = manifest.MapFamily;
            // The roots must come from a generation that passed; this rejects a leftover root from
            // a failed build.
            if (BootstrapGenerator.GeneratedRoot == null ||
                BootstrapGenerator.LastReport?.Result != "PASS")
            {
                throw new InvalidOperationException(
                    "Production bootstrap generated map is not available.");
            }

            // The transition runtimes are rebuilt for the chosen level before the binding check,
            // because the TRANSITIONS phase depends on them.
            ReconcileTransitionRuntimes(BootstrapGenerator, package, levelId);
            BindWildernessGateActivationSinks(BootstrapGenerator, wildernessGateActivationSink);
            BootstrapPopulationCompiler.ReconcileRuntimeBindingsFromNormalizedMap(package, levelId);
            // The bootstrap always requires the complete set of bindings, including population,
            // containers, fixed items and loot.
            var bindings = RequireBindings(
                BootstrapGenerator,
                BootstrapPopulationCompiler,
                manifest,
                levelId,
                requireCompleteRuntimeBindings: true);
            // The prior owners are kept so a failure can reactivate them.
            NormalizedMapUnityGenerator priorGenerator = CurrentGenerator;
            ArenaPopulationCompilerRuntimeV01 priorPopulation = CurrentPopulationCompiler;
            ArenaWorldRuntimeStateV01 rollbackWorld = null;
            try
            {
                // The departing map's state is captured only when it is another generator and the
                // world is in the active authored state, so its doors and player position survive.
                if (priorGenerator != null &&
                    priorGenerator != BootstrapGenerator &&
                    world.Lifecycle ==
                    ArenaProductionMapLifecycleV01.ActiveAuthored)
                {
                    CaptureCurrentState(world);
                }
                // The snapshot is taken after the capture, so a rollback restores the captured
                // state as well.
                rollbackWorld = CloneWorldState(world);
                if (priorGenerator?.GeneratedRoot != null &&
                    priorGenerator != BootstrapGenerator)
                {
                    priorGenerator.GeneratedRoot.gameObject.SetActive(false);
                }
                if (priorPopulation?.GeneratedRoot != null &&
                    priorPopulation != BootstrapPopulationCompiler)
                {
                    priorPopulation.GeneratedRoot.gameObject.SetActive(false);
                }
                BootstrapGenerator.GeneratedRoot.gameObject.SetActive(true);
                BootstrapPopulationCompiler.GeneratedRoot.gameObject.SetActive(true);
                // Both counts scan all children, so any other map or population root left active
                // makes the commit abort here.
                if (CountActiveGeneratedRoots() != 1 ||
                    CountActivePopulationRoots() != 1)
                {
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ROOT_RESIDUE_BEFORE_COMMIT");
                }
                // The environment is switched on after the roots and must leave exactly one active
                // profile.
                BootstrapGenerator.ActivateMapEnvironment();
                if (CountActiveEnvironmentProfiles() != 1)
                {
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE_BEFORE_COMMIT");
                }

                // The current owners are switched before Commit and the controller bind, so code
                // reached from them sees the bootstrap as live.
                CurrentGenerator = BootstrapGenerator;
                CurrentPopulationCompiler = BootstrapPopulationCompiler;
                ArenaPersistentMapStateV01 persistent =
                    ArenaProductionMapStateRuntimeV01.Commit(plan, world);
                PlayableController?.BindActiveMapRuntime(
                    BootstrapGenerator,
                    BootstrapPopulationCompiler,
                    persistent,
                    restoreExistingState,
                    enableControllerAfterBind);
                ApplyPersistentState(
                    BootstrapGenerator,
                    persistent,
                    restoreTerrainContext: restoreExistingState);
                // Placement reports false when PlayerRoot is null, and unlike
                // CommitPreparedPackage this path does not treat that as a failure.
                bool playerPlaced = placePlayerAtArrival &&
                    PlacePlayer(BootstrapGenerator, plan, persistent);
                LastResult = CompleteResult(
                    BootstrapGenerator,
                    plan,
                    persistent,
                    playerPlaced,
                    bindings,
                    requireCompleteRuntimeBindings: true);
                // A dynamic predecessor is unloaded and destroyed only after the new result has
                // been recorded.
                if (priorGenerator != null && priorGenerator != BootstrapGenerator)
                {
                    ReleaseDynamicGenerator(priorGenerator);
                }

                return LastResult;
            }
            catch (Exception failure)
            {
                // Both bootstrap roots are hidden before the prior runtime is restored, so
                // restoration does not see two live maps.
                FailedLoads++;
                BootstrapGenerator.GeneratedRoot.gameObject.SetActive(false);
                BootstrapPopulationCompiler.GeneratedRoot.gameObject.SetActive(false);
                Exception rollbackFailure = TryRestorePriorRuntime(
                    world,
                    rollbackWorld,
                    priorGenerator,
                    priorPopulation);
                if (rollbackFailure != null)
                {
                    // When rollback also fails, both exceptions are raised together; otherwise the
                    // original exception is rethrown unchanged.
                    throw new AggregateException(
                        "MAP_LOADER_BOOTSTRAP_ROLLBACK_FAILED",
                        failure,
                        rollbackFailure);
                }

                throw;
            }
        }

        /// <summary>
        /// Runs once per cached product and does nothing outside direct mode. The product must
        /// carry the bootstrap id and the FIXED_STARTING_DUNGEON family, and it is cached only
        /// after its assets activate, so a throw leaves the cache empty.
        /// </summary>
        private void EnsureDirectBootstrapPackage()
        {
            if (!ArenaDirectSourceRuntimeV01.Active || directBootstrapProduct != null)
            {
                return;
            }

            if (BootstrapGenerator == null)
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_GENERATOR_REQUIRED");
            }

            // The bootstrap starts from the same closed catalog as every other map.
            ArenaRuntimeMapProductV01 product =
                ArenaDirectSourceRuntimeV01.RuntimeMapProvider.Require(
                    DirectBootstrapMapId);
            if (!string.Equals(
                    product.MapId,
                    DirectBootstrapMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    product.MapFamily,
                    "FIXED_STARTING_DUNGEON",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PRODUCT_IDENTITY_MISMATCH");
            }
            ArenaHydratedMapAssetsV01.ActivateMapProduct(product);
            directBootstrapProduct = product;
        }

        /// <summary>
        /// Prepares the startup map product incrementally. Generation and population
        /// receive the same normalized package/hash and publish inactive owners.
        /// The caller performs the bind.
        /// </summary>
        public IEnumerator PrepareDirectBootstrapIncrementally(
            Action<ArenaDirectBootstrapPreparationProgressV01> onProgress = null)
        {
            // Only direct-source mode stages the bootstrap incrementally; store mode generates it
            // in Awake.
            RequirePublicDirectSourceBoot();
            if (!ArenaDirectSourceRuntimeV01.Active)
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARATION_REQUIRES_DIRECT_SOURCE_MODE");
            }
            EnsureDirectBootstrapPackage();
            if (BootstrapGenerator == null ||
                BootstrapPopulationCompiler == null ||
                directBootstrapProduct == null)
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARATION_INPUTS_REQUIRED");
            }

            ArenaNormalizedMapPackage package = directBootstrapProduct.Package;
            // The hash comes from the cached product, and the map and population reports are later
            // checked against it.
            string packageSha256 = ResolveBootstrapPackageSha256();
            string activeLevelId = package.Levels.Single(value =>
                value.IsStartingLevel).LevelId;
            // Starts at 10 percent because the product is already resolved. Later stages raise the
            // figure to 15, 70, 75, 95 and finally 100.
            var progress = new ArenaDirectBootstrapPreparationProgressV01
            {
                Result = "RUNNING",
                Stage = "SOURCE_PRODUCT_READY",
                MapId = package.Identity.MapId,
                PackageSha256 = packageSha256,
                CompletedPercent = 10,
                WorkBatchSize = DirectBootstrapWorkBatchSize,
                MaxBatchesPerFrame = DirectBootstrapMaxBatchesPerFrame
            };
            PublishDirectBootstrapProgress(progress, onProgress);

            // A population root without a map root cannot be positioned, so that state is rejected
            // before any work.
            if (BootstrapPopulationCompiler.GeneratedRoot != null &&
                BootstrapGenerator.GeneratedRoot == null)
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_POPULATION_WITHOUT_MAP_ROOT");
            }
            // Roots that already exist are reused only if they match the current product's id and
            // hash.
            if (DirectBootstrapReady)
            {
                try
                {
                    RequireDirectBootstrapPreparedIdentity(package, packageSha256);
                    progress.Result = "PASS";
                    progress.Stage = "ALREADY_READY";
                    progress.CompletedPercent = 100;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    yield break;
                }
                catch (InvalidOperationException failure) when (string.Equals(
                        failure.Message,
                        "DIRECT_BOOTSTRAP_PREPARED_IDENTITY_MISMATCH",
                        StringComparison.Ordinal))
                {
                    // A stale bootstrap owner is destroyed before the current
                    // product is prepared; it is never reused.
                    FailClosedRetireDirectBootstrapPreparation(
                        "STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY",
                        failure);
                    // Retirement cleared the cache, so the product is fetched again. After that,
                    // both roots must be gone and the product present before rebuilding.
                    EnsureDirectBootstrapPackage();
                    if (DirectBootstrapReady || directBootstrapProduct == null)
                    {
                        throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_STALE_ROOT_RETIREMENT_INCOMPLETE",
                            failure);
                    }
                    progress.Result = "RUNNING";
                    progress.Stage = "STALE_PREPARED_ROOT_RETIRED";
                    progress.Error = "";
                    PublishDirectBootstrapProgress(progress, onProgress);
                }
            }

            // These flags record which halves this pass created, so the finally block clears only
            // its own work.
            bool completed = false;
            bool ownsGeneratedWork = false;
            bool ownsGeneratedPopulation = false;
            // Let the published progress state render before the first large
            // instantiation batch. This pass owns no generated assets yet.
            progress.FrameYieldCount++;
            // The extra frame is counted and published before the first generation batch.
            PublishDirectBootstrapProgress(progress, onProgress);
            yield return null;
            try
            {
                // The map may already exist while only the population is missing, in which case
                // generation is skipped here.
                if (BootstrapGenerator.GeneratedRoot == null)
                {
                    ownsGeneratedWork = true;
                    // Automatic generation is switched off so neither component builds on its own
                    // while this pass drives it.
                    BootstrapGenerator.GenerateOnAwake = false;
                    BootstrapPopulationCompiler.GenerateOnAwake = false;
                    NormalizedMapGenerationReport generationReport = null;
                    IEnumerator mapGeneration;
                    try
                    {
                        ArenaHydratedMapAssetsV01.BindGenerator(BootstrapGenerator);
                        mapGeneration = BootstrapGenerator.GenerateVerifiedPackageIncrementally(
                            package,
                            packageSha256,
                            activeLevelId,
                            DirectBootstrapWorkBatchSize,
                            value => generationReport = value);
                    }
                    catch (Exception failure)
                    {
                        // Setup failures are published with their own stage name before the
                        // exception continues.
                        FailDirectBootstrapProgress(
                            progress,
                            "MAP_GENERATION_SETUP_FAILED",
                            failure,
                            onProgress);
                        throw;
                    }
                    progress.Stage = "MAP_GENERATION";
                    progress.CompletedPercent = 15;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    // Counts the batches done in the current frame. It is reset each time the loop
                    // yields after reaching DirectBootstrapMaxBatchesPerFrame.
                    int batchesThisFrame = 0;
                    while (true)
                    {
                        bool moved;
                        object yielded;
                        try
                        {
                            // MoveNext and Current are read inside a try, because C# does not
                            // allow a yield inside a try that has a catch clause.
                            moved = mapGeneration.MoveNext();
                            yielded = moved ? mapGeneration.Current : null;
                        }
                        catch (Exception failure)
                        {
                            FailDirectBootstrapProgress(
                                progress,
                                "MAP_GENERATION_FAILED",
                                failure,
                                onProgress);
                            throw;
                        }
                        if (!moved)
                        {
                            break;
                        }
                        progress.MapBatchCount++;
                        if (++batchesThisFrame >= DirectBootstrapMaxBatchesPerFrame)
                        {
                            batchesThisFrame = 0;
                            progress.FrameYieldCount++;
                            PublishDirectBootstrapProgress(progress, onProgress);
                            // The generator's own yield value is passed on, so any wait it
                            // requests is honored.
                            yield return yielded;
                        }
                    }
                    // A partial final group still ends with one frame yield, so the last batches
                    // are followed by a frame before the next stage.
                    if (batchesThisFrame > 0)
                    {
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return null;
                    }
                    try
                    {
                        // The report must have been delivered, must show PASS, and must carry this
                        // package's map id and hash.
                        NormalizedMapGenerationReport finishedGeneration = generationReport
                            ?? throw new InvalidOperationException(
                                "DIRECT_BOOTSTRAP_MAP_GENERATION_DID_NOT_COMPLETE");
                        if (!string.Equals(
                                finishedGeneration.Result,
                                "PASS",
                                StringComparison.Ordinal) ||
                            !string.Equals(
                                finishedGeneration.MapId,
                                package.Identity.MapId,
                                StringComparison.Ordinal) ||
                            !string.Equals(
                                finishedGeneration.PackageSha256,
                                packageSha256,
                                StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                "DIRECT_BOOTSTRAP_MAP_GENERATION_IDENTITY_MISMATCH");
                        }
                    }
                    catch (Exception failure)
                    {
                        FailDirectBootstrapProgress(
                            progress,
                            "MAP_GENERATION_VALIDATION_FAILED",
                            failure,
                            onProgress);
                        throw;
                    }
                }
                // The stage is set to 70 percent even when map generation was skipped because the
                // root already existed.
                progress.Stage = "MAP_GENERATION_COMPLETE";
                progress.CompletedPercent = 70;
                PublishDirectBootstrapProgress(progress, onProgress);

                try
                {
                    // The catalog and the coordinate root are set even when the population root
                    // already exists.
                    BootstrapPopulationCompiler.AssetCatalog =
                        ArenaHydratedPopulationAssetsV01.LoadForActiveStore()
                        ?? throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_POPULATION_CATALOG_REQUIRED");
                    BootstrapPopulationCompiler.CoordinateMapRoot =
                        BootstrapGenerator.GeneratedRoot
                        ?? throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_COORDINATE_ROOT_REQUIRED");
                }
                catch (Exception failure)
                {
                    FailDirectBootstrapProgress(
                        progress,
                        "POPULATION_GENERATION_SETUP_FAILED",
                        failure,
                        onProgress);
                    throw;
                }
                // Population is generated only when its root is missing, so an existing root is
                // reused.
                if (BootstrapPopulationCompiler.GeneratedRoot == null)
                {
                    ownsGeneratedPopulation = true;
                    IEnumerator populationGeneration =
                        BootstrapPopulationCompiler.GenerateFromNormalizedMapIncrementally(
                            package,
                            activeLevelId,
                            DirectBootstrapWorkBatchSize);
                    progress.Stage = "POPULATION_GENERATION";
                    progress.CompletedPercent = 75;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    int batchesThisFrame = 0;
                    while (true)
                    {
                        bool moved;
                        object yielded;
                        try
                        {
                            moved = populationGeneration.MoveNext();
                            yielded = moved ? populationGeneration.Current : null;
                        }
                        catch (Exception failure)
                        {
                            FailDirectBootstrapProgress(
                                progress,
                                "POPULATION_GENERATION_FAILED",
                                failure,
                                onProgress);
                            throw;
                        }
                        if (!moved)
                        {
                            break;
                        }
                        progress.PopulationBatchCount++;
                        if (++batchesThisFrame >= DirectBootstrapMaxBatchesPerFrame)
                        {
                            batchesThisFrame = 0;
                            progress.FrameYieldCount++;
                            PublishDirectBootstrapProgress(progress, onProgress);
                            yield return yielded;
                        }
                    }
                    if (batchesThisFrame > 0)
                    {
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return null;
                    }
                }

                // Both halves are checked again as a pair before the pass reports success.
                progress.Stage = "VALIDATING";
                progress.CompletedPercent = 95;
                PublishDirectBootstrapProgress(progress, onProgress);
                try
                {
                    RequireDirectBootstrapPreparedIdentity(package, packageSha256);
                }
                catch (Exception failure)
                {
                    FailDirectBootstrapProgress(
                        progress,
                        "VALIDATION_FAILED",
                        failure,
                        onProgress);
                    throw;
                }

                // completed is set before publishing, so the finally block keeps both roots if
                // publishing throws.
                progress.Result = "PASS";
                progress.Stage = "COMPLETE";
                progress.CompletedPercent = 100;
                progress.Error = "";
                completed = true;
                PublishDirectBootstrapProgress(progress, onProgress);
            }
            finally
            {
                // Normal completion transfers both owners to the later bind.
                // Only the staging steps this pass began may be cleared, population first.
                if (!completed && ownsGeneratedPopulation &&
                    BootstrapPopulationCompiler.GeneratedRoot != null)
                {
                    // The population half is cleared first, and its root is destroyed and
                    // unreferenced before the map it stands on.
                    BootstrapPopulationCompiler.ResetGeneratedRuntimeState();
                    DestroyOwned(BootstrapPopulationCompiler.GeneratedRoot.gameObject);
                    BootstrapPopulationCompiler.GeneratedRoot = null;
                }
                if (!completed && ownsGeneratedWork &&
                    BootstrapGenerator.GeneratedRoot != null)
                {
                    // The map is cleared only if this pass created it; a reused root is left in
                    // place.
                    BootstrapGenerator.UnloadGeneratedMap();
                }
            }
        }

        /// <summary>
        /// Destroys an asynchronously prepared bootstrap that is not bound as the
        /// current map. It cannot clear an active bootstrap map.
        /// </summary>
        public void CancelDirectBootstrapPreparation(string reason)
        {
            // A reason is required because it becomes the Error text of a RUNNING progress.
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new ArgumentException(
                    "DIRECT_BOOTSTRAP_CANCELLATION_REASON_REQUIRED",
                    nameof(reason));
            }

            // Each cleanup step catches its own failure, so one failure does not skip the next
            // step.
            List<Exception> cleanupFailures = null;
            // Skips the population compiler when it is the current one. For a staged bootstrap,
            // only its generated runtime state is reset here.
            if (BootstrapPopulationCompiler != null &&
                BootstrapPopulationCompiler.GeneratedRoot != null &&
                !ReferenceEquals(
                    CurrentPopulationCompiler,
                    BootstrapPopulationCompiler))
            {
                try
                {
                    BootstrapPopulationCompiler.ResetGeneratedRuntimeState();
                }
                catch (Exception failure)
                {
                    (cleanupFailures ?? (cleanupFailures = new List<Exception>()))
                        .Add(failure);
                }
            }
            // The map is unloaded only when the bootstrap generator is not the live map.
            if (BootstrapGenerator != null &&
                BootstrapGenerator.GeneratedRoot != null &&
                !ReferenceEquals(CurrentGenerator, BootstrapGenerator))
            {
                try
                {
                    BootstrapGenerator.UnloadGeneratedMap();
                }
                catch (Exception failure)
                {
                    (cleanupFailures ?? (cleanupFailures = new List<Exception>()))
                        .Add(failure);
                }
            }
            // Cleanup failures are recorded as FAIL with no callback and then thrown together.
            if (cleanupFailures != null)
            {
                var cleanupFailure = new AggregateException(
                    "DIRECT_BOOTSTRAP_CANCELLATION_CLEANUP_FAILED",
                    cleanupFailures);
                ArenaDirectBootstrapPreparationProgressV01 failedProgress =
                    LastDirectBootstrapPreparation ?? new ArenaDirectBootstrapPreparationProgressV01
                    {
                        MapId = DirectBootstrapMapId
                    };
                FailDirectBootstrapProgress(
                    failedProgress,
                    "CANCELLATION_CLEANUP_FAILED",
                    cleanupFailure,
                    null);
                throw cleanupFailure;
            }
            // Only a progress that is still RUNNING becomes CANCELLED; a PASS or FAIL record keeps
            // its outcome.
            if (LastDirectBootstrapPreparation != null &&
                string.Equals(
                    LastDirectBootstrapPreparation.Result,
                    "RUNNING",
                    StringComparison.Ordinal))
            {
                LastDirectBootstrapPreparation.Result = "CANCELLED";
                LastDirectBootstrapPreparation.Stage = "CANCELLED";
                LastDirectBootstrapPreparation.Error = reason;
            }
        }

        /// <summary>
        /// Destroys the startup bootstrap package, discards its product snapshot
        /// and publishes a failed progress identity.
        /// </summary>
        public void FailClosedRetireDirectBootstrapPreparation(
            string phase,
            Exception cause)
        {
            // The phase becomes part of the published stage:
            // "STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY" yields
            // "FAIL_CLOSED_RETIRED_STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY".
            if (string.IsNullOrWhiteSpace(phase))
            {
                throw new ArgumentException(
                    "DIRECT_BOOTSTRAP_RETIREMENT_PHASE_REQUIRED",
                    nameof(phase));
            }
            if (cause == null)
            {
                throw new ArgumentNullException(nameof(cause));
            }

            // Each cleanup step is isolated so that the references below are cleared even when a
            // step throws.
            List<Exception> cleanupFailures = null;
            try
            {
                // Destroy population owners first.
                BootstrapPopulationCompiler?.ResetGeneratedRuntimeState();
            }
            catch (Exception failure)
            {
                (cleanupFailures ?? (cleanupFailures = new List<Exception>()))
                    .Add(failure);
            }
            try
            {
                BootstrapGenerator?.UnloadGeneratedMap();
            }
            catch (Exception failure)
            {
                (cleanupFailures ?? (cleanupFailures = new List<Exception>()))
                    .Add(failure);
            }
            // The references are cleared after cleanup, so a later ready check sees no root.
            if (BootstrapPopulationCompiler != null)
            {
                BootstrapPopulationCompiler.GeneratedRoot = null;
                BootstrapPopulationCompiler.CoordinateMapRoot = null;
            }
            if (ReferenceEquals(CurrentPopulationCompiler, BootstrapPopulationCompiler))
            {
                CurrentPopulationCompiler = null;
            }
            // When the retired bootstrap was the live map, the loader's identity is cleared too,
            // so it reads as idle.
            if (ReferenceEquals(CurrentGenerator, BootstrapGenerator))
            {
                CurrentGenerator = null;
                CurrentMapId = "";
                CurrentLocationId = "";
                CurrentLevelId = "";
                LastResult = null;
            }
            // Clearing the cache makes the next EnsureDirectBootstrapPackage fetch and validate
            // the product again.
            directBootstrapProduct = null;

            // With clean cleanup the cause is reported alone; otherwise the cause and the cleanup
            // failures are wrapped together.
            Exception reported = cleanupFailures == null
                ? cause
                : new AggregateException(
                    cause,
                    new AggregateException(
                        "DIRECT_BOOTSTRAP_FAIL_CLOSED_RETIREMENT_CLEANUP_FAILED",
                        cleanupFailures));
            ArenaDirectBootstrapPreparationProgressV01 progress =
                LastDirectBootstrapPreparation ?? new ArenaDirectBootstrapPreparationProgressV01
                {
                    MapId = DirectBootstrapMapId
                };
            progress.Result = "FAIL";
            progress.Stage = "FAIL_CLOSED_RETIRED_" + phase;
            progress.Error = reported.GetType().Name + ":" + reported.Message;
            PublishDirectBootstrapProgress(progress, null);
            // The method throws only when cleanup failed; with clean cleanup the cause is only
            // recorded, so the caller can go on to rebuild.
            if (cleanupFailures != null)
            {
                throw reported;
            }
        }

        /// <summary>
        /// Confirms that both bootstrap halves were built from this package: both roots exist, both
        /// results are PASS, the map report carries the package's id and hash, and the population
        /// carries its id.
        /// </summary>
        private void RequireDirectBootstrapPreparedIdentity(
            ArenaNormalizedMapPackage package,
            string packageSha256)
        {
            NormalizedMapGenerationReport report = BootstrapGenerator?.LastReport;
            // A missing report gets its own message, separate from an identity mismatch.
            if (report == null)
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_MAP_REPORT_REQUIRED");
            }
            if (BootstrapGenerator.GeneratedRoot == null ||
                BootstrapPopulationCompiler?.GeneratedRoot == null ||
                !string.Equals(
                    report.Result,
                    "PASS",
                    StringComparison.Ordinal) ||
                !string.Equals(
                    report.MapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    report.PackageSha256,
                    packageSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    BootstrapPopulationCompiler.Result,
                    "PASS",
                    StringComparison.Ordinal) ||
                !string.Equals(
                    BootstrapPopulationCompiler.GeneratedMapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARED_IDENTITY_MISMATCH");
            }
        }

        /// <summary>
        /// Keeps the latest progress on the loader even when no callback is supplied.
        /// </summary>
        private void PublishDirectBootstrapProgress(
            ArenaDirectBootstrapPreparationProgressV01 progress,
            Action<ArenaDirectBootstrapPreparationProgressV01> onProgress)
        {
            LastDirectBootstrapPreparation = progress;
            onProgress?.Invoke(progress);
        }

        /// <summary>
        /// The error text has the form TypeName:Message, for example
        /// "InvalidOperationException:DIRECT_BOOTSTRAP_PREPARED_IDENTITY_MISMATCH".
        /// </summary>
        private void FailDirectBootstrapProgress(
            ArenaDirectBootstrapPreparationProgressV01 progress,
            string stage,
            Exception error,
            Action<ArenaDirectBootstrapPreparationProgressV01> onProgress)
        {
            progress.Result = "FAIL";
            progress.Stage = stage;
            progress.Error = error.GetType().Name + ":" + error.Message;
            PublishDirectBootstrapProgress(progress, onProgress);
        }

        /// <summary>
        /// Synchronous load of a package already in memory. It plans the level, stages with the
        /// JSON-derived hash, and commits; installSimulation controls the complete binding
        /// requirement.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LoadPackage(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            string packageJson,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request,
            bool installSimulation)
        {
            RequirePublicDirectSourceBoot();
            // The plan fixes the level to stage, and the commit later rebuilds the plan and
            // compares it with the staged result.
            ArenaProductionMapLoadPlanV01 finalPlan =
                ArenaProductionMapLoaderRuntimeV01.Prepare(package, manifest, request, world);
            ArenaPreparedProductionMapUnityV01 prepared = null;
            // Installing the simulation requires its population, container, item and loot bindings.
            IEnumerator preparation = PreparePackageIncrementally(
                package,
                manifest,
                packageJson,
                finalPlan.LevelId,
                installSimulation,
                int.MaxValue,
                value => prepared = value);
            // One unbounded batch per step, so the loop finishes staging within this call.
            while (preparation.MoveNext())
            {
            }

            return CommitPreparedPackage(
                prepared ?? throw new InvalidOperationException(
                    "MAP_PREPARATION_DID_NOT_COMPLETE"),
                world,
                request);
        }

        public ArenaProductionMapLoadResultUnityV01 LoadVerifiedWildernessPackage(
            ArenaWildernessRuntimeWindowV01 window,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request,
            bool requireCompleteRuntimeBindings)
        {
            RequirePublicDirectSourceBoot();
            // Direct wilderness has no registered package store. The window owns its
            // package identity and a manifest/hash pair that stay guarded
            // throughout preparation and activation.
            ValidateVerifiedWildernessWindow(window);
            // The plan is made from the window's own package and manifest, not from a store.
            ArenaProductionMapLoadPlanV01 finalPlan =
                ArenaProductionMapLoaderRuntimeV01.Prepare(
                    window.Package,
                    window.Manifest,
                    request,
                    world);
            ArenaPreparedProductionMapUnityV01 prepared = null;
            IEnumerator preparation = PrepareVerifiedWildernessPackageIncrementally(
                window,
                finalPlan.LevelId,
                requireCompleteRuntimeBindings,
                int.MaxValue,
                value => prepared = value);
            while (preparation.MoveNext())
            {
                // Synchronous validation/rollback uses one unbounded batch.
            }

            return CommitPreparedPackage(
                prepared ?? throw new InvalidOperationException(
                    "MAP_PREPARATION_DID_NOT_COMPLETE"),
                world,
                request);
        }

        /// <summary>
        /// Creates an inactive map root and both narrow runtime owners. The result is not
        /// active game state: callers may inspect it while showing progress, roll it
        /// back safely, or later commit and replace the prior map atomically.
        /// </summary>
        public IEnumerator PreparePackageIncrementally(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            string packageJson,
            string activeLevelId,
            bool requireCompleteRuntimeBindings,
            int workBatchSize,
            Action<ArenaPreparedProductionMapUnityV01> onCompleted)
        {
            RequirePublicDirectSourceBoot();
            // Unverified packages have no trusted hash, so the hash is computed from the JSON;
            // empty JSON throws here.
            string expectedSha256 = ResolvePackageSha256(packageJson, null);
            return PreparePackageIncrementallyCore(
                package,
                manifest,
                packageJson,
                expectedSha256,
                verifiedPackage: false,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Stages a wilderness window without raw JSON, trusting its recorded hash only after the
        /// window identity checks pass.
        /// </summary>
        public IEnumerator PrepareVerifiedWildernessPackageIncrementally(
            ArenaWildernessRuntimeWindowV01 window,
            string activeLevelId,
            bool requireCompleteRuntimeBindings,
            int workBatchSize,
            Action<ArenaPreparedProductionMapUnityV01> onCompleted)
        {
            RequirePublicDirectSourceBoot();
            ValidateVerifiedWildernessWindow(window);
            string expectedSha256 = ResolvePackageSha256("", window.PackageSha256);
            return PreparePackageIncrementallyCore(
                window.Package,
                window.Manifest,
                "",
                expectedSha256,
                verifiedPackage: true,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Re-resolves the product from the provider and prepares it only when its
        /// session identity, hash and location match the given product.
        /// </summary>
        public IEnumerator PrepareVerifiedRuntimeMapProductIncrementally(
            ArenaRuntimeMapProductV01 product,
            string activeLevelId,
            bool requireCompleteRuntimeBindings,
            int workBatchSize,
            Action<ArenaPreparedProductionMapUnityV01> onCompleted)
        {
            RequirePublicDirectSourceBoot();
            if (product == null)
            {
                throw new ArgumentNullException(nameof(product));
            }
            // Resolves the product again from the provider, activates its assets, and then checks
            // that the session, hash and location still match the product passed in.
            ArenaRuntimeMapProductV01 currentProduct = RequireDirectMapProduct(
                product.MapId,
                activateAssets: true,
                matchingProduct: product);
            if (!string.Equals(
                    currentProduct.SourceSessionIdentity,
                    product.SourceSessionIdentity,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    currentProduct.PackageSha256,
                    product.PackageSha256,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    currentProduct.Manifest.LocationId,
                    product.Manifest.LocationId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "DIRECT_RUNTIME_MAP_PREPARATION_IDENTITY_MISMATCH:" + product.MapId);
            }
            // Staging uses the freshly resolved product's content, so the caller's copy only
            // serves as the identity reference.
            return PreparePackageIncrementallyCore(
                currentProduct.Package,
                currentProduct.Manifest,
                "",
                ResolvePackageSha256("", currentProduct.PackageSha256),
                verifiedPackage: true,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Shared staging routine. It generates the map under a new inactive owner, builds the
        /// population on it, checks bindings, and hands the prepared result to onCompleted. It
        /// yields once per work step of each enumerator.
        /// </summary>
        private IEnumerator PreparePackageIncrementallyCore(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            string packageJson,
            string expectedSha256,
            bool verifiedPackage,
            string activeLevelId,
            bool requireCompleteRuntimeBindings,
            int workBatchSize,
            Action<ArenaPreparedProductionMapUnityV01> onCompleted)
        {
            RequirePublicDirectSourceBoot();
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            // The level must exist in the package; a blank id or an unknown id throws.
            if (string.IsNullOrWhiteSpace(activeLevelId) ||
                !package.Levels.Any(value => value.LevelId == activeLevelId))
            {
                throw new InvalidOperationException("MAP_PREPARATION_LEVEL_NOT_FOUND:" + activeLevelId);
            }

            // A batch size of zero or less cannot make progress, so it is rejected.
            if (workBatchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(workBatchSize));
            }

            if (onCompleted == null)
            {
                throw new ArgumentNullException(nameof(onCompleted));
            }

            // The bootstrap generator is the configuration template, so staging cannot start
            // without it.
            if (BootstrapGenerator == null)
            {
                throw new InvalidOperationException(
                    "A configured production map generator template is required.");
            }

            // The owner is inactive from the start, so components added to it stay hidden and
            // their Awake is deferred until the commit activates it. The name prefix lets
            // ReleaseAllUncommittedPreparedPackages find it.
            var owner = new GameObject(
                "PREPARED_RUNTIME_MAP_GENERATOR__" + package.Identity.MapId);
            owner.SetActive(false);
            owner.transform.SetParent(transform, false);
            // The lease is released on every failure path and transferred once the result is
            // handed out; it is disposed in the finally block either way.
            var lease = new ArenaPreparedMapStagingLeaseV01(owner);
            NormalizedMapGenerationReport generationReport = null;
            try
            {
                NormalizedMapUnityGenerator generator;
                IEnumerator mapGeneration;
                try
                {
                    generator = owner.AddComponent<NormalizedMapUnityGenerator>();
                    // Copies the template's configuration, so every staged map uses the bootstrap
                    // generator's setup.
                    generator.CopyConfigurationFrom(BootstrapGenerator);
                    ArenaSettlementTransitionTraceV01.Enter("05 PRESENTATION_CATALOG_BUILD");
                    ArenaWildernessTransitionTraceV01.Enter("06 PRESENTATION_CLOSURE_BUILD");
                    if (ArenaDirectSourceRuntimeV01.Active)
                    {
                        // The last argument is true only for verified packages that are wilderness
                        // windows (by map id prefix) or that belong to the wilderness composition
                        // base family.
                        ArenaHydratedMapAssetsV01.BindGenerator(
                            generator,
                            package,
                            verifiedPackage &&
                            (package.Identity.MapId.StartsWith(
                                "ARENA-MAP-WILDERNESS-WINDOW-V01:",
                                StringComparison.Ordinal) ||
                             string.Equals(
                                manifest.MapFamily,
                                "WILDERNESS_COMPOSITION_BASE",
                                StringComparison.Ordinal)));
                    }
                    ArenaWildernessTransitionTraceV01.Pass("06 PRESENTATION_CLOSURE_BUILD");
                    ArenaSettlementTransitionTraceV01.Pass("05 PRESENTATION_CATALOG_BUILD");
                    // The environment is activated only at commit time.
                    generator.DeferEnvironmentActivation = true;
                    var mapGenerator = generator.PresentationCompiler
                        as ArenaMapPresentationCompilerV02;
                    if (mapGenerator is null)
                    {
                        throw new InvalidOperationException(
                            "Production map loader requires presentation compiler V02.");
                    }

                    // The presentation compiler is told the map family before any geometry is
                    // built.
                    mapGenerator.MapFamilyId = manifest.MapFamily;
                    ArenaSettlementTransitionTraceV01.Enter("07 MAP_GEOMETRY_COMPILE");
                    ArenaWildernessTransitionTraceV01.Enter("07 UNITY_GEOMETRY_PREPARATION");
                    // Verified packages are checked against the expected hash; unverified packages
                    // are generated from their JSON text.
                    mapGeneration = verifiedPackage
                        ? generator.GenerateVerifiedPackageIncrementally(
                            package,
                            expectedSha256,
                            activeLevelId,
                            workBatchSize,
                            value => generationReport = value)
                        : generator.GeneratePackageIncrementally(
                            package,
                            packageJson,
                            activeLevelId,
                            workBatchSize,
                            value => generationReport = value);
                }
                catch
                {
                    // Each failure path counts the failed load and releases the staging owner
                    // before rethrowing.
                    FailedLoads++;
                    lease.Release();
                    throw;
                }

                // Disposing the inner enumerator runs its cleanup even when the caller abandons
                // this one at a yield.
                using (mapGeneration as IDisposable)
                {
                    while (true)
                    {
                        bool moved;
                        object yielded;
                        try
                        {
                            moved = mapGeneration.MoveNext();
                            yielded = moved ? mapGeneration.Current : null;
                        }
                        catch
                        {
                            FailedLoads++;
                            lease.Release();
                            throw;
                        }
                        if (!moved)
                        {
                            break;
                        }
                        // Every inner step is passed straight through, so workBatchSize alone sets
                        // how much work happens between yields.
                        yield return yielded;
                    }
                }

                ArenaPopulationCompilerRuntimeV01 population;
                IEnumerator populationGeneration;
                try
                {
                    // The report must show PASS and carry this package's map id and expected hash
                    // before population work starts.
                    NormalizedMapGenerationReport finishedGeneration =
                        generationReport
                        ?? throw new InvalidOperationException(
                            "MAP_PREPARATION_GENERATION_DID_NOT_COMPLETE");
                    if (!string.Equals(finishedGeneration.Result, "PASS", StringComparison.Ordinal) ||
                        !string.Equals(
                            finishedGeneration.MapId,
                            package.Identity.MapId,
                            StringComparison.Ordinal) ||
                        !string.Equals(
                            finishedGeneration.PackageSha256,
                            expectedSha256,
                            StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(
                            "Staged production map generation failed identity validation.");
                    }
                    ArenaSettlementTransitionTraceV01.Pass("07 MAP_GEOMETRY_COMPILE");
                    ArenaWildernessTransitionTraceV01.Pass("07 UNITY_GEOMETRY_PREPARATION");
                    // Only trace markers are recorded for the environment step here; the
                    // environment itself is switched on at commit.
                    ArenaSettlementTransitionTraceV01.Enter("08 ENVIRONMENT_COMPILE");
                    ArenaWildernessTransitionTraceV01.Enter("08 ENVIRONMENT_PREPARATION");
                    ArenaSettlementTransitionTraceV01.Pass("08 ENVIRONMENT_COMPILE");
                    ArenaWildernessTransitionTraceV01.Pass("08 ENVIRONMENT_PREPARATION");

                    // Binding the sinks before commit lets the transition and gate runtimes report
                    // activations as soon as the map goes live.
                    BindTransitionActivationSinks(generator, transitionActivationSink);
                    BindWildernessGateActivationSinks(
                        generator,
                        wildernessGateActivationSink);
                    // Store mode borrows the catalog from the bootstrap population compiler, so
                    // that catalog must already be set.
                    if (BootstrapPopulationCompiler == null ||
                        (!ArenaDirectSourceRuntimeV01.Active &&
                         BootstrapPopulationCompiler.AssetCatalog == null))
                    {
                        throw new InvalidOperationException(
                            "A configured production population asset catalog is required.");
                    }

                    population =
                        owner.AddComponent<ArenaPopulationCompilerRuntimeV01>();
                    ArenaSettlementTransitionTraceV01.Enter(
                        "06 POPULATION_CATALOG_BUILD");
                    ArenaPopulationAssetCatalogV01 assetCatalog;
                    if (!ArenaDirectSourceRuntimeV01.Active)
                    {
                        assetCatalog = BootstrapPopulationCompiler.AssetCatalog;
                    }
                    else
                    {
                        // Direct mode loads a catalog for a product describing this package;
                        // packageJson is empty on the verified paths.
                        assetCatalog = ArenaHydratedPopulationAssetsV01
                            .LoadForMapProduct(
                                new ArenaRuntimeMapProductV01(
                                    "ARENA_RUNTIME_MAP_PRODUCT_V01",
                                    nameof(ArenaProductionMapLoaderV01),
                                    ArenaDirectSourceRuntimeV01
                                        .SourceSessionIdentity,
                                    package.Identity.MapId,
                                    manifest.MapFamily,
                                    package,
                                    manifest,
                                    packageJson,
                                    "",
                                    expectedSha256));
                        if (assetCatalog is null)
                        {
                            throw new InvalidOperationException(
                                "DIRECT_RUNTIME_MAP_POPULATION_CATALOG_REQUIRED");
                        }
                    }
                    population.AssetCatalog = assetCatalog;
                    if (ArenaDirectSourceRuntimeV01.Active)
                    {
                        // In direct mode, citizen visuals for this package are prewarmed right
                        // after the catalog is set.
                        ArenaHydratedPopulationAssetsV01.PrewarmTransientCitizenVisuals(
                            package,
                            population.AssetCatalog);
                    }
                    ArenaSettlementTransitionTraceV01.Pass(
                        "06 POPULATION_CATALOG_BUILD");
                    population.GenerateOnAwake = false;
                    // The frozen-start setting is copied from the bootstrap compiler so staged
                    // maps behave the same way.
                    population.SimulationStartsFrozen =
                        BootstrapPopulationCompiler.SimulationStartsFrozen;
                    // Population positions are resolved against the newly generated root, not the
                    // live map.
                    population.CoordinateMapRoot = generator.GeneratedRoot;
                    ArenaSettlementTransitionTraceV01.Enter("09 POPULATION_COMPILE");
                    ArenaWildernessTransitionTraceV01.Enter(
                        "09 POPULATION_PREPARATION");
                    populationGeneration =
                        population.GenerateFromNormalizedMapIncrementally(
                            package,
                            activeLevelId,
                            workBatchSize);
                }
                catch
                {
                    FailedLoads++;
                    lease.Release();
                    throw;
                }

                using (populationGeneration as IDisposable)
                {
                    while (true)
                    {
                        bool moved;
                        object yielded;
                        try
                        {
                            moved = populationGeneration.MoveNext();
                            yielded = moved ? populationGeneration.Current : null;
                        }
                        catch
                        {
                            FailedLoads++;
                            lease.Release();
                            throw;
                        }
                        if (!moved)
                        {
                            break;
                        }
                        yield return yielded;
                    }
                }
                ArenaSettlementTransitionTraceV01.Pass("09 POPULATION_COMPILE");
                ArenaWildernessTransitionTraceV01.Pass("09 POPULATION_PREPARATION");

                try
                {
                    ArenaSettlementTransitionTraceV01.Enter(
                        "10 DESTINATION_RUNTIME_REGISTRATION");
                    ArenaWildernessTransitionTraceV01.Enter(
                        "10 RUNTIME_BINDING_VALIDATION");
                    // Throws and lists the failed phases when any required binding is missing.
                    List<string> bindings = RequireBindings(
                        generator,
                        population,
                        manifest,
                        activeLevelId,
                        requireCompleteRuntimeBindings);
                    var prepared = new ArenaPreparedProductionMapUnityV01(
                        package,
                        manifest,
                        expectedSha256,
                        activeLevelId,
                        owner,
                        generator,
                        population,
                        bindings,
                        requireCompleteRuntimeBindings);
                    ArenaSettlementTransitionTraceV01.Pass(
                        "10 DESTINATION_RUNTIME_REGISTRATION");
                    ArenaWildernessTransitionTraceV01.Pass(
                        "10 RUNTIME_BINDING_VALIDATION");
                    // The callback runs before Transfer, so if it throws the lease is still
                    // released by the catch below.
                    onCompleted(prepared);
                    lease.Transfer();
                }
                catch
                {
                    FailedLoads++;
                    lease.Release();
                    throw;
                }
            }
            finally
            {
                lease.Dispose();
            }
        }

        /// <summary>
        /// Activates a verified prepared map at one scene transition. Environment,
        /// generated, player, and persistent owners are mutated only after every
        /// preparation prerequisite has passed.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 CommitPreparedPackage(
            ArenaPreparedProductionMapUnityV01 prepared,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request)
        {
            RequirePublicDirectSourceBoot();
            if (prepared == null)
            {
                throw new ArgumentNullException(nameof(prepared));
            }

            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // A prepared map can be committed or released only once.
            if (prepared.Consumed)
            {
                throw new InvalidOperationException(
                    "PREPARED_MAP_ALREADY_CONSUMED:" + prepared.MapId);
            }

            ArenaProductionMapLoadPlanV01 plan;
            try
            {
                ArenaSettlementTransitionTraceV01.Enter("11 ARRIVAL_POINT_RESOLUTION");
                ArenaWildernessTransitionTraceV01.Enter("11 ARRIVAL_RESOLUTION");
                // The plan is rebuilt against the current world and must agree with the staged map
                // id, level and hash.
                plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                    prepared.Package,
                    prepared.Manifest,
                    request,
                    world);
                if (!string.Equals(plan.MapId, prepared.MapId, StringComparison.Ordinal) ||
                    !string.Equals(plan.LevelId, prepared.LevelId, StringComparison.Ordinal) ||
                    !string.Equals(
                        plan.PackageSha256,
                        prepared.PackageSha256,
                        StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        "PREPARED_MAP_COMMIT_IDENTITY_MISMATCH");
                }
                ArenaSettlementTransitionTraceV01.Pass("11 ARRIVAL_POINT_RESOLUTION");
                ArenaWildernessTransitionTraceV01.Pass("11 ARRIVAL_RESOLUTION");
            }
            catch (Exception failure)
            {
                // A preflight failure leaves the live map untouched and only discards the staged
                // owner.
                FailedLoads++;
                ArenaSettlementTransitionTraceV01.Fail(failure, rollbackRequested: false);
                ArenaWildernessTransitionTraceV01.Fail(
                    failure,
                    rollbackRequested: false,
                    sourceRemainedAuthoritative: true,
                    dependency: "DESTINATION_PREFLIGHT");
                prepared.Consumed = true;
                DestroyOwned(prepared.Owner);
                throw;
            }

            // Random-dungeon arrivals keep the incoming heading of the source map.
            bool preserveRandomDestinationHeading =
                ArenaRandomDungeonArrivalFacingRuntimeV01.RequiresIncomingHeadingPreservation(
                    plan.MapFamily,
                    plan.ArrivalAnchorId,
                    plan.PlacePlayerAtArrival);
            // Filled only when the random-dungeon heading must be carried over from the departing
            // map.
            int? sourceReservedHeading = null;
            NormalizedMapUnityGenerator newGenerator = prepared.Generator;
            ArenaPopulationCompilerRuntimeV01 newPopulation = prepared.PopulationCompiler;
            ArenaNormalizedLevel destinationLevel = prepared.Package.Levels.Single(value =>
                string.Equals(
                    value.LevelId,
                    prepared.LevelId,
                    StringComparison.Ordinal));
            // Citizen handoff is captured before anything is switched, while the departing map is
            // still live.
            IReadOnlyList<ArenaCitizenStateV01> citizenHandoffAuthorities =
                PlayableController?.CaptureWildernessCitizenHandoff(
                    prepared.MapId,
                    destinationLevel.LevelIndex)
                ?? Array.Empty<ArenaCitizenStateV01>();
            NormalizedMapUnityGenerator priorGenerator = null;
            ArenaPopulationCompilerRuntimeV01 priorPopulation = null;
            bool priorEnvironmentDeactivated = false;
            ArenaWorldRuntimeStateV01 rollbackWorld = null;
            try
            {
                // Capturing the departing map must happen before the snapshot below. A required
                // heading without an authored source map throws before anything is deactivated.
                if (world.Lifecycle == ArenaProductionMapLifecycleV01.ActiveAuthored)
                {
                    CaptureCurrentState(world);
                    if (preserveRandomDestinationHeading)
                    {
                        sourceReservedHeading = world.RequireCurrent().PlayerFacing;
                    }
                }
                else if (preserveRandomDestinationHeading)
                {
                    throw new InvalidOperationException(
                        "RANDOM_DUNGEON_INCOMING_HEADING_SOURCE_MAP_REQUIRED");
                }
                priorGenerator = CurrentGenerator;
                priorPopulation = CurrentPopulationCompiler;
                // The snapshot is taken after the capture, so a rollback restores the captured
                // departing state.
                rollbackWorld = CloneWorldState(world);

                ArenaSettlementTransitionTraceV01.Enter("13 DESTINATION_ACTIVATION");
                ArenaSettlementTransitionTraceV01.Enter("14 OLD_MAP_DEACTIVATION");
                // From this point the flag below is set, and any failure triggers a rollback to
                // the prior runtime.
                if (priorGenerator?.GeneratedRoot != null)
                {
                    priorGenerator.GeneratedRoot.gameObject.SetActive(false);
                }
                if (priorPopulation?.GeneratedRoot != null)
                {
                    priorPopulation.GeneratedRoot.gameObject.SetActive(false);
                }
                priorEnvironmentDeactivated = true;
                ArenaSettlementTransitionTraceV01.Pass("14 OLD_MAP_DEACTIVATION");
                // Activating the owner shows the staged roots, and Unity runs the deferred Awake
                // of their components at this moment.
                prepared.Owner.SetActive(true);
                // Exactly one active generated root and one active population root must remain
                // among the children.
                if (CountActiveGeneratedRoots() != 1 ||
                    CountActivePopulationRoots() != 1)
                {
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ROOT_RESIDUE_BEFORE_COMMIT");
                }
                // The environment deferred during staging is switched on now, and exactly one
                // profile may be active.
                newGenerator.ActivateMapEnvironment();
                if (CountActiveEnvironmentProfiles() != 1)
                {
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE_BEFORE_COMMIT");
                }
                ArenaSettlementTransitionTraceV01.Pass("13 DESTINATION_ACTIVATION");

                // The persistent state is committed first, then the preserved incoming heading
                // overrides its stored facing.
                ArenaPersistentMapStateV01 persistent =
                    ArenaProductionMapStateRuntimeV01.Commit(plan, world);
                if (preserveRandomDestinationHeading)
                {
                    persistent.PlayerFacing =
                        ArenaRandomDungeonArrivalFacingRuntimeV01
                            .ResolveRequiredIncomingHeading(
                                plan.MapFamily,
                                plan.ArrivalAnchorId,
                                plan.PlacePlayerAtArrival,
                                sourceReservedHeading.Value);
                }
                // The current owners are switched before the controller bind, so code reached from
                // it sees the new map as live.
                CurrentGenerator = newGenerator;
                CurrentPopulationCompiler = newPopulation;
                PlayableController?.BindActiveMapRuntime(
                    newGenerator,
                    newPopulation,
                    persistent,
                    request.RestoreExistingState,
                    enableControllerAfterBind: true,
                    citizenHandoffAuthorities);
                ApplyPersistentState(
                    newGenerator,
                    persistent,
                    restoreTerrainContext: request.RestoreExistingState);
                ArenaSettlementTransitionTraceV01.Enter("12 PLAYER_PLACEMENT");
                // Unlike AdoptBootstrap, a placement that reports false here fails the commit.
                bool playerPlaced = request.PlacePlayerAtArrival
                    && PlacePlayer(newGenerator, plan, persistent);
                if (request.PlacePlayerAtArrival && !playerPlaced)
                {
                    throw new InvalidOperationException(
                        "DESTINATION_PLAYER_PLACEMENT_FAILED");
                }
                ArenaSettlementTransitionTraceV01.Pass("12 PLAYER_PLACEMENT");
                if (preserveRandomDestinationHeading)
                {
                    if (!playerPlaced)
                    {
                        throw new InvalidOperationException(
                            "RANDOM_DUNGEON_INCOMING_HEADING_PLAYER_PLACEMENT_REQUIRED");
                    }
                    // The preserved heading is applied only after placement, because it rotates
                    // the placed player root.
                    ApplyPreservedArrivalFacing(
                        persistent,
                        sourceReservedHeading.Value);
                }
                // The transition at the arrival cell is suppressed only when the player actually
                // stands there.
                if (playerPlaced && plan.SuppressTransitionCellId.Length > 0)
                {
                    SuppressTransitionAtCell(newGenerator, plan.SuppressTransitionCellId);
                }
                LastResult = CompleteResult(
                    newGenerator,
                    plan,
                    persistent,
                    playerPlaced,
                    prepared.Bindings,
                    prepared.RequireCompleteRuntimeBindings);
                ArenaWildernessTransitionTraceV01.Enter("12 DESTINATION_COMMIT");
                ArenaWildernessTransitionTraceV01.Pass("12 DESTINATION_COMMIT");
                // The staged map is marked consumed only after success; the bootstrap generator is
                // never released here.
                prepared.Consumed = true;
                ArenaSettlementTransitionTraceV01.Enter("15 OLD_MAP_UNLOAD");
                // The bootstrap predecessor is only deactivated, while any other predecessor is
                // unloaded and destroyed.
                if (priorGenerator != null &&
                    priorGenerator != BootstrapGenerator &&
                    priorGenerator != newGenerator)
                {
                    ReleaseDynamicGenerator(priorGenerator);
                }
                ArenaSettlementTransitionTraceV01.Pass("15 OLD_MAP_UNLOAD");
                return LastResult;
            }
            catch (Exception failure)
            {
                FailedLoads++;
                // The traces record whether the live map was touched and whether a snapshot
                // existed to restore it.
                ArenaSettlementTransitionTraceV01.Fail(
                    failure,
                    rollbackRequested: priorEnvironmentDeactivated);
                ArenaWildernessTransitionTraceV01.Fail(
                    failure,
                    rollbackRequested: priorEnvironmentDeactivated,
                    sourceRemainedAuthoritative:
                        !priorEnvironmentDeactivated || rollbackWorld != null,
                    dependency: "DESTINATION_COMMIT");
                // The staged owner is hidden first, so the prior roots become the only active ones
                // during restoration.
                prepared.Owner.SetActive(false);
                // Restoration runs only when the prior map was deactivated; an earlier failure
                // leaves it untouched.
                Exception rollbackFailure = priorEnvironmentDeactivated
                    ? TryRestorePriorRuntime(
                        world,
                        rollbackWorld,
                        priorGenerator,
                        priorPopulation)
                    : null;
                prepared.Consumed = true;
                DestroyOwned(prepared.Owner);
                if (rollbackFailure != null)
                {
                    throw new AggregateException(
                        "MAP_LOADER_DYNAMIC_ROLLBACK_FAILED",
                        failure,
                        rollbackFailure);
                }

                throw;
            }
        }

        /// <summary>
        /// Discards a staged map that will not be committed; calling it again on a consumed map
        /// does nothing.
        /// </summary>
        public void ReleasePreparedPackage(ArenaPreparedProductionMapUnityV01 prepared)
        {
            if (prepared == null)
            {
                throw new ArgumentNullException(nameof(prepared));
            }

            if (prepared.Consumed)
            {
                return;
            }

            prepared.Consumed = true;
            DestroyOwned(prepared.Owner);
        }

        /// <summary>
        /// Destroys every staged owner under this loader except the current and bootstrap
        /// generators. ToArray takes a copy first, so destroying does not change the sequence being
        /// read.
        /// </summary>
        public void ReleaseAllUncommittedPreparedPackages()
        {
            foreach (NormalizedMapUnityGenerator generator in GetComponentsInChildren<NormalizedMapUnityGenerator>(true)
                         .Where(value => value != CurrentGenerator &&
                             value != BootstrapGenerator &&
                             value.gameObject.name.StartsWith(
                                 "PREPARED_RUNTIME_MAP_GENERATOR__",
                                 StringComparison.Ordinal))
                         .ToArray())
            {
                DestroyOwned(generator.gameObject);
            }
        }

        /// <summary>
        /// Writes the live map's door states, controller state, player position and facing into the
        /// current persistent entry. It does nothing unless a current generator exists and the
        /// world is in the active authored state.
        /// </summary>
        public void CaptureCurrentState(ArenaWorldRuntimeStateV01 world)
        {
            if (CurrentGenerator == null ||
                world.Lifecycle != ArenaProductionMapLifecycleV01.ActiveAuthored)
            {
                return;
            }

            ArenaPersistentMapStateV01 state = world.RequireCurrent();
            // Door states are read by index from the generator and stored by door id, overwriting
            // any earlier values.
            for (int index = 0; index < CurrentGenerator.DoorIds.Length; index++)
            {
                state.DoorOpenById[CurrentGenerator.DoorIds[index]] =
                    CurrentGenerator.IsDoorOpen(index);
            }
            // The transform is synchronized before capture so the recorded position matches the
            // scene.
            PlayableController?.SynchronizePlayerTransformProjection();
            PlayableController?.CaptureActiveMapState(state);
            if (PlayableController?.State != null)
            {
                ArenaProductionMapStateRuntimeV01.CapturePlayer(
                    world,
                    new ArenaMapPositionV01(
                        PlayableController.State.Player.Position.X,
                        PlayableController.State.Player.Position.Y),
                    PlayableController.State.Player.FacingHeading);
            }

            // Iterating over a copy lets blank ids be removed from the live set during the loop.
            foreach (string invalidCellId in world.RequireCurrent().ExploredCellIds.ToArray())
            {
                if (string.IsNullOrWhiteSpace(invalidCellId))
                {
                    world.RequireCurrent().ExploredCellIds.Remove(invalidCellId);
                }
            }
            // Wilderness window state is synchronized last, after the map entry has been updated.
            ArenaTerrainMagicRuntimeV01.SynchronizeWildernessWindows(world);
        }

        /// <summary>
        /// Deactivates and releases the live map, unbinds the controller, marks the world unloaded,
        /// and clears the loader's identity. Capturing first is optional.
        /// </summary>
        public void UnloadCurrent(ArenaWorldRuntimeStateV01 world, bool captureState = true)
        {
            if (captureState)
            {
                CaptureCurrentState(world);
            }

            NormalizedMapUnityGenerator priorGenerator = CurrentGenerator;
            ArenaPopulationCompilerRuntimeV01 priorPopulation = CurrentPopulationCompiler;
            priorGenerator?.DeactivateMapEnvironment();
            if (priorGenerator?.GeneratedRoot != null)
            {
                priorGenerator.GeneratedRoot.gameObject.SetActive(false);
            }
            if (priorPopulation?.GeneratedRoot != null)
            {
                priorPopulation.GeneratedRoot.gameObject.SetActive(false);
            }
            // The bootstrap is only hidden and kept for reuse; any other generator is destroyed.
            if (priorGenerator != null && priorGenerator != BootstrapGenerator)
            {
                ReleaseDynamicGenerator(priorGenerator);
            }

            CurrentGenerator = null;
            CurrentPopulationCompiler = null;
            PlayableController?.UnbindActiveMapRuntime();
            ArenaProductionMapStateRuntimeV01.MarkUnloaded(world);
            CurrentMapId = "";
            CurrentLocationId = "";
            CurrentLevelId = "";
            RuntimeMapObjects = 0;
            CompletedUnloads++;
            // With everything deactivated, any remaining active root counts as residue.
            UnloadResidueCount = CountActiveGeneratedRoots() + CountActivePopulationRoots();
            // The loader state is already cleared when this check throws.
            if (CountActiveEnvironmentProfiles() != 0)
            {
                throw new InvalidOperationException(
                    "MAP_LOADER_ENVIRONMENT_PROFILE_RESIDUE_AFTER_UNLOAD");
            }
        }

        /// <summary>
        /// Applies only transient world-clock presentation to the current map and
        /// controller. It does not capture map state.
        /// </summary>
        public void ApplyWorldClockPresentation(
            ArenaWorldClockProjectionV02 projection)
        {
            // Only presentation changes; persistent state is not touched.
            CurrentGenerator?.ApplyWorldClockPresentation(projection);
            PlayableController?.ApplyWorldClockProjection(projection);
        }

        /// <summary>
        /// Records the loaded identity, checks the invariants after commit, counts the load, and
        /// builds the result record.
        /// </summary>
        private ArenaProductionMapLoadResultUnityV01 CompleteResult(
            NormalizedMapUnityGenerator generator,
            ArenaProductionMapLoadPlanV01 plan,
            ArenaPersistentMapStateV01 state,
            bool playerPlaced,
            List<string> bindings,
            bool requireCompleteRuntimeBindings)
        {
            string[] requiredCorePhases =
            {
                "PRESENTATION",
                "COLLISION",
                "DOORS",
                "ANIMATED_SURFACES",
                "WATER_ELEVATION",
                "FIXTURES",
                "TRANSITIONS",
                "AUTOMAP_TOPOLOGY",
                "PERSISTENT_STATE"
            };
            // Either 9 core phases or, with complete bindings, 13; RequiredPhaseCount reports that
            // total.
            string[] requiredBindingPhases =
                requireCompleteRuntimeBindings
                    ? requiredCorePhases.Concat(new[]
                    {
                        "POPULATION",
                        "CONTAINERS",
                        "FIXED_ITEMS",
                        "LOOT"
                    }).ToArray()
                    : requiredCorePhases;

            CurrentMapId = plan.MapId;
            CurrentLocationId = plan.LocationId;
            CurrentLevelId = plan.LevelId;
            // The estimate uses CurrentPopulationCompiler, which the callers have already switched
            // to the new map.
            RuntimeMapObjects = EstimatedRuntimeObjectCount(generator, CurrentPopulationCompiler);
            // After commit, this metric counts any old roots still active beside
            // the retained new root; zero means no residue.
            UnloadResidueCount = CountActiveGeneratedRoots() - 1 +
                CountActivePopulationRoots() - 1;
            // With one generated root and one population root active, the sum is 0; a leftover
            // second generated root makes it 1 and throws.
            if (UnloadResidueCount != 0)
            {
                throw new InvalidOperationException(
                    "MAP_LOADER_ACTIVE_ROOT_RESIDUE");
            }
            if (CountActiveEnvironmentProfiles() != 1)
            {
                throw new InvalidOperationException(
                    "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE");
            }
            // CompletedLoads rises only after both residue checks pass.
            CompletedLoads++;
            return new ArenaProductionMapLoadResultUnityV01
            {
                Result = "PASS",
                MapId = plan.MapId,
                LocationId = plan.LocationId,
                LevelId = plan.LevelId,
                ArrivalAnchorId = plan.ArrivalAnchorId,
                PackageSha256 = plan.PackageSha256,
                InputFingerprint = plan.InputFingerprint,
                GeneratedObjectCount = generator.GeneratedObjectCount,
                GeneratedColliderCount = generator.GeneratedColliderCount,
                BoundPhaseCount = bindings.Count(value => value.EndsWith(":PASS", StringComparison.Ordinal)),
                RequiredPhaseCount = requiredBindingPhases.Length,
                UnloadResidueCount = UnloadResidueCount,
                PersistentStateApplied = state.IsLoaded,
                PlayerPlaced = playerPlaced,
                BindingResults = bindings.ToArray()
            };
        }

        /// <summary>
        /// Runs the binding checks and throws unless every required phase has a ":PASS" entry;
        /// otherwise it returns all entries, including failures in phases that are not required.
        /// </summary>
        private List<string> RequireBindings(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 populationCompiler,
            ArenaMapPackageManifestV01 manifest,
            string activeLevelId,
            bool requireCompleteRuntimeBindings)
        {
            List<string> bindings = ValidateBindings(
                generator,
                populationCompiler,
                manifest,
                activeLevelId);
            string[] requiredCorePhases =
            {
                "PRESENTATION",
                "COLLISION",
                "DOORS",
                "ANIMATED_SURFACES",
                "WATER_ELEVATION",
                "FIXTURES",
                "TRANSITIONS",
                "AUTOMAP_TOPOLOGY",
                "PERSISTENT_STATE"
            };
            string[] requiredPhases = requireCompleteRuntimeBindings
                ? requiredCorePhases.Concat(new[]
                {
                    "POPULATION",
                    "CONTAINERS",
                    "FIXED_ITEMS",
                    "LOOT"
                }).ToArray()
                : requiredCorePhases;
            // A failure lists the phases in order, for example "MAP_RUNTIME_BINDING_FAILED:
            // DOORS,LOOT".
            string[] failed = requiredPhases.Where(phase =>
                !bindings.Contains(phase + ":PASS", StringComparer.Ordinal)).ToArray();
            if (failed.Length > 0)
            {
                throw new InvalidOperationException(
                    "MAP_RUNTIME_BINDING_FAILED: " + string.Join(",", failed));
            }

            return bindings;
        }

        /// <summary>
        /// Rebuilds the transition runtime components on the generator's markers for the active
        /// level and binds each to its normalized transition and the current sink.
        /// </summary>
        private void ReconcileTransitionRuntimes(
            NormalizedMapUnityGenerator generator,
            ArenaNormalizedMapPackage package,
            string activeLevelId)
        {
            ArenaNormalizedTransition[] normalized = package.LevelTransitions
                .Where(value => string.Equals(
                    value.LevelId,
                    activeLevelId,
                    StringComparison.Ordinal))
                .ToArray();
            // Every transition on the level must have exactly one marker, or the pairing below is
            // impossible.
            if (generator.TransitionMarkers.Length != normalized.Length)
            {
                throw new InvalidOperationException(
                    "MAP_TRANSITION_RUNTIME_CARDINALITY_MISMATCH");
            }

            var runtimes = new List<ArenaMapTransitionRuntimeV01>(normalized.Length);
            for (int index = 0; index < normalized.Length; index++)
            {
                // A marker is paired with the transition whose id the generator lists at the same
                // index; Single throws on a missing or duplicate id.
                ArenaNormalizedTransition transition = normalized.Single(value =>
                    string.Equals(
                        value.TransitionId,
                        generator.TransitionIds[index],
                        StringComparison.Ordinal));
                GameObject marker = generator.TransitionMarkers[index];
                ArenaMapTransitionRuntimeV01 runtime =
                    marker.GetComponent<ArenaMapTransitionRuntimeV01>();
                // An existing runtime component is reused and rebound instead of being added
                // again.
                if (runtime == null)
                {
                    runtime = marker.AddComponent<ArenaMapTransitionRuntimeV01>();
                }
                runtime.Bind(transition);
                runtime.BindActivationSink(transitionActivationSink);
                runtimes.Add(runtime);
            }

            // The kind and source asset arrays are rewritten from the normalized transitions in
            // package order.
            generator.TransitionKinds = normalized.Select(value => value.Kind).ToArray();
            generator.TransitionSourceAssetIds = normalized
                .Select(value => value.SourceAssetId)
                .ToArray();
            generator.TransitionRuntimes = runtimes.ToArray();
        }

        private static void BindTransitionActivationSinks(
            NormalizedMapUnityGenerator generator,
            IArenaMapTransitionActivationSinkV01 sink)
        {
            foreach (ArenaMapTransitionRuntimeV01 runtime in generator.TransitionRuntimes)
            {
                runtime.BindActivationSink(sink);
            }
        }

        private static void BindWildernessGateActivationSinks(
            NormalizedMapUnityGenerator generator,
            IArenaWildernessGateActivationSinkV01 sink)
        {
            // A generator without a root has no gate components to bind.
            if (generator.GeneratedRoot == null)
            {
                return;
            }
            // Inactive gates are included, so they already hold the sink when they are later
            // activated.
            foreach (ArenaWildernessGateRuntimeV01 runtime in generator.GeneratedRoot
                         .GetComponentsInChildren<ArenaWildernessGateRuntimeV01>(true))
            {
                runtime.BindActivationSink(sink);
            }
        }

        /// <summary>
        /// Produces one PHASE:RESULT entry per binding phase by comparing generated counts and
        /// components with what the package and manifest expect for the active level.
        /// </summary>
        private List<string> ValidateBindings(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 populationCompiler,
            ArenaMapPackageManifestV01 manifest,
            string activeLevelId)
        {
            ArenaNormalizedMapPackage package = generator.LoadedPackage
                ?? throw new InvalidOperationException(
                    "Generated map did not retain its normalized package.");
            // The compiler's last plan is reused if it was made for this map; otherwise a plan is
            // compiled here to supply the expected counts.
            ArenaPopulationCompilationPlanV01 populationPlan =
                populationCompiler.LastCompilationPlan != null &&
                string.Equals(
                    populationCompiler.LastCompilationPlan.MapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal)
                    ? populationCompiler.LastCompilationPlan
                    : ArenaPopulationCompilerV02.Compile(package, activeLevelId);

            int expectedDoors = package.DoorDescriptors.Count(value =>
                string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
            int expectedTransitions = package.LevelTransitions.Count(value =>
                string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
            // Anchors of every kind on the active level are expected to match the generator's
            // fixture anchor ids.
            int expectedAnchors = package.PlayerStartAnchors
                .Concat(package.MonsterSpawnAnchors)
                .Concat(package.NpcAnchors)
                .Concat(package.ItemAnchors)
                .Concat(package.LootAnchors)
                .Concat(package.QuestAnchors)
                .Concat(package.TriggerAnchors)
                .Count(value => string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal));
            // A blank generated level id is accepted only for a single-level package whose one
            // level is the active one.
            bool levelActive = string.Equals(
                generator.GeneratedLevelId,
                activeLevelId,
                StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(generator.GeneratedLevelId) &&
                package.Levels.Count == 1 &&
                string.Equals(package.Levels[0].LevelId, activeLevelId, StringComparison.Ordinal);
            bool populationLevelActive = string.Equals(
                populationCompiler.GeneratedLevelId,
                activeLevelId,
                StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(populationCompiler.GeneratedLevelId) &&
                package.Levels.Count == 1 &&
                string.Equals(package.Levels[0].LevelId, activeLevelId, StringComparison.Ordinal);

            var bindings = new List<string>
            {
                (generator.LastReport?.Result == "PASS" &&
                 generator.GeneratedClassicOriginalUnresolvedRendererCount == 0 &&
                 levelActive &&
                 generator.GeneratedLevelCount == 1
                    ? "PRESENTATION:PASS"
                    : "PRESENTATION:FAIL"),
                generator.GeneratedColliderCount > 0 ? "COLLISION:PASS" : "COLLISION:FAIL",
                generator.DoorIds.Length == expectedDoors ? "DOORS:PASS" : "DOORS:FAIL",
                package.FloorDescriptors.Any(value =>
                    value.LevelId == activeLevelId && value.SurfaceAnimationFamilyId != null)
                    ? generator.GeneratedRoot.GetComponentsInChildren<
                        ArenaAnimatedSurfaceRuntime>(true).Length > 0
                        ? "ANIMATED_SURFACES:PASS"
                        : "ANIMATED_SURFACES:FAIL"
                    : "ANIMATED_SURFACES:PASS",
                package.FloorDescriptors.Any(value =>
                    value.LevelId == activeLevelId && value.LiquidFamilyId != null)
                    ? generator.GeneratedRoot.GetComponentsInChildren<
                        ArenaWetChasmTraversalRuntime>(true).Length > 0
                        ? "WATER_ELEVATION:PASS"
                        : "WATER_ELEVATION:FAIL"
                    : "WATER_ELEVATION:PASS",
                generator.AnchorIds.Length == expectedAnchors ? "FIXTURES:PASS" : "FIXTURES:FAIL",
                generator.TransitionIds.Length == expectedTransitions ? "TRANSITIONS:PASS" : "TRANSITIONS:FAIL",
                manifest.StructuralCounts.TryGetValue("automap_levels", out int automapLevels) &&
                package.AutomapTopology.Count == automapLevels
                    ? "AUTOMAP_TOPOLOGY:PASS"
                    : "AUTOMAP_TOPOLOGY:FAIL",
                "PERSISTENT_STATE:PASS"
            };
            // The population passes only with a PASS root for the right level whose actor and
            // entity counts match the plan; containers and fixed items build on that result.
            bool populationPass = populationCompiler.GeneratedRoot != null &&
                populationCompiler.Result == "PASS" &&
                populationLevelActive &&
                populationCompiler.GeneratedActorCount ==
                    populationPlan.Actors.Count &&
                populationCompiler.GeneratedEntityCount ==
                    populationPlan.Entities.Count;
            bool containerPass = populationPass &&
                populationCompiler.GeneratedContainerCount ==
                    populationPlan.Containers.Count;
            bool fixedItemPass = populationPass &&
                populationCompiler.GeneratedFixedItemCount ==
                    populationPlan.FixedItems.Count;
            ArenaPopulationInteractionRuntime[] containerRuntimes =
                populationCompiler.GeneratedRoot == null
                    ? Array.Empty<ArenaPopulationInteractionRuntime>()
                    : populationCompiler.GeneratedRoot
                        .GetComponentsInChildren<ArenaPopulationInteractionRuntime>(true)
                        .Where(value => value.Kind ==
                            ArenaPopulationInteractionKind.Container)
                        .ToArray();
            string expectedLootTable =
                ArenaLootTableIdentityV02.Require(package.Identity.LootTableReference);
            // Loot needs the package's loot table listed in the manifest, and one container
            // runtime per planned container, each with an inventory backend, source-proven loot
            // status and that same table.
            bool lootPass = containerPass &&
                manifest.LootReferences.Contains(
                    expectedLootTable,
                    StringComparer.Ordinal) &&
                containerRuntimes.Length == populationPlan.Containers.Count &&
                containerRuntimes.All(value =>
                    value.InventoryBackendPresent &&
                    string.Equals(
                        value.LootAuthorityStatus,
                        "SOURCE_PROVEN_ACD_LOCATION_LOOT",
                        StringComparison.Ordinal) &&
                    string.Equals(
                        value.LootTableReference,
                        expectedLootTable,
                        StringComparison.Ordinal));
            // A manifest with no references of a kind passes that phase. Otherwise failure is
            // written as a fail-closed stage entry, which lacks ":PASS".
            bindings.Add(manifest.PopulationReferences.Count == 0 || populationPass
                ? "POPULATION:PASS"
                : "POPULATION:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.ContainerReferences.Count == 0 || containerPass
                ? "CONTAINERS:PASS"
                : "CONTAINERS:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.FixedItemReferences.Count == 0 || fixedItemPass
                ? "FIXED_ITEMS:PASS"
                : "FIXED_ITEMS:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.LootReferences.Count == 0 || lootPass
                ? "LOOT:PASS"
                : "LOOT:STAGE_8_FAIL_CLOSED");
            return bindings;
        }

        /// <summary>
        /// Applies saved door states and terrain mutations to a generator, and resets the terrain
        /// context only when a value is passed; the rollback caller passes none.
        /// </summary>
        private void ApplyPersistentState(
            NormalizedMapUnityGenerator generator,
            ArenaPersistentMapStateV01 state,
            bool? restoreTerrainContext = null)
        {
            for (int index = 0; index < generator.DoorIds.Length; index++)
            {
                string doorId = generator.DoorIds[index];
                // A door with no saved value keeps the generator's current state, and that state
                // is added so later captures include it.
                if (!state.DoorOpenById.TryGetValue(doorId, out bool open))
                {
                    open = generator.IsDoorOpen(index);
                    state.DoorOpenById.Add(doorId, open);
                }

                generator.SetDoorOpen(index, open);
            }
            generator.ApplyPersistentTerrainMutations(state);
            if (restoreTerrainContext.HasValue)
            {
                generator.ResetTerrainTypeContext(restoreTerrainContext.Value);
            }
        }

        /// <summary>
        /// Direct mode returns the cached product's package. Store mode reuses the generator's
        /// loaded package before parsing the serialized text.
        /// </summary>
        private ArenaNormalizedMapPackage ResolveBootstrapPackage()
        {
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                EnsureDirectBootstrapPackage();
                return directBootstrapProduct?.Package
                    ?? throw new InvalidOperationException(
                        "DIRECT_BOOTSTRAP_PRODUCT_REQUIRED");
            }
            if (BootstrapGenerator == null || BootstrapPackage == null)
            {
                throw new InvalidOperationException(
                    "Production bootstrap map package and generator are required.");
            }

            return BootstrapGenerator.LoadedPackage
                   ?? BootstrapGenerator.LoadAndValidatePackage(BootstrapPackage.text);
        }

        private ArenaMapPackageManifestV01 ResolveBootstrapManifest()
        {
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                EnsureDirectBootstrapPackage();
                return directBootstrapProduct?.Manifest
                    ?? throw new InvalidOperationException(
                        "DIRECT_BOOTSTRAP_MANIFEST_REQUIRED");
            }

            // Store mode parses the manifest text on every call.
            string manifestJson = BootstrapManifest?.text
                ?? throw new InvalidOperationException(
                    "BOOTSTRAP_MANIFEST_REQUIRED");
            return ParseManifest(manifestJson);
        }

        private string ResolveBootstrapPackageJson()
        {
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                EnsureDirectBootstrapPackage();
                return directBootstrapProduct?.CanonicalPackageJson
                    ?? throw new InvalidOperationException(
                        "DIRECT_BOOTSTRAP_PACKAGE_JSON_REQUIRED");
            }

            return BootstrapPackage?.text
                   ?? throw new InvalidOperationException(
                       "BOOTSTRAP_PACKAGE_REQUIRED");
        }

        private string ResolveBootstrapPackageSha256()
        {
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                EnsureDirectBootstrapPackage();
                return directBootstrapProduct?.PackageSha256
                    ?? throw new InvalidOperationException(
                        "DIRECT_BOOTSTRAP_PACKAGE_HASH_REQUIRED");
            }

            // Store mode hashes the serialized text each time, matching how stored entries are
            // checked.
            string packageJson = BootstrapPackage?.text
                ?? throw new InvalidOperationException(
                    "BOOTSTRAP_PACKAGE_REQUIRED");
            return PackageSha256(packageJson);
        }

        /// <summary>
        /// Returns false only when no player root exists; otherwise placement either succeeds and
        /// returns true, or throws.
        /// </summary>
        private bool PlacePlayer(
            NormalizedMapUnityGenerator generator,
            ArenaProductionMapLoadPlanV01 plan,
            ArenaPersistentMapStateV01 state)
        {
            if (PlayerRoot == null)
            {
                return false;
            }

            // A first arrival snaps to the exact source cell/anchor. Returning to a
            // previously saved map keeps its saved point; both paths must verify
            // Unity floor support before committing owner state.
            ArenaMapPositionV01 arrivalPoint =
                plan.PlacePlayerAtArrival
                    ? plan.ArrivalPoint
                    : state.PlayerPosition;
            PlacePlayerOnSupportedFloor(
                generator,
                plan.LevelId,
                arrivalPoint,
                "COMMIT:" + plan.ArrivalAnchorId,
                allowSourcePartialEdgeSupport: plan.SourceBuildingPartialEdgeReturn,
                state);
            return true;
        }

        /// <summary>
        /// Revalidates the already-active bootstrap arrival against the current
        /// persistent state's exact point.
        /// </summary>
        public void RevalidateBootstrapArrivalSupport(ArenaWorldRuntimeStateV01 world)
        {
            // Places the player again at the saved point of the live bootstrap. It requires the
            // bootstrap to be current and the saved map and level to match the loader's identity.
            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            if (BootstrapGenerator == null || CurrentGenerator != BootstrapGenerator)
            {
                throw new InvalidOperationException(
                    "BOOTSTRAP_ARRIVAL_REVALIDATION_CURRENT_MAP_REQUIRED");
            }

            ArenaPersistentMapStateV01 state = world.RequireCurrent();
            if (!string.Equals(
                    state.MapId,
                    CurrentMapId,
                    StringComparison.Ordinal) ||
                !string.Equals(
                    state.LastLevelId,
                    CurrentLevelId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "BOOTSTRAP_ARRIVAL_REVALIDATION_STATE_IDENTITY_MISMATCH");
            }

            PlacePlayerOnSupportedFloor(
                BootstrapGenerator,
                state.LastLevelId,
                state.PlayerPosition,
                "ACTIVATION_RELEASE:" + state.LastArrivalAnchorId,
                false,
                state);
            PlayableController?.SynchronizePlayerTransformProjection();
        }

        /// <summary>
        /// Determines whether the current load's saved player position depends on
        /// saved terrain support and must be revalidated.
        /// </summary>
        public bool NeedsSavedTerrainArrivalRevalidation(
            ArenaWorldRuntimeStateV01 world)
        {
            // Checks support from the strongest evidence down: typed floor support, saved raised
            // support, then a dry chasm wall cell allowed by the saved state; any of these means
            // revalidation is needed.
            NormalizedMapUnityGenerator generator = CurrentGenerator
                ?? throw new InvalidOperationException(
                    "SAVED_TERRAIN_CURRENT_MAP_REQUIRED");
            ArenaPersistentMapStateV01 state = world.RequireCurrent();
            if (PlayerRoot == null ||
                state.MapId != CurrentMapId ||
                state.LastLevelId != CurrentLevelId)
            {
                throw new InvalidOperationException(
                    "SAVED_TERRAIN_ARRIVAL_STATE_IDENTITY_MISMATCH");
            }

            // The saved point is converted to a cell so the floor and registry lookups below use
            // cell coordinates.
            int arrivalCellX = ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                state.PlayerPosition.X);
            int arrivalCellY = ArenaCoordinateBridgeV01.ArenaUnitsToCell(
                state.PlayerPosition.Y);
            if (generator.TryGetTypedFloorSupport(
                    state.LastLevelId,
                    arrivalCellX,
                    arrivalCellY,
                    out _,
                    out _))
            {
                return true;
            }

            ArenaNormalizedMapPackage package = generator.LoadedPackage
                ?? throw new InvalidOperationException(
                    "SAVED_TERRAIN_PACKAGE_REQUIRED");
            // Single throws unless the cell has exactly one FLOOR descriptor and exactly one
            // registry entry.
            ArenaNormalizedSurfaceDescriptor arrivalFloor = package.FloorDescriptors
                .Single(value => value.LevelId == state.LastLevelId &&
                    value.X == arrivalCellX &&
                    value.Y == arrivalCellY &&
                    value.Role == "FLOOR");
            ArenaNormalizedCell arrivalCell = package.CellRegistry.Single(value =>
                value.LevelId == state.LastLevelId &&
                value.X == arrivalCellX &&
                value.Y == arrivalCellY);
            // A save written while the player stood on a raised terrain component
            // is revalidated against that saved persistence block.
            if (ArenaProductionMapLoaderRuntimeV01.SavedRaisedArrivalSupport(
                    package,
                    arrivalCell,
                    state.PlayerPosition,
                    state) != null)
            {
                return true;
            }
            // A wall cell counts only when the saved state allows dry chasm occupancy and the
            // saved point is a chasm arrival cell.
            if (arrivalCell.MapKind == "Wall" &&
                ArenaTerrainMagicRuntimeV01.IsSourceDryChasmOccupancyAllowed(
                    state,
                    arrivalCell) &&
                ArenaProductionMapLoaderRuntimeV01.IsSavedChasmArrivalCell(
                    package,
                    arrivalCell,
                    state.PlayerPosition,
                    state))
            {
                return true;
            }
            // The final argument supplies the default traversability that the saved terrain state
            // can override.
            bool arrivalTraversable =
                ArenaTerrainMagicRuntimeV01.ResolveTraversability(
                    state,
                    state.LastLevelId,
                    arrivalCellX,
                    arrivalCellY,
                    true);

            // No retained-floor support was found. A chasm floor or a blocking
            // cell needs no revalidation here.
            if (ArenaNormalizedMapImporterV02.IsChasmKind(arrivalFloor.Kind) ||
                !arrivalTraversable)
            {
                return false;
            }

            // Otherwise revalidation is needed when the player is below the restored floor top.
            // With elevation 100 and a scale of 0.01, the top is 1.0; a skin width of 0.08 sets
            // the tolerance, so a local height of 0.9 is under 0.92 and returns true.
            Transform mapRoot = generator.GeneratedRoot
                ?? throw new InvalidOperationException(
                    "SAVED_TERRAIN_GENERATED_ROOT_REQUIRED");
            float restoredFloorTop = arrivalFloor.FloorElevationArenaUnits *
                generator.PresentationCompiler.RequiredProfile
                    .UnityUnitsPerOriginalVerticalUnit;
            CharacterController residencyController = PlayerRoot.GetComponent<CharacterController>();
            // The tolerance is at least 0.001 and uses the controller's skin width when a
            // controller is present.
            float residencyTolerance = Mathf.Max(
                0.001f,
                residencyController?.skinWidth ?? 0.001f);
            return mapRoot.InverseTransformPoint(PlayerRoot.position).y <
                restoredFloorTop - residencyTolerance;
        }

        /// <summary>
        /// Re-runs the saved-terrain arrival support placement and reapplies the
        /// saved heading. It does not replay doors, mutations, or state.
        /// </summary>
        public void RevalidateSavedTerrainArrivalSupport(
            ArenaWorldRuntimeStateV01 world)
        {
            // Places the player again with partial-edge support disabled, then reapplies the saved
            // heading from state.
            NormalizedMapUnityGenerator generator = CurrentGenerator
                ?? throw new InvalidOperationException(
                    "SAVED_TERRAIN_CURRENT_MAP_REQUIRED");
            ArenaPersistentMapStateV01 state = world.RequireCurrent();
            if (PlayerRoot == null ||
                state.MapId != CurrentMapId ||
                state.LastLevelId != CurrentLevelId)
            {
                throw new InvalidOperationException(
                    "SAVED_TERRAIN_ARRIVAL_STATE_IDENTITY_MISMATCH");
            }

            PlacePlayerOnSupportedFloor(
                generator,
                state.LastLevelId,
                state.PlayerPosition,
                "SAVED_TERRAIN_RELEASE:" + state.LastArrivalAnchorId,
                allowSourcePartialEdgeSupport: false,
                state);
            // Headings run from 0 to 511 per full turn, so each unit is 360/512 = 0.703125
            // degrees; a heading of 128 gives 90 degrees.
            PlayerRoot.rotation = Quaternion.Euler(
                0.0f,
                state.PlayerFacing * 0.703125f,
                0.0f);
            PlayableController?.SynchronizePlayerTransformProjection();
        }

        /// <summary>
        /// Rotates the placed player to the heading required for a random-dungeon arrival. It reads
        /// the rotation back from the transform to prove it took effect, then stores the heading
        /// and checks the controller's projection.
        /// </summary>
        private void ApplyPreservedArrivalFacing(
            ArenaPersistentMapStateV01 state,
            int incomingFacing)
        {
            if (PlayerRoot == null)
            {
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_PLAYER_ROOT_REQUIRED");
            }

            int requiredTrigonometricFacing =
                ArenaRandomDungeonArrivalFacingRuntimeV01
                    .ResolveRequiredIncomingHeading(
                        state.MapFamily,
                        state.LastArrivalAnchorId,
                        placePlayerAtArrival: true,
                        incomingFacing);
            PlayerRoot.rotation = Quaternion.Euler(
                0.0f,
                requiredTrigonometricFacing * 0.703125f,
                0.0f);
            // The transforms are synchronized so the rotation read back below is the one physics
            // and rendering use.
            Physics.SyncTransforms();
            // Converts degrees back to heading units and wraps them with & 511; 90 degrees gives
            // 128, and 360 degrees rounds to 512, which wraps to 0.
            int committedTrigonometricFacing =
                Mathf.RoundToInt(
                    Mathf.Repeat(PlayerRoot.eulerAngles.y, 360.0f) *
                    512.0f / 360.0f) &
                511;
            if (committedTrigonometricFacing != requiredTrigonometricFacing)
            {
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_TRANSFORM_COMMIT_MISMATCH");
            }
            state.PlayerFacing = requiredTrigonometricFacing;
            PlayableController?.SynchronizePlayerTransformProjection();
            if (PlayableController?.State != null &&
                PlayableController.State.Player.FacingHeading !=
                    requiredTrigonometricFacing)
            {
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_RUNTIME_PROJECTION_MISMATCH");
            }
        }

        /// <summary>
        /// Moves the player onto the exact floor that supports a point, after proving the source
        /// cell may be occupied and the generated collider sits where the package says. It then
        /// confirms the character controller is grounded on it.
        /// </summary>
        private void PlacePlayerOnSupportedFloor(
            NormalizedMapUnityGenerator generator,
            string levelId,
            ArenaMapPositionV01 point,
            string arrivalOwner,
            bool allowSourcePartialEdgeSupport,
            ArenaPersistentMapStateV01 persistent = null)
        {
            if (PlayerRoot == null)
            {
                throw new InvalidOperationException(
                    "PLAYER_PLACEMENT_ROOT_REQUIRED");
            }
            Transform mapRoot = generator.GeneratedRoot
                ?? throw new InvalidOperationException(
                    "PLAYER_PLACEMENT_MAP_ROOT_REQUIRED");
            ArenaNormalizedMapPackage package = generator.LoadedPackage
                ?? throw new InvalidOperationException(
                    "PLAYER_PLACEMENT_PACKAGE_REQUIRED");
            // The point is converted to its cell, and that cell must exist in the registry for
            // this level.
            ArenaCoordinateBridgeCellV01 arrivalCell =
                ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(point.X, point.Y);
            ArenaNormalizedCell cell = package.CellRegistry.SingleOrDefault(value =>
                    string.Equals(value.LevelId, levelId, StringComparison.Ordinal) &&
                    value.X == arrivalCell.X &&
                    value.Y == arrivalCell.Y)
                ?? throw new InvalidOperationException(
                    $"PLAYER_ARRIVAL_CELL_MISSING:{levelId}:{arrivalCell.X}:{arrivalCell.Y}");
            // A cell is traversable from source data when it is not solid and is walkable with or
            // without an open door.
            bool sourceCellTraversable =
                !cell.Solid && (cell.WalkableWithoutDoors || cell.WalkableWhenDoorOpen);
            // A blocked cell may still be accepted as a partial-edge return when it
            // carries a non-colliding lower "Edge" wall descriptor.
            bool sourcePartialEdgeReturn =
                !sourceCellTraversable && allowSourcePartialEdgeSupport &&
                package.WallDescriptors.Any(value =>
                    string.Equals(value.LevelId, levelId, StringComparison.Ordinal) &&
                    value.X == arrivalCell.X && value.Y == arrivalCell.Y &&
                    !string.Equals(value.Role, "UPPER_WALL", StringComparison.Ordinal) &&
                    string.Equals(value.Kind, "Edge", StringComparison.Ordinal) &&
                    !value.ColliderEnabled);
            // A blocked cell is also accepted when the package marks it as a non-colliding arrival
            // cell.
            bool sourceNonCollidingArrivalFloor = !sourceCellTraversable &&
                ArenaProductionMapLoaderRuntimeV01.IsSourceNonCollidingArrivalCell(package, cell);
            bool sourceTraversable = sourceCellTraversable ||
                sourcePartialEdgeReturn ||
                sourceNonCollidingArrivalFloor;
            ArenaNormalizedSurfaceDescriptor onlySavedChasmRemainingFloor = null;
            // With saved state, terrain changes such as restored chasm floors or raised floors can
            // make a blocked source cell occupiable again, or the reverse.
            if (persistent != null)
            {
                // The saved entry must belong to this package and level, or its mutations would be
                // applied to the wrong map.
                if (persistent.MapId != package.Identity.MapId ||
                    persistent.LastLevelId != levelId)
                {
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_TERRAIN_STATE_IDENTITY_MISMATCH");
                }
                bool savedChasmArrivalCell =
                    ArenaProductionMapLoaderRuntimeV01.IsSavedChasmArrivalCell(
                        package,
                        cell,
                        point,
                        persistent);
                ArenaNormalizedSurfaceDescriptor savedRaisedFloor =
                    ArenaProductionMapLoaderRuntimeV01.SavedRaisedArrivalSupport(
                        package,
                        cell,
                        point,
                        persistent);
                // Saved terrain decides traversability using the source result as the default; a
                // saved chasm arrival is also accepted when typed chasm occupancy is allowed.
                sourceTraversable = ArenaTerrainMagicRuntimeV01.ResolveTraversability(
                    persistent,
                    levelId,
                    arrivalCell.X,
                    arrivalCell.Y,
                    sourceTraversable || savedChasmArrivalCell ||
                        savedRaisedFloor != null) ||
                    savedChasmArrivalCell &&
                    ArenaTerrainMagicRuntimeV01.IsTypedChasmOccupancyAllowed(
                        persistent,
                        cell);
                onlySavedChasmRemainingFloor = savedRaisedFloor;
            }
            if (!sourceTraversable)
            {
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_CELL_NOT_SOURCE_WALKABLE:" + cell.CellId);
            }

            // Every arrival cell must have a source FLOOR descriptor, even when a different floor
            // is chosen below.
            ArenaNormalizedSurfaceDescriptor floor = package.FloorDescriptors.SingleOrDefault(
                    value => string.Equals(value.LevelId, levelId, StringComparison.Ordinal) &&
                        value.X == arrivalCell.X && value.Y == arrivalCell.Y &&
                        string.Equals(value.Role, "FLOOR", StringComparison.Ordinal))
                ?? throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_SOURCE_FLOOR_MISSING:" + cell.CellId);
            Transform floorRoot = null;
            Transform floorObject;
            Collider floorCollider;
            // Floor choice in order: a saved raised floor, then typed floor support from the
            // generator, then a floor created on a chasm by a saved mutation, and otherwise the
            // source descriptor.
            if (onlySavedChasmRemainingFloor != null)
            {
                floor = onlySavedChasmRemainingFloor;
            }
            else if (generator.TryGetTypedFloorSupport(
                    levelId,
                    arrivalCell.X,
                    arrivalCell.Y,
                    out ArenaNormalizedSurfaceDescriptor typedFloor,
                    out Transform typedFloorRoot))
            {
                floor = typedFloor;
                floorRoot = typedFloorRoot;
            }
            else if (persistent != null &&
                     ArenaNormalizedMapImporterV02.IsChasmKind(floor.Kind) &&
                     ArenaTerrainMagicRuntimeV01.Mutations(persistent, levelId).Any(value =>
                         value.X == arrivalCell.X &&
                         value.Y == arrivalCell.Y &&
                         value.FloorPresent == true))
            {
                (ArenaNormalizedSurfaceDescriptor sourceFloor, Transform createdRoot) =
                    generator.RequireCreatedFloorSupport(
                        levelId,
                        arrivalCell.X,
                        arrivalCell.Y);
                floor = sourceFloor;
                floorRoot = createdRoot;
            }
            // A non-colliding floor cannot hold the character controller, so it is rejected.
            if (!floor.ColliderEnabled)
            {
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_SOURCE_FLOOR_NONCOLLIDING:" + floor.SurfaceId);
            }
            // Partial-edge and non-colliding arrivals must land on a floor marked WALKABLE.
            if ((sourcePartialEdgeReturn || sourceNonCollidingArrivalFloor) &&
                !string.Equals(floor.Collision, "WALKABLE", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_PARTIAL_EDGE_FLOOR_NOT_WALKABLE:" +
                    floor.SurfaceId);
            }
            // Batched wilderness floors share one mesh collider, so they have no per-surface child
            // object to look up.
            bool batchedWildernessFloor = onlySavedChasmRemainingFloor == null &&
                floorRoot == null &&
                generator.UsesBatchedWildernessFloors;
            if (batchedWildernessFloor)
            {
                MeshCollider batchCollider = generator.BatchedWildernessFloorCollider
                    ?? throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_BATCHED_WILDERNESS_COLLIDER_MISSING");
                floorObject = batchCollider.transform;
                floorCollider = batchCollider;
            }
            else
            {
                // Without a typed root, the floor object is the child named after the surface id,
                // found among inactive children too; a missing name or a duplicate throws.
                floorObject = floorRoot ?? System.Linq.Enumerable.SingleOrDefault(
                        mapRoot.GetComponentsInChildren<Transform>(true),
                        value => string.Equals(value.name, floor.SurfaceId, StringComparison.Ordinal))
                    ?? throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_GENERATED_FLOOR_MISSING:" + floor.SurfaceId);
                floorCollider = floorObject.GetComponent<BoxCollider>()
                    ?? throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_FLOOR_COLLIDER_MISSING:" + floor.SurfaceId);
            }
            // The collider must be active, enabled and solid, not a trigger, before placement
            // relies on it.
            if (!floorObject.gameObject.activeInHierarchy ||
                !floorCollider.enabled || floorCollider.isTrigger)
            {
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_FLOOR_COLLIDER_INACTIVE:" + floor.SurfaceId);
            }

            // The vertical scale comes from the presentation profile, with a fixed fallback when
            // no compiler is present.
            var floorSourceArenaUnitsAsUnity =
                generator.PresentationCompiler?.RequiredProfile.UnityUnitsPerOriginalVerticalUnit ?? 0.0078125f;
            // A typed wet chasm floor uses its liquid bottom elevation when one is given, and its
            // floor elevation otherwise.
            int bridgeFloorElevationArenaUnits =
                floorRoot != null && floor.Kind == "WetChasm"
                    ? floor.LiquidBottomElevationArenaUnits ??
                        floor.FloorElevationArenaUnits
                    : floor.FloorElevationArenaUnits;
            float arrivalFloorTopUnity =
                bridgeFloorElevationArenaUnits * floorSourceArenaUnitsAsUnity;
            if (onlySavedChasmRemainingFloor != null)
            {
                // Raised-floor descriptors carry their own vertical offset and
                // size; the top is the offset plus at least the floor thickness.
                float floorThickness = generator.PresentationCompiler
                    ?.RequiredProfile.FloorThickness ?? 0.1f;
                // With an offset of 64, a size of 8, a scale of 0.01 and a thickness of 0.1, the
                // top is 0.64 + max(0.08, 0.1) = 0.74.
                arrivalFloorTopUnity =
                    onlySavedChasmRemainingFloor
                        .OriginalVerticalOffsetArenaUnits.Value *
                        floorSourceArenaUnitsAsUnity +
                    Mathf.Max(
                        onlySavedChasmRemainingFloor
                            .OriginalVerticalSizeArenaUnits.Value *
                        floorSourceArenaUnitsAsUnity,
                        floorThickness);
            }
            // Converts the Arena point and floor top into a world position relative to the map
            // root.
            Vector3 targetUnity = ArenaUnityCoordinateBridgeV01.ArenaUnitsToUnityWorld(
                mapRoot,
                point.X,
                point.Y,
                arrivalFloorTopUnity);
            // Transform changes are synced into physics so that the raycast and bounds below see
            // current positions.
            Physics.SyncTransforms();
            if (batchedWildernessFloor)
            {
                // The probe starts 0.25 above the target along the map's up axis and reaches 0.5
                // down, and it must hit within 0.001 of the target.
                Vector3 upward = mapRoot.TransformDirection(Vector3.up).normalized;
                var supportProbe = new Ray(targetUnity + upward * 0.25f, -upward);
                if (!floorCollider.Raycast(supportProbe, out RaycastHit supportHit, 0.5f) ||
                    Vector3.Distance(supportHit.point, targetUnity) > 0.001f)
                {
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_BATCHED_FLOOR_SUPPORT_MISMATCH:" + floor.SurfaceId);
                }
            }
            else
            {
                // For a box floor, the target must lie on its top face within 0.001, and inside
                // its x and z extent widened by 0.001.
                Bounds floorBounds = floorCollider.bounds;
                if (Mathf.Abs(floorBounds.max.y - targetUnity.y) > 0.001f ||
                    targetUnity.x < floorBounds.min.x - 0.001f ||
                    targetUnity.x > floorBounds.max.x + 0.001f ||
                    targetUnity.z < floorBounds.min.z - 0.001f ||
                    targetUnity.z > floorBounds.max.z + 0.001f)
                {
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_FLOOR_SUPPORT_MISMATCH:" + floor.SurfaceId);
                }
            }

            var controller = PlayerRoot.GetComponent<CharacterController>()
                ?? throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_CHARACTER_CONTROLLER_REQUIRED");
            // The controller is disabled during the move so it cannot override the position
            // assignment; it is re-enabled in the finally block even if the move throws.
            bool controllerWasEnabled = controller.enabled;
            float groundingDistance = 0.0f;
            // Disable only the body shape during exact support placement, then
            // prove that it can settle back onto the already-resolved floor.
            if (controllerWasEnabled)
            {
                controller.enabled = false;
            }
            try
            {
                PlayerRoot.position = targetUnity;
                Physics.SyncTransforms();
            }
            finally
            {
                if (controllerWasEnabled)
                {
                    controller.enabled = true;
                }
                Physics.SyncTransforms();
            }

            if (controllerWasEnabled)
            {
                // The probe moves at least the skin width, or just past the minimum move distance:
                // with a skin of 0.08 and a minimum of 0.001 it moves 0.08.
                groundingDistance = Mathf.Max(
                    controller.skinWidth,
                    controller.minMoveDistance + 0.001f);
                CollisionFlags groundingFlags =
                    controller.Move(Vector3.down * groundingDistance);
                Physics.SyncTransforms();
                // The downward move must report contact below and leave the controller grounded;
                // otherwise placement throws.
                if ((groundingFlags & CollisionFlags.Below) == 0 ||
                    !controller.isGrounded)
                {
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_CHARACTER_CONTROLLER_NOT_GROUNDED:" +
                        floor.SurfaceId);
                }
            }

            // A vertical drift larger than the grounding probe means the body
            // did not settle on the resolved floor.
            float committedDelta = Mathf.Abs(PlayerRoot.position.y - targetUnity.y);
            // Drift within the probe distance is corrected by snapping back once; larger drift, or
            // drift with the controller disabled, throws.
            if (committedDelta > 0.001f)
            {
                if (!controllerWasEnabled || committedDelta > groundingDistance + 0.001f)
                {
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_POSITION_COMMIT_MISMATCH:" + floor.SurfaceId +
                        string.Format(
                            ";delta={0:F6};probe={1:F6}",
                            committedDelta,
                            groundingDistance));
                }

                controller.enabled = false;
                try
                {
                    PlayerRoot.position = targetUnity;
                    Physics.SyncTransforms();
                }
                finally
                {
                    controller.enabled = true;
                    Physics.SyncTransforms();
                }
            }

            // A final check confirms the position held after the correction.
            if (Mathf.Abs(PlayerRoot.position.y - targetUnity.y) > 0.001f)
            {
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_POSITION_RECOMMIT_MISMATCH:" +
                    floor.SurfaceId);
            }
        }

        /// <summary>
        /// Deep copy through a JSON round trip with the shared options, so only members that
        /// serialize carry over into the snapshot.
        /// </summary>
        private static ArenaWorldRuntimeStateV01 CloneWorldState(ArenaWorldRuntimeStateV01 world)
        {
            string snapshotJson = JsonSerializer.Serialize(world, JsonOptions);
            return JsonSerializer.Deserialize<ArenaWorldRuntimeStateV01>(snapshotJson, JsonOptions)
                   ?? throw new InvalidOperationException("MAP_LOADER_WORLD_ROLLBACK_SNAPSHOT_INVALID");
        }

        /// <summary>
        /// Copies the snapshot's members into the existing world instance so references held
        /// elsewhere stay valid, then validates the result.
        /// </summary>
        private static void RestoreWorldState(
            ArenaWorldRuntimeStateV01 destination,
            ArenaWorldRuntimeStateV01 snapshot)
        {
            destination.SchemaId = snapshot.SchemaId;
            destination.CurrentMapId = snapshot.CurrentMapId;
            destination.CurrentLocationId = snapshot.CurrentLocationId;
            destination.CurrentLevelId = snapshot.CurrentLevelId;
            destination.CurrentArrivalAnchorId = snapshot.CurrentArrivalAnchorId;
            destination.Lifecycle = snapshot.Lifecycle;
            destination.LoadSequence = snapshot.LoadSequence;
            // The maps dictionary and return contexts are replaced by the snapshot's instances,
            // not merged.
            destination.Maps = snapshot.Maps;
            destination.ReturnContextByDestinationMapId =
                snapshot.ReturnContextByDestinationMapId;
            destination.Validate();
        }

        /// <summary>
        /// Reinstates the prior generator and population after a failed commit. It returns any
        /// failure instead of throwing, so the caller can raise both errors together.
        /// </summary>
        private Exception TryRestorePriorRuntime(
            ArenaWorldRuntimeStateV01 world,
            ArenaWorldRuntimeStateV01 rollbackWorld,
            NormalizedMapUnityGenerator prior,
            ArenaPopulationCompilerRuntimeV01 priorPopulation)
        {
            try
            {
                // Without a snapshot, world state and loader identity are left alone and only the
                // prior roots and environment are reactivated.
                if (rollbackWorld == null)
                {
                    // No world snapshot was taken. Reactivate only the prior
                    // generator and population that were present.
                    if (prior?.GeneratedRoot != null)
                    {
                        prior.GeneratedRoot.gameObject.SetActive(true);
                    }
                    if (priorPopulation?.GeneratedRoot != null)
                    {
                        priorPopulation.GeneratedRoot.gameObject.SetActive(true);
                    }
                    prior?.ActivateMapEnvironment();
                    return null;
                }

                // World state is restored first, so the controller bind below reads the prior
                // map's persistent entry.
                RestoreWorldState(world, rollbackWorld);
                CurrentGenerator = prior;
                CurrentPopulationCompiler = priorPopulation;
                if (prior != null)
                {
                    BindTransitionActivationSinks(prior, transitionActivationSink);
                    BindWildernessGateActivationSinks(
                        prior,
                        wildernessGateActivationSink);
                    if (prior.GeneratedRoot != null)
                    {
                        prior.GeneratedRoot.gameObject.SetActive(true);
                    }
                    prior.ActivateMapEnvironment();
                }
                if (priorPopulation?.GeneratedRoot != null)
                {
                    priorPopulation.GeneratedRoot.gameObject.SetActive(true);
                }
                // The controller is rebound and the player restored only when the restored world
                // is active authored and both prior owners exist; otherwise the loader reads as
                // empty.
                if (world.Lifecycle == ArenaProductionMapLifecycleV01.ActiveAuthored &&
                    prior != null &&
                    priorPopulation != null)
                {
                    ArenaPersistentMapStateV01 rollbackState = world.RequireCurrent();
                    PlayableController?.BindActiveMapRuntime(
                        prior,
                        priorPopulation,
                        rollbackState,
                        restoreExistingState: true);
                    ApplyPersistentState(prior, rollbackState);
                    RestorePlayerPosition(prior, rollbackState);
                    CurrentMapId = world.CurrentMapId;
                    CurrentLocationId = world.CurrentLocationId;
                    CurrentLevelId = world.CurrentLevelId;
                    RuntimeMapObjects = EstimatedRuntimeObjectCount(prior, priorPopulation);
                }
                else
                {
                    PlayableController?.UnbindActiveMapRuntime();
                    CurrentMapId = "";
                    CurrentLocationId = "";
                    CurrentLevelId = "";
                    RuntimeMapObjects = 0;
                }
                // Unlike the check after commit, residue is clamped at zero per half, so a state
                // with no active roots reports 0 here.
                UnloadResidueCount = Math.Max(0, CountActiveGeneratedRoots() - 1) +
                    Math.Max(0, CountActivePopulationRoots() - 1);
                return null;
            }
            catch (Exception failure)
            {
                return failure;
            }
        }

        /// <summary>
        /// Rollback placement allows partial-edge support and does nothing when there is no player
        /// root.
        /// </summary>
        private void RestorePlayerPosition(
            NormalizedMapUnityGenerator generator,
            ArenaPersistentMapStateV01 state)
        {
            if (PlayerRoot == null)
            {
                return;
            }

            PlacePlayerOnSupportedFloor(
                generator,
                state.LastLevelId,
                state.PlayerPosition,
                "ROLLBACK:" + state.LastArrivalAnchorId,
                allowSourcePartialEdgeSupport: true,
                state);
        }

        /// <summary>
        /// Suppresses every transition runtime whose source cell matches the parsed cell id, until
        /// the player leaves it.
        /// </summary>
        private static void SuppressTransitionAtCell(
            NormalizedMapUnityGenerator generator,
            string transitionCellId)
        {
            ArenaMapCellDestinationV01 destination =
                ArenaMapTransitionDestinationRuntimeV01.ParseCell(transitionCellId);
            foreach (ArenaMapTransitionRuntimeV01 runtime in generator.TransitionRuntimes
                         .Where(value => string.Equals(
                                 value.LevelId,
                                 destination.LevelId,
                                 StringComparison.Ordinal) &&
                             value.SourceX == destination.CellX &&
                             value.SourceY == destination.CellY))
            {
                runtime.SuppressUntilPlayerExit();
            }
        }

        /// <summary>
        /// Unloads the map before destroying its owner, and counts the release as an unload.
        /// </summary>
        private void ReleaseDynamicGenerator(NormalizedMapUnityGenerator generator)
        {
            generator.UnloadGeneratedMap();
            DestroyOwned(generator.gameObject);
            CompletedUnloads++;
        }

        /// <summary>
        /// Counts each existing root as one object plus its contents. A map root with 500 objects
        /// and a population root with 10 actors, 20 entities, 3 containers, 2 fixed items and 5
        /// citizens give 501 + 41 = 542.
        /// </summary>
        private static int EstimatedRuntimeObjectCount(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 population)
        {
            int mapCount = generator.GeneratedRoot == null
                ? 0
                : 1 + generator.GeneratedObjectCount;
            if (population?.GeneratedRoot == null)
            {
                return mapCount;
            }

            return mapCount + 1 + population.GeneratedActorCount +
                population.GeneratedEntityCount +
                population.GeneratedContainerCount +
                population.GeneratedFixedItemCount +
                population.GeneratedCitizenCount;
        }

        /// <summary>
        /// Empty JSON returns the given hash only if it is 64 lowercase hex characters. With JSON,
        /// the computed hash is returned, and a supplied hash must be valid and equal to it.
        /// Uppercase hex counts as invalid.
        /// </summary>
        private static string ResolvePackageSha256(
            string packageJson,
            string precomputedPackageSha256)
        {
            string expected = precomputedPackageSha256 ?? "";
            bool shaValid = expected.Length == 64 &&
                expected.All(value => (value >= '0' && value <= '9') ||
                    (value >= 'a' && value <= 'f'));
            if (string.IsNullOrWhiteSpace(packageJson))
            {
                if (!shaValid)
                {
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_JSON_OR_VERIFIED_SHA256_REQUIRED");
                }

                return expected;
            }

            string actual = PackageSha256(packageJson);
            if (expected.Length > 0 &&
                (!shaValid || !string.Equals(expected, actual, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException("MAP_PACKAGE_SHA256_MISMATCH");
            }

            return actual;
        }

        /// <summary>
        /// A window either carries a non-empty compressed canonical payload, or it has the
        /// source-composition disposition with an empty payload and zero length. Its map id must
        /// parse to its own location and block coordinates.
        /// </summary>
        private static void ValidateVerifiedWildernessWindow(
            ArenaWildernessRuntimeWindowV01 window)
        {
            if (window == null)
            {
                throw new ArgumentNullException(nameof(window));
            }
            bool sourceCompositionWithoutCanonicalPayload =
                !window.HasCanonicalPackagePayload &&
                string.Equals(
                    window.PackagePayloadDisposition,
                    "SOURCE_COMPOSITION_RUNTIME_FINGERPRINT_SHA256",
                    StringComparison.Ordinal) &&
                window.CompressedPackageJson != null &&
                window.CompressedPackageJson.Length == 0 &&
                window.PackageJsonUtf8Length == 0;
            bool payloadIdentityValid = window.HasCanonicalPackagePayload
                ? window.CompressedPackageJson != null &&
                  window.CompressedPackageJson.Length > 0 &&
                  window.PackageJsonUtf8Length > 0
                : sourceCompositionWithoutCanonicalPayload;
            // Package, manifest and window must agree on map id and location, and the window's
            // level must exist in its package.
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    window.MapId,
                    out string mapLocationId,
                    out int mapX,
                    out int mapY) ||
                !string.Equals(mapLocationId, window.LocationId, StringComparison.Ordinal) ||
                mapX != window.WindowBlockX ||
                mapY != window.WindowBlockY ||
                !string.Equals(window.Package.Identity.MapId, window.MapId, StringComparison.Ordinal) ||
                !string.Equals(window.Manifest.MapId, window.MapId, StringComparison.Ordinal) ||
                !string.Equals(window.Manifest.LocationId, window.LocationId, StringComparison.Ordinal) ||
                !window.Package.Levels.Any(value => string.Equals(
                    value.LevelId,
                    window.LevelId,
                    StringComparison.Ordinal)) ||
                !payloadIdentityValid)
            {
                throw new InvalidOperationException("VERIFIED_WILDERNESS_WINDOW_IDENTITY_INVALID");
            }

            // The result is discarded; the call only enforces a well-formed hash.
            _ = ResolvePackageSha256("", window.PackageSha256);
        }

        /// <summary>
        /// Inactive components are included in the scan, but only roots active in the hierarchy
        /// count, so roots under a hidden staging owner are not counted.
        /// </summary>
        private int CountActiveGeneratedRoots()
        {
            return GetComponentsInChildren<NormalizedMapUnityGenerator>(true).Count(value =>
                value.GeneratedRoot != null &&
                value.GeneratedRoot.gameObject.activeInHierarchy);
        }

        private int CountActivePopulationRoots()
        {
            return GetComponentsInChildren<ArenaPopulationCompilerRuntimeV01>(true).Count(value =>
                value.GeneratedRoot != null &&
                value.GeneratedRoot.gameObject.activeInHierarchy);
        }

        private int CountActiveEnvironmentProfiles()
        {
            // Counts V02 compilers whose environment runtime reports itself active.
            return GetComponentsInChildren<ArenaMapPresentationCompilerV02>(true).Count(value =>
                value.EnvironmentRuntime?.IsEnvironmentActive == true);
        }

        /// <summary>
        /// Gives other types in this assembly the same hide-then-destroy routine for staging
        /// owners.
        /// </summary>
        internal static void DestroyStagingOwner(GameObject value) =>
            DestroyOwned(value);

        private static void DestroyOwned(GameObject value)
        {
            // Destroy is deferred; deactivation preserves immediate lifecycle asserts.
            value.SetActive(false);
            // Unity's Destroy takes effect later, while the deactivation above applies at once to
            // the counts that follow.
            Destroy(value);
        }
    }
}
