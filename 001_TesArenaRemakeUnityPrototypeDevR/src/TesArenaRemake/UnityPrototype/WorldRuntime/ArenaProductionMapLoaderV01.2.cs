/*
 * Loads, swaps and unloads normalized map packages in a Unity scene, reading them from the
 * direct-source runtime provider when ArenaDirectSourceRuntimeV01.Active is set and otherwise from
 * two JSON package stores plus bootstrap TextAssets. Every non-bootstrap load runs in two phases.
 * PreparePackageIncrementallyCore builds a hidden child GameObject with a cloned generator and
 * population compiler, steps their enumerators in batches, and hands back a prepared object.
 * CommitPreparedPackage then hides the old roots, activates the prepared ones, commits world
 * state, binds the controller, places the player and releases the old generator, rolling back from
 * a JSON snapshot on failure. The bootstrap generator is long-lived and adopted in place by
 * AdoptBootstrap. CurrentGenerator, CurrentPopulationCompiler, the activation sinks and the
 * counters are shared by all paths, and each load ends with checks that exactly one map root, one
 * population root and one environment profile are active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.WorldRuntime
{
    /// <summary>
    /// One loader per GameObject. Staged generators and the quest store are created as children of
    /// this object, and the Count* helpers scan its children, so a second loader on the same object
    /// would see and count the first one's roots.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaProductionMapLoaderV01 : MonoBehaviour
    {
        /// <summary>
        /// Map id requested from the runtime provider in direct-source mode.
        /// EnsureDirectBootstrapPackage also requires the returned product to carry the
        /// FIXED_STARTING_DUNGEON family, and BootstrapMapId returns this constant instead of
        /// reading a package.
        /// </summary>
        public const string DirectBootstrapMapId =
            "ARENA-MAP-STARTING-DUNGEON-0001";
        public const string RuntimeId = "ARENA_PRODUCTION_MAP_LOADER_V01";
        /// <summary>
        /// Batch size handed to the bootstrap generator and population enumerators, combined with
        /// the per-frame cap below. With a cap of 2, seven map batches yield after the 2nd, 4th and
        /// 6th, and the 7th is followed by one trailing yield, for four frame yields in all.
        /// </summary>
        public const int DirectBootstrapWorkBatchSize = 8;
        public const int DirectBootstrapMaxBatchesPerFrame = 2;
        /// <summary>
        /// Assigned to QuestPackageStore.RelativeRoot in Awake and used to pick an existing child
        /// store. The prefix below routes ids by ordinal, case-sensitive StartsWith, so only ids
        /// beginning exactly with it go to the quest store.
        /// </summary>
        public const string QuestPackageRelativeRoot = "ArenaQuestMapsV01";
        public const string QuestMapIdPrefix = "ARENA-MAP-QUEST-";
        /// <summary>
        /// Begins with QuestMapIdPrefix, so outside direct-source mode IsQuestMap sends this id to
        /// QuestPackageStore rather than PackageStore.
        /// </summary>
        public const string QuestImperialPalaceMapId =
            "ARENA-MAP-QUEST-IMPERIAL-PALACE-V01";
        public const string QuestImperialPalaceLocationId =
            "ARENA-LOCATION-IMPERIAL-PALACE";
        /// <summary>
        /// Snake_case_lower naming is used both to parse manifests and packages and to round-trip
        /// world state in CloneWorldState, so the rollback snapshot is written and read back with
        /// the same property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };

        /// <summary>
        /// Long-lived bootstrap pair, filled from this GameObject in Awake when unassigned. It is
        /// never destroyed by the release paths because each one checks against BootstrapGenerator.
        /// It also serves as the template for staged generators through CopyConfigurationFrom,
        /// catalog sharing and SimulationStartsFrozen.
        /// </summary>
        public NormalizedMapUnityGenerator BootstrapGenerator;
        public ArenaPopulationCompilerRuntimeV01 BootstrapPopulationCompiler;
        public ArenaStartingDungeonPlayableController PlayableController;
        /// <summary>
        /// Consulted only outside direct-source mode. Awake requires the two stores to be distinct
        /// objects, and ids are routed between them by IsQuestMap.
        /// </summary>
        public ArenaProductionMapPackageStoreV01 PackageStore;
        public ArenaProductionMapPackageStoreV01 QuestPackageStore;
        public Transform PlayerRoot;
        /// <summary>
        /// File-mode bootstrap inputs. The package text is hashed again on each
        /// ResolveBootstrapPackageSha256 call, and the manifest text is parsed on each
        /// ResolveBootstrapManifest call.
        /// </summary>
        public TextAsset BootstrapPackage;
        public TextAsset BootstrapManifest;
        /// <summary>
        /// The live map pair. It starts as the bootstrap pair, is swapped by both commit paths
        /// before the controller is bound, is nulled by UnloadCurrent, and is restored by
        /// TryRestorePriorRuntime on rollback.
        /// </summary>
        public NormalizedMapUnityGenerator CurrentGenerator;
        public ArenaPopulationCompilerRuntimeV01 CurrentPopulationCompiler;
        /// <summary>
        /// Set only after a load passes every residue check. DevelopmentLifecycleLoaderState
        /// reports its Result, and fail-closed retirement clears it when the bootstrap was current.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LastResult;
        /// <summary>
        /// The single progress object of the latest bootstrap preparation. The same instance is
        /// mutated and republished at each stage, so readers see its latest values rather than a
        /// history.
        /// </summary>
        public ArenaDirectBootstrapPreparationProgressV01 LastDirectBootstrapPreparation;
        /// <summary>
        /// CompletedLoads rises in CompleteResult. CompletedUnloads rises in UnloadCurrent and in
        /// ReleaseDynamicGenerator. FailedLoads rises on each failure branch of preparation, commit
        /// and bootstrap adoption.
        /// </summary>
        public int CompletedLoads;
        public int CompletedUnloads;
        public int FailedLoads;
        /// <summary>
        /// Set from EstimatedRuntimeObjectCount on load and rollback, and zeroed on unload.
        /// UnloadResidueCount holds the extra active roots beyond the one expected.
        /// </summary>
        public int RuntimeMapObjects;
        public int UnloadResidueCount;
        /// <summary>
        /// Mirrors of the committed plan. They are cleared to empty strings rather than null, which
        /// DevelopmentLifecycleLoaderState relies on to report IDLE.
        /// </summary>
        public string CurrentMapId = "";
        public string CurrentLocationId = "";
        public string CurrentLevelId = "";
        public string LastDevelopmentArrivalSupportRecord = "";
        /// <summary>
        /// Sinks are kept here so that generators staged later, and prior generators restored on
        /// rollback, can be rebound to the current sink.
        /// </summary>
        private IArenaMapTransitionActivationSinkV01 transitionActivationSink;
        private IArenaWildernessGateActivationSinkV01 wildernessGateActivationSink;
        /// <summary>
        /// Cached provider product for the bootstrap map in direct-source mode, null otherwise.
        /// FailClosedRetireDirectBootstrapPreparation clears it so the next
        /// EnsureDirectBootstrapPackage requests a fresh product.
        /// </summary>
        private ArenaRuntimeMapProductV01 directBootstrapProduct;

        /// <summary>
        /// Setting the sink rebinds every transition runtime on the current generator and on the
        /// bootstrap generator. The inequality test keeps the bootstrap from being bound twice when
        /// it is also current. Staged generators pick the sink up when
        /// PreparePackageIncrementallyCore binds it after geometry generation.
        /// </summary>
        public IArenaMapTransitionActivationSinkV01 TransitionActivationSink
        {
            get { return transitionActivationSink; }
            set
            {
                transitionActivationSink = value;
                if (CurrentGenerator != null)
                {
                    BindTransitionActivationSinks(
                        CurrentGenerator,
                        transitionActivationSink);
                }
                if (BootstrapGenerator != null
                    && BootstrapGenerator != CurrentGenerator)
                {
                    BindTransitionActivationSinks(
                        BootstrapGenerator,
                        transitionActivationSink);
                }
            }
        }

        /// <summary>
        /// Rebinds gate runtimes found under the generated roots of the current and bootstrap
        /// generators. A generator without a generated root is skipped inside
        /// BindWildernessGateActivationSinks.
        /// </summary>
        public IArenaWildernessGateActivationSinkV01
            WildernessGateActivationSink
        {
            get { return wildernessGateActivationSink; }
            set
            {
                wildernessGateActivationSink = value;
                if (CurrentGenerator != null)
                    BindWildernessGateActivationSinks(CurrentGenerator, wildernessGateActivationSink);
                if (BootstrapGenerator != null
                    && BootstrapGenerator != CurrentGenerator)
                    BindWildernessGateActivationSinks(BootstrapGenerator, wildernessGateActivationSink);
            }
        }

        /// <summary>
        /// In file mode this resolves the bootstrap package, which may parse and validate
        /// BootstrapPackage text if the generator has no retained package. Reading it can therefore
        /// throw when the bootstrap is not configured, and IsBootstrapMap and everything that calls
        /// it inherit that.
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
        /// Counts include only roots active in the hierarchy. Staged owners are created inactive,
        /// so prepared but uncommitted maps do not show up in these figures.
        /// </summary>
        public int DevelopmentLifecycleGeneratedRootCount
        {
            get { return CountActiveGeneratedRoots(); }
        }

        public int DevelopmentLifecyclePopulationOwnerCount
        {
            get { return CountActivePopulationRoots(); }
        }

        public int DevelopmentLifecycleEnvironmentOwnerCount
        {
            get { return CountActiveEnvironmentProfiles(); }
        }

        /// <summary>
        /// Reports the last load result. With no result it reports IDLE when no map id is set and
        /// ACTIVE_NO_RESULT otherwise, for example after a rollback that restored ids without
        /// producing a new result.
        /// </summary>
        public string DevelopmentLifecycleLoaderState
        {
            get
            {
                return LastResult?.Result
                    ?? (string.IsNullOrWhiteSpace(CurrentMapId) ? "IDLE" : "ACTIVE_NO_RESULT");
            }
        }

        /// <summary>
        /// Empty when there is no current generator, when its compiler is not V02, or when the
        /// compiler has no plan yet.
        /// </summary>
        public string DevelopmentLifecycleEnvironmentPolicyIdentity
        {
            get
            {
                var compiler = CurrentGenerator?.PresentationCompiler
                    as ArenaMapPresentationCompilerV02;
                return compiler?.LastPlan?.EnvironmentProfileId ?? "";
            }
        }

        /// <summary>
        /// Only checks that both roots exist and both report PASS. It does not check which map or
        /// hash they were built from; RequireDirectBootstrapPreparedIdentity does that.
        /// </summary>
        public bool DirectBootstrapReady
        {
            get
            {
                return BootstrapGenerator?.GeneratedRoot != null
                    && BootstrapPopulationCompiler?.GeneratedRoot != null
                    && string.Equals(
                        BootstrapGenerator.LastReport?.Result,
                        "PASS",
                        StringComparison.Ordinal)
                    && string.Equals(
                        BootstrapPopulationCompiler.Result,
                        "PASS",
                        StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Called first by Awake and by the public entry points, so every load, prepare and query
        /// fails through the boot guard before touching any state.
        /// </summary>
        private static void RequirePublicDirectSourceBoot()
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
        }

        /// <summary>
        /// Order matters here: components are resolved first, then the hydrated assets are told
        /// about this loader, then the stores are set up in file mode, the current pair defaults to
        /// the bootstrap pair, a synchronous bootstrap build runs if one is needed, and finally
        /// population coordinates are pointed at the map root.
        /// </summary>
        private void Awake()
        {
            RequirePublicDirectSourceBoot();
            if (BootstrapGenerator is null)
            {
                BootstrapGenerator =
                    GetComponent<NormalizedMapUnityGenerator>();
            }
            if (BootstrapPopulationCompiler is null)
            {
                BootstrapPopulationCompiler =
                    GetComponent<ArenaPopulationCompilerRuntimeV01>();
            }
            if (PlayableController is null)
            {
                PlayableController =
                    GetComponent<ArenaStartingDungeonPlayableController>();
            }
            ArenaHydratedMapAssetsV01.BindProductionLoader(this);
            if (!ArenaDirectSourceRuntimeV01.Active)
            {
            // Store setup happens only in file mode; in direct-source mode maps come from the
            // provider and no stores are created.
            if (PackageStore is null)
            {
                PackageStore =
                    GetComponent<ArenaProductionMapPackageStoreV01>();
            }
            if (PackageStore is null)
            {
                PackageStore =
                    gameObject.AddComponent<ArenaProductionMapPackageStoreV01>();
            }
            // GetComponentsInChildren also returns the component on this GameObject itself, which
            // is why PackageStore is excluded explicitly. The first other store, including
            // inactive ones, whose RelativeRoot already equals the quest root is taken.
            if (QuestPackageStore is null)
            {
                QuestPackageStore = GetComponentsInChildren<
                    ArenaProductionMapPackageStoreV01>(true)
                    .FirstOrDefault(value => value != PackageStore
                                             && string.Equals(
                                                 value.RelativeRoot,
                                                 QuestPackageRelativeRoot,
                                                 StringComparison.Ordinal));
            }
            if (QuestPackageStore == null)
            {
                // No matching child store exists, so a dedicated child is created under this
                // transform to hold an independent quest store.
                GameObject qg = new GameObject("RUNTIME_QUEST_MAP_PACKAGE_STORE_V01");
                qg.transform.SetParent(transform, false);
                QuestPackageStore = qg.AddComponent<
                    ArenaProductionMapPackageStoreV01>();
            }
            // A single store serving both roles would make the prefix routing meaningless, so the
            // setup fails instead.
            if (QuestPackageStore == PackageStore)
                throw new InvalidOperationException(
                    "QUEST_MAP_PACKAGE_STORE_MUST_BE_INDEPENDENT");
            // Forced even on an assigned or discovered store, so quest packages are always read
            // from the quest root.
            QuestPackageStore.RelativeRoot = QuestPackageRelativeRoot;
            }
            if (CurrentGenerator is null)
            {
                CurrentGenerator = BootstrapGenerator;
            }
            if (CurrentPopulationCompiler is null)
            {
                CurrentPopulationCompiler =
                    BootstrapPopulationCompiler;
            }
            // Only the hydrated-store file-mode case builds the bootstrap synchronously here. In
            // direct-source mode the bootstrap must instead be built by
            // PrepareDirectBootstrapIncrementally before AdoptBootstrap.
            if (ArenaRuntimeContentRootV01.HydratedStoreActive
                && !ArenaDirectSourceRuntimeV01.Active
                && (BootstrapGenerator?.GeneratedRoot == null
                    || BootstrapPopulationCompiler?.GeneratedRoot == null))
            {
                EnsureHydratedBootstrapGenerated();
            }
            // Population placements are expressed against the map root, so the coordinate root is
            // wired whenever both exist, including roots that were present before Awake ran.
            if (BootstrapPopulationCompiler != null
                && BootstrapGenerator?.GeneratedRoot != null)
            {
                BootstrapPopulationCompiler.CoordinateMapRoot =
                    BootstrapGenerator.GeneratedRoot;
            }
        }

        /// <summary>
        /// Synchronous bootstrap build that creates only what is missing: the map when its root is
        /// null, and the population when its root is null. A population root without a map root is
        /// rejected, because the population would have no coordinate root to sit under.
        /// </summary>
        private void EnsureHydratedBootstrapGenerated()
        {
            EnsureDirectBootstrapPackage();
            bool directSource = directBootstrapProduct
                != null;
            if (BootstrapGenerator == null
                || BootstrapPopulationCompiler == null
                || (!directSource && (BootstrapPackage == null
                    || BootstrapManifest == null)))
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_GENERATION_INPUTS_REQUIRED");
            if (BootstrapGenerator.GeneratedRoot == null
                && BootstrapPopulationCompiler.GeneratedRoot != null)
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_WITHOUT_MAP_ROOT");
            // In direct-source mode the components must not generate themselves on Awake, and the
            // generator has to be bound to the hydrated assets before GeneratePackage runs.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                BootstrapGenerator.GenerateOnAwake = false;
                BootstrapPopulationCompiler.GenerateOnAwake = false;
                ArenaHydratedMapAssetsV01.BindGenerator(
                    BootstrapGenerator);
            }
            var package = ResolveBootstrapPackage();
            var packageJson = ResolveBootstrapPackageJson();
            // Single throws unless the package marks exactly one starting level, so a package with
            // zero or two starting levels fails here.
            var levelId = package.Levels.Single(
                value => value.IsStartingLevel).LevelId;
            if (BootstrapGenerator.GeneratedRoot == null)
            {
                var report = BootstrapGenerator.GeneratePackage(
                    package, packageJson, levelId);
                if (!string.Equals(report.Result, "PASS", StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "HYDRATED_BOOTSTRAP_MAP_GENERATION_FAILED:"
                            + report.Result);
            }
            // The catalog is loaded and assigned even when the population root already exists, and
            // a missing catalog stops the build.
            BootstrapPopulationCompiler.AssetCatalog =
                ArenaHydratedPopulationAssetsV01.LoadForActiveStore()
                ?? throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_CATALOG_REQUIRED");
            BootstrapPopulationCompiler.CoordinateMapRoot =
                BootstrapGenerator.GeneratedRoot;
            if (BootstrapPopulationCompiler.GeneratedRoot == null)
                BootstrapPopulationCompiler.GenerateFromNormalizedMap(
                    package, levelId);
            // The result check also covers a pre-existing population root, so a population left
            // over with a non-PASS result makes the build fail.
            if (!string.Equals(BootstrapPopulationCompiler.Result,
                "PASS", StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "HYDRATED_BOOTSTRAP_POPULATION_GENERATION_FAILED:"
                        + BootstrapPopulationCompiler.Result);
        }

        /// <summary>
        /// A JSON literal null deserializes to null and is turned into an exception here. Malformed
        /// JSON throws from System.Text.Json itself.
        /// </summary>
        public static ArenaMapPackageManifestV01 ParseManifest(string json)
        {
            return JsonSerializer.Deserialize<ArenaMapPackageManifestV01>(json, JsonOptions)
                   ?? throw new InvalidOperationException("Map package manifest deserialized to null.");
        }

        public static ArenaNormalizedMapPackage ParsePackage(string json)
        {
            return JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(json, JsonOptions)
                   ?? throw new InvalidOperationException("Normalized map package deserialized to null.");
        }

        /// <summary>
        /// Hashes the exact UTF-8 bytes of the text and renders them as 64 lowercase hex
        /// characters, two per byte. Any whitespace or ordering change in the JSON therefore
        /// changes the hash, and the lowercase form is what ResolvePackageSha256 accepts as a
        /// well-formed value.
        /// </summary>
        public static string PackageSha256(string json)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(json));
                StringBuilder value = new StringBuilder(hash.Length * 2);
                foreach (byte part in hash) value.Append(part.ToString("x2"));
                return value.ToString();
            }
        }

        /// <summary>
        /// The blank check runs first, so blank ids return false without evaluating BootstrapMapId
        /// and without triggering package resolution.
        /// </summary>
        public bool IsBootstrapMap(string mapId)
        {
            return !string.IsNullOrWhiteSpace(mapId)
                   && string.Equals(mapId, BootstrapMapId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Ordinal and case-sensitive: "ARENA-MAP-QUEST-X" is a quest id, while "arena-map-quest-x"
        /// and null are not.
        /// </summary>
        public static bool IsQuestMap(string mapId)
        {
            return !string.IsNullOrWhiteSpace(mapId)
                   && mapId.StartsWith(
                       QuestMapIdPrefix,
                       StringComparison.Ordinal);
        }

        /// <summary>
        /// In direct-source mode the provider alone decides. In file mode the bootstrap id is
        /// always reported as present, and any other id must exist in the store chosen by prefix.
        /// </summary>
        public bool HasRegisteredMap(string mapId)
        {
            RequirePublicDirectSourceBoot();
            if (ArenaDirectSourceRuntimeV01.Active)
                return ArenaDirectSourceRuntimeV01.RuntimeMapProvider
                    .CanProvide(mapId);
            if (IsBootstrapMap(mapId))
                return true;
            var store = IsQuestMap(mapId)
                ? QuestPackageStore : PackageStore;
            return store != null && store.HasMap(mapId);
        }

        /// <summary>
        /// Resolves the source package, checks its identity, picks the level and arrival, builds a
        /// request and delegates. Arrival is chosen in this order: stored state when restoring
        /// without arrival placement, then a ":cell:" destination when placing, then the level's
        /// single start anchor. The bootstrap map takes a separate path.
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
            string suppressTransitionCellIdOverride = null)
        {
            RequirePublicDirectSourceBoot();
            if (world == null) throw new ArgumentNullException(nameof(world));
            // Bootstrap loads ignore the requested level, the requested arrival and the
            // suppression override, and an explicit arrival point is refused outright.
            if (IsBootstrapMap(mapId))
            {
                if (explicitArrivalPoint.HasValue)
                    throw new InvalidOperationException(
                        "BOOTSTRAP_EXPLICIT_CELL_ROUTE_NOT_SUPPORTED");
                return AdoptBootstrap(world,
                    gameSessionGenerationId, worldGenerationId,
                    mapGenerationId, restoreExistingState,
                    placePlayerAtArrival);
            }

            ArenaRuntimeMapProductV01 directProduct = null;
            ArenaNormalizedMapPackage package;
            ArenaMapPackageManifestV01 manifest;
            string packageJson;
            string packageSha256;
            // Direct-source branch. RequireDirectMapProduct activates the product's assets, and
            // ResolvePackageSha256 with empty JSON only checks that the product hash is 64
            // lowercase hex characters.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                ArenaSettlementTransitionTraceV01.Enter(
                    "04 DESTINATION_MAP_PRODUCT_GENERATION"
                );
                directProduct = RequireDirectMapProduct(
                    mapId, true);
                package = directProduct.Package;
                manifest = directProduct.Manifest;
                packageJson = directProduct.CanonicalPackageJson;
                packageSha256 = ResolvePackageSha256(
                    "",
                    directProduct.PackageSha256
                );
                ArenaSettlementTransitionTraceV01.BindDestination(
                    mapId
                );
                ArenaSettlementTransitionTraceV01.Pass(
                    "04 DESTINATION_MAP_PRODUCT_GENERATION"
                );
            }
            else
            {
                // File branch. The store is chosen by prefix, and a missing store fails with a
                // message naming which kind was needed.
                var store = IsQuestMap(mapId)
                    ? QuestPackageStore : PackageStore;
                if (store == null)
                    throw new InvalidOperationException(
                        IsQuestMap(mapId)
                            ? "QUEST_MAP_PACKAGE_STORE_REQUIRED"
                            : "PRODUCTION_MAP_PACKAGE_STORE_REQUIRED");
                var payload = store.Load(mapId);
                package = ParsePackage(payload.PackageJson);
                manifest = ParseManifest(payload.ManifestJson);
                packageJson = payload.PackageJson;
                packageSha256 = payload.Entry.PackageSha256;
                // Cross-checks the store entry against the content: map id, location, recorded
                // hash against a hash recomputed over the exact JSON text, level ids in the same
                // order, and arrival anchors compared after sorting. Entry levels [L1,L2] against
                // package [L2,L1] fail, while anchors [b,a] against [a,b] pass.
                if (!string.Equals(payload.Entry.MapId, package.Identity.MapId,
                        StringComparison.Ordinal)
                    || !string.Equals(payload.Entry.LocationId, manifest.LocationId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        payload.Entry.PackageSha256,
                        PackageSha256(payload.PackageJson),
                        StringComparison.Ordinal)
                    || !payload.Entry.LevelIds.SequenceEqual(
                        package.Levels.Select(value => value.LevelId),
                        StringComparer.Ordinal)
                    || !payload.Entry.ArrivalAnchorIds.OrderBy(value => value,
                            StringComparer.Ordinal)
                        .SequenceEqual(package.PlayerStartAnchors
                            .Select(value => value.AnchorId)
                            .OrderBy(value => value,
                                StringComparer.Ordinal),
                            StringComparer.Ordinal))
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_STORE_CONTENT_IDENTITY_MISMATCH:" + mapId);
            }

            // A blank request falls back to the single starting level. Any other value is taken as
            // given, and an id missing from the package is rejected no later than
            // PreparePackageIncrementallyCore.
            var levelId = string.IsNullOrWhiteSpace(requestedLevelId)
                ? package.Levels.Single(value => value.IsStartingLevel).LevelId
                : requestedLevelId;
            string arrivalId = requestedArrivalId ?? "";
            var suppressTransitionCellId =
                suppressTransitionCellIdOverride ?? "";
            // An explicit suppression cell must lie on the same map and on the level chosen at
            // this point, before any restore step below can replace the level.
            if (suppressTransitionCellId.Length > 0)
            {
                var suppressDestination =
                    ArenaMapTransitionDestinationRuntimeV01.ParseCell(
                        suppressTransitionCellId);
                if (!string.Equals(
                        suppressDestination.MapId,
                        mapId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        suppressDestination.LevelId,
                        levelId,
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_TRANSITION_SUPPRESSION_IDENTITY_MISMATCH");
            }
            // Restoring without arrival placement reuses the stored level and player position. The
            // arrival becomes the registry cell whose coordinates contain that position, and
            // Single throws if no cell or more than one cell matches.
            if (restoreExistingState
                && !placePlayerAtArrival
                && world.Maps.TryGetValue(
                    mapId, out var existingState))
            {
                levelId = existingState.LastLevelId;
                explicitArrivalPoint = existingState.PlayerPosition;
                int restoredX = ArenaCoordinateBridgeV01
                    .ArenaUnitsToCell(
                        existingState.PlayerPosition.X);
                int restoredY = ArenaCoordinateBridgeV01
                    .ArenaUnitsToCell(
                        existingState.PlayerPosition.Y);
                arrivalId = package.CellRegistry.Single(value =>
                        string.Equals(value.LevelId, levelId,
                            StringComparison.Ordinal)
                        && value.X == restoredX
                        && value.Y == restoredY).CellId;
            }
            // Only when placing at arrival with no explicit point. An arrival id containing
            // ":cell:" is parsed as a transition destination, which must match this map and level
            // before it is resolved to an arrival cell and point.
            if (placePlayerAtArrival
                && !explicitArrivalPoint.HasValue
                && arrivalId.Contains(":cell:", StringComparison.Ordinal))
            {
                var destination =
                    ArenaMapTransitionDestinationRuntimeV01.ParseCell(
                        arrivalId);
                if (!string.Equals(
                        destination.MapId,
                        mapId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        destination.LevelId,
                        levelId,
                        StringComparison
                            .Ordinal))
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_TRANSITION_DESTINATION_MISMATCH");
                var arrival =
                    ArenaMapTransitionDestinationRuntimeV01
                        .ResolveArrival(package,
                            destination);
                // Unless the caller supplied a cell, the destination cell itself is suppressed
                // after placement, so the transitions there are held by SuppressUntilPlayerExit
                // while the player still stands on the cell.
                if (suppressTransitionCellId.Length == 0)
                    suppressTransitionCellId =
                        destination.CellId;
                arrivalId = arrival.ArrivalCellId;
                explicitArrivalPoint = arrival.ArrivalPoint;
            }
            // Fallback when neither an arrival id nor a point exists: the level must have exactly
            // one start anchor. Zero or several anchors on the level fail with
            // REGISTERED_MAP_ARRIVAL_REQUIRED.
            if (string.IsNullOrWhiteSpace(arrivalId)
                && !explicitArrivalPoint.HasValue)
            {
                var starts = package.PlayerStartAnchors
                    .Where(value => string.Equals(
                        value.LevelId,
                        levelId,
                        StringComparison.Ordinal)).ToArray();
                if (starts.Length != 1)
                    throw new InvalidOperationException(
                        "REGISTERED_MAP_ARRIVAL_REQUIRED");
                arrivalId = starts[0].AnchorId;
            }

            // The map id comes from package identity rather than the argument; both branches above
            // have already required the two to be equal.
            var directRequest = new ArenaProductionMapLoadRequestV01(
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
                suppressTransitionCellId);
            // Direct products skip JSON hashing and use the verified preparation path. Store
            // packages go through LoadPackage, which hashes the JSON text again.
            if (directProduct != null)
                return LoadVerifiedRuntimeMapProduct(
                    directProduct, world, directRequest,
                    requireCompleteRuntimeBindings);
            return LoadPackage(
                package, manifest, packageJson,
                world, directRequest,
                requireCompleteRuntimeBindings);
        }

        /// <summary>
        /// Lighter lookup than LoadRegisteredMap: no manifest is parsed, and in direct-source mode
        /// assets are not activated. The bootstrap id is not special-cased and is looked up in
        /// PackageStore like any other non-quest id.
        /// </summary>
        public ArenaNormalizedMapPackage RequireRegisteredMapPackage(
            string mapId)
        {
            RequirePublicDirectSourceBoot();
            if (ArenaDirectSourceRuntimeV01.Active)
                return RequireDirectMapProduct(
                    mapId, false).Package;
            var store = IsQuestMap(mapId)
                ? QuestPackageStore : PackageStore;
            if (store == null)
                throw new InvalidOperationException(
                    IsQuestMap(mapId)
                        ? "QUEST_MAP_PACKAGE_STORE_REQUIRED"
                        : "PRODUCTION_MAP_PACKAGE_STORE_REQUIRED");
            var payload = store.Load(mapId);
            var package = ParsePackage(payload.PackageJson);
            if (!string.Equals(payload.Entry.MapId,
                    package.Identity.MapId, StringComparison.Ordinal)
                || !string.Equals(payload.Entry.PackageSha256,
                    PackageSha256(payload.PackageJson),
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "MAP_PACKAGE_STORE_CONTENT_IDENTITY_MISMATCH:" + mapId);
            return package;
        }

        /// <summary>
        /// Checks that the product, its package and its manifest all name the requested map, that
        /// the product belongs to the current source session, and that the family agrees across all
        /// three. A product left over from an earlier session is therefore refused.
        /// </summary>
        private static ArenaRuntimeMapProductV01 RequireDirectMapProduct(
            string mapId,
            bool activateAssets)
        {
            var product = ArenaDirectSourceRuntimeV01.RuntimeMapProvider
                .Require(mapId);
            if (!string.Equals(
                    product.MapId,
                    mapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.Package.Identity.MapId,
                    mapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.Manifest.MapId,
                    mapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.SourceSessionIdentity,
                    ArenaDirectSourceRuntimeV01.SourceSessionIdentity,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.MapFamily,
                    product.Package.Identity.MapFamily,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.MapFamily,
                    product.Manifest.MapFamily,
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "DIRECT_RUNTIME_MAP_PRODUCT_IDENTITY_MISMATCH:" + mapId);
            // The return value is discarded; the call only throws when the product hash is not 64
            // lowercase hex characters.
            ResolvePackageSha256("", product.PackageSha256);
            if (activateAssets)
                ArenaHydratedMapAssetsV01.ActivateMapProduct(
                    product);
            return product;
        }

        /// <summary>
        /// Synchronous form of the prepare-then-commit path. The plan is built only to learn the
        /// level id. The enumerator is drained with an unbounded batch size and its yielded values
        /// are discarded, and if it ends without invoking the callback the load fails.
        /// CommitPreparedPackage builds the plan again and compares it with the prepared map.
        /// </summary>
        private ArenaProductionMapLoadResultUnityV01
            LoadVerifiedRuntimeMapProduct(
                ArenaRuntimeMapProductV01 product,
                ArenaWorldRuntimeStateV01 world,
                ArenaProductionMapLoadRequestV01 request,
                bool requireCompleteRuntimeBindings)
        {
            var plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                product.Package,
                product.Manifest,
                request,
                world);
            ArenaPreparedProductionMapUnityV01 prepared = null;
            var producer = PrepareVerifiedRuntimeMapProductIncrementally(
                product,
                plan.LevelId,
                requireCompleteRuntimeBindings,
                int.MaxValue,
                value => prepared = value);
            while (producer.MoveNext())
            {
            }
            return CommitPreparedPackage(
                prepared ?? throw new InvalidOperationException(
                    "MAP_PREPARATION_DID_NOT_COMPLETE"),
                world,
                request);
        }

        /// <summary>
        /// Reuses the long-lived bootstrap generator instead of staging a new one. In direct-source
        /// mode its roots must already have been built by PrepareDirectBootstrapIncrementally.
        /// Otherwise the steps mirror CommitPreparedPackage: deactivate the previous map, activate
        /// bootstrap, commit state, bind the controller, place the player and release the previous
        /// dynamic generator.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 AdoptBootstrap(
            ArenaWorldRuntimeStateV01 world,
            long gameSessionGenerationId,
            long worldGenerationId,
            long mapGenerationId,
            bool restoreExistingState,
            bool placePlayerAtArrival,
            bool enableControllerAfterBind = true)
        {
            RequirePublicDirectSourceBoot();
            EnsureDirectBootstrapPackage();
            // Because && binds tighter than ||, the last clause reads: no direct product AND
            // (package or manifest missing). Direct-source mode therefore needs no TextAssets.
            if (BootstrapGenerator == null
                || BootstrapPopulationCompiler == null
                || directBootstrapProduct == null && (
                    BootstrapPackage == null
                    || BootstrapManifest == null))
                throw new InvalidOperationException("Production bootstrap map package, manifest, generator, and population compiler are required.");
            if (ArenaDirectSourceRuntimeV01.Active
                && (BootstrapGenerator.GeneratedRoot == null
                    || BootstrapPopulationCompiler.GeneratedRoot == null))
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_INCREMENTAL_PREPARATION_REQUIRED");

            BootstrapPopulationCompiler.CoordinateMapRoot =
                BootstrapGenerator.GeneratedRoot
                ?? throw new InvalidOperationException("BOOTSTRAP_COORDINATE_MAP_ROOT_REQUIRED");
            var package = ResolveBootstrapPackage();
            var manifest = ResolveBootstrapManifest();
            // A fresh start resets both bootstrap components before any plan is built, so a
            // failure later in this method still leaves the bootstrap reset.
            if (!restoreExistingState)
            {
                BootstrapGenerator.ResetGeneratedState();
                BootstrapPopulationCompiler.ResetGeneratedRuntimeState();
            }
            ArenaPersistentMapStateV01 existing = null;
            // With stored state the level and arrival come from it. Otherwise the starting level
            // and that level's single start anchor are used, and Single throws on zero or multiple
            // anchors.
            bool hadExisting = restoreExistingState && world.Maps.TryGetValue(
                package.Identity.MapId,
                out existing);
            var levelId = hadExisting
                ? existing.LastLevelId
                : package.Levels.Single(value => value.IsStartingLevel).LevelId;
            var arrivalId = hadExisting
                ? existing.LastArrivalAnchorId
                : package.PlayerStartAnchors.Single(value => value.LevelId == levelId).AnchorId;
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
                placePlayerAtArrival);
            var plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                package,
                manifest,
                request,
                world);
            var presentation = BootstrapGenerator.PresentationCompiler
                               as ArenaMapPresentationCompilerV02;
            if (presentation == null)
            {
                throw new InvalidOperationException(
                    "Production bootstrap must use presentation compiler V02.");
            }
            presentation.MapFamilyId = manifest.MapFamily;
            // A reset above or an earlier failed build can leave no root or a non-PASS report, and
            // adoption cannot regenerate here, so it stops.
            if (BootstrapGenerator.GeneratedRoot == null || BootstrapGenerator.LastReport?.Result != "PASS")
                throw new InvalidOperationException("Production bootstrap generated map is not available.");

            // Transitions, gate sinks and population bindings are reconciled against the package
            // before validation. Bootstrap always requires the full 13-phase binding set.
            ReconcileTransitionRuntimes(BootstrapGenerator, package, levelId);
            BindWildernessGateActivationSinks(BootstrapGenerator, wildernessGateActivationSink);
            BootstrapPopulationCompiler.ReconcileRuntimeBindingsFromNormalizedMap(package, levelId);
            var bindings = RequireBindings(
                BootstrapGenerator,
                BootstrapPopulationCompiler,
                manifest,
                levelId,
                true);
            var previous = CurrentGenerator;
            var previousPopulation = CurrentPopulationCompiler;
            ArenaWorldRuntimeStateV01 rollbackWorld = null;
            try
            {
                // The outgoing map's live state is captured before the snapshot is cloned, so
                // rollback restores the captured doors, position and facing.
                if (previous != null && previous != BootstrapGenerator
                    && world.Lifecycle == ArenaProductionMapLifecycleV01.Loaded)
                {
                    CaptureCurrentState(world);
                }
                rollbackWorld = CloneWorldState(world);
                // Roots that belong to the bootstrap pair are left active, since they are about to
                // be reactivated anyway.
                if (previous?.GeneratedRoot != null && previous != BootstrapGenerator)
                    previous.GeneratedRoot.gameObject.SetActive(false);
                if (previousPopulation?.GeneratedRoot != null
                    && previousPopulation != BootstrapPopulationCompiler)
                    previousPopulation.GeneratedRoot.gameObject.SetActive(false);
                BootstrapGenerator.GeneratedRoot.gameObject.SetActive(true);
                BootstrapPopulationCompiler.GeneratedRoot.gameObject.SetActive(true);
                // After the switch exactly one map root and one population root may be active
                // under this loader. A stray active root, from a staged or earlier map, fails the
                // adoption before any state is committed.
                if (CountActiveGeneratedRoots() != 1
                    || CountActivePopulationRoots() != 1)
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ROOT_RESIDUE_BEFORE_COMMIT");
                BootstrapGenerator.ActivateMapEnvironment(null);
                if (CountActiveEnvironmentProfiles() != 1)
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE_BEFORE_COMMIT");

                // The current pointers switch before Commit and controller binding, so anything
                // that reads them during binding sees the bootstrap pair.
                CurrentGenerator = BootstrapGenerator;
                CurrentPopulationCompiler = BootstrapPopulationCompiler;
                var state = ArenaProductionMapStateRuntimeV01.Commit(plan, world);
                PlayableController?.BindActiveMapRuntime(
                    BootstrapGenerator,
                    BootstrapPopulationCompiler,
                    state,
                    restoreExistingState,
                    enableControllerAfterBind);
                ApplyPersistentState(BootstrapGenerator, state);
                // PlacePlayer returns false only when PlayerRoot is missing and throws for every
                // other placement failure. Unlike CommitPreparedPackage, a false result is
                // accepted here.
                bool placed = placePlayerAtArrival && PlacePlayer(
                    BootstrapGenerator, plan, state);
                LastResult = CompleteResult(BootstrapGenerator, plan, state,
                    placed, bindings, true);
                // The old dynamic generator is destroyed only after the new result is recorded, so
                // every earlier failure can still restore it.
                if (previous != null && previous != BootstrapGenerator)
                    ReleaseDynamicGenerator(previous);
                return LastResult;
            }
            catch (Exception failure)
            {
                // Bootstrap roots are hidden even when the previous generator was the bootstrap
                // itself; TryRestorePriorRuntime then reactivates it as the prior map.
                FailedLoads++;
                BootstrapGenerator.GeneratedRoot.gameObject.SetActive(false);
                BootstrapPopulationCompiler.GeneratedRoot.gameObject.SetActive(false);
                // When the failure came before the snapshot was taken, rollbackWorld is null and
                // only the prior visuals and environment are reactivated.
                var rollbackFailure = TryRestorePriorRuntime(
                    world,
                    rollbackWorld,
                    previous,
                    previousPopulation);
                // A failed rollback is reported together with the original failure so that neither
                // is lost.
                if (rollbackFailure != null)
                    throw new AggregateException(
                        "MAP_LOADER_BOOTSTRAP_ROLLBACK_FAILED",
                        failure,
                        rollbackFailure);
                throw;
            }
        }

        /// <summary>
        /// Idempotent: it returns early outside direct-source mode or once a product is cached.
        /// Assets are activated before the product is cached, so a throw from activation leaves the
        /// cache empty and the next call requests the product again.
        /// </summary>
        private void EnsureDirectBootstrapPackage()
        {
            if (!ArenaDirectSourceRuntimeV01.Active
                || directBootstrapProduct != null)
                return;
            if (BootstrapGenerator == null)
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_GENERATOR_REQUIRED");
            var product = ArenaDirectSourceRuntimeV01.RuntimeMapProvider
                .Require(DirectBootstrapMapId);
            if (!string.Equals(
                    product.MapId,
                    DirectBootstrapMapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    product.MapFamily,
                    "FIXED_STARTING_DUNGEON",
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PRODUCT_IDENTITY_MISMATCH");
            ArenaHydratedMapAssetsV01.ActivateMapProduct(product);
            directBootstrapProduct = product;
        }

        /// <summary>
        /// Coroutine that builds the direct-source bootstrap across frames. It publishes stages at
        /// 10, 15, 70, 75, 95 and 100 percent and validates identity at the end. Like any C#
        /// iterator, none of the guards run until the first MoveNext.
        /// </summary>
        public IEnumerator PrepareDirectBootstrapIncrementally(
            Action<ArenaDirectBootstrapPreparationProgressV01> onProgress = null)
        {
            RequirePublicDirectSourceBoot();
            if (!ArenaDirectSourceRuntimeV01.Active)
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARATION_REQUIRES_DIRECT_SOURCE_MODE");
            EnsureDirectBootstrapPackage();
            if (BootstrapGenerator == null
                || BootstrapPopulationCompiler == null
                || directBootstrapProduct == null)
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARATION_INPUTS_REQUIRED");
            var package = directBootstrapProduct.Package;
            var packageSha256 = ResolveBootstrapPackageSha256();
            var levelId = package.Levels.Single(value => value.IsStartingLevel).LevelId;
            // One progress instance is created and mutated for the whole run, so subscribers
            // receive the same reference on every publish.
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
            if (BootstrapPopulationCompiler.GeneratedRoot != null
                && BootstrapGenerator.GeneratedRoot == null)
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_POPULATION_WITHOUT_MAP_ROOT");
            // Already built: if the identity matches, the run ends with ALREADY_READY without
            // yielding a single frame. Only the exact identity-mismatch exception is caught to
            // trigger a rebuild; any other exception propagates.
            if (DirectBootstrapReady)
            {
                try
                {
                    RequireDirectBootstrapPreparedIdentity(
                        package,
                        packageSha256);
                    progress.Result = "PASS";
                    progress.Stage = "ALREADY_READY";
                    progress.CompletedPercent = 100;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    yield break;
                }
                catch (InvalidOperationException identityFailure)
                    when (string.Equals(
                        identityFailure.Message,
                        "DIRECT_BOOTSTRAP_PREPARED_IDENTITY_MISMATCH",
                        StringComparison.Ordinal))
                {
                    // Retirement tears down both bootstrap roots and drops the cached product,
                    // publishing FAIL without throwing when cleanup succeeds. The product is then
                    // requested again, and the bootstrap must now read as not ready.
                    FailClosedRetireDirectBootstrapPreparation(
                        "STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY",
                        identityFailure);
                    EnsureDirectBootstrapPackage();
                    if (DirectBootstrapReady
                        || directBootstrapProduct == null)
                        throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_STALE_ROOT_RETIREMENT_INCOMPLETE",
                            identityFailure);
                    // Resets the FAIL result published by retirement, because the run continues
                    // into a fresh build.
                    progress.Result = "RUNNING";
                    progress.Stage = "STALE_PREPARED_ROOT_RETIRED";
                    progress.Error = "";
                    PublishDirectBootstrapProgress(progress, onProgress);
                }
            }

            // These flags record whether this run created each root, so the finally block removes
            // only what this run built.
            bool completed = false;
            bool ownsGeneratedWork = false;
            bool ownsGeneratedPopulation = false;
            // One frame is yielded before any heavy work and counted, so the first progress update
            // can be shown before generation starts.
            progress.FrameYieldCount++;
            PublishDirectBootstrapProgress(progress, onProgress);
            yield return null;
            try
            {
                // Map generation is skipped when a map root already exists, for example when only
                // the population is missing.
                if (BootstrapGenerator.GeneratedRoot == null)
                {
                    ownsGeneratedWork = true;
                    BootstrapGenerator.GenerateOnAwake = false;
                    BootstrapPopulationCompiler.GenerateOnAwake = false;
                    NormalizedMapGenerationReport report = null;
                    IEnumerator mapGeneration;
                    // C# does not allow yield return inside a try block that has a catch clause.
                    // Setup and each MoveNext are therefore wrapped on their own, and the yield
                    // happens outside the try.
                    try
                    {
                        ArenaHydratedMapAssetsV01.BindGenerator(BootstrapGenerator);
                        mapGeneration = BootstrapGenerator
                            .GenerateVerifiedPackageIncrementally(
                                package,
                                packageSha256,
                                levelId,
                                DirectBootstrapWorkBatchSize,
                                value => report = value);
                    }
                    catch (Exception setupFailure)
                    {
                        FailDirectBootstrapProgress(
                            progress,
                            "MAP_GENERATION_SETUP_FAILED",
                            setupFailure,
                            onProgress);
                        throw;
                    }
                    progress.Stage = "MAP_GENERATION";
                    progress.CompletedPercent = 15;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    // Every batch the generator completes is counted. A frame yield happens only
                    // after DirectBootstrapMaxBatchesPerFrame batches, and the yield returns the
                    // generator's own Current value rather than null.
                    int batchesThisFrame = 0;
                    while (true)
                    {
                        bool moved;
                        object pause;
                        try
                        {
                            moved = mapGeneration.MoveNext();
                            pause = moved ? mapGeneration.Current : null;
                        }
                        catch (Exception generationFailure)
                        {
                            FailDirectBootstrapProgress(
                                progress,
                                "MAP_GENERATION_FAILED",
                                generationFailure,
                                onProgress);
                            throw;
                        }
                        if (!moved)
                            break;
                        progress.MapBatchCount++;
                        if (++batchesThisFrame
                            < DirectBootstrapMaxBatchesPerFrame)
                            continue;
                        batchesThisFrame = 0;
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return pause;
                    }
                    // A trailing partial group of batches still gets one frame yield, so the last
                    // batch's work is not followed directly by the next stage in the same frame.
                    if (batchesThisFrame > 0)
                    {
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return null;
                    }
                    try
                    {
                        // The report must exist, pass, and carry the expected map id and hash; a
                        // generator that ended without producing a report fails here.
                        var completedReport = report
                            ?? throw new InvalidOperationException(
                                "DIRECT_BOOTSTRAP_MAP_GENERATION_DID_NOT_COMPLETE");
                        if (!string.Equals(
                                completedReport.Result,
                                "PASS",
                                StringComparison.Ordinal)
                            || !string.Equals(
                                completedReport.MapId,
                                package.Identity.MapId,
                                StringComparison.Ordinal)
                            || !string.Equals(
                                completedReport.PackageSha256,
                                packageSha256,
                                StringComparison.Ordinal))
                            throw new InvalidOperationException(
                                "DIRECT_BOOTSTRAP_MAP_GENERATION_IDENTITY_MISMATCH");
                    }
                    catch (Exception reportFailure)
                    {
                        FailDirectBootstrapProgress(
                            progress,
                            "MAP_GENERATION_VALIDATION_FAILED",
                            reportFailure,
                            onProgress);
                        throw;
                    }
                }

                progress.Stage = "MAP_GENERATION_COMPLETE";
                progress.CompletedPercent = 70;
                PublishDirectBootstrapProgress(progress, onProgress);
                try
                {
                    // Runs even when the map root existed before this run, so the population
                    // always uses the active store's catalog and the current map root.
                    BootstrapPopulationCompiler.AssetCatalog =
                        ArenaHydratedPopulationAssetsV01
                            .LoadForActiveStore()
                        ?? throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_POPULATION_CATALOG_REQUIRED");
                    BootstrapPopulationCompiler.CoordinateMapRoot =
                        BootstrapGenerator.GeneratedRoot
                        ?? throw new InvalidOperationException(
                            "DIRECT_BOOTSTRAP_COORDINATE_ROOT_REQUIRED");
                }
                catch (Exception populationFailure)
                {
                    FailDirectBootstrapProgress(
                        progress,
                        "POPULATION_GENERATION_SETUP_FAILED",
                        populationFailure,
                        onProgress);
                    throw;
                }
                // Population generation uses the same batch size and per-frame cap, and it is
                // skipped when a population root already exists.
                if (BootstrapPopulationCompiler.GeneratedRoot == null)
                {
                    ownsGeneratedPopulation = true;
                    var population = BootstrapPopulationCompiler
                        .GenerateFromNormalizedMapIncrementally(
                            package,
                            levelId,
                            DirectBootstrapWorkBatchSize);
                    progress.Stage = "POPULATION_GENERATION";
                    progress.CompletedPercent = 75;
                    PublishDirectBootstrapProgress(progress, onProgress);
                    int batchesThisFrame = 0;
                    while (true)
                    {
                        bool moved;
                        object pause;
                        try
                        {
                            moved = population.MoveNext();
                            pause = moved ? population.Current : null;
                        }
                        catch (Exception populationGenerationFailure)
                        {
                            FailDirectBootstrapProgress(
                                progress,
                                "POPULATION_GENERATION_FAILED",
                                populationGenerationFailure,
                                onProgress);
                            throw;
                        }
                        if (!moved)
                            break;
                        progress.PopulationBatchCount++;
                        if (++batchesThisFrame
                            < DirectBootstrapMaxBatchesPerFrame)
                            continue;
                        batchesThisFrame = 0;
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return pause;
                    }
                    if (batchesThisFrame > 0)
                    {
                        progress.FrameYieldCount++;
                        PublishDirectBootstrapProgress(progress, onProgress);
                        yield return null;
                    }
                }

                // Final check of both roots, the map report and the population map id before PASS
                // is published.
                progress.Stage = "VALIDATING";
                progress.CompletedPercent = 95;
                PublishDirectBootstrapProgress(progress, onProgress);
                try
                {
                    RequireDirectBootstrapPreparedIdentity(
                        package,
                        packageSha256);
                }
                catch (Exception validationFailure)
                {
                    FailDirectBootstrapProgress(
                        progress,
                        "VALIDATION_FAILED",
                        validationFailure,
                        onProgress);
                    throw;
                }
                // completed is set before the final publish, so an exception thrown by the
                // progress callback does not make the finally block remove the finished roots.
                progress.Result = "PASS";
                progress.Stage = "COMPLETE";
                progress.CompletedPercent = 100;
                progress.Error = "";
                completed = true;
                PublishDirectBootstrapProgress(progress, onProgress);
            }
            finally
            {
                // Population and geometry created by this run are unloaded if the run did not
                // finish, whether by exception or because the caller abandoned the enumerator.
                // Roots that existed before the run are left alone.
                if (!completed && ownsGeneratedPopulation
                    && BootstrapPopulationCompiler.GeneratedRoot != null)
                {
                    // The population root is destroyed and then the field is nulled, so
                    // DirectBootstrapReady and the next run see it as absent.
                    BootstrapPopulationCompiler.ResetGeneratedRuntimeState();
                    Destroy(BootstrapPopulationCompiler.GeneratedRoot.gameObject);
                    BootstrapPopulationCompiler.GeneratedRoot = null;
                }
                if (!completed && ownsGeneratedWork
                    && BootstrapGenerator.GeneratedRoot != null)
                    BootstrapGenerator.UnloadGeneratedMap();
            }
        }

        /// <summary>
        /// Tears down only bootstrap parts that are not live, because a bootstrap already adopted
        /// as current is left intact. Both cleanups are attempted even if the first throws, and
        /// their failures are thrown together. Progress is marked CANCELLED only when it was still
        /// RUNNING.
        /// </summary>
        public void CancelDirectBootstrapPreparation(
            string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                throw new ArgumentException(
                    "DIRECT_BOOTSTRAP_CANCELLATION_REASON_REQUIRED",
                    nameof(reason));
            List<Exception> cleanupFailures = null;
            if (BootstrapPopulationCompiler != null
                && !ReferenceEquals(
                    CurrentPopulationCompiler,
                    BootstrapPopulationCompiler))
            {
                try
                {
                    BootstrapPopulationCompiler
                        .ResetGeneratedRuntimeState();
                }
                catch (Exception failure)
                {
                    (cleanupFailures ??= new List<Exception>())
                        .Add(failure);
                }
            }
            if (BootstrapGenerator != null
                && !ReferenceEquals(CurrentGenerator, BootstrapGenerator))
            {
                try
                {
                    BootstrapGenerator.UnloadGeneratedMap();
                }
                catch (Exception failure)
                {
                    (cleanupFailures ??= new List<Exception>())
                        .Add(failure);
                }
            }
            if (cleanupFailures != null)
            {
                var failure = new AggregateException(
                    "DIRECT_BOOTSTRAP_CANCELLATION_CLEANUP_FAILED",
                    cleanupFailures);
                // With no prior progress a record is created for the bootstrap map. No callback is
                // passed, so only LastDirectBootstrapPreparation is updated.
                var preparation = LastDirectBootstrapPreparation
                    ?? new ArenaDirectBootstrapPreparationProgressV01
                    {
                        MapId = DirectBootstrapMapId
                    };
                FailDirectBootstrapProgress(
                    preparation,
                    "CANCELLATION_CLEANUP_FAILED",
                    failure,
                    null);
                throw failure;
            }
            if (LastDirectBootstrapPreparation != null
                && string.Equals(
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
        /// Unconditional teardown of the bootstrap pair, even when it is current, in which case the
        /// current pointers, ids and LastResult are cleared too. The cause is recorded in progress
        /// but is thrown only when cleanup itself failed.
        /// </summary>
        public void FailClosedRetireDirectBootstrapPreparation(
            string phase,
            Exception cause)
        {
            if (string.IsNullOrWhiteSpace(phase))
                throw new ArgumentException(
                    "DIRECT_BOOTSTRAP_RETIREMENT_PHASE_REQUIRED",
                    nameof(phase));
            if (cause == null) throw new ArgumentNullException(nameof(cause));
            List<Exception> cleanupFailures = null;
            try
            {
                BootstrapPopulationCompiler
                    ?.ResetGeneratedRuntimeState();
            }
            catch (Exception cleanupFailure)
            {
                (cleanupFailures ??= new List<Exception>()).Add(cleanupFailure);
            }
            try { BootstrapGenerator?.UnloadGeneratedMap(); }
            catch (Exception cleanupFailure)
            {
                (cleanupFailures ??= new List<Exception>()).Add(cleanupFailure);
            }
            // The fields are nulled even after a cleanup failure, so DirectBootstrapReady reports
            // false afterwards.
            if (BootstrapPopulationCompiler != null)
            {
                BootstrapPopulationCompiler.GeneratedRoot = null;
                BootstrapPopulationCompiler.CoordinateMapRoot = null;
            }
            if (ReferenceEquals(CurrentPopulationCompiler, BootstrapPopulationCompiler))
                CurrentPopulationCompiler = null;
            if (ReferenceEquals(CurrentGenerator, BootstrapGenerator))
            {
                CurrentGenerator = null;
                CurrentMapId = "";
                CurrentLocationId = "";
                CurrentLevelId = "";
                LastResult = null;
            }
            directBootstrapProduct = null;
            // Without cleanup failures the recorded error is the cause itself; otherwise the cause
            // and a nested aggregate of cleanup failures are combined.
            var failure = (Exception)(cleanupFailures == null
                ? cause
                : new AggregateException(
                    cause,
                    new AggregateException(
                        "DIRECT_BOOTSTRAP_FAIL_CLOSED_RETIREMENT_CLEANUP_FAILED",
                        cleanupFailures)));
            var progress = LastDirectBootstrapPreparation
                ?? new ArenaDirectBootstrapPreparationProgressV01
                {
                    MapId = DirectBootstrapMapId
                };
            progress.Result = "FAIL";
            // For example, phase STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY gives the stage
            // FAIL_CLOSED_RETIRED_STALE_DIRECT_SOURCE_BOOTSTRAP_IDENTITY.
            progress.Stage = "FAIL_CLOSED_RETIRED_" + phase;
            progress.Error = failure.GetType().Name + ":" + failure.Message;
            PublishDirectBootstrapProgress(progress, null);
            if (cleanupFailures != null)
                throw failure;
        }

        /// <summary>
        /// A stale bootstrap is detected by comparing the map report's map id and hash, and the
        /// population's map id, against the product being prepared, and by requiring both results
        /// to be PASS.
        /// </summary>
        private void RequireDirectBootstrapPreparedIdentity(
            ArenaNormalizedMapPackage package,
            string packageSha256)
        {
            var report = BootstrapGenerator?.LastReport
                ?? throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_MAP_REPORT_REQUIRED");
            if (BootstrapGenerator.GeneratedRoot == null
                || BootstrapPopulationCompiler?.GeneratedRoot == null
                || !string.Equals(
                    report.Result,
                    "PASS",
                    StringComparison.Ordinal)
                || !string.Equals(
                    report.MapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    report.PackageSha256,
                    packageSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    BootstrapPopulationCompiler.Result,
                    "PASS",
                    StringComparison.Ordinal)
                || !string.Equals(
                    BootstrapPopulationCompiler.GeneratedMapId,
                    package.Identity.MapId,
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "DIRECT_BOOTSTRAP_PREPARED_IDENTITY_MISMATCH");
        }

        /// <summary>
        /// The field is updated before the callback runs, so it is current even if the callback
        /// throws; that exception propagates to the caller.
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
        /// InvalidOperationException:DIRECT_BOOTSTRAP_MAP_GENERATION_IDENTITY_MISMATCH.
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
        /// Synchronous load of an already parsed package. PreparePackageIncrementally hashes
        /// packageJson eagerly, so empty JSON fails with
        /// MAP_PACKAGE_JSON_OR_VERIFIED_SHA256_REQUIRED before any GameObject is created.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 LoadPackage(
            ArenaNormalizedMapPackage package,
            ArenaMapPackageManifestV01 manifest,
            string packageJson,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request,
            bool requireCompleteRuntimeBindings)
        {
            RequirePublicDirectSourceBoot();
            var plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                package,
                manifest,
                request,
                world);
            ArenaPreparedProductionMapUnityV01 prepared = null;
            var producer = PreparePackageIncrementally(
                package,
                manifest,
                packageJson,
                plan.LevelId,
                requireCompleteRuntimeBindings,
                int.MaxValue,
                value => prepared = value);
            while (producer.MoveNext())
            {
            }
            return CommitPreparedPackage(
                prepared ?? throw new InvalidOperationException(
                    "MAP_PREPARATION_DID_NOT_COMPLETE"),
                world,
                request);
        }

        /// <summary>
        /// The window is validated before the plan is built, and the verified path trusts the
        /// window's precomputed hash instead of hashing any JSON.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01
            LoadVerifiedWildernessPackage(
                ArenaWildernessRuntimeWindowV01 window,
                ArenaWorldRuntimeStateV01 world,
                ArenaProductionMapLoadRequestV01 request,
                bool requireCompleteRuntimeBindings)
        {
            RequirePublicDirectSourceBoot();
            ValidateVerifiedWildernessWindow(window);
                var plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                    window.Package,
                    window.Manifest,
                    request,
                    world);
                ArenaPreparedProductionMapUnityV01 prepared = null;
                var producer = PrepareVerifiedWildernessPackageIncrementally(
                    window,
                    plan.LevelId,
                    requireCompleteRuntimeBindings,
                    int.MaxValue,
                    value => prepared = value);
                while (producer.MoveNext())
                { }
                return CommitPreparedPackage(
                    prepared ?? throw new InvalidOperationException(
                        "MAP_PREPARATION_DID_NOT_COMPLETE"),
                    world,
                    request);
        }

        /// <summary>
        /// Creates a hidden generator/children, activates no live
        /// world state, preserves the currently loaded map on failure, and yields
        /// after uniform bounded batches of geometry and population work.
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
            // This wrapper is not an iterator, so the hash is computed at call time. Passing null
            // as the precomputed value means the canonical hash of the text is always returned.
            var expectedSha256 = ResolvePackageSha256(
                packageJson,
                null);
            return PreparePackageIncrementallyCore(
                package,
                manifest,
                packageJson,
                expectedSha256,
                false,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Uses the window's own hash, and passes empty JSON with the verified flag so the
        /// generator takes its hash-based path.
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
            var sha256 = ResolvePackageSha256(
                "",
                window.PackageSha256);
            return PreparePackageIncrementallyCore(
                window.Package,
                window.Manifest,
                "",
                sha256,
                true,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Requests the current product from the provider again, which also activates its assets,
        /// and requires the same session, hash and location as the product passed in. The package
        /// and manifest are then taken from the current product, not from the argument.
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
                throw new ArgumentNullException(nameof(product));
            var current = RequireDirectMapProduct(
                product.MapId,
                true);
            if (!string.Equals(
                    current.SourceSessionIdentity,
                    product.SourceSessionIdentity,
                    StringComparison.Ordinal)
                || !string.Equals(
                    current.PackageSha256,
                    product.PackageSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    current.Manifest.LocationId,
                    product.Manifest.LocationId,
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "DIRECT_RUNTIME_MAP_PREPARATION_IDENTITY_MISMATCH:"
                        + product.MapId);
            return PreparePackageIncrementallyCore(
                current.Package,
                current.Manifest,
                "",
                ResolvePackageSha256("", current.PackageSha256),
                true,
                activeLevelId,
                requireCompleteRuntimeBindings,
                workBatchSize,
                onCompleted);
        }

        /// <summary>
        /// Shared staging iterator. It generates geometry, validates the report, binds sinks,
        /// builds population and validates bindings, all under an inactive owner GameObject. On any
        /// failure it counts the failure and releases the owner; on success it invokes onCompleted
        /// and transfers ownership. Its argument checks run only on the first MoveNext.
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
            if (package == null) throw new ArgumentNullException(nameof(package));
            if (manifest == null) throw new ArgumentNullException(nameof(manifest));
            if (string.IsNullOrWhiteSpace(activeLevelId)
                || !package.Levels.Any(
                    value => value.LevelId == activeLevelId))
                throw new InvalidOperationException(
                    "MAP_PREPARATION_LEVEL_NOT_FOUND:" + activeLevelId);
            if (workBatchSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(workBatchSize));
            if (onCompleted == null) throw new ArgumentNullException(nameof(onCompleted));
            if (BootstrapGenerator == null)
                throw new InvalidOperationException(
                    "A configured production map generator template is required.");

            // The owner carries the name prefix that ReleaseAllUncommittedPreparedPackages looks
            // for. It is created inactive and parented to the loader, so its roots stay out of the
            // active-root counts until commit.
            var owner = new GameObject(
                "PREPARED_RUNTIME_MAP_GENERATOR__" + package.Identity.MapId);
            owner.SetActive(false);
            owner.transform.SetParent(transform, false);
            // The lease is disposed when the iterator finishes or its enumerator is disposed. The
            // failure paths call Release on it, and success calls Transfer after onCompleted.
            using var staging = new ArenaPreparedMapStagingLeaseV01(owner);
            NormalizedMapUnityGenerator generator;
            IEnumerator mapGeneration;
            NormalizedMapGenerationReport generationReport = null;
            ArenaPopulationCompilerRuntimeV01 populationCompiler;
            IEnumerator populationGeneration;
            try
            {
                generator = owner.AddComponent<NormalizedMapUnityGenerator>(); generator.CopyConfigurationFrom(BootstrapGenerator);
                ArenaSettlementTransitionTraceV01.Enter("05 PRESENTATION_CATALOG_BUILD");
                ArenaWildernessTransitionTraceV01.Enter("06 PRESENTATION_CLOSURE_BUILD");
                // In direct-source mode the generator is bound to hydrated assets. The final flag
                // is true only for verified packages whose map id has the wilderness-window prefix
                // or whose manifest family is WILDERNESS_COMPOSITION_BASE.
                if (ArenaDirectSourceRuntimeV01.Active)
                    ArenaHydratedMapAssetsV01.BindGenerator(
                        generator,
                        package,
                        verifiedPackage
                        && (package.Identity.MapId.StartsWith(
                                "ARENA-MAP-WILDERNESS-WINDOW-V01:",
                                StringComparison.Ordinal)
                            || string.Equals(
                                manifest.MapFamily,
                                "WILDERNESS_COMPOSITION_BASE",
                                StringComparison.Ordinal)));
                ArenaWildernessTransitionTraceV01.Pass("06 PRESENTATION_CLOSURE_BUILD");
                ArenaSettlementTransitionTraceV01.Pass("05 PRESENTATION_CATALOG_BUILD");
                // Environment activation is deferred so that staging never turns on a second
                // environment; commit activates it explicitly and then checks that exactly one
                // profile is active.
                generator.DeferEnvironmentActivation = true;
                var presentation = generator.PresentationCompiler as ArenaMapPresentationCompilerV02;
                if (presentation == null)
                {
                    throw new InvalidOperationException(
                        "Production map loader requires presentation compiler V02.");
                }
                presentation.MapFamilyId = manifest.MapFamily;
                ArenaSettlementTransitionTraceV01.Enter("07 MAP_GEOMETRY_COMPILE");
                ArenaWildernessTransitionTraceV01.Enter("07 UNITY_GEOMETRY_PREPARATION");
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
                FailedLoads++;
                staging.Release();
                throw;
            }

            // Disposing the inner enumerator here also covers early abandonment of this iterator,
            // which disposes the generator's iterator in turn.
            using (mapGeneration as IDisposable)
            {
                // MoveNext is wrapped in its own try so the yield can sit outside any try with a
                // catch clause, which C# requires.
                while (true)
                {
                    bool movedGeneration;
                    object pauseGeneration;
                    try
                    {
                        movedGeneration = mapGeneration.MoveNext();
                        pauseGeneration = movedGeneration
                            ? mapGeneration.Current : null;
                    }
                    catch
                    {
                        FailedLoads++;
                        staging.Release();
                        throw;
                    }
                    if (!movedGeneration)
                        break;
                    yield return pauseGeneration;
                }
            }
            try
            {
                // A generation that ended without a report, or with a non-PASS result, a different
                // map id or a hash other than the one expected, fails staging.
                var validatedGeneration = generationReport
                    ?? throw new InvalidOperationException(
                        "MAP_PREPARATION_GENERATION_DID_NOT_COMPLETE");
                if (validatedGeneration.Result != "PASS"
                    || !string.Equals(
                        validatedGeneration.MapId,
                        package.Identity.MapId,
                        StringComparison.Ordinal)
                    || !string.Equals(
                        validatedGeneration.PackageSha256,
                        expectedSha256,
                        StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Staged production map generation failed identity validation.");
                ArenaSettlementTransitionTraceV01.Pass("07 MAP_GEOMETRY_COMPILE");
                ArenaWildernessTransitionTraceV01.Pass("07 UNITY_GEOMETRY_PREPARATION");
                // Both environment trace stages are entered and passed at once because environment
                // work is deferred to commit.
                ArenaSettlementTransitionTraceV01.Enter("08 ENVIRONMENT_COMPILE");
                ArenaWildernessTransitionTraceV01.Enter("08 ENVIRONMENT_PREPARATION");
                ArenaSettlementTransitionTraceV01.Pass("08 ENVIRONMENT_COMPILE");
                ArenaWildernessTransitionTraceV01.Pass("08 ENVIRONMENT_PREPARATION");
                BindTransitionActivationSinks(
                    generator,
                    transitionActivationSink);
                BindWildernessGateActivationSinks(
                    generator,
                    wildernessGateActivationSink);

                // Because && binds tighter than ||, the check throws when the bootstrap compiler
                // is missing, or, in file mode only, when its catalog is null.
                if (BootstrapPopulationCompiler == null
                    || !ArenaDirectSourceRuntimeV01.Active
                    && BootstrapPopulationCompiler.AssetCatalog == null)
                    throw new InvalidOperationException(
                        "A configured production population asset catalog is required.");
                populationCompiler = owner
                    .AddComponent<ArenaPopulationCompilerRuntimeV01>();
                ArenaSettlementTransitionTraceV01.Enter("06 POPULATION_CATALOG_BUILD");
                // In direct-source mode a product wrapper is built around this package to load its
                // own population catalog. In file mode the bootstrap catalog is shared.
                populationCompiler.AssetCatalog =
                    ArenaDirectSourceRuntimeV01.Active
                        ? ArenaHydratedPopulationAssetsV01
                            .LoadForMapProduct(
                                new ArenaRuntimeMapProductV01(
                                    "ARENA_RUNTIME_MAP_PRODUCT_V01",
                                    "ArenaProductionMapLoaderV01",
                                    ArenaDirectSourceRuntimeV01
                                        .SourceSessionIdentity,
                                    package.Identity.MapId,
                                    manifest.MapFamily,
                                    package,
                                    manifest,
                                    packageJson,
                                    "",
                                    expectedSha256))
                          ?? throw new InvalidOperationException(
                                "DIRECT_RUNTIME_MAP_POPULATION_CATALOG_REQUIRED")
                        : BootstrapPopulationCompiler.AssetCatalog;
                if (ArenaDirectSourceRuntimeV01.Active)
                    ArenaHydratedPopulationAssetsV01
                        .PrewarmTransientCitizenVisuals(
                            package,
                            populationCompiler.AssetCatalog);
                ArenaSettlementTransitionTraceV01.Pass("06 POPULATION_CATALOG_BUILD");
                populationCompiler.GenerateOnAwake = false;
                // The frozen flag comes from the bootstrap template, and placements are expressed
                // against the new generator's root, not the live map.
                populationCompiler.SimulationStartsFrozen =
                    BootstrapPopulationCompiler.SimulationStartsFrozen;
                populationCompiler.CoordinateMapRoot = generator.GeneratedRoot;
                ArenaSettlementTransitionTraceV01.Enter("09 POPULATION_COMPILE");
                ArenaWildernessTransitionTraceV01.Enter("09 POPULATION_PREPARATION");
                populationGeneration = populationCompiler
                    .GenerateFromNormalizedMapIncrementally(
                        package,
                        activeLevelId,
                        workBatchSize);
            }
            catch
            {
                FailedLoads++;
                staging.Release();
                throw;
            }
            using (populationGeneration as IDisposable)
            {
                while (true)
                {
                    bool movedPopulation;
                    object pausePopulation;
                    try
                    {
                        movedPopulation = populationGeneration
                            .MoveNext();
                        pausePopulation = movedPopulation
                            ? populationGeneration.Current : null;
                    }
                    catch
                    {
                        FailedLoads++;
                        staging.Release();
                        throw;
                    }
                    if (!movedPopulation)
                        break;
                    yield return pausePopulation;
                }
            }
            ArenaSettlementTransitionTraceV01.Pass("09 POPULATION_COMPILE");
            ArenaWildernessTransitionTraceV01.Pass("09 POPULATION_PREPARATION");

            try
            {
                ArenaSettlementTransitionTraceV01.Enter("10 DESTINATION_RUNTIME_REGISTRATION");
                ArenaWildernessTransitionTraceV01.Enter("10 RUNTIME_BINDING_VALIDATION");
                // Bindings are validated before the prepared object exists, so incomplete maps
                // never reach the caller.
                var bindings = RequireBindings(
                    generator,
                    populationCompiler,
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
                    populationCompiler,
                    bindings,
                    requireCompleteRuntimeBindings);
                ArenaSettlementTransitionTraceV01.Pass("10 DESTINATION_RUNTIME_REGISTRATION");
                ArenaWildernessTransitionTraceV01.Pass("10 RUNTIME_BINDING_VALIDATION");
                // The callback runs before Transfer, so if it throws, the catch below still
                // releases the owner. After Transfer the caller must either commit the prepared
                // map or call ReleasePreparedPackage.
                onCompleted(prepared);
                staging.Transfer();
            }
            catch
            {
                FailedLoads++;
                staging.Release();
                throw;
            }
        }

        /// <summary>
        /// Commits a staged map. The plan is rebuilt and must match the prepared map id, level and
        /// hash. Then the old roots are hidden, the staged owner is activated, state is committed,
        /// the player is placed and the old generator is released. Each prepared object can be
        /// consumed only once, whether the commit succeeds or fails.
        /// </summary>
        public ArenaProductionMapLoadResultUnityV01 CommitPreparedPackage(
            ArenaPreparedProductionMapUnityV01 prepared,
            ArenaWorldRuntimeStateV01 world,
            ArenaProductionMapLoadRequestV01 request)
        {
            RequirePublicDirectSourceBoot();
            if (prepared == null) throw new ArgumentNullException(nameof(prepared));
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (prepared.Consumed)
                throw new InvalidOperationException(
                    "PREPARED_MAP_ALREADY_CONSUMED:" + prepared.MapId);

            ArenaProductionMapLoadPlanV01 plan;
            try
            {
                ArenaSettlementTransitionTraceV01.Enter("11 ARRIVAL_POINT_RESOLUTION");
                ArenaWildernessTransitionTraceV01.Enter("11 ARRIVAL_RESOLUTION");
                plan = ArenaProductionMapLoaderRuntimeV01.Prepare(
                    prepared.Package,
                    prepared.Manifest,
                    request,
                    world);
                if (!string.Equals(plan.MapId, prepared.MapId, StringComparison.Ordinal)
                    || !string.Equals(plan.LevelId, prepared.LevelId, StringComparison.Ordinal)
                    || !string.Equals(plan.PackageSha256, prepared.PackageSha256, StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "PREPARED_MAP_COMMIT_IDENTITY_MISMATCH");
                ArenaSettlementTransitionTraceV01.Pass("11 ARRIVAL_POINT_RESOLUTION");
                ArenaWildernessTransitionTraceV01.Pass("11 ARRIVAL_RESOLUTION");
            }
            catch (Exception failure)
            {
                // A preflight failure changes nothing live, but the prepared map is still consumed
                // and destroyed.
                FailedLoads++;
                ArenaSettlementTransitionTraceV01.Fail(failure,
                    false);
                ArenaWildernessTransitionTraceV01.Fail(
                    failure, false, true, "DESTINATION_PREFLIGHT");
                prepared.Consumed = true;
                DestroyOwned(prepared.Owner);
                throw;
            }

            // Some random-dungeon arrivals keep the player's incoming heading, which requires a
            // loaded source map to read it from; otherwise the commit stops early.
            bool preserveRandomDungeonIncomingHeading =
                ArenaRandomDungeonArrivalFacingRuntimeV01
                    .RequiresIncomingHeadingPreservation(
                        plan.MapFamily,
                        plan.ArrivalAnchorId,
                        plan.PlacePlayerAtArrival);
            int? incomingHeading = null;
            NormalizedMapUnityGenerator previous = null;
            ArenaPopulationCompilerRuntimeV01 previousPopulation = null;
            // The citizen handoff is taken before any capture or deactivation, keyed by the
            // prepared level's index. Single throws if the prepared level id is not in the
            // package.
            var priorNPCState = PlayableController?.CaptureWildernessCitizenHandoff(
                    prepared.MapId,
                    prepared.Package.Levels.Single(
                        value => string.Equals(
                            value.LevelId,
                            prepared.LevelId,
                            StringComparison.Ordinal)).LevelIndex)
                ?? Array.Empty<ArenaCitizenStateV01>();
            bool priorDeactivated = false;
            ArenaWorldRuntimeStateV01 rollbackWorld = null;
            try
            {
                // Live state is captured before the snapshot is cloned, so rollback restores the
                // captured doors and player.
                if (world.Lifecycle == ArenaProductionMapLifecycleV01
                    .Loaded)
                {
                    CaptureCurrentState(world);
                    if (preserveRandomDungeonIncomingHeading)
                        incomingHeading = world.RequireCurrent()
                            .PlayerFacing;
                }
                else if (preserveRandomDungeonIncomingHeading)
                    throw new InvalidOperationException(
                        "RANDOM_DUNGEON_INCOMING_HEADING_SOURCE_MAP_REQUIRED");
                previous = CurrentGenerator;
                previousPopulation = CurrentPopulationCompiler;
                rollbackWorld = CloneWorldState(world);
                ArenaSettlementTransitionTraceV01.Enter("13 DESTINATION_ACTIVATION");
                ArenaSettlementTransitionTraceV01.Enter("14 OLD_MAP_DEACTIVATION");
                if (previous?.GeneratedRoot != null)
                    previous.GeneratedRoot.gameObject.SetActive(false);
                if (previousPopulation?.GeneratedRoot != null)
                    previousPopulation.GeneratedRoot.gameObject.SetActive(false);
                // This flag tells the catch block whether the old map was touched and therefore
                // whether a rollback is needed.
                priorDeactivated = true;
                ArenaSettlementTransitionTraceV01.Pass("14 OLD_MAP_DEACTIVATION");
                prepared.Owner.SetActive(true);
                // After activating the owner, exactly one map root and one population root may be
                // active; a leftover active root stops the commit before state is written.
                if (CountActiveGeneratedRoots() != 1
                    || CountActivePopulationRoots() != 1)
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ROOT_RESIDUE_BEFORE_COMMIT");
                prepared.Generator.ActivateMapEnvironment(null);
                if (CountActiveEnvironmentProfiles() != 1)
                    throw new InvalidOperationException(
                        "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE_BEFORE_COMMIT");
                ArenaSettlementTransitionTraceV01.Pass("13 DESTINATION_ACTIVATION");

                var state = ArenaProductionMapStateRuntimeV01.Commit(
                    plan,
                    world);
                // The committed facing is replaced by the preserved incoming heading for
                // qualifying arrivals.
                if (preserveRandomDungeonIncomingHeading)
                    state.PlayerFacing =
                        ArenaRandomDungeonArrivalFacingRuntimeV01
                            .ResolveRequiredIncomingHeading(
                                plan.MapFamily,
                                plan.ArrivalAnchorId,
                                plan.PlacePlayerAtArrival,
                                incomingHeading!.Value);
                // The pointers switch before the controller is bound, so anything that reads them
                // during binding sees the new map.
                CurrentGenerator = prepared.Generator;
                CurrentPopulationCompiler = prepared.PopulationCompiler;
                PlayableController?.BindActiveMapRuntime(
                    prepared.Generator,
                    prepared.PopulationCompiler,
                    state,
                    request.RestoreExistingState,
                    controllerStartsEnabled: true,
                    initialCitizenState: priorNPCState);
                ApplyPersistentState(prepared.Generator, state);
                ArenaSettlementTransitionTraceV01.Enter("12 PLAYER_PLACEMENT");
                bool placed = request.PlacePlayerAtArrival && PlacePlayer(
                    prepared.Generator,
                    plan,
                    state);
                // PlacePlayer returns false only when PlayerRoot is missing; a requested placement
                // that could not happen fails the commit.
                if (request.PlacePlayerAtArrival && !placed)
                    throw new InvalidOperationException(
                        "DESTINATION_PLAYER_PLACEMENT_FAILED");
                ArenaSettlementTransitionTraceV01.Pass("12 PLAYER_PLACEMENT");
                if (preserveRandomDungeonIncomingHeading)
                {
                    if (!placed)
                        throw new InvalidOperationException(
                            "RANDOM_DUNGEON_INCOMING_HEADING_PLAYER_PLACEMENT_REQUIRED");
                    ApplyPreservedArrivalFacing(state, incomingHeading!.Value);
                }
                // Suppression is applied only after the player is actually placed on the map.
                if (placed && plan.SuppressTransitionCellId.Length > 0)
                {
                    SuppressTransitionAtCell(
                        prepared.Generator,
                        plan.SuppressTransitionCellId);
                }
                LastResult = CompleteResult(
                    prepared.Generator,
                    plan,
                    state,
                    placed,
                    prepared.Bindings,
                    prepared.RequireCompleteRuntimeBindings);
                ArenaWildernessTransitionTraceV01.Enter("12 DESTINATION_COMMIT");
                ArenaWildernessTransitionTraceV01.Pass("12 DESTINATION_COMMIT");
                // Consumed is set before the old generator is released; the bootstrap is never
                // released, and neither is a generator that is both previous and prepared.
                prepared.Consumed = true;
                ArenaSettlementTransitionTraceV01.Enter("15 OLD_MAP_UNLOAD");
                if (previous != null
                    && previous != BootstrapGenerator
                    && previous != prepared.Generator)
                    ReleaseDynamicGenerator(previous);
                ArenaSettlementTransitionTraceV01.Pass("15 OLD_MAP_UNLOAD");
                return LastResult;
            }
            catch (Exception failure)
            {
                FailedLoads++;
                ArenaSettlementTransitionTraceV01.Fail(
                    failure, priorDeactivated);
                ArenaWildernessTransitionTraceV01.Fail(
                    failure, priorDeactivated,
                    !priorDeactivated || rollbackWorld != null,
                    "DESTINATION_COMMIT");
                // The staged owner is hidden first so that the restored prior roots are the only
                // active ones.
                prepared.Owner.SetActive(false);
                Exception rollbackFailure = priorDeactivated
                    ? TryRestorePriorRuntime(
                        world,
                        rollbackWorld,
                        previous,
                        previousPopulation)
                    : null;
                // Consumed is set so a later ReleasePreparedPackage call does nothing once the
                // owner is destroyed.
                prepared.Consumed = true;
                DestroyOwned(prepared.Owner);
                if (rollbackFailure != null)
                    throw new AggregateException(
                        "MAP_LOADER_DYNAMIC_ROLLBACK_FAILED",
                        failure,
                        rollbackFailure);
                throw;
            }
        }

        public void ReleasePreparedPackage(
            ArenaPreparedProductionMapUnityV01 prepared)
        {
            if (prepared == null) throw new ArgumentNullException(nameof(prepared));
            // Idempotent: already consumed objects, committed or failed, are left untouched.
            if (prepared.Consumed) return;
            prepared.Consumed = true;
            DestroyOwned(prepared.Owner);
        }

        /// <summary>
        /// Failure fence for prepared roots that were never committed.
        /// </summary>
        public void ReleaseAllUncommittedPreparedPackages()
        {
            // Staged owners are recognized by name prefix, excluding the current and bootstrap
            // generators. The list is copied before anything is destroyed, and destroying the
            // generator's GameObject removes the whole owner.
            foreach (var generator in GetComponentsInChildren<
                         NormalizedMapUnityGenerator>(true)
                         .Where(value =>
                             value != CurrentGenerator
                             && value != BootstrapGenerator
                             && value.gameObject.name.StartsWith(
                                 "PREPARED_RUNTIME_MAP_GENERATOR__",
                                 StringComparison.Ordinal))
                         .ToArray())
            {
                DestroyOwned(generator.gameObject);
            }
        }

        /// <summary>
        /// Writes live door states, player position and facing into the current map's persistent
        /// state, then drops blank explored-cell ids. It does nothing when no map is loaded.
        /// </summary>
        public void CaptureCurrentState(ArenaWorldRuntimeStateV01 world)
        {
            if (CurrentGenerator == null
                || world.Lifecycle != ArenaProductionMapLifecycleV01.Loaded)
                return;
            var current = world.RequireCurrent();
            for (int doorIndex = 0; doorIndex < CurrentGenerator.DoorIds.Length; doorIndex++)
                current.DoorOpenById[CurrentGenerator.DoorIds[doorIndex]] = CurrentGenerator.IsDoorOpen(doorIndex);
            PlayableController?.SynchronizePlayerTransformProjection();
            PlayableController?.CaptureActiveMapState(current);
            if (PlayableController?.State != null)
            {
                ArenaProductionMapStateRuntimeV01.CapturePlayer(
                    world,
                    new ArenaMapPositionV01(
                        PlayableController.State.Player.Position.X,
                        PlayableController.State.Player.Position.Y),
                    PlayableController.State.Player.FacingHeading);
            }
            // The set is iterated over a copy, because removing from it during enumeration would
            // throw.
            foreach (var coordinate in world.RequireCurrent().ExploredCellIds.ToArray())
            {
                if (string.IsNullOrWhiteSpace(coordinate))
                    world.RequireCurrent().ExploredCellIds.Remove(coordinate);
            }
        }

        public void UnloadCurrent(
            ArenaWorldRuntimeStateV01 world,
            bool captureState = true)
        {
            // When captureState is false, changes since the last capture are dropped.
            if (captureState) CaptureCurrentState(world);
            var generator = CurrentGenerator;
            var population = CurrentPopulationCompiler;
            generator?.DeactivateMapEnvironment();
            if (generator?.GeneratedRoot != null)
                generator.GeneratedRoot.gameObject.SetActive(false);
            if (population?.GeneratedRoot != null)
                population.GeneratedRoot.gameObject.SetActive(false);
            // Bootstrap roots are only hidden; dynamic generators are unloaded and destroyed.
            if (generator != null && generator != BootstrapGenerator)
                ReleaseDynamicGenerator(generator);
            CurrentGenerator = null;
            CurrentPopulationCompiler = null;
            PlayableController?.UnbindActiveMapRuntime();
            ArenaProductionMapStateRuntimeV01.MarkUnloaded(world);
            CurrentMapId = "";
            CurrentLocationId = "";
            CurrentLevelId = "";
            RuntimeMapObjects = 0;
            CompletedUnloads++;
            // After an unload no roots should remain active, so any count here is residue; a
            // still-active environment profile is treated as an error.
            UnloadResidueCount = CountActiveGeneratedRoots()
                                 + CountActivePopulationRoots();
            if (CountActiveEnvironmentProfiles() != 0)
                throw new InvalidOperationException(
                    "MAP_LOADER_ENVIRONMENT_PROFILE_RESIDUE_AFTER_UNLOAD");
        }

        public void ApplyWorldClockPresentation(ArenaWorldClockProjectionV02 projection)
        {
            CurrentGenerator?.ApplyWorldClockPresentation(projection);
            PlayableController?.ApplyWorldClockProjection(projection);
        }

        /// <summary>
        /// Records the committed map and builds the PASS result. Residue is (active map roots − 1)
        /// + (active population roots − 1), so two map roots and one population root give 1 and
        /// fail. BoundPhaseCount counts every ":PASS" entry, so it can exceed RequiredPhaseCount,
        /// for example 13 against 9.
        /// </summary>
        private ArenaProductionMapLoadResultUnityV01 CompleteResult(
            NormalizedMapUnityGenerator generator,
            ArenaProductionMapLoadPlanV01 plan,
            ArenaPersistentMapStateV01 state,
            bool playerPlaced,
            List<string> bindings,
            bool requireCompleteRuntimeBindings)
        {
            var requiredPhases = new[]
            {
                "PRESENTATION", "COLLISION", "DOORS",
                "ANIMATED_SURFACES", "WATER_ELEVATION", "FIXTURES",
                "TRANSITIONS", "AUTOMAP_TOPOLOGY", "PERSISTENT_STATE"
            };
            if (requireCompleteRuntimeBindings)
            {
                requiredPhases = requiredPhases
                    .Concat(new[] { "POPULATION", "CONTAINERS",
                        "FIXED_ITEMS", "LOOT" })
                    .ToArray();
            }
            CurrentMapId = plan.MapId;
            CurrentLocationId = plan.LocationId;
            CurrentLevelId = plan.LevelId;
            RuntimeMapObjects = EstimatedRuntimeObjectCount(generator, CurrentPopulationCompiler);
            UnloadResidueCount = CountActiveGeneratedRoots() - 1
                                 + CountActivePopulationRoots() - 1;
            if (UnloadResidueCount != 0)
                throw new InvalidOperationException(
                    "MAP_LOADER_ACTIVE_ROOT_RESIDUE");
            if (CountActiveEnvironmentProfiles() != 1)
                throw new InvalidOperationException(
                    "MAP_LOADER_ACTIVE_ENVIRONMENT_PROFILE_RESIDUE");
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
                BoundPhaseCount = bindings.Count(
                    value => value.EndsWith(":PASS", StringComparison.Ordinal)),
                RequiredPhaseCount = requiredPhases.Length,
                UnloadResidueCount = UnloadResidueCount,
                PersistentStateApplied = state.IsLoaded,
                PlayerPlaced = playerPlaced,
                BindingResults = bindings.ToArray()
            };
        }

        /// <summary>
        /// Validated bindings must include "PHASE:PASS" for each required phase: 9 phases, or 13
        /// with population, containers, fixed items and loot. For example, a failing DOORS check
        /// gives "MAP_RUNTIME_BINDING_FAILED: DOORS".
        /// </summary>
        private List<string> RequireBindings(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 populationCompiler,
            ArenaMapPackageManifestV01 manifest,
            string activeLevelId,
            bool requireCompleteRuntimeBindings)
        {
            var bindings = ValidateBindings(
                generator,
                populationCompiler,
                manifest,
                activeLevelId);
            var requiredPhases = new[]
            {
                "PRESENTATION", "COLLISION", "DOORS",
                "ANIMATED_SURFACES", "WATER_ELEVATION", "FIXTURES",
                "TRANSITIONS", "AUTOMAP_TOPOLOGY", "PERSISTENT_STATE"
            };
            if (requireCompleteRuntimeBindings)
            {
                requiredPhases = requiredPhases
                    .Concat(new[] { "POPULATION", "CONTAINERS",
                        "FIXED_ITEMS", "LOOT" })
                    .ToArray();
            }
            var failed = requiredPhases
                .Where(phase => !bindings.Contains(
                    phase + ":PASS", StringComparer.Ordinal))
                .ToArray();
            if (failed.Length > 0)
                throw new InvalidOperationException(
                    "MAP_RUNTIME_BINDING_FAILED: " + string.Join(",", failed));
            return bindings;
        }

        /// <summary>
        /// The number of markers must equal the active level's transitions. Each marker index is
        /// matched by the generator's TransitionIds entry to exactly one descriptor (Single throws
        /// on none or duplicates). A runtime component is added to the marker when missing, then
        /// bound to the descriptor and the current sink.
        /// </summary>
        private void ReconcileTransitionRuntimes(
            NormalizedMapUnityGenerator generator,
            ArenaNormalizedMapPackage package,
            string activeLevelId)
        {
            var expected = package.LevelTransitions.Where(
                value => string.Equals(
                    value.LevelId, activeLevelId, StringComparison.Ordinal)).ToArray();
            if (generator.TransitionMarkers.Length != expected.Length)
                throw new InvalidOperationException(
                    "MAP_TRANSITION_RUNTIME_CARDINALITY_MISMATCH");
            var runtimes = new List<ArenaMapTransitionRuntimeV01>(expected.Length);
            for (int index = 0; index < expected.Length; index++)
            {
                var descriptor = expected.Single(
                    value => string.Equals(
                        value.TransitionId,
                        generator.TransitionIds[index],
                        StringComparison.Ordinal));
                var owner = generator.TransitionMarkers[index];
                var runtime = owner.GetComponent<ArenaMapTransitionRuntimeV01>();
                if (runtime == null)
                {
                    runtime = owner.AddComponent<ArenaMapTransitionRuntimeV01>();
                }
                runtime.Bind(descriptor);
                runtime.BindActivationSink(transitionActivationSink);
                runtimes.Add(runtime);
            }
            generator.TransitionKinds = expected.Select(
                value => value.Kind).ToArray();
            generator.TransitionSourceAssetIds = expected.Select(
                value => value.SourceAssetId).ToArray();
            generator.TransitionRuntimes = runtimes.ToArray();
        }

        /// <summary>
        /// Each transition runtime receives the given sink, including a null sink.
        /// </summary>
        private static void BindTransitionActivationSinks(
            NormalizedMapUnityGenerator generator,
            IArenaMapTransitionActivationSinkV01 sink)
        {
            foreach (var runtime in generator.TransitionRuntimes)
                runtime.BindActivationSink(sink);
        }


        private static void BindWildernessGateActivationSinks(
            NormalizedMapUnityGenerator generator,
            IArenaWildernessGateActivationSinkV01 sink)
        {
            // Gate runtimes are found under the generated root, including inactive ones; without a
            // root there is nothing to bind.
            if (generator.GeneratedRoot == null) return;
            foreach (var runtime in generator.GeneratedRoot
                         .GetComponentsInChildren<ArenaWildernessGateRuntimeV01>(true))
                runtime.BindActivationSink(sink);
        }

        /// <summary>
        /// Builds the binding strings that RequireBindings checks. The population plan is reused
        /// when it was compiled for this map id; otherwise it is compiled again for the active
        /// level.
        /// </summary>
        private List<string> ValidateBindings(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 populationCompiler,
            ArenaMapPackageManifestV01 manifest,
            string activeLevelId)
        {
            var package = generator.LoadedPackage
                          ?? throw new InvalidOperationException(
                              "Generated map did not retain its normalized package.");
            var retainedPlan = populationCompiler.LastCompilationPlan;
            var plan = retainedPlan != null
                       && string.Equals(
                           retainedPlan.MapId,
                           package.Identity.MapId,
                           StringComparison.Ordinal)
                ? retainedPlan
                : ArenaPopulationCompilerV02.Compile(
                    package,
                    activeLevelId);
            int activeDoorCount = package.DoorDescriptors.Count(
                value => string.Equals(
                    value.LevelId,
                    activeLevelId,
                    StringComparison.Ordinal));
            int activeTransitionCount = package.LevelTransitions.Count(
                value => string.Equals(
                    value.LevelId,
                    activeLevelId,
                    StringComparison.Ordinal));
            // Counts anchors of every kind on the active level; the generator must hold exactly
            // that many anchor ids for FIXTURES to pass.
            int activeAnchorCount = package.PlayerStartAnchors
                .Concat(package.MonsterSpawnAnchors).Concat(package.NpcAnchors)
                .Concat(package.ItemAnchors).Concat(package.LootAnchors)
                .Concat(package.QuestAnchors).Concat(package.TriggerAnchors).Count(
                    value => string.Equals(
                        value.LevelId,
                        activeLevelId,
                        StringComparison.Ordinal));
            // Because && binds tighter than ||, this passes when the generator built exactly the
            // active level, or when it recorded no level and the package has a single level that
            // is the active one.
            bool activeLevelOnly = string.Equals(
                generator.GeneratedLevelId,
                activeLevelId,
                StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(generator.GeneratedLevelId)
                && package.Levels.Count == 1
                && string.Equals(
                    package.Levels[0].LevelId,
                    activeLevelId,
                    StringComparison.Ordinal);
            bool populationActiveOnlyPlaceholder = string.Equals(
                populationCompiler.GeneratedLevelId,
                activeLevelId,
                StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(
                           populationCompiler.GeneratedLevelId)
                && package.Levels.Count == 1
                && string.Equals(
                    package.Levels[0].LevelId,
                    activeLevelId,
                    StringComparison.Ordinal);
            // Nine fixed entries. Animated surfaces and water pass by default and need at least
            // one matching runtime component only when some floor on the level declares a family.
            // Automap needs the manifest's automap_levels count to match the topology.
            // PERSISTENT_STATE always passes.
            var bindings = new List<string>
            {
                generator.LastReport?.Result == "PASS"
                && generator.GeneratedClassicOriginalUnresolvedRendererCount == 0
                && activeLevelOnly && generator.GeneratedLevelCount == 1
                ? "PRESENTATION:PASS" : "PRESENTATION:FAIL",
                generator.GeneratedColliderCount > 0 ? "COLLISION:PASS" : "COLLISION:FAIL",
                generator.DoorIds.Length == activeDoorCount ? "DOORS:PASS" : "DOORS:FAIL",
                package.FloorDescriptors.Any(value => value.LevelId == activeLevelId
                      && value.SurfaceAnimationFamilyId != null)
                    ? generator.GeneratedRoot.GetComponentsInChildren<
                          ArenaAnimatedSurfaceRuntime>(true).Length > 0
                        ? "ANIMATED_SURFACES:PASS"
                        : "ANIMATED_SURFACES:FAIL"
                    : "ANIMATED_SURFACES:PASS",
                package.FloorDescriptors.Any(value => value.LevelId == activeLevelId
                      && value.LiquidFamilyId != null)
                    ? generator.GeneratedRoot.GetComponentsInChildren<
                          ArenaWetChasmTraversalRuntime>(true).Length > 0
                        ? "WATER_ELEVATION:PASS"
                        : "WATER_ELEVATION:FAIL"
                    : "WATER_ELEVATION:PASS",
                generator.AnchorIds.Length == activeAnchorCount ? "FIXTURES:PASS" : "FIXTURES:FAIL",
                generator.TransitionIds.Length == activeTransitionCount
                    ? "TRANSITIONS:PASS" : "TRANSITIONS:FAIL",
                manifest.StructuralCounts.TryGetValue(
                    "automap_levels", out int automapLevels)
                    && package.AutomapTopology.Count == automapLevels
                    ? "AUTOMAP_TOPOLOGY:PASS" : "AUTOMAP_TOPOLOGY:FAIL",
                "PERSISTENT_STATE:PASS"
            };
            /* Stage 7 compiles placements from source records and binds
             * deterministic runtime instances. Stage-7 population indexes
             * must bind to real generated instances; Stage-8 loot table
             * bindings intentionally remain separately fail-closed. */
            bool populationBound = populationCompiler.GeneratedRoot != null
                                   && populationCompiler.Result == "PASS"
                                   && populationActiveOnlyPlaceholder
                                   && populationCompiler.GeneratedActorCount
                                       == plan.Actors.Count
                                   && populationCompiler.GeneratedEntityCount
                                       == plan.Entities.Count;
            // Containers and fixed items can bind only if the population as a whole bound, and
            // their generated counts must equal the plan's.
            bool containerBound = populationBound
                && populationCompiler.GeneratedContainerCount
                    == plan.Containers.Count;
            bool fixedItemsBound = populationBound
                && populationCompiler.GeneratedFixedItemCount
                    == plan.FixedItems.Count;
            var interactions = populationCompiler.GeneratedRoot == null
                ? Array.Empty<ArenaPopulationInteractionRuntime>()
                : populationCompiler.GeneratedRoot
                    .GetComponentsInChildren<ArenaPopulationInteractionRuntime>(
                        true)
                    .Where(value => value.Kind
                                    == ArenaPopulationInteractionKind.Container)
                    .ToArray();
            // The package must name a loot table; every container must carry it, report an
            // inventory backend and a source-proven loot status, and the manifest must list it.
            string expectedLootTable =
                ArenaLootTableIdentityV02.Require(
                    package.Identity.LootTableReference);
            bool inventoryBound = containerBound
                && manifest.LootReferences.Contains(
                    expectedLootTable,
                    StringComparer.Ordinal)
                && interactions.Length == plan.Containers.Count
                && interactions.All(value =>
                    value.InventoryBackendPresent
                    && string.Equals(
                        value.LootAuthorityStatus,
                        "SOURCE_PROVEN_ACD_LOCATION_LOOT",
                        StringComparison.Ordinal)
                    && string.Equals(
                        value.LootTableReference,
                        expectedLootTable,
                        StringComparison.Ordinal));
            // The non-short-circuit | evaluates both sides: an entry passes when the manifest
            // lists no references of that kind or when that part bound.
            bindings.Add(manifest.PopulationReferences.Count == 0 | populationBound
                ? "POPULATION:PASS"
                : "POPULATION:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.ContainerReferences.Count == 0 | containerBound
                ? "CONTAINERS:PASS"
                : "CONTAINERS:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.FixedItemReferences.Count == 0 | fixedItemsBound
                ? "FIXED_ITEMS:PASS"
                : "FIXED_ITEMS:STAGE_7_FAIL_CLOSED");
            bindings.Add(manifest.LootReferences.Count == 0 | inventoryBound
                ? "LOOT:PASS"
                : "LOOT:STAGE_8_FAIL_CLOSED");
            return bindings;
        }

        /// <summary>
        /// Applies stored door states. Doors with no stored entry have their current open state
        /// added to the dictionary, so the state object gains one entry for every door.
        /// </summary>
        private void ApplyPersistentState(
            NormalizedMapUnityGenerator generator,
            ArenaPersistentMapStateV01 state)
        {
            for (int doorIndex = 0; doorIndex < generator.DoorIds.Length; doorIndex++)
            {
                string doorId = generator.DoorIds[doorIndex];
                if (!state.DoorOpenById.TryGetValue(
                        doorId,
                        out bool open))
                {
                    open = generator.IsDoorOpen(doorIndex);
                    state.DoorOpenById.Add(doorId, open);
                }
                generator.SetDoorOpen(doorIndex, open);
            }
        }

        /// <summary>
        /// File mode returns the generator's retained package or parses and validates the
        /// TextAsset; direct-source mode returns the cached product's package.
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
            if (BootstrapGenerator == null
                || BootstrapPackage == null)
                throw new InvalidOperationException("Production bootstrap map package and generator are required.");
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
            // Parsed on every call, since no manifest is cached in file mode.
            var manifestText = BootstrapManifest?.text
                               ?? throw new InvalidOperationException(
                                   "BOOTSTRAP_MANIFEST_REQUIRED");
            return ParseManifest(manifestText);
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
            // Hashed on every call from the TextAsset text, so an edited asset produces a
            // different request hash.
            var package = BootstrapPackage?.text
                ?? throw new InvalidOperationException(
                    "BOOTSTRAP_PACKAGE_REQUIRED");
            return PackageSha256(package);
        }

        /// <summary>
        /// Returns false only when PlayerRoot is missing; any other placement problem throws from
        /// PlacePlayerOnSupportedFloor.
        /// </summary>
        private bool PlacePlayer(
            NormalizedMapUnityGenerator generator,
            ArenaProductionMapLoadPlanV01 plan,
            ArenaPersistentMapStateV01 state)
        {
            if (PlayerRoot == null)
                return false;
            var point = plan.PlacePlayerAtArrival ? plan.ArrivalPoint : state.PlayerPosition;
            PlacePlayerOnSupportedFloor(
                generator,
                plan.LevelId,
                point,
                "COMMIT:" + plan.ArrivalAnchorId,
                plan.SourceBuildingPartialEdgeReturn);
            return true;
        }

        /// <summary>
        /// Reapplies the preserved heading on a scale of 512 units per full turn and reads it back.
        /// Heading 128 becomes 90 degrees, and 90 degrees reads back as 128. A readback that rounds
        /// to 512 is masked by &amp; 511 to 0.
        /// </summary>
        private void ApplyPreservedArrivalFacing(
            ArenaPersistentMapStateV01 state,
            int incomingFacing)
        {
            if (PlayerRoot == null)
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_PLAYER_ROOT_REQUIRED");
            int heading =
                ArenaRandomDungeonArrivalFacingRuntimeV01
                    .ResolveRequiredIncomingHeading(
                        state.MapFamily,
                        state.LastArrivalAnchorId,
                        true,
                        incomingFacing);
            PlayerRoot.rotation = Quaternion.Euler(
                0.0f,
                heading * 360.0f / 512.0f,
                0.0f);
            // Syncs transforms before reading the angle back, then requires the controller's
            // projected facing to match as well.
            Physics.SyncTransforms();
            int committed = Mathf.RoundToInt(
                Mathf.Repeat(PlayerRoot.eulerAngles.y, 360.0f)
                * 512.0f / 360.0f) & 511;
            if (committed != heading)
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_TRANSFORM_COMMIT_MISMATCH");
            state.PlayerFacing = heading;
            PlayableController?.SynchronizePlayerTransformProjection();
            if (PlayableController?.State != null
                && PlayableController.State.Player.FacingHeading != heading)
                throw new InvalidOperationException(
                    "RANDOM_DUNGEON_INCOMING_HEADING_RUNTIME_PROJECTION_MISMATCH");
        }

        /// <summary>
        /// Places the player on the source floor of the cell containing the point. The cell must be
        /// walkable, or it must be a permitted partial-edge return. The floor descriptor and its
        /// generated collider must exist and support the exact point. The player is teleported with
        /// the controller disabled, snapped down to confirm grounding, and pinned within 1 mm.
        /// </summary>
        private void PlacePlayerOnSupportedFloor(
            NormalizedMapUnityGenerator generator,
            string levelId,
            ArenaMapPositionV01 point,
            string arrivalOwner,
            bool allowSourcePartialEdgeSupport)
        {
            if (PlayerRoot == null)
                throw new InvalidOperationException(
                    "PLAYER_PLACEMENT_ROOT_REQUIRED");
            var root = generator.GeneratedRoot
                       ?? throw new InvalidOperationException(
                           "PLAYER_PLACEMENT_MAP_ROOT_REQUIRED");
            var package = generator.LoadedPackage
                          ?? throw new InvalidOperationException(
                              "PLAYER_PLACEMENT_PACKAGE_REQUIRED");
            var cell = ArenaUnityCoordinateBridgeV01.ArenaUnitsToCell(
                point.X,
                point.Y);
            // SingleOrDefault throws on duplicate registry entries and yields null when the cell
            // is absent, which is reported with its level and coordinates.
            var sourceCell = package.CellRegistry.SingleOrDefault(value =>
                                 string.Equals(value.LevelId, levelId, StringComparison.Ordinal)
                                 && value.X == cell.X && value.Y == cell.Y)
                             ?? throw new InvalidOperationException($"PLAYER_ARRIVAL_CELL_MISSING:{levelId}:{cell.X}:{cell.Y}");
            bool exactSourceWalkableCell = !sourceCell.Solid
                && (sourceCell.WalkableWithoutDoors || sourceCell.WalkableWhenDoorOpen);
            // A non-walkable cell is still accepted when allowed and it holds a non-upper Edge
            // wall with its collider disabled. Rollback placement always allows this, while commit
            // uses the plan's flag.
            bool sourcePartialEdgeReturn = !exactSourceWalkableCell
                && allowSourcePartialEdgeSupport
                && package.WallDescriptors.Any(value =>
                    string.Equals(value.LevelId, levelId, StringComparison.Ordinal)
                    && value.X == cell.X
                    && value.Y == cell.Y
                    && !string.Equals(
                        value.Role,
                        "UPPER_WALL",
                        StringComparison.Ordinal)
                    && string.Equals(
                        value.Kind,
                        "Edge",
                        StringComparison.Ordinal)
                    && !value.ColliderEnabled);
            if (!exactSourceWalkableCell && !sourcePartialEdgeReturn)
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_CELL_NOT_SOURCE_WALKABLE:" + sourceCell.CellId);

            var floor = package.FloorDescriptors.SingleOrDefault(value =>
                            string.Equals(value.LevelId, levelId, StringComparison.Ordinal)
                            && value.X == cell.X && value.Y == cell.Y
                            && string.Equals(value.Role, "FLOOR", StringComparison.Ordinal))
                        ?? throw new InvalidOperationException("PLAYER_ARRIVAL_SOURCE_FLOOR_MISSING:" + sourceCell.CellId);
            if (!floor.ColliderEnabled)
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_SOURCE_FLOOR_NONCOLLIDING:" + floor.SurfaceId);
            // Partial-edge arrivals additionally need a floor whose collision is WALKABLE.
            if (sourcePartialEdgeReturn
                && !string.Equals(
                    floor.Collision,
                    "WALKABLE",
                    StringComparison.Ordinal))
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_PARTIAL_EDGE_FLOOR_NOT_WALKABLE:"
                    + floor.SurfaceId);
            bool batched = generator.UsesBatchedWildernessFloors;
            Transform floorTransform;
            Collider floorCollider;
            // Batched wilderness floors share one collider. Otherwise the floor transform must be
            // the single child named after the surface id and carry a BoxCollider.
            if (batched)
            {
                var batchedCollider = generator
                    .BatchedWildernessFloorCollider;
                if (batchedCollider is null)
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_BATCHED_WILDERNESS_COLLIDER_MISSING");
                floorTransform = batchedCollider.transform;
                floorCollider = batchedCollider;
            }
            else
            {
                floorTransform = root.GetComponentsInChildren<Transform>(true).SingleOrDefault(value => string.Equals(value.name, floor.SurfaceId, StringComparison.Ordinal))
                                 ?? throw new InvalidOperationException("PLAYER_ARRIVAL_GENERATED_FLOOR_MISSING:" + floor.SurfaceId);
                floorCollider = floorTransform.GetComponent<BoxCollider>()
                                ?? throw new InvalidOperationException("PLAYER_ARRIVAL_FLOOR_COLLIDER_MISSING:" + floor.SurfaceId);
            }
            if (!floorTransform.gameObject.activeInHierarchy
                || !floorCollider.enabled || floorCollider.isTrigger)
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_FLOOR_COLLIDER_INACTIVE:" + floor.SurfaceId);

            // Converts floor elevation to Unity units. With the 1/128 fallback, an elevation of
            // 256 gives 2.
            float playerScale = generator.PresentationCompiler?.RequiredProfile
                                    .UnityUnitsPerOriginalVerticalUnit
                                ?? (1.0f / 128.0f);
            float elevationWorld = floor.FloorElevationArenaUnits * playerScale;
            var expectedFloor = ArenaUnityCoordinateBridgeV01
                .ArenaUnitsToUnityWorld(
                    root,
                    point.X,
                    point.Y,
                    elevationWorld);
            Physics.SyncTransforms();
            if (batched)
            {
                // Casts from 0.25 above the expected point along the root's up axis, for up to 0.5
                // downward, and requires the hit to land within 1 mm of the expected point, so the
                // floor must lie within 0.25 either side.
                Vector3 up = root.TransformDirection(Vector3.up)
                    .normalized;
                Vector3 probeOrigin = expectedFloor + up * 0.25f;
                var floorRay = new Ray(probeOrigin, -up);
                if (!(floorCollider.Raycast(
                          floorRay,
                          out RaycastHit floorHit,
                          0.5f)
                    && Vector3.Distance(floorHit.point, expectedFloor)
                        <= 0.001f))
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_BATCHED_FLOOR_SUPPORT_MISMATCH:"
                            + floor.SurfaceId);
            }
            else
            {
                // Per-surface floors are checked against the collider's axis-aligned bounds: the
                // top within 1 mm of the expected height, and the point inside the X/Z extent with
                // 1 mm tolerance.
                var bounds = floorCollider.bounds;
                if (Mathf.Abs(bounds.max.y - expectedFloor.y) > 0.001f
                    || expectedFloor.x < bounds.min.x - 0.001f
                    || expectedFloor.x > bounds.max.x + 0.001f
                    || expectedFloor.z < bounds.min.z - 0.001f
                    || expectedFloor.z > bounds.max.z + 0.001f)
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_FLOOR_SUPPORT_MISMATCH:" + floor.SurfaceId);
            }

            var controller = PlayerRoot.GetComponent<CharacterController>()
                             ?? throw new InvalidOperationException(
                                 "PLAYER_ARRIVAL_CHARACTER_CONTROLLER_REQUIRED");
            // An enabled CharacterController overrides direct position writes, so it is disabled
            // for the teleport and re-enabled in finally.
            bool restoreController = controller.enabled;
            float snapDistance = 0.0f;
            if (restoreController)
                controller.enabled = false;
            try
            {
                PlayerRoot.position = expectedFloor;
                Physics.SyncTransforms();
            }
            finally
            {
                if (restoreController)
                    controller.enabled = true;
                Physics.SyncTransforms();
            }
            if (restoreController)
            {
                // The snap distance is the larger of skinWidth and minMoveDistance + 0.001, so the
                // move is never below the controller's minimum. With skin 0.08 and minimum 0.001
                // it is 0.08, and the move must report Below and grounded.
                snapDistance = Mathf.Max(
                    controller.skinWidth,
                    controller.minMoveDistance + 0.001f);
                var snap = controller.Move(Vector3.down * snapDistance);
                Physics.SyncTransforms();
                if ((snap & CollisionFlags.Below) == 0
                    || !controller.isGrounded)
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_CHARACTER_CONTROLLER_NOT_GROUNDED:"
                        + floor.SurfaceId);
            }
            // A drift within the snap distance plus 1 mm is pinned back to the floor; larger
            // drift, or any drift with no controller snap, fails. With a 0.08 snap, 0.05 is
            // corrected and 0.2 throws.
            float endpointDelta = Mathf.Abs(
                PlayerRoot.position.y - expectedFloor.y);
            if (endpointDelta > 0.001f)
            {
                if (!restoreController || endpointDelta > snapDistance + 0.001f)
                    throw new InvalidOperationException(
                        "PLAYER_ARRIVAL_POSITION_COMMIT_MISMATCH:"
                        + floor.SurfaceId
                        + $";delta={endpointDelta:F6};probe={snapDistance:F6}");
                controller.enabled = false;
                try
                {
                    PlayerRoot.position = expectedFloor;
                    Physics.SyncTransforms();
                }
                finally
                {
                    controller.enabled = true;
                    Physics.SyncTransforms();
                }
            }
            if (Mathf.Abs(PlayerRoot.position.y - expectedFloor.y) > 0.001f)
                throw new InvalidOperationException(
                    "PLAYER_ARRIVAL_POSITION_RECOMMIT_MISMATCH:"
                    + floor.SurfaceId);
        }

        /// <summary>
        /// Deep copy through a JSON round trip; only members the serializer writes survive into the
        /// snapshot.
        /// </summary>
        private static ArenaWorldRuntimeStateV01 CloneWorldState(ArenaWorldRuntimeStateV01 world)
        {
            return JsonSerializer.Deserialize<ArenaWorldRuntimeStateV01>(
                       JsonSerializer.Serialize(world, JsonOptions),
                       JsonOptions)
                   ?? throw new InvalidOperationException("MAP_LOADER_WORLD_ROLLBACK_SNAPSHOT_INVALID");
        }

        /// <summary>
        /// Copies the snapshot fields back into the live object so that existing references to it
        /// stay valid. Maps and return contexts become the snapshot's own instances, and the
        /// restored state is validated.
        /// </summary>
        private static void RestoreWorldState(ArenaWorldRuntimeStateV01 destination, ArenaWorldRuntimeStateV01 snapshot)
        {
            destination.SchemaId = snapshot.SchemaId;
            destination.CurrentMapId = snapshot.CurrentMapId;
            destination.CurrentLocationId = snapshot.CurrentLocationId;
            destination.CurrentLevelId = snapshot.CurrentLevelId;
            destination.CurrentArrivalAnchorId = snapshot.CurrentArrivalAnchorId;
            destination.Lifecycle = snapshot.Lifecycle;
            destination.LoadSequence = snapshot.LoadSequence;
            destination.Maps = snapshot.Maps;
            destination.ReturnContextByDestinationMapId =
                snapshot.ReturnContextByDestinationMapId;
            destination.Validate();
        }

        /// <summary>
        /// Returns a failure instead of throwing so callers can report it alongside the original
        /// error.
        /// </summary>
        private Exception TryRestorePriorRuntime(
            ArenaWorldRuntimeStateV01 world,
            ArenaWorldRuntimeStateV01 rollbackWorld,
            NormalizedMapUnityGenerator prior,
            ArenaPopulationCompilerRuntimeV01 priorPopulation)
        {
            try
            {
                // A null snapshot means the failure came before the world was cloned, so world
                // state is left as it was and only the prior roots and environment are
                // reactivated.
                if (rollbackWorld == null)
                {
                    if (prior?.GeneratedRoot != null) prior.GeneratedRoot.gameObject.SetActive(true);
                    if (priorPopulation?.GeneratedRoot != null)
                        priorPopulation.GeneratedRoot.gameObject.SetActive(true);
                    prior?.ActivateMapEnvironment(null);
                    return null;
                }
                RestoreWorldState(world, rollbackWorld);
                CurrentGenerator = prior;
                CurrentPopulationCompiler = priorPopulation;
                if (prior != null)
                {
                    BindTransitionActivationSinks(prior, transitionActivationSink);
                    BindWildernessGateActivationSinks(prior, wildernessGateActivationSink);
                    if (prior.GeneratedRoot != null) prior.GeneratedRoot.gameObject.SetActive(true);
                    prior.ActivateMapEnvironment(null);
                }
                if (priorPopulation?.GeneratedRoot != null) priorPopulation.GeneratedRoot.gameObject.SetActive(true);
                // When the restored world is loaded and both prior components exist, the
                // controller, doors and player position are restored; otherwise the controller is
                // unbound and the ids are cleared.
                if (world.Lifecycle == ArenaProductionMapLifecycleV01.Loaded
                    && prior != null && priorPopulation != null)
                {
                    var state = world.RequireCurrent();
                    PlayableController?.BindActiveMapRuntime(
                        prior,
                        priorPopulation,
                        state,
                        true,
                        true);
                    ApplyPersistentState(prior, state);
                    RestorePlayerPosition(prior, state);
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
                // Clamped at zero, because a restore may leave no active roots at all.
                UnloadResidueCount = Math.Max(0, CountActiveGeneratedRoots() - 1)
                                     + Math.Max(0, CountActivePopulationRoots() - 1);
                return null;
            }
            catch (Exception rollbackFailure) { return rollbackFailure; }
        }

        private void RestorePlayerPosition(
            NormalizedMapUnityGenerator generator,
            ArenaPersistentMapStateV01 state)
        {
            if (PlayerRoot == null) return;
            PlacePlayerOnSupportedFloor(
                generator,
                state.LastLevelId,
                state.PlayerPosition,
                "ROLLBACK:" + state.LastArrivalAnchorId,
                true);
        }

        /// <summary>
        /// Every transition runtime on the parsed level at the parsed source coordinates is
        /// suppressed.
        /// </summary>
        private static void SuppressTransitionAtCell(
            NormalizedMapUnityGenerator generator,
            string transitionCellId)
        {
            var destination =
                ArenaMapTransitionDestinationRuntimeV01.ParseCell(
                    transitionCellId);
            foreach (var runtime in generator.TransitionRuntimes.Where(value =>
                         string.Equals(value.LevelId, destination.LevelId, StringComparison.Ordinal)
                         && value.SourceX == destination.CellX
                         && value.SourceY == destination.CellY))
            {
                runtime.SuppressUntilPlayerExit();
            }
        }

        /// <summary>
        /// Unloads and destroys a non-bootstrap generator's whole GameObject and counts one unload.
        /// </summary>
        private void ReleaseDynamicGenerator(NormalizedMapUnityGenerator generator)
        {
            generator.UnloadGeneratedMap();
            DestroyOwned(generator.gameObject);
            CompletedUnloads++;
        }

        /// <summary>
        /// Counts one for each root plus generated items. A map root with 40 objects gives 41;
        /// population with 3 actors, 5 entities, 2 containers, 1 fixed item and 4 citizens adds 1 +
        /// 15, for 57 in total.
        /// </summary>
        private static int EstimatedRuntimeObjectCount(
            NormalizedMapUnityGenerator generator,
            ArenaPopulationCompilerRuntimeV01 population)
        {
            int mapObjects = generator.GeneratedRoot == null ? 0 : 1
                + generator.GeneratedObjectCount;
            if (population?.GeneratedRoot == null)
                return mapObjects;
            return mapObjects + 1 + population.GeneratedActorCount
                   + population.GeneratedEntityCount
                   + population.GeneratedContainerCount
                   + population.GeneratedFixedItemCount
                   + population.GeneratedCitizenCount;
        }

        /// <summary>
        /// With blank JSON the precomputed hash must be 64 lowercase hex characters and is
        /// returned. With JSON the text is hashed, and any precomputed value must equal that hash;
        /// uppercase hex fails the format check.
        /// </summary>
        private static string ResolvePackageSha256(
            string packageJson,
            string precomputedPackageSha256)
        {
            var trusted = precomputedPackageSha256 ?? "";
            bool trustedFormat = trusted.Length == 64
                && trusted.All(value =>
                    value is >= '0' and <= '9'
                    || value is >= 'a' and <= 'f');
            if (string.IsNullOrWhiteSpace(packageJson))
            {
                if (!trustedFormat)
                    throw new InvalidOperationException(
                        "MAP_PACKAGE_JSON_OR_VERIFIED_SHA256_REQUIRED");
                return trusted;
            }
            var canonical = PackageSha256(packageJson);
            if (trusted.Length > 0 && (!trustedFormat
                || !string.Equals(trusted, canonical,
                    StringComparison.Ordinal)))
                throw new InvalidOperationException(
                    "MAP_PACKAGE_SHA256_MISMATCH");
            return canonical;
        }

        private static void ValidateVerifiedWildernessWindow(
            ArenaWildernessRuntimeWindowV01 window)
        {
            if (window == null)
                throw new ArgumentNullException(nameof(window));
            // Either the window carries a canonical payload, with non-empty compressed bytes and a
            // positive length, or it declares the fingerprint disposition with an empty payload
            // and zero length.
            bool splitEnvelopeAuthority = window.HasCanonicalPackagePayload
                ? window.CompressedPackageJson is { Length: > 0 }
                  && window.PackageJsonUtf8Length > 0
                : string.Equals(
                      window.PackagePayloadDisposition,
                      "SOURCE_COMPOSITION_RUNTIME_FINGERPRINT_SHA256",
                      StringComparison.Ordinal)
                  && window.CompressedPackageJson is { Length: 0 }
                  && window.PackageJsonUtf8Length == 0;
            // The parsed map id must give the window's location and block coordinates, and the
            // package, manifest and level must all agree with the window.
            if (!ArenaWildernessProductRuntimeV01.TryParseMapId(
                    window.MapId, out string locationId,
                    out int windowX, out int windowY)
                || !string.Equals(
                    locationId, window.LocationId,
                    StringComparison.Ordinal)
                || windowX != window.WindowBlockX
                || windowY != window.WindowBlockY
                || !string.Equals(
                    window.Package.Identity.MapId,
                    window.MapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    window.Manifest.MapId,
                    window.MapId,
                    StringComparison.Ordinal)
                || !string.Equals(
                    window.Manifest.LocationId,
                    window.LocationId,
                    StringComparison.Ordinal)
                || !window.Package.Levels.Any(value =>
                    string.Equals(
                        value.LevelId,
                        window.LevelId,
                        StringComparison.Ordinal))
                || !splitEnvelopeAuthority)
                throw new InvalidOperationException(
                    "VERIFIED_WILDERNESS_WINDOW_IDENTITY_INVALID");
            ResolvePackageSha256(
                "",
                window.PackageSha256);
        }

        /// <summary>
        /// Counts all generators under the loader, including inactive components, but only roots
        /// active in the hierarchy, so staged owners are excluded.
        /// </summary>
        private int CountActiveGeneratedRoots()
        {
            return GetComponentsInChildren<NormalizedMapUnityGenerator>(true)
                .Count(value => value.GeneratedRoot != null
                                && value.GeneratedRoot.gameObject.activeInHierarchy);
        }

        private int CountActivePopulationRoots()
        {
            return GetComponentsInChildren<ArenaPopulationCompilerRuntimeV01>(true)
                .Count(value => value.GeneratedRoot != null
                                && value.GeneratedRoot.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// Counts V02 compilers with an active environment; the commit paths require exactly one.
        /// </summary>
        private int CountActiveEnvironmentProfiles()
        {
            return GetComponentsInChildren<
                    ArenaMapPresentationCompilerV02>(true)
                .Count(value => value.EnvironmentRuntime
                    ?.IsEnvironmentActive ?? false);
        }

        internal static void DestroyStagingOwner(GameObject value)
        {
            DestroyOwned(value);
        }

        /// <summary>
        /// Destroy takes effect only at the end of the frame, so the object is deactivated first to
        /// drop out of the active-root counts at once.
        /// </summary>
        private static void DestroyOwned(GameObject value)
        {
            value.SetActive(false);
            UnityEngine.Object.Destroy(value);
        }
    }
}
