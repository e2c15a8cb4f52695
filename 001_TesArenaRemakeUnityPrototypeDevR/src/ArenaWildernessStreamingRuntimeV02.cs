/*
 * Streams the wilderness around the player. A background task compiles every block template from
 * the streaming source into plain vertex and index arrays, and the main thread turns those arrays
 * into Unity meshes a few at a time within a per-frame time budget. BindActiveWindow records the
 * window map and the absolute block the player stands in, and marks matrices and colliders dirty.
 * Update then rebuilds per-template instance matrices for blocks within the visual radius and
 * MeshCollider proxies for blocks within the collision radius. LateUpdate frustum-culls each
 * instance and draws the survivors with GPU instancing, one submesh material at a time. Configure
 * must run first; it resets all owned state and starts a new compile generation.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Only one instance is allowed per GameObject. The component owns meshes, collider proxies and
    /// a collision-root child, and destroys all of them in ResetOwnedState and OnDestroy.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaWildernessStreamingRuntimeV02 : MonoBehaviour
    {
        /// <summary>
        /// Configure rejects any source whose own RuntimeId differs from this value.
        /// </summary>
        public const string RuntimeId = "ARENA_WILDERNESS_STREAMING_RUNTIME_V02";
        /// <summary>
        /// Half-width, in blocks, of the square drawn around the player block. The square is
        /// clamped to the 0..63 grid, so it covers at most 65 by 65 blocks, minus the window's own
        /// 2x2.
        /// </summary>
        public const int VisualRadiusBlocks = 32;
        /// <summary>
        /// Half-width of the collider square. A radius of 2 gives a 5x5 area, so at most 25 proxies
        /// exist at once, and fewer near grid edges or where the active window owns blocks.
        /// </summary>
        public const int CollisionRadiusBlocks = 2;
        /// <summary>
        /// Upper bound on matrices in one Graphics.DrawMeshInstanced call. It also sizes the
        /// scratch buffer, and RebuildVisualMatrices splits instance lists into batches no larger
        /// than this.
        /// </summary>
        public const int MaximumMatricesPerDraw = 1023;
        /// <summary>
        /// Elapsed time is checked only after a template has been materialized. At least one
        /// template is therefore built per frame, and a large template can overrun the budget.
        /// </summary>
        public const double MainThreadPreparationBudgetMilliseconds = 2.0;
        public const string CollisionRootName = "ARENA_WILDERNESS_STREAMING_COLLISION_ROOT_V02";
        /// <summary>
        /// Moves through NOT_CONFIGURED, COMPILING_GEOMETRY, APPLYING_GEOMETRY and PASS. It becomes
        /// "FAILED:" plus the exception message when compiling or materializing throws.
        /// </summary>
        public string Result = "NOT_CONFIGURED";
        public string LocationId = "";
        /// <summary>
        /// PreparedTemplateCount mirrors templates.Count after each materialized template and is
        /// reset to 0 by ResetOwnedState.
        /// </summary>
        public int PreparedTemplateCount;
        public int VisibleBlockCount;
        /// <summary>
        /// RenderedBlockCount, CulledBlockCount and InstancedDrawCount are zeroed and recounted on
        /// every LateUpdate that reaches the draw loop.
        /// </summary>
        public int RenderedBlockCount;
        public int CulledBlockCount;
        public int InstancedDrawCount;
        public int CollisionProxyCount;
        public int GeometryFailureCount;
        /// <summary>
        /// These recenter counters grow by one on every rebuild, and ResetOwnedState does not zero
        /// them.
        /// </summary>
        public long VisualRecenterCount;
        public long CollisionRecenterCount;
        /// <summary>
        /// True only when all 70 templates have been materialized. ApplyStreamingUnderlay waits for
        /// this before switching the horizon to streaming mode.
        /// </summary>
        public bool ContinuousCoverageReady => PreparedTemplateCount == 70;
        private ArenaWildernessStreamingSourceV02 source;
        private ArenaPresentationAssetCatalogV01 assets;
        /// <summary>
        /// Set by Configure. It is nulled once its result has been taken in
        /// AdvanceGeometryPreparation, or when ResetOwnedState abandons it.
        /// </summary>
        private Task<GeometryCatalogPlan> geometryTask;
        /// <summary>
        /// Incremented by each Configure and passed into the compile. Any plan whose Generation
        /// differs from the current value is dropped instead of queued.
        /// </summary>
        private long geometryGeneration;
        /// <summary>
        /// Compiled plans that still have to become Meshes on the main thread. Each frame drains
        /// them until the time budget is spent.
        /// </summary>
        private readonly Queue<TemplateGeometryPlan> pendingTemplates = new Queue<TemplateGeometryPlan>();
        /// <summary>
        /// Keyed by template id. This dictionary owns the visual and collision meshes, which are
        /// destroyed when an id is replaced or state is reset.
        /// </summary>
        private readonly Dictionary<int, RuntimeTemplate> templates = new Dictionary<int, RuntimeTemplate>();
        /// <summary>
        /// For each template id, world matrices split into arrays of at most 1023. The dictionary
        /// is rebuilt from scratch whenever matricesDirty is set.
        /// </summary>
        private readonly Dictionary<int, List<Matrix4x4[]>> matricesByTemplate = new Dictionary<int, List<Matrix4x4[]>>();
        /// <summary>
        /// Keyed by absolute block coordinates in the 64x64 grid, so a proxy survives a recenter
        /// when its block stays inside the collider square.
        /// </summary>
        private readonly Dictionary<Vector2Int, GameObject> collisionProxies = new Dictionary<Vector2Int, GameObject>();
        /// <summary>
        /// The cache key pairs a surface key with weather. LateUpdate normalizes weather to NORMAL,
        /// RAIN or SNOW, so each surface has at most three entries.
        /// </summary>
        private readonly Dictionary<(SurfaceMaterialKey Key, string Weather), Material> materialCache = new Dictionary<(SurfaceMaterialKey, string), Material>();
        private readonly Plane[] frustumPlanes = new Plane[6];
        /// <summary>
        /// Reused for every batch. Only the first visibleCount entries written in that pass are
        /// drawn.
        /// </summary>
        private readonly Matrix4x4[] visibleMatrixScratch = new Matrix4x4[MaximumMatricesPerDraw];
        private Transform collisionRoot;
        private Transform activeMapRoot;
        private string activeMapId = "";
        /// <summary>
        /// int.MinValue marks an unbound window. No parsed window or player block equals it, so the
        /// first valid bind always registers as a change.
        /// </summary>
        private int activeWindowBlockX = int.MinValue;
        private int activeWindowBlockY = int.MinValue;
        /// <summary>
        /// Player block fields hold absolute grid coordinates (window origin plus the local block),
        /// not coordinates inside the window.
        /// </summary>
        private int playerBlockX = int.MinValue;
        private int playerBlockY = int.MinValue;
        /// <summary>
        /// Instance id of the bound map root. It detects a replaced root even when the map id and
        /// block are unchanged.
        /// </summary>
        private int activeRootInstanceId;
        /// <summary>
        /// The dirty flags are set by BindActiveWindow and by each materialized template, and
        /// cleared at the start of the matching rebuild.
        /// </summary>
        private bool matricesDirty;
        private bool collidersDirty;
        private bool streamingUnderlayApplied;

        /// <summary>
        /// Every argument and the source contract are validated before any state changes, so a
        /// Configure that throws leaves the previous configuration running.
        /// </summary>
        public void Configure(ArenaWildernessStreamingSourceV02 streamingSource, ArenaPresentationAssetCatalogV01 presentationAssets, ArenaMapPresentationProfileV01 presentationProfile)
        {
            if (streamingSource == null) throw new ArgumentNullException(nameof(streamingSource));
            if (presentationAssets == null) throw new ArgumentNullException(nameof(presentationAssets));
            if (presentationProfile == null) throw new ArgumentNullException(nameof(presentationProfile));
            // The source must report PASS, match this RuntimeId, and carry a passing composition
            // with exactly 70 templates. ContinuousCoverageReady and the PASS result both depend
            // on that count.
            if (streamingSource.Result != "PASS" || streamingSource.RuntimeId != RuntimeId || streamingSource.Composition.Result != "PASS" || streamingSource.Composition.Templates.Count != 70)
                throw new InvalidOperationException("WILDERNESS_STREAMING_SOURCE_CONTRACT_INVALID");
            presentationProfile.ValidateRequired();
            if (presentationAssets.UvStableBoxMesh == null || presentationAssets.TwoSidedDoorPlaneMesh == null || presentationAssets.WaterMaterial == null || presentationAssets.DryChasmMaterial == null)
                throw new InvalidOperationException("WILDERNESS_STREAMING_PRESENTATION_ASSETS_INCOMPLETE");
            // Destroys meshes and proxies from any earlier configuration and abandons its compile
            // task before the new source is stored.
            ResetOwnedState();
            source = streamingSource;
            assets = presentationAssets;
            LocationId = streamingSource.LocationId;
            Result = "COMPILING_GEOMETRY";
            // The local copy is what the task closure captures. A later Configure that bumps the
            // field cannot change the generation this task reports.
            var generation = ++geometryGeneration;
            // Profile values and the fixture list are copied into new records on the main thread.
            // The worker then reads these records rather than the catalog and profile objects.
            var snapshot = PresentationSnapshot.Capture(presentationAssets, presentationProfile);
            // Compiles on the thread pool. The result is only read in AdvanceGeometryPreparation,
            // after the task reports IsCompleted.
            geometryTask = Task.Run(() => GeometryCompiler.Compile(generation, streamingSource, snapshot));
        }

        /// <summary>
        /// Records which window map and block the player is in. It only sets flags; the actual
        /// rebuilding happens in the next Update.
        /// </summary>
        public void BindActiveWindow(string mapId, ArenaPoint2 playerPoint, Transform mapRoot)
        {
            // The bind is dropped when there is no configured source or no root, when the map id
            // does not parse, or when the id belongs to another location.
            if (source == null || mapRoot == null || !ArenaWildernessProductRuntimeV01.TryParseMapId(mapId, out var locationId, out var windowX, out var windowY) || !string.Equals(locationId, source.LocationId, StringComparison.Ordinal))
            {
                // Clearing happens only if something was bound, so repeated invalid binds do no
                // work. Materialized templates are kept for a later valid bind.
                if (activeMapId.Length != 0)
                {
                    activeMapId = "";
                    activeMapRoot = null;
                    activeWindowBlockX = activeWindowBlockY = playerBlockX = playerBlockY = int.MinValue;
                    matricesByTemplate.Clear();
                    ClearCollisionProxies();
                    VisibleBlockCount = 0;
                }
                return;
            }
            var rootId = mapRoot.GetInstanceID();
            // Each block spans 8192 point units, and flooring keeps negative points in the right
            // block. For example, -1 maps to -1, 8191 to 0 and 16384 to 2.
            var nextPlayerBlockX = FloorDiv(playerPoint.X, 8192);
            var nextPlayerBlockY = FloorDiv(playerPoint.Y, 8192);
            // Converts to an absolute grid block. With windowX = 10 and a player X of 16500, the
            // local block is 2 and the absolute block is 12.
            var nextAbsoluteX = windowX + nextPlayerBlockX;
            var nextAbsoluteY = windowY + nextPlayerBlockY;
            // Any difference counts as a change: map id, window origin, absolute player block or
            // root object. Binding the same values every frame therefore triggers no rebuild.
            var changed = !string.Equals(activeMapId, mapId, StringComparison.Ordinal) || activeWindowBlockX != windowX || activeWindowBlockY != windowY || playerBlockX != nextAbsoluteX || playerBlockY != nextAbsoluteY || activeRootInstanceId != rootId;
            activeMapId = mapId;
            activeMapRoot = mapRoot;
            activeWindowBlockX = windowX;
            activeWindowBlockY = windowY;
            playerBlockX = nextAbsoluteX;
            playerBlockY = nextAbsoluteY;
            activeRootInstanceId = rootId;
            if (changed)
            {
                matricesDirty = true;
                collidersDirty = true;
                // A new map or root may own a different horizon, so the underlay is applied again
                // after any change.
                streamingUnderlayApplied = false;
            }
        }

        /// <summary>
        /// Geometry advances first so that templates materialized this frame are already in the
        /// dictionary when the dirty rebuilds run.
        /// </summary>
        private void Update()
        {
            AdvanceGeometryPreparation();
            // Without a bound root or a source, only collider proxies are removed. LateUpdate
            // skips drawing on the same condition.
            if (activeMapRoot == null || source == null)
            {
                if (collisionProxies.Count != 0) ClearCollisionProxies();
                return;
            }
            // Matrices and colliders are rebuilt at most once per frame, however many binds or
            // templates set the flags.
            if (matricesDirty) RebuildVisualMatrices();
            if (collidersDirty) RebuildCollisionProxies();
            ApplyStreamingUnderlay();
        }

        /// <summary>
        /// Runs after Update in the same frame, so the matrices drawn reflect any rebind or
        /// template handled there.
        /// </summary>
        private void LateUpdate()
        {
            if (activeMapRoot == null || source == null || templates.Count == 0 || matricesByTemplate.Count == 0)
                return;
            // Culling and drawing use only Camera.main. The camera argument to DrawMeshInstanced
            // limits the draw to that camera.
            var camera = Camera.main;
            if (camera == null) return;
            GeometryUtility.CalculateFrustumPlanes(camera, frustumPlanes);
            RenderedBlockCount = CulledBlockCount = InstancedDrawCount = 0;
            var weather = ArenaMapEnvironmentRuntimeV01.ActiveOwner?.ActiveWeatherSurfaceState ?? "NORMAL";
            // Any other weather state falls back to NORMAL, which keeps material cache keys to
            // three weather values.
            if (weather != "RAIN" && weather != "SNOW") weather = "NORMAL";
            foreach (var (templateId, transforms) in matricesByTemplate)
            {
                if (!templates.TryGetValue(templateId, out var template)) continue;
                foreach (var batch in transforms)
                {
                    var visibleCount = 0;
                    foreach (var matrix in batch)
                    {
                        // Each instance is tested by transforming the template mesh's local bounds
                        // into world space. Culled instances are counted and never copied into the
                        // scratch buffer.
                        if (!GeometryUtility.TestPlanesAABB(frustumPlanes, TransformBounds(template.VisualMesh.bounds, matrix))) { CulledBlockCount++; continue; }
                        visibleMatrixScratch[visibleCount++] = matrix;
                    }
                    if (visibleCount == 0) continue;
                    RenderedBlockCount += visibleCount;
                    // Each non-empty batch issues one draw per submesh. A template with 3
                    // materials and 2 visible batches costs 6 draw calls.
                    for (var subMesh = 0; subMesh < template.MaterialKeys.Length; subMesh++)
                    {
                        var material = ResolveMaterial(template.MaterialKeys[subMesh], weather);
                        // Shadows are neither cast nor received and light probes are off. The draw
                        // renders on this GameObject's layer, with no property block.
                        Graphics.DrawMeshInstanced(template.VisualMesh, subMesh, material, visibleMatrixScratch, visibleCount, null, ShadowCastingMode.Off, false, gameObject.layer, camera, LightProbeUsage.Off, null);
                        InstancedDrawCount++;
                    }
                }
            }
        }

        /// <summary>
        /// Computes a world-space AABB for a box under an arbitrary matrix. Each world axis extent
        /// is the sum of the absolute components of the three transformed half-axes. For example, a
        /// 90-degree turn about Y swaps the x and z extents.
        /// </summary>
        private static Bounds TransformBounds(Bounds localBounds, Matrix4x4 matrix)
        {
            var center = matrix.MultiplyPoint3x4(localBounds.center);
            var extents = localBounds.extents;
            var x = matrix.MultiplyVector(new Vector3(extents.x, 0, 0));
            var y = matrix.MultiplyVector(new Vector3(0, extents.y, 0));
            var z = matrix.MultiplyVector(new Vector3(0, 0, extents.z));
            var transformedExtents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            // Bounds takes a full size, so the half extents are doubled.
            return new Bounds(center, transformedExtents * 2f);
        }

        /// <summary>
        /// Takes a finished compile result when one is available, then materializes queued
        /// templates until the queue is empty or the frame budget is spent.
        /// </summary>
        private void AdvanceGeometryPreparation()
        {
            if (geometryTask != null && geometryTask.IsCompleted)
            {
                // The field is cleared before the result is read, so a faulted task is reported
                // exactly once and not retried every frame.
                var completed = geometryTask;
                geometryTask = null;
                try
                {
                    // GetResult rethrows the task's original exception instead of an
                    // AggregateException, so the failure message holds the compiler's own text.
                    var plan = completed.GetAwaiter().GetResult();
                    // A plan from an older Configure is dropped without being queued.
                    if (plan.Generation != geometryGeneration) return;
                    foreach (var template in plan.Templates) pendingTemplates.Enqueue(template);
                    Result = "APPLYING_GEOMETRY";
                }
                catch (Exception exception)
                {
                    GeometryFailureCount++;
                    Result = "FAILED:" + exception.Message;
                    Debug.LogError("WILDERNESS_STREAMING_GEOMETRY_FAILED:" + exception);
                    return;
                }
            }
            if (pendingTemplates.Count == 0) return;
            var start = Stopwatch.GetTimestamp();
            // The budget check comes after each template. At least one template is therefore
            // materialized per call whenever the queue is non-empty.
            while (pendingTemplates.Count != 0)
            {
                var plan = pendingTemplates.Dequeue();
                try
                {
                    var template = Materialize(plan);
                    // Replacing an id destroys the previous meshes before the new template takes
                    // the slot, so no orphaned Mesh remains.
                    if (templates.TryGetValue(plan.TemplateId, out var previous)) DestroyRuntimeTemplate(previous);
                    templates[plan.TemplateId] = template;
                    PreparedTemplateCount = templates.Count;
                    // Each new template can fill blocks that were skipped earlier because it was
                    // missing, so both rebuilds are requested.
                    matricesDirty = true;
                    collidersDirty = true;
                }
                catch (Exception exception)
                {
                    GeometryFailureCount++;
                    Result = "FAILED:" + exception.Message;
                    Debug.LogError($"WILDERNESS_STREAMING_TEMPLATE_{plan.TemplateId:D3}_FAILED:" + exception);
                    // One failed template stops the rest. PASS is then unreachable until the next
                    // Configure.
                    pendingTemplates.Clear();
                    return;
                }
                // Converts ticks to milliseconds. At a frequency of 10,000,000, a difference of
                // 25,000 ticks is 2.5 ms, which meets the 2 ms budget and ends this frame's work.
                var elapsed = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
                if (elapsed >= MainThreadPreparationBudgetMilliseconds) break;
            }
            // PASS requires an empty queue, no outstanding task and all 70 templates in place.
            if (pendingTemplates.Count == 0 && geometryTask == null && PreparedTemplateCount == 70) Result = "PASS";
        }

        /// <summary>
        /// Builds the Unity meshes on the main thread. Visual parts become submeshes in the same
        /// order as the material keys stored with the template.
        /// </summary>
        private RuntimeTemplate Materialize(TemplateGeometryPlan plan)
        {
            var visualMesh = new Mesh
            {
                name = $"ARENA_WILDERNESS_STREAMING_VISUAL_TEMPLATE_{plan.TemplateId:D3}_V02",
                indexFormat = plan.Vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16
            };
            visualMesh.vertices = plan.Vertices;
            visualMesh.normals = plan.Normals;
            visualMesh.uv = plan.Uvs;
            // The submesh count must be set before indices are assigned. Bounds are skipped per
            // part (false) and computed once afterwards.
            visualMesh.subMeshCount = plan.Parts.Length;
            for (var part = 0; part < plan.Parts.Length; part++)
                visualMesh.SetIndices(plan.Parts[part].Triangles, MeshTopology.Triangles, part, false);
            visualMesh.RecalculateBounds();
            // Initializer assignments run in the order written. The index format and vertices are
            // therefore in place before the triangles that index them are assigned.
            var collisionMesh = new Mesh
            {
                name = $"ARENA_WILDERNESS_STREAMING_COLLISION_TEMPLATE_{plan.TemplateId:D3}_V02",
                indexFormat = plan.CollisionVertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16,
                vertices = plan.CollisionVertices,
                triangles = plan.CollisionTriangles
            };
            collisionMesh.RecalculateBounds();
            return new RuntimeTemplate(plan.TemplateId, visualMesh, collisionMesh, plan.Parts.Select(value => value.MaterialKey).ToArray());
        }

        /// <summary>
        /// Rebuilds the whole matrix set from scratch. The old set is cleared first, so an early
        /// return leaves nothing to draw.
        /// </summary>
        private void RebuildVisualMatrices()
        {
            matricesDirty = false;
            matricesByTemplate.Clear();
            VisibleBlockCount = 0;
            if (source == null || activeMapRoot == null) return;
            var pending = new Dictionary<int, List<Matrix4x4>>();
            // Clamps the square to the grid. With playerBlockX = 5, columns 0..37 are scanned.
            var minAbsoluteX = Math.Max(0, playerBlockX - VisualRadiusBlocks);
            var maxAbsoluteX = Math.Min(63, playerBlockX + VisualRadiusBlocks);
            var minAbsoluteY = Math.Max(0, playerBlockY - VisualRadiusBlocks);
            var maxAbsoluteY = Math.Min(63, playerBlockY + VisualRadiusBlocks);
            var rootMatrix = activeMapRoot.localToWorldMatrix;
            for (var absoluteY = minAbsoluteY; absoluteY <= maxAbsoluteY; absoluteY++)
            for (var absoluteX = minAbsoluteX; absoluteX <= maxAbsoluteX; absoluteX++)
            {
                // The active window's 2x2 blocks get no streamed instance.
                if (IsOwnedByActiveWindow(absoluteX, absoluteY)) continue;
                // The template grid is row-major with 64 entries per row.
                var templateId = source.Composition.TemplateGrid.TemplateIds[absoluteY * 64 + absoluteX];
                // Blocks whose template is not yet materialized are skipped. The template's
                // arrival sets matricesDirty, so they are filled in on a later rebuild.
                if (!templates.ContainsKey(templateId)) continue;
                if (!pending.TryGetValue(templateId, out var transforms))
                {
                    transforms = new List<Matrix4x4>();
                    pending.Add(templateId, transforms);
                }
                // Each block is 64 local units wide, measured from the window origin. Absolute
                // block 12 in a window starting at 10 sits at local x = 128.
                var localOffset = new Vector3((absoluteX - activeWindowBlockX) * 64, 0, (absoluteY - activeWindowBlockY) * 64);
                // The root's transform is baked in at rebuild time. Moving the root without a
                // rebind or a new template does not refresh these matrices.
                transforms.Add(rootMatrix * Matrix4x4.Translate(localOffset));
                VisibleBlockCount++;
            }
            foreach (var (templateId, matrices) in pending)
            {
                var batches = new List<Matrix4x4[]>();
                // Splits each template's list into arrays of at most 1023. For example, 2500
                // matrices become batches of 1023, 1023 and 454.
                for (var offset = 0; offset < matrices.Count; offset += MaximumMatricesPerDraw)
                {
                    var count = Math.Min(MaximumMatricesPerDraw, matrices.Count - offset);
                    var batch = new Matrix4x4[count];
                    matrices.CopyTo(offset, batch, 0, count);
                    batches.Add(batch);
                }
                matricesByTemplate[templateId] = batches;
            }
            VisualRecenterCount++;
        }

        /// <summary>
        /// Reconciles proxies with the 5x5 block square around the player. Proxies still inside are
        /// reused, missing ones are created and those outside are destroyed.
        /// </summary>
        private void RebuildCollisionProxies()
        {
            collidersDirty = false;
            if (source == null || activeMapRoot == null) { ClearCollisionProxies(); return; }
            // The collision root is realigned to the map root on every rebuild, so proxies can use
            // the same local offsets as the visual instances.
            EnsureCollisionRoot(activeMapRoot);
            var desired = new HashSet<Vector2Int>();
            // This range is not clamped, so grid bounds and window ownership are checked per block
            // inside the loop.
            for (var absoluteY = playerBlockY - CollisionRadiusBlocks; absoluteY <= playerBlockY + CollisionRadiusBlocks; absoluteY++)
            for (var absoluteX = playerBlockX - CollisionRadiusBlocks; absoluteX <= playerBlockX + CollisionRadiusBlocks; absoluteX++)
            {
                if (absoluteX < 0 || absoluteY < 0 || absoluteX >= 64 || absoluteY >= 64 || IsOwnedByActiveWindow(absoluteX, absoluteY)) continue;
                var templateId = source.Composition.TemplateGrid.TemplateIds[absoluteY * 64 + absoluteX];
                if (!templates.TryGetValue(templateId, out var template)) continue;
                var key = new Vector2Int(absoluteX, absoluteY);
                desired.Add(key);
                // The null check catches proxies destroyed outside this component, since destroyed
                // Unity objects compare equal to null.
                if (!collisionProxies.TryGetValue(key, out var proxy) || proxy == null)
                {
                    proxy = new GameObject($"WILDERNESS_STREAM_COLLIDER_BX{absoluteX:D2}_BY{absoluteY:D2}");
                    proxy.transform.SetParent(collisionRoot, false);
                    var collider = proxy.AddComponent<MeshCollider>();
                    collider.sharedMesh = template.CollisionMesh;
                    collider.convex = false;
                    collisionProxies[key] = proxy;
                }
                else
                {
                    var collider = proxy.GetComponent<MeshCollider>();
                    // A reused proxy may sit on a block whose template was replaced, so its
                    // collider mesh is swapped if it differs.
                    if (collider.sharedMesh != template.CollisionMesh) collider.sharedMesh = template.CollisionMesh;
                }
                // Uses the same 64-unit offset from the window origin as RebuildVisualMatrices.
                proxy.transform.localPosition = new Vector3((absoluteX - activeWindowBlockX) * 64, 0, (absoluteY - activeWindowBlockY) * 64);
                proxy.transform.localRotation = Quaternion.identity;
                proxy.transform.localScale = Vector3.one;
            }
            // Keys are copied to an array first because the dictionary is modified inside the
            // loop.
            foreach (var key in collisionProxies.Keys.Where(value => !desired.Contains(value)).ToArray())
            {
                DestroyOwned(collisionProxies[key]);
                collisionProxies.Remove(key);
            }
            CollisionProxyCount = collisionProxies.Count;
            CollisionRecenterCount++;
        }

        /// <summary>
        /// Creates the collision root as a child of this object on first use. Each call copies the
        /// map root's world position and rotation, and puts its lossy scale into the local scale.
        /// </summary>
        private void EnsureCollisionRoot(Transform mapRoot)
        {
            if (collisionRoot == null)
            {
                var root = new GameObject(CollisionRootName);
                root.transform.SetParent(transform, false);
                collisionRoot = root.transform;
            }
            collisionRoot.SetPositionAndRotation(mapRoot.position, mapRoot.rotation);
            collisionRoot.localScale = mapRoot.lossyScale;
        }

        /// <summary>
        /// True for the 2x2 blocks starting at the window origin. A window at (10, 20) owns x
        /// 10..11 and y 20..21.
        /// </summary>
        private bool IsOwnedByActiveWindow(int blockX, int blockY)
            => blockX >= activeWindowBlockX && blockX <= activeWindowBlockX + 1 && blockY >= activeWindowBlockY && blockY <= activeWindowBlockY + 1;

        /// <summary>
        /// Material lookup for one surface key under one weather, cached per pair. The cached !=
        /// null check refetches when a cached material has been destroyed.
        /// </summary>
        private Material ResolveMaterial(SurfaceMaterialKey key, string weather)
        {
            if (assets == null) throw new InvalidOperationException("WILDERNESS_STREAMING_ASSET_CATALOG_REQUIRED");
            var cacheKey = (key, weather);
            if (materialCache.TryGetValue(cacheKey, out var cached) && cached != null) return cached;
            Material material;
            // Water and dry chasm use their single catalog materials whatever the weather.
            if (key.Kind == SurfaceMaterialKey.WaterKind) material = assets.WaterMaterial ?? throw new InvalidOperationException("WILDERNESS_STREAMING_WATER_MATERIAL_REQUIRED");
            else if (key.Kind == SurfaceMaterialKey.DryChasmKind) material = assets.DryChasmMaterial ?? throw new InvalidOperationException("WILDERNESS_STREAMING_DRY_CHASM_MATERIAL_REQUIRED");
            else
            {
                var identity = key.TextureIdentity;
                // Under rain or snow, a texture with a registered counterpart swaps to it. A
                // missing or empty counterpart keeps the normal texture.
                if (weather != "NORMAL" && ArenaWeatherSurfaceRuntimeV01.TryResolveCounterparts(identity, out var rain, out var snow))
                {
                    var counterpart = weather == "RAIN" ? rain : snow;
                    if (!string.IsNullOrEmpty(counterpart)) identity = counterpart;
                }
                material = assets.ResolveMaterial(identity, key.TransparencyMode).Material ?? throw new InvalidOperationException("WILDERNESS_STREAMING_MATERIAL_REQUIRED:" + identity);
            }
            // Instancing is switched on for the resolved material itself, as DrawMeshInstanced
            // requires. That is the material object returned by the catalog.
            material.enableInstancing = true;
            materialCache[cacheKey] = material;
            return material;
        }

        /// <summary>
        /// Switches the outdoor horizon to streaming mode once per bind change. It waits until all
        /// templates exist and the active horizon belongs to the bound map, and retries every
        /// Update until then.
        /// </summary>
        private void ApplyStreamingUnderlay()
        {
            if (streamingUnderlayApplied || !ContinuousCoverageReady || activeMapRoot == null) return;
            var horizon = ArenaMapEnvironmentRuntimeV01.ActiveOwner?.OutdoorHorizon;
            if (horizon == null || !string.Equals(horizon.MapId, activeMapId, StringComparison.Ordinal)) return;
            horizon.SetStreamingUnderlay(true);
            streamingUnderlayApplied = true;
        }

        /// <summary>
        /// Destroys every live proxy and empties the dictionary. Destroyed entries are skipped by
        /// the null check.
        /// </summary>
        private void ClearCollisionProxies()
        {
            foreach (var proxy in collisionProxies.Values) if (proxy != null) DestroyOwned(proxy);
            collisionProxies.Clear();
            CollisionProxyCount = 0;
        }

        /// <summary>
        /// Returns the component to its unconfigured state and destroys the meshes and proxies it
        /// owns. It is shared by Configure and OnDestroy.
        /// </summary>
        private void ResetOwnedState()
        {
            // The abandoned task keeps running. This continuation reads Exception if it faults, so
            // the failure counts as observed.
            if (geometryTask != null) geometryTask.ContinueWith(value => _ = value.Exception, TaskContinuationOptions.OnlyOnFaulted);
            geometryTask = null;
            pendingTemplates.Clear();
            foreach (var template in templates.Values) DestroyRuntimeTemplate(template);
            templates.Clear();
            matricesByTemplate.Clear();
            materialCache.Clear();
            ClearCollisionProxies();
            PreparedTemplateCount = VisibleBlockCount = RenderedBlockCount = CulledBlockCount = InstancedDrawCount = GeometryFailureCount = 0;
            activeMapId = "";
            activeMapRoot = null;
            activeWindowBlockX = activeWindowBlockY = playerBlockX = playerBlockY = int.MinValue;
            activeRootInstanceId = 0;
            // Nothing is bound afterwards, so both dirty flags start false until the next
            // BindActiveWindow.
            matricesDirty = collidersDirty = false;
            streamingUnderlayApplied = false;
        }

        /// <summary>
        /// Each template owns two meshes, and both are destroyed together.
        /// </summary>
        private void DestroyRuntimeTemplate(RuntimeTemplate template)
        {
            DestroyOwned(template.VisualMesh);
            DestroyOwned(template.CollisionMesh);
        }

        /// <summary>
        /// Owned state goes first; the collision root is destroyed after its proxies.
        /// </summary>
        private void OnDestroy()
        {
            ResetOwnedState();
            if (collisionRoot != null) DestroyOwned(collisionRoot.gameObject);
            collisionRoot = null;
        }

        /// <summary>
        /// Uses floating-point floor so negative values round down. -8193 / 8192 is about -1.0001,
        /// which floors to -2.
        /// </summary>
        private static int FloorDiv(int value, int divisor) => checked((int)Math.Floor((double)value / divisor));

        /// <summary>
        /// Null-safe wrapper. Object.Destroy takes effect after the current update loop, not
        /// immediately.
        /// </summary>
        private static void DestroyOwned(UnityEngine.Object value)
        {
            if (value == null) return;
            Destroy(value);
        }

        /// <summary>
        /// Index i of MaterialKeys is the material for submesh i of VisualMesh.
        /// </summary>
        private sealed record RuntimeTemplate(int TemplateId, Mesh VisualMesh, Mesh CollisionMesh, SurfaceMaterialKey[] MaterialKeys);
        /// <summary>
        /// Generation ties a compiled catalog to the Configure call that started it.
        /// </summary>
        private sealed record GeometryCatalogPlan(long Generation, TemplateGeometryPlan[] Templates);
        private sealed record TemplateGeometryPlan(int TemplateId, Vector3[] Vertices, Vector3[] Normals, Vector2[] Uvs, VisualPartPlan[] Parts, Vector3[] CollisionVertices, int[] CollisionTriangles);
        private sealed record VisualPartPlan(SurfaceMaterialKey MaterialKey, int[] Triangles);
        /// <summary>
        /// A record struct with value equality. It keys both the material cache and the
        /// per-material triangle lists, so equal keys share one submesh and one material. CATALOG
        /// keys carry a texture identity; WATER and DRY_CHASM keys carry an empty identity.
        /// </summary>
        private readonly record struct SurfaceMaterialKey(string Kind, string TextureIdentity, string TransparencyMode)
        {
            public const string CatalogKind = "CATALOG";
            public const string WaterKind = "WATER";
            public const string DryChasmKind = "DRY_CHASM";
        }
        private sealed record FixtureSnapshot(string SourceRecordPrefix, string TextureIdentity, int WidthPixels, int HeightPixels, int YOffsetArenaUnits, bool SourceCollider);
        /// <summary>
        /// Immutable copy of the profile values and fixture list that the background compiler
        /// reads.
        /// </summary>
        private sealed record PresentationSnapshot(float VerticalUnit, float FloorThickness, float FloorToCeilingHeight, float WallThickness, FixtureSnapshot[] Fixtures)
        {
            public static PresentationSnapshot Capture(ArenaPresentationAssetCatalogV01 catalog, ArenaMapPresentationProfileV01 profile)
                => new PresentationSnapshot(
                    profile.UnityUnitsPerOriginalVerticalUnit,
                    profile.FloorThickness,
                    profile.FloorToCeilingHeight,
                    profile.WallThickness,
                    catalog.Fixtures.Select(value => new FixtureSnapshot(value.SourceRecordPrefix, value.TextureIdentity, value.WidthPixels, value.HeightPixels, value.YOffsetArenaUnits, value.SourceCollider)).ToArray());
        }

        /// <summary>
        /// Runs on the worker thread and produces only plain arrays. Mesh objects are created later
        /// by Materialize.
        /// </summary>
        private static class GeometryCompiler
        {
            private const string WildernessMapFamily = "WILDERNESS_COMPOSITION_BASE";
            public static GeometryCatalogPlan Compile(long generation, ArenaWildernessStreamingSourceV02 source, PresentationSnapshot presentation)
            {
                // The climate ceiling is scaled by the vertical unit. A non-finite or non-positive
                // result, such as a height of 0, falls back to the profile's floor-to-ceiling
                // height.
                var ceilingHeight = source.ClimateInfo.Ceiling.Height * presentation.VerticalUnit;
                if (!float.IsFinite(ceilingHeight) || ceilingHeight <= 0) ceilingHeight = presentation.FloorToCeilingHeight;
                // Templates are compiled in ascending id order, so they are queued and
                // materialized in that order.
                var templates = source.Composition.Templates.OrderBy(value => value.TemplateId).Select(value => CompileTemplate(value, source.ClimateInfo, presentation, ceilingHeight)).ToArray();
                return new GeometryCatalogPlan(generation, templates);
            }

            /// <summary>
            /// Builds one 64x64-cell template from its three word planes: floor, MAP1 and MAP2. The
            /// output is a visual mesh split by material plus a single collision mesh.
            /// </summary>
            private static TemplateGeometryPlan CompileTemplate(ArenaWildernessStreamingTemplateSourceV02 template, InfMetadata info, PresentationSnapshot presentation, float ceilingHeight)
            {
                // Exactly three planes are required. Single also throws if any of indices 0, 1 or
                // 2 is missing or repeated.
                if (template.Planes.Count != 3) throw new InvalidOperationException("WILDERNESS_STREAMING_TEMPLATE_PLANE_COUNT_INVALID");
                var floor = template.Planes.Single(value => value.PlaneIndex == 0).Words;
                var map1 = template.Planes.Single(value => value.PlaneIndex == 1).Words;
                var upper = template.Planes.Single(value => value.PlaneIndex == 2).Words;
                // Each distinct word is resolved once, and the per-cell loops below look it up.
                var floorReferences = floor.Distinct().ToDictionary(value => value, value => LayerReferenceResolver.ResolveValue(0, "FLOR", value, 1, info));
                var map1References = map1.Distinct().ToDictionary(value => value, value => LayerReferenceResolver.ResolveValue(0, "MAP1", value, 1, info));
                var upperReferences = upper.Distinct().ToDictionary(value => value, value => LayerReferenceResolver.ResolveValue(0, "MAP2", value, 1, info));
                var visual = new VisualGeometryBuilder();
                var collision = new CollisionGeometryBuilder();
                // One cell per entry of the 64x64 floor plane, in row-major order.
                var floorCells = new FloorCell[4096];
                for (var index = 0; index < floorCells.Length; index++)
                {
                    var reference = floorReferences[floor[index]];
                    var chasmUnits = ArenaNormalizedMapImporterV02.ResolveChasmElevationArenaUnits(WildernessMapFamily, reference.Kind);
                    var top = chasmUnits * presentation.VerticalUnit;
                    // Chasm kinds resolve to a lowered top; all other kinds give the importer's
                    // elevation for their kind.
                    floorCells[index] = new FloorCell(ResolveFloorMaterial(reference), top, reference.Kind);
                }
                // Merged floors and their step sides are added before the per-cell walls and
                // fixtures.
                AddGreedyFloors(visual, collision, floorCells, presentation.FloorThickness);
                for (var y = 0; y < 64; y++)
                for (var x = 0; x < 64; x++)
                {
                    var index = y * 64 + x;
                    var map1Reference = map1References[map1[index]];
                    AddMap1Geometry(visual, collision, map1Reference, x, y, presentation, ceilingHeight);
                    // Fixtures can come from both the MAP1 and the floor reference of the same
                    // cell, so a cell may receive two billboards.
                    AddFixtureGeometry(visual, collision, map1Reference, x, y, presentation);
                    var floorReference = floorReferences[floor[index]];
                    AddFixtureGeometry(visual, collision, floorReference, x, y, presentation);
                    var upperReference = upperReferences[upper[index]];
                    AddMap2Geometry(visual, upperReference, x, y, presentation, ceilingHeight);
                }
                return new TemplateGeometryPlan(
                    template.TemplateId,
                    visual.Vertices.ToArray(),
                    visual.Normals.ToArray(),
                    visual.Uvs.ToArray(),
                    visual.TrianglesByMaterial.OrderBy(value => value.Key.Kind, StringComparer.Ordinal).ThenBy(value => value.Key.TextureIdentity, StringComparer.Ordinal).ThenBy(value => value.Key.TransparencyMode, StringComparer.Ordinal).Select(value => new VisualPartPlan(value.Key, value.Value.ToArray())).ToArray(),
                    collision.Vertices.ToArray(),
                    collision.Triangles.ToArray());
            }

            private readonly record struct FloorCell(SurfaceMaterialKey Material, float Top, string Kind);

            /// <summary>
            /// Greedy meshing is run twice over the same cells. Visual rectangles must share
            /// material and top height, while collider rectangles only need the same top. Every
            /// cell spans its x and z index plus or minus 0.5.
            /// </summary>
            private static void AddGreedyFloors(
                VisualGeometryBuilder visual,
                CollisionGeometryBuilder collision,
                IReadOnlyList<FloorCell> floors,
                float floorThickness)
            {
                const int side = 64;
                const int blocks = 64;
                var visualVisited = new bool[floors.Count];
                var colliderVisited = new bool[floors.Count];
                for (var y = 0; y < blocks; y++)
                for (var x = 0; x < side; x++)
                {
                    var index = y * side + x;
                    if (!visualVisited[index])
                    {
                        var rectangle = GrowRectangle(floors, visualVisited, x, y,
                            (left, right) => left.Material == right.Material && Mathf.Approximately(left.Top, right.Top));
                        var cell = floors[index];
                        // UV extents equal the rectangle size in cells, so the texture coordinate
                        // advances by 1 per cell across a merged quad.
                        visual.AddHorizontalQuad(cell.Material,
                            x - 0.5f, x + rectangle.Width - 0.5f,
                            y - 0.5f, y + rectangle.Height - 0.5f,
                            cell.Top, rectangle.Width, rectangle.Height);
                    }
                    if (!colliderVisited[index])
                    {
                        var rectangle = GrowRectangle(floors, colliderVisited, x, y, (left, right) => Mathf.Approximately(left.Top, right.Top));
                        collision.AddHorizontalQuad(x - 0.5f, x + rectangle.Width - 0.5f, y - 0.5f, y + rectangle.Height - 0.5f, floors[index].Top);
                    }
                }
                var directions = new (int Dx, int Dy, string Facing)[]
                {
                    (-1, 0, "NegativeX"), (1, 0, "PositiveX"), (0, -1, "NegativeZ"), (0, 1, "PositiveZ")
                };
                for (var y = 0; y < blocks; y++)
                for (var x = 0; x < side; x++)
                {
                    var current = floors[y * side + x];
                    foreach (var (dx, dy, facing) in directions)
                    {
                        var neighborX = x + dx;
                        var neighborY = y + dy;
                        // Neighbours outside the template count as one floor thickness lower, so
                        // every outer edge gets a skirt of that depth.
                        var neighborTop = neighborX >= 0 && neighborY >= 0 && neighborX < side && neighborY < blocks
                            ? floors[neighborY * side + neighborX].Top
                            : current.Top - floorThickness;
                        // A side is added only toward a lower neighbour, so each step is drawn
                        // once, from its higher cell. A top of 0 beside a neighbour at -2 gives a
                        // wall from -2 to 0 facing that neighbour.
                        if (neighborTop >= current.Top - 0.000001f) continue;
                        visual.AddCardinalQuad(current.Material, x, y, neighborTop, current.Top, facing);
                        collision.AddCardinalQuad(x, y, neighborTop, current.Top, facing);
                    }
                }
            }

            /// <summary>
            /// Grows a rectangle from the start cell: first rightward while cells match and are
            /// unvisited, then downward one full row at a time. It marks the result visited and
            /// returns its size. A run of 3 matching cells followed by two fully matching rows
            /// gives (3, 3).
            /// </summary>
            private static (int Width, int Height) GrowRectangle(
                IReadOnlyList<FloorCell> floors,
                bool[] visited,
                int startX,
                int startY,
                Func<FloorCell, FloorCell, bool> matches)
            {
                const int side = 64;
                const int blocks = 64;
                var start = floors[startY * side + startX];
                var width = 1;
                while (startX + width < side)
                {
                    var index = startY * side + startX + width;
                    if (visited[index] || !matches(start, floors[index])) break;
                    width++;
                }
                var height = 1;
                while (startY + height < blocks)
                {
                    var compatible = true;
                    for (var x = 0; x < width; x++)
                    {
                        var index = (startY + height) * side + startX + x;
                        if (visited[index] || !matches(start, floors[index])) { compatible = false; break; }
                    }
                    if (!compatible) break;
                    height++;
                }
                for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    visited[(startY + y) * side + startX + x] = true;
                return (width, height);
            }

            /// <summary>
            /// Adds one MAP1 cell's walls by kind. Empty and EntityOrFlat add nothing here; their
            /// fixtures are handled by AddFixtureGeometry.
            /// </summary>
            private static void AddMap1Geometry(VisualGeometryBuilder visual, CollisionGeometryBuilder collision, LayerReferenceMetadata reference, int x, int y, PresentationSnapshot presentation, float ceilingHeight)
            {
                if (reference.Kind is "Empty" or "EntityOrFlat") return;
                var side = ResolveWallMaterial(reference);
                switch (reference.Kind)
                {
                    case "Raised":
                    {
                        // Bits 8..15 of the value hold the platform code. Its low 3 bits are the
                        // level and the next 4 bits the texture. 0x1A00 gives code 26, level 2 and
                        // texture 3.
                        var encoded = (reference.Value & 0xff00) >> 8;
                        var levelIndex = encoded & 0x07;
                        var textureIndex = (encoded & 0x78) >> 3;
                        var metrics = ArenaNormalizedMapImporterV02.ResolveRaisedPlatformMetricsArenaUnits(WildernessMapFamily, levelIndex, textureIndex);
                        var height = metrics.HeightArenaUnits * presentation.VerticalUnit;
                        // Platform thickness is never less than the floor thickness. The box spans
                        // from its height to height plus thickness.
                        var thickness = Math.Max(metrics.ThicknessArenaUnits * presentation.VerticalUnit, presentation.FloorThickness);
                        var top = ResolveTextureMaterial(reference.Textures.FirstOrDefault(value => value.Role == "Ceiling"), "OPAQUE");
                        var bottom = ResolveTextureMaterial(reference.Textures.FirstOrDefault(value => value.Role == "Floor"), "OPAQUE");
                        visual.AddBox(side, top, bottom, x, height, y, presentation.WallThickness, thickness, presentation.WallThickness);
                        collision.AddBox(x, height, y, presentation.WallThickness, thickness, presentation.WallThickness);
                        break;
                    }
                    case "Edge":
                    {
                        var verticalOffset = ArenaNormalizedMapImporterV02.ResolveEdgeVerticalOffsetArenaUnits(WildernessMapFamily, reference.Value) * presentation.VerticalUnit;
                        visual.AddCardinalQuad(side, x, y, verticalOffset, verticalOffset + ceilingHeight, reference.Facing ?? "");
                        // The visual wall starts at the edge's offset, while its collider reaches
                        // down to 0 whenever the offset is positive, so the gap underneath is
                        // blocked.
                        if (ArenaNormalizedMapImporterV02.ResolveMap1ColliderEnabled(reference.Kind, reference.Value)) collision.AddCardinalQuad(x, y, Math.Min(0, verticalOffset), verticalOffset + ceilingHeight, reference.Facing ?? "");
                        break;
                    }
                    case "Diagonal":
                        visual.AddDiagonalQuad(side, x, y, 0, ceilingHeight, reference.Facing == "RightDiagonal");
                        if (ArenaNormalizedMapImporterV02.ResolveMap1ColliderEnabled(reference.Kind, reference.Value)) collision.AddDiagonalQuad(x, y, 0, ceilingHeight, reference.Facing == "RightDiagonal");
                        break;
                    // Doors always get a solid collider and do not consult
                    // ResolveMap1ColliderEnabled.
                    case "Door":
                    {
                        visual.AddBox(side, side, side, x, 0, y, presentation.WallThickness, ceilingHeight, presentation.WallThickness);
                        collision.AddBox(x, 0, y, presentation.WallThickness, ceilingHeight, presentation.WallThickness);
                        break;
                    }
                    default:
                        visual.AddBox(side, side, side, x, 0, y, presentation.WallThickness, ceilingHeight, presentation.WallThickness);
                        if (ArenaNormalizedMapImporterV02.ResolveMap1ColliderEnabled(reference.Kind, reference.Value)) collision.AddBox(x, 0, y, presentation.WallThickness, ceilingHeight, presentation.WallThickness);
                        break;
                }
            }

            /// <summary>
            /// Stacks side-only boxes above the cell, one per upper block, each a ceiling height
            /// tall. A count of 2 fills from h to 3h. No collision is added.
            /// </summary>
            private static void AddMap2Geometry(VisualGeometryBuilder visual, LayerReferenceMetadata reference, int x, int y, PresentationSnapshot presentation, float ceilingHeight)
            {
                if (reference.Kind == "Empty") return;
                var side = ResolveWallMaterial(reference);
                var upperBlockCount = ArenaNormalizedMapImporterV02.ResolveMap2UpperBlockCount(reference.Value);
                for (var level = 1; level <= upperBlockCount; level++)
                    visual.AddSideOnlyBox(side, x, level * ceilingHeight, y, presentation.WallThickness, ceilingHeight, presentation.WallThickness);
            }

            /// <summary>
            /// Builds an uppercase "FILE#flat:index" id and takes the first catalog fixture whose
            /// prefix matches it case-insensitively. Catalog order therefore decides between
            /// overlapping prefixes.
            /// </summary>
            private static void AddFixtureGeometry(VisualGeometryBuilder visual, CollisionGeometryBuilder collision, LayerReferenceMetadata reference, int x, int y, PresentationSnapshot presentation)
            {
                var flat = reference.Flat?.Entry;
                if (flat == null) return;
                var sourceRecordId = flat.Filename.ToUpperInvariant() + "#flat:" + flat.Index;
                var fixture = presentation.Fixtures.FirstOrDefault(value => sourceRecordId.StartsWith(value.SourceRecordPrefix, StringComparison.OrdinalIgnoreCase));
                if (fixture == null) return;
                var properties = flat.SourceFlatProperties ?? 0;
                // Flag 0x04 triples the size, otherwise 0x40 scales it by 1.5. Missing properties
                // count as 0, so the scale is 1.
                var sizeScale = (properties & 0x04) != 0 ? 3f : (properties & 0x40) != 0 ? 1.5f : 1f;
                var width = fixture.WidthPixels * presentation.VerticalUnit * sizeScale;
                var height = fixture.HeightPixels * presentation.VerticalUnit * sizeScale;
                // The Y offset from the source flat wins over the fixture's own, and a positive
                // offset places the bottom below 0.
                var bottom = -(flat.SourceYOffsetArenaUnits ?? fixture.YOffsetArenaUnits) * presentation.VerticalUnit;
                var material = new SurfaceMaterialKey(SurfaceMaterialKey.CatalogKind, fixture.TextureIdentity, "INDEX_0_BINARY_CUTOUT");
                visual.AddCrossedBillboard(material, x, bottom, y, width, height);
                // Collision uses bit 0x01 of the flat's properties. Without properties, the
                // fixture's collider flag decides. The box footprint is a quarter of the width,
                // and never under 0.1.
                if (((flat.SourceFlatProperties ?? (fixture.SourceCollider ? 1 : 0)) & 0x01) != 0) collision.AddBox(x, bottom, y, Math.Max(0.1f, width * 0.25f), height, Math.Max(0.1f, width * 0.25f));
            }

            /// <summary>
            /// Wet and dry chasms map to the fixed water and chasm keys. Every other kind uses its
            /// first texture, which must resolve or the compile throws.
            /// </summary>
            private static SurfaceMaterialKey ResolveFloorMaterial(LayerReferenceMetadata reference)
                => reference.Kind switch
                {
                    "WetChasm" => new SurfaceMaterialKey(SurfaceMaterialKey.WaterKind, "", "OPAQUE"),
                    "DryChasm" => new SurfaceMaterialKey(SurfaceMaterialKey.DryChasmKind, "", "OPAQUE"),
                    _ => ResolveTextureMaterial(reference.Textures.FirstOrDefault(), "OPAQUE")
                };

            private static SurfaceMaterialKey ResolveWallMaterial(LayerReferenceMetadata reference)
            {
                // Prefers the texture with role Side and falls back to the first texture.
                // Transparency comes from the kind and file name.
                var texture = reference.Textures.FirstOrDefault(value => value.Role == "Side") ?? reference.Textures.FirstOrDefault();
                var filename = texture?.Entry?.Filename ?? "";
                var transparency = ArenaNormalizedMapImporterV02.ResolveSourceVoxelTransparencyMode(reference.Kind, filename);
                return ResolveTextureMaterial(texture, transparency);
            }

            private static SurfaceMaterialKey ResolveTextureMaterial(TextureReferenceMetadata texture, string transparency)
            {
                // An unresolved texture throws, which fails the whole compile and sets Result to
                // FAILED.
                if (texture?.Entry == null) throw new InvalidOperationException("WILDERNESS_STREAMING_TEXTURE_REFERENCE_UNRESOLVED");
                var frame = texture.Entry.SetIndex ?? 0;
                // The identity is the uppercase file name plus the frame, and a missing set index
                // counts as frame 0.
                return new SurfaceMaterialKey(SurfaceMaterialKey.CatalogKind, texture.Entry.Filename.ToUpperInvariant() + "#frame:" + frame, transparency);
            }
        }

        /// <summary>
        /// Builds parallel vertex, normal and UV lists with one entry of each per vertex. Triangle
        /// indices are grouped per material so that each group becomes one submesh.
        /// </summary>
        private sealed class VisualGeometryBuilder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly Dictionary<SurfaceMaterialKey, List<int>> TrianglesByMaterial = new Dictionary<SurfaceMaterialKey, List<int>>();

            public void AddHorizontalQuad(SurfaceMaterialKey material, float minX, float maxX, float minZ, float maxZ, float y, float uvWidth, float uvHeight)
            {
                AddQuad(material,
                    new Vector3(minX, y, minZ), new Vector3(maxX, y, minZ), new Vector3(maxX, y, maxZ), new Vector3(minX, y, maxZ),
                    Vector3.up, new Vector2(0, 0), new Vector2(uvWidth, 0), new Vector2(uvWidth, uvHeight), new Vector2(0, uvHeight), false);
            }

            /// <summary>
            /// Builds a full-cell wall on the cell edge named by facing, with the normal pointing
            /// that way. An unknown facing throws.
            /// </summary>
            public void AddCardinalQuad(SurfaceMaterialKey material, float x, float z, float bottom, float top, string facing)
            {
                var (a, b, c, d, normal) = facing switch
                {
                    "NegativeX" => (new Vector3(x - 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, bottom, z - 0.5f), new Vector3(x - 0.5f, top, z - 0.5f), new Vector3(x - 0.5f, top, z + 0.5f), Vector3.left),
                    "PositiveX" => (new Vector3(x + 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, bottom, z + 0.5f), new Vector3(x + 0.5f, top, z + 0.5f), new Vector3(x + 0.5f, top, z - 0.5f), Vector3.right),
                    "NegativeZ" => (new Vector3(x - 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, top, z - 0.5f), new Vector3(x - 0.5f, top, z - 0.5f), Vector3.back),
                    "PositiveZ" => (new Vector3(x + 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, top, z + 0.5f), new Vector3(x + 0.5f, top, z + 0.5f), Vector3.forward),
                    _ => throw new InvalidOperationException("WILDERNESS_STREAMING_CARDINAL_FACING_INVALID:" + facing)
                };
                AddQuad(material, a, b, c, d, normal, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, true);
            }

            /// <summary>
            /// Spans the cell corner to corner. The right diagonal runs from (-0.5, -0.5) to (+0.5,
            /// +0.5), and the normal comes from the cross product of its edges.
            /// </summary>
            public void AddDiagonalQuad(SurfaceMaterialKey material, float x, float z, float bottom, float top, bool rightDiagonal)
            {
                var a = rightDiagonal ? new Vector3(x - 0.5f, bottom, z - 0.5f) : new Vector3(x + 0.5f, bottom, z - 0.5f);
                var b = rightDiagonal ? new Vector3(x + 0.5f, bottom, z + 0.5f) : new Vector3(x - 0.5f, bottom, z + 0.5f);
                var (c, d) = (new Vector3(b.x, top, b.z), new Vector3(a.x, top, a.z));
                var normal = Vector3.Cross(c - a, b - a).normalized;
                AddQuad(material, a, b, c, d, normal, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, true);
            }

            public void AddBox(SurfaceMaterialKey side, SurfaceMaterialKey top, SurfaceMaterialKey bottom, float x, float y, float z, float width, float height, float depth)
                => AddBoxFaces(side, top, bottom, x, y, z, width, height, depth, true);

            public void AddSideOnlyBox(SurfaceMaterialKey side, float x, float y, float z, float width, float height, float depth)
                => AddBoxFaces(side, side, side, x, y, z, width, height, depth, false);

            /// <summary>
            /// The box is centred on x and z, and y is its bottom. Side-only boxes skip the top and
            /// bottom faces.
            /// </summary>
            private void AddBoxFaces(SurfaceMaterialKey side, SurfaceMaterialKey top, SurfaceMaterialKey bottom, float x, float y, float z, float width, float height, float depth, bool includeTopBottom)
            {
                var minX = x - width * 0.5f;
                var maxX = x + width * 0.5f;
                var minY = y;
                var maxY = y + height;
                var minZ = z - depth * 0.5f;
                var maxZ = z + depth * 0.5f;
                AddQuad(side, new Vector3(maxX, minY, maxZ), new Vector3(minX, minY, maxZ), new Vector3(minX, maxY, maxZ), new Vector3(maxX, maxY, maxZ), Vector3.forward, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
                AddQuad(side, new Vector3(minX, minY, minZ), new Vector3(maxX, minY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(minX, maxY, minZ), Vector3.back, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
                AddQuad(side, new Vector3(minX, minY, maxZ), new Vector3(minX, minY, minZ), new Vector3(minX, maxY, minZ), new Vector3(minX, maxY, maxZ), Vector3.left, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
                AddQuad(side, new Vector3(maxX, minY, minZ), new Vector3(maxX, minY, maxZ), new Vector3(maxX, maxY, maxZ), new Vector3(maxX, maxY, minZ), Vector3.right, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
                if (!includeTopBottom) return;
                AddQuad(top, new Vector3(minX, maxY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(maxX, maxY, maxZ), new Vector3(minX, maxY, maxZ), Vector3.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
                AddQuad(bottom, new Vector3(minX, minY, maxZ), new Vector3(maxX, minY, maxZ), new Vector3(maxX, minY, minZ), new Vector3(minX, minY, minZ), Vector3.down, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, false);
            }

            /// <summary>
            /// Two perpendicular two-sided quads crossing at the cell centre, so the fixture shows
            /// width from any horizontal angle.
            /// </summary>
            public void AddCrossedBillboard(SurfaceMaterialKey material, float x, float bottom, float z, float width, float height)
            {
                var half = width * 0.5f;
                AddQuad(material, new Vector3(x - half, bottom, z), new Vector3(x + half, bottom, z), new Vector3(x + half, bottom + height, z), new Vector3(x - half, bottom + height, z), Vector3.forward, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, true);
                AddQuad(material, new Vector3(x, bottom, z - half), new Vector3(x, bottom, z + half), new Vector3(x, bottom + height, z + half), new Vector3(x, bottom + height, z - half), Vector3.right, Vector2.zero, Vector2.right, Vector2.one, Vector2.up, true);
            }

            /// <summary>
            /// Appends four vertices and two triangles. With first = 8 the indices are 8, 10, 9 and
            /// 8, 11, 10.
            /// </summary>
            private void AddQuad(SurfaceMaterialKey material, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector2 uvA, Vector2 uvB, Vector2 uvC, Vector2 uvD, bool twoSided)
            {
                if (!TrianglesByMaterial.TryGetValue(material, out var triangles))
                {
                    triangles = new List<int>();
                    TrianglesByMaterial.Add(material, triangles);
                }
                var first = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
                Normals.Add(normal); Normals.Add(normal); Normals.Add(normal); Normals.Add(normal);
                Uvs.Add(uvA); Uvs.Add(uvB); Uvs.Add(uvC); Uvs.Add(uvD);
                triangles.Add(first); triangles.Add(first + 2); triangles.Add(first + 1);
                triangles.Add(first); triangles.Add(first + 3); triangles.Add(first + 2);
                // Normals are stored per vertex, so the back face duplicates the four vertices
                // with negated normals and a reversed vertex order.
                if (!twoSided) return;
                var reverseFirst = Vertices.Count;
                Vertices.Add(a); Vertices.Add(d); Vertices.Add(c); Vertices.Add(b);
                Normals.Add(-normal); Normals.Add(-normal); Normals.Add(-normal); Normals.Add(-normal);
                Uvs.Add(uvA); Uvs.Add(uvD); Uvs.Add(uvC); Uvs.Add(uvB);
                triangles.Add(reverseFirst); triangles.Add(reverseFirst + 2); triangles.Add(reverseFirst + 1);
                triangles.Add(reverseFirst); triangles.Add(reverseFirst + 3); triangles.Add(reverseFirst + 2);
            }
        }

        /// <summary>
        /// Collision needs positions only. Each two-sided quad reuses its four vertices with
        /// reversed triangle winding instead of duplicating them.
        /// </summary>
        private sealed class CollisionGeometryBuilder
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();

            public void AddHorizontalQuad(float minX, float maxX, float minZ, float maxZ, float y)
                => AddQuad(new Vector3(minX, y, minZ), new Vector3(maxX, y, minZ), new Vector3(maxX, y, maxZ), new Vector3(minX, y, maxZ), true);

            public void AddCardinalQuad(float x, float z, float bottom, float top, string facing)
            {
                var (a, b, c, d) = facing switch
                {
                    "NegativeX" => (new Vector3(x - 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, bottom, z - 0.5f), new Vector3(x - 0.5f, top, z - 0.5f), new Vector3(x - 0.5f, top, z + 0.5f)),
                    "PositiveX" => (new Vector3(x + 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, bottom, z + 0.5f), new Vector3(x + 0.5f, top, z + 0.5f), new Vector3(x + 0.5f, top, z - 0.5f)),
                    "NegativeZ" => (new Vector3(x - 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, bottom, z - 0.5f), new Vector3(x + 0.5f, top, z - 0.5f), new Vector3(x - 0.5f, top, z - 0.5f)),
                    "PositiveZ" => (new Vector3(x + 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, bottom, z + 0.5f), new Vector3(x - 0.5f, top, z + 0.5f), new Vector3(x + 0.5f, top, z + 0.5f)),
                    _ => throw new InvalidOperationException("WILDERNESS_STREAMING_COLLIDER_FACING_INVALID:" + facing)
                };
                AddQuad(a, b, c, d, true);
            }

            public void AddDiagonalQuad(float x, float z, float bottom, float top, bool rightDiagonal)
            {
                var a = rightDiagonal ? new Vector3(x - 0.5f, bottom, z - 0.5f) : new Vector3(x + 0.5f, bottom, z - 0.5f);
                var b = rightDiagonal ? new Vector3(x + 0.5f, bottom, z + 0.5f) : new Vector3(x - 0.5f, bottom, z + 0.5f);
                AddQuad(a, b, new Vector3(b.x, top, b.z), new Vector3(a.x, top, a.z), true);
            }

            /// <summary>
            /// Boxes are closed solids, so their faces are added one-sided.
            /// </summary>
            public void AddBox(float x, float y, float z, float width, float height, float depth)
            {
                var minX = x - width * 0.5f;
                var maxX = x + width * 0.5f;
                var minY = y;
                var maxY = y + height;
                var minZ = z - depth * 0.5f;
                var maxZ = z + depth * 0.5f;
                AddQuad(new Vector3(maxX, minY, maxZ), new Vector3(minX, minY, maxZ), new Vector3(minX, maxY, maxZ), new Vector3(maxX, maxY, maxZ), false);
                AddQuad(new Vector3(minX, minY, minZ), new Vector3(maxX, minY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(minX, maxY, minZ), false);
                AddQuad(new Vector3(minX, minY, maxZ), new Vector3(minX, minY, minZ), new Vector3(minX, maxY, minZ), new Vector3(minX, maxY, maxZ), false);
                AddQuad(new Vector3(maxX, minY, minZ), new Vector3(maxX, minY, maxZ), new Vector3(maxX, maxY, maxZ), new Vector3(maxX, maxY, minZ), false);
                AddQuad(new Vector3(minX, maxY, minZ), new Vector3(maxX, maxY, minZ), new Vector3(maxX, maxY, maxZ), new Vector3(minX, maxY, maxZ), false);
                AddQuad(new Vector3(minX, minY, maxZ), new Vector3(maxX, minY, maxZ), new Vector3(maxX, minY, minZ), new Vector3(minX, minY, minZ), false);
            }

            /// <summary>
            /// Applies the same winding as the visual builder. With twoSided set, the same four
            /// vertices get a second pair of triangles in the opposite order.
            /// </summary>
            private void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, bool twoSided)
            {
                var first = Vertices.Count;
                Vertices.Add(a); Vertices.Add(b); Vertices.Add(c); Vertices.Add(d);
                Triangles.Add(first); Triangles.Add(first + 2); Triangles.Add(first + 1);
                Triangles.Add(first); Triangles.Add(first + 3); Triangles.Add(first + 2);
                if (!twoSided) return;
                Triangles.Add(first); Triangles.Add(first + 1); Triangles.Add(first + 2);
                Triangles.Add(first); Triangles.Add(first + 2); Triangles.Add(first + 3);
            }
        }
    }
}
