/*
 * Indexes one map level's cells by kind: chasm, liquid, lava, traversable, submerged passage,
 * floor elevation and raised-surface elevation. It answers position queries about whether a point
 * is in a chasm or in liquid, and whether a climb-out exit exists from there. Configure filters
 * the normalized package into sorted public arrays, which Unity can serialize, and EnsureIndex
 * mirrors those arrays into hash sets and dictionaries. Every query calls EnsureIndex before it
 * reads the lookups. Runtime projections for created floors, projected chasms and removed walls
 * sit on top of the source data; a created floor cancels chasm and liquid, and a projected chasm
 * overrides the source kind. Queries convert world positions to map-local space, estimate the cell
 * from x and z, and compare height against any raised surface in that cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaWetChasmTraversalRuntime : MonoBehaviour
    {
        /// <summary>
        /// Band around a raised surface's top within which IsOnRaisedPlatformAt reports standing on
        /// it; for a top at 1.0, any local y from 0.88 to 1.12 counts.
        /// </summary>
        public const float RaisedGroundTolerance = 0.12f;
        /// <summary>
        /// On a chasm or liquid cell that also has a raised surface, a point counts as inside the
        /// chasm or liquid only below top minus this value; for a top at 0.5, local y must be under
        /// 0.46.
        /// </summary>
        public const float RaisedWetSupportTolerance = 0.04f;

        /// <summary>
        /// Set before the package lookup runs, so reconciliation is tried at most once per
        /// instance, even when it finds no generator or package.
        /// </summary>
        private bool legacySourceReconciliationAttempted;
        public ArenaMapPresentationProfileV01 Profile;
        /// <summary>
        /// Private lookup mirrors of the public arrays. Unity does not serialize them, so after
        /// loading they stay empty until EnsureIndex fills them.
        /// </summary>
        private readonly HashSet<Vector2Int> chasmCells = new();
        private readonly HashSet<Vector2Int> wetCells = new();
        private readonly HashSet<Vector2Int> lavaCells = new();
        private readonly HashSet<Vector2Int> traversableCells = new();
        private readonly HashSet<Vector2Int> submergedPassageCells = new();
        private readonly Dictionary<Vector2Int, float> floorElevations = new();
        private readonly Dictionary<Vector2Int, float> raisedSurfaceElevations = new();
        /// <summary>
        /// Runtime overlays keyed by cell. ResetCreatedFloorSupport and Configure clear them, and
        /// EnsureIndex never touches them.
        /// </summary>
        private readonly Dictionary<Vector2Int, float> createdFloorElevations = new();
        /// <summary>
        /// Queries compare Kind against the exact strings "WetChasm" and "LavaChasm", while
        /// ProjectTypedFloor uses IsChasmKind to decide whether a projection lands here.
        /// </summary>
        private readonly Dictionary<Vector2Int, (string Kind, float Elevation)> projectedChasms = new();
        private readonly HashSet<Vector2Int> removedWallCells = new();

        /// <summary>
        /// Arrays sorted by y, then x; they carry the configured state through serialization and
        /// are the source EnsureIndex rebuilds from.
        /// </summary>
        public Vector2Int[] ChasmCells = Array.Empty<Vector2Int>();
        public Vector2Int[] WetCells = Array.Empty<Vector2Int>();
        public Vector2Int[] LavaCells = Array.Empty<Vector2Int>();
        public Vector2Int[] TraversableCells = Array.Empty<Vector2Int>();
        public Vector2Int[] SubmergedPassageCells = Array.Empty<Vector2Int>();
        /// <summary>
        /// Parallel arrays, where index i of the cells array pairs with index i of the values
        /// array; the raised-surface pair works the same way. Values are arena units multiplied by
        /// the profile's vertical unit, and EnsureIndex throws if the lengths differ.
        /// </summary>
        public Vector2Int[] FloorElevationCells = Array.Empty<Vector2Int>();
        public float[] FloorElevationValues = Array.Empty<float>();
        public Vector2Int[] RaisedSurfaceCells = Array.Empty<Vector2Int>();
        public float[] RaisedSurfaceValues = Array.Empty<float>();
        /// <summary>
        /// Configure overwrites this with the package's single liquid elevation, or with the
        /// profile's WetSurfaceY when there is none.
        /// </summary>
        public float WetSurfaceElevationY = -0.1953125f;
        public string Authority = "ACD_1_07_GHIDRA_WET_FLAG_C39A_0010_LAVA_STATE_CB5B_0002_AND_SOURCE_CHASM_CLIMB_VERTICAL_TOPOLOGY";

        public int ChasmCellCount => ChasmCells.Length;
        public int WetCellCount => WetCells.Length;
        public int LavaCellCount => LavaCells.Length;
        /// <summary>
        /// Unlike the other counts, this one calls EnsureIndex first, so reading it can trigger
        /// reconciliation, which may refill SubmergedPassageCells.
        /// </summary>
        public int SubmergedPassageCellCount
        {
            get
            {
                EnsureIndex();
                return SubmergedPassageCells.Length;
            }
        }
        public float SurfaceY => WetSurfaceElevationY;
        public bool UsesSourceWildernessWater { get; private set; }
        public float MovementSpeedMultiplier => RequiredProfile.SwimmingMoveSpeedMultiplier;
        public float ArgonianMovementSpeedMultiplier => RequiredProfile.ArgonianSwimmingMoveSpeedMultiplier;
        public float ClimbSpeed => RequiredProfile.ClimbSpeed;
        public bool AllowsJump => RequiredProfile.SwimmingAllowsJump;
        public int RaisedSurfaceCellCount => RaisedSurfaceCells.Length;
        /// <summary>
        /// Every profile-backed property goes through this, so each one throws until Configure has
        /// run or Profile has been assigned.
        /// </summary>
        private ArenaMapPresentationProfileV01 RequiredProfile => Profile ?? throw new InvalidOperationException("Wet-chasm traversal requires the Arena presentation profile.");
        public ArenaMapPresentationProfileV01 RequiredProfileForProduct => RequiredProfile;

        /// <summary>
        /// Builds the lookups from the serialized arrays, reconciling first when those arrays are
        /// empty.
        /// </summary>
        private void Awake()
        {
            EnsureIndex();
        }

        /// <summary>
        /// Replaces all state for one level; a null or blank activeLevelId takes descriptors from
        /// every level, and level ids match case-insensitively. If the final guard throws, the new
        /// state has already been written.
        /// </summary>
        public void Configure(ArenaNormalizedMapPackage package, ArenaMapPresentationProfileV01 profile, string activeLevelId = null, bool allowTerrainMutationWithoutSourceChasms = false)
        {
            Profile = profile;
            // The profile is validated before anything else reads it; ResetCreatedFloorSupport
            // also drops overlays from any earlier configuration.
            profile.ValidateRequired();
            ResetCreatedFloorSupport();
            var level = string.IsNullOrWhiteSpace(activeLevelId) ? null : activeLevelId;
            var verticalUnit = profile.UnityUnitsPerOriginalVerticalUnit;
            // Clearing the lookups forces EnsureIndex to rebuild them: any non-empty new array now
            // differs in count from its set, and an empty array already matches its empty set.
            chasmCells.Clear();
            wetCells.Clear();
            lavaCells.Clear();
            traversableCells.Clear();
            submergedPassageCells.Clear();
            floorElevations.Clear();
            raisedSurfaceElevations.Clear();
            ChasmCells = package.FloorDescriptors
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind))
                .Select(value => new Vector2Int(value.X, value.Y))
                .Distinct()
                .OrderBy(value => value.y)
                .ThenBy(value => value.x)
                .ToArray();
            // Any non-blank LiquidFamilyId marks a cell wet, whatever its Kind.
            WetCells = package.FloorDescriptors
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(value.LiquidFamilyId))
                .Select(value => new Vector2Int(value.X, value.Y))
                .Distinct()
                .OrderBy(value => value.y)
                .ThenBy(value => value.x)
                .ToArray();
            LavaCells = package.FloorDescriptors
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(value.Kind, "LavaChasm", StringComparison.OrdinalIgnoreCase))
                .Select(value => new Vector2Int(value.X, value.Y))
                .Distinct()
                .OrderBy(value => value.y)
                .ThenBy(value => value.x)
                .ToArray();
            // Each liquid descriptor contributes its liquid surface elevation, falling back to its
            // floor elevation. Liquids at 2 and 3 throw; liquids all at 2 give
            // WetSurfaceElevationY = 2 × verticalUnit.
            var sourceLiquidElevations = package.FloorDescriptors
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(value.LiquidFamilyId))
                .Select(value => value.LiquidSurfaceElevationArenaUnits ?? value.FloorElevationArenaUnits)
                .Distinct()
                .ToArray();
            if (sourceLiquidElevations.Length > 1)
                throw new InvalidOperationException("WET_CHASM_MAP_HAS_MULTIPLE_SOURCE_VERTICAL_TARGETS");
            // Set from the map family only; it has no effect on the surface height chosen below.
            UsesSourceWildernessWater = NormalizedMapUnityGenerator.UsesSourceWildernessWater(package.Identity.MapFamily);
            // A visible WET descriptor remains the sole liquid authority.
            WetSurfaceElevationY = sourceLiquidElevations.Length == 1
                ? sourceLiquidElevations[0] * verticalUnit
                : profile.WetSurfaceY;
            // A cell is traversable if it is walkable either with its door open or when wet.
            TraversableCells = package.CellRegistry
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && (value.WalkableWhenDoorOpen || value.WalkableWhenWet))
                .Select(value => new Vector2Int(value.X, value.Y))
                .Distinct()
                .OrderBy(value => value.y)
                .ThenBy(value => value.x)
                .ToArray();
            // A submerged passage is walkable when wet, not walkable without doors, and carries
            // the given vertical traversal class. Exit searches refuse to start from these cells.
            SubmergedPassageCells = package.CellRegistry
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && value.WalkableWhenWet
                    && !value.WalkableWithoutDoors
                    && string.Equals(value.VerticalTraversalClass, "SUBMERGED_PASSAGE_BELOW_DRY_WALL", StringComparison.OrdinalIgnoreCase))
                .Select(value => new Vector2Int(value.X, value.Y))
                .Distinct()
                .OrderBy(value => value.y)
                .ThenBy(value => value.x)
                .ToArray();
            // Floor descriptors are not deduplicated. On a repeated cell, the dictionary
            // EnsureIndex builds keeps the value that comes last in this order.
            var floors = package.FloorDescriptors
                .Where(value => level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                .OrderBy(value => value.Y)
                .ThenBy(value => value.X)
                .ToArray();
            FloorElevationCells = floors.Select(value => new Vector2Int(value.X, value.Y)).ToArray();
            FloorElevationValues = floors.Select(value => value.FloorElevationArenaUnits * verticalUnit).ToArray();
            // Each qualifying raised wall's top is offset plus size, and the highest top per cell
            // wins. Walls at (offset 1, size 2) and (offset 0, size 4) give max(3, 4) = 4, which
            // becomes 4 × verticalUnit.
            var raisedSurfaces = package.WallDescriptors
                .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(value.Kind, "Raised", StringComparison.OrdinalIgnoreCase)
                    && value.OriginalVerticalOffsetArenaUnits.HasValue
                    && value.OriginalVerticalSizeArenaUnits.HasValue)
                .GroupBy(value => new Vector2Int(value.X, value.Y))
                .Select(group => (group.Key, Elevation: group.Max(value =>
                    (value.OriginalVerticalOffsetArenaUnits!.Value + value.OriginalVerticalSizeArenaUnits!.Value) * verticalUnit)))
                .OrderBy(value => value.Key.y).ThenBy(value => value.Key.x)
                .Select(value => (value.Key, value.Elevation))
                .ToArray();
            RaisedSurfaceCells = raisedSurfaces.Select(value => value.Key).ToArray();
            RaisedSurfaceValues = raisedSurfaces.Select(value => value.Elevation).ToArray();
            EnsureIndex();
            // Checked after EnsureIndex, so a throw here leaves the component indexed with the
            // new, empty traversal data.
            if (ChasmCells.Length == 0 && RaisedSurfaceCells.Length == 0 && !allowTerrainMutationWithoutSourceChasms)
                throw new InvalidOperationException("Traversal support was attached without normalized chasm or raised descriptors.");
        }

        /// <summary>
        /// Drops only the runtime overlays; the source-derived cells and elevations stay as they
        /// are.
        /// </summary>
        public void ResetCreatedFloorSupport()
        {
            createdFloorElevations.Clear();
            projectedChasms.Clear();
            removedWallCells.Clear();
        }

        /// <summary>
        /// Non-finite elevations throw. A chasm kind replaces any created floor in that cell; any
        /// other kind becomes a created floor and clears a projected chasm, so each cell holds at
        /// most one of the two.
        /// </summary>
        public void ProjectTypedFloor(int x, int y, string kind, float elevation)
        {
            if (float.IsNaN(elevation) || float.IsInfinity(elevation)) throw new InvalidOperationException("TERRAIN_FLOOR_ELEVATION_INVALID");
            Vector2Int cell = new(x, y);
            if (ArenaNormalizedMapImporterV02.IsChasmKind(kind))
            {
                createdFloorElevations.Remove(cell);
                projectedChasms[cell] = (kind, elevation);
            }
            else
            {
                projectedChasms.Remove(cell);
                createdFloorElevations[cell] = elevation;
            }
        }

        /// <summary>
        /// Removing both projections returns the cell to its source classification and elevation.
        /// </summary>
        public void RemoveTypedFloorProjection(int x, int y)
        {
            Vector2Int cell = new(x, y);
            createdFloorElevations.Remove(cell);
            projectedChasms.Remove(cell);
        }

        /// <summary>
        /// Removed walls make a cell an acceptable exit target in TryGetChasmExitCore, and they
        /// disable a raised landing there.
        /// </summary>
        public void ProjectRemovedWall(int x, int y, bool removed)
        {
            Vector2Int cell = new(x, y);
            if (removed) removedWallCells.Add(cell);
            else removedWallCells.Remove(cell);
        }

        /// <summary>
        /// A value sets a created floor, which hides chasm and liquid in that cell; null removes
        /// it. Neither path touches projectedChasms, so clearing the created floor makes any
        /// projected chasm in that cell apply again.
        /// </summary>
        public void ProjectCreatedFloorSupport(int x, int y, float? floorTopMapLocalY)
        {
            EnsureIndex();
            var cell = new Vector2Int(x, y);
            if (floorTopMapLocalY.HasValue)
            {
                if (float.IsNaN(floorTopMapLocalY.Value) || float.IsInfinity(floorTopMapLocalY.Value))
                    throw new InvalidOperationException("CREATED_FLOOR_ELEVATION_INVALID");
                createdFloorElevations[cell] = floorTopMapLocalY.Value;
            }
            else
            {
                createdFloorElevations.Remove(cell);
            }
        }

        /// <summary>
        /// A created floor overrides everything; otherwise a projected chasm or a source chasm
        /// marks the cell as a chasm.
        /// </summary>
        private bool HasChasm(Vector2Int cell) => !createdFloorElevations.ContainsKey(cell) && (projectedChasms.ContainsKey(cell) || chasmCells.Contains(cell));

        /// <summary>
        /// Precedence is created floor, then projected chasm elevation, then source floor
        /// elevation; it returns false when none of them covers the cell.
        /// </summary>
        private bool TryGetFloorElevation(Vector2Int cell, out float elevation)
        {
            if (createdFloorElevations.TryGetValue(cell, out elevation)) return true;
            if (projectedChasms.TryGetValue(cell, out var projected)) { elevation = projected.Elevation; return true; }
            return floorElevations.TryGetValue(cell, out elevation);
        }

        /// <summary>
        /// Only x and z choose the cell; height is ignored.
        /// </summary>
        public static Vector2Int EstimateCell(Vector3 mapLocalPosition)
        {
            var cell = ArenaCoordinateBridgeV01.UnityMapLocalToCell(mapLocalPosition.x, mapLocalPosition.z);
            return new Vector2Int(cell.X, cell.Y);
        }

        public bool IsWetCell(int x, int y)
        {
            EnsureIndex();
            return IsLiquidCell(new Vector2Int(x, y));
        }

        public bool IsChasmCell(int x, int y)
        {
            EnsureIndex();
            return HasChasm(new Vector2Int(x, y));
        }

        /// <summary>
        /// On a chasm cell with a raised surface, a point at or above the top minus
        /// RaisedWetSupportTolerance is on the surface, not in the chasm.
        /// </summary>
        public bool IsChasmAt(Vector3 worldPosition)
        {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            var cell = EstimateCell(local);
            if (!HasChasm(cell))
                return false;
            if (!raisedSurfaceElevations.TryGetValue(cell, out var floorElevation))
                return true;
            return local.y < floorElevation - RaisedWetSupportTolerance;
        }

        /// <summary>
        /// Each of the two calls converts the position and calls EnsureIndex on its own.
        /// </summary>
        public bool IsDryChasmAt(Vector3 worldPosition) => IsChasmAt(worldPosition) && !IsWetAt(worldPosition);

        /// <summary>
        /// A created floor means no liquid. A projected kind decides by an exact, case-sensitive
        /// match on "WetChasm" or "LavaChasm". Otherwise the source wet and lava sets decide.
        /// </summary>
        private bool IsLiquidCell(Vector2Int cell)
        {
            if (createdFloorElevations.ContainsKey(cell)) return false;
            if (projectedChasms.TryGetValue(cell, out var projected))
                return projected.Kind is "WetChasm" or "LavaChasm";
            return wetCells.Contains(cell) || lavaCells.Contains(cell);
        }

        /// <summary>
        /// Uses the same raised-surface height cut as IsChasmAt.
        /// </summary>
        public bool IsWetAt(Vector3 worldPosition)
        {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            var cell = EstimateCell(local);
            if (!IsLiquidCell(cell))
                return false;
            if (!raisedSurfaceElevations.TryGetValue(cell, out var floorElevation))
                return true;
            return local.y < floorElevation - RaisedWetSupportTolerance;
        }

        /// <summary>
        /// When a projection exists, its kind alone decides, even if the source marks the cell as
        /// lava; a created floor then cancels lava.
        /// </summary>
        public bool IsLavaAt(Vector3 worldPosition)
        {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            var cell = EstimateCell(local);
            var lava = projectedChasms.TryGetValue(cell, out var projected)
                ? projected.Kind == "LavaChasm"
                : lavaCells.Contains(cell);
            if (!lava || createdFloorElevations.ContainsKey(cell))
                return false;
            return !raisedSurfaceElevations.TryGetValue(cell, out var floorElevation)
                || local.y < floorElevation - RaisedWetSupportTolerance;
        }

        /// <summary>
        /// True only on a cell with a raised surface and within RaisedGroundTolerance of its top,
        /// above or below.
        /// </summary>
        public bool IsOnRaisedPlatformAt(Vector3 worldPosition)
        {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            return raisedSurfaceElevations.TryGetValue(EstimateCell(local), out var floorElevation)
                && Mathf.Abs(local.y - floorElevation) <= RaisedGroundTolerance;
        }

        /// <summary>
        /// Keeps the point's map-local x and z, replaces y with the surface top, and transforms
        /// back, so the result respects the component's transform.
        /// </summary>
        public bool TryGetRaisedSurfaceWorldYAt(Vector3 worldPosition, out float surfaceWorldY)
        {
            EnsureIndex();
            var local = transform.InverseTransformPoint(worldPosition);
            if (!raisedSurfaceElevations.TryGetValue(EstimateCell(local), out var floorElevation))
            { surfaceWorldY = 0; return false; }
            local.y = floorElevation;
            surfaceWorldY = transform.TransformPoint(local).y;
            return true;
        }

        /// <summary>
        /// Only starts from a liquid cell that is not a submerged passage. Raised surfaces in the
        /// neighbouring cell may serve as landings.
        /// </summary>
        public bool TryGetDryExit(Vector3 feetPosition, Vector3 desiredPlanarDirection,
            out Vector3 exitDirection, out float targetFeetY)
        {
            exitDirection = Vector3.zero;
            targetFeetY = 0f;
            EnsureIndex();
            var mapLocal = transform.InverseTransformPoint(feetPosition);
            var current = EstimateCell(mapLocal);
            if (!IsLiquidCell(current) || submergedPassageCells.Contains(current))
                return false;
            return TryGetChasmExitCore(mapLocal, current, desiredPlanarDirection, true,
                out exitDirection, out targetFeetY);
        }

        /// <summary>
        /// Only starts from a chasm cell that is not a submerged passage, and whose raised surface,
        /// if it has one, is still above the feet by more than the tolerance. Raised landings are
        /// not allowed from here.
        /// </summary>
        public bool TryGetChasmExit(Vector3 feetPosition, Vector3 desiredPlanarDirection,
            out Vector3 exitDirection, out float targetFeetY)
        {
            exitDirection = Vector3.zero;
            targetFeetY = 0f;
            EnsureIndex();
            var mapLocal = transform.InverseTransformPoint(feetPosition);
            var current = EstimateCell(mapLocal);
            if (!HasChasm(current) || submergedPassageCells.Contains(current)
                || raisedSurfaceElevations.TryGetValue(current, out var currentFloorElevation)
                    && mapLocal.y >= currentFloorElevation - RaisedWetSupportTolerance)
                return false;
            return TryGetChasmExitCore(mapLocal, current, desiredPlanarDirection, false,
                out exitDirection, out targetFeetY);
        }

        /// <summary>
        /// Picks one cardinal neighbour from the direction and checks that the feet are near the
        /// shared edge and that the neighbour's floor is higher. Cells are unit squares centred on
        /// integer map coordinates.
        /// </summary>
        private bool TryGetChasmExitCore(Vector3 mapLocalFeet, Vector2Int current,
            Vector3 desiredPlanarDirection, bool allowRaisedLanding, out Vector3 exitDirection, out float targetFeetY)
        {
            exitDirection = Vector3.zero;
            targetFeetY = 0f;
            var desired = ArenaUnityCoordinateBridgeV01.UnityWorldDirectionToMapLocal(
                transform, desiredPlanarDirection);
            var planar = new Vector3(desired.x, 0, desired.z);
            // A planar length under 0.01 gives no usable direction.
            if (planar.sqrMagnitude < 0.0001f)
                return false;
            planar.Normalize();
            int dx, dy;
            float boundaryDistance;
            // The dominant axis wins, and a tie goes to x. For planar (0.6, 0, 0.8), z wins with
            // dy = +1; feet at z = 3.2 in cell y = 3 give boundaryDistance = 3.5 − 3.2 = 0.3.
            if (Mathf.Abs(planar.x) >= Mathf.Abs(planar.z))
            {
                dx = planar.x >= 0 ? 1 : -1;
                dy = 0;
                boundaryDistance = dx > 0
                    ? (current.x + 0.5f) - mapLocalFeet.x
                    : mapLocalFeet.x - (current.x - 0.5f);
            }
            else
            {
                dx = 0;
                dy = planar.z >= 0 ? 1 : -1;
                boundaryDistance = dy > 0
                    ? (current.y + 0.5f) - mapLocalFeet.z
                    : mapLocalFeet.z - (current.y - 0.5f);
            }

            // An exit never leads into another chasm.
            var target = new Vector2Int(current.x + dx, current.y + dy);
            if (HasChasm(target))
                return false;
            float raisedLanding = 0f;
            // A raised landing counts only if the target has no created floor and no removed wall.
            var hasRaisedLanding = allowRaisedLanding
                && !createdFloorElevations.ContainsKey(target)
                && !removedWallCells.Contains(target)
                && raisedSurfaceElevations.TryGetValue(target, out raisedLanding);
            // The target must be a raised landing, a traversable cell, a created floor or a
            // removed wall.
            if (!hasRaisedLanding
                && !traversableCells.Contains(target)
                && !createdFloorElevations.ContainsKey(target)
                && !removedWallCells.Contains(target))
                return false;
            // The feet may be up to 0.02 past the edge, and no farther from it than the profile's
            // ClimbGatherDistance.
            if (boundaryDistance < -0.02f || boundaryDistance > RequiredProfile.ClimbGatherDistance)
                return false;
            // Assigned before the elevation checks, so a later false return still leaves
            // exitDirection set.
            exitDirection = ArenaUnityCoordinateBridgeV01.UnityMapLocalDirectionToWorld(
                transform, new Vector3(dx, 0f, dy)).normalized;
            // Both cells need a known elevation; a cell with none blocks the exit.
            if (!TryGetFloorElevation(target, out var targetFloorElevation)
                || !TryGetFloorElevation(current, out var currentFloorElevation))
                return false;
            // A raised top above the target's floor lifts the landing height to that top.
            if (hasRaisedLanding)
                targetFloorElevation = Mathf.Max(targetFloorElevation, raisedLanding);
            const float climbEqualityEpsilon = 1e-6f;
            // The target must be higher by more than 1e-6; current 0 and target 0 gives false.
            if (targetFloorElevation <= currentFloorElevation + climbEqualityEpsilon)
                return false;
            // Keeps the feet's planar position and sets y to the landing height before converting
            // to world space.
            var targetMapLocal = mapLocalFeet;
            targetMapLocal.y = targetFloorElevation;
            targetFeetY = transform.TransformPoint(targetMapLocal).y;
            return true;
        }

        /// <summary>
        /// Reconciles first. It then uses count equality between each set and its array as the
        /// change check, so replacing an array with a different one of the same length does not
        /// trigger a rebuild.
        /// </summary>
        private void EnsureIndex()
        {
            ReconcileLegacySerializedSourceState();
            if (chasmCells.Count == ChasmCells.Length && wetCells.Count == WetCells.Length
                && lavaCells.Count == LavaCells.Length
                && traversableCells.Count == TraversableCells.Length
                && submergedPassageCells.Count == SubmergedPassageCells.Length
                && floorElevations.Count == FloorElevationCells.Length
                && raisedSurfaceElevations.Count == RaisedSurfaceCells.Length)
                return;
            // Checked before clearing, so a mismatch throws with the old lookups still in place.
            if (FloorElevationCells.Length != FloorElevationValues.Length
                || RaisedSurfaceCells.Length != RaisedSurfaceValues.Length)
                throw new InvalidOperationException("WET_TRAVERSAL_ELEVATION_SERIALIZATION_MISMATCH");
            chasmCells.Clear();
            wetCells.Clear();
            lavaCells.Clear();
            traversableCells.Clear();
            submergedPassageCells.Clear();
            floorElevations.Clear();
            raisedSurfaceElevations.Clear();
            foreach (var chasmCell in ChasmCells) chasmCells.Add(chasmCell);
            foreach (var wetCell in WetCells) wetCells.Add(wetCell);
            foreach (var lavaCell in LavaCells) lavaCells.Add(lavaCell);
            foreach (var traversableCell in TraversableCells) traversableCells.Add(traversableCell);
            foreach (var submergedPassageCell in SubmergedPassageCells) submergedPassageCells.Add(submergedPassageCell);
            for (var index = 0; index < FloorElevationCells.Length; index++)
                floorElevations[FloorElevationCells[index]] = FloorElevationValues[index];
            for (var index = 0; index < RaisedSurfaceCells.Length; index++)
                raisedSurfaceElevations[RaisedSurfaceCells[index]] = RaisedSurfaceValues[index];
        }

        /// <summary>
        /// Runs only while the chasm or lava array is empty, or while wet cells exist with no
        /// submerged passages. It takes the parent generator's package, loading it if needed, and
        /// the generator's level, and refills only the arrays that triggered it.
        /// </summary>
        private void ReconcileLegacySerializedSourceState()
        {
            var empty = ChasmCells.Length == 0;
            var emptyLava = LavaCells.Length == 0;
            var stalePassage = WetCells.Length != 0 && SubmergedPassageCells.Length == 0;
            if (legacySourceReconciliationAttempted || (!empty && !emptyLava && !stalePassage))
                return;
            legacySourceReconciliationAttempted = true;
            var generator = GetComponentInParent<NormalizedMapUnityGenerator>();
            if (generator == null) return;
            var package = generator.LoadedPackage;
            // Loads and validates the package when none is loaded but a normalized package is
            // assigned.
            if (package == null && generator.NormalizedPackage != null)
                package = generator.LoadAndValidatePackage();
            if (package == null) return;
            var level = string.IsNullOrWhiteSpace(generator.GeneratedLevelId) ? null : generator.GeneratedLevelId;
            if (empty)
                ChasmCells = package.FloorDescriptors
                    .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                        && TesArenaRemake.Foundation.ArenaNormalizedMapImporterV02.IsChasmKind(value.Kind))
                    .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                    .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            if (emptyLava)
                LavaCells = package.FloorDescriptors
                    .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                        && string.Equals(value.Kind,
                            "LavaChasm",
                            StringComparison.OrdinalIgnoreCase))
                    .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                    .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
            if (stalePassage)
                SubmergedPassageCells = package.CellRegistry
                    .Where(value => (level == null || string.Equals(value.LevelId, level, StringComparison.OrdinalIgnoreCase))
                        && value.WalkableWhenWet && !value.WalkableWithoutDoors
                        && string.Equals(value.VerticalTraversalClass,
                            "SUBMERGED_PASSAGE_BELOW_DRY_WALL",
                            StringComparison.OrdinalIgnoreCase))
                    .Select(value => new Vector2Int(value.X, value.Y)).Distinct()
                    .OrderBy(value => value.y).ThenBy(value => value.x).ToArray();
        }
    }
}
