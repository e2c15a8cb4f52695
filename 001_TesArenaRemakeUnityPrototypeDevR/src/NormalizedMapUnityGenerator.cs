/*
 * Builds a Unity GameObject hierarchy from a normalized map package: JSON is deserialized with
 * snake_case names and validated, then an iterator builds floors, walls, ceilings and perimeter
 * barriers for each requested level, followed by doors, transitions, anchors and editor-only
 * overlays under one generated root. The synchronous entry points run that iterator to the end,
 * and the incremental ones yield after a chosen number of work units so a caller can spread
 * generation over frames. When it finishes, a report of counts and sanity checks is built and
 * copied into public inspector fields. Doors, transitions and anchors are exposed as parallel
 * arrays that share one index per item, and Update animates doors from that shared index. A
 * generator holds one generated map at a time, so UnloadGeneratedMap must run before it generates
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Deterministically materializes a validated normalized map package into renderer-neutral generic Unity geometry.</summary>
    public sealed partial class NormalizedMapUnityGenerator : MonoBehaviour
    {
        public const int StartingDungeonClassicOriginalResolvedRendererCount = 5050;
        /// <summary>
        /// Shifts the fallback transition visual box along Z from the cell center, so a transition
        /// at cell Y=10 gets its box centered at Z=9.6. ConfigureContactTransitionTrigger subtracts
        /// this same value to turn a world offset from the cell center into an offset from the box
        /// center.
        /// </summary>
        public const float ContactTransitionVisualCenterOffset = -0.4f;
        /// <summary>
        /// Z scale of the fallback transition box; ConfigureContactTransitionTrigger divides by
        /// this depth to express its world-sized trigger in the box's scaled local space.
        /// </summary>
        public const float ContactTransitionVisualDepth = 0.15f;
        public const float ContactTransitionTriggerApproachOverlap = 0.15f;
        /// <summary>
        /// Also serves as the fallback floor and ceiling thickness when there is no presentation
        /// profile, and as the Z size of fixture statue colliders.
        /// </summary>
        public const float ContactTransitionTriggerSolidOverlap = 0.1f;
        /// <summary>
        /// World depth of contact triggers and special-wall triggers; anchor placeholder boxes
        /// reuse it as their X and Z footprint.
        /// </summary>
        public const float ContactTransitionTriggerDepth = 0.25f;
        /// <summary>
        /// SnakeCaseLower maps a C# property such as SchemaId to the JSON key schema_id, so package
        /// JSON must use lower snake_case keys.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        };
        /// <summary>
        /// These three meshes are built lazily, cached statically and shared by every generator
        /// instance; UnloadGeneratedMap does not destroy them.
        /// </summary>
        private static Mesh fallbackTwoSidedPlaneMesh;
        private static Mesh map2SideOnlyRenderMesh;
        private static Mesh pairedGateFaceBoxMesh;
        /// <summary>
        /// Width and height of the trigger box for FORWARD_COLLISION_SPECIAL_WALL transitions, in
        /// world units, since that marker is not scaled.
        /// </summary>
        public const float SpecialWallContactTriggerWidth = 1.0f;
        public const float SpecialWallContactTriggerHeight = 2.0f;
        /// <summary>
        /// Transform scale of each building-entrance interaction proxy; the proxy's BoxCollider
        /// keeps its default unit size, so these values become its world size.
        /// </summary>
        public const float BuildingEntranceProxyWidth = 1.25f;
        public const float BuildingEntranceProxyHeight = 2.0f;
        /// <summary>
        /// Besides being the proxy depth, this value sets the Y height at which topology overlay
        /// lines are drawn.
        /// </summary>
        public const float BuildingEntranceProxyDepth = 0.08f;
        public const float BuildingEntranceProxyWallSeparation = 0.01f;
        public const string SettlementPerimeterBarrierRootName = "ARENA_SETTLEMENT_PERIMETER_BARRIERS_V01";
        /// <summary>
        /// With thickness 0.125 each perimeter barrier is centered 0.0625 outside the level edge,
        /// so its inner face lies exactly on the boundary of the outermost cells.
        /// </summary>
        public const float SettlementPerimeterBarrierThickness = 0.125f;
        public const float SettlementPerimeterBarrierHeight = 8f;
        /// <summary>
        /// Prefix for the names of the extra cutout planes that CreateChasmBoundaryWalls places in
        /// front of chasm walls.
        /// </summary>
        public const string ChasmSourceWallLayerNamePrefix = "ARENA_CHASM_SOURCE_WALL_LAYER:";
        /// <summary>
        /// Outward nudge (about 0.0039 units) applied to source edge planes and tavern door faces
        /// so they draw in front of coplanar wall geometry.
        /// </summary>
        public const float SourceForegroundDepthBias = 1f / 256f;
        /// <summary>
        /// Edge planes whose binding matches a palace facade prefix are scaled by this factor in
        /// width and height and then reseated so their bottom rests on y=0.
        /// </summary>
        public const float PalaceFacadePresentationScale = 3f;
        /// <summary>
        /// Names both the batched floor GameObject and its mesh in player builds of wilderness
        /// maps.
        /// </summary>
        public const string BatchedWildernessFloorName = "ARENA_BATCHED_WILDERNESS_FLOORS_V02";
        /// <summary>
        /// Update returns at once while this is false; SetDoorOpen raises it and SnapDoorState
        /// recomputes it by scanning every door.
        /// </summary>
        private bool doorAnimationActive;

        /// <summary>
        /// Source JSON for Awake and Generate; GenerateFromJson and GeneratePackage bypass it.
        /// </summary>
        public TextAsset NormalizedPackage;
        public Material FloorMaterial;
        public Material WetChasmMaterial;
        public Material WallMaterial;
        public Material DoorMaterial;
        public Material CeilingMaterial;
        public Material AnchorMaterial;
        public Material TransitionMaterial;
        public Material TopologyMaterial;
        /// <summary>
        /// ResolveMaterial consults this catalog first by stable id. While it is null, unresolved
        /// lookups fall back to the legacy materials without any error.
        /// </summary>
        public StartingDungeonClassicOriginalBindingCatalog ClassicOriginalBindingCatalog;
        /// <summary>
        /// Returned for unresolved bindings when a catalog is assigned. If it is null in that case,
        /// ResolveMaterial throws instead.
        /// </summary>
        public Material UnresolvedClassicOriginalMaterial;
        /// <summary>
        /// Either a V01 compiler or a V02 subclass. V02 adds package-aware compile, control over
        /// whether physical ceilings are built, and environment activation.
        /// </summary>
        public ArenaMapPresentationCompilerV01 PresentationCompiler;
        public bool GenerateOnAwake;
        /// <summary>
        /// When true, CompleteCompile is told not to activate the environment and local lights stay
        /// off until ActivateMapEnvironment runs.
        /// </summary>
        public bool DeferEnvironmentActivation;
        public Transform GeneratedRoot;
        /// <summary>
        /// The Generated* fields below mirror LastReport so the inspector shows the last run;
        /// GeneratePackageIncrementallyCore sets all of them just before invoking its callback.
        /// </summary>
        public NormalizedMapGenerationReport LastReport;
        public int GeneratedLevelCount;
        public int GeneratedCellCount;
        public int GeneratedFloorCount;
        public int GeneratedWallCount;
        public int GeneratedCeilingCount;
        public int GeneratedDoorCount;
        public int GeneratedTransitionCount;
        public int GeneratedAnchorCount;
        public int GeneratedRegionCount;
        public int GeneratedObjectCount;
        public int GeneratedMeshCount;
        public int GeneratedVertexCount;
        public int GeneratedTriangleCount;
        public int GeneratedColliderCount;
        public int GeneratedClassicOriginalResolvedRendererCount;
        public int GeneratedClassicOriginalUnresolvedRendererCount;
        public int GeneratedSourceLocalLightCount;
        /// <summary>
        /// Set only by the batched wilderness floor path; in that case the floors are one mesh with
        /// one non-convex MeshCollider instead of one box per cell.
        /// </summary>
        public bool UsesBatchedWildernessFloors;
        public MeshCollider BatchedWildernessFloorCollider;
        public long GeneratedMemoryAllocatedBytes;
        public double GeneratedMilliseconds;
        public bool GeneratedStableIdsUnique;
        public bool GeneratedNoNaNOrInfinity;
        public bool GeneratedNoZeroScaleRequiredGeometry;
        public bool GeneratedPlayerStartValid;
        public bool GeneratedExitReachable;
        public ArenaClassicLocalLightRuntimeV01 LocalLightRuntime;
        /// <summary>
        /// Set by LoadAndValidatePackage and again by generation. ResolveMaterial,
        /// ResolveCeilingTextureIdentity and the collision overlay name read it, so it must be
        /// assigned before any building starts.
        /// </summary>
        public ArenaNormalizedMapPackage LoadedPackage { get; private set; }
        public string GeneratedResult = "";
        public string GeneratedPackageSha256 = "";
        public string GeneratedPrimarySourceSha256 = "";
        public string GeneratedLevelId = "";
        /// <summary>
        /// The door arrays are parallel: entry i of each describes the i-th door of the active
        /// level in package order, as set by BuildDoors.
        /// </summary>
        public string[] DoorIds = Array.Empty<string>();
        public string[] DoorEndpointAs = Array.Empty<string>();
        public string[] DoorEndpointBs = Array.Empty<string>();
        public string[] DoorRegionAs = Array.Empty<string>();
        public string[] DoorRegionBs = Array.Empty<string>();
        public string[] DoorInitialStates = Array.Empty<string>();
        public string[] DoorTypes = Array.Empty<string>();
        public string[] DoorOrientations = Array.Empty<string>();
        public GameObject[] DoorLeaves = Array.Empty<GameObject>();
        public BoxCollider[] DoorColliders = Array.Empty<BoxCollider>();
        public Renderer[] DoorRenderers = Array.Empty<Renderer>();
        public bool[] DoorOpenStates = Array.Empty<bool>();
        /// <summary>
        /// Parallel transition arrays in package order for the active level, set together by
        /// BuildTransitions.
        /// </summary>
        public string[] TransitionIds = Array.Empty<string>();
        public string[] TransitionKinds = Array.Empty<string>();
        public string[] TransitionDestinationIds = Array.Empty<string>();
        public string[] TransitionSourceAssetIds = Array.Empty<string>();
        public string[] TransitionAuthorities = Array.Empty<string>();
        public GameObject[] TransitionMarkers = Array.Empty<GameObject>();
        public ArenaMapTransitionRuntimeV01[] TransitionRuntimes = Array.Empty<ArenaMapTransitionRuntimeV01>();
        /// <summary>
        /// Parallel anchor arrays in AllAnchors order (player starts first), set by
        /// BuildAnchorsIncrementally after every marker exists.
        /// </summary>
        public string[] AnchorIds = Array.Empty<string>();
        public string[] AnchorRoles = Array.Empty<string>();
        public string[] AnchorFamilies = Array.Empty<string>();
        public string[] AnchorSourceRecordIds = Array.Empty<string>();
        public bool[] AnchorFixtureEligibility = Array.Empty<bool>();
        public GameObject[] AnchorMarkers = Array.Empty<GameObject>();
        public bool TopologyVisible;
        public bool CollisionVisible;
        public int TopologyEdgeCount;
        public int CollisionDescriptorCount;
        /// <summary>
        /// Closed pose snapshots per door leaf; ApplyDoorPresentation restores them before it
        /// applies any open offset, so each frame's pose is computed from the closed pose rather
        /// than accumulated.
        /// </summary>
        private Vector3[] closedDoorPositions = Array.Empty<Vector3>();
        private Quaternion[] closedDoorRotations = Array.Empty<Quaternion>();
        private Vector3[] closedDoorScales = Array.Empty<Vector3>();
        /// <summary>
        /// Per-door progress runs from 0 (closed) to 1 (open). The swing and slide multipliers are
        /// +1 or -1 and choose the direction of travel.
        /// </summary>
        private float[] doorAnimationProgress = Array.Empty<float>();
        private float[] doorSwingDirectionMultipliers = Array.Empty<float>();
        private float[] doorSlideDirectionMultipliers = Array.Empty<float>();
        /// <summary>
        /// Filled at the start of each generation from the package's surface bindings. Add throws
        /// on a repeated binding id, so duplicate ids stop generation.
        /// </summary>
        private readonly Dictionary<string, ArenaNormalizedSurfaceBinding> surfaceBindingById = new(StringComparer.Ordinal);
        /// <summary>
        /// Meshes created for batched floors. Destroying the GameObject does not free a mesh
        /// created with new Mesh, so UnloadGeneratedMap destroys these explicitly.
        /// </summary>
        private readonly List<Mesh> ownedBatchedWildernessMeshes = new();

        private void Awake()
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            // With the direct-source runtime active this component builds nothing, and clearing
            // GenerateOnAwake keeps its state consistent with that.
            if (ArenaDirectSourceRuntimeV01.Active)
            {
                GenerateOnAwake = false;
                return;
            }
            ArenaHydratedMapAssetsV01.BindGenerator(this);
            // Parses the serialized TextAsset only when no package has been loaded yet, so a
            // package assigned earlier is kept.
            if (LoadedPackage == null && NormalizedPackage != null)
            {
                LoadAndValidatePackage();
            }
            // Sizes the door arrays to any serialized DoorLeaves so door queries work before or
            // without generation.
            EnsureDoorPositions();
            // Generation throws if a root already exists, so a generator that already owns a map
            // does not regenerate on Awake.
            if (GenerateOnAwake && GeneratedRoot == null)
            {
                Generate();
            }
        }

        private void Update()
        {
            // Returns before any work outside play mode, when there are no doors, or once every
            // door has reached its target.
            if (!Application.isPlaying || DoorLeaves.Length == 0 || !doorAnimationActive)
            {
                return;
            }
            EnsureDoorPositions();
            // Seconds for a full open or close. With no compiler the fallback is 1/1.3 ≈ 0.77 s,
            // and the 0.0001 floor keeps the next division finite.
            var duration = Mathf.Max(0.0001f, PresentationCompiler?.RequiredProfile.DoorMovementSeconds ?? 1f / 1.3f);
            // Progress per frame as a fraction. At 60 fps (0.0167 s) and 0.77 s this is about
            // 0.0217, so a door takes roughly 46 frames.
            var step = Time.deltaTime / duration;
            var anyAnimating = false;
            for (var index = 0; index < DoorLeaves.Length; index++)
            {
                var target = DoorOpenStates[index] ? 1f : 0f;
                if (!Mathf.Approximately(doorAnimationProgress[index], target))
                {
                    var progress = Mathf.MoveTowards(doorAnimationProgress[index], target, step);
                    doorAnimationProgress[index] = progress;
                    ApplyDoorPresentation(index, progress);
                    // An opening door keeps blocking until it is fully open. A closing door's
                    // collider was already re-enabled by SetDoorOpen, so it stays solid.
                    DoorColliders[index].enabled = !DoorOpenStates[index] || progress < 1f;
                    anyAnimating |= !Mathf.Approximately(progress, target);
                }
            }
            // Once no door is still moving, Update stops doing work until SetDoorOpen sets the
            // flag again.
            doorAnimationActive = anyAnimating;
        }

        /// <summary>
        /// Reads the serialized TextAsset; throws when none is assigned instead of returning null.
        /// </summary>
        public ArenaNormalizedMapPackage LoadAndValidatePackage()
        {
            if (NormalizedPackage == null)
            {
                throw new InvalidOperationException("Normalized map package TextAsset is required.");
            }
            return LoadAndValidatePackage(NormalizedPackage.text);
        }

        public ArenaNormalizedMapPackage LoadAndValidatePackage(string packageJson)
        {
            if (string.IsNullOrWhiteSpace(packageJson))
            {
                throw new InvalidOperationException("Normalized map package JSON is required.");
            }
            // Deserialize returns null for the JSON literal null, which is turned into an explicit
            // error here.
            var package = JsonSerializer.Deserialize<ArenaNormalizedMapPackage>(packageJson, JsonOptions)
                          ?? throw new InvalidOperationException("Normalized map package deserialized to null.");
            // Validation runs before LoadedPackage is assigned, so a package that fails validation
            // never replaces the current one.
            ValidatePackage(package);
            LoadedPackage = package;
            return package;
        }

        /// <summary>
        /// Checks, in order, the schema id, the coordinate contract, that levels and cells are not
        /// empty, that cell ids are unique and that every door has both endpoints. Any failure
        /// throws, and the same package is returned on success.
        /// </summary>
        public ArenaNormalizedMapPackage ValidatePackage(ArenaNormalizedMapPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }
            // Exact ordinal comparison: any other schema string, including a different version
            // suffix or letter case, is rejected.
            if (package.Identity.SchemaId != "ARENA_NORMALIZED_MAP_PACKAGE_SCHEMA_V01")
            {
                throw new InvalidOperationException("Normalized map schema mismatch.");
            }
            // The coordinate contract is checked by the bridge before any counts are looked at.
            ArenaCoordinateBridgeV01.ValidatePackageCoordinateContract(
                package.CoordinateSystem.ArenaUnitsPerCell,
                package.CoordinateSystem.Origin,
                package.CoordinateSystem.XAxis,
                package.CoordinateSystem.YAxis);
            if (package.Levels.Count == 0 || package.CellRegistry.Count == 0)
            {
                throw new InvalidOperationException("Normalized map package has no levels or cells.");
            }
            // Ordinal duplicate check: cells with ids A, B and A give 2 distinct ids against 3
            // cells, so generation is refused.
            if (package.CellRegistry.Select(value => value.CellId).Distinct(StringComparer.Ordinal).Count() != package.CellRegistry.Count)
            {
                throw new InvalidOperationException("Normalized map package contains duplicate cell IDs.");
            }
            // Endpoints are only tested for being blank; whether they name real cells is not
            // checked here.
            if (package.DoorDescriptors.Any(value => string.IsNullOrWhiteSpace(value.EndpointA) || string.IsNullOrWhiteSpace(value.EndpointB)))
            {
                throw new InvalidOperationException("Normalized map package contains a door without endpoints.");
            }
            return package;
        }

        /// <summary>
        /// Copies materials and the catalog by reference. The presentation compiler is cloned as a
        /// new component on this GameObject rather than shared with the source.
        /// </summary>
        public void CopyConfigurationFrom(NormalizedMapUnityGenerator source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            FloorMaterial = source.FloorMaterial;
            WetChasmMaterial = source.WetChasmMaterial;
            WallMaterial = source.WallMaterial;
            DoorMaterial = source.DoorMaterial;
            CeilingMaterial = source.CeilingMaterial;
            AnchorMaterial = source.AnchorMaterial;
            TransitionMaterial = source.TransitionMaterial;
            TopologyMaterial = source.TopologyMaterial;
            ClassicOriginalBindingCatalog = source.ClassicOriginalBindingCatalog;
            UnresolvedClassicOriginalMaterial = source.UnresolvedClassicOriginalMaterial;
            // V02 is tested first because a V02 compiler is also a V01. Testing V01 first would
            // copy it as the base type and lose MapFamilyId.
            PresentationCompiler = source.PresentationCompiler is ArenaMapPresentationCompilerV02 source02
                ? CopyPresentationCompilerV02(source02)
                : source.PresentationCompiler == null
                    ? null
                    : CopyPresentationCompilerV01(source.PresentationCompiler);
            // The copy does not generate on Awake and activates its environment as soon as
            // generation completes, whatever the source was set to.
            GenerateOnAwake = false;
            DeferEnvironmentActivation = false;
        }

        private ArenaMapPresentationCompilerV02 CopyPresentationCompilerV02(ArenaMapPresentationCompilerV02 source)
        {
            // Adds a second compiler component to this GameObject. Calling CopyConfigurationFrom
            // twice leaves the earlier copy in place but no longer referenced by
            // PresentationCompiler.
            var copy = gameObject.AddComponent<ArenaMapPresentationCompilerV02>();
            copy.Profile = source.Profile;
            copy.AssetCatalog = source.AssetCatalog;
            copy.MapFamilyId = source.MapFamilyId;
            return copy;
        }

        private ArenaMapPresentationCompilerV01 CopyPresentationCompilerV01(ArenaMapPresentationCompilerV01 source)
        {
            var copy = gameObject.AddComponent<ArenaMapPresentationCompilerV01>();
            copy.Profile = source.Profile;
            copy.AssetCatalog = source.AssetCatalog;
            return copy;
        }

        [ContextMenu("Generate normalized map")]
        public NormalizedMapGenerationReport Generate()
        {
            if (NormalizedPackage == null)
            {
                throw new InvalidOperationException("Normalized map package TextAsset is required.");
            }
            var package = LoadAndValidatePackage(NormalizedPackage.text);
            return GeneratePackage(package, NormalizedPackage.text);
        }

        public NormalizedMapGenerationReport GenerateFromJson(string packageJson)
        {
            var package = LoadAndValidatePackage(packageJson);
            return GeneratePackage(package, packageJson);
        }

        public NormalizedMapGenerationReport GeneratePackage(
            ArenaNormalizedMapPackage package,
            string packageJson)
        {
            return GeneratePackage(package, packageJson, null);
        }

        /// <summary>
        /// Runs the incremental generator to completion synchronously and returns its report.
        /// </summary>
        public NormalizedMapGenerationReport GeneratePackage(
            ArenaNormalizedMapPackage package,
            string packageJson,
            string activeLevelId)
        {
            NormalizedMapGenerationReport completed = null;
            var enumerator = GeneratePackageIncrementally(
                package,
                packageJson,
                activeLevelId,
                int.MaxValue,
                value => completed = value);
            // Empty body: all the work happens in MoveNext.
            while (enumerator.MoveNext())
            {
            }
            // The callback is the last statement of the iterator, so a null report means the
            // enumeration ended without finishing.
            return completed ?? throw new InvalidOperationException(
                "INCREMENTAL_MAP_GENERATION_DID_NOT_COMPLETE");
        }

        /// <summary>
        /// This wrapper is not an iterator, so the package digest is computed, and a blank JSON
        /// string throws, at call time. The checks inside the core iterator run only at the first
        /// MoveNext.
        /// </summary>
        public System.Collections.IEnumerator GeneratePackageIncrementally(
            ArenaNormalizedMapPackage package,
            string packageJson,
            string activeLevelId,
            int workBatchSize,
            Action<NormalizedMapGenerationReport> onCompleted)
        {
            var packageSha256 = ResolvePackageSha256(packageJson, null);
            return GeneratePackageIncrementallyCore(
                package,
                activeLevelId,
                workBatchSize,
                onCompleted,
                packageSha256);
        }

        /// <summary>
        /// For callers that already hold a verified digest: no JSON is hashed, and the digest must
        /// be 64 lowercase hex characters or this throws at call time.
        /// </summary>
        internal System.Collections.IEnumerator GenerateVerifiedPackageIncrementally(
            ArenaNormalizedMapPackage package,
            string verifiedPackageSha256,
            string activeLevelId,
            int workBatchSize,
            Action<NormalizedMapGenerationReport> onCompleted)
        {
            var packageSha256 = ResolvePackageSha256(string.Empty, verifiedPackageSha256);
            return GeneratePackageIncrementallyCore(
                package,
                activeLevelId,
                workBatchSize,
                onCompleted,
                packageSha256);
        }

        /// <summary>
        /// Iterator that builds every requested level, then doors, transitions, anchors and
        /// overlays, and then the report. Each unit of work counts toward workBatchSize, and after
        /// that many units it yields null and resets the count.
        /// </summary>
        private System.Collections.IEnumerator GeneratePackageIncrementallyCore(
            ArenaNormalizedMapPackage package,
            string activeLevelId,
            int workBatchSize,
            Action<NormalizedMapGenerationReport> onCompleted,
            string packageSha256)
        {
            ArenaPublicRuntimeBootGuardV01.RequireReady();
            if (workBatchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(workBatchSize));
            }
            if (onCompleted == null)
            {
                throw new ArgumentNullException(nameof(onCompleted));
            }
            // One map per generator: UnloadGeneratedMap must clear GeneratedRoot first. Because
            // GeneratedRoot is set before building starts, a second enumeration started during a
            // first one also fails here.
            if (GeneratedRoot != null)
            {
                throw new InvalidOperationException(
                    "Map generator already owns an active generated map. Unload it before reuse.");
            }
            ValidatePackage(package);
            // A null or blank level id builds every level. Any other id must match a LevelId
            // exactly (ordinal), or the error below is thrown.
            var levelId = string.IsNullOrWhiteSpace(activeLevelId) ? null : activeLevelId;
            var generatedLevels = (levelId == null
                    ? package.Levels
                    : package.Levels.Where(value => string.Equals(
                        value.LevelId,
                        levelId,
                        StringComparison.Ordinal)))
                .ToArray();
            if (generatedLevels.Length == 0)
            {
                throw new InvalidOperationException(
                    "Requested production map level does not exist: " + levelId);
            }
            // Set before any building, because ResolveMaterial and BindWeatherSurface read
            // LoadedPackage and surfaceBindingById and skip their compiler paths without them.
            LoadedPackage = package;
            // Rebuilt on every generation. Dictionary.Add throws on a duplicate SurfaceBindingId,
            // which stops generation before any GameObject is created.
            surfaceBindingById.Clear();
            foreach (var binding in package.SurfaceBindings)
            {
                surfaceBindingById.Add(binding.SurfaceBindingId, binding);
            }
            GeneratedLevelId = levelId ?? string.Empty;
            // A V02 compiler receives the package at the start of compilation; a V01 compiler gets
            // the parameterless call.
            if (PresentationCompiler is ArenaMapPresentationCompilerV02 compilerV02)
            {
                compilerV02.BeginCompile(package);
            }
            else
            {
                PresentationCompiler?.BeginCompile();
            }
            // Physical ceilings are built unless a V02 compiler turns them off.
            // BuildLevelIncrementally applies the same rule, and the result here also decides the
            // reported ceiling count and the stable ids that are checked.
            var generatePhysicalCeilings = PresentationCompiler is not ArenaMapPresentationCompilerV02 compiler
                                           || compiler.ShouldGeneratePhysicalCeilings;
            // ResolveMaterial and related helpers increment these counters during this generation,
            // so they are reset first.
            GeneratedClassicOriginalResolvedRendererCount = 0;
            GeneratedClassicOriginalUnresolvedRendererCount = 0;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // GetTotalMemory(false) does not force a collection, so the later difference is
            // approximate and can be negative; the report clamps it to zero.
            var memoryBefore = GC.GetTotalMemory(false);
            var root = new GameObject("GENERATED__" + package.Identity.MapId);
            // Parented with worldPositionStays false, so cell coordinates become local positions
            // under this component's transform.
            root.transform.SetParent(transform, false);
            GeneratedRoot = root.transform;
            var workSinceYield = 0;
            foreach (var level in generatedLevels)
            {
                var levelObject = new GameObject("LEVEL__" + level.LevelId);
                levelObject.transform.SetParent(root.transform, false);
                // Each item yielded by the level builder is one work unit. With workBatchSize 50,
                // control returns to the caller after every 50 floors, walls or ceilings.
                foreach (var _ in BuildLevelIncrementally(
                    package,
                    level,
                    levelObject.transform))
                {
                    if (++workSinceYield >= workBatchSize)
                    {
                        workSinceYield = 0;
                        yield return null;
                    }
                }
            }
            // These three flags look only at descriptors of the active level, or of all levels
            // when none was requested.
            var supportsWetAnimation = package.FloorDescriptors.Any(value =>
                (levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                && !string.IsNullOrWhiteSpace(value.LiquidFamilyId));
            var hasRaisedTraversal = package.WallDescriptors.Any(value =>
                (levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                && string.Equals(value.Kind, "Raised", StringComparison.Ordinal));
            var hasChasmTraversal = package.FloorDescriptors.Any(value =>
                (levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                && ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind));
            // Wet traversal is attached only with a compiler and chasm or raised geometry present,
            // and the wet animation additionally needs at least one liquid floor.
            if (PresentationCompiler != null && (hasChasmTraversal || hasRaisedTraversal))
            {
                if (supportsWetAnimation)
                {
                    PresentationCompiler.AttachWetAnimation(root);
                }
                PresentationCompiler.AttachWetTraversal(root, package, levelId);
            }
            // BuildDoors and BuildTransitions are not incremental; each counts as a single work
            // unit.
            BuildDoors(package, root.transform, levelId);
            if (++workSinceYield >= workBatchSize)
            {
                workSinceYield = 0;
                yield return null;
            }
            BuildTransitions(package, root.transform, levelId);
            if (++workSinceYield >= workBatchSize)
            {
                workSinceYield = 0;
                yield return null;
            }
            foreach (var _ in BuildAnchorsIncrementally(package, root.transform, levelId))
            {
                if (++workSinceYield >= workBatchSize)
                {
                    workSinceYield = 0;
                    yield return null;
                }
            }
            // Runs after all anchor markers exist, so the billboard batch is configured over the
            // finished fixtures.
            ArenaFixtureBillboardBatchRuntime.ConfigureForRoot(root.transform);
            if (++workSinceYield >= workBatchSize)
            {
                workSinceYield = 0;
                yield return null;
            }
            // Diagnostic overlays exist only in the editor. In player builds ApplyOverlays finds
            // no overlay objects, and the toggles have no visible effect.
            var buildDiagnosticOverlays = Application.isEditor;
            if (buildDiagnosticOverlays)
            {
                BuildTopologyOverlay(package, root.transform, levelId);
            }
            if (buildDiagnosticOverlays)
            {
                if (++workSinceYield >= workBatchSize)
                {
                    workSinceYield = 0;
                    yield return null;
                }
            }
            if (buildDiagnosticOverlays)
            {
                BuildCollisionOverlay(package, root.transform, levelId);
            }
            if (buildDiagnosticOverlays)
            {
                if (++workSinceYield >= workBatchSize)
                {
                    workSinceYield = 0;
                    yield return null;
                }
            }
            // An edge is counted only when both of its cells belong to the active level.
            var activeCellIds = package.CellRegistry
                .Where(value => levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                .Select(value => value.CellId)
                .ToHashSet(StringComparer.Ordinal);
            TopologyEdgeCount = package.TopologyGraph.Edges.Count(value =>
                activeCellIds.Contains(value.FromCellId) && activeCellIds.Contains(value.ToCellId));
            CollisionDescriptorCount = package.CollisionDescriptors.Count(value =>
                levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal));
            // Applies the current toggles to the overlays just built; the topology overlay
            // renderer starts enabled and is hidden here unless TopologyVisible is set.
            ApplyOverlays();
            if (PresentationCompiler is ArenaMapPresentationCompilerV02 compilerV02Completion)
            {
                // The third argument activates the environment right away unless activation was
                // deferred to ActivateMapEnvironment.
                compilerV02Completion.CompleteCompile(package, root.transform, !DeferEnvironmentActivation);
            }
            else
            {
                PresentationCompiler?.CompleteCompile();
            }
            if (!DeferEnvironmentActivation)
            {
                LocalLightRuntime?.Activate();
            }
            // The stopwatch stops before diagnostics, so the reported time covers building only.
            stopwatch.Stop();
            // Outside the editor the three checks are treated as passed and the object, mesh and
            // vertex figures are estimated rather than measured.
            var includeDiagnostics = Application.isEditor;
            var stableIds = includeDiagnostics
                ? AllStableIds(package, levelId, generatePhysicalCeilings)
                : Array.Empty<string>();
            var objects = includeDiagnostics
                ? root.GetComponentsInChildren<Transform>(true)
                : Array.Empty<Transform>();
            var meshFilters = includeDiagnostics
                ? root.GetComponentsInChildren<MeshFilter>(true)
                : Array.Empty<MeshFilter>();
            var colliders = includeDiagnostics
                ? root.GetComponentsInChildren<Collider>(true)
                : Array.Empty<Collider>();
            // Compares floor, wall, ceiling, door, transition, anchor and edge ids plus the
            // collision overlay id; any repeated id makes the report FAIL.
            var stableIdsUnique = !includeDiagnostics || stableIds.Distinct(StringComparer.Ordinal).Count() == stableIds.Length;
            // GetComponentsInChildren includes the root's own transform. World positions and local
            // scales must be free of NaN and infinity.
            var noNaN = !includeDiagnostics || objects.All(value => Finite(value.position) && Finite(value.localScale));
            // Checks only objects that carry a MeshFilter. A negative or zero scale on any axis
            // fails, but colliders-only objects such as perimeter barriers are not checked.
            var noZeroScale = !includeDiagnostics || meshFilters.All(value =>
                value.transform.localScale.x > 0f
                && value.transform.localScale.y > 0f
                && value.transform.localScale.z > 0f);
            var report = new NormalizedMapGenerationReport
            {
                SchemaId = package.Identity.SchemaId,
                MapId = package.Identity.MapId,
                PackageSha256 = packageSha256,
                PrimarySourceSha256 = package.Provenance.PrimarySha256,
                Result = stableIdsUnique && noNaN && noZeroScale ? "PASS" : "FAIL",
                LevelCount = generatedLevels.Length,
                CellCount = package.CellRegistry.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                FloorCount = package.FloorDescriptors.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                WallCount = package.WallDescriptors.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                CeilingCount = generatePhysicalCeilings
                    ? package.CeilingDescriptors.Count(value =>
                        levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal))
                    : 0,
                DoorCount = package.DoorDescriptors.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                TransitionCount = package.LevelTransitions.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                AnchorCount = AllAnchors(package, levelId).Count,
                RegionCount = package.TopologyGraph.Regions.Count(value =>
                    levelId == null || string.Equals(value.LevelId, levelId, StringComparison.Ordinal)),
                VertexCount = includeDiagnostics ? meshFilters.Sum(value => value.sharedMesh == null ? 0 : value.sharedMesh.vertexCount) : 0,
                TriangleCount = includeDiagnostics ? meshFilters.Sum(value => TriangleCount(value.sharedMesh)) : 0,
                ColliderCount = includeDiagnostics ? colliders.Length : Math.Max(1, CollisionDescriptorCount),
                MemoryAllocatedBytes = Math.Max(0, GC.GetTotalMemory(false) - memoryBefore),
                GenerationMilliseconds = stopwatch.Elapsed.TotalMilliseconds,
                StableIdsUnique = stableIdsUnique,
                NoNaNOrInfinity = noNaN,
                NoZeroScaleRequiredGeometry = noZeroScale,
            };
            // Outside the editor this estimate mirrors what AllStableIds would hold. For example,
            // 100 floors, 50 walls, 1 ceiling, 3 doors, 2 transitions, 10 anchors and 40 edges
            // give 206 + 1 for the collision overlay = 207.
            report.GeneratedObjectCount = includeDiagnostics
                ? stableIds.Length
                : (report.FloorCount + report.WallCount + report.CeilingCount
                   + report.DoorCount + report.TransitionCount + report.AnchorCount
                   + TopologyEdgeCount + 1);
            report.MeshCount = includeDiagnostics
                ? meshFilters.Length
                : (report.FloorCount + report.WallCount + report.CeilingCount
                   + report.DoorCount + report.TransitionCount + report.AnchorCount);
            // Player starts of the active level only; the check below needs at least one.
            var playerStarts = package.PlayerStartAnchors
                .Where(anchor => levelId == null || string.Equals(anchor.LevelId, levelId, StringComparison.Ordinal))
                .ToArray();
            // Valid only when every start lies on a cell of the same level and coordinates flagged
            // WalkableWhenDoorOpen. An empty start list makes this false.
            report.PlayerStartValid = playerStarts.Length > 0 && playerStarts.All(anchor =>
                package.CellRegistry.Any(cell => cell.LevelId == anchor.LevelId
                                                 && cell.X == anchor.X
                                                 && cell.Y == anchor.Y
                                                 && cell.WalkableWhenDoorOpen));
            // Each transition needs a cell exactly one cardinal step away (Manhattan distance 1)
            // whose region is reachable with doors open. The transition's own cell is excluded,
            // and a level with no transitions passes.
            report.ExitReachable = package.LevelTransitions
                .Where(transition => levelId == null || string.Equals(transition.LevelId, levelId, StringComparison.Ordinal))
                .All(transition =>
                    package.CellRegistry.Where(cell => cell.LevelId == transition.LevelId
                                                       && Math.Abs(cell.X - transition.X) + Math.Abs(cell.Y - transition.Y) == 1)
                        .Any(cell => cell.RegionId != null
                                     && package.TopologyGraph.Regions.Any(region =>
                                         region.RegionId == cell.RegionId && region.ReachableWhenDoorsOpen)));
            report.UnqualifiedPromotions = 0;
            report.RawPayloadEmbedded = false;
            GeneratedResult = report.Result;
            GeneratedPackageSha256 = report.PackageSha256;
            GeneratedPrimarySourceSha256 = report.PrimarySourceSha256;
            GeneratedLevelCount = report.LevelCount;
            GeneratedCellCount = report.CellCount;
            GeneratedFloorCount = report.FloorCount;
            GeneratedWallCount = report.WallCount;
            GeneratedCeilingCount = report.CeilingCount;
            GeneratedDoorCount = report.DoorCount;
            GeneratedTransitionCount = report.TransitionCount;
            GeneratedAnchorCount = report.AnchorCount;
            GeneratedRegionCount = report.RegionCount;
            GeneratedObjectCount = report.GeneratedObjectCount;
            GeneratedMeshCount = report.MeshCount;
            GeneratedVertexCount = report.VertexCount;
            GeneratedTriangleCount = report.TriangleCount;
            GeneratedColliderCount = report.ColliderCount;
            GeneratedMemoryAllocatedBytes = report.MemoryAllocatedBytes;
            GeneratedMilliseconds = report.GenerationMilliseconds;
            GeneratedStableIdsUnique = report.StableIdsUnique;
            GeneratedNoNaNOrInfinity = report.NoNaNOrInfinity;
            GeneratedNoZeroScaleRequiredGeometry = report.NoZeroScaleRequiredGeometry;
            GeneratedPlayerStartValid = report.PlayerStartValid;
            GeneratedExitReachable = report.ExitReachable;
            LastReport = report;
            // The callback runs after every inspector field is set and is the last action of the
            // iterator, so observers see a complete state.
            onCompleted(report);
        }

        /// <summary>
        /// Tears down in reverse: lights off, V02 environment released, generated objects
        /// destroyed, then every cached array reset. PresentationCompiler and the material fields
        /// are kept so the generator can be reused.
        /// </summary>
        public void UnloadGeneratedMap()
        {
            LocalLightRuntime?.Deactivate();
            if (PresentationCompiler is ArenaMapPresentationCompilerV02 compilerV02)
            {
                compilerV02.ReleaseGeneratedEnvironment();
            }
            if (GeneratedRoot != null)
            {
                var generatedObject = GeneratedRoot.gameObject;
                // Destroy takes effect at the end of the frame, so the root is deactivated first
                // to hide it and stop its components at once.
                generatedObject.SetActive(false);
                Destroy(generatedObject);
            }
            // Cleared right away, so a new generation can start in the same frame even though the
            // old objects still exist until Destroy completes.
            GeneratedRoot = null;
            // Batched floor meshes were created with new Mesh and are not freed by destroying
            // their GameObject, so they are destroyed here.
            foreach (var mesh in ownedBatchedWildernessMeshes)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }
            ownedBatchedWildernessMeshes.Clear();
            UsesBatchedWildernessFloors = false;
            BatchedWildernessFloorCollider = null;
            LoadedPackage = null;
            surfaceBindingById.Clear();
            GeneratedLevelId = "";
            LastReport = null;
            DoorIds = Array.Empty<string>();
            DoorEndpointAs = Array.Empty<string>();
            DoorEndpointBs = Array.Empty<string>();
            DoorRegionAs = Array.Empty<string>();
            DoorRegionBs = Array.Empty<string>();
            DoorInitialStates = Array.Empty<string>();
            DoorTypes = Array.Empty<string>();
            DoorOrientations = Array.Empty<string>();
            DoorLeaves = Array.Empty<GameObject>();
            DoorColliders = Array.Empty<BoxCollider>();
            DoorRenderers = Array.Empty<Renderer>();
            DoorOpenStates = Array.Empty<bool>();
            TransitionIds = Array.Empty<string>();
            TransitionKinds = Array.Empty<string>();
            TransitionDestinationIds = Array.Empty<string>();
            TransitionSourceAssetIds = Array.Empty<string>();
            TransitionAuthorities = Array.Empty<string>();
            TransitionMarkers = Array.Empty<GameObject>();
            TransitionRuntimes = Array.Empty<ArenaMapTransitionRuntimeV01>();
            AnchorIds = Array.Empty<string>();
            AnchorRoles = Array.Empty<string>();
            AnchorFamilies = Array.Empty<string>();
            AnchorSourceRecordIds = Array.Empty<string>();
            AnchorFixtureEligibility = Array.Empty<bool>();
            AnchorMarkers = Array.Empty<GameObject>();
            // The light runtime component lives on the generated root and is destroyed with it;
            // only the reference is dropped here.
            LocalLightRuntime = null;
            GeneratedSourceLocalLightCount = 0;
            closedDoorPositions = Array.Empty<Vector3>();
            closedDoorRotations = Array.Empty<Quaternion>();
            closedDoorScales = Array.Empty<Vector3>();
            doorAnimationProgress = Array.Empty<float>();
            doorSwingDirectionMultipliers = Array.Empty<float>();
            doorSlideDirectionMultipliers = Array.Empty<float>();
            TopologyVisible = false;
            CollisionVisible = false;
        }

        /// <summary>
        /// Puts an existing map back to its start state: every door snaps closed, markers are
        /// reset, surface animations restart and overlays are hidden. Without a generated map it
        /// does nothing.
        /// </summary>
        public void ResetGeneratedState()
        {
            if (GeneratedRoot == null)
            {
                return;
            }
            EnsureDoorPositions();
            for (var index = 0; index < DoorIds.Length; index++)
            {
                SnapDoorState(index, false);
            }
            foreach (var marker in AnchorMarkers)
            {
                var runtimeMarker = marker.GetComponent<ArenaFixtureBillboardRuntime>();
                // Fixture billboards are reactivated, and plain placeholder markers end up
                // inactive whether or not a compiler is present.
                marker.SetActive(runtimeMarker != null);
            }
            foreach (var animatedSurface in GeneratedRoot.GetComponentsInChildren<ArenaAnimatedSurfaceRuntime>(true))
            {
                animatedSurface.ResetAnimation();
            }
            TopologyVisible = false;
            CollisionVisible = false;
            ApplyOverlays();
        }

        /// <summary>
        /// Pairs with DeferEnvironmentActivation; only a V02 compiler can activate an environment,
        /// so anything else throws.
        /// </summary>
        public void ActivateMapEnvironment(ArenaWorldClockProjectionV02 projection = null)
        {
            if (PresentationCompiler is not ArenaMapPresentationCompilerV02 compilerV02)
            {
                throw new InvalidOperationException("PRODUCTION_MAP_ENVIRONMENT_COMPILER_V02_REQUIRED");
            }
            compilerV02.ActivateEnvironment(projection);
            LocalLightRuntime?.Activate();
        }

        public void ApplyWorldClockPresentation(ArenaWorldClockProjectionV02 projection)
        {
            if (PresentationCompiler is ArenaMapPresentationCompilerV02 compilerV02)
            {
                compilerV02.ApplyWorldClock(projection);
            }
        }

        public void DeactivateMapEnvironment()
        {
            LocalLightRuntime?.Deactivate();
            if (PresentationCompiler is ArenaMapPresentationCompilerV02 compilerV02)
            {
                compilerV02.DeactivateEnvironment();
            }
        }

        public int DoorCount => DoorIds.Length;
        public int AnchorCount => AnchorIds.Length;
        /// <summary>
        /// Returns -1 when no anchor has the role, otherwise the first match. Player starts come
        /// first in AllAnchors, so they win for PLAYER_START.
        /// </summary>
        public int IndexOfAnchorRole(string role) => Array.IndexOf(AnchorRoles, role);
        /// <summary>
        /// Reports the requested target state, which can differ from the pose while the door is
        /// still animating.
        /// </summary>
        public bool IsDoorOpen(int index) => DoorOpenStates[index];

        /// <summary>
        /// True while progress has not yet reached 0 for a closed target or 1 for an open one.
        /// </summary>
        public bool IsDoorAnimating(int index)
        {
            EnsureDoorPositions();
            return !Mathf.Approximately(doorAnimationProgress[index], DoorOpenStates[index] ? 1f : 0f);
        }

        public float DoorAnimationProgressAt(int index)
        {
            EnsureDoorPositions();
            return doorAnimationProgress[index];
        }

        public float DoorSwingDirectionAt(int index)
        {
            EnsureDoorPositions();
            return doorSwingDirectionMultipliers[index];
        }

        public float DoorSlideDirectionAt(int index)
        {
            EnsureDoorPositions();
            return doorSlideDirectionMultipliers[index];
        }

        public void OpenDoor(int index) => SetDoorOpen(index, true);
        /// <summary>
        /// Chooses the direction of travel from the opener's position before opening; see
        /// SetDoorOpenFromPosition.
        /// </summary>
        public void OpenDoorAwayFrom(int index, Vector3 openerWorldPosition)
            => SetDoorOpenFromPosition(index, true, openerWorldPosition);
        public void CloseDoor(int index) => SetDoorOpen(index, false);

        public void ToggleTopology()
        {
            TopologyVisible = !TopologyVisible;
            ApplyOverlays();
        }

        public void ToggleCollision()
        {
            CollisionVisible = !CollisionVisible;
            ApplyOverlays();
        }

        /// <summary>
        /// Sets the target state and lets Update animate toward it in play mode. In edit mode
        /// Update does not animate, so the door snaps at once.
        /// </summary>
        public void SetDoorOpen(int index, bool value)
        {
            EnsureDoorPositions();
            DoorOpenStates[index] = value;
            DoorRenderers[index].enabled = true;
            if (!Application.isPlaying)
            {
                SnapDoorState(index, value);
            }
            else
            {
                // Animation starts only when progress differs from the new target, so repeating
                // the current state causes no work.
                doorAnimationActive |= !Mathf.Approximately(doorAnimationProgress[index], value ? 1f : 0f);
                // Closing re-enables the collider immediately so the door blocks while it closes;
                // when opening, Update disables it once progress reaches 1.
                if (!value)
                {
                    DoorColliders[index].enabled = true;
                }
            }
        }

        /// <summary>
        /// Picks the swing or slide direction from the opener's position, but only when opening
        /// with a profile present. Closing keeps the last direction so the leaf returns along the
        /// same path.
        /// </summary>
        public void SetDoorOpenFromPosition(
            int index,
            bool value,
            Vector3 openerWorldPosition)
        {
            EnsureDoorPositions();
            var profile = PresentationCompiler?.RequiredProfile;
            if (value && profile != null
                      && string.Equals(DoorTypes[index], "Swinging", StringComparison.OrdinalIgnoreCase))
            {
                doorSwingDirectionMultipliers[index] = ResolveSwingDirectionAwayFrom(
                    index,
                    openerWorldPosition,
                    profile);
            }
            else if (value && profile != null
                           && string.Equals(DoorTypes[index], "Sliding", StringComparison.OrdinalIgnoreCase))
            {
                doorSlideDirectionMultipliers[index] = ResolveSlidingDirectionFrom(
                    index,
                    openerWorldPosition);
            }
            SetDoorOpen(index, value);
        }

        /// <summary>
        /// Sets progress directly to 0 or 1, applies the pose and collider at once, then rescans
        /// every door so the animation flag stays correct for the others.
        /// </summary>
        private void SnapDoorState(int index, bool value)
        {
            DoorOpenStates[index] = value;
            doorAnimationProgress[index] = value ? 1f : 0f;
            ApplyDoorPresentation(index, doorAnimationProgress[index]);
            DoorColliders[index].enabled = !value;
            doorAnimationActive = false;
            for (var checkIndex = 0; checkIndex < DoorOpenStates.Length; checkIndex++)
            {
                var target = DoorOpenStates[checkIndex] ? 1f : 0f;
                if (!Mathf.Approximately(doorAnimationProgress[checkIndex], target))
                {
                    doorAnimationActive = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the leaf pose from the closed snapshot for the door's type. At progress 0 every
        /// type shows its closed pose, and an unknown type throws only once progress is above 0.
        /// </summary>
        private void ApplyDoorPresentation(int index, float progress)
        {
            var leaf = DoorLeaves[index].transform;
            leaf.localPosition = closedDoorPositions[index];
            leaf.localRotation = closedDoorRotations[index];
            leaf.localScale = closedDoorScales[index];
            var profile = PresentationCompiler?.RequiredProfile;
            var doorType = index < DoorTypes.Length ? DoorTypes[index] : "";
            if (progress > 0f
                && profile != null
                && string.Equals(doorType, "Swinging", StringComparison.OrdinalIgnoreCase))
            {
                // The hinge lies half a door width from the center: on +Z for east-west doors and
                // on -X otherwise, both in the leaf parent's space.
                var pivotOffset = string.Equals(
                        DoorOrientations[index],
                        "PASSAGE_EAST_WEST",
                        StringComparison.Ordinal)
                    ? new Vector3(0f, 0f, profile.DoorWidth * 0.5f)
                    : new Vector3(-profile.DoorWidth * 0.5f, 0f, 0f);
                // A swing of SwingDoorDegrees × direction × progress about the vertical axis; at
                // progress 0.5 with 90 degrees the leaf is turned 45 degrees.
                var swingRotation = Quaternion.Euler(
                    0f,
                    profile.SwingDoorDegrees * doorSwingDirectionMultipliers[index] * progress,
                    0f);
                var pivotWorldPosition = closedDoorPositions[index] + pivotOffset;
                leaf.localRotation = swingRotation * closedDoorRotations[index];
                // Rotates about the hinge instead of the center. With width 1, hinge offset
                // (-0.5,0,0) and +90 degrees, Unity maps +X to -Z, so the leaf center moves by
                // (-0.5,0,-0.5).
                leaf.localPosition = pivotWorldPosition - swingRotation * pivotOffset;
            }
            else if (progress > 0f
                     && profile != null
                     && string.Equals(doorType, "Sliding", StringComparison.OrdinalIgnoreCase))
            {
                // Width shrinks toward RaisingDoorVisibleFraction. With a fraction of 0.1 at full
                // progress, visibleScale is 0.1 and the shift is 1 × 0.9 × 0.5 = 0.45 for a door 1
                // unit wide, which keeps one side edge fixed.
                var visibleScale = Mathf.Lerp(1f, profile.RaisingDoorVisibleFraction, progress);
                var axis = closedDoorRotations[index] * Vector3.right;
                leaf.localScale = new Vector3(closedDoorScales[index].x * visibleScale, closedDoorScales[index].y, closedDoorScales[index].z);
                leaf.localPosition = closedDoorPositions[index]
                                     + axis * (doorSlideDirectionMultipliers[index]
                                               * profile.DoorWidth * (1f - visibleScale) * 0.5f);
            }
            else if (progress > 0f
                     && profile != null
                     && string.Equals(doorType, "Raising", StringComparison.OrdinalIgnoreCase))
            {
                // Height shrinks and the center rises by half of the removed height. Because
                // BuildDoors sets the closed Y scale to DoorHeight, the top edge stays in place
                // and the leaf retracts upward.
                var visibleScale = Mathf.Lerp(1f, profile.RaisingDoorVisibleFraction, progress);
                leaf.localScale = new Vector3(closedDoorScales[index].x, closedDoorScales[index].y * visibleScale, closedDoorScales[index].z);
                leaf.localPosition = closedDoorPositions[index] + Vector3.up * (profile.DoorHeight * (1f - visibleScale) * 0.5f);
            }
            else if (progress > 0f
                     && profile != null
                     && string.Equals(doorType, "SplittingFallback", StringComparison.OrdinalIgnoreCase))
            {
                // Shrinks the width about the center with no shift, so both halves close toward
                // the middle.
                var visibleScale = Mathf.Lerp(1f, profile.RaisingDoorVisibleFraction, progress);
                leaf.localScale = new Vector3(closedDoorScales[index].x * visibleScale, closedDoorScales[index].y, closedDoorScales[index].z);
            }
            else if (progress > 0f)
            {
                throw new InvalidOperationException("UNSUPPORTED_ARENA_DOOR_TYPE:" + doorType);
            }
            DoorRenderers[index].enabled = true;
        }

        /// <summary>
        /// Compares where the leaf center would go under a positive and a negative swing and picks
        /// the one that moves less toward the opener. A tie returns +1.
        /// </summary>
        private float ResolveSwingDirectionAwayFrom(
            int index,
            Vector3 openerWorldPosition,
            ArenaMapPresentationProfileV01 profile)
        {
            var leaf = DoorLeaves[index].transform;
            // Moves the opener into the leaf parent's space, the same space as the closed
            // positions and pivot offsets.
            var localOpener = leaf.parent == null
                ? openerWorldPosition
                : leaf.parent.InverseTransformPoint(openerWorldPosition);
            var orientation = DoorOrientations[index];
            var pivotOffset = string.Equals(orientation, "PASSAGE_EAST_WEST", StringComparison.Ordinal)
                ? new Vector3(0f, 0f, profile.DoorWidth * 0.5f)
                : new Vector3(-profile.DoorWidth * 0.5f, 0f, 0f);
            var pivotWorldPosition = closedDoorPositions[index] + pivotOffset;
            var outward = localOpener - closedDoorPositions[index];
            var positiveRotation = Quaternion.Euler(0f, profile.SwingDoorDegrees, 0f);
            var negativeRotation = Quaternion.Euler(0f, -profile.SwingDoorDegrees, 0f);
            var positiveLeaf = pivotWorldPosition - positiveRotation * pivotOffset - closedDoorPositions[index];
            var negativeLeaf = pivotWorldPosition - negativeRotation * pivotOffset - closedDoorPositions[index];
            return Vector3.Dot(positiveLeaf, outward) <= Vector3.Dot(negativeLeaf, outward) ? 1f : -1f;
        }

        /// <summary>
        /// Returns -1 when the opener lies on the positive side of the reference axis (X for
        /// east-west doors, Z otherwise) through the closed center, and +1 otherwise.
        /// </summary>
        private float ResolveSlidingDirectionFrom(
            int index,
            Vector3 openerWorldPosition)
        {
            var leaf = DoorLeaves[index].transform;
            var localOpener = leaf.parent == null
                ? openerWorldPosition
                : leaf.parent.InverseTransformPoint(openerWorldPosition);
            var axis = string.Equals(
                    DoorOrientations[index],
                    "PASSAGE_EAST_WEST",
                    StringComparison.Ordinal)
                ? Vector3.right
                : Vector3.forward;
            var towardOpener = localOpener - closedDoorPositions[index];
            return Vector3.Dot(towardOpener, axis) >= 0f ? -1f : 1f;
        }

        /// <summary>
        /// If any door array length differs from DoorLeaves, rebuilds the closed pose snapshot from
        /// the leaves' current transforms. That is only correct while the leaves are in their
        /// closed pose.
        /// </summary>
        private void EnsureDoorPositions()
        {
            if (closedDoorPositions.Length == DoorLeaves.Length
                && closedDoorRotations.Length == DoorLeaves.Length
                && closedDoorScales.Length == DoorLeaves.Length
                && DoorOpenStates.Length == DoorLeaves.Length
                && doorAnimationProgress.Length == DoorLeaves.Length
                && doorSwingDirectionMultipliers.Length == DoorLeaves.Length
                && doorSlideDirectionMultipliers.Length == DoorLeaves.Length)
            {
                return;
            }
            closedDoorPositions = new Vector3[DoorLeaves.Length];
            closedDoorRotations = new Quaternion[DoorLeaves.Length];
            closedDoorScales = new Vector3[DoorLeaves.Length];
            // Open states are kept when their length already matches, and progress is then set to
            // match them, so no animation starts from this rebuild.
            if (DoorOpenStates.Length != DoorLeaves.Length)
            {
                DoorOpenStates = new bool[DoorLeaves.Length];
            }
            doorAnimationProgress = new float[DoorLeaves.Length];
            doorSwingDirectionMultipliers = Enumerable.Repeat(1f, DoorLeaves.Length).ToArray();
            doorSlideDirectionMultipliers = Enumerable.Repeat(1f, DoorLeaves.Length).ToArray();
            for (var index = 0; index < DoorLeaves.Length; index++)
            {
                closedDoorPositions[index] = DoorLeaves[index].transform.localPosition;
                closedDoorRotations[index] = DoorLeaves[index].transform.localRotation;
                closedDoorScales[index] = DoorLeaves[index].transform.localScale;
                doorAnimationProgress[index] = DoorOpenStates[index] ? 1f : 0f;
            }
        }

        /// <summary>
        /// Transform.Find looks up the overlays as direct children of the root by name. Topology
        /// toggles every renderer beneath it, while collision toggles the single renderer on its
        /// holder.
        /// </summary>
        private void ApplyOverlays()
        {
            if (GeneratedRoot == null)
            {
                return;
            }
            var topology = GeneratedRoot.Find("GENERATED_TOPOLOGY_OVERLAY");
            if (topology != null)
            {
                foreach (var renderer in topology.GetComponentsInChildren<Renderer>(true))
                {
                    renderer.enabled = TopologyVisible;
                }
            }
            var collision = GeneratedRoot.Find("GENERATED_COLLISION_OVERLAY");
            var collisionRenderer = collision == null ? null : collision.GetComponent<Renderer>();
            if (collisionRenderer != null)
            {
                collisionRenderer.enabled = CollisionVisible;
            }
        }

        /// <summary>
        /// Iterator over one level: floors, then walls, then ceilings, then settlement perimeter
        /// barriers. It yields once per floor, per wall, per upper stack, per ceiling and once for
        /// the barriers.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> BuildLevelIncrementally(
            ArenaNormalizedMapPackage package,
            ArenaNormalizedLevel level,
            Transform parent)
        {
            var profile = PresentationCompiler?.RequiredProfile;
            // Fallbacks without a profile: floor thickness 0.1 and a vertical unit of 1/128 Unity
            // units per original unit.
            var floorThickness = profile?.FloorThickness ?? ContactTransitionTriggerSolidOverlap;
            var verticalUnit = profile?.UnityUnitsPerOriginalVerticalUnit ?? 1f / 128f;
            var ceilings = package.CeilingDescriptors
                .Where(value => string.Equals(value.LevelId, level.LevelId, StringComparison.Ordinal))
                .ToArray();
            // At most one ceiling descriptor per level; with none the height comes from the
            // profile, or 2.5.
            if (ceilings.Length > 1)
            {
                throw new InvalidOperationException(
                    "Level '" + level.LevelId + "' has multiple normalized ceiling owners.");
            }
            // For example, HeightArenaUnits 320 × 1/128 = 2.5 units.
            var ceilingHeight = ceilings.Length == 1
                ? ceilings[0].HeightArenaUnits * verticalUnit
                : profile?.FloorToCeilingHeight ?? 2.5f;
            if (ceilingHeight <= 0f)
            {
                throw new InvalidOperationException(
                    "Level '" + level.LevelId + "' has a non-positive ceiling height.");
            }
            var ceilingThickness = profile?.CeilingThickness ?? ContactTransitionTriggerSolidOverlap;
            var floors = package.FloorDescriptors
                .Where(value => value.LevelId == level.LevelId)
                .ToArray();
            // ToDictionary throws if two floors of this level share a cell, so each cell has at
            // most one floor.
            var floorByCell = floors.ToDictionary(value => new Vector2Int(value.X, value.Y));
            var floorElevations = floors.ToDictionary(
                value => new Vector2Int(value.X, value.Y),
                value => value.FloorElevationArenaUnits * verticalUnit);
            // Solid cells are excluded below from extending a floor down to a lower neighbor.
            var solidCells = package.CellRegistry
                .Where(value => value.LevelId == level.LevelId && value.Solid)
                .Select(value => new Vector2Int(value.X, value.Y))
                .ToHashSet();
            // The wet material comes from the compiler's assets when a compiler exists, and from
            // the WetChasmMaterial field otherwise.
            var wetMaterial = PresentationCompiler?.RequiredAssets.WaterMaterial ?? WetChasmMaterial;
            var dryChasmMaterial = PresentationCompiler?.RequiredAssets.DryChasmMaterial;
            // Batching applies only to wilderness maps in player builds; the editor path keeps one
            // box per cell for inspection.
            if (ShouldBatchWildernessFloors(package))
            {
                foreach (var _ in BuildBatchedWildernessFloorsIncrementally(
                    parent,
                    floors,
                    floorByCell,
                    floorElevations,
                    solidCells,
                    floorThickness,
                    verticalUnit,
                    wetMaterial,
                    dryChasmMaterial))
                {
                    yield return true;
                }
            }
            else
            {
                foreach (var floor in floors)
                {
                    var hasLiquid = !string.IsNullOrWhiteSpace(floor.LiquidFamilyId);
                    var isChasm = ArenaNormalizedMapImporterV02.IsChasmKind(floor.Kind);
                    var isDryChasm = string.Equals(floor.Kind, "DryChasm", StringComparison.Ordinal);
                    var top = floor.FloorElevationArenaUnits * verticalUnit;
                    // Lowest top among the four cardinal neighbors and this cell's own top.
                    var minimumNeighbor = MinimumCardinalElevation(floorElevations, floor.X, floor.Y, top);
                    // A walkable floor above a lower neighbor is extended down past that
                    // neighbor's top to close the gap. For example, top 0, neighbor -0.5 and
                    // thickness 0.1 give bottom -0.6 and height 0.6.
                    var useLowerNeighborWall = !solidCells.Contains(new Vector2Int(floor.X, floor.Y))
                                               && minimumNeighbor < top;
                    // Otherwise the box reaches down to the liquid bottom, or 2 original units
                    // below the floor; an elevation of 0 gives -2/128 = -0.015625.
                    var bottom = useLowerNeighborWall
                        ? minimumNeighbor - floorThickness
                        : (floor.LiquidBottomElevationArenaUnits ?? floor.FloorElevationArenaUnits - 2) * verticalUnit;
                    var height = top - bottom;
                    // Order: liquid floors use the wet override, dry chasms with a compiler use
                    // the dry override, and everything else resolves through the floor's surface
                    // binding.
                    var material = hasLiquid
                        ? ResolvePresentationOverrideMaterial(wetMaterial)
                        : isDryChasm && PresentationCompiler != null
                            ? ResolvePresentationOverrideMaterial(dryChasmMaterial)
                            : ResolveMaterial(floor.SurfaceBindingId, FloorMaterial);
                    var generatedFloor = CreateBox(
                        parent,
                        floor.SurfaceId,
                        level.LevelId,
                        "FLOOR",
                        floor.X,
                        bottom + height * 0.5f,
                        floor.Y,
                        new Vector3(1f, height, 1f),
                        material,
                        true);
                    // Slot 1 is the top material on a box with three submeshes; BindWeatherSurface
                    // skips a slot the renderer does not have, such as on a plain cube.
                    if (!isChasm)
                    {
                        BindWeatherSurface(generatedFloor, floor.SurfaceBindingId, 1);
                    }
                    if (isChasm)
                    {
                        CreateChasmBoundaryWalls(
                            parent,
                            floor,
                            floorByCell,
                            verticalUnit,
                            material,
                            ResolveChasmWallLayerMaterial(floor.SurfaceBindingId, FloorMaterial, hasLiquid));
                    }
                    yield return true;
                }
            }
            foreach (var wall in package.WallDescriptors.Where(value => value.LevelId == level.LevelId))
            {
                // Defaults for every wall kind: full ceiling height from the floor, with a
                // thickness of 1 when there is no profile.
                var height = ceilingHeight;
                var bottom = 0f;
                var wallThickness = profile?.WallThickness ?? 1f;
                if (wall.Role == "UPPER_WALL")
                {
                    // Upper stacks must start at tier 1 and hold 1 to 4 blocks.
                    if (wall.UpperBlockBaseTier != 1 || wall.UpperBlockCount is not (>= 1 and <= 4))
                    {
                        throw new InvalidOperationException(
                            "MAP2 upper stack '" + wall.SurfaceId + "' is missing exact source tier metrics.");
                    }
                    var stack = new GameObject(wall.SurfaceId);
                    stack.transform.SetParent(parent, false);
                    for (var offset = 0; offset < wall.UpperBlockCount.Value; offset++)
                    {
                        var tier = wall.UpperBlockBaseTier.Value + offset;
                        // Each block is one ceiling height tall and starts at height × tier. With
                        // height 2.5, tiers 1 and 2 have bottoms at 2.5 and 5.0 and centers at
                        // 3.75 and 6.25.
                        bottom = ceilingHeight * tier;
                        // Names use two-digit tiers (":tier:01"). Upper blocks have no collider
                        // and render only their four sides.
                        CreateMap2UpperSideWallBlock(
                            stack.transform,
                            wall.SurfaceId + ":tier:" + tier.ToString("D2"),
                            wall.X,
                            bottom + ceilingHeight * 0.5f,
                            wall.Y,
                            new Vector3(wallThickness, ceilingHeight, wallThickness),
                            ResolveMaterial(wall.SurfaceBindingId, WallMaterial));
                    }
                    yield return true;
                }
                else if (wall.Kind == "Raised")
                {
                    if (!wall.OriginalVerticalOffsetArenaUnits.HasValue
                        || !wall.OriginalVerticalSizeArenaUnits.HasValue)
                    {
                        throw new InvalidOperationException(
                            "Raised platform '" + wall.SurfaceId + "' is missing normalized original vertical metrics.");
                    }
                    // For example, an offset of 64 and a size of 0 give bottom 0.5 and, through
                    // the Max, height 0.1, so a raised block never has zero thickness.
                    bottom = wall.OriginalVerticalOffsetArenaUnits.Value * verticalUnit;
                    height = Mathf.Max(wall.OriginalVerticalSizeArenaUnits.Value * verticalUnit, floorThickness);
                    var raised = CreateBox(
                        parent,
                        wall.SurfaceId,
                        level.LevelId,
                        "RAISED",
                        wall.X,
                        bottom + height * 0.5f,
                        wall.Y,
                        new Vector3(wallThickness, height, wallThickness),
                        ResolveMaterial(wall.SurfaceBindingId, WallMaterial),
                        wall.ColliderEnabled,
                        ResolveMaterial(wall.TopSurfaceBindingId ?? wall.SurfaceBindingId, WallMaterial),
                        ResolveMaterial(wall.BottomSurfaceBindingId ?? wall.SurfaceBindingId, WallMaterial));
                    // Slot 0 carries the side texture and slot 1 the top, each bound to its own
                    // weather variant.
                    BindWeatherSurface(raised, wall.SurfaceBindingId, 0);
                    BindWeatherSurface(raised, wall.TopSurfaceBindingId ?? wall.SurfaceBindingId, 1);
                    yield return true;
                }
                else if (wall.Kind == "Edge")
                {
                    if (string.IsNullOrWhiteSpace(wall.SourceFacing)
                        || !wall.EdgeVerticalOffsetArenaUnits.HasValue)
                    {
                        throw new InvalidOperationException(
                            "Edge '" + wall.SurfaceId + "' is missing source facing or height.");
                    }
                    // Edges keep the full ceiling height and start at their source offset, pushed
                    // slightly outward so they draw in front of coplanar walls.
                    bottom = wall.EdgeVerticalOffsetArenaUnits.Value * verticalUnit;
                    var edge = CreateVerticalSurfacePlane(
                        parent,
                        wall.SurfaceId,
                        wall.X,
                        bottom + height * 0.5f,
                        wall.Y,
                        height,
                        wall.SourceFacing,
                        ResolveMaterial(wall.SurfaceBindingId, WallMaterial),
                        wall.ColliderEnabled,
                        false,
                        SourceForegroundDepthBias);
                    if (IsPalaceFacadeBinding(wall.SurfaceBindingId))
                    {
                        edge.transform.localScale = Vector3.Scale(
                            edge.transform.localScale,
                            new Vector3(PalaceFacadePresentationScale, PalaceFacadePresentationScale, 1f));
                        var facadeMesh = edge.GetComponent<MeshFilter>().sharedMesh;
                        var facadePosition = edge.transform.localPosition;
                        // Reseats the scaled plane so its mesh bottom sits at y=0. With
                        // bounds.min.y -0.5 and a Y scale of 3 × 2.5 = 7.5 the center goes to
                        // 3.75, which replaces the edge's own bottom offset.
                        facadePosition.y = -facadeMesh.bounds.min.y * edge.transform.localScale.y;
                        edge.transform.localPosition = facadePosition;
                    }
                    BindWeatherSurface(edge, wall.SurfaceBindingId, 0);
                    // Runs after any facade rescale, so it sizes the collider against the plane's
                    // final scale.
                    ExtendRaisedSolidEdgeColliderToFloor(edge, bottom, height);
                    yield return true;
                }
                else if (wall.Kind == "Diagonal")
                {
                    if (wall.SourceHandedness != "RightDiagonal" && wall.SourceHandedness != "LeftDiagonal")
                    {
                        throw new InvalidOperationException(
                            "Diagonal '" + wall.SurfaceId + "' is missing source handedness.");
                    }
                    // Diagonals start at the floor and are not biased outward.
                    var diagonal = CreateVerticalSurfacePlane(
                        parent,
                        wall.SurfaceId,
                        wall.X,
                        height * 0.5f,
                        wall.Y,
                        height,
                        wall.SourceHandedness,
                        ResolveMaterial(wall.SurfaceBindingId, WallMaterial),
                        wall.ColliderEnabled,
                        true);
                    BindWeatherSurface(diagonal, wall.SurfaceBindingId, 0);
                    yield return true;
                }
                else
                {
                    if (wall.VerticalSurfaceBottomArenaUnits.HasValue)
                    {
                        // An explicit source bottom leaves the span up to the ceiling, which must
                        // be positive. For example, a ceiling of 2.5 and a bottom of 64/128 = 0.5
                        // give height 2.0.
                        bottom = wall.VerticalSurfaceBottomArenaUnits.Value * verticalUnit;
                        height = ceilingHeight - bottom;
                        if (height <= 0f)
                        {
                            throw new InvalidOperationException(
                                "Vertical surface '" + wall.SurfaceId + "' has no positive source-owned span.");
                        }
                    }
                    else
                    {
                        // The fallback is 0, so only a neighbor floor below zero lowers the wall.
                        // A neighbor at -0.5 gives bottom -0.5 and height 3.0.
                        var lowestNeighbor = MinimumCardinalElevation(floorElevations, wall.X, wall.Y, 0f);
                        if (lowestNeighbor < 0f)
                        {
                            bottom = lowestNeighbor;
                            height = ceilingHeight - lowestNeighbor;
                        }
                    }
                    var wallMaterial = ResolveMaterial(wall.SurfaceBindingId, WallMaterial);
                    var generatedWall = CreateBox(
                        parent,
                        wall.SurfaceId,
                        level.LevelId,
                        "WALL",
                        wall.X,
                        bottom + height * 0.5f,
                        wall.Y,
                        new Vector3(wallThickness, height, wallThickness),
                        wallMaterial,
                        wall.ColliderEnabled);
                    // May replace the box mesh with the six-face gate mesh before weather slot 0
                    // is bound, so the weather binding applies to the final material array.
                    ConfigurePairedSettlementGatePresentation(package, generatedWall, wall, wallMaterial);
                    BindWeatherSurface(generatedWall, wall.SurfaceBindingId, 0);
                    BindWildernessGate(package, generatedWall, wall);
                    yield return true;
                }
            }
            if (PresentationCompiler is not ArenaMapPresentationCompilerV02 compiler
                || compiler.ShouldGeneratePhysicalCeilings)
            {
                foreach (var ceiling in package.CeilingDescriptors.Where(value => value.LevelId == level.LevelId))
                {
                    // One box covers the whole level. Cells are centered on integer coordinates,
                    // so for width 64 the center X is 31.5 and the box spans -0.5 to 63.5; it sits
                    // on top of the ceiling height.
                    var generatedCeiling = CreateBox(
                        parent,
                        ceiling.SurfaceId,
                        level.LevelId,
                        "CEILING",
                        level.Width / 2f - 0.5f,
                        ceilingHeight + ceilingThickness * 0.5f,
                        level.Height / 2f - 0.5f,
                        new Vector3(level.Width, ceilingThickness, level.Height),
                        ResolveMaterial(ceiling.SurfaceId, CeilingMaterial, ResolveCeilingTextureIdentity(ceiling), "OPAQUE"),
                        true);
                    // Makes the ceiling texture repeat once per cell instead of stretching across
                    // the whole level.
                    ApplyCeilingCellRepeat(generatedCeiling, level.Width, level.Height);
                    yield return true;
                }
            }
            if (IsSettlementMapFamily(package.Identity.MapFamily))
            {
                CreateSettlementPerimeterBarriers(parent, level);
                yield return true;
            }
        }

        /// <summary>
        /// These three structs bundle the per-floor inputs that AddBatchedFloorSide takes by ref:
        /// shared context, the current floor and its derived heights and material slot. Auto layout
        /// lets the runtime order their fields.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BuildSurfaceContext
        {
            public BatchedFloorMeshBuilder builder;
            public IReadOnlyDictionary<Vector2Int, float> floorElevations;
            public float floorThickness;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct BatchedFloorGeometry
        {
            public ArenaNormalizedSurfaceDescriptor floor;
        }

        [StructLayout(LayoutKind.Auto)]
        private struct BatchedFloorState
        {
            public float bottom;
            public float top;
            public int materialSlot;
        }

        /// <summary>
        /// One submesh of the batched floor: a material, the weather binding for that slot and its
        /// triangle indices.
        /// </summary>
        private sealed class BatchedFloorMaterialGroup
        {
            public Material Material { get; }
            public string WeatherBindingId { get; }
            public List<int> Triangles { get; } = new();
            public BatchedFloorMaterialGroup(Material material, string weatherBindingId)
            {
                Material = material;
                WeatherBindingId = weatherBindingId;
            }
        }
        /// <summary>
        /// Accumulates shared vertex, normal and UV lists, with one triangle list per material
        /// group, for one batched floor mesh.
        /// </summary>
        private sealed class BatchedFloorMeshBuilder
        {
            private readonly List<Vector3> vertices = new();
            private readonly List<Vector3> normals = new();
            private readonly List<Vector2> uvs = new();
            private readonly Dictionary<string, int> groupByKey = new(StringComparer.Ordinal);
            public List<BatchedFloorMaterialGroup> Groups { get; } = new();
            /// <summary>
            /// Returns the submesh index for a material and binding pair. The same material with a
            /// different binding id gets its own group, so each slot can be bound to different
            /// weather materials.
            /// </summary>
            public int RequireMaterial(Material material, string weatherBindingId)
            {
                var key = material.GetInstanceID() + ":" + weatherBindingId;
                if (groupByKey.TryGetValue(key, out var existing))
                {
                    return existing;
                }
                var index = Groups.Count;
                Groups.Add(new BatchedFloorMaterialGroup(material, weatherBindingId));
                groupByKey.Add(key, index);
                return index;
            }
            /// <summary>
            /// Adds a unit square at the floor top, centered on the cell.
            /// </summary>
            public void AddTop(int group, float x, float top, float z)
                => AddQuad(group,
                    new Vector3(x - 0.5f, top, z - 0.5f),
                    new Vector3(x + 0.5f, top, z - 0.5f),
                    new Vector3(x + 0.5f, top, z + 0.5f),
                    new Vector3(x - 0.5f, top, z + 0.5f),
                    Vector3.up);
            /// <summary>
            /// Adds a vertical quad on the given cell edge from bottom to top, with its normal
            /// pointing away from the cell; any other facing string throws.
            /// </summary>
            public void AddSide(int group,
                float x,
                float z,
                float bottom,
                float top,
                string facing)
            {
                switch (facing)
                {
                    case "NegativeX":
                        AddQuad(group,
                            new Vector3(x - 0.5f, bottom, z + 0.5f),
                            new Vector3(x - 0.5f, bottom, z - 0.5f),
                            new Vector3(x - 0.5f, top, z - 0.5f),
                            new Vector3(x - 0.5f, top, z + 0.5f),
                            Vector3.left);
                        break;
                    case "PositiveX":
                        AddQuad(group,
                            new Vector3(x + 0.5f, bottom, z - 0.5f),
                            new Vector3(x + 0.5f, bottom, z + 0.5f),
                            new Vector3(x + 0.5f, top, z + 0.5f),
                            new Vector3(x + 0.5f, top, z - 0.5f),
                            Vector3.right);
                        break;
                    case "NegativeZ":
                        AddQuad(group,
                            new Vector3(x - 0.5f, bottom, z - 0.5f),
                            new Vector3(x + 0.5f, bottom, z - 0.5f),
                            new Vector3(x + 0.5f, top, z - 0.5f),
                            new Vector3(x - 0.5f, top, z - 0.5f),
                            Vector3.back);
                        break;
                    case "PositiveZ":
                        AddQuad(group,
                            new Vector3(x + 0.5f, bottom, z + 0.5f),
                            new Vector3(x - 0.5f, bottom, z + 0.5f),
                            new Vector3(x - 0.5f, top, z + 0.5f),
                            new Vector3(x + 0.5f, top, z + 0.5f),
                            Vector3.forward);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(facing));
                }
            }
            /// <summary>
            /// Builds the Unity mesh with one submesh per group, in group order, so the renderer's
            /// material array can be indexed the same way. It throws when there is no geometry.
            /// </summary>
            public Mesh Materialize(string name)
            {
                if (vertices.Count == 0 || Groups.Count == 0)
                {
                    throw new InvalidOperationException("BATCHED_WILDERNESS_FLOOR_GEOMETRY_EMPTY");
                }
                // 16-bit indices reach only 65535 vertices. Each quad adds 4 vertices, so 20,000
                // top quads (80,000 vertices) switch to 32-bit indices.
                var mesh = new Mesh
                {
                    name = name,
                    indexFormat = vertices.Count > 65535
                        ? UnityEngine.Rendering.IndexFormat.UInt32
                        : UnityEngine.Rendering.IndexFormat.UInt16,
                };
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.subMeshCount = Groups.Count;
                for (var group = 0; group < Groups.Count; group++)
                {
                    // Bounds are not calculated for each submesh, because RecalculateBounds runs
                    // once afterward.
                    mesh.SetTriangles(Groups[group].Triangles, group, false);
                }
                mesh.RecalculateBounds();
                return mesh;
            }
            /// <summary>
            /// Each quad gets its own four vertices, a shared explicit normal and UVs from 0 to 1,
            /// so the texture repeats once per face; two triangles are appended to the group's
            /// list.
            /// </summary>
            private void AddQuad(int group,
                Vector3 a,
                Vector3 b,
                Vector3 c,
                Vector3 d,
                Vector3 normal)
            {
                var offset = vertices.Count;
                vertices.Add(a);
                vertices.Add(b);
                vertices.Add(c);
                vertices.Add(d);
                normals.Add(normal);
                normals.Add(normal);
                normals.Add(normal);
                normals.Add(normal);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                var triangles = Groups[group].Triangles;
                triangles.Add(offset + 0);
                triangles.Add(offset + 2);
                triangles.Add(offset + 1);
                triangles.Add(offset + 0);
                triangles.Add(offset + 3);
                triangles.Add(offset + 2);
            }
        }

        private bool ShouldBatchWildernessFloors(ArenaNormalizedMapPackage package)
            => !Application.isEditor
               && string.Equals(
                   package.Identity.MapFamily,
                   "WILDERNESS_COMPOSITION_BASE",
                   StringComparison.Ordinal);

        /// <summary>
        /// Same bottom and top rules and material choice as the per-cell path, but it emits top
        /// quads and only the exposed sides into one mesh. It yields once per floor and once for
        /// the final object.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> BuildBatchedWildernessFloorsIncrementally(
            Transform parent,
            IReadOnlyList<ArenaNormalizedSurfaceDescriptor> floors,
            IReadOnlyDictionary<Vector2Int, ArenaNormalizedSurfaceDescriptor> floorByCell,
            IReadOnlyDictionary<Vector2Int, float> floorElevations,
            HashSet<Vector2Int> solidCells,
            float floorThickness,
            float verticalUnit,
            Material wetMaterial,
            Material dryChasmMaterial)
        {
            BuildSurfaceContext context = default;
            context.floorElevations = floorElevations;
            context.floorThickness = floorThickness;
            context.builder = new BatchedFloorMeshBuilder();
            foreach (var floor in floors)
            {
                BatchedFloorGeometry geometry = default;
                geometry.floor = floor;
                var hasLiquid = !string.IsNullOrWhiteSpace(floor.LiquidFamilyId);
                var isChasm = ArenaNormalizedMapImporterV02.IsChasmKind(
                    floor.Kind);
                var isDryChasm = string.Equals(
                    floor.Kind,
                    "DryChasm",
                    StringComparison.Ordinal);
                BatchedFloorState state = default;
                state.top = floor.FloorElevationArenaUnits * verticalUnit;
                var minimumNeighbor = MinimumCardinalElevation(
                    context.floorElevations,
                    floor.X,
                    floor.Y,
                    state.top);
                var useLowerNeighborWall =
                    !solidCells.Contains(new Vector2Int(floor.X, floor.Y))
                    && minimumNeighbor < state.top;
                state.bottom = useLowerNeighborWall
                    ? minimumNeighbor - context.floorThickness
                    : (floor.LiquidBottomElevationArenaUnits ?? floor.FloorElevationArenaUnits - 2)
                    * verticalUnit;
                var material = hasLiquid
                    ? ResolvePresentationOverrideMaterial(wetMaterial)
                    : isDryChasm && PresentationCompiler != null
                        ? ResolvePresentationOverrideMaterial(dryChasmMaterial)
                        : ResolveMaterial(floor.SurfaceBindingId, FloorMaterial);
                // The batched renderer needs a concrete material for each submesh, so a null
                // material stops generation here.
                if (material == null)
                {
                    throw new InvalidOperationException(
                        "BATCHED_WILDERNESS_FLOOR_MATERIAL_REQUIRED:" + floor.SurfaceBindingId);
                }
                // Chasm floors get an empty weather id, so their group is never bound to weather
                // variants.
                state.materialSlot = context.builder.RequireMaterial(
                    material,
                    isChasm ? "" : floor.SurfaceBindingId);
                context.builder.AddTop(state.materialSlot, floor.X, state.top, floor.Y);
                AddBatchedFloorSide(-1, 0, "NegativeX", ref context, ref geometry, ref state);
                AddBatchedFloorSide(1, 0, "PositiveX", ref context, ref geometry, ref state);
                AddBatchedFloorSide(0, -1, "NegativeZ", ref context, ref geometry, ref state);
                AddBatchedFloorSide(0, 1, "PositiveZ", ref context, ref geometry, ref state);
                if (isChasm)
                {
                    CreateChasmBoundaryWalls(
                        parent,
                        floor,
                        floorByCell,
                        verticalUnit,
                        material,
                        ResolveChasmWallLayerMaterial(floor.SurfaceBindingId, FloorMaterial, hasLiquid));
                }
                yield return true;
            }
            var batchedFloor = context.builder.Materialize(BatchedWildernessFloorName);
            // Registered for destruction in UnloadGeneratedMap.
            ownedBatchedWildernessMeshes.Add(batchedFloor);
            var floorObject = new GameObject(BatchedWildernessFloorName);
            floorObject.transform.SetParent(parent, false);
            floorObject.AddComponent<MeshFilter>().sharedMesh = batchedFloor;
            var renderer = floorObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = context.builder.Groups
                .Select(value => value.Material)
                .ToArray();
            // Shadows are turned off for the batched floor renderer.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Exposed through a public field. It is non-convex, so it matches the render geometry
            // exactly and acts as a static collider.
            BatchedWildernessFloorCollider = floorObject.AddComponent<MeshCollider>();
            BatchedWildernessFloorCollider.sharedMesh = batchedFloor;
            BatchedWildernessFloorCollider.convex = false;
            // Group index, submesh index and material slot are the same number, so each weather
            // binding targets the right slot.
            for (var group = 0; group < context.builder.Groups.Count; group++)
            {
                var weatherBindingId = context.builder.Groups[group].WeatherBindingId;
                if (weatherBindingId.Length > 0)
                {
                    BindWeatherSurface(floorObject, weatherBindingId, group);
                }
            }
            UsesBatchedWildernessFloors = true;
            yield return true;
        }

        /// <summary>
        /// Returns the smallest of the fallback and the four cardinal neighbor values; missing
        /// neighbors are ignored. For example, fallback 0 with neighbors 0.25 and -0.5 returns
        /// -0.5.
        /// </summary>
        private static float MinimumCardinalElevation(
            IReadOnlyDictionary<Vector2Int, float> elevations,
            int x,
            int y,
            float fallback)
        {
            var minimum = fallback;
            foreach (var offset in new[]
            {
                new Vector2Int(x + 1, y),
                new Vector2Int(x - 1, y),
                new Vector2Int(x, y + 1),
                new Vector2Int(x, y - 1),
            })
            {
                if (elevations.TryGetValue(offset, out var value))
                {
                    minimum = Mathf.Min(minimum, value);
                }
            }
            return minimum;
        }

        /// <summary>
        /// Adds a side on one edge only when the neighbor is more than 1e-6 lower. Without a
        /// neighbor floor, the cell's own bottom counts as the lower level.
        /// </summary>
        private static void AddBatchedFloorSide(
            int deltaX,
            int deltaY,
            string facing,
            ref BuildSurfaceContext context,
            ref BatchedFloorGeometry geometry,
            ref BatchedFloorState state)
        {
            var lowerTop = context.floorElevations.TryGetValue(new Vector2Int(geometry.floor.X + deltaX, geometry.floor.Y + deltaY), out var neighboringTop)
                ? neighboringTop
                : state.bottom;
            if (lowerTop >= state.top - 0.000001f)
            {
                return;
            }
            // The side reaches floorThickness below the lower level. Top 0 with a neighbor at -0.5
            // and thickness 0.1 gives a side from -0.6 to 0.
            context.builder.AddSide(
                state.materialSlot,
                geometry.floor.X,
                geometry.floor.Y,
                lowerTop - context.floorThickness,
                state.top,
                facing);
        }

        /// <summary>
        /// Four invisible BoxColliders around the level's rectangle. Each is centered at y=0 with
        /// height 8, so it spans y -4 to 4.
        /// </summary>
        private static void CreateSettlementPerimeterBarriers(
            Transform parent,
            ArenaNormalizedLevel level)
        {
            var barrierRoot = new GameObject(SettlementPerimeterBarrierRootName + ":" + level.LevelId);
            barrierRoot.transform.SetParent(parent, false);
            var thickness = SettlementPerimeterBarrierThickness;
            // Cell centers run from 0 to Width-1, so their midpoint is (Width-1)/2; a width of 64
            // gives 31.5.
            var centerX = (level.Width - 1) * 0.5f;
            var centerZ = (level.Height - 1) * 0.5f;
            AddBarrier(
                "WEST",
                new Vector3(-0.5f - thickness * 0.5f, 0f, centerZ),
                new Vector3(thickness, SettlementPerimeterBarrierHeight, level.Height));
            // For width 64 the east barrier center is 63.5 + 0.0625 = 63.5625, with its inner face
            // on the last cell's outer edge.
            AddBarrier(
                "EAST",
                new Vector3(level.Width - 0.5f + thickness * 0.5f, 0f, centerZ),
                new Vector3(thickness, SettlementPerimeterBarrierHeight, level.Height));
            AddBarrier(
                "SOUTH",
                new Vector3(centerX, 0f, -0.5f - thickness * 0.5f),
                new Vector3(level.Width, SettlementPerimeterBarrierHeight, thickness));
            AddBarrier(
                "NORTH",
                new Vector3(centerX, 0f, level.Height - 0.5f + thickness * 0.5f),
                new Vector3(level.Width, SettlementPerimeterBarrierHeight, thickness));

            void AddBarrier(string side, Vector3 center, Vector3 size)
            {
                var barrier = new GameObject(SettlementPerimeterBarrierRootName + ":" + side);
                barrier.transform.SetParent(barrierRoot.transform, false);
                barrier.transform.localPosition = center;
                var collider = barrier.AddComponent<BoxCollider>();
                collider.size = size;
            }
        }

        /// <summary>
        /// For each cardinal neighbor that is a non-chasm floor higher than the chasm, adds a
        /// visual plane covering the height difference on their shared edge, plus an optional
        /// cutout layer in front. These planes have no collider.
        /// </summary>
        private void CreateChasmBoundaryWalls(
            Transform parent,
            ArenaNormalizedSurfaceDescriptor chasm,
            IReadOnlyDictionary<Vector2Int, ArenaNormalizedSurfaceDescriptor> floorByCell,
            float verticalUnit,
            Material baseMaterial,
            Material sourceLayerMaterial)
        {
            var chasmTop = chasm.FloorElevationArenaUnits * verticalUnit;
            foreach (var (offset, facing, outward) in new[]
            {
                (Vector2Int.left, "NegativeX", Vector3.right),
                (Vector2Int.right, "PositiveX", Vector3.left),
                (Vector2Int.down, "NegativeZ", Vector3.forward),
                (Vector2Int.up, "PositiveZ", Vector3.back),
            })
            {
                // Edges toward missing floors or other chasms get no wall.
                if (!floorByCell.TryGetValue(new Vector2Int(chasm.X, chasm.Y) + offset, out var neighbor)
                    || ArenaNormalizedMapImporterV02.IsChasmKind(neighbor.Kind))
                {
                    continue;
                }
                var neighborTop = neighbor.FloorElevationArenaUnits * verticalUnit;
                // For example, a chasm top of -0.5 and a neighbor at 0 give a 0.5-unit wall
                // centered at -0.25.
                var height = neighborTop - chasmTop;
                if (height <= 0.000001f)
                {
                    continue;
                }
                var hasLiquid = !string.IsNullOrWhiteSpace(chasm.LiquidFamilyId);
                // A liquid chasm shows the neighbor's floor material on its walls and follows that
                // binding's weather; a dry chasm reuses its own material.
                var material = hasLiquid
                    ? ResolveMaterial(neighbor.SurfaceBindingId, FloorMaterial)
                    : baseMaterial;
                var wall = CreateVerticalSurfacePlane(
                    parent,
                    chasm.SurfaceId + ":chasm-wall:" + facing,
                    chasm.X,
                    chasmTop + height * 0.5f,
                    chasm.Y,
                    height,
                    facing,
                    material,
                    false,
                    false);
                if (hasLiquid)
                {
                    BindWeatherSurface(wall, neighbor.SurfaceBindingId, 0);
                }
                // outward points back into the chasm cell. The wall moves 1/4096 that way and the
                // layer 1/2048, so the layer sits just in front of the wall instead of sharing its
                // plane.
                wall.transform.localPosition += outward * (1f / 4096f);
                if (sourceLayerMaterial != null)
                {
                    var layer = CreateVerticalSurfacePlane(
                        parent,
                        ChasmSourceWallLayerNamePrefix + chasm.SurfaceId + ":" + facing,
                        chasm.X,
                        chasmTop + height * 0.5f,
                        chasm.Y,
                        height,
                        facing,
                        sourceLayerMaterial,
                        false,
                        false);
                    layer.transform.localPosition += outward * (1f / 2048f);
                }
            }
        }

        /// <summary>
        /// Creates one leaf per door of the active level and rebuilds every door array together, so
        /// they share one index order.
        /// </summary>
        private void BuildDoors(ArenaNormalizedMapPackage package, Transform parent, string activeLevelId)
        {
            var holder = new GameObject("GENERATED_DOORS");
            holder.transform.SetParent(parent, false);
            var leaves = new List<GameObject>();
            var colliders = new List<BoxCollider>();
            var renderers = new List<Renderer>();
            var doors = package.DoorDescriptors
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .ToArray();
            foreach (var door in doors)
            {
                var profile = PresentationCompiler?.RequiredProfile;
                float doorWidth = profile?.DoorWidth ?? 1f;
                float doorHeight = profile?.DoorHeight ?? 2.5f;
                var scale = new Vector3(doorWidth, doorHeight, profile?.DoorDepth ?? 0.2f);
                // Resolved by door id, passing the door's visual family and transparency mode as
                // the texture hint.
                var material = ResolveMaterial(
                    door.DoorId,
                    DoorMaterial,
                    door.VisualFamilyId,
                    door.TransparencyMode);
                var leaf = CreateDoorLeaf(
                    holder.transform,
                    door,
                    doorHeight,
                    scale,
                    material);
                leaves.Add(leaf);
                colliders.Add(leaf.GetComponent<BoxCollider>());
                renderers.Add(leaf.GetComponent<Renderer>());
            }
            DoorIds = doors.Select(value => value.DoorId).ToArray();
            DoorEndpointAs = doors.Select(value => value.EndpointA).ToArray();
            DoorEndpointBs = doors.Select(value => value.EndpointB).ToArray();
            DoorRegionAs = doors.Select(value => value.RegionA).ToArray();
            DoorRegionBs = doors.Select(value => value.RegionB).ToArray();
            DoorInitialStates = doors.Select(value => value.InitialState).ToArray();
            DoorTypes = doors.Select(value => value.DoorType).ToArray();
            DoorOrientations = doors.Select(value => value.Orientation).ToArray();
            DoorLeaves = leaves.ToArray();
            DoorColliders = colliders.ToArray();
            DoorRenderers = renderers.ToArray();
            // Every door starts closed with progress 0, whatever its InitialState, which is only
            // recorded in DoorInitialStates.
            DoorOpenStates = new bool[leaves.Count];
            // The closed pose is captured here from the newly placed leaves, so later
            // EnsureDoorPositions calls find matching lengths and keep it.
            closedDoorPositions = DoorLeaves.Select(value => value.transform.localPosition).ToArray();
            closedDoorRotations = DoorLeaves.Select(value => value.transform.localRotation).ToArray();
            closedDoorScales = DoorLeaves.Select(value => value.transform.localScale).ToArray();
            doorAnimationProgress = new float[leaves.Count];
            doorSwingDirectionMultipliers = Enumerable.Repeat(1f, leaves.Count).ToArray();
            doorSlideDirectionMultipliers = Enumerable.Repeat(1f, leaves.Count).ToArray();
        }

        /// <summary>
        /// Builds one marker per transition of the active level, chosen in this order: special-wall
        /// trigger, building-entrance proxies, INTERIOR_ENTER trigger on an open cell, or a visual
        /// box with a trigger. Each marker then gets a transition runtime bound to it.
        /// </summary>
        private void BuildTransitions(ArenaNormalizedMapPackage package, Transform parent, string activeLevelId)
        {
            var holder = new GameObject("GENERATED_TRANSITIONS");
            holder.transform.SetParent(parent, false);
            var markers = new List<GameObject>();
            var runtimeMarkers = new List<ArenaMapTransitionRuntimeV01>();
            var transitions = package.LevelTransitions
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .ToArray();
            // Maps transition ids to their resolved entrance approaches; transitions missing from
            // it go on to the later cases.
            var entranceResolutions =
                ArenaBuildingEntranceApproachResolverV01.ResolveAll(package, activeLevelId);
            foreach (var transition in transitions)
            {
                GameObject marker;
                if (string.Equals(
                        transition.ActivationPolicy,
                        "FORWARD_COLLISION_SPECIAL_WALL",
                        StringComparison.Ordinal))
                {
                    marker = new GameObject(transition.TransitionId);
                    // The marker stands at height 1 in the transition's cell, unscaled, so the
                    // trigger's center and size are in world units.
                    marker.transform.SetParent(holder.transform, false);
                    marker.transform.localPosition = new Vector3(
                        transition.X,
                        1f,
                        transition.Y);
                    var trigger = marker.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    ConfigureSpecialWallContactTrigger(trigger, transition);
                }
                else if (entranceResolutions.TryGetValue(
                             transition.TransitionId,
                             out var entranceResolution))
                {
                    // This marker is left at the holder origin; its children are placed with
                    // absolute map coordinates from the resolved approaches.
                    marker = new GameObject(transition.TransitionId);
                    marker.transform.SetParent(holder.transform, false);
                    var wallThickness = PresentationCompiler?.RequiredProfile.WallThickness ?? 1f;
                    foreach (var approach in entranceResolution.SelectedApproaches)
                    {
                        if (string.Equals(
                                transition.BuildingAccess?.BuildingFamily,
                                "TAVERN",
                                StringComparison.Ordinal))
                        {
                            // Maps the approach letter to the facade side the visible door face
                            // sits on; any other letter throws.
                            var facing = approach.Direction switch
                            {
                                "N" => "NegativeZ",
                                "E" => "PositiveX",
                                "S" => "PositiveZ",
                                "W" => "NegativeX",
                                _ => throw new InvalidOperationException(
                                    "BUILDING_ENTRANCE_DIRECTION_UNSUPPORTED:" + approach.Direction),
                            };
                            // An asset id without a '#' gets "#frame:0" added, so a bare symbol
                            // names its first frame.
                            var doorVisual = transition.SourceAssetId.IndexOf('#') >= 0
                                ? transition.SourceAssetId
                                : transition.SourceAssetId + "#frame:0";
                            var doorHeight = PresentationCompiler?.RequiredProfile.DoorHeight ?? 2.5f;
                            CreateVerticalSurfacePlane(
                                marker.transform,
                                transition.TransitionId + ":source-door-face:" + approach.Direction,
                                approach.FacadeX,
                                doorHeight * 0.5f,
                                approach.FacadeY,
                                doorHeight,
                                facing,
                                ResolveMaterial(transition.TransitionId, TransitionMaterial, doorVisual, "INDEX_0_BINARY_CUTOUT"),
                                false,
                                false,
                                SourceForegroundDepthBias);
                        }
                        // Non-tavern buildings get only these invisible trigger proxies, one for
                        // each selected approach.
                        var placement = ArenaBuildingEntranceApproachResolverV01.ResolveProxyPlacement(
                            approach,
                            wallThickness,
                            BuildingEntranceProxyDepth,
                            BuildingEntranceProxyWallSeparation);
                        var proxy = new GameObject(
                            transition.TransitionId + ":interaction-proxy:" + approach.Direction);
                        proxy.transform.SetParent(marker.transform, false);
                        proxy.transform.localPosition = new Vector3(
                            (float)placement.CenterX,
                            1f,
                            (float)placement.CenterY);
                        proxy.transform.localScale = new Vector3(
                            BuildingEntranceProxyWidth,
                            BuildingEntranceProxyHeight,
                            BuildingEntranceProxyDepth);
                        if (placement.RotateQuarterTurn)
                        {
                            // A quarter turn swaps the proxy's width and depth axes for approaches
                            // on the other axis.
                            proxy.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
                        }
                        proxy.AddComponent<BoxCollider>().isTrigger = true;
                        proxy.AddComponent<ArenaBuildingEntranceInteractionProxyV01>().Bind(transition, approach);
                    }
                }
                else if (string.Equals(
                             transition.Kind,
                             "INTERIOR_ENTER",
                             StringComparison.Ordinal)
                         && package.CellRegistry.Single(value =>
                             value.LevelId == transition.LevelId
                             && value.X == transition.X
                             && value.Y == transition.Y)
                             is { Solid: false })
                {
                    marker = new GameObject(transition.TransitionId);
                    marker.transform.SetParent(holder.transform, false);
                    marker.transform.localPosition = new Vector3(
                        transition.X,
                        1f,
                        transition.Y);
                    var trigger = marker.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    trigger.size = new Vector3(0.8f, 2f, 0.8f);
                }
                else
                {
                    var visual = transition.SourceAssetId.IndexOf('#') >= 0
                        ? transition.SourceAssetId
                        : transition.SourceAssetId + "#frame:0";
                    // The visual box is shifted -0.4 in Z from the cell center and loses its
                    // primitive collider; the trigger added next takes its place.
                    marker = CreateBox(
                        holder.transform,
                        transition.TransitionId,
                        transition.LevelId,
                        "TRANSITION",
                        transition.X,
                        1f,
                        transition.Y + ContactTransitionVisualCenterOffset,
                        new Vector3(0.6f, 2f, ContactTransitionVisualDepth),
                        ResolveMaterial(transition.TransitionId, TransitionMaterial, visual, null, false),
                        false);
                    var trigger = marker.AddComponent<BoxCollider>();
                    trigger.isTrigger = true;
                    if (string.Equals(
                        transition.ActivationPolicy,
                        "CONTACT_TRIGGER_ON_ENTER",
                        StringComparison.Ordinal))
                    {
                        // Only contact-on-enter transitions get the offset trigger; the others
                        // keep a trigger of the box's own size.
                        ConfigureContactTransitionTrigger(trigger);
                    }
                }
                var runtimeMarker = marker.AddComponent<ArenaMapTransitionRuntimeV01>();
                // The runtime is given the generated root as its coordinate reference before Bind.
                runtimeMarker.CoordinateMapRoot = parent;
                runtimeMarker.Bind(transition);
                markers.Add(marker);
                runtimeMarkers.Add(runtimeMarker);
            }
            TransitionIds = transitions.Select(value => value.TransitionId).ToArray();
            TransitionKinds = transitions.Select(value => value.Kind).ToArray();
            TransitionDestinationIds = transitions.Select(value => value.DestinationId).ToArray();
            TransitionSourceAssetIds = transitions.Select(value => value.SourceAssetId).ToArray();
            TransitionAuthorities = transitions.Select(value => value.Authority).ToArray();
            TransitionMarkers = markers.ToArray();
            TransitionRuntimes = runtimeMarkers.ToArray();
        }

        /// <summary>
        /// Sizes the trigger of a contact-trigger wall exit in the visual sheet's local space,
        /// offsetting it along the sheet's depth axis and compensating for the sheet's depth scale.
        /// </summary>
        public static void ConfigureContactTransitionTrigger(BoxCollider trigger)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }
            // The trigger's local units are scaled by the transform, so its world depth must be
            // divided by the sheet's Z scale.
            var visualDepth = trigger.transform.localScale.z;
            if (!float.IsFinite(visualDepth) || visualDepth <= 0f)
            {
                throw new InvalidOperationException("CONTACT_TRANSITION_VISUAL_DEPTH_INVALID");
            }

            // -0.525 - (-0.4) = -0.125: the trigger center sits 0.125 world units further toward
            // -Z than the sheet center, which is 0.525 from the cell center.
            const float triggerNorthOfTheGap =
                -0.525f - ContactTransitionVisualCenterOffset;
            // With depth 0.15, -0.125 / 0.15 ≈ -0.833 local, which is -0.125 world.
            trigger.center = new Vector3(
                0f,
                0f,
                triggerNorthOfTheGap / visualDepth);
            // 0.25 / 0.15 ≈ 1.667 local gives a trigger 0.25 world units deep, while X and Y stay
            // the full 0.6 by 2 box.
            trigger.size = new Vector3(
                1f,
                1f,
                ContactTransitionTriggerDepth / visualDepth);
        }

        /// <summary>
        /// Places a thin trigger 0.525 units from the transition cell toward its approach cell,
        /// which must be exactly one cardinal step away and agree with SourceApproachDirection.
        /// </summary>
        public static void ConfigureSpecialWallContactTrigger(
            BoxCollider trigger,
            ArenaNormalizedTransition transition)
        {
            if (trigger == null)
            {
                throw new ArgumentNullException(nameof(trigger));
            }
            if (transition == null)
            {
                throw new ArgumentNullException(nameof(transition));
            }
            // A missing approach coordinate becomes int.MinValue, which gives a delta outside -1
            // to 1 and so no direction.
            var approachX = transition.SourceApproachX ?? int.MinValue;
            var approachY = transition.SourceApproachY ?? int.MinValue;
            var deltaX = approachX - transition.X;
            var deltaY = approachY - transition.Y;
            // Lower Y is N. For example, approach (10,11) for a transition at (10,10) gives deltaY
            // 1 and the direction S.
            var direction = deltaX switch
            {
                0 when deltaY == -1 => "N",
                1 when deltaY == 0 => "E",
                0 when deltaY == 1 => "S",
                -1 when deltaY == 0 => "W",
                _ => "",
            };
            if (!string.Equals(
                    transition.ActivationPolicy,
                    "FORWARD_COLLISION_SPECIAL_WALL",
                    StringComparison.Ordinal)
                || direction.Length == 0
                || !string.Equals(transition.SourceApproachDirection, direction, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "SPECIAL_WALL_CONTACT_METADATA_INVALID:" + transition.TransitionId);
            }
            const float toSpecialWall = 0.525f;
            // For the S example the center is (0,0,0.525) and the size below is (1,2,0.25): thin
            // along the approach axis and a cell wide across it.
            trigger.center = new Vector3(
                deltaX * toSpecialWall,
                0f,
                deltaY * toSpecialWall);
            trigger.size = deltaX == 0
                ? new Vector3(SpecialWallContactTriggerWidth, SpecialWallContactTriggerHeight, ContactTransitionTriggerDepth)
                : new Vector3(ContactTransitionTriggerDepth, SpecialWallContactTriggerHeight, SpecialWallContactTriggerWidth);
        }

        /// <summary>
        /// Creates a fixture billboard for each anchor the compiler can resolve and a small
        /// placeholder box for the rest. It collects the anchors that carry light, yields once per
        /// anchor and sets the anchor arrays only after the loop.
        /// </summary>
        private System.Collections.Generic.IEnumerable<bool> BuildAnchorsIncrementally(
            ArenaNormalizedMapPackage package, Transform parent, string activeLevelId)
        {
            var holder = new GameObject("GENERATED_RUNTIME_ANCHORS");
            holder.transform.SetParent(parent, false);
            var anchors = AllAnchors(package, activeLevelId);
            var markers = new List<GameObject>();
            var localLightTransforms = new List<Transform>();
            var localLightIntensities = new List<int>();
            foreach (var anchor in anchors)
            {
                GameObject marker;
                if (PresentationCompiler != null
                    && PresentationCompiler.TryResolveFixture(anchor.SourceRecordId, out var fixture, out var fixtureMaterial))
                {
                    marker = CreateFixture(holder.transform, anchor, fixture, fixtureMaterial, PresentationCompiler.RequiredProfile);
                    // Counts the fixtures the compiler resolved for this generation.
                    PresentationCompiler.GeneratedFixtureCount++;
                }
                else
                {
                    // Placeholder heights are 1.8 for player starts and 0.35 otherwise, resting on
                    // the ground because the center height is half of each.
                    var markerHeight = anchor.Role == "PLAYER_START" ? 1.8f : 0.35f;
                    var markerPosition = ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityMapLocal(
                        anchor.X,
                        anchor.Y,
                        anchor.SubcellX,
                        anchor.SubcellY,
                        markerHeight * 0.5f);
                    marker = CreateBox(
                        holder.transform,
                        anchor.AnchorId,
                        anchor.LevelId,
                        "ANCHOR",
                        markerPosition.x,
                        markerPosition.y,
                        markerPosition.z,
                        new Vector3(ContactTransitionTriggerDepth, markerHeight, ContactTransitionTriggerDepth),
                        AnchorMaterial,
                        false);
                    // With a compiler present, unresolved anchors are kept but hidden.
                    if (PresentationCompiler != null)
                    {
                        marker.SetActive(false);
                    }
                }
                markers.Add(marker);
                // A null or non-positive intensity is skipped; the pattern is false for null.
                if (anchor.SourceLightIntensity is > 0)
                {
                    localLightTransforms.Add(marker.transform);
                    localLightIntensities.Add(anchor.SourceLightIntensity.Value);
                }
                yield return true;
            }
            GeneratedSourceLocalLightCount = localLightTransforms.Count;
            if (localLightTransforms.Count > 0)
            {
                // The light runtime goes on the generated root, so destroying the root removes it,
                // and it is created only when at least one anchor has light.
                LocalLightRuntime = parent.gameObject.AddComponent<ArenaClassicLocalLightRuntimeV01>();
                LocalLightRuntime.Configure(
                    package.Identity.MapId,
                    localLightTransforms,
                    localLightIntensities);
            }
            AnchorIds = anchors.Select(value => value.AnchorId).ToArray();
            AnchorRoles = anchors.Select(value => value.Role).ToArray();
            AnchorFamilies = anchors.Select(value => value.Family).ToArray();
            AnchorSourceRecordIds = anchors.Select(value => value.SourceRecordId).ToArray();
            AnchorFixtureEligibility = anchors.Select(value => value.FixtureEligible).ToArray();
            AnchorMarkers = markers.ToArray();
        }

        /// <summary>
        /// Returns 1 without properties, 3 when the scale flag is set and 1.5 when only the reduce
        /// flag is set; the scale flag wins, so 0x0044 gives 3.
        /// </summary>
        public static float ResolveSourceFlatDimensionModifier(
            int? sourceFlatProperties)
        {
            if (!sourceFlatProperties.HasValue)
            {
                return 1f;
            }
            const int sourceFlatScaleFlag = 0x0004;
            const int sourceFlatReduceFlag = 0x0040;
            var properties = sourceFlatProperties.Value;
            if ((properties & sourceFlatScaleFlag) != 0)
            {
                return 3f;
            }
            if ((properties & sourceFlatReduceFlag) != 0)
            {
                return 1.5f;
            }
            return 1f;
        }

        /// <summary>
        /// Builds a vertical quad sized from the fixture's pixel dimensions. Its bottom sits at the
        /// source Y offset, turned to a downward shift, and a statue collider is added when the
        /// flags or the fixture call for one.
        /// </summary>
        private static GameObject CreateFixture(
            Transform parent,
            ArenaNormalizedAnchor anchor,
            ArenaPresentationFixtureEntryV01 fixture,
            Material material,
            ArenaMapPresentationProfileV01 profile)
        {
            var marker = GameObject.CreatePrimitive(PrimitiveType.Quad);
            marker.name = anchor.AnchorId;
            marker.transform.SetParent(parent, false);
            var flatModifier = ResolveSourceFlatDimensionModifier(
                anchor.SourceFlatProperties);
            // For example, 64 pixels × 1/128 × modifier 1 = 0.5 units wide; a modifier of 3 makes
            // it 1.5.
            var width = fixture.WidthPixels * profile.UnityUnitsPerOriginalVerticalUnit * flatModifier;
            var height = fixture.HeightPixels * profile.UnityUnitsPerOriginalVerticalUnit * flatModifier;
            // The source offset is negated and converted, so a positive source offset lowers the
            // sprite; the anchor's own offset takes precedence over the fixture's.
            var sourceOffset = -(anchor.SourceYOffsetArenaUnits
                                 ?? fixture.YOffsetArenaUnits)
                               * profile.UnityUnitsPerOriginalVerticalUnit;
            var fixturePosition = ArenaUnityCoordinateBridgeV01.CanonicalCellSubcellToUnityMapLocal(
                anchor.X,
                anchor.Y,
                anchor.SubcellX,
                anchor.SubcellY,
                sourceOffset + height * 0.5f);
            marker.transform.localPosition = fixturePosition;
            marker.transform.localScale = new Vector3(width, height, 1f);
            marker.GetComponent<Renderer>().sharedMaterial = material;
            var generatedCollider = marker.GetComponent<Collider>();
            if (generatedCollider != null)
            {
                // CreatePrimitive adds a MeshCollider to the quad, which is removed here so only
                // the explicit statue collider below can block movement.
                Destroy(generatedCollider);
            }
            // Bit 0x0001 of the anchor's flat properties decides whether a collider is added; the
            // fixture's SourceCollider setting is used only when the anchor has no properties.
            if (anchor.SourceFlatProperties is { } flatProperties
                ? (flatProperties & 0x0001) != 0
                : fixture.SourceCollider)
            {
                var statueCollider = marker.AddComponent<BoxCollider>();
                // In local units: the full sprite width and height, and 0.1 deep because the Z
                // scale is 1.
                statueCollider.size = new Vector3(
                    1f,
                    1f,
                    ContactTransitionTriggerSolidOverlap);
            }
            var billboard = marker.AddComponent<ArenaFixtureBillboardRuntime>();
            billboard.StableFixtureId = anchor.AnchorId;
            billboard.SourceRecordId = anchor.SourceRecordId;
            return marker;
        }

        /// <summary>
        /// Draws each topology edge inside the active level as a line between cell centers, 0.08
        /// above the floor. Edges that touch another level are skipped.
        /// </summary>
        private void BuildTopologyOverlay(ArenaNormalizedMapPackage package, Transform parent, string activeLevelId)
        {
            var holder = new GameObject("GENERATED_TOPOLOGY_OVERLAY");
            holder.transform.SetParent(parent, false);
            var cells = package.CellRegistry
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .ToDictionary(value => value.CellId, StringComparer.Ordinal);
            var vertices = new List<Vector3>(package.TopologyGraph.Edges.Count * 2);
            foreach (var edge in package.TopologyGraph.Edges)
            {
                if (!cells.TryGetValue(edge.FromCellId, out var from)
                    || !cells.TryGetValue(edge.ToCellId, out var to))
                {
                    continue;
                }
                vertices.Add(new Vector3(from.X, BuildingEntranceProxyDepth, from.Y));
                vertices.Add(new Vector3(to.X, BuildingEntranceProxyDepth, to.Y));
            }
            var levelSuffix = string.IsNullOrWhiteSpace(activeLevelId) ? "ALL" : activeLevelId;
            var mesh = new Mesh
            {
                name = "MESH__" + package.Identity.MapId + "__" + levelSuffix + "__TOPOLOGY_OVERLAY_V02",
            };
            // Line indices are simply 0 to n-1, so above 65535 vertices the mesh needs 32-bit
            // indices.
            if (vertices.Count > 65535)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            mesh.SetIndices(Enumerable.Range(0, vertices.Count).ToArray(), MeshTopology.Lines, 0, true);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            holder.AddComponent<MeshRenderer>().sharedMaterial = TopologyMaterial;
        }

        /// <summary>
        /// Draws each collision descriptor of the active level as a square outline 0.92 units wide:
        /// four line segments, eight vertices per descriptor. WALL_SOLID squares are drawn at 1.28
        /// and the others at 0.04.
        /// </summary>
        private void BuildCollisionOverlay(ArenaNormalizedMapPackage package, Transform parent, string activeLevelId)
        {
            var holder = new GameObject("GENERATED_COLLISION_OVERLAY");
            holder.transform.SetParent(parent, false);
            var vertices = new List<Vector3>(package.CollisionDescriptors.Count * 8);
            foreach (var collision in package.CollisionDescriptors.Where(value => activeLevelId == null || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal)))
            {
                var height = collision.Kind == "WALL_SOLID" ? 1.28f : 0.04f;
                var minX = collision.X - 0.46f;
                var maxX = collision.X + 0.46f;
                var minZ = collision.Y - 0.46f;
                var maxZ = collision.Y + 0.46f;
                vertices.Add(new Vector3(minX, height, minZ));
                vertices.Add(new Vector3(maxX, height, minZ));
                vertices.Add(new Vector3(maxX, height, minZ));
                vertices.Add(new Vector3(maxX, height, maxZ));
                vertices.Add(new Vector3(maxX, height, maxZ));
                vertices.Add(new Vector3(minX, height, maxZ));
                vertices.Add(new Vector3(minX, height, maxZ));
                vertices.Add(new Vector3(minX, height, minZ));
            }
            var levelSuffix = string.IsNullOrWhiteSpace(activeLevelId) ? "ALL" : activeLevelId;
            var mesh = new Mesh
            {
                name = "MESH__" + (LoadedPackage?.Identity.MapId ?? "UNRESOLVED") + "__" + levelSuffix + "__COLLISION_OVERLAY_V01",
            };
            mesh.SetVertices(vertices);
            var indices = Enumerable.Range(0, vertices.Count).ToArray();
            mesh.SetIndices(indices, MeshTopology.Lines, 0, true);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = TopologyMaterial;
            // Starts hidden; ToggleCollision shows it through ApplyOverlays.
            renderer.enabled = false;
        }

        /// <summary>
        /// Creates a door leaf that always has a BoxCollider, either a Unity cube or the compiler's
        /// two-sided plane, centered on the door cell with its bottom at the floor.
        /// </summary>
        private GameObject CreateDoorLeaf(
            Transform parent,
            ArenaNormalizedDoor door,
            float height,
            Vector3 scale,
            Material material)
        {
            var sharedMesh = PresentationCompiler?.RequiredAssets.TwoSidedDoorPlaneMesh;
            var leaf = sharedMesh == null
                ? GameObject.CreatePrimitive(PrimitiveType.Cube)
                : CreateMeshObject(door.DoorId, sharedMesh, true);
            leaf.name = door.DoorId;
            leaf.transform.SetParent(parent, false);
            leaf.transform.localPosition = new Vector3(door.X, height * 0.5f, door.Y);
            // East-west doors are turned a quarter turn so the leaf spans the passage in the other
            // direction.
            leaf.transform.localRotation = door.Orientation == "PASSAGE_EAST_WEST"
                ? Quaternion.Euler(0f, 90f, 0f)
                : Quaternion.identity;
            leaf.transform.localScale = scale;
            var renderer = leaf.GetComponent<Renderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            var boxCollider = leaf.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                // A unit-size collider scaled by the leaf's transform matches the door's width,
                // height and depth.
                boxCollider.size = Vector3.one;
            }
            return leaf;
        }

        /// <summary>
        /// Creates a scaled box from the compiler's UV-stable mesh or a Unity cube and assigns
        /// materials. Extra slots get top and bottom overrides when the mesh has at least three
        /// submeshes.
        /// </summary>
        private GameObject CreateBox(Transform parent, string stableId, string levelId, string category, float x, float y, float z, Vector3 scale, Material material, bool keepPrimitiveCollider, Material topMaterial = null, Material bottomMaterial = null)
        {
            var sharedMesh = PresentationCompiler?.RequiredAssets.UvStableBoxMesh;
            var generated = sharedMesh == null
                ? GameObject.CreatePrimitive(PrimitiveType.Cube)
                : CreateMeshObject(stableId, sharedMesh, keepPrimitiveCollider);
            generated.name = stableId;
            generated.transform.SetParent(parent, false);
            generated.transform.localPosition = new Vector3(x, y, z);
            generated.transform.localScale = scale;
            var renderer = generated.GetComponent<Renderer>();
            if (material != null)
            {
                var meshFilter = generated.GetComponent<MeshFilter>();
                if (meshFilter?.sharedMesh != null && meshFilter.sharedMesh.subMeshCount >= 3)
                {
                    // Slot order is sides, top, bottom; a missing top or bottom override falls
                    // back to the side material.
                    renderer.sharedMaterials = new[] { material, topMaterial ?? material, bottomMaterial ?? material };
                }
                else
                {
                    renderer.sharedMaterial = material;
                }
            }
            var boxCollider = generated.GetComponent<BoxCollider>();
            if (!keepPrimitiveCollider && boxCollider != null)
            {
                // Destroy is deferred to the end of the frame, so the removed collider still
                // exists briefly after this returns.
                Destroy(boxCollider);
            }
            return generated;
        }

        /// <summary>
        /// For settlement or wilderness walls whose asset has a known pair, finds the one partner
        /// wall one cardinal step away and swaps in the six-face mesh so each side face shows the
        /// right or left half. No partner leaves the wall unchanged, and more than one throws.
        /// </summary>
        private void ConfigurePairedSettlementGatePresentation(
            ArenaNormalizedMapPackage package,
            GameObject generated,
            ArenaNormalizedSurfaceDescriptor wall,
            Material sourceMaterial)
        {
            if (!(IsSettlementMapFamily(package.Identity.MapFamily)
                  || string.Equals(package.Identity.MapFamily,
                      "WILDERNESS_COMPOSITION_BASE",
                      StringComparison.Ordinal))
                || sourceMaterial == null
                || PresentationCompiler == null)
            {
                return;
            }
            var binding = package.SurfaceBindings.SingleOrDefault(
                value => string.Equals(value.SurfaceBindingId, wall.SurfaceBindingId, StringComparison.Ordinal));
            if (binding == null || !TryResolvePairedGateAsset(
                    binding.SourceAssetId, out var partnerAssetId, out var sourceIsRight))
            {
                return;
            }

            // A partner is on the same level at Manhattan distance 1, with a binding whose source
            // asset equals the expected partner id.
            var partners = package.WallDescriptors.Where(value =>
                    string.Equals(value.LevelId, wall.LevelId, StringComparison.Ordinal)
                    && Math.Abs(value.X - wall.X) + Math.Abs(value.Y - wall.Y) == 1
                    && package.SurfaceBindings.SingleOrDefault(candidate => string.Equals(
                        candidate.SurfaceBindingId,
                        value.SurfaceBindingId,
                        StringComparison.Ordinal))?.SourceAssetId is var symbol
                    && string.Equals(symbol, partnerAssetId, StringComparison.Ordinal))
                .ToArray();
            if (partners.Length == 0)
            {
                return;
            }
            if (partners.Length != 1)
            {
                throw new InvalidOperationException(
                    "SETTLEMENT_GATE_PAIR_IS_AMBIGUOUS:" + wall.SurfaceId);
            }
            var partner = partners[0];
            var partnerBinding = package.SurfaceBindings.Single(
                value => string.Equals(value.SurfaceBindingId, partner.SurfaceBindingId, StringComparison.Ordinal));
            var partnerMaterial = PresentationCompiler.RequiredAssets
                .ResolveMaterial(partnerBinding.TextureIdentity, partnerBinding.TransparencyMode).Material;
            if (partnerMaterial == null)
            {
                throw new InvalidOperationException(
                    "SETTLEMENT_GATE_PARTNER_MATERIAL_REQUIRED:" + partner.SurfaceId);
            }
            // Picks which of the two materials is the right half and which the left, based on
            // which member of the pair this wall is.
            var rightMaterial = sourceIsRight ? sourceMaterial : partnerMaterial;
            var leftMaterial = sourceIsRight ? partnerMaterial : sourceMaterial;
            var materials = Enumerable.Repeat(sourceMaterial, 6).ToArray();
            // Slots follow PairedGateFaceBoxMesh: 0 +Z, 1 -Z, 2 -X, 3 +X. A partner along X
            // recolors the Z faces, and a partner along Z recolors the X faces.
            if (partner.X != wall.X)
            {
                // For example, wall X=5, partner X=4 and sourceIsRight: slot 0 shows the source
                // material and slot 1 the partner's.
                materials[0] = wall.X > partner.X ? rightMaterial : leftMaterial;
                materials[1] = wall.X < partner.X ? rightMaterial : leftMaterial;
            }
            else
            {
                materials[2] = wall.Y > partner.Y ? rightMaterial : leftMaterial;
                materials[3] = wall.Y < partner.Y ? rightMaterial : leftMaterial;
            }
            var meshFilter = generated.GetComponent<MeshFilter>()
                             ?? throw new InvalidOperationException(
                                 "SETTLEMENT_GATE_MESH_FILTER_REQUIRED:" + wall.SurfaceId);
            var renderer = generated.GetComponent<MeshRenderer>()
                           ?? throw new InvalidOperationException(
                               "SETTLEMENT_GATE_RENDERER_REQUIRED:" + wall.SurfaceId);
            meshFilter.sharedMesh = PairedGateFaceBoxMesh;
            renderer.sharedMaterials = materials;
        }

        /// <summary>
        /// Looks up a fixed, case-sensitive table of ten paired asset ids, giving the counterpart
        /// and whether the given id is the right-hand one. An unknown id returns false with an
        /// empty partner.
        /// </summary>
        private static bool TryResolvePairedGateAsset(
            string sourceAssetId,
            out string partnerAssetId,
            out bool sourceIsRight)
        {
            (partnerAssetId, sourceIsRight) = sourceAssetId switch
            {
                "DRGT.IMG" => ("DLGT.IMG", true),
                "DLGT.IMG" => ("DRGT.IMG", false),
                "DRGTD.IMG" => ("DLGTD.IMG", true),
                "DLGTD.IMG" => ("DRGTD.IMG", false),
                "T_DRGT.IMG" => ("T_DLGT.IMG", true),
                "T_DLGT.IMG" => ("T_DRGT.IMG", false),
                "TZDRGT.IMG" => ("TZDLGT.IMG", true),
                "TZDLGT.IMG" => ("TZDRGT.IMG", false),
                "XDRGTD.IMG" => ("XDLGTD.IMG", true),
                "XDLGTD.IMG" => ("XDRGTD.IMG", false),
                _ => ("", false),
            };
            return partnerAssetId.Length != 0;
        }

        /// <summary>
        /// Shared unit cube with 24 vertices, one four-vertex face per submesh in the order +Z, -Z,
        /// -X, +X, top, bottom, so each face can take its own material.
        /// </summary>
        public static Mesh PairedGateFaceBoxMesh
        {
            get
            {
                if (pairedGateFaceBoxMesh != null)
                {
                    return pairedGateFaceBoxMesh;
                }
                var mesh = new Mesh
                {
                    name = "ARENA_PAIRED_GATE_SIX_FACE_BOX_V01",
                    vertices = new[]
                    {
                        // front +Z
                        new Vector3(-.5f, -.5f, .5f), new Vector3(.5f, -.5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(-.5f, .5f, .5f),
                        // back -Z
                        new Vector3(.5f, -.5f, -.5f), new Vector3(-.5f, -.5f, -.5f), new Vector3(-.5f, .5f, -.5f), new Vector3(.5f, .5f, -.5f),
                        // left -X
                        new Vector3(-.5f, -.5f, -.5f), new Vector3(-.5f, -.5f, .5f), new Vector3(-.5f, .5f, .5f), new Vector3(-.5f, .5f, -.5f),
                        // right +X
                        new Vector3(.5f, -.5f, .5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, .5f, -.5f), new Vector3(.5f, .5f, .5f),
                        // top +Y
                        new Vector3(-.5f, .5f, .5f), new Vector3(.5f, .5f, .5f), new Vector3(.5f, .5f, -.5f), new Vector3(-.5f, .5f, -.5f),
                        // bottom -Y
                        new Vector3(-.5f, -.5f, -.5f), new Vector3(.5f, -.5f, -.5f), new Vector3(.5f, -.5f, .5f), new Vector3(-.5f, -.5f, .5f),
                    },
                };
                var faceUv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                var mirroredFaceUv = new[] { new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0f) };
                var preservedSideUv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                // The four side faces use plain UVs; the top uses rotated UVs and the bottom a
                // different vertex ordering.
                mesh.uv = faceUv.Concat(faceUv)
                    .Concat(faceUv)
                    .Concat(faceUv)
                    .Concat(mirroredFaceUv)
                    .Concat(preservedSideUv)
                    .ToArray();
                mesh.subMeshCount = 6;
                for (var face = 0; face < 6; face++)
                {
                    mesh.SetTriangles(new[] { face * 4, face * 4 + 2, face * 4 + 1, face * 4, face * 4 + 3, face * 4 + 2 }, face);
                }
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                pairedGateFaceBoxMesh = mesh;
                return mesh;
            }
        }

        /// <summary>
        /// Creates one upper wall block from the side-only mesh, with no collider.
        /// </summary>
        private GameObject CreateMap2UpperSideWallBlock(
            Transform parent,
            string stableId,
            float x,
            float y,
            float z,
            Vector3 scale,
            Material material)
        {
            var generated = CreateMeshObject(stableId, Map2SideOnlyRenderMesh, false);
            generated.transform.SetParent(parent, false);
            generated.transform.localPosition = new Vector3(x, y, z);
            generated.transform.localScale = scale;
            if (material != null)
            {
                generated.GetComponent<Renderer>().sharedMaterial = material;
            }
            return generated;
        }

        /// <summary>
        /// Shared unit cube with only the four vertical sides in a single submesh, so stacked
        /// blocks leave no top or bottom faces.
        /// </summary>
        public static Mesh Map2SideOnlyRenderMesh
        {
            get
            {
                if (map2SideOnlyRenderMesh != null) return map2SideOnlyRenderMesh;
                var mesh = new Mesh { name = "ARENA_MAP2_UPPER_SIDE_ONLY_RENDER_MESH_V01" };
                // Four closed-cube sides only; no top or bottom quads.
                mesh.vertices = new[] {
                    new Vector3(-.5f,-.5f,.5f), new Vector3(.5f,-.5f,.5f), new Vector3(.5f,.5f,.5f), new Vector3(-.5f,.5f,.5f),
                    new Vector3(.5f,-.5f,-.5f), new Vector3(-.5f,-.5f,-.5f), new Vector3(-.5f,.5f,-.5f), new Vector3(.5f,.5f,-.5f),
                    new Vector3(-.5f,-.5f,-.5f), new Vector3(-.5f,-.5f,.5f), new Vector3(-.5f,.5f,.5f), new Vector3(-.5f,.5f,-.5f),
                    new Vector3(.5f,-.5f,.5f), new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(.5f,.5f,.5f),
                };
                mesh.uv = Enumerable.Range(0, 4).SelectMany(_ => new[] {
                    new Vector2(0f,0f), new Vector2(1f,0f), new Vector2(1f,1f), new Vector2(0f,1f) }).ToArray();
                mesh.triangles = Enumerable.Range(0, 4).SelectMany(face => new[] {
                    face*4, face*4+2, face*4+1, face*4, face*4+3, face*4+2 }).ToArray();
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                map2SideOnlyRenderMesh = mesh;
                return mesh;
            }
        }

        /// <summary>
        /// Places a vertical plane either on one cell edge, moved half a cell toward the facing and
        /// turned to face it, or across the cell diagonally at ±45°, optionally pushed further
        /// outward. Its collider is a thin box.
        /// </summary>
        private GameObject CreateVerticalSurfacePlane(Transform parent, string stableId, float x, float y, float z, float height, string facingOrHandedness, Material material, bool colliderEnabled, bool diagonal, float outwardDepthBias = 0f)
        {
            var sharedMesh = PresentationCompiler?.RequiredAssets.TwoSidedDoorPlaneMesh
                             ?? GetFallbackTwoSidedPlaneMesh();
            var generated = CreateMeshObject(stableId, sharedMesh, colliderEnabled);
            generated.transform.SetParent(parent, false);
            generated.transform.localPosition = new Vector3(x, y, z);
            // A diagonal runs corner to corner, so its width is √2 ≈ 1.414.
            var horizontalSpan = diagonal
                ? Mathf.Sqrt(2f)
                : 1f;
            generated.transform.localScale = new Vector3(
                horizontalSpan,
                height,
                1f);
            if (diagonal)
            {
                generated.transform.localRotation = facingOrHandedness == "RightDiagonal"
                    ? Quaternion.Euler(0f, -45f, 0f)
                    : Quaternion.Euler(0f, 45f, 0f);
            }
            else
            {
                Vector3 outwardOffset;
                float yaw;
                switch (facingOrHandedness)
                {
                    // Each facing sets the half-cell offset toward that edge and the yaw that
                    // turns the plane onto it.
                    case "NegativeX":
                        (outwardOffset, yaw) = (new Vector3(-0.5f, 0f, 0f), 90f);
                        break;
                    case "PositiveZ":
                        (outwardOffset, yaw) = (new Vector3(0f, 0f, 0.5f), 180f);
                        break;
                    case "PositiveX":
                        (outwardOffset, yaw) = (new Vector3(0.5f, 0f, 0f), -90f);
                        break;
                    case "NegativeZ":
                        (outwardOffset, yaw) = (new Vector3(0f, 0f, -0.5f), 0f);
                        break;
                    default:
                        throw new InvalidOperationException(
                            "SOURCE_EDGE_FACING_UNRESOLVED:" + facingOrHandedness);
                }
                generated.transform.localPosition += outwardOffset;
                if (outwardDepthBias > 0f)
                {
                    // For example, a bias of 1/256 moves a NegativeX plane to x - 0.5039.
                    generated.transform.localPosition += outwardOffset.normalized * outwardDepthBias;
                }
                generated.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            }
            var renderer = generated.GetComponent<Renderer>();
            if (material != null)
            {
                renderer.sharedMaterial = material;
            }
            var boxCollider = generated.GetComponent<BoxCollider>();
            if (boxCollider != null)
            {
                // Diagonal colliders are (√2 - 0.05)/√2 ≈ 0.9646 of the width, 0.05 shorter in
                // world units. Their depth is 0.05 against 0.02 for edges, in units of the Z scale
                // of 1.
                var diagonalCollider = diagonal
                    ? (Mathf.Sqrt(2f) - 0.05f) / Mathf.Sqrt(2f)
                    : 1f;
                boxCollider.size = new Vector3(
                    diagonalCollider,
                    1f,
                    diagonal ? 0.05f : 0.02f);
                if (!diagonal && outwardDepthBias > 0f)
                {
                    // Moves the collider along local Z by the same bias, in addition to the
                    // plane's outward move.
                    boxCollider.center += new Vector3(0f, 0f, outwardDepthBias);
                }
            }
            return generated;
        }

        /// <summary>
        /// Stretches a raised edge's collider down to y=0 while keeping its top. With base 1.0 and
        /// height 2.5, extra = 0.4, center y -0.2 and size 1.4, so the bottom reaches 2.25 - 0.9 ×
        /// 2.5 = 0.
        /// </summary>
        private static void ExtendRaisedSolidEdgeColliderToFloor(
            GameObject edgeSurface,
            float wallBase,
            float wallHeight)
        {
            var collider = edgeSurface.GetComponent<BoxCollider>();
            if (collider == null || wallBase <= 0f || wallHeight <= 0f)
            {
                return;
            }
            var extraRelativeHeight = wallBase / wallHeight;
            collider.center = new Vector3(
                collider.center.x,
                -extraRelativeHeight * 0.5f,
                collider.center.z);
            collider.size = new Vector3(
                collider.size.x,
                collider.size.y + extraRelativeHeight,
                collider.size.z);
        }

        /// <summary>
        /// Shared plane made of two quads at the same positions with opposite winding, so it
        /// renders from both sides.
        /// </summary>
        private static Mesh GetFallbackTwoSidedPlaneMesh()
        {
            if (fallbackTwoSidedPlaneMesh != null)
            {
                return fallbackTwoSidedPlaneMesh;
            }
            var mesh = new Mesh { name = "ARENA_RUNTIME_TWO_SIDED_VIEWER_RELATIVE_PLANE" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
            };
            mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            fallbackTwoSidedPlaneMesh = mesh;
            return mesh;
        }

        /// <summary>
        /// Creates a named object with the given shared mesh and a renderer, adding a BoxCollider
        /// only when requested.
        /// </summary>
        private static GameObject CreateMeshObject(string name, Mesh mesh, bool addBoxCollider)
        {
            var generated = new GameObject(name);
            generated.AddComponent<MeshFilter>().sharedMesh = mesh;
            generated.AddComponent<MeshRenderer>();
            if (addBoxCollider)
            {
                generated.AddComponent<BoxCollider>();
            }
            return generated;
        }

        /// <summary>
        /// Texture for a ceiling, chosen in order: the surface binding with the ceiling's id, a
        /// non-default BindingState in upper case (with "#frame:0" added when it has no '#'), a
        /// fixed texture for one map id, and otherwise null.
        /// </summary>
        private string ResolveCeilingTextureIdentity(ArenaNormalizedCeilingDescriptor ceiling)
        {
            if (surfaceBindingById.TryGetValue(ceiling.SurfaceId, out var binding)
                && !string.IsNullOrWhiteSpace(binding.TextureIdentity))
            {
                return binding.TextureIdentity;
            }
            if (!string.IsNullOrWhiteSpace(ceiling.BindingState)
                && !string.Equals(ceiling.BindingState, "UNRESOLVED_OR_DEFAULT", StringComparison.Ordinal))
            {
                var symbol = ceiling.BindingState.ToUpperInvariant();
                return symbol.Contains("#", StringComparison.Ordinal) ? symbol : symbol + "#frame:0";
            }
            return string.Equals(LoadedPackage?.Identity.MapId,
                    "ARENA-MAP-STARTING-DUNGEON-0001",
                    StringComparison.Ordinal)
                ? "FLOORA.SET#frame:0"
                : null;
        }

        private static bool IsSettlementMapFamily(string mapFamily)
            => string.Equals(mapFamily, "SETTLEMENT_CITY", StringComparison.Ordinal)
               || string.Equals(mapFamily, "SETTLEMENT_TOWN", StringComparison.Ordinal)
               || string.Equals(mapFamily, "SETTLEMENT_VILLAGE", StringComparison.Ordinal);

        /// <summary>
        /// Repeats the ceiling texture once per cell by scaling the UVs of a cloned mesh. The
        /// shared box mesh is not changed, and texture wrap is set to Repeat.
        /// </summary>
        private static void ApplyCeilingCellRepeat(
            GameObject generatedCeiling,
            int levelWidth,
            int levelHeight)
        {
            if (levelWidth <= 0 || levelHeight <= 0)
            {
                throw new InvalidOperationException("Ceiling repeat dimensions must be positive.");
            }
            var meshFilter = generatedCeiling.GetComponent<MeshFilter>()
                             ?? throw new InvalidOperationException("Generated ceiling has no mesh filter.");
            var source = meshFilter.sharedMesh
                         ?? throw new InvalidOperationException("Generated ceiling has no mesh.");
            var sourceUvs = source.uv;
            if (sourceUvs.Length != source.vertexCount)
            {
                throw new InvalidOperationException("Generated ceiling mesh has no complete UV channel.");
            }
            // The clone keeps the shared mesh used by other boxes unchanged; a 64 × 64 level gets
            // UVs from 0 to 64.
            var repeated = UnityEngine.Object.Instantiate(source);
            repeated.name = source.name + "__ARENA_CELL_REPEAT";
            var repeatedUvs = new Vector2[sourceUvs.Length];
            for (var index = 0; index < sourceUvs.Length; index++)
            {
                repeatedUvs[index] = new Vector2(
                    sourceUvs[index].x * levelWidth,
                    sourceUvs[index].y * levelHeight);
            }
            repeated.uv = repeatedUvs;
            meshFilter.sharedMesh = repeated;
            var renderer = generatedCeiling.GetComponent<Renderer>()
                           ?? throw new InvalidOperationException("Generated ceiling has no renderer.");
            foreach (var material in renderer.sharedMaterials)
            {
                if (material == null)
                {
                    continue;
                }
                var texture = material.mainTexture;
                if (texture != null)
                {
                    // The wrap mode belongs to the texture object, so every material that shares
                    // this texture also repeats.
                    texture.wrapMode = TextureWrapMode.Repeat;
                }
            }
        }

        /// <summary>
        /// Resolves a material in this order: catalog entry by stable id, the compiler's source
        /// material for the binding's texture and transparency, catalog entry by texture, legacy
        /// material, then the diagnostic material. It counts resolved and unresolved renderers
        /// along the way.
        /// </summary>
        private Material ResolveMaterial(
            string stableReferenceId,
            Material legacyMaterial,
            string textureIdentity = null,
            string transparencyMode = null,
            bool allowConfiguredDefault = false)
        {
            var resolvedTextureIdentity = textureIdentity ?? "";
            var resolvedTransparencyMode = transparencyMode ?? "";
            if (ClassicOriginalBindingCatalog != null
                && ClassicOriginalBindingCatalog.TryResolve(stableReferenceId, out var explicitEntry)
                && explicitEntry.Material != null)
            {
                GeneratedClassicOriginalResolvedRendererCount++;
                return explicitEntry.Material;
            }
            if (PresentationCompiler != null && LoadedPackage != null)
            {
                // A surface binding with the same id replaces the texture and transparency hints
                // passed in.
                if (surfaceBindingById.TryGetValue(stableReferenceId, out var surfaceBinding))
                {
                    resolvedTextureIdentity = surfaceBinding.TextureIdentity;
                    resolvedTransparencyMode = surfaceBinding.TransparencyMode;
                }
                if (!string.IsNullOrWhiteSpace(resolvedTextureIdentity)
                    && !string.IsNullOrWhiteSpace(resolvedTransparencyMode)
                    && PresentationCompiler.RequiredAssets.TryResolveMaterial(
                        resolvedTextureIdentity,
                        resolvedTransparencyMode,
                        out var sourceMaterial)
                    && sourceMaterial.Material != null)
                {
                    GeneratedClassicOriginalResolvedRendererCount++;
                    return sourceMaterial.Material;
                }
                // With a compiler, a known texture with no material stops generation instead of
                // falling back.
                if (!string.IsNullOrWhiteSpace(resolvedTextureIdentity))
                {
                    GeneratedClassicOriginalUnresolvedRendererCount++;
                    throw new InvalidOperationException(
                        "SOURCE_PRESENTATION_MATERIAL_REQUIRED:" + LoadedPackage.Identity.MapId
                        + ":" + stableReferenceId + ":" + resolvedTextureIdentity + ":" + resolvedTransparencyMode);
                }
            }
            if (!string.IsNullOrWhiteSpace(resolvedTextureIdentity)
                && ClassicOriginalBindingCatalog != null
                && ClassicOriginalBindingCatalog.TryResolveTextureIdentity(
                    resolvedTextureIdentity,
                    out var textureEntry)
                && textureEntry.Material != null)
            {
                GeneratedClassicOriginalResolvedRendererCount++;
                return textureEntry.Material;
            }
            // Without a catalog the legacy material is returned and nothing is counted.
            if (ClassicOriginalBindingCatalog == null)
            {
                return legacyMaterial;
            }
            if (allowConfiguredDefault && legacyMaterial != null)
            {
                GeneratedClassicOriginalResolvedRendererCount++;
                return legacyMaterial;
            }
            // With a catalog but no match, the unresolved count rises and the diagnostic material
            // is returned with an error logged, or the call throws when none is assigned.
            GeneratedClassicOriginalUnresolvedRendererCount++;
            if (UnresolvedClassicOriginalMaterial == null)
            {
                throw new InvalidOperationException(
                    "CLASSIC_ORIGINAL binding '" + stableReferenceId
                    + "' is unresolved and no explicit diagnostic material is assigned.");
            }
            Debug.LogError("UNRESOLVED_EXPLICIT CLASSIC_ORIGINAL binding '" + stableReferenceId + "'.");
            return UnresolvedClassicOriginalMaterial;
        }

        /// <summary>
        /// True when the binding's texture starts with one of six listed prefixes, ignoring case;
        /// an unknown binding id gives false.
        /// </summary>
        private bool IsPalaceFacadeBinding(string surfaceBindingId)
        {
            if (!surfaceBindingById.TryGetValue(surfaceBindingId, out var binding))
            {
                return false;
            }

            return binding.TextureIdentity.StartsWith("TBK01PAL.IMG#", StringComparison.OrdinalIgnoreCase)
                   || binding.TextureIdentity.StartsWith("TBK02PAL.IMG#", StringComparison.OrdinalIgnoreCase)
                   || binding.TextureIdentity.StartsWith("BK01PALD.IMG#", StringComparison.OrdinalIgnoreCase)
                   || binding.TextureIdentity.StartsWith("BK02PALD.IMG#", StringComparison.OrdinalIgnoreCase)
                   || binding.TextureIdentity.StartsWith("BK01PAL.IMG#", StringComparison.OrdinalIgnoreCase)
                   || binding.TextureIdentity.StartsWith("BK02PAL.IMG#", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts a resolved renderer when a catalog is present and rejects a null override
        /// material.
        /// </summary>
        private Material ResolvePresentationOverrideMaterial(Material material)
        {
            if (ClassicOriginalBindingCatalog != null)
            {
                GeneratedClassicOriginalResolvedRendererCount++;
            }
            if (material == null)
            {
                throw new InvalidOperationException("A mandatory presentation override material is missing.");
            }
            return material;
        }

        /// <summary>
        /// Tries the binding's texture in binary cutout form. For liquid chasms a failure returns
        /// null, which skips the layer; otherwise it falls back to ResolveMaterial, which may
        /// throw.
        /// </summary>
        private Material ResolveChasmWallLayerMaterial(
            string surfaceBindingId,
            Material legacyMaterial,
            bool requireCutout)
        {
            if (PresentationCompiler != null && LoadedPackage != null)
            {
                surfaceBindingById.TryGetValue(surfaceBindingId, out var binding);
                if (binding != null
                    && PresentationCompiler.RequiredAssets.TryResolveMaterial(
                        binding.TextureIdentity,
                        "INDEX_0_BINARY_CUTOUT",
                        out var sourceMaterial)
                    && sourceMaterial.Material != null)
                {
                    GeneratedClassicOriginalResolvedRendererCount++;
                    return sourceMaterial.Material;
                }
                if (requireCutout)
                {
                    return null;
                }
            }
            return ResolveMaterial(surfaceBindingId, legacyMaterial);
        }

        /// <summary>
        /// Attaches rain and snow variants to one renderer material slot when the binding's texture
        /// has counterparts. It does nothing without a compiler, package, binding or counterparts,
        /// or when the slot is out of range.
        /// </summary>
        private void BindWeatherSurface(GameObject generated, string surfaceBindingId, int materialSlot)
        {
            if (PresentationCompiler == null || LoadedPackage == null)
            {
                return;
            }
            surfaceBindingById.TryGetValue(surfaceBindingId, out var binding);
            if (binding == null || !ArenaWeatherSurfaceRuntimeV01.TryResolveCounterparts(
                    binding.TextureIdentity, out var rainSymbol, out var snowSymbol))
            {
                return;
            }
            var assets = PresentationCompiler.RequiredAssets;
            var normalEntry = assets.ResolveMaterial(binding.TextureIdentity, binding.TransparencyMode);
            // An empty counterpart symbol reuses the normal material for that weather.
            var rainEntry = string.IsNullOrEmpty(rainSymbol)
                ? normalEntry
                : assets.ResolveMaterial(rainSymbol, binding.TransparencyMode);
            var snowEntry = string.IsNullOrEmpty(snowSymbol)
                ? normalEntry
                : assets.ResolveMaterial(snowSymbol, binding.TransparencyMode);
            var renderer = generated.GetComponent<Renderer>();
            if (renderer == null || materialSlot >= renderer.sharedMaterials.Length)
            {
                return;
            }
            // One runtime component per object collects every bound slot, so binding slots 0 and 1
            // reuses the same component.
            var runtime = generated.GetComponent<ArenaWeatherSurfaceRuntimeV01>()
                          ?? generated.AddComponent<ArenaWeatherSurfaceRuntimeV01>();
            runtime.BindSlot(
                materialSlot,
                binding.TextureIdentity,
                rainSymbol,
                snowSymbol,
                normalEntry.Material ?? throw new InvalidOperationException("WEATHER_SURFACE_NORMAL_MATERIAL_REQUIRED"),
                rainEntry.Material ?? throw new InvalidOperationException("WEATHER_SURFACE_RAIN_MATERIAL_REQUIRED"),
                snowEntry.Material ?? throw new InvalidOperationException("WEATHER_SURFACE_SNOW_MATERIAL_REQUIRED"));
        }

        /// <summary>
        /// Adds a gate runtime to walls whose asset the wilderness runtime recognizes: settlement
        /// gates lead out to the wilderness, and wilderness return gates lead back. Other map
        /// families and assets are left unchanged.
        /// </summary>
        private static void BindWildernessGate(
            ArenaNormalizedMapPackage package,
            GameObject generated,
            ArenaNormalizedSurfaceDescriptor wall)
        {
            var binding = package.SurfaceBindings.SingleOrDefault(
                value => string.Equals(value.SurfaceBindingId, wall.SurfaceBindingId, StringComparison.Ordinal));
            if (binding == null)
            {
                return;
            }
            var isSettlement = IsSettlementMapFamily(package.Identity.MapFamily);
            var isWilderness = string.Equals(
                package.Identity.MapFamily,
                "WILDERNESS_COMPOSITION_BASE",
                StringComparison.Ordinal);
            var isGate = isSettlement
                ? ArenaWildernessProductRuntimeV01.IsSettlementGateAssetId(binding.SourceAssetId)
                : isWilderness && ArenaWildernessProductRuntimeV01.IsWildernessReturnGateAssetId(binding.SourceAssetId);
            if (!isGate)
            {
                return;
            }
            generated.AddComponent<ArenaWildernessGateRuntimeV01>().Bind(
                package.Identity.MapId,
                wall.LevelId,
                wall.X,
                wall.Y,
                binding.SourceAssetId,
                isSettlement
                    ? ArenaWildernessGateDirectionV01.SettlementToWilderness
                    : ArenaWildernessGateDirectionV01.WildernessToSettlement,
                "ACD.UNPACKED.EXE_SHA256_212423C1_SOURCE_GATE_ASSET;ORIGINAL_ARENA_BEHAVIOR_MAPLOGIC_CITY_GATE_TRANSITION;SOURCE_MAP_FAMILY");
        }

        /// <summary>
        /// Anchors in a fixed order: player start, monster, NPC, item, loot, quest, trigger. This
        /// order defines the anchor indices used by the Anchor arrays.
        /// </summary>
        private static IReadOnlyList<ArenaNormalizedAnchor> AllAnchors(
            ArenaNormalizedMapPackage package,
            string activeLevelId = null)
        {
            return package.PlayerStartAnchors
                .Concat(package.MonsterSpawnAnchors)
                .Concat(package.NpcAnchors)
                .Concat(package.ItemAnchors)
                .Concat(package.LootAnchors)
                .Concat(package.QuestAnchors)
                .Concat(package.TriggerAnchors)
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .ToArray();
        }

        /// <summary>
        /// Lists every id the generation is expected to produce for the active scope, ending with a
        /// collision overlay id. Diagnostics use it for uniqueness and object counts.
        /// </summary>
        private static string[] AllStableIds(
            ArenaNormalizedMapPackage package,
            string activeLevelId,
            bool includePhysicalCeilings)
        {
            var cellIds = package.CellRegistry
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .Select(value => value.CellId)
                .ToHashSet(StringComparer.Ordinal);
            IEnumerable<string> ceilingIds = includePhysicalCeilings
                ? package.CeilingDescriptors
                    .Where(value => activeLevelId == null
                        || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                    .Select(value => value.SurfaceId)
                : Enumerable.Empty<string>();
            return package.FloorDescriptors
                .Where(value => activeLevelId == null
                    || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                .Select(value => value.SurfaceId)
                .Concat(package.WallDescriptors
                    .Where(value => activeLevelId == null
                        || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                    .Select(value => value.SurfaceId))
                .Concat(ceilingIds)
                .Concat(package.DoorDescriptors
                    .Where(value => activeLevelId == null
                        || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                    .Select(value => value.DoorId))
                .Concat(package.LevelTransitions
                    .Where(value => activeLevelId == null
                        || string.Equals(value.LevelId, activeLevelId, StringComparison.Ordinal))
                    .Select(value => value.TransitionId))
                .Concat(AllAnchors(package, activeLevelId).Select(value => value.AnchorId))
                .Concat(package.TopologyGraph.Edges
                    .Where(value => cellIds.Contains(value.FromCellId) && cellIds.Contains(value.ToCellId))
                    .Select(value => value.EdgeId))
                .Append(activeLevelId == null
                    ? package.Identity.MapId + "--COLLISION-OVERLAY-V01"
                    : package.Identity.MapId + "--" + activeLevelId + "--COLLISION-OVERLAY-V01")
                .ToArray();
        }

        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x)
                   && !float.IsInfinity(value.x)
                   && !float.IsNaN(value.y)
                   && !float.IsInfinity(value.y)
                   && !float.IsNaN(value.z)
                   && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Counts only submeshes with triangle topology, so line overlays add nothing; an index
        /// count of 36 gives 12.
        /// </summary>
        private static int TriangleCount(Mesh mesh)
        {
            if (mesh == null)
            {
                return 0;
            }
            var count = 0;
            for (var subMesh = 0; subMesh < mesh.subMeshCount; subMesh++)
            {
                if (mesh.GetTopology(subMesh) == MeshTopology.Triangles)
                {
                    count += (int)mesh.GetIndexCount(subMesh) / 3;
                }
            }
            return count;
        }

        /// <summary>
        /// UTF-8 bytes of the text, hashed with SHA-256 and written as 64 lowercase hex characters,
        /// the same form ResolvePackageSha256 accepts.
        /// </summary>
        private static string Sha256Text(string value)
        {
            using var sha = SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (var item in bytes)
            {
                builder.Append(item.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Resolves the normalized package identity. Without JSON, a well-formed
        /// supplied digest is required and used as is; with JSON, any supplied
        /// digest must be well formed and match the digest of that JSON.
        /// </summary>
        private static string ResolvePackageSha256(
            string packageJson,
            string precomputedPackageSha256)
        {
            var supplied = precomputedPackageSha256 ?? string.Empty;
            // Uppercase hex or any other length is not well formed.
            var suppliedIsWellFormed = supplied.Length == 64
                                       && supplied.All(value =>
                                           (value >= 'a' && value <= 'f')
                                           || (value >= '0' && value <= '9'));
            if (string.IsNullOrWhiteSpace(packageJson))
            {
                if (!suppliedIsWellFormed)
                {
                    throw new InvalidOperationException(
                        "NORMALIZED_PACKAGE_JSON_OR_VERIFIED_SHA256_REQUIRED");
                }
                return supplied;
            }

            var computed = Sha256Text(packageJson);
            // A blank digest is ignored when JSON is present; a supplied one must match the
            // computed digest exactly.
            if (supplied.Length != 0
                && (!suppliedIsWellFormed
                    || !string.Equals(supplied, computed, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "NORMALIZED_PACKAGE_SHA256_MISMATCH");
            }
            return computed;
        }
    }
}
